/*
 * Turns a particle system into world-aligned cube meshes of a given size, using its own copy of
 * the material. OnDestroy frees the mesh and material that this component created at runtime.
 */
using FistVR;
using UnityEngine;

namespace M2FT
{
    public sealed class NativeCubeFireVisual : MonoBehaviour
    {
        private Mesh ownedMesh;
        private Material ownedMaterial;

        public void Configure(ParticleSystem particles, Material material, Vector3 size)
        {
            var renderer = particles.GetComponent<ParticleSystemRenderer>();
            ownedMesh = FireCubeMesh.Create(size);
            renderer.renderMode = ParticleSystemRenderMode.Mesh;
            renderer.mesh = ownedMesh;
            renderer.alignment = ParticleSystemRenderSpace.World;
            if (material != null)
            {
                // Copies the material so OnDestroy can destroy this instance without touching the
                // shared source asset.
                ownedMaterial = new Material(material);
                renderer.sharedMaterial = ownedMaterial;
            }
        }

        void OnDestroy()
        {
            if (ownedMesh != null) Destroy(ownedMesh);
            if (ownedMaterial != null) Destroy(ownedMaterial);
        }
    }
}
