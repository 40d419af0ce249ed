/*
 * Builds an immutable body description from one JSON object. It reads name, angle and position,
 * plus optional type, mass data, fixtures and custom properties, and hands nested parts to
 * RubeParser, RubeFixture and RubeCustomProperties.
 */
using Boomlagoon.JSON;
using UnityEngine;

namespace CarGame.Rube
{
    public class RubeBody
    {
        public string Name { get; private set; }
        public float Angle { get; private set; }
        public Vector2 Position { get; private set; }
        public RubeFixture[] Fixtures { get; private set; }
        public float Mass { get; private set; }
        public Vector2 CenterOfMass { get; private set; }
        public float Inertia { get; private set; }
        public RubeBodyType Type { get; private set; }
        public RubeCustomProperties CustomProperties { get; private set; }

        public static RubeBody FromJson(JSONObject json)
        {
            var body = new RubeBody();

            body.Name = json.GetString("name");
            body.Angle = (float)json.GetNumber("angle");
            body.Position = RubeParser.ParseVertex(json["position"]);

            // Optional keys that are absent leave the property at its default: zero, a zero
            // vector, or the enum's zero value.
            if (json.ContainsKey("type"))
            {
                // The JSON number is truncated to int before being cast to the enum.
                body.Type = (RubeBodyType)(int)json.GetNumber("type");
            }
            if (json.ContainsKey("massData-mass"))
            {
                body.Mass = (float)json.GetNumber("massData-mass");
            }
            if (json.ContainsKey("massData-center"))
            {
                body.CenterOfMass = RubeParser.ParseVertex(json["massData-center"]);
            }
            if (json.ContainsKey("massData-I"))
            {
                body.Inertia = (float)json.GetNumber("massData-I");
            }

            if (json.ContainsKey("fixture"))
            {
                var fixtureArray = json.GetArray("fixture");
                body.Fixtures = new RubeFixture[fixtureArray.Length];
                for (int i = 0; i < fixtureArray.Length; ++i)
                {
                    body.Fixtures[i] = RubeFixture.FromJson(fixtureArray[i].Obj);
                }
            }
            else
            {
                // Fixtures is an empty array rather than null when the key is absent, while
                // CustomProperties stays null.
                body.Fixtures = new RubeFixture[] { };
            }

            if (json.ContainsKey("customProperties"))
            {
                body.CustomProperties = RubeCustomProperties.FromJson(json.GetArray("customProperties"));
            }

            return body;
        }
    }
}
