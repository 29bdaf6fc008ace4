/*
 * Keeps the body renderer in step with the orange skin: while that skin is current, each
 * LateUpdate shows the corrupted mesh if the parent body has the corrupt-mode buff, else the calm
 * mesh. On first taking the renderer it saves its bounds and offscreen flag, then widens the
 * bounds and forces offscreen updates. Release undoes this when the skin changes, the mesh is
 * foreign, or the component is disabled.
 */
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.UI;
using System.Linq;
using BepInEx;
using RalvaLioVoidFiendE4;
using UnityEngine;

namespace RalvaLioVoidFiendE4 {
    public sealed class OrangeFormSwitch : MonoBehaviour {
        private CharacterBody body; private ModelSkinController controller;
        private SkinnedMeshRenderer target; private bool subscribed, acquired;
        private bool previousOffscreen; private Bounds previousBounds, ownedBounds;
        private void OnEnable() { Subscribe(); }
        /// <summary>
        /// Also called from LateUpdate, so a controller missing at enable time is still picked up
        /// later.
        /// </summary>
        private void Subscribe() {
            if (subscribed) return;
            controller = GetComponent<ModelSkinController>();
            if (controller) { controller.onSkinApplied += Applied; subscribed = true; }
            body = GetComponentInParent<CharacterBody>();
        }
        /// <summary>
        /// Any skin application releases; the next LateUpdate re-acquires with freshly saved values
        /// if the skin is still orange.
        /// </summary>
        private void Applied(int index) => Release();
        private bool IsOrange() {
            if (!controller || controller.skins == null || !VoidFiendOrange.ActiveSkin) return false;
            int i = controller.currentSkinIndex;
            return i >= 0 && i < controller.skins.Length && controller.skins[i] == VoidFiendOrange.ActiveSkin;
        }
        private void Release() {
            if (acquired && target) {
                // Restores only values still equal to what this component set, so later changes by
                // other code are kept.
                if (target.localBounds == ownedBounds) target.localBounds = previousBounds;
                if (target.updateWhenOffscreen) target.updateWhenOffscreen = previousOffscreen;
                if (target.sharedMesh == VoidFiendOrange.corruptedMesh) target.sharedMesh = VoidFiendOrange.calmMesh;
            }
            acquired = false;
        }
        private void LateUpdate() {
            Subscribe();
            if (!IsOrange()) { Release(); return; }

            if (!target) target = RexSkinPack.RendererLookup.NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(this, true, null).FirstOrDefault(r => r.name == "mdlVoidSurvivorBody");
            if (!target || (target.sharedMesh != VoidFiendOrange.calmMesh && target.sharedMesh != VoidFiendOrange.corruptedMesh)) {
                Release();
                return;
            }

            if (!acquired) {
                previousBounds = target.localBounds; previousOffscreen = target.updateWhenOffscreen;
                // Keeps the old center but makes each side 6 units.
                ownedBounds = new Bounds(previousBounds.center, new Vector3(6f, 6f, 6f));
                target.localBounds = ownedBounds; target.updateWhenOffscreen = true; acquired = true;
            }

            // With no parent body the calm mesh is chosen.
            var desired = body && body.HasBuff(DLC1Content.Buffs.VoidSurvivorCorruptMode) ? VoidFiendOrange.corruptedMesh : VoidFiendOrange.calmMesh;
            if (target.sharedMesh != desired) target.sharedMesh = desired;
        }
        private void OnDisable() {
            Release();
            // Clearing the flag lets a later OnEnable subscribe again without doubling the
            // handler.
            if (subscribed && controller) controller.onSkinApplied -= Applied;
            subscribed = false;
        }
    }
}
