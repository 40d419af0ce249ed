/*
 * Builds a flat Unity mesh from a polygon outline: the outline's last point is dropped, the rest
 * are triangulated by Triangulator, and each vertex gets a UV derived from its position, so the
 * texture tiles in world units.
 */
using UnityEngine;

namespace CarGame.Level
{
	public class PolygonFillTriangulator
	{
		private float textureWidth;
		private float textureHeight;
		private float textureScale;

		public PolygonFillTriangulator(float textureWidth, float textureHeight, float textureScale)
		{
			this.textureWidth = textureWidth;
			this.textureHeight = textureHeight;
			this.textureScale = textureScale;
		}

		public Mesh Triangulate(Vector2[] points)
		{
			// Only the first Length - 1 points are kept, so the final point gets no vertex.
			var pointsWithoutLastPoint = new Vector2[points.Length - 1];
			System.Array.Copy(points, pointsWithoutLastPoint, pointsWithoutLastPoint.Length);
			points = pointsWithoutLastPoint;

			var triangulator = new Triangulator(points);
			var indices = triangulator.Triangulate();

			var uvScaleY = textureScale / textureHeight;
			var heightToWidthRatio = textureHeight / textureWidth;

			var vertices = new Vector3[points.Length];
			var uv = new Vector2[points.Length];
			for (int i = 0; i < points.Length; i++)
			{
				vertices[i] = new Vector3(points[i].x, points[i].y, 0f);
				// This reduces to u = x * scale / width and v = y * scale / height; with scale 1,
				// width 512 and height 256, the point (256, 128) maps to (0.5, 0.5).
				uv[i] = new Vector2(points[i].x * uvScaleY * heightToWidthRatio, points[i].y * uvScaleY);
			}

			var msh = new Mesh();
			msh.vertices = vertices;
			msh.triangles = indices;
			msh.uv = uv;

			return msh;
		}
	}
}
