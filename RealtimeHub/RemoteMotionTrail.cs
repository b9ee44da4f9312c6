/*
 * Leaves a dust trail behind a moving planet by emitting particles along the path between
 * successive positions. The constructor builds a world-space particle system with emission off and
 * a white fade over lifetime. Its material is borrowed from the planet's own particle renderers,
 * or else built as a soft procedural sprite. Apply takes each new position and emits dust along
 * the segment since the last one, restarting without a trail when the position jumps too far. Hide
 * clears the particles, and Dispose destroys the object and its material.
 */
using System;
using UnityEngine;

namespace RealtimeHub
{
    internal sealed class RemoteMotionTrail
    {
        private static Texture2D softParticleTexture;
        private readonly GameObject dustObject;
        private readonly ParticleSystem dust;
        private readonly ParticleSystemRenderer dustRenderer;
        /// <summary>
        /// Stays false until the first Apply after construction or Hide, and that first Apply only
        /// records a starting point.
        /// </summary>
        private bool hasPosition;
        private Vector3 previousPosition;
        public RemoteMotionTrail(Transform parent, PlanetRenderer source, int sortingOrder)
        {
            Material material = CreateTrailMaterial(source);
            dustObject = new GameObject("AST Remote Trail Dust");
            // The dust object sits at the scene root at the origin with an identity transform.
            // Because nothing moves it, the world positions passed to Emit are exactly where the
            // particles appear.
            dustObject.transform.SetParent(null, false);
            dustObject.transform.position = Vector3.zero;
            dustObject.transform.rotation = Quaternion.identity;
            dustObject.transform.localScale = Vector3.one;
            dust = dustObject.AddComponent<ParticleSystem>();
            var main = dust.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 1500;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.38f, 0.68f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.01f, 0.06f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.18f);
            var emission = dust.emission;
            // Emission and shape are off because every particle comes from explicit Emit calls in
            // EmitDust.
            emission.enabled = false;
            var shape = dust.shape;
            shape.enabled = false;
            var colorOverLifetime = dust.colorOverLifetime;
            colorOverLifetime.enabled = true;
            Gradient whiteFade = new Gradient();
            // White across the whole lifetime keeps each emitted start color. Alpha fades from
            // 0.92, through 0.62 at 55% of the lifetime, down to 0.
            whiteFade.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(Color.white, 1f),
                },
                new[]
                {
                    new GradientAlphaKey(0.92f, 0f),
                    new GradientAlphaKey(0.62f, 0.55f),
                    new GradientAlphaKey(0f, 1f),
                });
            colorOverLifetime.color = new ParticleSystem.MinMaxGradient(whiteFade);
            dustRenderer = dustObject.GetComponent<ParticleSystemRenderer>();
            if (dustRenderer != null)
            {
                dustRenderer.renderMode = ParticleSystemRenderMode.Billboard;
                // Takes the sorting layer from the planet's sprite renderer when one exists and
                // draws one order above the given value.
                SpriteRenderer sourceSprite = source == null || source.sprite == null ? null : source.sprite.meshRenderer;
                if (sourceSprite != null)
                    dustRenderer.sortingLayerID = sourceSprite.sortingLayerID;
                dustRenderer.sortingOrder = sortingOrder + 1;
                if (material != null)
                    dustRenderer.sharedMaterial = new Material(material);
            }
            if (material != null)
                UnityEngine.Object.Destroy(material);
            dust.Play();
        }

        /// <summary>
        /// A move of more than 3 units counts as a jump: the trail is cleared and restarted without
        /// a streak across the gap. Smaller moves of at least 0.008 emit dust along the segment,
        /// and shorter ones only update the stored position.
        /// </summary>
        public void Apply(PlanetState state, Color renderedPlanetColor)
        {
            if (dust == null)
                return;
            Vector3 position = state.Position;
            Color color = renderedPlanetColor;
            // Opacity is forced to full here because EmitDust picks each particle's alpha at
            // random.
            color.a = 1f;
            // Keeps the material white so the particle start color alone decides the hue.
            SetMaterialTintNeutral();
            if (!hasPosition || Vector3.Distance(previousPosition, position) > 3f)
            {
                dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                dust.Play();
                previousPosition = position;
                hasPosition = true;
                return;
            }
            float distance = Vector3.Distance(previousPosition, position);
            if (distance >= 0.008f)
                EmitDust(previousPosition, position, distance, color);
            previousPosition = position;
        }

        public void Hide()
        {
            // Clearing this makes the next Apply treat its position as a fresh start instead of
            // drawing from the last position seen before hiding.
            hasPosition = false;
            if (dust != null)
                dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        public void Dispose()
        {
            if (dustRenderer != null && dustRenderer.sharedMaterial != null)
                UnityEngine.Object.Destroy(dustRenderer.sharedMaterial);
            if (dustObject != null)
                UnityEngine.Object.Destroy(dustObject);
        }

        private void EmitDust(Vector3 start, Vector3 end, float distance, Color color)
        {
            if (!dust.isPlaying)
                dust.Play();
            // There is one step per 0.013 units, clamped to 1 through 64, with five particles per
            // step. A move of 0.1 gives ceil(7.69) = 8 steps and 40 particles. Moves near the
            // 3-unit jump limit hit the 64-step cap and emit 320 particles.
            int steps = Mathf.Clamp(Mathf.CeilToInt(distance / 0.013f), 1, 64);
            for (int i = 0; i < steps; i++)
            {
                float t0 = i / (float)steps;
                float t1 = (i + 1) / (float)steps;
                for (int sample = 0; sample < 5; sample++)
                {
                    // Each sample picks a random point inside its own slice of the segment, so
                    // particles spread evenly along the path without lining up.
                    float t = UnityEngine.Random.Range(t0, t1);
                    Vector3 position = Vector3.Lerp(start, end, t);
                    Vector2 jitter = UnityEngine.Random.insideUnitCircle * 0.08f;
                    // The same random offset of up to 0.08 both shifts the particle and, scaled by
                    // 0.18, gives it a slow outward drift of at most 0.0144.
                    Vector3 velocity = new Vector3(jitter.x, jitter.y, 0f) * 0.18f;

                    var emitParams = new ParticleSystem.EmitParams();
                    emitParams.position = position + new Vector3(jitter.x, jitter.y, 0f);
                    emitParams.velocity = velocity;
                    emitParams.startColor = new Color(
                        color.r,
                        color.g,
                        color.b,
                        UnityEngine.Random.Range(0.35f, 0.72f));
                    emitParams.startSize = UnityEngine.Random.Range(0.08f, 0.18f);
                    emitParams.startLifetime = UnityEngine.Random.Range(0.38f, 0.68f);
                    dust.Emit(emitParams, 1);
                }
            }
        }

        private void SetMaterialTintNeutral()
        {
            if (dustRenderer != null && dustRenderer.sharedMaterial != null && dustRenderer.sharedMaterial.HasProperty("_Color"))
                dustRenderer.sharedMaterial.color = Color.white;
        }

        /// <summary>
        /// Returns a new material for the caller to own. It is either a white-tinted copy of one of
        /// the planet's particle materials, or a Sprites/Default material with the soft texture in
        /// render queue 3000. It returns null when that shader can't be found.
        /// </summary>
        private static Material CreateTrailMaterial(PlanetRenderer source)
        {
            if (source != null)
            {
                ParticleSystemRenderer native = null;
                foreach (ParticleSystemRenderer renderer in source.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    if (renderer == null || renderer.sharedMaterial == null)
                        continue;
                    string name = (renderer.gameObject.name ?? "");
                    // The first Sparks or Core renderer seen is held only until a Tail renderer
                    // turns up.
                    if (native == null && (name.Equals("Sparks", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("Core", StringComparison.OrdinalIgnoreCase)))
                        native = renderer;

                    // Prefer the Tail renderer over the Sparks/Core particle layers.
                    if (!name.Equals("Tail", StringComparison.OrdinalIgnoreCase))
                        continue;
                    native = renderer;
                    break;
                }
                if (native != null && native.sharedMaterial != null)
                {
                    Material nativeMaterial = new Material(native.sharedMaterial);
                    nativeMaterial.name = "AST Native Remote Trail";
                    nativeMaterial.hideFlags = HideFlags.HideAndDontSave;
                    if (nativeMaterial.HasProperty("_Color"))
                        nativeMaterial.color = Color.white;
                    return nativeMaterial;
                }
            }

            Shader unlit = Shader.Find("Sprites/Default");
            if (unlit == null)
                return null;
            Material material = new Material(unlit);
            material.name = "AST Soft Remote Trail";
            material.hideFlags = HideFlags.HideAndDontSave;
            if (material.HasProperty("_MainTex"))
                material.SetTexture("_MainTex", GetSoftParticleTexture());
            if (material.HasProperty("_Color"))
                material.color = Color.white;
            material.renderQueue = 3000;
            return material;
        }

        /// <summary>
        /// Builds a 64×64 white texture whose alpha falls off as (1 - d/r)^1.65 from the center,
        /// with r = 30.72 pixels. Alpha is 1 at the center, about 0.32 halfway out and 0 beyond r.
        /// The texture is built once and shared by every trail.
        /// </summary>
        private static Texture2D GetSoftParticleTexture()
        {
            if (softParticleTexture != null)
                return softParticleTexture;
            const int size = 64;
            Color[] pixels = new Color[size * size];
            Vector2 center = new Vector2((size - 1) * 0.5f, (size - 1) * 0.5f);
            float radius = size * 0.48f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float t = Vector2.Distance(new Vector2(x, y), center) / radius;
                    float alpha = Mathf.Pow(Mathf.Clamp01(1f - t), 1.65f);
                    pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
            softParticleTexture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            softParticleTexture.name = "AST Soft Trail Particle";
            softParticleTexture.hideFlags = HideFlags.HideAndDontSave;
            softParticleTexture.filterMode = FilterMode.Bilinear;
            softParticleTexture.wrapMode = TextureWrapMode.Clamp;
            softParticleTexture.SetPixels(pixels);
            softParticleTexture.Apply(false, true);
            return softParticleTexture;
        }
    }
}
