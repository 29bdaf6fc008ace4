/*
 * Adds an extra skin for the CrocoBody model at startup, building its mesh and material from files
 * beside the plugin and appending a new SkinDef to the model's skin controller. Awake stores the
 * plugin instance and makes SkinCatalog's initializer depend on this type. InitializeSkin runs
 * after BodyCatalog and steps Register one frame at a time, logging and stopping on any exception
 * so that startup continues. Register loads base-skin assets through Addressables when they are
 * not already present, with each wait bounded by CheckDeadline, and reads the new mesh and
 * textures with ReadMesh and ReadTexture. Once registered is set, SyncDisplaySkins copies the skin
 * list onto the character-select display model.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.UI.MainMenu;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RalvaLioAcridE1
{
    [BepInPlugin(Guid, "Acrid - Bog Hopper (Playtest)", Version)]
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class BogHopper : BaseUnityPlugin
    {
        public const string Guid = "ralvalio.acrid.e1";
        public const string Version = "0.1.1";
        /// <summary>
        /// Set in Awake and read by the static initializer, which has no other way to reach this
        /// plugin's fields and logger.
        /// </summary>
        static BogHopper instance;
        string folder;
        GameObject modelPrefab;
        bool registered;
        /// <summary>
        /// An absolute realtimeSinceStartup value, set 45 seconds after InitializeSkin starts; for
        /// example, a start at 10s gives 55s.
        /// </summary>
        float deadline;
        /// <summary>
        /// Holds every Addressables handle that Register starts; the handles are kept here and
        /// never released in this class.
        /// </summary>
        readonly List<AsyncOperationHandle> retainedAssets = new List<AsyncOperationHandle>();

        void Awake()
        {
            instance = this;
            folder = Path.GetDirectoryName(Info.Location);
            // Makes SkinCatalog's initialization wait for this type, so InitializeSkin can append
            // the skin before the skin catalog is built.
            SystemInitializerInjector.InjectDependency(typeof(SkinCatalog), typeof(BogHopper));
            // Both events may fire before registration ends; SyncDisplaySkins returns at once
            // until registered is true.
            RoR2Application.onLoad += SyncDisplaySkins;
            MainMenuController.OnMainMenuInitialised += SyncDisplaySkins;
        }

        [SystemInitializer(typeof(BodyCatalog))]
        static IEnumerator InitializeSkin()
        {
            if (!instance) yield break;
            instance.deadline = Time.realtimeSinceStartup + 45f;
            var routine = instance.Register();
            while (true)
            {
                bool moved;
                try
                {
                    // Register is advanced by hand rather than yielded directly so that its
                    // exceptions, including the TimeoutException from CheckDeadline, are caught
                    // here; an iterator cannot yield inside a try that has a catch, so the yield
                    // comes after it.
                    moved = routine.MoveNext();
                }
                catch (Exception ex)
                {
                    instance.Logger.LogError("ACRID_E1_REGISTRATION_FAILED: " + ex);
                    // A failure leaves registered false, so the display model is never synced and
                    // the game starts without the skin.
                    break;
                }
                if (!moved) break;
                // One yield per step, so each wait-loop pass in Register costs one frame.
                yield return null;
            }
            (routine as IDisposable)?.Dispose();
        }

        void CheckDeadline()
        {
            // With a deadline of 55s, a check at 55.1s throws, which ends registration through the
            // catch in InitializeSkin.
            if (Time.realtimeSinceStartup > deadline)
                throw new TimeoutException("Bog Hopper asset load timed out; continuing startup.");
        }

        IEnumerator Register()
        {
            var body = BodyCatalog.FindBodyPrefab("CrocoBody");
            if (!body)
                throw new InvalidOperationException("CrocoBody missing");
            modelPrefab = body.GetComponent<ModelLocator>().modelTransform.gameObject;
            var controller = modelPrefab.GetComponent<ModelSkinController>();
            // If a skin with this name is already present, Register stops here and registered
            // stays false.
            if (controller.skins.Any(s => s && s.name == "RalvaLioAcridE1BogHopper")) yield break;
            // The first skin acts as the template: its parameters supply the renderer info and
            // mesh data, and the new skin lists it in baseSkins.
            var baseSkin = controller.skins[0];
            SkinDefParams parameters = baseSkin.skinDefParams;
            // The parameters may be referenced only by address; in that case they are loaded and
            // the handle is retained.
            if (!parameters && baseSkin.skinDefParamsAddress != null && baseSkin.skinDefParamsAddress.RuntimeKeyIsValid())
            {
                var parametersLoad = Addressables.LoadAssetAsync<SkinDefParams>(baseSkin.skinDefParamsAddress.RuntimeKey);
                retainedAssets.Add(parametersLoad);
                while (!parametersLoad.IsDone) { CheckDeadline(); yield return null; }
                parameters = parametersLoad.Result;
            }
            if (!parameters)
                throw new InvalidOperationException("Acrid base skin parameters unavailable");

            var renderers = modelPrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            var replacements = new List<CharacterModel.RendererInfo>();
            var meshes = new List<SkinDefParams.MeshReplacement>();
            // Runs once, for "body"; the part name selects the .meshbin file and names the new
            // mesh and material.
            foreach (string part in new[] { "body" })
            {
                string expected = "CrocoMesh";
                var target = renderers.Single(r => r.name == expected);
                // The new mesh's bone indices address this renderer's bone slots directly, so the
                // slot count must match the 94 that ReadMesh requires.
                if (target.bones.Length != 94)
                    throw new InvalidOperationException(expected + " unexpected bone count");
                var referenceMesh = target.sharedMesh;
                // The prefab renderer may have no mesh assigned; the base skin's mesh replacement
                // for it then supplies one, either directly or by address. First throws if none
                // exists.
                if (!referenceMesh)
                {
                    var replacement = parameters.meshReplacements.First(r => r.renderer == target);
                    referenceMesh = replacement.mesh;
                    if (!referenceMesh)
                    {
                        var meshLoad = Addressables.LoadAssetAsync<Mesh>(replacement.meshAddress.RuntimeKey);
                        retainedAssets.Add(meshLoad);
                        while (!meshLoad.IsDone) { CheckDeadline(); yield return null; }
                        referenceMesh = meshLoad.Result;
                    }
                }
                // These bind poses are copied into the new mesh, so they must match its 94 bones.
                if (!referenceMesh || referenceMesh.bindposes.Length != 94)
                    throw new InvalidOperationException(expected + " invalid bind pose");
                // The base skin's entry for this renderer serves as the template; its material is
                // swapped below and it becomes the new skin's entry.
                var info = parameters.rendererInfos.First(r => r.renderer == target);
                Material referenceMaterial = info.defaultMaterial;
                if (!referenceMaterial && info.defaultMaterialAddress != null && info.defaultMaterialAddress.RuntimeKeyIsValid())
                {
                    var materialLoad = Addressables.LoadAssetAsync<Material>(info.defaultMaterialAddress.RuntimeKey);
                    retainedAssets.Add(materialLoad);
                    while (!materialLoad.IsDone) { CheckDeadline(); yield return null; }
                    referenceMaterial = materialLoad.Result;
                }
                // Fallback order: the entry's material, then its address, then the renderer's own
                // shared material.
                if (!referenceMaterial) referenceMaterial = target.sharedMaterial;
                if (!referenceMaterial || !referenceMaterial.shader)
                    throw new InvalidOperationException(expected + " no native material");
                var replacementMesh = ReadMesh(Path.Combine(folder, part + ".meshbin"), target, referenceMesh);
                replacementMesh.name = "EclipseAcridE1_" + part;
                // Copying keeps the reference shader and its other properties; only the values set
                // below are overridden.
                var material = new Material(referenceMaterial) { name = "matEclipseAcridE1_" + part };
                material.SetTexture("_MainTex", ReadTexture("albedo-spec.png", false));
                // Loaded as linear so that normal data is not treated as sRGB color.
                material.SetTexture("_NormalTex", ReadTexture("normal.png", true));
                material.SetColor("_Color", Color.white);
                material.SetFloat("_NormalStrength", 0f);
                material.SetFloat("_Smoothness", 0.12f);
                material.SetFloat("_SpecularStrength", 0.15f);
                material.SetFloat("_SpecularExponent", 8f);
                material.SetFloat("_EmPower", 0f);
                material.SetTexture("_EmTex", Texture2D.blackTexture);
                // Each effect is turned off both by shader keyword and by its float property.
                material.DisableKeyword("FLOWMAP"); material.SetFloat("_FlowmapOn", 0f); material.SetFloat("_FlowEmissionStrength", 0f);
                material.DisableKeyword("FORCE_SPEC"); material.SetFloat("_ForceSpecOn", 0f);
                material.DisableKeyword("LIMBREMOVAL"); material.SetFloat("_LimbRemovalOn", 0f);
                info.defaultMaterial = material;
                info.defaultMaterialAddress = new AssetReferenceT<Material>("");
                replacements.Add(info);
                meshes.Add(new SkinDefParams.MeshReplacement { renderer = target, mesh = replacementMesh, meshAddress = new AssetReferenceT<Mesh>("") });
                Logger.LogInfo("ACRID_E1_PART_READY " + part + " vertices=" + replacementMesh.vertexCount + " bones=" + target.bones.Length);
                yield return null;
            }

            // The spine renderer gets a mesh with no vertices or triangles, so it draws nothing
            // under this skin.
            var spines = renderers.Single(r => r.name == "CrocoSpineMesh");
            var empty = new Mesh { name = "EclipseAcridE1EmptySpines" };
            empty.vertices = Array.Empty<Vector3>();
            empty.triangles = Array.Empty<int>();
            meshes.Add(new SkinDefParams.MeshReplacement { renderer = spines, mesh = empty, meshAddress = new AssetReferenceT<Mesh>("") });
            var skinParameters = ScriptableObject.CreateInstance<SkinDefParams>();
            skinParameters.rendererInfos = replacements.ToArray();
            skinParameters.meshReplacements = meshes.ToArray();
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "RalvaLioAcridE1BogHopper";
            skin.nameToken = "RALVALIO_ACRID_E1_BOG_HOPPER";
            LanguageAPI.Add(skin.nameToken, "Bog Hopper (Playtest)");
            skin.unlockableDef = null;
            skin.rootObject = modelPrefab;
            // The base skin is applied first, so anything not replaced here keeps the base look.
            skin.baseSkins = new[] { baseSkin };
            skin.skinDefParams = skinParameters;
            var icon = ReadTexture("skin-icon.png", false);
            skin.icon = Sprite.Create(icon, new Rect(0f, 0f, icon.width, icon.height), new Vector2(.5f, .5f));
            // Concat builds a new array with the skin last; the controller's array is replaced
            // rather than changed in place.
            controller.skins = controller.skins.Concat(new[] { skin }).ToArray();
            // Set only after every step above has succeeded.
            registered = true;
            Logger.LogInfo("ACRID_E1_REGISTERED version=" + Version + " model=M018 unlocked=true");
        }

        void SyncDisplaySkins()
        {
            if (!registered) return;
            // The display prefab has its own model, separate from the body prefab, so it needs its
            // own copy of the skin list.
            var survivor = SurvivorCatalog.allSurvivorDefs.FirstOrDefault(s => s && s.bodyPrefab && s.bodyPrefab.name == "CrocoBody");
            if (!survivor || !survivor.displayPrefab) return;
            var model = survivor.displayPrefab.GetComponentInChildren<CharacterModel>(true);
            if (!model) return;
            // Adds a controller when the display model lacks one.
            ModelSkinController controller = model.GetComponent<ModelSkinController>()
                ?? model.gameObject.AddComponent<ModelSkinController>();
            // The clone is a snapshot: it shares SkinDef references but not the array, so later
            // changes reach the display only on the next sync.
            controller.skins = (SkinDef[])modelPrefab.GetComponent<ModelSkinController>().skins.Clone();
        }

        Texture2D ReadTexture(string name, bool linear)
        {
            // The 2x2 size is a placeholder that LoadImage replaces with the image's size. Mipmaps
            // are enabled.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = name };
            texture.anisoLevel = 4; texture.filterMode = FilterMode.Trilinear;
            // Passing false keeps the texture readable after upload. A missing file throws from
            // ReadAllBytes, and a decode failure throws here.
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(Path.Combine(folder, name)), false))
                throw new InvalidDataException("Cannot decode " + name);
            return texture;
        }

        Mesh ReadMesh(string path, SkinnedMeshRenderer renderer, Mesh reference)
        {
            using (var stream = File.OpenRead(path))
            using (var reader = new BinaryReader(stream))
            {
                // Layout: a four-char signature, three int32 counts, length-prefixed UTF-8 bone
                // names, per-vertex records, then int32 indices, with nothing after them.
                if (new string(reader.ReadChars(4)) != "PWE1") throw new InvalidDataException("Invalid mesh signature.");
                int count = reader.ReadInt32(), indexCount = reader.ReadInt32(), boneCount = reader.ReadInt32();
                // Accepted ranges are 3 to 200000 vertices, and 3 to 1200000 indices that must be
                // a multiple of 3. The bone count must be exactly 94.
                if (count < 3 || count > 200000 || indexCount < 3 || indexCount > 1200000 || indexCount % 3 != 0 || boneCount != 94)
                    throw new InvalidDataException("Invalid mesh dimensions.");
                int[] map = new int[boneCount];
                for (int i = 0; i < boneCount; i++)
                {
                    int length = reader.ReadInt32();
                    if (length < 1 || length > 128) throw new InvalidDataException("Invalid bone name.");
                    string name = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(length));
                    // Each name must match the renderer bone in the same slot, which is why map
                    // stays the identity and file indices can be used as they are.
                    if (renderer.bones.Length != boneCount || !renderer.bones[i] || renderer.bones[i].name != name)
                        throw new InvalidDataException("Native bone slot mismatch: " + i + " expected " + name);
                    map[i] = i;
                }
                var vertices = new Vector3[count]; var normals = new Vector3[count]; var uvs = new Vector2[count]; var weights = new BoneWeight[count];
                // Each vertex record holds eight floats (position, normal, uv), four int32 bone
                // indices and four float weights: 64 bytes in all.
                for (int v = 0; v < count; v++)
                {
                    vertices[v] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    normals[v] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    uvs[v] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                    var local = new int[4];
                    for (int k = 0; k < 4; k++) { int source = reader.ReadInt32(); if (source < 0 || source >= boneCount) throw new InvalidDataException("Bone out of range."); local[k] = map[source]; }
                    var rawWeights = new float[4];
                    for (int k = 0; k < 4; k++) rawWeights[k] = reader.ReadSingle();
                    // The weights must be finite, non-negative and sum to within 0.002 of 1. For
                    // example, 0.5, 0.3, 0.2, 0.0005 sums to 1.0005 and passes, while 0.5, 0.5,
                    // 0.1, 0 sums to 1.1 and fails.
                    if (rawWeights.Any(n => float.IsNaN(n) || float.IsInfinity(n) || n < 0) || Math.Abs(rawWeights.Sum() - 1f) > 0.002f)
                        throw new InvalidDataException("Invalid skin weight.");
                    if (!Finite(vertices[v]) || !Finite(normals[v])) throw new InvalidDataException("Non-finite vertex.");
                    weights[v] = new BoneWeight { boneIndex0 = local[0], boneIndex1 = local[1], boneIndex2 = local[2], boneIndex3 = local[3], weight0 = rawWeights[0], weight1 = rawWeights[1], weight2 = rawWeights[2], weight3 = rawWeights[3] };
                }
                var triangles = new int[indexCount];
                // Each index must refer to one of the count vertices just read.
                for (int t = 0; t < indexCount; t++) { triangles[t] = reader.ReadInt32(); if (triangles[t] < 0 || triangles[t] >= count) throw new InvalidDataException("Triangle out of range."); }
                // The file length must match the declared counts exactly.
                if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Unexpected trailing mesh data.");
                // Above 65535 vertices, 32-bit indices are used so that indices such as 70000 fit.
                var mesh = new Mesh { name = "AcridBogHopperMesh", indexFormat = count > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
                // Vertices are assigned before triangles because Unity checks triangle indices
                // against the current vertex count.
                mesh.vertices = vertices; mesh.normals = normals; mesh.uv = uvs; mesh.boneWeights = weights; mesh.bindposes = reference.bindposes; mesh.triangles = triangles;
                // Tangents are computed after the normals and uvs they depend on have been set.
                mesh.RecalculateBounds(); mesh.RecalculateTangents();
                return mesh;
            }
        }

        /// <summary>
        /// A NaN or infinite component makes the sum NaN or infinite, so one sum tests all three
        /// components.
        /// </summary>
        static bool Finite(Vector3 v) { return !float.IsNaN(v.x + v.y + v.z) && !float.IsInfinity(v.x + v.y + v.z); }
    }
}
