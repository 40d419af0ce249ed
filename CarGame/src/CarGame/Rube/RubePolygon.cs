/*
 * Polygon fixture. PolygonFromJson reads its vertices from the nested "polygon" → "vertices" x/y
 * arrays, and RubeFixture.FromJson then sets the shared settings.
 */
using Boomlagoon.JSON;
using UnityEngine;

namespace CarGame.Rube
{
    public class RubePolygon : RubeFixture
    {
        /// <summary>
        /// Private, so only PolygonFromJson creates instances.
        /// </summary>
        private RubePolygon()
        {
        }

        public Vector2[] Vertices { get; private set; }

        public static RubePolygon PolygonFromJson(JSONObject json)
        {
            var polygon = new RubePolygon();

            var jsonPolygon = json.GetObject("polygon");
            polygon.Vertices = RubeParser.ParseVertices(jsonPolygon.GetObject("vertices"));

            return polygon;
        }

    }
}
