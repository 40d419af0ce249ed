/*
 * Reads one image entry from JSON and links it to the body it is drawn on. Angle, flip and render
 * order are optional and fall back to 0, false and 0. Name, file, aspect scale, center, scale and
 * body index are read without a presence check. The body index points into an already built bodies
 * array, so bodies must be parsed first.
 */
using UnityEngine;
using Boomlagoon.JSON;

namespace CarGame.Rube
{
    /**
     * A RubeImage is a sprite from a texture, that's slapped on top of a RubeBody.
     */
    public class RubeImage
    {
        public string Name { get; private set; }

        public string File { get; private set; }

        public float AspectScale { get; private set; }

        public Vector2 Center { get; private set; }

        public float Angle { get; private set; }

        public float Scale { get; private set; }

        public bool IsFlipped { get; private set; }

        public int RenderOrder { get; private set; }

        public RubeBody Body { get; private set;}

        public RubeImage()
        {
        }

        /**
         * bodies must be a fully instantiated bodies object.
         */
        public static RubeImage FromJson(JSONObject json, RubeBody[] bodies)
        {
            var image = new RubeImage();

            image.Name = json.GetString("name");
            image.File = json.GetString("file");
            image.AspectScale = (float)json.GetNumber("aspectScale");
            // The center may be an {x, y} object or a single number applied to both axes.
            image.Center = RubeParser.ParseVertex(json["center"]);

            if (json.ContainsKey("angle")) {
                image.Angle = (float)json.GetNumber("angle");
            }

            image.Scale = (float)json.GetNumber("scale");

            if (json.ContainsKey("flip")) {
                image.IsFlipped = json.GetBoolean("flip");
            }

            if (json.ContainsKey("renderOrder")) {
                image.RenderOrder = (int)json.GetNumber("renderOrder");
            }

            int bodyIndex = (int)json.GetNumber("body");
            // A negative index such as -1 means the image belongs to no body, and Body stays null.
            // An index at or past the array length throws IndexOutOfRangeException.
            if (bodyIndex >= 0) {
                image.Body = bodies[bodyIndex];
            }

            return image;
        }
    }
}
