/*
 * Holds one sprite layer of a planet as plain values and defines the path scheme that identifies
 * layers. VisualPath.ForComponent builds a string from a root down to a component, and Id hashes
 * that string into the PathId that poses are matched by.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Steamworks;
using UnityEngine.UI;

namespace RealtimeHub
{
    internal struct VisualLayerState
    {
        public string Path;
        public string SpriteName;
        public string TextureName;
        public Rect SpriteRect;
        public Vector2 SpritePivot;
        public string MaterialName;
        public Color MaterialColor;
        public Vector3 RelativePosition;
        public float RelativeRotationZ;
        public Vector3 RelativeScale;
        public Color Color;
        public bool FlipX;
        public bool FlipY;
        public int SortingLayerId;
        public int SortingOrder;

        /// <summary>
        /// Uses ordinal string equality and lets rect components differ by less than 0.01; pivot,
        /// material, color and pose fields are ignored.
        /// </summary>
        public bool HasSameSprite(VisualLayerState other)
        {
            return Path == other.Path &&
                   SpriteName == other.SpriteName &&
                   TextureName == other.TextureName &&
                   Mathf.Abs(SpriteRect.x - other.SpriteRect.x) < 0.01f &&
                   Mathf.Abs(SpriteRect.y - other.SpriteRect.y) < 0.01f &&
                   Mathf.Abs(SpriteRect.width - other.SpriteRect.width) < 0.01f &&
                   Mathf.Abs(SpriteRect.height - other.SpriteRect.height) < 0.01f;
        }

    }

    internal static class VisualPath
    {
        /// <summary>
        /// Computes 32-bit FNV-1a over UTF-16 code units, so null and empty give the same id.
        /// Different paths can share an id, in which case TryFindPose takes the first match.
        /// </summary>
        public static uint Id(string path)
        {
            uint hash = 2166136261u;
            string value = path ?? "";
            for (int i = 0; i < value.Length; i++)
            {
                hash ^= value[i];
                hash *= 16777619u;
            }
            return hash;
        }

        /// <summary>
        /// Example: the first SpriteRenderer on the second child named Glow under child Body gives
        /// $/Body[0]/Glow[1]#SpriteRenderer:0. The ordinal is the component's position among
        /// components of its type on that object. A null root or component gives an empty string.
        /// </summary>
        public static string ForComponent(Transform root, Component component)
        {
            if (root == null || component == null)
                return "";
            string prefix = ForTransform(root, component.transform);
            var all = component.transform.GetComponents(component.GetType());
            int ordinal = 0;
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] == component)
                {
                    ordinal = i;
                    break;
                }
            }
            return prefix + "#" + component.GetType().Name + ":" + ordinal;
        }

        /// <summary>
        /// Walks up toward root, indexing each name by the number of earlier siblings with the same
        /// name. If current is not under root, the walk continues to the scene top.
        /// </summary>
        static string ForTransform(Transform root, Transform current)
        {
            if (current == root)
                return "$";
            List<string> parts = new List<string>();
            Transform cursor = current;
            while (cursor != null && cursor != root)
            {
                int sameNameIndex = 0;
                if (cursor.parent != null)
                {
                    for (int i = 0; i < cursor.GetSiblingIndex(); i++)
                    {
                        Transform sibling = cursor.parent.GetChild(i);
                        if (sibling != null && sibling.name == cursor.name)
                            sameNameIndex++;
                    }
                }
                parts.Add((cursor.name ?? "") + "[" + sameNameIndex + "]");
                cursor = cursor.parent;
            }
            parts.Reverse();
            return "$" + (parts.Count > 0 ? "/" + string.Join("/", parts.ToArray()) : "");
        }
    }
}
