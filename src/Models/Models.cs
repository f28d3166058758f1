/*
 * Builds triangle meshes: each Part holds a vertex list and an index list in which every three
 * ints name one triangle by vertex position. Quad and Cap append geometry, offsetting new indices
 * by the current vertex count so repeated calls share one buffer.
 */
using System.Collections.Generic;

namespace DordeTix.Models
{
    public struct Point
    {
        public float X, Y, Z;
        public Point(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public sealed class Part
    {
        public string Name;
        public string Material;
        public bool Wheel;
        public List<Point> Vertices = new List<Point>();
        public List<int> Triangles = new List<int>();

        public Part(string name, string material, bool wheel = false)
        {
            Name = name; Material = material; Wheel = wheel;
        }

        public void Quad(Point a, Point b, Point c, Point d)
        {
            int b0 = Vertices.Count;
            Vertices.AddRange(new[] { a, b, c, d });
            // Splits the quad into triangles a-b-c and a-c-d, keeping the argument order as
            // winding.
            Triangles.AddRange(new[] { b0, b0 + 1, b0 + 2, b0, b0 + 2, b0 + 3 });
        }

        public void Cap(Point[] ring, bool reverse)
        {
            int center = Vertices.Count;
            float cx = 0, cy = 0, cz = 0;
            foreach (Point p in ring) { cx += p.X; cy += p.Y; cz += p.Z; }
            // The centroid goes first so the fan's hub index is center; an empty ring yields a NaN
            // point and no triangles.
            Vertices.Add(new Point(cx / ring.Length, cy / ring.Length, cz / ring.Length));
            Vertices.AddRange(ring);
            for (int i = 0; i < ring.Length; i++)
            {
                int il = center + 1 + i;
                // The modulo closes the fan: with four ring points, i = 3 gives ir = center + 1.
                int ir = center + 1 + (i + 1) % ring.Length;
                // Reverse swaps the winding order.
                Triangles.AddRange(reverse
                    ? new[] { center, ir, il }
                    : new[] { center, il, ir });
            }
        }
    }
}
