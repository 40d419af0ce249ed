using System.Collections.Generic;
using UnityEngine;

namespace CarGame.Level
{
    /// <summary>
    /// Splits a simple polygon (no holes, no crossing edges) into triangles by ear clipping. The
    /// points may run clockwise or counter-clockwise; the triangles always come out clockwise, the
    /// winding that faces Unity's camera.
    /// </summary>
    public class Triangulator
    {
        private readonly Vector2[] points;

        public Triangulator(Vector2[] points)
        {
            this.points = points;
        }

        /// <summary>
        /// Three indices into the points for each triangle.
        /// </summary>
        public int[] Triangulate()
        {
            var indices = new List<int>();
            int n = points.Length;

            // The remaining polygon, kept counter-clockwise.
            var remaining = new List<int>(n);
            bool isCounterClockwise = SignedArea() > 0;
            for (int i = 0; i < n; i++)
            {
                remaining.Add(isCounterClockwise ? i : n - 1 - i);
            }

            // A simple polygon always has an ear; going round twice without finding one means the
            // points are degenerate (e.g. all in a line), and what is left is dropped.
            int attemptsLeft = 2 * remaining.Count;
            int v = remaining.Count - 1;
            while (remaining.Count > 2 && attemptsLeft-- > 0)
            {
                int u = v % remaining.Count;
                v = (u + 1) % remaining.Count;
                int w = (v + 1) % remaining.Count;

                if (IsEar(remaining, u, v, w))
                {
                    // Written clockwise: the ear itself runs counter-clockwise.
                    indices.Add(remaining[w]);
                    indices.Add(remaining[v]);
                    indices.Add(remaining[u]);
                    remaining.RemoveAt(v);
                    attemptsLeft = 2 * remaining.Count;
                }
            }

            return indices.ToArray();
        }

        /// <summary>
        /// Positive when the points run counter-clockwise.
        /// </summary>
        private float SignedArea()
        {
            float area = 0;
            for (int p = points.Length - 1, q = 0; q < points.Length; p = q++)
            {
                area += points[p].x * points[q].y - points[q].x * points[p].y;
            }
            return area * 0.5f;
        }

        /// <summary>
        /// The corner at v is an ear when it is convex and no other corner lies inside the
        /// triangle u, v, w.
        /// </summary>
        private bool IsEar(List<int> remaining, int u, int v, int w)
        {
            Vector2 a = points[remaining[u]];
            Vector2 b = points[remaining[v]];
            Vector2 c = points[remaining[w]];

            if (Cross(a, b, c) <= 0)
            {
                return false;
            }

            for (int i = 0; i < remaining.Count; i++)
            {
                if (i != u && i != v && i != w && IsInsideTriangle(a, b, c, points[remaining[i]]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Twice the signed area of the triangle a, b, c: positive when it runs counter-clockwise.
        /// </summary>
        private static float Cross(Vector2 a, Vector2 b, Vector2 c)
        {
            return (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
        }

        /// <summary>
        /// Points on an edge count as inside, for the counter-clockwise triangle a, b, c.
        /// </summary>
        private static bool IsInsideTriangle(Vector2 a, Vector2 b, Vector2 c, Vector2 p)
        {
            return Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0;
        }
    }
}
