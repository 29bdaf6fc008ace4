/*
 * Temporarily points a ChildLocator's private "MuzzleSyringe" entry at a proxy transform under a
 * given model, then puts it back. The constructor checks the private pair layout by reflection and
 * finds the single matching slot. It resolves the real muzzle transform even when the slot already
 * holds an earlier proxy, then claims a reused or new proxy through the marker's Owner field.
 * Install must follow construction and hands the Read and Write accessors to a ReferenceOwnership.
 * Release calls its Restore, then parks the proxy under the original and frees the marker.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RexSkinPack {
    public sealed class RexMuzzleProxyMarker : MonoBehaviour { public Transform Original; internal object Owner; }
    public sealed class CosmeticMuzzle {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic;
        static readonly FieldInfo PairsField = typeof(ChildLocator).GetField("transformPairs", Fields);
        static readonly Type PairType = PairsField != null && PairsField.FieldType.IsArray ? PairsField.FieldType.GetElementType() : null;
        static readonly FieldInfo NameField = PairType == null ? null : PairType.GetField("name", Fields);
        static readonly FieldInfo TransformField = PairType == null ? null : PairType.GetField("transform", Fields);
        static void ValidateLayout() {
            // Each pair element must be a struct with a string name and a Transform transform,
            // because Write edits the pairs as struct copies.
            if (PairsField == null || PairsField.FieldType.GetArrayRank() != 1 || PairType == null || !PairType.IsValueType || NameField == null || TransformField == null || NameField.FieldType != typeof(string) || TransformField.FieldType != typeof(Transform))
                throw new InvalidOperationException("REX ChildLocator layout changed");
        }
        readonly ChildLocator locator; readonly int index; readonly Transform original; readonly Transform expected;
        readonly RexMuzzleProxyMarker marker; ReferenceOwnership<Transform> lease; bool released;
        public readonly Transform Proxy;
        Array Pairs() { return locator ? (Array)PairsField.GetValue(locator) : null; }
        string Name(Array a, int i) { return (string)NameField.GetValue(a.GetValue(i)); }
        Transform Entry(Array a, int i) { return (Transform)TransformField.GetValue(a.GetValue(i)); }
        public CosmeticMuzzle(ChildLocator locator, Transform parent) {
            ValidateLayout(); if (!locator || !parent) throw new InvalidOperationException("REX muzzle locator missing"); this.locator = locator;
            var pairs = Pairs(); if (pairs == null) throw new InvalidOperationException("REX muzzle entries missing");
            // Exactly one entry may carry this name; zero matches or two matches both throw.
            var slots = Enumerable.Range(0, pairs.Length).Where(i => Name(pairs, i) == "MuzzleSyringe").ToArray();
            if (slots.Length != 1) throw new InvalidOperationException("REX muzzle entry must be unique");
            index = slots[0]; expected = Entry(pairs, index); if (!expected) throw new InvalidOperationException("REX muzzle transform missing");
            var existing = expected.GetComponent<RexMuzzleProxyMarker>();
            // If the slot already points at a proxy, its recorded original is used, so a proxy is
            // never taken for the muzzle itself.
            original = existing ? existing.Original : expected;
            if (!original || original.GetComponent<RexMuzzleProxyMarker>() || !original.IsChildOf(parent)) throw new InvalidOperationException("REX muzzle belongs to a different model");
            var markers = parent.GetComponentsInChildren<RexMuzzleProxyMarker>(true).Where(m => m && m.Original == original).ToArray();
            if (markers.Length > 1) throw new InvalidOperationException("Duplicate REX muzzle anchors");
            marker = markers.SingleOrDefault();
            // A non-null Owner means another instance still holds this proxy; Park clears it when
            // that instance lets go.
            if (marker && marker.Owner != null) throw new InvalidOperationException("REX muzzle anchor already leased");
            if (!marker) { var g = new GameObject("REXPack_CosmeticMuzzle"); marker = g.AddComponent<RexMuzzleProxyMarker>(); marker.Original = original; }
            Proxy = marker.transform; marker.Owner = this;
            // Parenting with worldPositionStays false and then copying the world pose puts the
            // proxy on the muzzle. On failure, Park frees the marker before the error is rethrown.
            try { Proxy.SetParent(parent, false); Proxy.position = original.position; Proxy.rotation = original.rotation; }
            catch { Park(); throw; }
        }
        /// <summary>
        /// Returns null instead of throwing when the slot has moved or been renamed.
        /// </summary>
        Transform Read() { var pairs = Pairs(); if (pairs == null || index >= pairs.Length || Name(pairs, index) != "MuzzleSyringe") return null; return Entry(pairs, index); }
        /// <summary>
        /// Elements come back as boxed struct copies, so the edited box is written into a cloned
        /// array, and that array then replaces the field as a whole.
        /// </summary>
        void Write(Transform value) { var pairs = Pairs(); if (pairs == null || index >= pairs.Length || Name(pairs, index) != "MuzzleSyringe") throw new InvalidOperationException("REX muzzle slot changed"); var next=(Array)pairs.Clone(); var v=next.GetValue(index); TransformField.SetValue(v,value); next.SetValue(v,index); PairsField.SetValue(locator,next); }
        /// <summary>
        /// The slot must still hold the transform seen at construction.
        /// </summary>
        public void Install() { if (released || lease != null || marker.Owner != this) throw new InvalidOperationException("Invalid muzzle lease"); if (!ReferenceEquals(Read(), expected)) throw new InvalidOperationException("REX muzzle changed before activation"); lease = new ReferenceOwnership<Transform>(Read, Write, Proxy, original); }
        void Park() {
            if (!marker || marker.Owner != this) return;
            try {
                if (Proxy && original) {
                    if (original.IsChildOf(Proxy)) throw new InvalidOperationException("Muzzle hierarchy changed into a cycle");
                    // Parked under the original with an identity local pose, the proxy follows the
                    // muzzle until a later instance reuses it.
                    Proxy.SetParent(original, false); Proxy.localPosition = Vector3.zero; Proxy.localRotation = Quaternion.identity; Proxy.localScale = Vector3.one;
                }
            } catch(Exception error) { Debug.LogWarning("REX_MUZZLE_PARK_INCOMPLETE: " + error.Message); }
            finally { marker.Owner = null; }
        }
        /// <summary>
        /// Restore errors are only logged. Park and the released flag run regardless, so any later
        /// call returns at once.
        /// </summary>
        public void Release() { if (released) return; try { if (lease != null) lease.Restore(); } catch(Exception error) { Debug.LogWarning("REX_MUZZLE_RESTORE_PARKED: " + error.Message); } finally { Park(); released = true; } }
    }
}
