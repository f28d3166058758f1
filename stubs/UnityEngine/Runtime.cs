// Stand-in for the Unity engine, which is not served: time, application and scene events, and the
// small player loop that the engine itself would run; the example and the tests drive it.
using System;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Application
    {
        public static event Action quitting;
        internal static void Quit() => quitting?.Invoke();
    }

    /// <summary>The host's side of the engine: step a frame, load a scene, quit.</summary>
    public static class PlayerLoop
    {
        /// <summary>Advances time, calls Update on every live MonoBehaviour that has one, then renders each active camera.</summary>
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime; Time.realtimeSinceStartup += deltaTime; Time.frameCount++;
            foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>()) if (behaviour) behaviour.Send("Update");
            foreach (var camera in Object.FindObjectsOfType<Camera>()) if (camera) camera.Render();
        }

        public static void LoadScene(string name, LoadSceneMode mode = LoadSceneMode.Single) => SceneManager.Loaded(new Scene { name = name }, mode);

        /// <summary>Raises Application.quitting, then destroys every game object left.</summary>
        public static void Quit()
        {
            Application.Quit();
            foreach (var gameObject in GameObject.live.ToArray()) Object.Destroy(gameObject);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        internal static void Loaded(Scene scene, LoadSceneMode mode) => sceneLoaded?.Invoke(scene, mode);
    }
}
