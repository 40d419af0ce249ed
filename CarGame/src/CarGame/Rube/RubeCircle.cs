/*
 * Reads a circle fixture's radius and centre from the JSON object's "circle" entry. The private
 * constructor leaves CircleFromJson as the only way to create one.
 */
using Boomlagoon.JSON;
using UnityEngine;

namespace CarGame.Rube
{
	public class RubeCircle : RubeFixture
	{
        private RubeCircle() { }

		public float Radius { get; private set; }
		public Vector2 Center { get; private set; }

		public static RubeCircle CircleFromJson(JSONObject json)
		{
            RubeCircle circle = new RubeCircle();

			var jsonCircle = json.GetObject("circle");
            circle.Radius = (float)jsonCircle.GetNumber("radius");
            circle.Center = RubeParser.ParseVertex(jsonCircle["center"]);

            return circle;
		}
	}
}
