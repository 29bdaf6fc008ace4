/*
 * Adds an extra skin for the game's Drifter survivor. It reads a JSON manifest and hash-checked
 * asset files from the plugin folder, builds meshes and materials on top of the native Drifter
 * renderers, and appends a SkinDef to the body model's ModelSkinController. Awake stores the
 * singleton and hooks events. The game's system initializer later runs Init, which drives the
 * Register coroutine and logs any exception instead of passing it on. Register fills the shared
 * state (Data, Meshes, Fur, Gear and the bind poses) and then sets Ready; only after that does
 * SyncDisplay copy the skin list to the menu display model. A DeathState hook wraps the original
 * OnEnter in BeginDeath and EndDeath calls on the model's CamperPresentation.
 */
using BepInEx;
using EntityStates;
using RoR2;
using R2API;
using R2API.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using static RoR2.CharacterModel;

namespace RalvaLioDrifterE1 {
    /// <summary>
    /// BepInEx loads this plugin only after R2API and its language module, which Register needs for
    /// LanguageAPI.Add.
    /// </summary>
    [BepInPlugin(Guid, "Drifter - Happy Camper (Playtest)", Version)]
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class HappyCamper : BaseUnityPlugin {
        public const string Guid = "ralvalio.drifter.e1", Version = "0.1.0";
        /// <summary>
        /// This is both the SkinDef name and the value the manifest's skinId must equal. Register
        /// also uses it to spot a skin that is already registered.
        /// </summary>
        public const string SkinId = "RalvaLioDrifterE1HappyCamper";
        /// <summary>
        /// Set in Awake and cleared in OnDestroy. The static Init reaches the plugin only through
        /// this field.
        /// </summary>
        public static HappyCamper Instance;
        internal Manifest Data;
        /// <summary>
        /// Keyed by part id. Dictionary.Add throws on a repeated key, so Register checks that part
        /// ids are distinct before adding any.
        /// </summary>
        internal readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();
        internal SkinDef Skin;
        internal Material Fur, Gear;
        /// <summary>
        /// Bind poses of the native body and bag meshes, 120 entries each. Every non-body part is
        /// built against one of the two arrays, chosen by its isBag flag.
        /// </summary>
        internal Matrix4x4[] BodyBinds, BagBinds;
        /// <summary>
        /// Becomes true only at the end of a complete Register run. Until then SyncDisplay does
        /// nothing.
        /// </summary>
        internal bool Ready;
        /// <summary>
        /// Collects every Addressables load handle that Register starts.
        /// </summary>
        readonly List<UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle> assets =
            new List<UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle>();
        string folder;
        /// <summary>
        /// Real-time limit that Init sets and Check compares against.
        /// </summary>
        float deadline;
        GameObject model, display;

        void Awake() {
            Instance = this;
            folder = Path.GetDirectoryName(Info.Location);
            // Makes SkinCatalog's initializer depend on this type, so Init can append the skin
            // before the skin catalog is built.
            SystemInitializerInjector.InjectDependency(typeof(SkinCatalog), typeof(HappyCamper));
            // SyncDisplay runs at application load and on each main menu initialisation. It
            // returns early until Ready is set.
            RoR2Application.onLoad += SyncDisplay;
            RoR2.UI.MainMenu.MainMenuController.OnMainMenuInitialised += SyncDisplay;
            On.EntityStates.Drifter.DeathState.OnEnter += Death;
        }

        /// <summary>
        /// Runs after BodyCatalog and SurvivorCatalog, because Register looks up the DrifterBody
        /// prefab and the survivor defs.
        /// </summary>
        [RoR2.SystemInitializer(new Type[] { typeof(BodyCatalog), typeof(SurvivorCatalog) })]
        static IEnumerator Init() {
            if (!Instance) yield break;
            // Sixty seconds of realtimeSinceStartup, so time scale does not stretch the limit.
            Instance.deadline = Time.realtimeSinceStartup + 60f;
            var registration = Instance.Register();
            // C# forbids yield return inside a try that has a catch. Only MoveNext is wrapped, so
            // Register's exceptions are caught while its yielded values still pass through.
            try {
                while (true) {
                    bool next;
                    try { next = registration.MoveNext(); }
                    catch (Exception e) {
                        // Init then ends normally, so catalog setup continues without the skin,
                        // and Ready stays false.
                        Instance.Logger.LogError("DRIFTER_E1_REGISTRATION_FAILED " + e); yield break;
                    }
                    if (!next) break;
                    yield return registration.Current;
                }
            } finally { (registration as IDisposable)?.Dispose(); }
        }

        /// <summary>
        /// Called on each frame of Addressables polling. Going past the deadline throws a
        /// TimeoutException, which Init logs.
        /// </summary>
        void Check() {
            if (Time.realtimeSinceStartup > deadline)
                throw new TimeoutException("Happy Camper asset loading timed out");
        }

        /// <summary>
        /// The path is relative to the model root, for example "meshDrifter". A missing object or
        /// renderer throws instead of returning null.
        /// </summary>
        internal static SkinnedMeshRenderer Exact(GameObject m, string path) {
            var t = m.transform.Find(path);
            if (!t || !t.GetComponent<SkinnedMeshRenderer>())
                throw new InvalidOperationException("Missing native Drifter renderer " + path);
            return t.GetComponent<SkinnedMeshRenderer>();
        }

        /// <summary>
        /// Builds a slash-separated path from below root down to child. A chain root→A→B gives
        /// "A/B", and root itself gives an empty path. A null child, or one outside root, throws.
        /// </summary>
        internal static string Relative(Transform root, Transform child) {
            if (!child || !child.IsChildOf(root)) throw new InvalidDataException("Bone outside actor");
            var p = new List<string>();
            while (child != root) { p.Insert(0, child.name); child = child.parent; }
            return string.Join("/", p);
        }

        /// <summary>
        /// The renderer needs exactly 120 bones, each non-null and matching the manifest's name and
        /// path at the same index. The error reports the first index that does not match.
        /// </summary>
        internal void Validate(GameObject m, SkinnedMeshRenderer r) {
            if (r.bones.Length != 120) throw new InvalidDataException("Drifter needs 120 native bones");
            for (int i = 0; i < 120; i++)
                if (!r.bones[i] || r.bones[i].name != Data.boneNames[i] ||
                    Relative(m.transform, r.bones[i]) != Data.bonePaths[i])
                    throw new InvalidDataException("Native Drifter bone contract changed at " + i);
        }

        byte[] Read(FileEntry e) {
            // Accepts only a bare file name with no "..", a 64-character hash, and a declared size
            // from 1 byte to 64 MiB.
            if (e == null || string.IsNullOrEmpty(e.file) || Path.GetFileName(e.file) != e.file ||
                e.file.Contains("..") || e.sha256 == null || e.sha256.Length != 64 ||
                e.fileBytes < 1 || e.fileBytes > 64 * 1024 * 1024)
                throw new InvalidDataException("Invalid camper asset entry");
            string path = Path.Combine(folder, e.file);
            // The length is compared before anything is read, so an oversized or wrong file is
            // rejected without loading it.
            if (new FileInfo(path).Length != e.fileBytes)
                throw new InvalidDataException("Asset length mismatch " + e.file);
            byte[] bytes = File.ReadAllBytes(path);
            using (var h = SHA256.Create())
                if (BitConverter.ToString(h.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() != e.sha256)
                    throw new InvalidDataException("Asset hash mismatch " + e.file);
            return bytes;
        }

        Texture2D Texture(string file) {
            // Single throws unless exactly one texture entry has this file name.
            var e = Data.textures.Single(t => t.file == file);
            // LoadImage replaces the 2x2 placeholder with the decoded image. No mip chain is made,
            // and the texture is not marked linear.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, false) {
                name = file, filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp, anisoLevel = 4
            };
            if (!texture.LoadImage(Read(e), false)) throw new InvalidDataException("Texture decode failed");
            return texture;
        }

        /// <summary>
        /// Copies the native material, keeping its shader and other properties. It then sets the
        /// texture and tint, and turns off normal, emission, flowmap, forced-specular and
        /// limb-removal settings. Fur is tinted (.66, .87, 1); gear stays white.
        /// </summary>
        Material Material(Material source, Texture2D texture, bool fur) {
            var m = new Material(source) { name = fur ? "HappyCamperFur" : "HappyCamperEquipment" };
            m.SetTexture("_MainTex", texture);
            m.SetColor("_Color", fur ? new Color(.66f, .87f, 1f, 1f) : Color.white);
            m.SetFloat("_NormalStrength", 0f); m.SetFloat("_Smoothness", fur ? .06f : .18f);
            m.SetFloat("_SpecularStrength", fur ? .06f : .2f); m.SetFloat("_SpecularExponent", 8f);
            m.SetFloat("_EmPower", 0f); m.SetTexture("_EmTex", Texture2D.blackTexture);
            foreach (string k in new[] { "FLOWMAP", "FORCE_SPEC", "LIMBREMOVAL" }) m.DisableKeyword(k);
            m.SetFloat("_FlowmapOn", 0f); m.SetFloat("_ForceSpecOn", 0f); m.SetFloat("_LimbRemovalOn", 0f);
            return m;
        }

        IEnumerator Register() {
            string manifest = Path.Combine(folder, "camper-assets.json");
            // A manifest over 1 MiB is rejected before its text is read.
            if (new FileInfo(manifest).Length > 1048576) throw new InvalidDataException("Manifest too large");
            Data = JsonUtility.FromJson<Manifest>(File.ReadAllText(manifest));
            // The layout is fixed: schema 1, 120 bone names and paths, 23 parts and 19 motion
            // entries.
            if (Data == null || Data.schema != 1 || Data.skinId != SkinId ||
                Data.boneNames == null || Data.boneNames.Length != 120 ||
                Data.bonePaths == null || Data.bonePaths.Length != 120 ||
                Data.parts == null || Data.parts.Length != 23 ||
                Data.motion == null || Data.motion.Length != 19)
                throw new InvalidDataException("Invalid camper manifest");
            if (Data.parts.Select(p => p.id).Distinct().Count() != Data.parts.Length)
                throw new InvalidDataException("Duplicate part ID");
            var body = BodyCatalog.FindBodyPrefab("DrifterBody");
            if (!body) throw new InvalidOperationException("DrifterBody missing");
            model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
            var skins = model.GetComponent<ModelSkinController>();
            if (!skins || skins.skins.Length == 0) throw new InvalidOperationException("Drifter skins missing");
            // If a skin named SkinId already exists, Register stops here and changes nothing.
            if (skins.skins.Any(s => s && s.name == SkinId)) yield break;
            // Single throws unless exactly one survivor def uses this body prefab.
            var survivor = RoR2.SurvivorCatalog.allSurvivorDefs.Single(s => s && s.bodyPrefab == body);
            if (!survivor.displayPrefab) throw new InvalidOperationException("Drifter display missing");
            // The menu display's CharacterModel object, searched among inactive children as well.
            display = survivor.displayPrefab.GetComponentInChildren<CharacterModel>(true).gameObject;
            // The first skin is the default. Its params supply the renderer infos and mesh
            // replacements, and it becomes the new skin's base skin.
            var baseSkin = skins.skins[0];
            var baseParams = baseSkin.skinDefParams;
            // The parameters may exist only as an Addressables key. They are then loaded while
            // yielding once per frame under the deadline.
            if (!baseParams && baseSkin.skinDefParamsAddress != null && baseSkin.skinDefParamsAddress.RuntimeKeyIsValid()) {
                var load = Addressables.LoadAssetAsync<SkinDefParams>(baseSkin.skinDefParamsAddress.RuntimeKey);
                assets.Add(load);
                while (!load.IsDone) { Check(); yield return null; }
                baseParams = load.Result;
            }
            if (!baseParams) throw new InvalidOperationException("Default Drifter skin parameters unavailable");
            var replacements = new List<RendererInfo>();
            var meshReplacements = new List<SkinDefParams.MeshReplacement>();
            // Runs twice: "body" uses renderer meshDrifter and "bag" uses meshBag. The game model
            // and the menu display must both pass the same bone check.
            foreach (string id in new[] { "body", "bag" }) {
                string meshPath = id == "body" ? "meshDrifter" : "meshBag";
                var renderer = Exact(model, meshPath);
                Validate(model, renderer);
                Validate(display, Exact(display, meshPath));
                var native = renderer.sharedMesh;
                // With no shared mesh on the renderer, the native mesh comes from the default
                // skin's replacement for it, loaded by address if needed. Single throws if there
                // is no such replacement.
                if (!native) {
                    var rep = baseParams.meshReplacements.Single(p => p.renderer == renderer);
                    native = rep.mesh;
                    if (!native && rep.meshAddress != null && rep.meshAddress.RuntimeKeyIsValid()) {
                        var load = Addressables.LoadAssetAsync<Mesh>(rep.meshAddress.RuntimeKey);
                        assets.Add(load);
                        while (!load.IsDone) { Check(); yield return null; }
                        native = load.Result;
                    }
                }
                // The bind poses are kept so the other parts can be built on the same skeleton.
                if (!native || native.bindposes.Length != 120) throw new InvalidDataException("Missing native binds " + id);
                if (id == "body") BodyBinds = native.bindposes; else BagBinds = native.bindposes;
                var info = baseParams.rendererInfos.Single(i => i.renderer == renderer);
                var native_material = info.defaultMaterial;
                // The material is taken from the renderer info or its address. If both give
                // nothing, the renderer's own shared material is used.
                if (!native_material && info.defaultMaterialAddress != null && info.defaultMaterialAddress.RuntimeKeyIsValid()) {
                    var load = Addressables.LoadAssetAsync<Material>(info.defaultMaterialAddress.RuntimeKey);
                    assets.Add(load);
                    while (!load.IsDone) { Check(); yield return null; }
                    native_material = load.Result;
                }
                if (!native_material) native_material = renderer.sharedMaterial;
                if (!native_material || !native_material.shader) throw new InvalidDataException("Native material unavailable");
                var material = Material(native_material, Texture(id == "body" ? "camper-fur.png" : "camper-gear.png"), id == "body");
                if (id == "body") Fur = material; else Gear = material;
                var part = Data.parts.Single(p => p.id == id);
                // The part's bytes, after Read's checks, are turned into a mesh using the manifest
                // bone names and this renderer's native bind poses.
                var mesh = CamperPayload.Read(Read(part), Data.boneNames, native.bindposes, part.isBag);
                mesh.name = "HappyCamper_" + id;
                Meshes.Add(id, mesh);
                // RendererInfo is a struct, so only the local copy put into replacements changes,
                // and the default skin's params stay as they were.
                info.defaultMaterial = material; info.defaultMaterialAddress = new AssetReferenceT<Material>("");
                replacements.Add(info);
                meshReplacements.Add(new SkinDefParams.MeshReplacement {
                    renderer = renderer, mesh = mesh, meshAddress = new AssetReferenceT<Mesh>("")
                });
            }
            // The remaining 21 parts get meshes but no renderer entries in the skin.
            foreach (var p in Data.parts.Where(p => p.id != "body" && p.id != "bag")) {
                var mesh = CamperPayload.Read(Read(p), Data.boneNames, p.isBag ? BagBinds : BodyBinds, p.isBag);
                mesh.name = "HappyCamper_" + p.id;
                Meshes.Add(p.id, mesh);
            }
            // All 19 motion ids must be distinct. Each must name an existing part other than the
            // four fixed ones.
            if (Data.motion.Select(s => s.id).Distinct().Count() != 19) throw new InvalidDataException("Duplicate motion ID");
            foreach (var s in Data.motion) {
                if (!Data.parts.Any(p => p.id == s.id) ||
                    new[] { "body", "bag", "body-gear", "death-bag" }.Contains(s.id))
                    throw new InvalidDataException("Unknown dynamic part");
                CamperPresentation.ValidateMotion(s);
            }
            // The new params hold only the two renderer infos and two mesh replacements built
            // above.
            var skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skinParams.rendererInfos = replacements.ToArray();
            skinParams.meshReplacements = meshReplacements.ToArray();
            Skin = ScriptableObject.CreateInstance<SkinDef>();
            Skin.name = SkinId; Skin.nameToken = "RALVALIO_DRIFTER_E1_HAPPY_CAMPER";
            R2API.LanguageAPI.Add(Skin.nameToken, "Happy Camper (Playtest)");
            Skin.rootObject = model; Skin.baseSkins = new[] { baseSkin };
            Skin.skinDefParams = skinParams; Skin.unlockableDef = null; Skin.icon = baseSkin.icon;
            // A CamperPresentation is attached to both the game model and the display before the
            // skin becomes visible in the list.
            Prepare(model); Prepare(display);
            // Appending keeps the indices of existing skins unchanged.
            skins.skins = skins.skins.Concat(new[] { Skin }).ToArray();
            Ready = true; SyncDisplay();
            Logger.LogInfo("DRIFTER_E1_REGISTERED " + Data.revision +
                "; native animator/120 bones/Cleanup unchanged; gameplay untested");
        }

        /// <summary>
        /// An existing component is reused, so calling this again only reconfigures it with both
        /// native renderers.
        /// </summary>
        void Prepare(GameObject root) {
            var presentation = root.GetComponent<CamperPresentation>() ?? root.AddComponent<CamperPresentation>();
            presentation.Configure(Exact(root, "meshDrifter"), Exact(root, "meshBag"));
        }

        void SyncDisplay() {
            if (!Ready || !model || !display) return;
            var game = model.GetComponent<ModelSkinController>();
            var menu = display.GetComponent<ModelSkinController>() ?? display.AddComponent<ModelSkinController>();
            // The display gets its own array holding the same SkinDef references. It receives a
            // ModelSkinController first if it has none.
            menu.skins = (SkinDef[])game.skins.Clone();
        }

        /// <summary>
        /// If the dying body has no model or no CamperPresentation, the original OnEnter runs
        /// alone. Otherwise the mesh returned by BeginDeath is handed to EndDeath, even when the
        /// original throws.
        /// </summary>
        void Death(On.EntityStates.Drifter.DeathState.orig_OnEnter orig, EntityStates.Drifter.DeathState self) {
            var locator = self.outer ? self.outer.GetComponent<ModelLocator>() : null;
            var root = locator ? locator.modelTransform : null;
            var p = root ? root.GetComponent<CamperPresentation>() : null;
            Mesh bag = null;
            if (p) bag = p.BeginDeath();
            try { orig(self); } finally { if (p) p.EndDeath(bag); }
        }

        /// <summary>
        /// Removes the same three handlers Awake added. It clears Instance only if it still points
        /// here.
        /// </summary>
        void OnDestroy() {
            RoR2Application.onLoad -= SyncDisplay;
            RoR2.UI.MainMenu.MainMenuController.OnMainMenuInitialised -= SyncDisplay;
            On.EntityStates.Drifter.DeathState.OnEnter -= Death;
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// A bare file name in the plugin folder, its lowercase hex SHA-256, and its exact size in
        /// bytes.
        /// </summary>
        [Serializable] public class FileEntry { public string file, sha256; public int fileBytes; }
        /// <summary>
        /// id keys Meshes and motion entries, and isBag picks which bind poses to use. texture,
        /// vertices and triangles are not read here.
        /// </summary>
        [Serializable] public class Part : FileEntry { public string id; public string texture; public bool isBag;
                                                       public int vertices, triangles; }
        /// <summary>
        /// Only id is read here. The rest is checked by CamperPresentation.ValidateMotion.
        /// </summary>
        [Serializable] public class Motion { public string id; public float[] anchor, center, normal, weights;
                                             public int[] slots; public float damping, stiffness, maxAngleDegrees; }
        /// <summary>
        /// JsonUtility fills these public fields by name. boneNames and bonePaths are indexed the
        /// same way as the native renderer's bones.
        /// </summary>
        [Serializable] public class Manifest { public int schema; public string skinId, revision, sourceGLBSha256;
                                                public string[] boneNames, bonePaths;
                                                public Part[] parts; public FileEntry[] textures; public Motion[] motion; }
    }
}
