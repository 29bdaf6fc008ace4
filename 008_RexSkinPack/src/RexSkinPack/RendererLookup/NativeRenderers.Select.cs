using System;
using System.Collections.Generic;
using UnityEngine;

namespace RexSkinPack.RendererLookup
{
    internal static partial class NativeRenderers
    {
        /// <summary>
        /// Returns found in order, keeping every renderer whose name no other one shares. Of
        /// renderers sharing a name it keeps those in the skin data, else those among the model's
        /// base renderers, else those at a known native path, else all of them. Each dropped
        /// renderer is logged by its path.
        /// </summary>
        internal static T[] Select<T>(
            T[] found,
            Func<T, string> name,
            Func<T, bool> inSkin,
            Func<T, bool> inModel,
            Func<T, string> path,
            Func<T, bool> isKnownNative)
        {
            var groups = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            for (int i = 0; i < found.Length; i++)
            {
                string key = name(found[i]) ?? string.Empty;
                if (!groups.TryGetValue(key, out List<int> group)) groups.Add(key, group = new List<int>());
                group.Add(i);
            }

            bool[] keep = new bool[found.Length];
            foreach (List<int> group in groups.Values)
            {
                List<int> chosen = group;
                if (group.Count > 1)
                {
                    foreach (Func<T, bool> rule in new[] { inSkin, inModel, isKnownNative })
                    {
                        List<int> matching = group.FindAll(i => rule(found[i]));
                        if (matching.Count > 0) { chosen = matching; break; }
                    }
                }
                foreach (int i in chosen) keep[i] = true;
            }

            var result = new List<T>(found.Length);
            for (int i = 0; i < found.Length; i++)
            {
                if (keep[i]) result.Add(found[i]);
                else Debug.LogWarning("NativeRenderers: dropped " + path(found[i]) + ", whose name another renderer shares");
            }
            return result.ToArray();
        }
    }
}
