/*
 * Builds and drives an on-screen copy of a remote player's two planets. GhostPair owns a parent
 * object and two RemotePlanetVisual instances. Ensure rebuilds them whenever the local scrPlanet
 * renderers they copy from change, and Apply forwards each PlanetState to them. Each
 * RemotePlanetVisual clones the sprite, line and particle components under a PlanetRenderer once,
 * as templates keyed by VisualPath strings. On every Apply it disables the clones, re-enables the
 * ones the incoming state lists, and poses each by matching its path hash to a LayerPose. Hide
 * keeps the clones for reuse, while Destroy and Dispose release them and the material copies made
 * here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityModManagerNet;

namespace RealtimeHub
{
    /// <summary>
    /// Keeps the fire and ice ghosts under one root, so they are shown, hidden and destroyed
    /// together.
    /// </summary>
    internal sealed class GhostPair
    {
        GameObject root;
        RemotePlanetVisual redGhost;
        RemotePlanetVisual blueGhost;
        /// <summary>
        /// The renderers the ghosts were cloned from. Ensure compares them by reference to decide
        /// whether the clones are stale.
        /// </summary>
        PlanetRenderer redSource;
        PlanetRenderer blueSource;

        /// <summary>
        /// Rebuilds the ghosts first if needed. If either planet or its renderer is null, no ghosts
        /// exist and nothing is shown. The root is activated only after both ghosts have taken
        /// their states.
        /// </summary>
        public void Apply(scrPlanet red, scrPlanet blue, PlanetState redState, PlanetState blueState)
        {
            Ensure(red, blue);
            if (redGhost == null || blueGhost == null)
                return;

            redGhost.Apply(redState);
            blueGhost.Apply(blueState);
            root.SetActive(true);
        }

        /// <summary>
        /// Deactivates without destroying, so the next Apply reuses the same clones. Each ghost's
        /// own Hide also stops its particles and resets its first-frame flag.
        /// </summary>
        public void Hide()
        {
            if (root != null)
                root.SetActive(false);
            if (redGhost != null)
                redGhost.Hide();
            if (blueGhost != null)
                blueGhost.Hide();
        }

        /// <summary>
        /// Disposes the ghosts before destroying the root, so their material copies are freed.
        /// Destroying the root also removes both ghost roots, because Ensure parents them under it.
        /// Clearing the sources makes the next Ensure rebuild, and calling this again with
        /// everything null does nothing.
        /// </summary>
        public void Destroy()
        {
            if (redGhost != null)
                redGhost.Dispose();
            if (blueGhost != null)
                blueGhost.Dispose();
            if (root != null)
                UnityEngine.Object.Destroy(root);
            root = null;
            redGhost = null;
            blueGhost = null;
            redSource = null;
            blueSource = null;
        }

        /// <summary>
        /// Returns early only when a root exists and both renderers are the same objects as last
        /// time; otherwise everything is torn down and recreated. Example: if the local red
        /// planet's renderer object is replaced, nextRed differs from redSource, so the old clones
        /// are destroyed and new ones are copied from the new renderer.
        /// </summary>
        void Ensure(scrPlanet red, scrPlanet blue)
        {
            PlanetRenderer nextRed = red != null ? red.planetRenderer : null;
            PlanetRenderer nextBlue = blue != null ? blue.planetRenderer : null;
            if (root != null && redSource == nextRed && blueSource == nextBlue)
                return;

            Destroy();
            // The new sources are stored even when one is null. With a null source no root is
            // built, so every later call reaches Destroy again until both renderers exist.
            redSource = nextRed;
            blueSource = nextBlue;
            if (redSource == null || blueSource == null)
                return;

            root = new GameObject("Realtime Hub Remote Player");
            redGhost = new RemotePlanetVisual(redSource, "Remote Fire");
            blueGhost = new RemotePlanetVisual(blueSource, "Remote Ice");
            // Parenting both ghost roots lets the pair root's activation and destruction cover
            // them.
            redGhost.Root.transform.SetParent(root.transform, true);
            blueGhost.Root.transform.SetParent(root.transform, true);
        }
    }

    /// <summary>
    /// Clones one planet's visual components once, then restyles and reposes those clones from each
    /// received PlanetState. Layers are found by their VisualPath string. Layers that the state
    /// names but no template matched are created on demand and kept for later frames.
    /// </summary>
    internal sealed class RemotePlanetVisual
    {
        /// <summary>
        /// Multiplies every applied alpha; at 1 the alpha passes through unchanged.
        /// </summary>
        const float RemoteAlpha = 1f;
        /// <summary>
        /// Added to each clone's sorting order, so it draws 40 orders above the matching source
        /// order within the same sorting layer.
        /// </summary>
        const int SortingOffset = 40;
        readonly Dictionary<string, SpriteRenderer> spriteLayers = new Dictionary<string, SpriteRenderer>();
        /// <summary>
        /// Maps a path to the normalized material name for sprite layers holding a material copy
        /// made here. Dispose destroys only those copies, and EnsureSpriteMaterial uses the names
        /// to skip reloading an unchanged material.
        /// </summary>
        readonly Dictionary<string, string> spriteMaterialNames = new Dictionary<string, string>();
        /// <summary>
        /// The dictionaries serve lookup by path; these lists hold every clone for the per-frame
        /// disable passes and for teardown.
        /// </summary>
        readonly List<SpriteRenderer> allSpriteLayers = new List<SpriteRenderer>();
        readonly Dictionary<string, RemoteLineLayer> lineLayers = new Dictionary<string, RemoteLineLayer>();
        readonly List<RemoteLineLayer> allLineLayers = new List<RemoteLineLayer>();
        readonly Dictionary<string, RemoteParticleLayer> particleLayers = new Dictionary<string, RemoteParticleLayer>();
        readonly List<RemoteParticleLayer> allParticleLayers = new List<RemoteParticleLayer>();
        readonly RemoteMotionTrail motionTrail;
        /// <summary>
        /// Dominant hue of the source body sprite, read once in the constructor and used to derive
        /// the trail color.
        /// </summary>
        readonly Color nativeBodyTint;
        /// <summary>
        /// False until the first Apply after construction or after Hide.
        /// </summary>
        bool wasVisible;

        /// <summary>
        /// Root starts inactive and every cloned sprite renderer starts disabled, so nothing
        /// appears before Apply. With a null source, no templates or motion trail are made and the
        /// tint is white.
        /// </summary>
        public RemotePlanetVisual(PlanetRenderer source, string name)
        {
            Root = new GameObject(name);
            Root.SetActive(false);
            if (source != null)
            {
                nativeBodyTint = ReadNativeBodyTint(source, name);
                CloneSpriteTemplates(source.transform);
                CloneLineTemplates(source.transform);
                CloneParticleTemplates(source.transform);
                motionTrail = new RemoteMotionTrail(Root.transform, source, 38);
            }
            else
            {
                nativeBodyTint = Color.white;
            }
        }

        public GameObject Root { get; private set; }

        public void Apply(PlanetState state)
        {
            if (Root == null)
                return;
            if (!wasVisible)
            {
                Root.transform.position = state.Position;
                wasVisible = true;
            }
            ApplyTransform(Root.transform, state);
            Root.SetActive(true);
            // Sprite and line layers are reset and reapplied on every call, so a layer missing
            // from this state ends the call disabled.
            ApplySpriteLayers(state.Appearance.Layers, state.SpritePoses, state.Appearance.PlanetColor, state.Appearance.BodyPath);
            ApplyLineLayers(state.Appearance.LineLayers);
            // The trail color keeps the brightness of the remote planet color but shifts its hue
            // toward the local body tint.
            Color trailColor = MatchNativeBodyTint(state.Appearance.PlanetColor, nativeBodyTint);
            bool nativeTrail = ApplyParticleLayers(state.Appearance.ParticleLayers, state.ParticlePoses, trailColor);
            if (motionTrail != null)
            {
                // When the particle pass reports a native trail, the synthetic trail is hidden;
                // otherwise it is updated with the state and the trail color.
                if (nativeTrail)
                    motionTrail.Hide();
                else
                    motionTrail.Apply(state, trailColor);
            }
        }

        /// <summary>
        /// Estimates the hue of the source body sprite by sampling its texture. It falls back to a
        /// fixed red or blue, chosen by whether the visual name contains Fire in any case.
        /// </summary>
        static Color ReadNativeBodyTint(PlanetRenderer source, string visualName)
        {
            Color fallback = (visualName ?? "").IndexOf("Fire", StringComparison.OrdinalIgnoreCase) >= 0
                ? new Color(1f, 0.22f, 0.18f, 1f)
                : new Color(0.18f, 0.3f, 1f, 1f);
            try
            {
                var spriteRenderer = source.sprite != null ? source.sprite.meshRenderer : null;
                var unitySprite = spriteRenderer != null ? spriteRenderer.sprite : null;
                var texture = unitySprite != null ? unitySprite.texture : null;
                // GetPixelBilinear needs a readable texture, so a texture that is not readable
                // gets the fallback.
                if (unitySprite == null || texture == null || !texture.isReadable)
                    return fallback;

                var rect = unitySprite.textureRect;
                Color weightedSum = Color.black;
                float totalWeight = 0f;
                // Samples a 5 by 5 grid. xx/6 runs from 0.167 to 0.833; centering it, shrinking it
                // by 0.72 and recentering gives 0.26 to 0.74. That covers the middle 48% of the
                // sprite rect on each axis, away from the edges.
                for (int yy = 1; yy <= 5; yy++)
                for (int xx = 1; xx <= 5; xx++)
                {
                    float localX = (xx / 6f - 0.5f) * 0.72f + 0.5f;
                    float localY = (yy / 6f - 0.5f) * 0.72f + 0.5f;
                    // Coordinates are offset by the sprite's textureRect and divided by the full
                    // texture size, so a sprite packed in an atlas samples only its own region.
                    Color sample = texture.GetPixelBilinear((rect.x + rect.width * localX) / texture.width,
                        (rect.y + rect.height * localY) / texture.height);
                    // The weight is alpha times the brightest channel, so transparent or dark
                    // pixels barely count toward the average.
                    float weight = sample.a * Mathf.Max(sample.r, Mathf.Max(sample.g, sample.b));
                    weightedSum.r += sample.r * weight;
                    weightedSum.g += sample.g * weight;
                    weightedSum.b += sample.b * weight;
                    totalWeight += weight;
                }
                // If every sample is transparent or black, there is no usable hue.
                if (totalWeight <= 0.001f)
                    return fallback;

                var color = new Color(weightedSum.r / totalWeight, weightedSum.g / totalWeight, weightedSum.b / totalWeight, 1f);
                float strength = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
                if (strength <= 0.001f)
                    return fallback;
                // Scales the color so its brightest channel becomes 1, keeping only the hue.
                // Example: an average of (0.5, 0.25, 0.1) has strength 0.5 and becomes (1, 0.5,
                // 0.2).
                return new Color(
                    Mathf.Clamp01(color.r / strength),
                    Mathf.Clamp01(color.g / strength),
                    Mathf.Clamp01(color.b / strength),
                    1f);
            }
            catch
            {
                // Any exception while reading the texture yields the fallback instead of failing
                // construction.
                return fallback;
            }
        }

        /// <summary>
        /// Multiplies the color by the tint, then rescales so the brightest channel equals the
        /// original's brightest channel; alpha is always 1. Example: color (0.2, 0.6, 1) with tint
        /// (1, 0.22, 0.18) gives (0.2, 0.132, 0.18), whose max is 0.2, so the scale is 5 and the
        /// result is (1, 0.66, 0.9). If either maximum is 0.001 or below, the plain product is
        /// returned.
        /// </summary>
        static Color MatchNativeBodyTint(Color color, Color nativeTint)
        {
            var tinted = new Color(color.r * nativeTint.r, color.g * nativeTint.g, color.b * nativeTint.b, 1f);
            float originalMax = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
            float tintedMax = Mathf.Max(tinted.r, Mathf.Max(tinted.g, tinted.b));
            if (originalMax > 0.001f && tintedMax > 0.001f)
            {
                float scale = originalMax / tintedMax;
                tinted.r = Mathf.Clamp01(tinted.r * scale);
                tinted.g = Mathf.Clamp01(tinted.g * scale);
                tinted.b = Mathf.Clamp01(tinted.b * scale);
            }
            return tinted;
        }

        /// <summary>
        /// Sprite and line renderers are left as they are: the inactive Root hides them, and the
        /// next Apply resets them.
        /// </summary>
        public void Hide()
        {
            if (Root != null)
                Root.SetActive(false);
            for (int i = 0; i < allParticleLayers.Count; i++)
                allParticleLayers[i].StopAndHide();
            if (motionTrail != null)
                motionTrail.Hide();
            wasVisible = false;
        }

        /// <summary>
        /// Destroys the sprite materials recorded in spriteMaterialNames and every line renderer
        /// material, then drops Root. In GhostPair, the Root object itself goes away when the pair
        /// root is destroyed.
        /// </summary>
        public void Dispose()
        {
            if (motionTrail != null)
                motionTrail.Dispose();
            foreach (KeyValuePair<string, SpriteRenderer> layer in spriteLayers)
                if (layer.Value != null && layer.Value.sharedMaterial != null && spriteMaterialNames.ContainsKey(layer.Key))
                    UnityEngine.Object.Destroy(layer.Value.sharedMaterial);
            for (int i = 0; i < allLineLayers.Count; i++)
                if (allLineLayers[i].Renderer != null)
                    foreach (Material material in allLineLayers[i].Renderer.sharedMaterials)
                        if (material != null)
                            UnityEngine.Object.Destroy(material);
            Root = null;
        }

        /// <summary>
        /// Copies every SpriteRenderer under the source, inactive ones included, into a disabled
        /// clone keyed by its VisualPath. Ring renderers and anything below a Ring object are
        /// skipped, and when a path repeats the first one is kept.
        /// </summary>
        void CloneSpriteTemplates(Transform sourceRoot)
        {
            var renderers = sourceRoot.GetComponentsInChildren<SpriteRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                var source = renderers[i];
                if (source == null)
                    continue;
                var path = VisualPath.ForComponent(sourceRoot, source);
                // The path test catches Ring anywhere below the root. The name test also catches a
                // Ring on the source root itself, whose path starts with just $.
                if ((path ?? "").IndexOf("/Ring[", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    string.Equals(source.gameObject.name ?? "", "Ring", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (spriteLayers.ContainsKey(path))
                    continue;

                var go = new GameObject("AST Remote Sprite " + source.gameObject.name);
                go.transform.SetParent(Root.transform, false);
                // Places the clone where the source sits relative to the source root, so the
                // layout survives being reparented under Root.
                SetRelativeTransform(sourceRoot, source.transform, go.transform);

                var clone = go.AddComponent<SpriteRenderer>();
                clone.sprite = source.sprite;
                if (source.sharedMaterial != null)
                    clone.sharedMaterial = new Material(source.sharedMaterial);
                clone.color = source.color;
                clone.flipX = source.flipX;
                clone.flipY = source.flipY;
                clone.sortingLayerID = source.sortingLayerID;
                clone.sortingOrder = source.sortingOrder + SortingOffset;
                clone.enabled = false;
                spriteLayers.Add(path, clone);
                // A name is recorded even when the source had no material (as an empty string), so
                // that EnsureSpriteMaterial has something to compare against.
                spriteMaterialNames[path] = NormalizeMaterialName(source.sharedMaterial != null ? source.sharedMaterial.name : "");
                allSpriteLayers.Add(clone);
            }
        }

        /// <summary>
        /// Unlike the sprite and line passes, this one does not filter out Ring particle systems.
        /// When CloneFrom returns null, the path stays unmapped and can later be filled from a
        /// template during Apply.
        /// </summary>
        void CloneParticleTemplates(Transform sourceRoot)
        {
            var particles = sourceRoot.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < particles.Length; i++)
            {
                var source = particles[i];
                if (source == null)
                    continue;
                var path = VisualPath.ForComponent(sourceRoot, source);
                if (particleLayers.ContainsKey(path))
                    continue;
                var clone = RemoteParticleLayer.CloneFrom(source, Root.transform, sourceRoot, path);
                if (clone != null)
                {
                    particleLayers.Add(path, clone);
                    allParticleLayers.Add(clone);
                }
            }
        }

        /// <summary>
        /// Uses the same path keying and Ring filtering as the sprite pass. Clones that
        /// RemoteLineLayer.CloneFrom returns as null are skipped.
        /// </summary>
        void CloneLineTemplates(Transform sourceRoot)
        {
            var sources = sourceRoot.GetComponentsInChildren<LineRenderer>(true);
            for (int i = 0; i < sources.Length; i++)
            {
                var source = sources[i];
                if (source == null)
                    continue;
                var path = VisualPath.ForComponent(sourceRoot, source);
                if ((path ?? "").IndexOf("/Ring[", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    string.Equals(source.gameObject.name ?? "", "Ring", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (lineLayers.ContainsKey(path))
                    continue;
                var clone = RemoteLineLayer.CloneFrom(source, Root.transform, sourceRoot);
                if (clone != null)
                {
                    lineLayers.Add(path, clone);
                    allLineLayers.Add(clone);
                }
            }
        }

        /// <summary>
        /// Disables every sprite clone, then enables only the layers named in this state that
        /// resolve to a sprite and have a pose. Paths with no clone get a new renderer from
        /// CreateDynamicSpriteLayer.
        /// </summary>
        void ApplySpriteLayers(VisualLayerState[] layers, LayerPose[] poses, Color planetColor, string bodyPath)
        {
            for (int i = 0; i < allSpriteLayers.Count; i++)
                allSpriteLayers[i].enabled = false;

            int layerCount = layers != null ? layers.Length : 0;
            for (int i = 0; i < layerCount; i++)
            {
                var layer = layers[i];
                SpriteRenderer renderer;
                // A null path is treated as the empty string here and in the other path lookups.
                if (!spriteLayers.TryGetValue(layer.Path ?? "", out renderer) || renderer == null)
                    renderer = CreateDynamicSpriteLayer(layer);

                // A sprite resolved from the state's names and rect wins. Otherwise the current
                // sprite is kept only if it already matches the state; if not, the layer stays
                // hidden this frame.
                var resolved = SpriteResolver.Resolve(layer.SpriteName, layer.TextureName, layer.SpriteRect, layer.SpritePivot);
                if (resolved != null)
                    renderer.sprite = resolved;
                else if (!SpriteMatches(renderer.sprite, layer))
                {
                    renderer.enabled = false;
                    continue;
                }

                // The material is synced before the pose lookup, so a layer with no pose still
                // gets its material but stays disabled.
                EnsureSpriteMaterial(renderer, layer.Path, layer.MaterialName);

                LayerPose pose;
                if (!TryFindPose(poses, VisualPath.Id(layer.Path), out pose))
                    continue;
                // The body layer gets its color through the material (planetColor) with a white
                // vertex color; every other layer takes both colors from its pose. The path
                // comparison is exact and case-sensitive.
                bool isBody = !string.IsNullOrEmpty(bodyPath) &&
                              string.Equals(layer.Path ?? "", bodyPath, StringComparison.Ordinal);
                Color spriteColor = isBody ? Color.white : pose.Color;
                spriteColor.a *= RemoteAlpha;
                renderer.color = spriteColor;
                Material material = renderer.sharedMaterial;
                // Materials without a _Color property keep their current color.
                if (material != null && material.HasProperty("_Color"))
                    material.color = isBody ? planetColor : pose.MaterialColor;
                renderer.flipX = layer.FlipX;
                renderer.flipY = layer.FlipY;
                renderer.sortingLayerID = layer.SortingLayerId;
                renderer.sortingOrder = layer.SortingOrder + SortingOffset;
                // Pose values are relative to Root, which ApplyTransform has already placed.
                renderer.transform.localPosition = pose.RelativePosition;
                renderer.transform.localRotation = Quaternion.Euler(0f, 0f, pose.RelativeRotationZ);
                renderer.transform.localScale = pose.RelativeScale;
                renderer.enabled = true;
            }
        }

        /// <summary>
        /// Creates a disabled renderer with no sprite for a path that no template matched, and
        /// stores it under that path so later frames reuse it. A material copy is made and recorded
        /// only if MaterialResolver finds one; otherwise EnsureSpriteMaterial tries again on each
        /// Apply.
        /// </summary>
        SpriteRenderer CreateDynamicSpriteLayer(VisualLayerState layer)
        {
            var go = new GameObject("AST Remote Custom Sprite");
            go.transform.SetParent(Root.transform, false);
            var renderer = go.AddComponent<SpriteRenderer>();
            var material = MaterialResolver.Resolve(layer.MaterialName);
            if (material != null)
            {
                renderer.sharedMaterial = new Material(material);
                spriteMaterialNames[layer.Path ?? ""] = NormalizeMaterialName(layer.MaterialName);
            }
            renderer.enabled = false;
            spriteLayers[layer.Path ?? ""] = renderer;
            allSpriteLayers.Add(renderer);
            return renderer;
        }

        /// <summary>
        /// Does nothing when the recorded name for the path equals the requested one after
        /// normalization. Otherwise it swaps in a fresh copy of the resolved material, destroying
        /// the old one only when a recorded name exists for the path. If nothing resolves, the
        /// current material stays, nothing is recorded, and the lookup repeats next time.
        /// </summary>
        void EnsureSpriteMaterial(SpriteRenderer renderer, string path, string materialName)
        {
            string pathKey = path ?? "";
            string normalized = NormalizeMaterialName(materialName);
            string current;
            if (spriteMaterialNames.TryGetValue(pathKey, out current) && current == normalized)
                return;

            var material = MaterialResolver.Resolve(materialName);
            if (material != null)
            {
                if (current != null && renderer.sharedMaterial != null)
                    UnityEngine.Object.Destroy(renderer.sharedMaterial);
                renderer.sharedMaterial = new Material(material);
                spriteMaterialNames[pathKey] = normalized;
            }
        }

        /// <summary>
        /// Strips any number of trailing " (Instance)" suffixes that Unity adds to instanced
        /// material names. Example: "Glow (Instance) (Instance)" becomes "Glow", and null becomes
        /// empty.
        /// </summary>
        static string NormalizeMaterialName(string value)
        {
            string result = value ?? "";
            while (result.EndsWith(" (Instance)", StringComparison.Ordinal))
                result = result.Substring(0, result.Length - " (Instance)".Length);
            return result;
        }

        /// <summary>
        /// Disables all line renderers, then passes to RemoteLineLayer.Apply only the states whose
        /// path matches a cloned template. Unlike sprite layers, unknown paths are ignored rather
        /// than created.
        /// </summary>
        void ApplyLineLayers(LineLayerState[] layers)
        {
            for (int i = 0; i < allLineLayers.Count; i++)
                allLineLayers[i].Renderer.enabled = false;

            int layerCount = layers != null ? layers.Length : 0;
            for (int i = 0; i < layerCount; i++)
            {
                var layer = layers[i];
                RemoteLineLayer target;
                if (lineLayers.TryGetValue(layer.Path ?? "", out target) && target != null)
                    target.Apply(layer, SortingOffset, RemoteAlpha);
            }
        }

        /// <summary>
        /// Clears SeenThisFrame on every layer and applies each listed layer. Afterwards it calls
        /// StopAndHide on any layer whose flag is still false.
        /// </summary>
        bool ApplyParticleLayers(ParticleLayerState[] layers, LayerPose[] poses, Color nativeTrailColor)
        {
            for (int i = 0; i < allParticleLayers.Count; i++)
                allParticleLayers[i].SeenThisFrame = false;

            int layerCount = layers != null ? layers.Length : 0;
            for (int i = 0; i < layerCount; i++)
            {
                var layer = layers[i];
                // Tail, Sparks and Core layers are skipped entirely, so they are never created or
                // posed here.
                if (IsNativePlanetTrailName(layer.ObjectName))
                    continue;
                RemoteParticleLayer target;
                if (!particleLayers.TryGetValue(layer.Path ?? "", out target) || target == null)
                {
                    // An unknown path is filled by cloning a template found by object and material
                    // name, with no source root. The clone is cached under the path for later
                    // frames.
                    var template = ParticleTemplateResolver.Resolve(layer.ObjectName, layer.MaterialName);
                    target = RemoteParticleLayer.CloneFrom(template, Root.transform, null, layer.Path ?? "");
                    if (target == null)
                        continue;
                    particleLayers[layer.Path ?? ""] = target;
                    allParticleLayers.Add(target);
                }
                LayerPose pose;
                if (!TryFindPose(poses, VisualPath.Id(layer.Path), out pose))
                    continue;
                target.Apply(layer, pose, SortingOffset, RemoteAlpha, nativeTrailColor);
            }
            for (int i = 0; i < allParticleLayers.Count; i++)
            {
                var layer = allParticleLayers[i];
                if (!layer.SeenThisFrame)
                    layer.StopAndHide();
            }
            return false;
        }

        /// <summary>
        /// Matches only these exact names, ignoring case; a null name never matches.
        /// </summary>
        static bool IsNativePlanetTrailName(string objectName)
        {
            string name = objectName ?? "";
            return string.Equals(name, "Tail", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "Sparks", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "Core", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares the sprite name, texture name and rect, within 0.01 per component, against the
        /// state; the pivot is not compared. A null sprite never matches.
        /// </summary>
        static bool SpriteMatches(Sprite sprite, VisualLayerState state)
        {
            if (sprite == null)
                return false;
            string spriteTexture = sprite.texture != null ? sprite.texture.name ?? "" : "";
            Rect rect = sprite.rect;
            return (sprite.name ?? "") == (state.SpriteName ?? "") &&
                   spriteTexture == (state.TextureName ?? "") &&
                   Mathf.Abs(rect.x - state.SpriteRect.x) < 0.01f &&
                   Mathf.Abs(rect.y - state.SpriteRect.y) < 0.01f &&
                   Mathf.Abs(rect.width - state.SpriteRect.width) < 0.01f &&
                   Mathf.Abs(rect.height - state.SpriteRect.height) < 0.01f;
        }

        /// <summary>
        /// Scans linearly and returns the first pose whose PathId equals the hash. On a miss it
        /// returns a default pose and false.
        /// </summary>
        static bool TryFindPose(LayerPose[] poses, uint pathId, out LayerPose pose)
        {
            if (poses != null)
            {
                for (int i = 0; i < poses.Length; i++)
                {
                    if (poses[i].PathId == pathId)
                    {
                        pose = poses[i];
                        return true;
                    }
                }
            }
            pose = new LayerPose();
            return false;
        }

        /// <summary>
        /// Sets world position and Z rotation but local scale, so the scale is relative to any
        /// parent; in GhostPair that parent is a newly created root.
        /// </summary>
        static void ApplyTransform(Transform transform, PlanetState state)
        {
            transform.position = state.Position;
            transform.rotation = Quaternion.Euler(0f, 0f, state.RotationZ);
            transform.localScale = state.Scale;
        }

        /// <summary>
        /// Expresses the source's pose in the source root's space. Position goes through
        /// InverseTransformPoint, Z rotation becomes the signed difference wrapped by DeltaAngle to
        /// -180..180, and scale becomes the ratio of world scales. Example: a root world scale of
        /// (2, 2, 1) and a source of (1, 1, 1) give a local scale of (0.5, 0.5, 1).
        /// </summary>
        static void SetRelativeTransform(Transform sourceRoot, Transform source, Transform target)
        {
            Vector3 rootScale = sourceRoot.lossyScale;
            Vector3 sourceScale = source.lossyScale;
            target.localPosition = sourceRoot.InverseTransformPoint(source.position);
            target.localRotation = Quaternion.Euler(0f, 0f,
                Mathf.DeltaAngle(sourceRoot.eulerAngles.z, source.eulerAngles.z));
            target.localScale = new Vector3(
                SafeDivide(sourceScale.x, rootScale.x),
                SafeDivide(sourceScale.y, rootScale.y),
                SafeDivide(sourceScale.z, rootScale.z));
        }

        /// <summary>
        /// A divisor with magnitude under 0.0001 returns the value undivided, avoiding infinity or
        /// NaN.
        /// </summary>
        static float SafeDivide(float value, float divisor)
        {
            return Mathf.Abs(divisor) < 0.0001f ? value : value / divisor;
        }
    }
}
