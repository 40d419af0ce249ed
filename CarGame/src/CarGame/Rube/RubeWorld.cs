/*
 * Parses a whole scene JSON into arrays of bodies, images and joints plus world custom properties,
 * and offers lookups by name. Bodies are built first because image and joint parsing resolve body
 * indices against the finished array. Images and joints are optional and become empty arrays when
 * absent.
 */
using Boomlagoon.JSON;
using System;

namespace CarGame.Rube
{
    public class RubeWorld
    {
        public RubeWorld()
        {
        }

        public float Gravity { get; private set; }
        public RubeBody[] Bodies { get; private set; }
        public RubeImage[] Images { get; private set; }
        public RubeJoint[] Joints { get; private set; }
        public RubeCustomProperties CustomProperties { get; private set; }

        public static RubeWorld FromJson(JSONObject json)
        {
            var world = new RubeWorld();

            // Only the y component of gravity is kept: {x:0, y:-10} gives -10, and a single number
            // n gives n.
            world.Gravity = RubeParser.ParseVertex(json["gravity"]).y;

            // bodies
            var jsonBodies = json.GetArray("body");
            // The "body" array is read without a ContainsKey check, unlike images and joints.
            world.Bodies = new RubeBody[jsonBodies.Length];

            for (int i = 0; i < jsonBodies.Length; i++) {
                world.Bodies[i] = RubeBody.FromJson(jsonBodies[i].Obj);
            }

            // images
            if (json.ContainsKey("image")) {
                var jsonImages = json.GetArray("image");
                world.Images = new RubeImage[jsonImages.Length];

                for (int i = 0; i < jsonImages.Length; i++) {
                    world.Images[i] = RubeImage.FromJson(jsonImages[i].Obj, world.Bodies);
                }
            }else {
                world.Images = new RubeImage[0];
            }

            // joints
            if (json.ContainsKey("joint")) {
                var jsonJoints = json.GetArray("joint");
                world.Joints = new RubeJoint[jsonJoints.Length];

                for (int i = 0; i < jsonJoints.Length; i++) {
                    world.Joints[i] = RubeJoint.FromJson(jsonJoints[i].Obj, world.Bodies);
                }
            }else {
                world.Joints = new RubeJoint[0];
            }

            // custom props
            if (json.ContainsKey("customProperties")) {
                world.CustomProperties = RubeCustomProperties.FromJson(json.GetArray("customProperties"));
            }

            return world;
        }

        /// <summary>
        /// Returns the first body whose name matches exactly (case-sensitive), and throws
        /// ArgumentException if no body matches.
        /// </summary>
        public RubeBody GetBodyByName(string name)
        {
            foreach (var body in Bodies) {
                if (body.Name.Equals(name)) {
                    return body;
                }
            }
            throw new ArgumentException(string.Format("No body named '{0}'", name));
        }

        /// <summary>
        /// Same first-match, case-sensitive search over images; an empty Images array always
        /// throws.
        /// </summary>
        public RubeImage GetImageByName(string name)
        {
            foreach (var image in Images) {
                if (image.Name.Equals(name)) {
                    return image;
                }
            }
            throw new ArgumentException(string.Format("No image named '{0}'", name));
        }
    }
}
