/*
 * Turns burning points into particle effects. Begin resets the grid cells, Fuel merges each point
 * into the cell that contains it, and Render averages each cell and emits fire, smoke and ember
 * particles from it. Patches stay in place after Render and are dropped only by Begin or Clear.
 * Emission credits carry over between patches and frames, so fractional rates add up over time.
 * Fire and embers share a cube mesh that is rebuilt whenever the requested size changes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace M2FT
{
    public sealed class BurningVisual
    {
        /// <summary>
        /// Cell index found by flooring position over cell size: with x 0.25 and size 0.1, x
        /// becomes 2. The hash multiplies each axis by a large constant and combines them with XOR.
        /// </summary>
        struct Key : System.IEquatable<Key>
        {
            public int x, y, z;
            public Key(Vector3 p, float size)
            {
                x = Mathf.FloorToInt(p.x / size);
                y = Mathf.FloorToInt(p.y / size);
                z = Mathf.FloorToInt(p.z / size);
            }
            public bool Equals(Key other) { return x == other.x && y == other.y && z == other.z; }
            public override bool Equals(object other) { return other is Key && Equals((Key)other); }
            public override int GetHashCode() { return x * 73856093 ^ y * 19349663 ^ z * 83492791; }
        }

        /// <summary>
        /// Holds sums of positions and velocities plus the number of points added. Render divides
        /// these sums by count to get averages, and fade keeps the largest fade seen.
        /// </summary>
        struct Patch
        {
            public Vector3 p, v;
            public float fade;
            public int count;
        }

        readonly Transform owner;
        readonly ParticleSystem fire, smoke, embers;
        readonly ParticleSystemRenderer fireRenderer, smokeRenderer, emberRenderer;
        readonly Dictionary<Key, Patch> patches = new Dictionary<Key, Patch>();
        readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
        /// <summary>
        /// These credits hold fractional particle counts until they reach a whole particle.
        /// </summary>
        float size, fireCredit, smokeCredit, emberCredit;
        int limit;
        Mesh cube;
        Vector3 cubeSize;

        /// <summary>
        /// Kinds 0, 1 and 2 select fire, smoke and ember settings in Create.
        /// </summary>
        public BurningVisual(Transform parent)
        {
            owner = parent;
            fire = Create("Fire particles", 1536, 0, out fireRenderer);
            smoke = Create("Smoke particles", 512, 1, out smokeRenderer);
            embers = Create("Ember particles", 256, 2, out emberRenderer);
        }

        ParticleSystem Create(string label, int capacity, int kind, out ParticleSystemRenderer renderer)
        {
            // The object stays inactive while the system is configured and is only activated once
            // all settings are in place.
            var go = new GameObject(label);
            go.layer = owner.gameObject.layer;
            go.transform.SetParent(owner, false);
            go.SetActive(false);

            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop();
            ps.Clear();
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.maxParticles = capacity;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startSpeed = 0;
            main.startLifetime = 1;
            main.startSize = 1;

            // Emission and shape are off because every particle comes from explicit Emit calls.
            var emission = ps.emission; emission.enabled = false;
            var shape = ps.shape; shape.enabled = false;
            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = kind == 0 ? 0.45f : 0.16f;
            noise.frequency = kind == 0 ? 2.8f : 0.8f;
            noise.scrollSpeed = kind == 0 ? 5f : 0.6f;
            noise.damping = true;

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Fire grows to full size by mid-life and then shrinks to 0.12. Embers shrink from 1
            // to 0, and smoke swells from 0.45 to 2.5.
            size.size = kind == 0
                ? new ParticleSystem.MinMaxCurve(1, new AnimationCurve(
                    new Keyframe(0, 0), new Keyframe(0.16f, .7f), new Keyframe(.55f, 1), new Keyframe(1, .12f)))
                : new ParticleSystem.MinMaxCurve(1, new AnimationCurve(
                    new Keyframe(0, kind == 2 ? 1 : .45f), new Keyframe(1, kind == 2 ? 0 : 2.5f)));

            var grad = new Gradient();
            // Alpha rises to 0.35 for smoke or 0.9 for the other kinds at 15% of the lifetime,
            // then fades to zero.
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(kind == 1 ? .35f : .9f, .15f),
                        new GradientAlphaKey(0, 1) });
            var color = ps.colorOverLifetime; color.enabled = true; color.color = grad;

            renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.alignment = ParticleSystemRenderSpace.View;
            renderer.sortMode = ParticleSystemSortMode.Distance;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            go.SetActive(true);
            ps.Clear();
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Call this before Fuel. Cell size has a floor of 0.08, and the patch limit is clamped to
        /// the range 8 to 192.
        /// </summary>
        public void Begin(float cellSize, int maxPatches)
        {
            patches.Clear();
            size = Mathf.Max(0.08f, cellSize);
            limit = Mathf.Clamp(maxPatches, 8, 192);
        }

        /// <summary>
        /// Once the limit is reached, points that land in new cells are dropped, while existing
        /// cells keep accumulating.
        /// </summary>
        public void Fuel(Vector3 p, Vector3 v, float particleSize, float fade, Transform surface)
        {
            var key = new Key(p, size);
            Patch patch;
            if (!patches.TryGetValue(key, out patch))
            {
                if (patches.Count >= limit) return;
                patch = new Patch();
            }
            patch.p += p; patch.v += v; patch.count++;
            patch.fade = Mathf.Max(patch.fade, fade);
            patches[key] = patch;
        }

        void Emit(ParticleSystem ps, Vector3 p, Vector3 v, float width, float life, Color tint)
        {
            var e = new ParticleSystem.EmitParams();
            e.position = p; e.velocity = v; e.startSize = width; e.startLifetime = life;
            e.startColor = tint; e.rotation = Random.Range(-35f, 35f);
            ps.Emit(e, 1);
        }

        public void Render(Material flame, Material soot, float height, float smokeAmount, Vector3 wind, float rollSpeed,
            float motionResponse, Vector3 meshSize)
        {
            if (fire == null) return;
            // The mesh is rebuilt only on first use or when meshSize changes; that rebuild also
            // switches fire and embers to world-aligned mesh rendering.
            if (cube == null || cubeSize != meshSize)
            {
                if (cube != null) Object.Destroy(cube);
                cube = FireCubeMesh.Create(meshSize);
                cubeSize = meshSize;
                fireRenderer.renderMode = ParticleSystemRenderMode.Mesh;
                fireRenderer.mesh = cube;
                fireRenderer.alignment = ParticleSystemRenderSpace.World;
                emberRenderer.renderMode = ParticleSystemRenderMode.Mesh;
                emberRenderer.mesh = cube;
                emberRenderer.alignment = ParticleSystemRenderSpace.World;
            }
            fireRenderer.sharedMaterial = flame;
            smokeRenderer.sharedMaterial = soot;
            emberRenderer.sharedMaterial = flame;
            // The same clamped roll speed drives the shader property and, multiplied by three, the
            // fire noise scroll.
            properties.SetFloat("_RollSpeed", Mathf.Clamp(rollSpeed, .2f, 6f));
            fireRenderer.SetPropertyBlock(properties);
            emberRenderer.SetPropertyBlock(properties);
            var noise = fire.noise;
            noise.scrollSpeed = Mathf.Clamp(rollSpeed, .2f, 6f) * 3f;
            noise.strength = .3f + size * 1.5f;
            // Capping dt at 0.1 keeps a long frame from producing a large burst of particles.
            float dt = Mathf.Min(Time.deltaTime, .1f);
            foreach (var patch in patches.Values)
            {
                Vector3 p = patch.p / patch.count, v = patch.v / patch.count;
                // A patch of 4 points gives 0.9 + 2 × 0.2 = 1.3 times the cell size. Sixteen or
                // more points hit the 1.7 cap, and a single point gives 1.1.
                float width = size * Mathf.Clamp(.9f + Mathf.Sqrt(patch.count) * .2f, 1, 1.7f) * patch.fade;
                Vector3 drift = Vector3.ClampMagnitude(v, 30f) * Mathf.Clamp01(motionResponse * 4f) + wind;
                // Credits are added once per patch, so total emission grows with the number of
                // patches. At 60 fps each patch adds about 0.75 fire credit.
                fireCredit += dt * 45; smokeCredit += dt * 8 * Mathf.Clamp(smokeAmount, 0, 3); emberCredit += dt * 3;
                // At most 8 fire particles per patch are emitted per frame, and the fractional
                // remainder carries over.
                int count = Mathf.Min(8, Mathf.FloorToInt(fireCredit)); fireCredit -= count;
                for (int i = 0; i < count; i++)
                    Emit(fire, p, drift + Vector3.up * (height * width * 3) + Random.insideUnitSphere * width * 1.5f,
                        width * 2, Random.Range(.35f, .65f), Color.white);
                // Smoke and embers emit at most one particle each per patch per frame.
                if (smokeCredit >= 1)
                {
                    smokeCredit -= 1;
                    Emit(smoke, p + Vector3.up * width, drift * .3f + Vector3.up * .6f, width * 2,
                        Random.Range(1.8f, 3.2f), Color.white);
                }
                if (emberCredit >= 1)
                {
                    emberCredit -= 1;
                    Emit(embers, p, drift + Vector3.up * 1.8f + Random.insideUnitSphere * .6f, .025f,
                        Random.Range(.4f, 1f), new Color(1, .5f, .1f));
                }
            }
        }

        /// <summary>
        /// Empties the cells and existing particles and zeroes the credits so no leftover emission
        /// carries into the next use.
        /// </summary>
        public void Clear()
        {
            patches.Clear();
            fire.Clear(); smoke.Clear(); embers.Clear();
            fireCredit = smokeCredit = emberCredit = 0;
        }
        /// <summary>
        /// Only the renderers are toggled, so the particle systems keep simulating while hidden.
        /// </summary>
        public void SetEnabled(bool value) { fireRenderer.enabled = value; smokeRenderer.enabled = value; emberRenderer.enabled = value; }
        /// <summary>
        /// Destroys the three child objects and the generated cube mesh.
        /// </summary>
        public void Dispose()
        {
            if (fire != null) Object.Destroy(fire.gameObject);
            if (smoke != null) Object.Destroy(smoke.gameObject);
            if (embers != null) Object.Destroy(embers.gameObject);
            if (cube != null) Object.Destroy(cube);
        }
    }
}
