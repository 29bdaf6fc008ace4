/*
 * Adds an extra Void Fiend skin whose meshes, textures and icon come from files beside the plugin,
 * each checked against a SHA-256 listed in orange-assets.json. Awake stores the single instance
 * and subscribes the handlers. Once BodyCatalog is ready, InitializeSkin steps the Register
 * coroutine and logs any exception instead of letting it escape. Register clones the native
 * material, parses both custom meshes against the native skeleton and appends the new SkinDef to
 * the body model's skin list. The registered flag then lets SyncDisplaySkins and AttachFormSwitch
 * copy that list to the menu display model and add OrangeFormSwitch to spawned bodies.
 */
using BepInEx;
using BepInEx.Logging;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.ContentManagement;
using RoR2.UI.MainMenu;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using UnityEngine.ResourceManagement.AsyncOperations;
using Mesh = UnityEngine.Mesh;

namespace RalvaLioVoidFiendE4 {
    /// <summary>
    /// Loaded by BepInEx; the hard R2API and LanguageAPI dependencies ensure LanguageAPI.Add and
    /// the initializer injection in Awake can be called.
    /// </summary>
    [BepInPlugin(Guid, "Void Fiend - Orange You Glad (Playtest)", Version)]
    [BepInDependency(R2API.R2API.PluginGUID, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(LanguageAPI.PluginGUID, BepInDependency.DependencyFlags.HardDependency)]
    public sealed class VoidFiendOrange : BaseUnityPlugin {
        public const string Guid = "ralvalio.void-fiend.e4";
        public const string Version = "0.1.3";
        public const string SkinId = "skinRalvaLioVoidFiendE4";
        const string BodyName = "VoidSurvivorBody";
        const string Target = "mdlVoidSurvivorBody";
        /// <summary>
        /// Each name must match exactly one renderer returned for the model, because Register uses
        /// Single to find it and turns the object off in this skin.
        /// </summary>
        static readonly string[] Hidden = ["mdlVoidSurvivorHead", "mdlVoidSurvivorMetal", "metalcollar.001"];
        static VoidFiendOrange instance;
        /// <summary>
        /// Null until a plugin instance exists; the skin field itself stays null until Register
        /// creates it.
        /// </summary>
        internal static RoR2.SkinDef ActiveSkin => instance ? instance.skin : null;

        [Serializable] public sealed class AssetFile { public string file; public string sha256; }
        /// <summary>
        /// Filled by JsonUtility from public fields; Register accepts it only with schema 1, the
        /// SkinId constant and a nonblank revision.
        /// </summary>
        [Serializable] public sealed class AssetManifest { public int schema; public string skinId; public string revision; public AssetFile calm, corrupted, albedo, emission, icon; }
        AssetManifest manifest;
        /// <summary>
        /// Both are built by ReadMesh during Register and stay null if registration stops earlier.
        /// </summary>
        internal static Mesh calmMesh, corruptedMesh;
        GameObject modelPrefab; SkinDef skin; string folder; float deadline; bool registered;
        /// <summary>
        /// Every Addressables handle Register opens is added here, so the plugin keeps a reference
        /// to each loaded asset.
        /// </summary>
        readonly List<AsyncOperationHandle> retainedAssets = new();

        void Awake() {
            instance = this;
            folder = Path.GetDirectoryName(Info.Location);
            LanguageAPI.Add("RALVALIO_VOIDFIEND_E4_NAME", "Void Fiend - Orange You Glad (Playtest)");
            // Makes SkinCatalog's initializer depend on this class's initializers, so
            // InitializeSkin can append the skin before the catalog reads skin lists.
            SystemInitializerInjector.InjectDependency(typeof(SkinCatalog), typeof(VoidFiendOrange));
            RoR2Application.onLoad += SyncDisplaySkins;
            MainMenuController.OnMainMenuInitialised += SyncDisplaySkins;
            CharacterBody.onBodyStartGlobal += AttachFormSwitch;
        }

        /// <summary>
        /// Runs after BodyCatalog, which is why Register can look up VoidSurvivorBody with
        /// FindBodyPrefab.
        /// </summary>
        [SystemInitializer(typeof(BodyCatalog))]
        static IEnumerator InitializeSkin() {
            if (!instance) yield break;
            // Gives 45 seconds of real time; CheckDeadline is only called while an Addressables
            // load is pending, so the time spent parsing files is not cut off.
            instance.deadline = Time.realtimeSinceStartup + 45f;
            var routine = instance.Register();
            for (; ; ) {
                bool next;
                try { next = routine.MoveNext(); }
                catch (Exception e) { instance.Logger.LogError("VOIDFIEND_E4_REGISTRATION_FAILED " + e); break; }
                if (!next) break;
                yield return null;
            }
            (routine as IDisposable)?.Dispose();
        }

        void CheckDeadline(string what) {
            if (Time.realtimeSinceStartup > deadline) throw new TimeoutException("Stopped loading " + what + "; startup continues without the orange skin.");
        }

        byte[] ReadAsset(AssetFile entry) {
            // Requires a bare file name, which blocks directory parts, and a 64-character hex
            // digest.
            if (entry == null || string.IsNullOrWhiteSpace(entry.file) || Path.GetFileName(entry.file) != entry.file || entry.sha256 == null || entry.sha256.Length != 64)
                throw new InvalidDataException("Invalid orange asset entry");
            var path = Path.Combine(folder, entry.file);
            // Caps each file at 64 MiB (67,108,864 bytes) before reading it into memory.
            if (new FileInfo(path).Length > 64L * 1024L * 1024L) throw new InvalidDataException("Orange asset too large");
            var data = File.ReadAllBytes(path);
            using (var hash = SHA256.Create())
                if (BitConverter.ToString(hash.ComputeHash(data)).Replace("-", "").ToLowerInvariant() != entry.sha256)
                    throw new InvalidDataException("Orange asset hash mismatch: " + entry.file);
            return data;
        }

        IEnumerator Register() {
            manifest = JsonUtility.FromJson<AssetManifest>(File.ReadAllText(Path.Combine(folder, "orange-assets.json")));
            if (manifest == null || manifest.schema != 1 || manifest.skinId != SkinId || string.IsNullOrWhiteSpace(manifest.revision))
                throw new InvalidDataException("Invalid orange asset identity");
            Logger.LogInfo("VOIDFIEND_E4_REGISTRATION_BEGIN version=" + Version + " revision=" + manifest.revision);
            var prefab = BodyCatalog.FindBodyPrefab(BodyName);
            // Both checks come before GetComponent<ModelLocator>() is used on the next line.
            if (!prefab || !prefab.GetComponent<ModelLocator>()) throw new InvalidOperationException("VoidSurvivorBody missing");
            modelPrefab = prefab.GetComponent<ModelLocator>().modelTransform.gameObject;
            var controller = modelPrefab.GetComponent<ModelSkinController>();
            if (!controller || controller.skins == null || controller.skins.Length == 0) throw new InvalidOperationException("Void Fiend base skin missing");
            // Stops if a skin with this name is already present, so the list never gets a second
            // copy.
            if (controller.skins.Any(s => s && s.name == SkinId)) yield break;
            var source = controller.skins[0];
            var parameters = source.skinDefParams;
            // The parameters may exist only as an Addressables reference; the load is awaited one
            // frame at a time, subject to the deadline.
            if (!parameters && source.skinDefParamsAddress != null && source.skinDefParamsAddress.RuntimeKeyIsValid()) {
                var handle = Addressables.LoadAssetAsync<SkinDefParams>(source.skinDefParamsAddress.RuntimeKey);
                retainedAssets.Add(handle);
                while (!handle.IsDone) { CheckDeadline("base parameters"); yield return null; }
                parameters = handle.Result;
            }
            if (!parameters) throw new InvalidOperationException("Void Fiend base parameters unavailable");
            var renderers = RexSkinPack.RendererLookup.NativeRenderers.GetSkinRenderers<Renderer>(modelPrefab, true, parameters);
            // Single throws if no renderer, or more than one, has the target name; InitializeSkin
            // then logs the error.
            var target = renderers.OfType<SkinnedMeshRenderer>().Single(r => r.name == Target);
            // ReadMesh maps payload bones by name, so the renderer must have exactly 71 non-null
            // bones with 71 distinct names for each lookup to be unambiguous.
            if (target.bones.Length != 71 || target.bones.Any(b => !b) || target.bones.Select(b => b.name).Distinct().Count() != 71)
                throw new InvalidOperationException("Unexpected Void Fiend skeleton: " + target.bones.Length);
            var nativeMesh = target.sharedMesh;
            // If the renderer has no shared mesh, the bind mesh comes from the base parameters'
            // mesh replacement, loading it through Addressables when only an address is set.
            if (!nativeMesh) {
                var replacement = parameters.meshReplacements.FirstOrDefault(r => r.renderer == target);
                nativeMesh = replacement.mesh;
                if (!nativeMesh && replacement.meshAddress != null && replacement.meshAddress.RuntimeKeyIsValid()) {
                    var handle = Addressables.LoadAssetAsync<Mesh>(replacement.meshAddress.RuntimeKey);
                    retainedAssets.Add(handle);
                    while (!handle.IsDone) { CheckDeadline("native bind mesh"); yield return null; }
                    nativeMesh = handle.Result;
                }
            }
            // The new meshes borrow these bindposes, so their count must match the 71 bones.
            if (!nativeMesh || nativeMesh.bindposes.Length != 71) throw new InvalidOperationException("Native bindposes unavailable or mismatched");
            // First throws if the base parameters hold no info for the target renderer.
            var sourceInfo = parameters.rendererInfos.First(r => r.renderer == target);
            var material = sourceInfo.defaultMaterial;
            if (!material && sourceInfo.defaultMaterialAddress != null && sourceInfo.defaultMaterialAddress.RuntimeKeyIsValid()) {
                var handle = Addressables.LoadAssetAsync<Material>(sourceInfo.defaultMaterialAddress.RuntimeKey);
                retainedAssets.Add(handle);
                while (!handle.IsDone) { CheckDeadline("native material"); yield return null; }
                material = handle.Result;
            }
            // Falls back to the renderer's own material when neither a direct nor an addressed
            // default exists.
            if (!material) material = target.sharedMaterial;
            if (!material || !material.shader) throw new InvalidOperationException("Native Void Fiend shader unavailable");
            // Both forms are parsed against the same renderer and bind mesh, so their bone indices
            // and bindposes agree.
            calmMesh = ReadMesh(ReadAsset(manifest.calm), target, nativeMesh, "Calm");
            corruptedMesh = ReadMesh(ReadAsset(manifest.corrupted), target, nativeMesh, "Corrupted");
            // Works on a copy, so the native material used by other skins keeps its settings.
            var clone = new Material(material) { name = "matRalvaLioVoidFiendE4" };
            // Replaces the albedo and sets white tint, then switches off fresnel emission, limb
            // removal and the normal map, fixes the specular values and loads the emission texture
            // with power 1.5.
            clone.SetTexture("_MainTex", ReadTexture(manifest.albedo, false)); clone.SetColor("_Color", Color.white);
            clone.DisableKeyword("FRESNEL_EMISSION"); clone.SetFloat("_FEON", 0f);
            clone.SetTexture("_FresnelMask", null); clone.SetTexture("_FresnelRamp", null);
            clone.DisableKeyword("LIMBREMOVAL"); clone.SetFloat("_LimbRemovalOn", 0f);
            clone.SetTexture("_NormalTex", null); clone.SetFloat("_NormalStrength", 0f);
            clone.SetFloat("_Smoothness", .35f); clone.SetFloat("_SpecularStrength", .35f); clone.SetFloat("_SpecularExponent", 10f);
            clone.SetTexture("_EmTex", ReadTexture(manifest.emission, false)); clone.SetColor("_EmColor", Color.white); clone.SetFloat("_EmPower", 1.5f);
            var info = sourceInfo;
            info.renderer = target;
            info.defaultMaterial = clone;
            info.defaultMaterialAddress = new AssetReferenceT<Material>("");
            var overlay = ScriptableObject.CreateInstance<SkinDefParams>();
            overlay.name = "paramsRalvaLioVoidFiendE4";
            overlay.rendererInfos = [info];
            // The calm mesh is the one this skin applies by default; the corrupted mesh is only
            // kept in the static field.
            overlay.meshReplacements = [new SkinDefParams.MeshReplacement { renderer = target, mesh = calmMesh, meshAddress = new AssetReferenceT<Mesh>("") }];
            overlay.gameObjectActivations = Hidden.Select(n => new SkinDefParams.GameObjectActivation {
                gameObject = renderers.Single(r => r.name == n).gameObject,
                shouldActivate = false
            }).ToArray();
            // Empty arrays rather than nulls leave nothing else replaced.
            overlay.projectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>();
            overlay.minionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>();
            overlay.lightReplacements = Array.Empty<CharacterModel.LightInfo>();
            skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = SkinId; skin.nameToken = "RALVALIO_VOIDFIEND_E4_NAME";
            // Uses the manifest icon when it names a file, otherwise the generated quadrant icon.
            skin.icon = manifest.icon != null && !string.IsNullOrEmpty(manifest.icon.file) ? ReadIcon(manifest.icon) : CreateIcon();
            // Naming the first native skin as base lets the overlay change only the target
            // renderer and the hidden objects.
            skin.unlockableDef = null; skin.rootObject = modelPrefab; skin.baseSkins = [source]; skin.skinDefParams = overlay;
            // Appends rather than replacing, so existing skins keep their indices and the new one
            // takes index equal to the old length.
            controller.skins = controller.skins.Concat(new[] { skin }).ToArray();
            // Set only after the skin is in the list, because SyncDisplaySkins and
            // AttachFormSwitch check it first.
            registered = true;
            if (!modelPrefab.GetComponent<OrangeFormSwitch>()) modelPrefab.AddComponent<OrangeFormSwitch>();
            // Each triangle uses three indices, so a 3,000-entry index array logs 1000 triangles.
            Logger.LogInfo("VOIDFIEND_E4_REGISTERED revision=" + manifest.revision + " calmTris=" + (calmMesh.triangles.Length / 3) + " corruptedTris=" + (corruptedMesh.triangles.Length / 3));
        }
        static void AttachFormSwitch(CharacterBody body) {
            // IndexOf equal to 0 means the name starts with the body name, so a spawned copy such
            // as VoidSurvivorBody(Clone) also matches.
            if (registered_ && body && body.name.IndexOf(BodyName, StringComparison.Ordinal) == 0) {
                var model = body.modelLocator ? body.modelLocator.modelTransform : null;
                if (model && !model.GetComponent<OrangeFormSwitch>()) model.gameObject.AddComponent<OrangeFormSwitch>();
            }
        }
        static bool registered_ => instance && instance.registered;
        /// <summary>
        /// Runs both at load and at main menu start; it returns at once until Register has
        /// finished.
        /// </summary>
        void SyncDisplaySkins() {
            if (!registered) return;
            var survivor = SurvivorCatalog.allSurvivorDefs.FirstOrDefault(s => s && s.bodyPrefab && s.bodyPrefab.name == BodyName);
            if (!survivor || !survivor.displayPrefab) return;
            var model = survivor.displayPrefab.GetComponentInChildren<CharacterModel>(true);
            if (!model) return;
            // Adds a skin controller to the display model when it has none.
            var controller = model.GetComponent<ModelSkinController>() ?? model.gameObject.AddComponent<ModelSkinController>();
            // Clone gives the display model its own array with the same SkinDefs, so replacing one
            // array later does not change the other.
            controller.skins = (SkinDef[])modelPrefab.GetComponent<ModelSkinController>().skins.Clone();
            if (!model.GetComponent<OrangeFormSwitch>()) model.gameObject.AddComponent<OrangeFormSwitch>();
            Logger.LogInfo("VOIDFIEND_E4_DISPLAY_READY skins=" + controller.skins.Length);
        }

        Texture2D ReadTexture(AssetFile entry, bool linear) {
            // The 2×2 size is only a placeholder; LoadImage resizes the texture to the decoded
            // image. Point filtering and clamping are set before loading.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, linear) { name = entry.file, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            if (!texture.LoadImage(ReadAsset(entry), false)) throw new InvalidDataException("Cannot decode " + entry.file);
            return texture;
        }
        Sprite ReadIcon(AssetFile entry) {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, false) { name = entry.file };
            if (!texture.LoadImage(ReadAsset(entry), false)) throw new InvalidDataException("Cannot decode " + entry.file);
            // The sprite covers the whole decoded image with its pivot in the centre.
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f));
        }
        static Sprite CreateIcon() {
            var colors = new[] { new Color32(242, 112, 18, 255), new Color32(236, 214, 160, 255), new Color32(140, 196, 40, 255), new Color32(92, 24, 140, 255) };
            var icon = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            var pixels = new Color32[64 * 64];
            for (var y = 0; y < 64; y++) for (var x = 0; x < 64; x++) {
                // The two diagonals split the square into four triangles; for x=10, y=30, y>x and
                // 30≤53 give quadrant 1, the second colour.
                var quadrant = y > x ? (y <= 63 - x ? 1 : 0) : (y > 63 - x ? 2 : 3);
                // A two-pixel outer border and the two diagonals, each band within 2 pixels, are
                // painted dark grey over the quadrant colour.
                pixels[y * 64 + x] = x < 2 || x > 61 || y < 2 || y > 61 || Math.Abs(y - x) < 2 || Math.Abs(y - (63 - x)) < 2 ? new Color32(48, 48, 48, 255) : colors[quadrant];
            }
            // Apply with makeNoLongerReadable true uploads the pixels and frees the CPU-side copy.
            icon.SetPixels32(pixels); icon.Apply(false, true); return Sprite.Create(icon, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f));
        }
        /// <summary>
        /// Used by ReadMesh to reject NaN and infinite vertex data.
        /// </summary>
        static bool Finite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }
        void OnDestroy() {
            RoR2Application.onLoad -= SyncDisplaySkins;
            MainMenuController.OnMainMenuInitialised -= SyncDisplaySkins;
            CharacterBody.onBodyStartGlobal -= AttachFormSwitch;
            // Clears the static only when it still refers to this object.
            if (instance == this) instance = null;
        }
        /// <summary>
        /// Parses the payload: 4-character signature, vertex, index and bone counts,
        /// length-prefixed UTF-8 bone names, then per vertex 3 position, 3 normal and 2 UV floats,
        /// 4 bone indices and 4 weights, then the triangle indices. The stream must end exactly
        /// there.
        /// </summary>
        static Mesh ReadMesh(byte[] data, SkinnedMeshRenderer renderer, Mesh reference, string form) {
            using (var r = new BinaryReader(new MemoryStream(data, false))) {
                // ReadChars uses the reader's default UTF-8 encoding, so the first four bytes must
                // spell PWE1.
                if (new string(r.ReadChars(4)) != "PWE1") throw new InvalidDataException("Invalid mesh signature.");
                int vertexCount = r.ReadInt32(), indexCount = r.ReadInt32(), boneCount = r.ReadInt32();
                // Caps bound the allocations below; the index count must be a multiple of 3 so
                // every triangle is complete.
                if (vertexCount < 3 || vertexCount > 300000 || indexCount < 3 || indexCount > 1500000 || indexCount % 3 != 0 || boneCount != 71) throw new InvalidDataException("Invalid mesh dimensions.");
                var mapping = new int[boneCount];
                var names = new HashSet<string>(StringComparer.Ordinal);
                for (var i = 0; i < boneCount; i++) {
                    int length = r.ReadInt32();
                    if (length < 1 || length > 128) throw new InvalidDataException("Invalid bone name.");
                    var name = Encoding.UTF8.GetString(r.ReadBytes(length));
                    if (!names.Add(name)) throw new InvalidDataException("Duplicate payload bone: " + name);
                    // Translates payload bone order to renderer bone order; if payload bone 0 is
                    // the renderer's bone 5, mapping[0] is 5 and every vertex index 0 is stored as
                    // 5.
                    mapping[i] = Array.FindIndex(renderer.bones, t => t && t.name == name);
                    if (mapping[i] < 0) throw new InvalidDataException("Missing reference bone: " + name);
                }
                var vertices = new Vector3[vertexCount]; var normals = new Vector3[vertexCount]; var uvs = new Vector2[vertexCount]; var weights = new BoneWeight[vertexCount];
                for (var i = 0; i < vertexCount; i++) {
                    vertices[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    if (!Finite(vertices[i].x) || !Finite(vertices[i].y) || !Finite(vertices[i].z) || !Finite(normals[i].x) || !Finite(normals[i].y) || !Finite(normals[i].z) || !Finite(uvs[i].x) || !Finite(uvs[i].y)) throw new InvalidDataException("Nonfinite vertex");
                    var indexes = new int[4]; for (var j = 0; j < 4; j++) { int b = r.ReadInt32(); if (b < 0 || b >= boneCount) throw new InvalidDataException("Bone out of range."); indexes[j] = mapping[b]; }
                    var values = new[] { r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle() };
                    // Weights must be non-negative and sum to 1 within 0.002; 0.5, 0.3, 0.2, 0
                    // passes, 0.5, 0.5, 0.01, 0 (sum 1.01) is rejected.
                    if (values.Any(v => float.IsNaN(v) || float.IsInfinity(v) || v < 0) || Math.Abs(values.Sum() - 1f) > .002f) throw new InvalidDataException("Invalid skin weight.");
                    weights[i] = new BoneWeight { boneIndex0 = indexes[0], boneIndex1 = indexes[1], boneIndex2 = indexes[2], boneIndex3 = indexes[3], weight0 = values[0], weight1 = values[1], weight2 = values[2], weight3 = values[3] };
                }
                var triangles = new int[indexCount];
                for (var i = 0; i < indexCount; i++) { triangles[i] = r.ReadInt32(); if (triangles[i] < 0 || triangles[i] >= vertexCount) throw new InvalidDataException("Triangle out of range."); }
                // Rejects leftover bytes, which would mean the counts do not match the data.
                if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Unexpected trailing mesh data.");
                // More than 65,535 vertices need 32-bit indices; 70,000 vertices selects UInt32.
                // indexFormat is set before triangles so large indices fit.
                var mesh = new Mesh { name = "meshRalvaLioVoidFiendE4" + form, indexFormat = vertexCount > ushort.MaxValue ? IndexFormat.UInt32 : IndexFormat.UInt16, vertices = vertices, normals = normals, uv = uvs, boneWeights = weights, bindposes = reference.bindposes, triangles = triangles };
                // Bounds and tangents are recalculated from the new vertices, normals and UVs set
                // above.
                mesh.RecalculateBounds(); mesh.RecalculateTangents();
                return mesh;
            }
        }
    }
}
