/*
 * Looks up loaded materials by name, ignoring any trailing " (Instance)" suffixes that Unity adds
 * to copied materials. Resolve answers from a static cache first. On a miss it rescans every
 * loaded Material, at most once per half second of unscaled time, and then retries the lookup
 * once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RealtimeHub
{
    internal static class MaterialResolver
    {
        private static readonly Dictionary<string, Material> Cache = new Dictionary<string, Material>();
        /// <summary>
        /// Starts far in the past so the very first miss always triggers a scan.
        /// </summary>
        private static float lastRefreshAt = -100f;

        public static Material Resolve(string materialName)
        {
            string key = Normalize(materialName);
            if (string.IsNullOrEmpty(key))
                return null;
            Material existing;
            if (Cache.TryGetValue(key, out existing) && existing != null)
                return existing;
            // This throttles the costly scan, so a name that never loads returns null without a
            // rescan on every call.
            if (Time.unscaledTime - lastRefreshAt > 0.5f)
            {
                Refresh();
                Cache.TryGetValue(key, out existing);
            }
            return existing;
        }

        private static void Refresh()
        {
            lastRefreshAt = Time.unscaledTime;
            Material[] materials = Resources.FindObjectsOfTypeAll<Material>();
            for (int i = 0; i < materials.Length; i++)
            {
                Material material = materials[i];
                if (material == null)
                    continue;
                string key = Normalize(material.name);
                Material cached;
                // An entry is replaced only when its cached material has been destroyed, so the
                // first live match found keeps the key.
                if (!string.IsNullOrEmpty(key) && (!Cache.TryGetValue(key, out cached) || cached == null))
                    Cache[key] = material;
            }
        }

        private static string Normalize(string value)
        {
            string normalized = value ?? "";
            const string instanceSuffix = " (Instance)";
            // Repeated suffixes are stripped too: "Glow (Instance) (Instance)" becomes "Glow".
            while (normalized.EndsWith(instanceSuffix, StringComparison.Ordinal))
                normalized = normalized.Substring(0, normalized.Length - instanceSuffix.Length);
            return normalized;
        }
    }
}
