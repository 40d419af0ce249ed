/*
 * Parses one scene JSON through RubeWorld.FromJson and checks that bodies, fixtures, custom
 * properties, images and joints come out with their values. Image and joint references to bodies
 * by array index are expected to resolve to the very same body objects. A second case expects
 * ArgumentException for an unknown body name, a missing custom property and an unsupported joint
 * type.
 */
using System;
using Boomlagoon.JSON;
using CarGame.Rube;
using Xunit;

namespace CarGame.Tests
{
    public class RubeWorldTests
    {
        private const string Scene = @"{
  ""gravity"": { ""x"": 0, ""y"": -10 },
  ""body"": [
    { ""name"": ""car_body"", ""angle"": 0.25, ""position"": { ""x"": 1.5, ""y"": -2 }, ""type"": 2, ""massData-mass"": 120,
      ""massData-center"": 0, ""fixture"": [
        { ""name"": ""hull"", ""density"": 2, ""friction"": 0.4, ""polygon"": { ""vertices"": { ""x"": [0, 2, 2], ""y"": [0, 0, 1] } } } ],
      ""customProperties"": [ { ""name"": ""TopSpeed"", ""float"": 31.5 }, { ""name"": ""Gears"", ""int"": 4 } ] },
    { ""name"": ""front_wheel"", ""angle"": 0, ""position"": { ""x"": 2.5, ""y"": -2.5 },
      ""fixture"": [ { ""name"": ""tire"", ""circle"": { ""radius"": 0.45, ""center"": 0 } } ] }
  ],
  ""image"": [ { ""name"": ""body_image"", ""file"": ""../cars/body.png"", ""aspectScale"": 1, ""center"": { ""x"": 0, ""y"": 0.5 },
                 ""scale"": 2, ""flip"": true, ""body"": 0 } ],
  ""joint"": [ { ""type"": ""wheel"", ""name"": ""front"", ""bodyA"": 0, ""bodyB"": 1, ""anchorA"": { ""x"": 1, ""y"": -0.5 },
                 ""anchorB"": 0, ""localAxisA"": { ""x"": 0, ""y"": 1 }, ""collideConnected"": false,
                 ""springDampingRatio"": 0.7, ""springFrequency"": 4 } ]
}";

        [Fact]
        public void SceneIsReadWithBodiesImagesAndJoints()
        {
            var world = RubeWorld.FromJson(JSONObject.Parse(Scene));

            // Gravity is compared with a single float, the y value of the gravity object.
            Assert.Equal(-10f, world.Gravity);
            var body = world.GetBodyByName("car_body");
            Assert.Equal(1.5f, body.Position.x);
            // The numeric "type" 2 is expected to map to RubeBodyType.Dynamic.
            Assert.Equal(RubeBodyType.Dynamic, body.Type);
            Assert.Equal(0f, body.CenterOfMass.y);
            Assert.Equal(31.5f, body.CustomProperties.GetFloat("TopSpeed"));
            Assert.Equal(4, body.CustomProperties.GetInt("Gears"));
            // Polygon vertices arrive as parallel x and y arrays. Three entries in each give three
            // vertices.
            Assert.Equal(3, ((RubePolygon)body.Fixtures[0]).Vertices.Length);
            Assert.Equal(0.45f, ((RubeCircle)world.Bodies[1].Fixtures[0]).Radius);

            var image = world.Images[0];
            // Assert.Same requires the image's body index 0 to resolve to the same instance that
            // GetBodyByName returned, not an equal copy.
            Assert.Same(body, image.Body);
            Assert.True(image.IsFlipped);

            var joint = (RubeWheelJoint)world.Joints[0];
            Assert.Same(world.Bodies[1], joint.BodyB);
            Assert.Equal(4f, joint.SpringFrequency);
            Assert.Equal(0f, joint.AnchorB.x);
        }

        [Fact]
        public void MissingBodyAndUnknownJointAreRefused()
        {
            var world = RubeWorld.FromJson(JSONObject.Parse(Scene));
            Assert.Throws<ArgumentException>(() => world.GetBodyByName("rear_wheel"));
            // A missing custom property throws instead of returning a default.
            Assert.Throws<ArgumentException>(() => world.Bodies[0].CustomProperties.GetString("Nope"));

            // Only the joint's type string changes to "rope". The whole parse is then expected to
            // fail, not just skip that joint.
            var withRope = Scene.Replace("\"type\": \"wheel\"", "\"type\": \"rope\"");
            Assert.Throws<ArgumentException>(() => RubeWorld.FromJson(JSONObject.Parse(withRope)));
        }
    }
}
