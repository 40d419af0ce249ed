/*
 * Wheel joint that adds suspension spring settings. WheelFromJson reads both of them as required
 * numbers, and RubeJoint.FromJson then fills in the name, bodies, anchors and axis.
 */
using UnityEngine;
using Boomlagoon.JSON;

namespace CarGame.Rube
{
    public class RubeWheelJoint : RubeJoint
    {
        public float SpringDampingRatio { get; set; }
        public float SpringFrequency { get; set; }

        public static RubeWheelJoint WheelFromJson(JSONObject json)
        {
            var joint = new RubeWheelJoint();
            joint.SpringDampingRatio = (float)json.GetNumber("springDampingRatio");
            joint.SpringFrequency = (float)json.GetNumber("springFrequency");

            return joint;
        }
    }
}
