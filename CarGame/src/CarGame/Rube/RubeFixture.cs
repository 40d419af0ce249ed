/*
 * Builds a fixture from one JSON fixture object. The shape key picks which subclass factory
 * creates the instance, and this method then fills in the settings shared by all fixtures. Shapes
 * are tested in the order polygon, circle, chain, so an object with several shape keys becomes the
 * first one that matches. Optional keys that are absent leave their property at the type default
 * (zero or false).
 */
using Boomlagoon.JSON;
using System;
using UnityEngine;

namespace CarGame.Rube
{
    public class RubeFixture
    {
        public string Name { get; private set; }
        public float Friction { get; private set; }
        public float Restitution { get; private set; }
        public float Density { get; private set; }
        public int CategoryBits { get; private set; }
        public int GroupIndex { get; private set; }
        public bool IsSensor { get; private set; }
        public RubeCustomProperties CustomProperties { get; private set; }

        public RubeFixture()
        {
        }

        public static RubeFixture FromJson(JSONObject json)
        {
            RubeFixture fixture;

            if (json.ContainsKey("polygon")) {
                fixture = RubePolygon.PolygonFromJson(json);
            }else if (json.ContainsKey("circle")) {
                fixture = RubeCircle.CircleFromJson(json);
            }else if (json.ContainsKey("chain")) {
                fixture = RubeChain.ChainFromJson(json);
            }else {
                // An object with no known shape key is rejected, and the JSON text goes into the
                // message.
                throw new ArgumentException(string.Format("Unsupported fixture: {0}", json));
            }

            // Box2dFixtureDef settings
            fixture.Name = json.GetString("name");

            if (json.ContainsKey("density")) {
                fixture.Density = (float)json.GetNumber("density");
            }

            if (json.ContainsKey("friction")) {
                fixture.Friction = (float)json.GetNumber("friction");
            }

            if (json.ContainsKey("restitution")) {
                fixture.Restitution = (float)json.GetNumber("restitution");
            }

            if (json.ContainsKey("filter-categoryBits")) {
                fixture.CategoryBits = (int)json.GetNumber("filter-categoryBits");
            }else {
                // Category bits fall back to 1 when absent, unlike the other numeric settings,
                // which stay 0.
                fixture.CategoryBits = 1;
            }

            if (json.ContainsKey("filter-groupIndex")) {
                fixture.GroupIndex = (int)json.GetNumber("filter-groupIndex");
            }

            if (json.ContainsKey("sensor")) {
                fixture.IsSensor = json.GetBoolean("sensor");
            }

            JSONArray jsonProperties;
            if (json.ContainsKey("customProperties")) {
                jsonProperties = json.GetArray("customProperties");
            }else {
                // An empty array rather than null, so CustomProperties is never null. HasKey then
                // returns false and every getter throws.
                jsonProperties = new JSONArray();
            }
            fixture.CustomProperties = RubeCustomProperties.FromJson(jsonProperties);

            return fixture;
        }
    }

}
