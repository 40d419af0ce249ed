/*
 * Builds and owns a two-submesh Mesh and two unlit materials from a SpriteMesh asset, in play mode
 * and in the editor. Start, and OnValidate after inspector edits, rebuild both whenever the
 * assigned asset differs from the one last built. The old mesh and materials are destroyed before
 * new ones are made. OnDestroy releases them.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Sprites;

namespace CarGame.Rendering {
    [ExecuteInEditMode]
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public class SpriteMeshRenderer : MonoBehaviour {
        public SpriteMesh SpriteMesh;

        /// <summary>
        /// The asset the current mesh was built from. A mismatch with SpriteMesh triggers a
        /// rebuild.
        /// </summary>
        private SpriteMesh previousSpriteMesh;

        private void Start() {
            var meshRenderer = this.GetComponent<MeshRenderer>();
            // Shadows and light and reflection probes are turned off, since the unlit materials
            // below do not use them.
            meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;
            meshRenderer.useLightProbes = false;
            meshRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;

            var meshFilter = this.GetComponent<MeshFilter>();
            // An existing mesh is taken as already built for the current asset, so no rebuild
            // happens. With no mesh, previousSpriteMesh is null and any assigned asset is built.
            if (meshFilter.sharedMesh != null) {
                this.previousSpriteMesh = this.SpriteMesh;
            }

            CheckSpriteMeshChanged();
        }

        private void OnValidate() {
            CheckSpriteMeshChanged();
        }

        private void CheckSpriteMeshChanged() {
            if (this.SpriteMesh != this.previousSpriteMesh) {
                DestroyMesh();
                DestroyMaterials();
                // A null asset only tears down the old mesh and materials, leaving nothing to
                // render.
                if (this.SpriteMesh != null) {
                    CreateMesh();
                    CreateMaterials();
                }
                this.previousSpriteMesh = this.SpriteMesh;
            }
        }

        private void OnDestroy() {
            DestroyMesh();
            DestroyMaterials();
        }

        private Vector2[] RemappedUVs() {
            // The outer UV is the sprite's rectangle in texture space as (xMin, yMin, xMax, yMax).
            // For an atlased sprite this is a sub-rectangle.
            var outerUV = DataUtility.GetOuterUV(this.SpriteMesh.Sprite);
            var remappedUVScale = new Vector2(outerUV.z - outerUV.x, outerUV.w - outerUV.y);
            var remappedUVBase = new Vector2(outerUV.x, outerUV.y);

            // A sprite covering the whole texture needs no remap, so the asset's own UV array is
            // returned.
            if (remappedUVBase == Vector2.zero && remappedUVScale == Vector2.one) {
                return this.SpriteMesh.UVs;
            }

            var remappedUVs = new Vector2[this.SpriteMesh.UVs.Length];
            for (var i = 0; i < this.SpriteMesh.UVs.Length; ++i) {
                // Example: an outer UV of (0.5, 0, 1, 0.5) gives a scale of (0.5, 0.5) and a base
                // of (0.5, 0). A mesh UV of (1, 1) then maps to (1, 0.5).
                remappedUVs[i] = new Vector2(
                    this.SpriteMesh.UVs[i].x * remappedUVScale.x + remappedUVBase.x,
                    this.SpriteMesh.UVs[i].y * remappedUVScale.y + remappedUVBase.y
                    );
            }

            return remappedUVs;
        }

        private void CreateMesh() {
            var mesh = new Mesh();
            // DontSave keeps the generated mesh out of saved scenes. This component recreates it
            // rather than storing it.
            mesh.hideFlags = HideFlags.DontSave;
            mesh.name = this.SpriteMesh.Sprite.name + "-mesh";
            mesh.vertices = this.SpriteMesh.Vertices;
            mesh.uv = RemappedUVs();
            // Submesh 0 is opaque and submesh 1 is transparent. This order must match the material
            // order in CreateMaterials.
            mesh.subMeshCount = 2;
            mesh.SetTriangles(this.SpriteMesh.OpaqueTriangles, 0);
            mesh.SetTriangles(this.SpriteMesh.TransparentTriangles, 1);

            var meshFilter = this.GetComponent<MeshFilter>();
            meshFilter.sharedMesh = mesh;
        }

        private void DestroyMesh() {
            var meshFilter = this.GetComponent<MeshFilter>();
            var mesh = meshFilter.sharedMesh;
            if (mesh != null) {
                // The mesh is detached before destruction, so the filter never holds a destroyed
                // mesh.
                meshFilter.sharedMesh = null;
                // DestroyImmediate is used because this also runs in edit mode, where deferred
                // Destroy is not allowed.
                DestroyImmediate(mesh);
            }
        }

        private void CreateMaterials() {
            var opaqueMaterial = new Material(Shader.Find("Unlit/Texture"));
            opaqueMaterial.hideFlags = HideFlags.DontSave;
            opaqueMaterial.mainTexture = this.SpriteMesh.Sprite.texture;

            var transparentMaterial = new Material(Shader.Find("Unlit/Transparent"));
            transparentMaterial.hideFlags = HideFlags.DontSave;
            transparentMaterial.mainTexture = this.SpriteMesh.Sprite.texture;

            var meshRenderer = this.GetComponent<MeshRenderer>();
            // Index 0 draws submesh 0 (opaque) and index 1 draws submesh 1 (transparent).
            meshRenderer.sharedMaterials = new Material[] { opaqueMaterial, transparentMaterial };
        }

        private void DestroyMaterials() {
            var meshRenderer = this.GetComponent<MeshRenderer>();
            if (meshRenderer.sharedMaterials.Length > 0) {
                var materials = meshRenderer.sharedMaterials;
                // The renderer's array is emptied first, then every material it held is destroyed.
                meshRenderer.sharedMaterials = new Material[] { };
                for (var i = 0; i < materials.Length; ++i) {
                    DestroyImmediate(materials[i]);
                }
            }
        }
    }
}
