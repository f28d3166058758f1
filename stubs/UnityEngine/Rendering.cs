// Stand-in for the Unity engine, which is not served: renderers, meshes, materials, colliders and
// cameras as plain data. Nothing is drawn; a camera's render only raises the engine's callbacks.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Renderers, meshes, shaders, materials, a box collider and cameras as plain data. A camera's
    /// render only raises the pipeline or legacy callbacks.
    /// </summary>
    public class Renderer : Component
    {
        public bool forceRenderingOff { get; set; }
    }

    public sealed class MeshRenderer : Renderer
    {
        public Material sharedMaterial { get; set; }
    }

    public sealed class SkinnedMeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Bounds bounds { get; private set; }

        /// <summary>Each vertex gets the normalized sum of the face normals of the triangles that use it.</summary>
        public void RecalculateNormals()
        {
            var sums = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 a = vertices[triangles[i]], face = Vector3.Cross(vertices[triangles[i + 1]] - a, vertices[triangles[i + 2]] - a);
                for (int k = 0; k < 3; k++) sums[triangles[i + k]] += face;
            }
            normals = sums.Select(n => n.sqrMagnitude > 0 ? n.normalized : Vector3.zero).ToArray();
        }

        /// <summary>
        /// Unity updates bounds when vertices are assigned. Here they change only through this
        /// call, and an empty mesh gets zero bounds.
        /// </summary>
        public void RecalculateBounds() => bounds = vertices.Length == 0 ? default : Bounds.Around(vertices);
    }

    public sealed class Shader : Object
    {
        // The shaders in the game's build, by name, with the properties each declares.
        private static readonly Dictionary<string, string[]> included = new() { ["HDRP/Lit"] = new[] { "_BaseColor", "_Metallic", "_Smoothness", "_EmissiveColor" } };
        internal string[] properties;

        /// <summary>
        /// Each call builds a new Shader, so two finds of the same name give distinct objects,
        /// whereas Unity returns the one loaded shader.
        /// </summary>
        public static Shader Find(string name) => included.TryGetValue(name, out var properties) ? new Shader { name = name, properties = properties } : null;
    }

    public sealed class Material : Object
    {
        private readonly Shader shader;
        private readonly Dictionary<string, object> values = new();
        private readonly HashSet<string> keywords = new();
        public Color color { get; set; }

        public Material(Shader shader) { this.shader = shader; name = shader.name; }

        public bool HasProperty(string name) => shader.properties.Contains(name);
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public abstract class Collider : Component
    {
        /// <summary>The world-space box around the collider.</summary>
        public abstract Bounds bounds { get; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                var corners = new List<Vector3>();
                foreach (int sx in new[] { -1, 1 }) foreach (int sy in new[] { -1, 1 }) foreach (int sz in new[] { -1, 1 })
                    corners.Add(transform.TransformPoint(center + Vector3.Scale(size, new Vector3(sx, sy, sz)) * .5f));
                return Bounds.Around(corners);
            }
        }
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPostRender;

        /// <summary>With a render pipeline set, its begin and end events; without one, the legacy callbacks.</summary>
        internal void Render()
        {
            if (GraphicsSettings.currentRenderPipeline) RenderPipelineManager.Render(this);
            else { onPreCull?.Invoke(this); onPostRender?.Invoke(this); }
        }
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    public class RenderPipelineAsset : Object { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering, endCameraRendering;

        internal static void Render(Camera camera)
        {
            var context = new ScriptableRenderContext();
            beginCameraRendering?.Invoke(context, camera); endCameraRendering?.Invoke(context, camera);
        }
    }
}
