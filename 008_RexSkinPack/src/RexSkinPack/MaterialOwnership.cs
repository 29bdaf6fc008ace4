/*
 * Chooses the material array to put back: the original when nothing has changed since ours was
 * applied, otherwise the current one.
 */
using System;
using System.Linq;

namespace RexSkinPack {
    public static class MaterialOwnership {
        public static T[] Restore<T>(T[] original, T[] owned, T[] current, int incomingSubmeshes) {
            if (current == null) return current;
            if (owned != null && current.SequenceEqual(owned)) return original;
            // Example: owned [A,B], current [X,B] and one incoming submesh give [X].
            if (incomingSubmeshes == 1 && owned != null && current.Length == owned.Length && current.Length > 1 && current.Skip(1).SequenceEqual(owned.Skip(1))) return new[] { current[0] };
            return current;
        }
    }
}
