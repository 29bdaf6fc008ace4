/*
 * Swaps the body mesh between a calm and a corrupted version while one particular skin is
 * selected, choosing by whether the body has the corrupt-mode buff. Each LateUpdate finds the body
 * renderer. On first take, it saves the renderer's bounds and offscreen flag and overrides them.
 * Release restores them when the skin changes, the mesh is not one of the two, or the component is
 * disabled.
 */
using System.Linq;
using RexSkinPack.RendererLookup;
using RoR2;
using UnityEngine;

namespace RalvaLioVoidFiendE1 {
	public sealed class DesertCastawayFormSwitch : MonoBehaviour {
		private CharacterBody body;
		private ModelSkinController controller;
		private SkinnedMeshRenderer target;
		/// <summary>
		/// subscribed stops the handler being added twice. acquired means the saved renderer values
		/// are held.
		/// </summary>
		private bool subscribed, acquired;
		private bool previousOffscreen;
		private Bounds previousBounds, ownedBounds;
		private void OnEnable() { Subscribe(); }
		private void Subscribe() {
			if (subscribed) return;
			controller = GetComponent<ModelSkinController>();
			if (controller) { controller.onSkinApplied += Applied; subscribed = true; }
			body = GetComponentInParent<CharacterBody>();
		}
		private void Applied(int index) { Release(); }
		private bool IsSelectedSkin() {
			if (!controller || controller.skins == null || !VoidFiendDesertCastaway.ActiveSkin) return false;
			int i = controller.currentSkinIndex;
			return i >= 0 && i < controller.skins.Length && controller.skins[i] == VoidFiendDesertCastaway.ActiveSkin;
		}
		private void Release() {
			if (acquired && target) {
				// Restores only values still equal to what this class set, so later changes by
				// other code are kept.
				if (target.localBounds == ownedBounds) target.localBounds = previousBounds;
				if (target.updateWhenOffscreen) target.updateWhenOffscreen = previousOffscreen;
				if (target.sharedMesh == VoidFiendDesertCastaway.corruptedMesh) target.sharedMesh = VoidFiendDesertCastaway.calmMesh;
			}
			acquired = false;
		}
		private void LateUpdate() {
			// Retried every frame until a ModelSkinController is found.
			Subscribe();
			if (!IsSelectedSkin()) { Release(); return; }
			if (!target) target = NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(this, true, null).FirstOrDefault(r => r.name == "mdlVoidSurvivorBody");
			if (!target || (target.sharedMesh != VoidFiendDesertCastaway.calmMesh && target.sharedMesh != VoidFiendDesertCastaway.corruptedMesh)) { Release(); return; }
			if (!acquired) {
				previousBounds = target.localBounds;
				previousOffscreen = target.updateWhenOffscreen;
				// A fixed 6×6×6 box centred where the old bounds were.
				ownedBounds = new Bounds(previousBounds.center, new Vector3(6f, 6f, 6f));
				target.localBounds = ownedBounds;
				target.updateWhenOffscreen = true;
				acquired = true;
			}
			Mesh desired = body && body.HasBuff(DLC1Content.Buffs.VoidSurvivorCorruptMode)
				? VoidFiendDesertCastaway.corruptedMesh : VoidFiendDesertCastaway.calmMesh;
			if (target.sharedMesh != desired) target.sharedMesh = desired;
		}
		private void OnDisable() { Release(); if (subscribed && controller) controller.onSkinApplied -= Applied; subscribed = false; }
	}
}
