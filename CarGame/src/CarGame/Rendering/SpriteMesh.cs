/*
 * Asset data for a sprite drawn as a custom mesh, with its triangle indices split into opaque and
 * transparent sets.
 */
using UnityEngine;

namespace CarGame.Rendering {
    public class SpriteMesh : ScriptableObject {
        public Sprite Sprite;
        public Vector3[] Vertices;
        public Vector2[] UVs;
        public int[] OpaqueTriangles;
        public int[] TransparentTriangles;
    }
}
