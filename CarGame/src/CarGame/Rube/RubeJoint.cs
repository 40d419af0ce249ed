/*
 * Creates a joint from JSON. The "type" string selects the subclass factory, which reads the
 * type-specific fields, and this method then fills in the fields shared by joints. BodyA and BodyB
 * are looked up by index in the supplied array, so the bodies must be built first.
 */
using UnityEngine;
using Boomlagoon.JSON;
using System;

namespace CarGame.Rube
{
    public class RubeJoint
    {
        public string Name { get; private set; }
        public RubeBody BodyA { get; private set; }
        public RubeBody BodyB { get; private set; }
        public Vector2 AnchorA { get; private set; }
        public Vector2 AnchorB { get; private set; }
        public Vector2 LocalAxisA { get; private set; }
        public bool CollideConnected { get; private set; }

        public RubeJoint()
        {
        }

        /**
         * bodies must be a fully instantiated bodies object.
         */
        public static RubeJoint FromJson(JSONObject json, RubeBody[] bodies)
        {
            RubeJoint joint;

            string type = json.GetString("type");
            // string.Equals is ordinal and case-sensitive, so only the exact text "wheel" is
            // accepted. Any other type, such as "Wheel", throws ArgumentException.
            if (type.Equals("wheel")) {
                joint = RubeWheelJoint.WheelFromJson(json);
            }else {
                throw new ArgumentException("Unknown joint type: " + type);
            }

            joint.Name = json.GetString("name");
            // An index outside the bodies array throws IndexOutOfRangeException.
            joint.BodyA = bodies[(int)json.GetNumber("bodyA")];
            joint.BodyB = bodies[(int)json.GetNumber("bodyB")];
            joint.AnchorA = RubeParser.ParseVertex(json["anchorA"]);
            joint.AnchorB = RubeParser.ParseVertex(json["anchorB"]);
            joint.LocalAxisA = RubeParser.ParseVertex(json["localAxisA"]);
            joint.CollideConnected = json.GetBoolean("collideConnected");

            return joint;
        }
    }
}
