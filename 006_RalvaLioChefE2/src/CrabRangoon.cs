/*
 * Adds a custom CHEF skin once the body and survivor catalogs are ready, working from a JSON
 * manifest and hash-checked mesh, motion and albedo files in the plugin folder. Awake hooks the
 * plugin into startup ordering and events, and then InitializeSkin steps through the Register
 * coroutine under a 45-second realtime deadline. Register checks the files, pulls CHEF's native
 * meshes and material (waiting on Addressables loads where needed) and prepares the body and
 * display models. It then builds a SkinDef and appends it to both models' skin controllers.
 * SyncDisplaySkins later copies the body's skin array to the display model, and only once the
 * registered flag is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using BepInEx;
using Eclipse.AdvancedSkins;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.UI.MainMenu;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RalvaLioChefE2
{
    [BepInPlugin(Guid,"CHEF - Crab Rangoon (Playtest)",Version),BepInDependency("com.bepis.r2api",BepInDependency.DependencyFlags.HardDependency),BepInDependency("com.bepis.r2api.language",BepInDependency.DependencyFlags.HardDependency)]
    public sealed class CrabRangoon:BaseUnityPlugin
    {
        /// <summary>
        /// SkinId must equal the manifest's skinId and the motion bank's SkinId. It also becomes
        /// the SkinDef name, which Register uses to detect an earlier install.
        /// </summary>
        public const string Guid="ralvalio.chef.e2",Version="0.1.0",SkinId="RalvaLioChefE2CrabRangoon";
        /// <summary>
        /// The order matters: the first entry is the torso renderer that gets the custom mesh. The
        /// other four get the empty mesh in the skin and are handed, with their fallback meshes and
        /// in this same order, to CrabNativeVisuals.
        /// </summary>
        static readonly string[] RendererNames={"meshChef","meshChefPizzaCutter","meshlChefCleaver","meshChefOven","meshChefIceBox"};
        static CrabRangoon instance;
        /// <summary>
        /// Filled once per renderer name in Register; Dictionary.Add throws on a duplicate name.
        /// </summary>
        readonly Dictionary<string,Mesh> fallbackMeshes=new Dictionary<string,Mesh>();
        /// <summary>
        /// Each Addressables load handle that Register starts is appended here and kept referenced
        /// by the plugin.
        /// </summary>
        readonly List<AsyncOperationHandle> retainedAssets=new List<AsyncOperationHandle>();
        string folder;
        /// <summary>
        /// Absolute Time.realtimeSinceStartup value, set in InitializeSkin and compared by
        /// CheckDeadline.
        /// </summary>
        float deadline;
        /// <summary>
        /// Set only as Register's final step, so SyncDisplaySkins does nothing after a failed or
        /// skipped registration.
        /// </summary>
        bool registered;
        GameObject modelPrefab,displayModelPrefab;
        Mesh nativeMesh;
        Material nativeMaterial;
        AssetManifest manifest;
        IDisposable registration;

        void Awake(){
            instance=this;
            folder=Path.GetDirectoryName(Info.Location);
            // Makes CrabRangoon a dependency of SkinCatalog's initializer, so SkinCatalog waits
            // for InitializeSkin to finish.
            SystemInitializerInjector.InjectDependency(typeof(SkinCatalog),typeof(CrabRangoon));
            // Both events re-sync the display skins, since the display model's skin array can be
            // reset after Register ran.
            RoR2Application.onLoad+=SyncDisplaySkins;
            MainMenuController.OnMainMenuInitialised+=SyncDisplaySkins;
        }

        // Qualifies after CHEF bodies and skins but cannot stall the base-game loader.
        [SystemInitializer(typeof(BodyCatalog),typeof(SurvivorCatalog))]
        static IEnumerator InitializeSkin(){
            // Without a live plugin instance there is no state to work with, so the initializer
            // finishes at once.
            if(!instance) yield break;
            instance.deadline=Time.realtimeSinceStartup+45f;
            var work=instance.Register();
            // A C# iterator cannot yield inside a try that has a catch. Only MoveNext is therefore
            // wrapped, and the yield stays outside it. Any exception from Register is logged and
            // ends the loop, so the initializer completes instead of failing.
            try{
                while(true){
                    bool next;
                    try{next=work.MoveNext();}
                    catch(Exception e){instance.Logger.LogError("CHEF_E2_REGISTRATION_FAILED "+e);break;}
                    if(!next)break;
                    yield return work.Current;
                }
            }finally{(work as IDisposable)?.Dispose();}
        }
        /// <summary>
        /// Called only while polling Addressables loads. The TimeoutException travels out through
        /// Register's MoveNext into InitializeSkin's catch.
        /// </summary>
        void CheckDeadline(){if(Time.realtimeSinceStartup>deadline)throw new TimeoutException("Crab asset loading timed out; other startup work continues.");}

        /// <summary>
        /// Rejects entries whose file is not a bare name. For example, "sub/a.bin" fails because
        /// GetFileName gives "a.bin". The hash must be 64 characters, size is capped at 64 MiB
        /// (67,108,864 bytes) before reading, and the digest is turned into lowercase hex without
        /// dashes, so the manifest must hold lowercase hex.
        /// </summary>
        byte[] ReadAsset(AssetFile entry){
            if(entry==null||string.IsNullOrWhiteSpace(entry.file)||Path.GetFileName(entry.file)!=entry.file||entry.file.Contains("..")||entry.sha256==null||entry.sha256.Length!=64)throw new InvalidDataException("Invalid crab asset manifest entry");
            var path=Path.Combine(folder,entry.file);
            if(new FileInfo(path).Length>64*1024*1024)throw new InvalidDataException("Crab asset too large");
            var bytes=File.ReadAllBytes(path);
            using(var sha=SHA256.Create())if(BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant()!=entry.sha256)throw new InvalidDataException("Crab asset hash mismatch: "+entry.file);
            return bytes;
        }
        /// <summary>
        /// Transform.Find matches the name as a child path under the model. It throws unless that
        /// transform carries a SkinnedMeshRenderer.
        /// </summary>
        static SkinnedMeshRenderer Exact(GameObject model,string name){var t=model.transform.Find(name);if(!t||!t.GetComponent<SkinnedMeshRenderer>())throw new InvalidOperationException("Missing scoped CHEF renderer "+name);return t.GetComponent<SkinnedMeshRenderer>();}
        /// <summary>
        /// If a native snapshot already exists it only calls Prepare again, which is the path
        /// SyncDisplaySkins uses. Otherwise the torso transform must have scale 100 on each axis,
        /// rotation (-90,0,0) within 0.1°, and sit at the origin. Its bones must match the
        /// manifest's names slot by slot before the snapshot is captured.
        /// </summary>
        void PrepareTemplate(GameObject model){
            var existing=model.GetComponent<AdvancedSkinModel>();
            if(existing&&existing.HasNativeSnapshot){existing.Prepare();return;}
            var renderer=Exact(model,"meshChef");
            var animator=model.GetComponent<Animator>();
            if((renderer.transform.localScale-Vector3.one*100f).sqrMagnitude>0.01f||Quaternion.Angle(renderer.transform.localRotation,Quaternion.Euler(-90,0,0))>0.1f||renderer.transform.localPosition.sqrMagnitude>0.0001f)throw new InvalidOperationException("CHEF renderer conversion contract changed");
            if(!animator||renderer.bones.Length!=manifest.nativeBoneNames.Length)throw new InvalidOperationException("Crab requires the original CHEF skeleton");
            for(var i=0;i<renderer.bones.Length;i++)if(!renderer.bones[i]||renderer.bones[i].name!=manifest.nativeBoneNames[i])throw new InvalidOperationException("Native bone slot mismatch "+i);
            var advanced=model.GetComponent<AdvancedSkinModel>();if(!advanced)advanced=model.AddComponent<AdvancedSkinModel>();
            advanced.CaptureNativeTemplate(renderer,animator,nativeMesh,new[]{nativeMaterial});advanced.Prepare();
        }
        IEnumerator Register(){
            // Parse and pin renderer-specific mesh, motion and albedo before registration.
            manifest=JsonUtility.FromJson<AssetManifest>(File.ReadAllText(Path.Combine(folder,"crab-assets.json")));
            // Requires schema 1 and exactly 61 bone names, the same count later demanded of every
            // fallback mesh's bind poses.
            if(manifest==null||manifest.schema!=1||manifest.skinId!=SkinId||string.IsNullOrWhiteSpace(manifest.revision)||manifest.nativeBoneNames==null||manifest.nativeBoneNames.Length!=61)throw new InvalidDataException("Invalid crab asset identity");
            MotionBank motion;
            // Motion is read first because SkinMesh.Read takes the motion bank as input.
            using(var stream=new MemoryStream(ReadAsset(manifest.motion),false))motion=MotionBank.Read(stream);
            if(motion.SkinId!=SkinId)throw new InvalidDataException("Motion identity mismatch");
            // Required clips for portable fallback and later crab-specific proof.
            motion.Find("idle");motion.Find("scuttle");motion.Find("claw_grip_proof");
            SkinMesh mesh;
            using(var stream=new MemoryStream(ReadAsset(manifest.mesh),false))mesh=SkinMesh.Read(stream,motion);
            // A 2×2 placeholder; LoadImage resizes it to the decoded image and returns false on
            // bad data.
            var albedo=new Texture2D(2,2,TextureFormat.RGBA32,false,false){name="CrabRangoonAlbedo",filterMode=FilterMode.Bilinear,anisoLevel=1};
            if(!ImageConversion.LoadImage(albedo,ReadAsset(manifest.albedo),false))throw new InvalidDataException("Invalid crab albedo");
            var body=BodyCatalog.FindBodyPrefab("ChefBody");
            if(!body||!body.GetComponent<ModelLocator>())throw new InvalidOperationException("CHEF body unavailable");
            modelPrefab=body.GetComponent<ModelLocator>().modelTransform.gameObject;
            var host=modelPrefab.GetComponent<ModelSkinController>();
            if(!host||host.skins==null||host.skins.Length==0)throw new InvalidOperationException("Native CHEF skins unavailable");
            // If a skin with this name is already installed, the method stops without error, and
            // registered stays false.
            if(host.skins.Any(s=>s && s.name==SkinId))yield break;
            // The first native skin supplies the parameters, icon and base skin for the new
            // SkinDef.
            var source=host.skins[0];
            var parameters=source.skinDefParams;
            // Parameters come either directly or through Addressables. The poll yields one frame
            // at a time and checks the deadline on each frame.
            if(!parameters&&source.skinDefParamsAddress!=null&&source.skinDefParamsAddress.RuntimeKeyIsValid()){var load=Addressables.LoadAssetAsync<SkinDefParams>(source.skinDefParamsAddress.RuntimeKey);retainedAssets.Add(load);while(!load.IsDone){CheckDeadline();yield return null;}parameters=load.Result;}
            if(!parameters)throw new InvalidOperationException("Native skin parameters unavailable");
            var renderers=modelPrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // Single throws when zero or several renderers, inactive ones included, are named
            // meshChef.
            var targetRenderer=renderers.Single(r=>r.name=="meshChef");
            var torsoReplacement=parameters.meshReplacements.FirstOrDefault(r=>r.renderer==targetRenderer);
            // The torso mesh falls back in order: the replacement's mesh, then its Addressables
            // mesh, then the renderer's shared mesh. The result must have 61 bind poses.
            nativeMesh=torsoReplacement.mesh;
            if(!nativeMesh&&torsoReplacement.meshAddress!=null&&torsoReplacement.meshAddress.RuntimeKeyIsValid()){var load=Addressables.LoadAssetAsync<Mesh>(torsoReplacement.meshAddress.RuntimeKey);retainedAssets.Add(load);while(!load.IsDone){CheckDeadline();yield return null;}nativeMesh=load.Result;}
            if(!nativeMesh)nativeMesh=targetRenderer.sharedMesh;
            if(!nativeMesh||nativeMesh.bindposes.Length!=61)throw new InvalidOperationException("Native fallback mesh invalid");
            // First throws if the native parameters have no renderer info for the torso.
            var rendererInfo=parameters.rendererInfos.First(r=>r.renderer==targetRenderer);
            nativeMaterial=rendererInfo.defaultMaterial;
            if(!nativeMaterial&&rendererInfo.defaultMaterialAddress!=null&&rendererInfo.defaultMaterialAddress.RuntimeKeyIsValid()){var load=Addressables.LoadAssetAsync<Material>(rendererInfo.defaultMaterialAddress.RuntimeKey);retainedAssets.Add(load);while(!load.IsDone){CheckDeadline();yield return null;}nativeMaterial=load.Result;}
            if(!nativeMaterial||!nativeMaterial.shader)throw new InvalidOperationException("Native fallback material invalid");
            // Includes meshChef itself, so fallbackMeshes ends up holding all five renderers, each
            // resolved with the same three-step fallback as the torso.
            foreach(var boneRendererName in RendererNames){
                var renderer=Exact(modelPrefab,boneRendererName);
                var replacement=parameters.meshReplacements.First(r=>r.renderer==renderer);
                var fallback=replacement.mesh;
                if(!fallback&&replacement.meshAddress!=null&&replacement.meshAddress.RuntimeKeyIsValid()){var load=Addressables.LoadAssetAsync<Mesh>(replacement.meshAddress.RuntimeKey);retainedAssets.Add(load);while(!load.IsDone){CheckDeadline();yield return null;}fallback=load.Result;}
                if(!fallback)fallback=renderer.sharedMesh;
                if(!fallback||fallback.bindposes.Length!=61)throw new InvalidOperationException("Missing fallback mesh "+boneRendererName);
                fallbackMeshes.Add(boneRendererName,fallback);
            }
            var survivor=SurvivorCatalog.FindSurvivorDefFromBody(body);
            if(!survivor||!survivor.displayPrefab)throw new InvalidOperationException("CHEF display unavailable");
            // The display prefab's CharacterModel object is treated as a second model host,
            // prepared and skinned alongside the body model.
            var displayModel=survivor.displayPrefab.GetComponentInChildren<CharacterModel>(true);
            if(!displayModel)throw new InvalidOperationException("CHEF display model unavailable");
            displayModelPrefab=displayModel.gameObject;
            PrepareTemplate(modelPrefab);
            PrepareTemplate(displayModelPrefab);
            // The display component has its own native array, so carry our install to both hosts.
            var displayHost=displayModel.GetComponent<ModelSkinController>()??displayModel.gameObject.AddComponent<ModelSkinController>();
            // A copy of the native material, so the base skin's material is left unchanged while
            // textures, colour, specular and feature keywords are overridden.
            var runtimeMaterial=new Material(nativeMaterial){name="matEclipseChefE2Crab"};
            runtimeMaterial.SetTexture("_MainTex",albedo);
            runtimeMaterial.SetColor("_Color",Color.white);
            runtimeMaterial.SetFloat("_NormalStrength",0);
            runtimeMaterial.SetFloat("_Smoothness",0.16f);
            runtimeMaterial.SetFloat("_SpecularStrength",0.15f);
            runtimeMaterial.SetFloat("_SpecularExponent",8);
            runtimeMaterial.SetFloat("_EmPower",0);
            runtimeMaterial.SetTexture("_EmTex",Texture2D.blackTexture);
            runtimeMaterial.DisableKeyword("FLOWMAP");
            runtimeMaterial.SetFloat("_FlowmapOn",0);
            runtimeMaterial.SetFloat("_FlowEmissionStrength",0);
            runtimeMaterial.DisableKeyword("FORCE_SPEC");
            runtimeMaterial.SetFloat("_ForceSpecOn",0);
            runtimeMaterial.DisableKeyword("LIMBREMOVAL");
            runtimeMaterial.SetFloat("_LimbRemovalOn",0);
            // FallbackClip names "idle", one of the clips Register already requires to exist.
            AdvancedSkinRegistry.Register(new AdvancedSkinDefinition(){Mesh=mesh,Motion=motion,FallbackClip="idle",AirTransitionSeconds=0,CreateEffects=r=>new CrabEffects(r),CreateMotionSource=(a,m)=>new CrabMotion(a,m)});
            // A mesh with no vertices or triangles, used to hide the four non-torso renderers in
            // the skin.
            var empty=new Mesh{name="EclipseChefE2EmptyNativeVisuals"};
            empty.vertices=Array.Empty<Vector3>();empty.triangles=Array.Empty<int>();
            foreach(var model in new[]{modelPrefab,displayModelPrefab}){
                // Each model, body and display alike, gets its own CrabNativeVisuals, configured
                // with that model's own renderers.
                var visuals=model.AddComponent<CrabNativeVisuals>();
                var target=Exact(model,"meshChef");
                visuals.Configure(target,mesh,empty,RendererNames.Skip(1).Select(n=>Exact(model,n)).ToArray(),RendererNames.Skip(1).Select(n=>fallbackMeshes[n]).ToArray());
            }
            rendererInfo.defaultMaterial=runtimeMaterial;rendererInfo.defaultMaterialAddress=new AssetReferenceT<Material>("");
            var shared=ScriptableObject.CreateInstance<SkinDefParams>();
            shared.rendererInfos=new[]{rendererInfo};
            // One replacement per renderer, resolved on the body model: the torso gets the custom
            // mesh and the other four get the empty mesh.
            shared.meshReplacements=RendererNames.Select(n=>new SkinDefParams.MeshReplacement{renderer=Exact(modelPrefab,n),mesh=n=="meshChef"?mesh:empty,meshAddress=new AssetReferenceT<Mesh>("")}).ToArray();
            var definition=ScriptableObject.CreateInstance<SkinDef>();
            // With no unlockableDef, the skin needs no unlock, which the registration log reports
            // as unlocked=true.
            definition.name=SkinId;definition.nameToken="RALVALIO_CHEF_E2_CRAB_RANGOON";LanguageAPI.Add(definition.nameToken,"Crab Rangoon (Playtest)");definition.unlockableDef=null;
            definition.rootObject=modelPrefab;definition.baseSkins=new[]{source};definition.skinDefParams=shared;
            definition.icon=source.icon;
            // The returned handle is disposed in OnDestroy.
            registration=AdvancedSkinApplications.Register(definition,mesh);
            // A new array with the skin appended. The display host receives a clone, so the two
            // controllers never share one array.
            var skins=host.skins.Concat(new[]{definition}).ToArray();
            host.skins=skins;displayHost.skins=(SkinDef[])skins.Clone();
            registered=true;
            Logger.LogInfo("CHEF_E2_REGISTERED revision="+manifest.revision+" customBones="+motion.Bones.Length+" unlocked=true audio=not_integrated items=uncalibrated gameplay=untested skills=stock_effects_provisional_motion");
        }
        /// <summary>
        /// Runs from engine events, so failures are logged rather than thrown. It reuses the
        /// captured display snapshot and overwrites the display's skins with a copy of the body's.
        /// </summary>
        void SyncDisplaySkins(){
            if(!registered)return;
            try{
                if(!displayModelPrefab)throw new InvalidOperationException("Prepared crab display was destroyed");
                PrepareTemplate(displayModelPrefab);
                var displayHost=displayModelPrefab.GetComponent<ModelSkinController>();
                if(!displayHost)throw new InvalidOperationException("Prepared crab display controller was removed");
                displayHost.skins=(SkinDef[])modelPrefab.GetComponent<ModelSkinController>().skins.Clone();
            }catch(Exception e){Logger.LogError("CHEF_E2_DISPLAY_FAILED "+e);}
        }
        /// <summary>
        /// Unhooks both events, disposes the skin registration, and clears the static instance only
        /// if it still points at this plugin.
        /// </summary>
        void OnDestroy(){RoR2Application.onLoad-=SyncDisplaySkins;MainMenuController.OnMainMenuInitialised-=SyncDisplaySkins;registration?.Dispose();if(instance==this)instance=null;}

        /// <summary>
        /// Public serializable fields so that JsonUtility can fill them from crab-assets.json.
        /// </summary>
        [Serializable]public sealed class AssetFile{public string file,sha256;}
        [Serializable]public sealed class AssetManifest{public int schema;public string skinId,revision;public AssetFile mesh,motion,albedo;public string[] nativeBoneNames;}
    }
}
