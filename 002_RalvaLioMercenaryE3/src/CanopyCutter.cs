/*
 * Adds a playtest skin for the Mercenary survivor, built from mesh and image files stored beside
 * the plugin DLL. Awake records the instance and plugin folder and makes SkinCatalog
 * initialization wait on this class. InitializeSkin then runs after BodyCatalog and steps Register
 * one frame at a time under a 45-second deadline, logging any failure instead of stopping game
 * startup. Register resolves the base skin's parameters, meshes and materials, loading
 * addressables where needed, and builds replacement meshes with ReadMesh and materials from PNGs.
 * It then appends a new SkinDef to the model's skin controller, after which SyncDisplaySkins
 * copies the skin list onto the character-select display model.
 */
using BepInEx;
using R2API;
using R2API.Utils;
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Rendering;

namespace RalvaLioMercenaryE3
{
    [BepInPlugin(Guid, "Mercenary - Canopy Cutter (Playtest)", Version)]
    [BepInDependency("com.bepis.r2api")]
    [BepInDependency("com.bepis.r2api.language")]
    public sealed class CanopyCutter : BaseUnityPlugin
    {
        public const string Guid = "ralvalio.mercenary.e3";
        public const string Version = "0.1.0";
        /// <summary>
        /// Set in Awake so the static initializer can reach this plugin's fields and logger.
        /// </summary>
        static CanopyCutter instance;
        /// <summary>
        /// registered becomes true only after Register finishes, and it gates SyncDisplaySkins.
        /// </summary>
        string folder; GameObject modelPrefab; bool registered;
        /// <summary>
        /// An absolute realtimeSinceStartup value, checked only while waiting on addressable loads.
        /// </summary>
        float deadline;
        /// <summary>
        /// Each Addressables handle Register starts is added here, so the handles stay referenced
        /// by the plugin.
        /// </summary>
        readonly List<AsyncOperationHandle> retainedAssets = new List<AsyncOperationHandle>();
        void Awake()
        {
            instance = this; folder = Path.GetDirectoryName(Info.Location);
            // Makes SkinCatalog's initializer depend on this class's SystemInitializer, so the
            // skin is appended before skins are cataloged.
            SystemInitializerInjector.InjectDependency(typeof(SkinCatalog), typeof(CanopyCutter));
            // Both events may fire before registration; SyncDisplaySkins returns early until
            // registered is set.
            RoR2Application.onLoad += SyncDisplaySkins;
            RoR2.UI.MainMenu.MainMenuController.OnMainMenuInitialised += SyncDisplaySkins;
        }

        /// <summary>
        /// Runs after BodyCatalog is ready, which FindBodyPrefab in Register needs.
        /// </summary>
        [SystemInitializer(typeof(BodyCatalog))]
        static IEnumerator InitializeSkin()
        {
            if (!instance) yield break;
            // The timeout covers the whole registration, not each individual load.
            instance.deadline = Time.realtimeSinceStartup + 45f;
            var routine = instance.Register();
            // MoveNext is wrapped in try/catch because a yield cannot sit inside a try with a
            // catch. Any exception, including the timeout, is logged and ends registration so that
            // startup can continue.
            while (true) { bool next; try { next = routine.MoveNext(); } catch (Exception e) { instance.Logger.LogError("MERCENARY_E3_REGISTRATION_FAILED: " + e); break; } if (!next) break; yield return null; }
            (routine as IDisposable)?.Dispose();
        }

        /// <summary>
        /// Throws inside Register's wait loops; the exception surfaces through MoveNext in
        /// InitializeSkin.
        /// </summary>
        void CheckDeadline() { if (Time.realtimeSinceStartup > deadline) throw new TimeoutException("Canopy Cutter asset load timed out; continuing startup."); }

        IEnumerator Register()
        {
            var body = BodyCatalog.FindBodyPrefab("MercBody"); if (!body) throw new InvalidOperationException("MercBody missing");
            modelPrefab = body.GetComponent<ModelLocator>().modelTransform.gameObject;
            var controller = modelPrefab.GetComponent<ModelSkinController>();
            // Makes registration idempotent: if a skin with this name already exists, nothing is
            // added again.
            if (controller.skins.Any(s => s && s.name == "RalvaLioMercenaryE3CanopyCutter")) yield break;
            // The first skin is both the source of the renderer data and the single base skin of
            // the new SkinDef.
            var baseSkin = controller.skins[0];
            var parameters = baseSkin.skinDefParams;
            // The parameters may not be loaded yet and exist only as an address, so they are
            // loaded and awaited one frame at a time.
            if (!parameters && baseSkin.skinDefParamsAddress != null && baseSkin.skinDefParamsAddress.RuntimeKeyIsValid())
            {
                var load = Addressables.LoadAssetAsync<SkinDefParams>(baseSkin.skinDefParamsAddress.RuntimeKey);
                retainedAssets.Add(load); while (!load.IsDone) { CheckDeadline(); yield return null; } parameters = load.Result;
            }
            if (!parameters) throw new InvalidOperationException("Mercenary base skin parameters unavailable");
            var renderers = modelPrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            var replacedRenderers = new List<CharacterModel.RendererInfo>(); var replacements = new List<SkinDefParams.MeshReplacement>();
            foreach (var part in new[] { "body", "sword" })
            {
                var expected = part == "body" ? "MercMesh" : "MercSwordMesh";
                // Single throws if no renderer, or more than one, has the expected name.
                var target = renderers.Single(r => r.name == expected);
                // The count must match the 93 bones that ReadMesh requires in the file header and
                // the bind poses checked below.
                if (target.bones.Length != 93) throw new InvalidOperationException(expected + " unexpected bone count");
                var reference = target.sharedMesh;
                // When the renderer has no mesh of its own, the base skin's mesh replacement for
                // this renderer supplies the reference mesh, loaded by address if needed.
                if (!reference)
                {
                    var reference_replacement = parameters.meshReplacements.First(r => r.renderer == target);
                    reference = reference_replacement.mesh;
                    if (!reference)
                    {
                        var load = Addressables.LoadAssetAsync<Mesh>(reference_replacement.meshAddress.RuntimeKey);
                        retainedAssets.Add(load); while (!load.IsDone) { CheckDeadline(); yield return null; } reference = load.Result;
                    }
                }
                // The reference bind poses are reused for the new mesh, so they must also number
                // 93.
                if (!reference || reference.bindposes.Length != 93) throw new InvalidOperationException(expected + " invalid bind pose");
                var ri = parameters.rendererInfos.First(r => r.renderer == target);
                var original = ri.defaultMaterial;
                if (!original && ri.defaultMaterialAddress != null && ri.defaultMaterialAddress.RuntimeKeyIsValid())
                {
                    var load = Addressables.LoadAssetAsync<Material>(ri.defaultMaterialAddress.RuntimeKey);
                    retainedAssets.Add(load); while (!load.IsDone) { CheckDeadline(); yield return null; } original = load.Result;
                }
                // Last fallback is the material already on the renderer in the prefab.
                if (!original) original = target.sharedMaterial;
                if (!original || !original.shader) throw new InvalidOperationException(expected + " no native material");
                var replacementMesh = ReadMesh(Path.Combine(folder, part + ".meshbin"), target, reference);
                replacementMesh.name = "EclipseMercenaryE3_" + part;
                // Copying the original keeps its shader and properties; the lines below override
                // only textures and lighting values, with higher smoothness, specular and emission
                // on the sword than on the body.
                var material = new Material(original); material.name = "matEclipseMercenaryE3_" + part;
                // The normal map is read as linear data, while albedo and emission are not.
                material.SetTexture("_MainTex", ReadTexture("albedo-spec.png", false)); material.SetTexture("_NormalTex", ReadTexture("normal.png", true));
                material.SetColor("_Color", Color.white); material.SetFloat("_NormalStrength", 0f); material.SetFloat("_Smoothness", part == "sword" ? .35f : .12f);
                material.SetFloat("_SpecularStrength", part == "sword" ? .35f : .15f); material.SetFloat("_SpecularExponent", 8f);
                material.SetFloat("_EmPower", part == "sword" ? .85f : .35f); material.SetColor("_EmColor", Color.white); material.SetTexture("_EmTex", ReadTexture("emission.png", false));
                // Flowmap, forced specular and limb removal are turned off both by keyword and by
                // their matching float toggles.
                material.DisableKeyword("FLOWMAP"); material.SetFloat("_FlowmapOn", 0); material.SetFloat("_FlowEmissionStrength", 0); material.DisableKeyword("FORCE_SPEC"); material.SetFloat("_ForceSpecOn", 0);
                material.DisableKeyword("LIMBREMOVAL"); material.SetFloat("_LimbRemovalOn", 0);
                ri.defaultMaterial = material; ri.defaultMaterialAddress = new AssetReferenceT<Material>("");
                replacedRenderers.Add(ri);
                replacements.Add(new SkinDefParams.MeshReplacement { renderer = target, mesh = replacementMesh, meshAddress = new AssetReferenceT<Mesh>("") });
                Logger.LogInfo("MERCENARY_E3_PART_READY " + part + " vertices=" + replacementMesh.vertexCount + " bones=" + target.bones.Length);
                // Yields between parts so that building both parts is spread across frames.
                yield return null;
            }
            // The new parameters list only the two changed renderers and meshes; everything else
            // comes from baseSkins.
            var modifications = ScriptableObject.CreateInstance<SkinDefParams>();
            modifications.rendererInfos = replacedRenderers.ToArray(); modifications.meshReplacements = replacements.ToArray();
            var skinDef = ScriptableObject.CreateInstance<SkinDef>();
            skinDef.name = "RalvaLioMercenaryE3CanopyCutter"; skinDef.nameToken = "RALVALIO_MERCENARY_E3_CANOPY_CUTTER";
            // With no unlockableDef the skin needs no unlock, matching unlocked=true in the log
            // below.
            LanguageAPI.Add(skinDef.nameToken, "Canopy Cutter (Playtest)"); skinDef.unlockableDef = null; skinDef.rootObject = modelPrefab;
            skinDef.baseSkins = new[] { baseSkin }; skinDef.skinDefParams = modifications;
            var icon = ReadTexture("skin-icon.png", false);
            // The sprite covers the whole icon texture, with its pivot at the center.
            skinDef.icon = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(.5f, .5f));
            // Concat builds a new array and assigns it, rather than growing the existing one.
            controller.skins = controller.skins.Concat(new[] { skinDef }).ToArray();
            registered = true; Logger.LogInfo("MERCENARY_E3_REGISTERED version=" + Version + " model=M001 unlocked=true");
        }

        void SyncDisplaySkins()
        {
            if (!registered) return;
            // Finds the survivor whose body prefab is MercBody; it returns quietly if there is
            // none or it has no display prefab.
            var survivor = SurvivorCatalog.allSurvivorDefs.FirstOrDefault(s => s && s.bodyPrefab && s.bodyPrefab.name == "MercBody");
            if (!survivor || !survivor.displayPrefab) return;
            var model = survivor.displayPrefab.GetComponentInChildren<CharacterModel>(true); if (!model) return;
            (model.GetComponent<ModelSkinController>() ?? model.gameObject.AddComponent<ModelSkinController>()).skins = (SkinDef[])modelPrefab.GetComponent<ModelSkinController>().skins.Clone();
        }
        Texture2D ReadTexture(string name, bool linear)
        {
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the image. Mipmaps
            // are enabled for trilinear filtering.
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = name, anisoLevel = 4, filterMode = FilterMode.Trilinear };
            // Passing false to LoadImage keeps the texture readable after upload.
            if (!ImageConversion.LoadImage(t, File.ReadAllBytes(Path.Combine(folder, name)), false)) throw new InvalidDataException("Cannot decode " + name); return t;
        }
        /// <summary>
        /// Reads "PWE1", then vertex, index and bone counts as int32. Next come the bone names,
        /// each an int32 length and UTF-8 bytes. Each vertex then holds a position, normal and UV
        /// as floats, four int32 bone slots and four float weights, followed by int32 triangle
        /// indices. Any trailing bytes are rejected.
        /// </summary>
        Mesh ReadMesh(string path, SkinnedMeshRenderer renderer, Mesh reference)
        {
            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                if (new string(r.ReadChars(4)) != "PWE1") throw new InvalidDataException("Invalid mesh signature.");
                int vertices = r.ReadInt32(), indices = r.ReadInt32(), bones = r.ReadInt32();
                if (vertices < 3 || vertices > 200000 || indices < 3 || indices > 1200000 || indices % 3 != 0 || bones != 93) throw new InvalidDataException("Invalid mesh dimensions.");
                // Maps file bone order to renderer bone order by name. For example, if file bone 0
                // is named X and X sits at renderer index 12, every vertex weight on bone 0 is
                // stored as bone 12.
                var localMap = new int[bones];
                for (int i = 0; i < bones; i++)
                {
                    int length = r.ReadInt32(); if (length < 1 || length > 128) throw new InvalidDataException("Invalid bone name.");
                    string name = Encoding.UTF8.GetString(r.ReadBytes(length));
                    localMap[i] = Array.FindIndex(renderer.bones, t => t && t.name == name);
                    if (localMap[i] < 0) throw new InvalidDataException("Missing reference bone: " + name);
                }
                var pos = new Vector3[vertices]; var nor = new Vector3[vertices]; var uv = new Vector2[vertices]; var weights = new BoneWeight[vertices];
                for (int i = 0; i < vertices; i++)
                {
                    pos[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); nor[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    var indices4 = new int[4]; for (int j = 0; j < 4; j++) { int b = r.ReadInt32(); if (b < 0 || b >= bones) throw new InvalidDataException("Bone out of range."); indices4[j] = localMap[b]; }
                    // Weights must be finite and non-negative and sum to within .002 of 1. For
                    // example, .5, .3, .2, 0 passes, but .5, .5, .1, 0 (sum 1.1) fails.
                    var w = new float[4]; for (int j = 0; j < 4; j++) w[j] = r.ReadSingle(); if (w.Any(n => float.IsNaN(n) || float.IsInfinity(n) || n < 0) || Math.Abs(w.Sum() - 1) > .002f) throw new InvalidDataException("Invalid skin weight.");
                    if (!Finite(pos[i]) || !Finite(nor[i])) throw new InvalidDataException("Non-finite vertex.");
                    weights[i] = new BoneWeight { boneIndex0=indices4[0], boneIndex1=indices4[1], boneIndex2=indices4[2], boneIndex3=indices4[3], weight0=w[0], weight1=w[1], weight2=w[2], weight3=w[3] };
                }
                // Each index must refer to an existing vertex, which also keeps it below the
                // vertex count.
                var tris = new int[indices]; for (int i = 0; i < indices; i++) { tris[i] = r.ReadInt32(); if (tris[i] < 0 || tris[i] >= vertices) throw new InvalidDataException("Triangle out of range."); }
                if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Unexpected trailing mesh data.");
                // Above 65535 vertices, 16-bit indices cannot address every vertex, so for example
                // 70000 vertices uses UInt32. Vertices are assigned before triangles because Unity
                // checks triangle indices against the vertex count. Bone indices are already in
                // renderer order, so the reference bind poses line up with them.
                var mesh = new Mesh { name = "MercenaryCanopyCutterMesh", indexFormat = vertices > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16, vertices = pos, normals = nor, uv = uv, boneWeights = weights, bindposes = reference.bindposes, triangles = tris };
                // Bounds and tangents are computed here, because the file stores no tangents.
                mesh.RecalculateBounds(); mesh.RecalculateTangents(); return mesh;
            }
        }
        /// <summary>
        /// A NaN or infinity in any component carries through the sum, so one check covers all
        /// three.
        /// </summary>
        static bool Finite(Vector3 v) { return !float.IsNaN(v.x + v.y + v.z) && !float.IsInfinity(v.x + v.y + v.z); }
    }
}
