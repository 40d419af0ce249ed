using System.Linq;
using UnityEngine;

namespace CarGame.Level
{
    /// <summary>
    /// Produces contour meshes from polygonal paths (open or closed) such that
    /// a texture can be applied along the path. The meshes and
    /// contained vertex attributes are suitable for passing to Unity.
    /// 
    /// Because the mesh is calculated based on such a texture-specific contour path, 
    /// a new instance of this class is required for each new texture.
    /// </summary>
    public class PolygonContourTriangulator
    {
        private float textureWidth;
        private float textureHeight;
        private float textureScale;
        private float polygonExtent;

        public PolygonContourTriangulator(float textureWidth, float textureHeight, float textureScale, float polygonExtent)
        {
            this.textureWidth = textureWidth;
            this.textureHeight = textureHeight;
            this.textureScale = textureScale;
            this.polygonExtent = polygonExtent;
        }


        private const float VLowerOffset = 0.01f;

        /// <param name="closePath">if true will connect the first and last point</param>
        /// <returns>a triangulated mesh that follows the provided path</returns>
        public Mesh Triangulate(Vector2[] points, bool closePath = false)
        {
            float inverseScale = 1f / textureScale;
            // polygonExtent splits the strip width between the two sides of the path. With height
            // 64, extent 0.25 and scale 2, inner is 8, outer is 24 and the width is 32.
            float innerLength = textureHeight * polygonExtent * inverseScale;
            float outerLength = textureHeight * (1 - polygonExtent) * inverseScale;
            // Maps path distance to U. With width 128 in that example, the ratio is 0.5/32 = 1/64,
            // so the texture repeats every 64 units, which is textureWidth / textureScale.
            float pathToTextureLengthRatio = textureHeight / textureWidth / (innerLength + outerLength);
            bool cycle = false;

            // prepare mesh vertices
            int numPoints = points.Length + (closePath ? 1 : 0);
            // Two vertices per point, plus two more when closing. For example, 5 closed points
            // give numPoints 6 and 12 vertices.
            int numVertices = 2 * (numPoints - 1) + 2;
            Vector3[] vertices = new Vector3[numVertices];
            Vector2[] uv = new Vector2[numVertices];

            int vertex = 0;
            float pathProgress = 0;
            
            for (int i = 0; i < points.Length; i++)
            {
                Vector2 previous;

                // get previous segment point
				if (i > 0) {
					previous = points [i - 1];
				} else {
					if (cycle) {
						previous = points.Last ();
					} else {
						// At an open start the point is its own predecessor, so the normal follows
						// only the first segment and the first U is 0.
						previous = points [0];
					}
				}

                Vector2 current = points[i];

                Vector2 next;
				if (i < points.Length - 1) {
					next = points [i + 1];
				} else {
					if (cycle) {
						next = points [0];
					} else {
						// At an open end the point is its own successor, so the normal follows
						// only the last segment.
						next = points[i];
					}
                }

                // calculate orthogonal unit vector to the line [prev, next]
                float normalX = next.y - previous.y;
                // (dy, -dx) is perpendicular to prev→next, so each normal bisects the turn at the
                // current point.
                float normalY = previous.x - next.x;
                float length = Mathf.Sqrt(normalX * normalX + normalY * normalY);
                normalX /= length;
                normalY /= length;

                float sectorLength = Mathf.Sqrt((current.x - previous.x) * (current.x - previous.x) + (current.y - previous.y) * (current.y - previous.y));
                pathProgress += pathToTextureLengthRatio * sectorLength;

                // add 1st segment vertex
                uv[vertex] = new Vector2(pathProgress, VLowerOffset);
                // The outer edge is offset outerLength along the normal and has V VLowerOffset;
                // the inner edge is offset the other way and has V 1.
                vertices[vertex] = new Vector3(current.x + outerLength * normalX, current.y + outerLength * normalY, 0);
                vertex++;

                // add 2nd segment vertex
                uv[vertex] = new Vector2(pathProgress, 1);
                vertices[vertex] =  new Vector3(current.x - innerLength * normalX, current.y - innerLength * normalY, 0);
                vertex++;
            }

            if (closePath)
            {
                // Close path by re-adding first two segments at the end.
                Vector2 previous = points.Last();
                Vector2 next = points[0];

                float normalX = next.y - previous.y;
                float normalY = previous.x - next.x;
                float length = Mathf.Sqrt(normalX * normalX + normalY * normalY);

                float sectorLength = length;
                pathProgress += pathToTextureLengthRatio * sectorLength;

                uv[vertex] = new Vector2(pathProgress, VLowerOffset);
                // Reuses the first positions so the strip closes without a gap, but with the
                // accumulated U, so the texture continues instead of jumping back to 0.
                vertices[vertex] = vertices[0];
                vertex++;

                uv[vertex] = new Vector2(pathProgress, 1);
                vertices[vertex] = vertices[1];
                vertex++;
            }

            // A strip of n vertices forms n−2 triangles.
            int numMeshTriangles = vertex - 2;
            int[] triangles = new int[numMeshTriangles * 3];
            for (int i = 0; i < numMeshTriangles; i++)
            {
                // Odd triangles reverse their index order so that all triangles share the same
                // winding.
                if (i % 2 == 0)
                {
                    triangles[i * 3] = i;
                    triangles[i * 3 + 1] = i + 1;
                    triangles[i * 3 + 2] = i + 2;
                }
                else
                {
                    triangles[i * 3] = i + 2;
                    triangles[i * 3 + 1] = i + 1;
                    triangles[i * 3 + 2] = i;
                }
            }

            Mesh roadMesh = new Mesh();
            roadMesh.vertices = vertices;
            roadMesh.triangles = triangles;
            roadMesh.uv = uv;

            return roadMesh;
        }
    }
}
