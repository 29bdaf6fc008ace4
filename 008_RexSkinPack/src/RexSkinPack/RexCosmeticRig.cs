/*
 * Moves the REX body renderer onto a cosmetic skeleton. Its first 90 bones are the model's own
 * transforms, and extra helper transforms are posed each frame by a RexPoseSolver from the driver
 * bones. LateUpdate finds the renderer and looks its mesh up among registered rig definitions. It
 * then installs the rig, reinstalls it when the definition changes, or just reposes it. Poses go
 * from world space into the definition's author space for solving, then back into each helper's
 * parent space. Extra materials get sibling renderers that share the bone array and are registered
 * with the CharacterModel. An exception stops the rig for the component's lifetime, and Teardown
 * puts back the captured native state.
 */
using BepInEx;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RexSkinPack
{
    [DefaultExecutionOrder(32000)] // REX default visuals, VFX reposition, and idle animator writes are complete
    public sealed class RexCosmeticRig : MonoBehaviour
    {
        static readonly string[] DriverNames = { "ROOT", "PlatformBase", "FlowerBase", "Foot.Front.l", "Foot.Front.r", "Foot.Back.r" };
        CharacterBody body;
        SkinnedMeshRenderer target; Transform[] originalBones; Transform[] customBones;
        Bounds originalBounds; Material[] originalMaterials;
        /// <summary>
        /// active means the renderer currently uses customBones. failed is set after any exception
        /// and blocks all later work, including the resume in OnEnable.
        /// </summary>
        bool originalUpdateOffscreen, active, failed;
        readonly List<SkinnedMeshRenderer> materialRenderers = new List<SkinnedMeshRenderer>();
        GameObject container;
        /// <summary>
        /// suspendedDefinition holds the rig torn down when the hierarchy was deactivated, so
        /// OnEnable can install it again.
        /// </summary>
        RexRigDefinition definition, suspendedDefinition;
        RexPoseSolver solver;
        /// <summary>
        /// Set once per Initialize as the inverse of RendererToAuthor; it maps solved author-space
        /// poses back into renderer space.
        /// </summary>
        M4 authorToRenderer;
        Dictionary<string, Transform> drivers, helpers;
        CosmeticMuzzle cosmeticMuzzle;
        /// <summary>
        /// This is the solver attachment that has a MountDriver; its solved pose places the
        /// cosmetic muzzle proxy.
        /// </summary>
        RexPoseSolver.RigidAttachment mountedMuzzle;
        /// <summary>
        /// Copies elements with the same (row, column) indexing, so the M4 keeps Unity's
        /// column-vector layout, with translation in column 3.
        /// </summary>
        public static M4 Read(Matrix4x4 m)
        {
            double[] v = new double[16];
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) v[r * 4 + c] = m[r, c];
            return new M4(v);
        }
        static bool Finite(float x) { return !float.IsNaN(x) && !float.IsInfinity(x); }
        /// <summary>
        /// Throws on NaN or infinity, and on doubles beyond float range such as 1e39, whose cast
        /// becomes infinity, so such values never reach a Transform.
        /// </summary>
        static Matrix4x4 Unity(M4 m)
        {
            Matrix4x4 r = new Matrix4x4();
            for (int rr = 0; rr < 4; rr++) for (int c = 0; c < 4; c++)
            {
                double d = m[rr, c]; if (double.IsNaN(d) || double.IsInfinity(d)) throw new InvalidOperationException("Nonfinite cosmetic pose");
                float x = (float)d; if (float.IsNaN(x) || float.IsInfinity(x)) throw new InvalidOperationException("Cosmetic pose exceeds Unity range");
                r[rr, c] = x;
            }
            return r;
        }
        RoR2.CharacterModel materialModel;
        /// <summary>
        /// Order matters here. The originals are captured first so Restore can undo them. The
        /// helpers are created and posed by ApplyPose before the renderer's bones are swapped, so
        /// the mesh never skins against unposed helpers.
        /// </summary>
        void Initialize(RexRigDefinition d)
        {
            definition = d; originalBones = target.bones; originalBounds = target.localBounds; originalUpdateOffscreen = target.updateWhenOffscreen; originalMaterials = target.sharedMaterials;
            // Definition names 0 to 89 are looked up among these bones by name, so any other bone
            // count means the expected layout is not present.
            if (originalBones.Length != 90) throw new InvalidOperationException("REX renderer already has an unexpected bone layout");
            // ToDictionary throws on duplicate bone names, and the catch in LateUpdate turns that
            // into a failed rig.
            Dictionary<string, Transform> drivers = originalBones.ToDictionary(b => b.name, b => b);
            this.drivers = drivers;
            solver = d.CreateSolver();
            container = new GameObject("EclipseREX_CosmeticHelpers");
            container.transform.SetParent(target.transform, false);
            helpers = new Dictionary<string, Transform>();
            customBones = new Transform[d.Names.Length];
            // Each of the first 90 definition names must match an existing bone; a missing one
            // throws KeyNotFoundException.
            for (int i = 0; i < 90; i++) customBones[i] = drivers[d.Names[i]];
            for (int i = 90; i < d.Names.Length; i++)
            {
                Transform t = new GameObject(d.Names[i]).transform;
                string helperName = d.Names[i];
                Transform parent = container.transform;
                // The plant helper (unless the solver pins it rigidly or to the platform) and the
                // jaw helpers hang from FlowerBase. Foot helpers hang from their leg's driver and
                // all others from the container. ApplyPose writes each helper's pose relative to
                // that parent.
                if ((helperName == "REX_Plant" && !solver.RigidPlant && !solver.AnchorPlantToPlatform) ||
                    helperName.StartsWith("REX_Jaw_")) parent = drivers["FlowerBase"];
                else if (helperName.EndsWith("_Foot"))
                {
                    // For a name like "REX_Tripod_FrontL_Foot" this takes the third '_' token,
                    // the leg label "FrontL". Single throws unless exactly one leg has that label.
                    string leg = helperName.Split('_')[2];
                    parent = drivers[solver.Legs.Single(l => l.Label == leg).Driver];
                }
                t.SetParent(parent, false);
                helpers.Add(helperName, t); customBones[i] = t;
            }
            authorToRenderer = d.RendererToAuthor.Inverse();
            // SingleOrDefault throws if several attachments have a MountDriver; if none has one,
            // no muzzle is handled.
            mountedMuzzle = solver.Attachments.SingleOrDefault(p => p.MountDriver != null);
            if (mountedMuzzle != null)
            {
                if (mountedMuzzle.Name != "REX_Launcher") throw new InvalidOperationException("Unexpected cosmetic muzzle helper");
                if (!body) body = GetComponentInParent<CharacterBody>();
                // The muzzle proxy is only created when a CharacterBody is found up the hierarchy.
                if (body) cosmeticMuzzle = new CosmeticMuzzle(GetComponent<ChildLocator>(), transform);
            }
            ApplyPose();
            if (cosmeticMuzzle != null) cosmeticMuzzle.Install();
            target.bones = customBones;
            // Fixed bounds 32 units wide and centred 3 units up replace the native bounds, which
            // no longer match once helpers move the mesh.
            target.localBounds = new Bounds(Vector3.up * 3f, Vector3.one * 32f);
            target.updateWhenOffscreen = true; InstallMaterialRenderers(d); active = true;
        }
        /// <summary>
        /// Material 0 stays on the target. Each further material gets its own skinned renderer
        /// under the container, which shares customBones and copies the target's render settings
        /// and property block, so all parts deform together.
        /// </summary>
        void InstallMaterialRenderers(RexRigDefinition d)
        {
            // Every material needs a matching single-submesh mesh at the same index; any missing
            // or extra entry throws.
            if (d.Materials == null || d.MaterialMeshes == null || d.Materials.Length != d.MaterialMeshes.Length ||
                d.Materials.Any(m => !m) || d.MaterialMeshes.Any(m => !m || m.subMeshCount != 1))
                throw new InvalidOperationException("Missing single-submesh material mesh");
            target.sharedMaterials = new[] { d.Materials[0] };
            if (d.Materials.Length == 1) return;
            materialModel = GetComponent<RoR2.CharacterModel>() ?? GetComponentInParent<RoR2.CharacterModel>();
            if (!materialModel) throw new InvalidOperationException("REX material CharacterModel missing");
            for (int material = 1; material < d.Materials.Length; material++)
            {
                GameObject go = new GameObject("REXPack_Material" + material) { layer = target.gameObject.layer };
                go.transform.SetParent(container.transform, false);
                SkinnedMeshRenderer renderer = go.AddComponent<SkinnedMeshRenderer>();
                materialRenderers.Add(renderer);
                renderer.sharedMesh = d.MaterialMeshes[material];
                renderer.bones = customBones;
                renderer.rootBone = target.rootBone;
                renderer.localBounds = target.localBounds;
                renderer.updateWhenOffscreen = target.updateWhenOffscreen;
                renderer.quality = target.quality;
                renderer.sortingLayerID = target.sortingLayerID;
                renderer.sortingOrder = target.sortingOrder;
                renderer.lightProbeUsage = target.lightProbeUsage;
                renderer.reflectionProbeUsage = target.reflectionProbeUsage;
                renderer.probeAnchor = target.probeAnchor;
                renderer.motionVectorGenerationMode = target.motionVectorGenerationMode;
                renderer.skinnedMotionVectors = target.skinnedMotionVectors;
                renderer.sharedMaterials = new[] { d.Materials[material] };
                renderer.shadowCastingMode = target.shadowCastingMode;
                renderer.receiveShadows = target.receiveShadows;
                renderer.enabled = target.enabled;
                MaterialPropertyBlock properties = new MaterialPropertyBlock();
                target.GetPropertyBlock(properties);
                renderer.SetPropertyBlock(properties);
            }
            EnsureMaterialRendererInfos();
        }
        /// <summary>
        /// This runs on every pose frame as well as at install, so the registry is rechecked each
        /// frame. When Reconcile returns the same reference, the write and the forced refresh are
        /// skipped.
        /// </summary>
        void EnsureMaterialRendererInfos()
        {
            if (materialRenderers.Count == 0) return;
            if (!materialModel || materialModel.baseRendererInfos == null) throw new InvalidOperationException("REX material renderer registry missing");
            var previous = materialModel.baseRendererInfos;
            // Single throws unless exactly one entry belongs to the target; that entry is copied
            // as the template for each extra renderer.
            var template = previous.Single(info => info.renderer == target);
            var updated = RendererInfoOwnership.Reconcile(previous, materialRenderers,
                info => info.renderer as SkinnedMeshRenderer,
                index =>
                {
                    var info = template;
                    info.renderer = materialRenderers[index];
                    // Renderer index i carries material i + 1, because material 0 stays on the
                    // target.
                    info.defaultMaterial = definition.Materials[index + 1];
                    info.defaultMaterialAddress = new UnityEngine.AddressableAssets.AssetReferenceT<Material>("");
                    return info;
                });
            if (ReferenceEquals(updated, previous)) return;
            materialModel.baseRendererInfos = updated;
            materialModel.forceUpdate = true;
        }
        void RemoveMaterialRenderers()
        {
            if (materialModel && materialModel.baseRendererInfos != null && materialRenderers.Count > 0)
            {
                // Registry entries are removed first, and only then are the renderers disabled and
                // destroyed.
                materialModel.baseRendererInfos = RendererInfoOwnership.Remove(materialModel.baseRendererInfos,
                    materialRenderers, info => info.renderer as SkinnedMeshRenderer);
                materialModel.forceUpdate = true;
            }
            foreach (SkinnedMeshRenderer renderer in materialRenderers) if (renderer)
            {
                renderer.enabled = false;
                Destroy(renderer.gameObject);
            }
            materialRenderers.Clear();
            materialModel = null;
        }
        /// <summary>
        /// Reads the drivers in author space, solves, and writes each helper's solved pose back as
        /// a local transform under the helper's own parent.
        /// </summary>
        void ApplyPose()
        {
            Dictionary<string, M4> local = new Dictionary<string, M4>();
            // wr maps world space into author space: first into the renderer's local space, then
            // through RendererToAuthor.
            M4 wr = definition.RendererToAuthor * Read(target.transform.worldToLocalMatrix);
            foreach (var d in drivers) local.Add(d.Key, wr * Read(d.Value.localToWorldMatrix));
            if (solver.UseAirborneRetraction)
            {
                if (!body) body = GetComponentInParent<CharacterBody>();
                bool airborne = body && body.characterMotor && body.characterMotor.isActiveAndEnabled && !body.characterMotor.isGrounded;
                // Eases the weight toward 1 in the air and toward 0 on the ground, covering the
                // full range in 0.12 s. At 60 fps each frame moves about 0.139, so a full switch
                // takes 8 frames.
                solver.AirborneWeight = Mathf.MoveTowards((float)solver.AirborneWeight, airborne ? 1f : 0f, Time.deltaTime / 0.12f);
            }
            double[] reachErrors;
            Dictionary<string, M4> solved = solver.Solve(local, out reachErrors);
            foreach (var result in solved)
            {
                // A solved name that is not a helper throws KeyNotFoundException.
                Transform t = helpers[result.Key];
                // Chains author to renderer, renderer to world, then world to parent, which gives
                // the helper's pose in its parent's local space.
                Matrix4x4 local_ = t.parent.worldToLocalMatrix * target.transform.localToWorldMatrix * Unity(authorToRenderer * result.Value);
                Vector3 scale = new Vector3(local_.GetColumn(0).magnitude, local_.GetColumn(1).magnitude, local_.GetColumn(2).magnitude);
                // A Transform stores only position, rotation and positive scale, so near-zero
                // scale or a mirrored result (determinant at or below zero) cannot be represented
                // and throws.
                if (!Finite(scale.x) || !Finite(scale.y) || !Finite(scale.z) || !Finite(local_.determinant) || scale.x < 1e-6 || scale.y < 1e-6 || scale.z < 1e-6 || local_.determinant <= 0f)
                    throw new InvalidOperationException("Invalid cosmetic pose scale");
                t.localPosition = local_.GetColumn(3);
                // Column lengths give the scale. Dividing the z and y columns by their lengths
                // gives the forward and up axes for the rotation; any shear in the matrix is
                // dropped.
                t.localRotation = Quaternion.LookRotation((Vector3)(local_.GetColumn(2) / scale.z), (Vector3)(local_.GetColumn(1) / scale.y));
                t.localScale = scale;
            }
            if (cosmeticMuzzle != null)
            {
                Transform proxy = cosmeticMuzzle.Proxy;
                if (!proxy) throw new InvalidOperationException("Cosmetic muzzle anchor was removed");
                // Carries the anchor rigidly with the launcher: the anchor's rest pose relative to
                // the launcher's rest (Rest⁻¹ × AnchorRest) is applied to the launcher's solved
                // pose.
                M4 pose = solved[mountedMuzzle.Name] * mountedMuzzle.Rest.Inverse() * mountedMuzzle.AnchorRest;
                Matrix4x4 local_ = proxy.parent.worldToLocalMatrix * target.transform.localToWorldMatrix * Unity(authorToRenderer * pose);
                Vector3 scale = new Vector3(local_.GetColumn(0).magnitude, local_.GetColumn(1).magnitude, local_.GetColumn(2).magnitude);
                if (!Finite(scale.x) || !Finite(scale.y) || !Finite(scale.z) || !Finite(local_.determinant) || scale.x < 1e-6 || scale.y < 1e-6 || scale.z < 1e-6 || local_.determinant <= 0f)
                    throw new InvalidOperationException("Invalid cosmetic muzzle frame");
                proxy.localPosition = local_.GetColumn(3);
                proxy.localRotation = Quaternion.LookRotation((Vector3)(local_.GetColumn(2) / scale.z), (Vector3)(local_.GetColumn(1) / scale.y));
                proxy.localScale = scale;
            }
        }
        void LateUpdate()
        {
            // Once failed is set the rig stays inert, because nothing in this class clears the
            // flag.
            if (failed) return;
            try
            {
                // The renderer is searched for until it is found, and searched for again if it is
                // destroyed.
                if (!target)
                {
                    target = RexSkinPack.RendererLookup.NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(this, true, null)
                        .SingleOrDefault(r => r.name == "TreebotBotMesh");
                }
                if (!target) return;
                RexRigDefinition source;
                // A mesh with no registered definition undoes any installed rig and leaves the
                // renderer otherwise untouched.
                if (!target.sharedMesh || !RexRigDefinition.Registered.TryGetValue(target.sharedMesh, out source)) { Restore(); return; }
                // On a definition change the old rig is fully restored before the new one
                // installs, so Initialize always captures native originals.
                if (!active) Initialize(source);
                else if (!ReferenceEquals(definition, source)) { Restore(); Initialize(source); }
                else { EnsureMaterialRendererInfos(); ApplyPose(); }
            }
            catch (Exception error) { failed = true; Debug.LogError("REX_PACK_RIG_FAILED: " + error); Teardown(); }
        }
        /// <summary>
        /// Each step checks its own state, so this also runs when nothing is installed, and it
        /// clears all per-rig state at the end.
        /// </summary>
        void Restore()
        {
            RemoveMaterialRenderers();
            // release before the original bone array returns
            if (cosmeticMuzzle != null) { cosmeticMuzzle.Release(); cosmeticMuzzle = null; }
            mountedMuzzle = null;
            if (target && originalBones != null)
            {
                target.bones = originalBones;
                target.localBounds = originalBounds;
                target.updateWhenOffscreen = originalUpdateOffscreen;
            }
            if (helpers != null)
                foreach (Transform t in helpers.Values) if (t) Destroy(t.gameObject);
            // Material restoration receives the captured originals, the material this rig set, the
            // current array and the submesh count.
            if (target && originalMaterials != null && definition != null && definition.Materials != null)
                target.sharedMaterials = MaterialOwnership.Restore(
                    originalMaterials, new[] { definition.Materials[0] }, target.sharedMaterials,
                    target.sharedMesh ? target.sharedMesh.subMeshCount : 0);
            originalMaterials = null;
            if (container) Destroy(container);
            container = null; customBones = null; helpers = null; drivers = null; originalBones = null;
            definition = null; active = false;
        }
        /// <summary>
        /// Used for disable, destroy and failure. It restores the rig, then puts back the
        /// definition's native mesh and material if the renderer still shows the rig mesh.
        /// </summary>
        void Teardown()
        {
            bool ownedMesh = target && definition != null && target.sharedMesh == definition.Mesh;
            // definition is saved here because Restore sets it to null.
            RexRigDefinition owner = definition;
            // Only an enabled component on a deactivated hierarchy is kept for resume; a failed or
            // disabled component is not.
            if (ownedMesh && !failed && enabled && !gameObject.activeInHierarchy) suspendedDefinition = definition;
            Restore();
            // restore the native mesh/material while this component remains enabled for later skin loads
            if (ownedMesh)
            {
                target.sharedMesh = owner.NativeReference;
                if (owner.NativeMaterial) target.sharedMaterials = new[] { owner.NativeMaterial };
                if (gameObject.activeInHierarchy)
                {
                    ModelSkinController skins = GetComponent<ModelSkinController>();
                    // Reapplies skin index 0 through the ModelSkinController coroutine, only while
                    // the object is active, since coroutines cannot start on an inactive
                    // GameObject.
                    if (skins) skins.StartCoroutine(skins.ApplySkinAsync(0, RoR2.ContentManagement.AsyncReferenceHandleUnloadType.Preload));
                }
            }
        }
        void OnEnable()
        {
            RexRigDefinition source = suspendedDefinition;
            suspendedDefinition = null;
            // Resumes only if the native mesh that Teardown restored is still in place.
            if (failed || source == null || !target || target.sharedMesh != source.NativeReference) return;
            try
            {
                // The rig mesh goes back on first, so a later Teardown sees it as owned and
                // reverts it.
                target.sharedMesh = source.Mesh;
                Initialize(source);
            }
            catch (Exception error)
            {
                failed = true;
                Debug.LogError("REX_PACK_RIG_RESUME_FAILED: " + error);
                Teardown();
            }
        }
        void OnDisable() { Teardown(); }
        /// <summary>
        /// The suspended definition is cleared after Teardown, so a destroyed component never
        /// resumes.
        /// </summary>
        void OnDestroy() { Teardown(); suspendedDefinition = null; }
    }
}
