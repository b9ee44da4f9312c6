/*
 * Clones a particle system from a template and replays received particle state on the copy.
 * CloneFrom instantiates the template's object, strips its scripts and silences every nested
 * system and renderer except the root one. It then copies the material and leaves the clone
 * stopped and inactive. Apply sets the pose, colors, emission, shape and sorting from the state,
 * then activates and plays the system; glitter burst layers also emit extra particles as they
 * move. StopAndHide clears and deactivates the clone again, and flags fixed in the constructor
 * decide whether colors follow the planet.
 */
using System;
using UnityEngine;

namespace RealtimeHub
{
    internal sealed class RemoteParticleLayer
    {
        private readonly ParticleSystem system;
        private readonly ParticleSystemRenderer renderer;
        private readonly GradientAlphaKey[] lifetimeAlphaKeys;
        /// <summary>
        /// Set only for objects whose name contains "Burst" under a path containing
        /// "LightVoidPalette_PlanetGlitter". Such layers get manual bursts from
        /// UpdateMovementBurst.
        /// </summary>
        private readonly bool movementBurst;
        private readonly bool nativePlanetTrail;
        /// <summary>
        /// When set, Apply swaps the state's RGB for the planet trail color while keeping the
        /// state's alpha. It is true for Tail, Sparks and Core layers, for movement bursts, and for
        /// anything whose name or path mentions Trail or Glitter in any case.
        /// </summary>
        private readonly bool colorMatchPlanet;
        private bool hasLastBurstPosition;
        private Vector3 lastBurstPosition;
        /// <summary>
        /// Apply sets this to true, and nothing in this class sets it back.
        /// </summary>
        public bool SeenThisFrame;

        private RemoteParticleLayer(ParticleSystem particleSystem, string path)
        {
            system = particleSystem;
            renderer = particleSystem.GetComponent<ParticleSystemRenderer>();
            movementBurst = (particleSystem.gameObject.name ?? "").IndexOf("Burst", StringComparison.OrdinalIgnoreCase) >= 0
                && (path ?? "").IndexOf("LightVoidPalette_PlanetGlitter", StringComparison.Ordinal) >= 0;
            string gameObjectName = particleSystem.gameObject.name ?? "";
            nativePlanetTrail = string.Equals(gameObjectName, "Tail", StringComparison.OrdinalIgnoreCase)
                || string.Equals(gameObjectName, "Sparks", StringComparison.OrdinalIgnoreCase)
                || string.Equals(gameObjectName, "Core", StringComparison.OrdinalIgnoreCase);
            string safePath = path ?? "";
            colorMatchPlanet = nativePlanetTrail || movementBurst
                || gameObjectName.IndexOf("Trail", StringComparison.OrdinalIgnoreCase) >= 0
                || gameObjectName.IndexOf("Glitter", StringComparison.OrdinalIgnoreCase) >= 0
                || safePath.IndexOf("Trail", StringComparison.OrdinalIgnoreCase) >= 0
                || safePath.IndexOf("Glitter", StringComparison.OrdinalIgnoreCase) >= 0;
            ParticleSystem.ColorOverLifetimeModule colorOverLifetime = particleSystem.colorOverLifetime;
            // The template's lifetime alpha curve is captured once, so Apply can rebuild the color
            // gradient with new colors but keep the original fade.
            lifetimeAlphaKeys = ReadAlphaKeys(colorOverLifetime.color);
        }

        public int VisibleParticleCount
        {
            get { return system != null ? system.particleCount : 0; }
        }

        public static RemoteParticleLayer CloneFrom(ParticleSystem template, Transform parent, Transform sourceRoot, string path)
        {
            if (template == null || parent == null)
                return null;
            // Returns null if the template or parent is null, or if the copy has no ParticleSystem
            // on its root.
            GameObject clone = UnityEngine.Object.Instantiate(template.gameObject);
            clone.name = "AST Remote Particle " + template.gameObject.name;
            clone.transform.SetParent(parent, false);
            if (sourceRoot != null)
                SetRelativeTransform(sourceRoot, template.transform, clone.transform);

            ParticleSystem remoteSystem = clone.GetComponent<ParticleSystem>();
            if (remoteSystem == null)
            {
                UnityEngine.Object.Destroy(clone);
                return null;
            }

            MonoBehaviour[] behaviors = clone.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behaviors.Length; i++)
            {
                // Destroy takes effect only at the end of the frame, so disabling first stops the
                // copied scripts from running on the clone in the meantime.
                behaviors[i].enabled = false;
                UnityEngine.Object.Destroy(behaviors[i]);
            }
            ParticleSystem[] systems = clone.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                if (systems[i] == remoteSystem)
                    continue;
                // Nested systems are stopped and cleared and their renderers hidden, so only the
                // root system ever shows.
                systems[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystemRenderer rendererToDisable = systems[i].GetComponent<ParticleSystemRenderer>();
                if (rendererToDisable != null)
                    rendererToDisable.enabled = false;
            }
            Renderer[] renderers = clone.GetComponentsInChildren<Renderer>(true);
            ParticleSystemRenderer remoteRenderer = remoteSystem.GetComponent<ParticleSystemRenderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != remoteRenderer)
                    renderers[i].enabled = false;
            }
            if (remoteRenderer != null && remoteRenderer.sharedMaterial != null)
                remoteRenderer.sharedMaterial = new Material(remoteRenderer.sharedMaterial);
            remoteSystem.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            clone.SetActive(false);
            return new RemoteParticleLayer(remoteSystem, path);
        }

        /// <summary>
        /// Alpha, taken after any planet-color matching, is scaled by alphaMultiplier, so 0.6 × 0.5
        /// gives 0.3. Lifetime and size are replaced only when their maximum is positive, with both
        /// ends floored at 0.001; otherwise the template's values stay. Rates are floored at 0, and
        /// the radius is applied only when the shape is on.
        /// </summary>
        public void Apply(
            ParticleLayerState state,
            LayerPose pose,
            int sortingOffset,
            float alphaMultiplier,
            Color nativeTrailColor)
        {
            SeenThisFrame = true;
            Transform remoteTransform = system.transform;
            remoteTransform.localPosition = pose.RelativePosition;
            remoteTransform.localRotation = Quaternion.Euler(0f, 0f, pose.RelativeRotationZ);
            remoteTransform.localScale = pose.RelativeScale;
            if (!system.gameObject.activeSelf)
                system.gameObject.SetActive(true);

            Color colorMin = state.ColorMin;
            Color colorMax = state.ColorMax;
            if (colorMatchPlanet)
            {
                colorMin = new Color(nativeTrailColor.r, nativeTrailColor.g, nativeTrailColor.b, colorMin.a);
                colorMax = new Color(nativeTrailColor.r, nativeTrailColor.g, nativeTrailColor.b, colorMax.a);
            }
            colorMin.a *= alphaMultiplier;
            colorMax.a *= alphaMultiplier;

            ParticleSystem.MainModule main = system.main;
            main.startColor = new ParticleSystem.MinMaxGradient(colorMin, colorMax);
            main.loop = state.Loop;
            int quality = 1;
            main.maxParticles = Mathf.Max(1, state.MaxParticles * quality);
            // The received value is clamped to 0 through 3 before it is cast to the enum.
            main.simulationSpace = (ParticleSystemSimulationSpace)Mathf.Clamp(state.SimulationSpace, 0, 3);
            if (state.StartLifetimeMax > 0f)
                main.startLifetime = new ParticleSystem.MinMaxCurve(
                    Mathf.Max(0.001f, state.StartLifetimeMin),
                    Mathf.Max(0.001f, state.StartLifetimeMax));
            main.startSpeed = new ParticleSystem.MinMaxCurve(state.StartSpeedMin, state.StartSpeedMax);
            if (state.StartSizeMax > 0f)
                main.startSize = new ParticleSystem.MinMaxCurve(
                    Mathf.Max(0.001f, state.StartSizeMin),
                    Mathf.Max(0.001f, state.StartSizeMax));

            ParticleSystem.EmissionModule emission = system.emission;
            emission.enabled = state.EmissionEnabled;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(
                Mathf.Max(0f, state.RateOverTimeMin * quality),
                Mathf.Max(0f, state.RateOverTimeMax * quality));
            emission.rateOverDistance = new ParticleSystem.MinMaxCurve(
                Mathf.Max(0f, state.RateOverDistanceMin * quality),
                Mathf.Max(0f, state.RateOverDistanceMax * quality));

            ParticleSystem.ShapeModule shape = system.shape;
            shape.enabled = state.ShapeEnabled;
            if (state.ShapeEnabled)
                shape.radius = Mathf.Max(0f, state.ShapeRadius);

            ParticleSystem.ColorOverLifetimeModule colorOverLifetime = system.colorOverLifetime;
            // Only templates that already use color over lifetime get the rebuilt gradient, and
            // the alpha keys captured at construction keep their fade.
            if (colorOverLifetime.enabled)
                colorOverLifetime.color = BuildColorGradient(colorMin, colorMax, lifetimeAlphaKeys);

            if (renderer != null)
            {
                renderer.enabled = true;
                renderer.sortingLayerID = state.SortingLayerId;
                renderer.sortingOrder = state.SortingOrder + sortingOffset;
                if (renderer.sharedMaterial != null && renderer.sharedMaterial.HasProperty("_Color"))
                    renderer.sharedMaterial.color = colorMatchPlanet
                        ? Color.white
                        : pose.MaterialColor;
            }
            if (!system.isPlaying)
                system.Play();
            // Runs last so it reads the world position after this call's pose update.
            UpdateMovementBurst();
        }

        /// <summary>
        /// The first call after construction or StopAndHide emits 36 particles. After that, each
        /// move of at least about 0.42 units (0.18 squared distance) emits 26 and resets the
        /// reference point.
        /// </summary>
        private void UpdateMovementBurst()
        {
            if (!movementBurst)
                return;
            Vector3 current = system.transform.position;
            if (!hasLastBurstPosition)
            {
                lastBurstPosition = current;
                hasLastBurstPosition = true;
                system.Emit(36);
                return;
            }
            if ((current - lastBurstPosition).sqrMagnitude >= 0.18f)
            {
                system.Emit(26);
                lastBurstPosition = current;
            }
        }

        public void StopAndHide()
        {
            if (system == null)
                return;
            // Stop is skipped when nothing is playing, emitting or alive. The object is
            // deactivated either way, and burst tracking resets so the next Apply starts with a
            // full burst.
            if (system.isPlaying || system.isEmitting || system.particleCount > 0)
                system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            system.gameObject.SetActive(false);
            hasLastBurstPosition = false;
        }

        private static GradientAlphaKey[] ReadAlphaKeys(ParticleSystem.MinMaxGradient source)
        {
            // Prefers the max gradient and falls back to a two-key fade from 1 to 0 when no keys
            // are found, as with a plain color setting.
            Gradient gradient = source.gradientMax ?? source.gradientMin;
            if (gradient != null && gradient.alphaKeys != null && gradient.alphaKeys.Length > 0)
                return gradient.alphaKeys;
            return new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) };
        }

        private static Gradient BuildColorGradient(Color colorMin, Color colorMax, GradientAlphaKey[] alphaKeys)
        {
            // Colors run from max, to min at 55%, and back to max, using the same pair as the
            // start color range.
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(colorMax, 0f),
                    new GradientColorKey(colorMin, 0.55f),
                    new GradientColorKey(colorMax, 1f),
                },
                alphaKeys != null && alphaKeys.Length > 0
                    ? alphaKeys
                    : new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            return gradient;
        }

        /// <summary>
        /// Uses the same relative-pose math as the line layers: position in sourceRoot's frame, the
        /// signed z-angle difference, and world-scale ratios. Root scales near zero leave the value
        /// undivided.
        /// </summary>
        private static void SetRelativeTransform(Transform sourceRoot, Transform source, Transform target)
        {
            Vector3 rootScale = sourceRoot.lossyScale;
            Vector3 sourceScale = source.lossyScale;
            target.localPosition = sourceRoot.InverseTransformPoint(source.position);
            target.localRotation = Quaternion.Euler(
                0f,
                0f,
                Mathf.DeltaAngle(sourceRoot.eulerAngles.z, source.eulerAngles.z));
            target.localScale = new Vector3(
                SafeDivide(sourceScale.x, rootScale.x),
                SafeDivide(sourceScale.y, rootScale.y),
                SafeDivide(sourceScale.z, rootScale.z));
        }

        private static float SafeDivide(float value, float divisor)
        {
            return Mathf.Abs(divisor) < 0.0001f ? value : value / divisor;
        }
    }
}
