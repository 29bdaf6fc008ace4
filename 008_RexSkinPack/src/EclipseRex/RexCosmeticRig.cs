/*
 * Re-rigs the renderer named "TreebotBotMesh" under this object whenever its shared mesh has a
 * registered rig definition, running after most other LateUpdates because of the high execution
 * order. Initialize swaps the renderer's 90 bones for a 100-slot array: the original bones in the
 * definition's order followed by ten new helper transforms. Every frame, ApplyPose converts the
 * driver bones' world matrices into author space, passes them to the pose solver, and writes the
 * returned matrices back as helper local transforms. Restore undoes all of this. Any exception
 * latches `failed`, restores the renderer and reapplies skin index 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using R2API;
using RoR2;
using RexSkinPack;

namespace EclipseRex {
    [DefaultExecutionOrder(32000)]
    public sealed class RexCosmeticRig : MonoBehaviour {
        /// <summary>
        /// Each name must exist among the original bones, because the dictionary indexer in
        /// Initialize throws when one is missing.
        /// </summary>
        private static readonly string[] DriverNames = { "ROOT", "PlatformBase", "FlowerBase", "Foot.Front.l", "Foot.Front.r", "Foot.Back.r" };
        private SkinnedMeshRenderer target; private Transform[] originalBones; private Transform[] customBones; private Bounds originalBounds;
        private bool originalUpdateOffscreen, active, failed; private GameObject container; private RexRigDefinition definition;
        private RexPoseSolver solver; private M4 authorToRenderer;
        private Dictionary<string, Transform> drivers, helpers;

        /// <summary>
        /// Copies the matrix row by row, so element (r,c) lands at index r*4+c.
        /// </summary>
        public static M4 Read(Matrix4x4 m) { double[] a = new double[16]; for (int r=0;r<4;r++) for(int c=0;c<4;c++) a[r*4+c]=m[r,c]; return new M4(a); }
        /// <summary>
        /// A non-finite entry throws here instead of reaching a Transform, and LateUpdate's catch
        /// then disables the rig for good.
        /// </summary>
        static Matrix4x4 Unity(M4 m) { Matrix4x4 a = new Matrix4x4(); for (int r=0;r<4;r++) for(int c=0;c<4;c++) { double v=m[r,c]; if (double.IsNaN(v)||double.IsInfinity(v)) throw new InvalidOperationException("Nonfinite cosmetic pose"); a[r,c]=(float)v; } return a; }

        private void Initialize(RexRigDefinition d) {
            definition = d; originalBones = target.bones; originalBounds = target.localBounds; originalUpdateOffscreen = target.updateWhenOffscreen;
            // Exactly 90 bones are required because the definition's first 90 names are mapped
            // one-to-one onto them.
            if (originalBones.Length != 90) throw new InvalidOperationException("REX renderer already has an unexpected bone layout");
            // ToDictionary throws if two bones share a name.
            var byName = originalBones.ToDictionary(b => b.name, b => b);
            drivers = DriverNames.ToDictionary(n => n, n => byName[n]);
            container = new GameObject("EclipseREX_CosmeticHelpers"); container.transform.SetParent(target.transform, false); helpers = new Dictionary<string, Transform>();
            customBones = new Transform[100];
            // The definition's names fix the bone order, so d.Names needs at least 100 entries.
            for (int i=0;i<90;i++) customBones[i]=byName[d.Names[i]];
            for (int i=90;i<100;i++) {
                Transform helper = new GameObject(d.Names[i]).transform; string n=d.Names[i];
                Transform parent = container.transform;
                // For example, "REX_Tripod_FrontL_Foot" splits to the token "FrontL", so it is
                // parented to Foot.Front.l. Any other label goes under Foot.Back.r, and helpers
                // that are neither the plant nor a foot stay under the container.
                if (n=="REX_Plant") parent=drivers["FlowerBase"]; else if (n.EndsWith("_Foot")) { string x = n.Split('_')[2]; parent = drivers[x=="FrontL"?"Foot.Front.l":x=="FrontR"?"Foot.Front.r":"Foot.Back.r"]; }
                helper.SetParent(parent, false); helpers.Add(n, helper); customBones[i]=helper;
            }
            // The helpers are posed before the bone swap, so the first frame rendered with the new
            // bones already has them placed.
            solver=RexRigConfig.Build(); authorToRenderer=RexRigConfig.RendererToAuthor.Inverse(); ApplyPose();
            // Fixed bounds centred at (0,3,0) with size 32 replace the mesh bounds, and offscreen
            // updating is forced on. Restore reverts both.
            target.bones=customBones; target.localBounds=new Bounds(new Vector3(0f,3f,0f), new Vector3(32f,32f,32f)); target.updateWhenOffscreen=true; active=true;
        }

        private void ApplyPose() {
            Dictionary<string,M4> native=new Dictionary<string,M4>();
            // Maps world space to renderer-local space and then into the solver's author space.
            M4 rendererLocal = RexRigConfig.RendererToAuthor * Read(target.transform.worldToLocalMatrix);
            foreach(var p in drivers) native.Add(p.Key, rendererLocal * Read(p.Value.localToWorldMatrix));
            Dictionary<string,M4> computed = solver.Solve(native, out _);
            foreach(var p in computed) {
                Transform helper=helpers[p.Key];
                // Runs the reverse chain: author to renderer, renderer to world, then world to the
                // helper's parent space.
                Matrix4x4 m = helper.parent.worldToLocalMatrix * target.transform.localToWorldMatrix * Unity(authorToRenderer*p.Value);
                Vector3 scale = new Vector3(m.GetColumn(0).magnitude,m.GetColumn(1).magnitude,m.GetColumn(2).magnitude);
                // Column lengths give the scale. A near-zero axis or a non-positive determinant (a
                // reflection) cannot be expressed as position, rotation and scale.
                if (scale.x<1e-6 || scale.y<1e-6 || scale.z<1e-6 || m.determinant<=0f) throw new InvalidOperationException("Invalid cosmetic pose scale");
                helper.localPosition=m.GetColumn(3);
                // The rotation is built only from the normalised z and y columns, so any shear is
                // dropped.
                helper.localRotation=Quaternion.LookRotation(m.GetColumn(2)/scale.z, m.GetColumn(1)/scale.y);
                helper.localScale=scale;
            }
        }
        private void LateUpdate() {
            if (failed) return;
            try {
                // SingleOrDefault throws when two renderers match, which sends control to the
                // failure path.
                if (!target) target=GetComponentsInChildren<SkinnedMeshRenderer>(true).SingleOrDefault(r=>r.name=="TreebotBotMesh");
                if (!target) return;
                // An unregistered or missing mesh restores every frame, and Restore does nothing
                // harmful when already restored.
                RexRigDefinition d; if (!target.sharedMesh || !RexRigDefinition.Registered.TryGetValue(target.sharedMesh,out d)) { Restore(); return; }
                // A different definition object forces a full rebuild rather than a pose update.
                if (!active) Initialize(d); else if (!ReferenceEquals(definition,d)) { Restore(); Initialize(d); } else ApplyPose();
            } catch (Exception ex) { failed=true; Debug.LogError("ECLIPSE_REX_RIG_FAILED: "+ex); Restore(); var c=GetComponent<ModelSkinController>(); if (c) StartCoroutine(c.ApplySkinAsync(0,RoR2.ContentManagement.AsyncReferenceHandleUnloadType.AtNextStageLoad)); }
        }
        private void Restore() {
            if (target && originalBones != null) { target.bones=originalBones; target.localBounds=originalBounds; target.updateWhenOffscreen=originalUpdateOffscreen; }
            // Clearing every field lets a later Initialize start from scratch. Helpers are
            // destroyed even when the renderer is already gone.
            if (helpers!=null) foreach (var h in helpers.Values) if (h) Destroy(h.gameObject); if (container) Destroy(container); container=null; customBones=null; helpers=null; drivers=null; originalBones=null; definition=null; active=false;
        }
        private void OnDisable() { Restore(); }
        private void OnDestroy() { Restore(); }
    }
}
