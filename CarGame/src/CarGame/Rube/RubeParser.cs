/*
 * Helpers that turn JSON values into Unity Vector2s for the other parsers.
 */
using UnityEngine;
using Boomlagoon.JSON;

namespace CarGame.Rube
{
    public static class RubeParser
    {
        public static Vector2 ParseVertex(JSONValue jsonValue) {
            if (jsonValue.Type == JSONValueType.Object) {
                // x, y object
                var o = jsonValue.Obj;
                return new Vector2((float)o.GetNumber("x"), (float)o.GetNumber("y"));
            }else {
                // single value for x and y
                float value = (float)jsonValue.Number;
                return new Vector2(value, value);
            }
        }

        /// <summary>
        /// Vertices are stored as two parallel arrays. The count comes from x, so extra y entries
        /// are ignored. Example: x=[0,1] and y=[2,3] give (0,2) and (1,3).
        /// </summary>
        public static Vector2[] ParseVertices(JSONObject json) {
            var x = json.GetArray("x");
            var y = json.GetArray("y");

            Vector2[] vertices = new Vector2[x.Length];

            for (int i = 0; i < x.Length; i++) {
                vertices[i] = new Vector2((float)x[i].Number, (float)y[i].Number);
            }

            return vertices;
        }
    }
}
