/*
 * Reads a chain fixture's vertex list from the JSON object's "chain" entry. The private
 * constructor leaves ChainFromJson as the only way to create one.
 */
using Boomlagoon.JSON;
using UnityEngine;

namespace CarGame.Rube
{
    public class RubeChain : RubeFixture
    {
        private RubeChain() { }

        public Vector2[] Vertices { get; private set; }

        public static RubeChain ChainFromJson(JSONObject json)
        {
            RubeChain chain = new RubeChain();

            var chainContents = json.GetObject("chain");
            chain.Vertices = RubeParser.ParseVertices(chainContents.GetObject("vertices"));

            return chain;
        }
    }
}
