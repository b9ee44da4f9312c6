/*
 * Finds a loaded sprite that matches a name, texture name, rect and pivot. Lookups hit a static
 * cache keyed on all four. A miss triggers a scan of every loaded Sprite, at most once per half
 * second of unscaled time, before a single retry.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RealtimeHub
{
    internal static class SpriteResolver
    {
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();
        /// <summary>
        /// Starts far in the past so the very first miss scans at once.
        /// </summary>
        private static float lastRefreshAt = -100f;

        public static Sprite Resolve(string spriteName, string textureName, Rect rect, Vector2 pivot)
        {
            string key = MakeKey(spriteName, textureName, rect, pivot);
            Sprite existing;
            if (Cache.TryGetValue(key, out existing) && existing != null)
                return existing;
            // A sprite that never loads returns null, with rescans limited to one every 0.5
            // seconds.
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
            Sprite[] sprites = Resources.FindObjectsOfTypeAll<Sprite>();
            for (int i = 0; i < sprites.Length; i++)
            {
                Sprite sprite = sprites[i];
                if (sprite == null)
                    continue;
                string spriteName = sprite.name ?? "";
                string textureName = sprite.texture != null ? (sprite.texture.name ?? "") : "";
                string key = MakeKey(spriteName, textureName, sprite.rect, sprite.pivot);
                Sprite cached;
                // Live entries are kept, so among sprites with identical keys the first one found
                // stays.
                if (!Cache.TryGetValue(key, out cached) || cached == null)
                    Cache[key] = sprite;
            }
        }

        private static string MakeKey(string spriteName, string textureName, Rect rect, Vector2 pivot)
        {
            // Names are separated by newlines and numbers by colons. A rect 64 wide with a pivot x
            // of 0.5 contributes 6400 and 50.
            return (spriteName ?? "")
                + "\n" + (textureName ?? "")
                + "\n" + Quantize(rect.x)
                + ":" + Quantize(rect.y)
                + ":" + Quantize(rect.width)
                + ":" + Quantize(rect.height)
                + ":" + Quantize(pivot.x)
                + ":" + Quantize(pivot.y);
        }

        /// <summary>
        /// Rounding to hundredths lets the key tolerate tiny float differences between requested
        /// and loaded values.
        /// </summary>
        private static int Quantize(float value)
        {
            return Mathf.RoundToInt(value * 100f);
        }
    }
}
