/*
 * Adds a custom skin to the ToolbotBody survivor during catalog start-up and matches its Power
 * Mode covers to that skin. Awake sets up the Harmony patch and event hooks, and ties this type
 * into SkinCatalog's initialiser order. InitializeSkin then runs RegisterAsync one step per frame.
 * RegisterAsync finds the body renderer, resolves the base skin parameters, mesh and material
 * (waiting on Addressables loads under a deadline), builds meshes and materials from files in the
 * plugin folder, and appends the new SkinDefs to the model's ModelSkinController. Once
 * `registered` is set, SyncDisplaySkins copies the skin list to the character-select display
 * model, and the OnEnter postfix gives each Power Mode cover a PowerCoverAppearance.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using RoR2;
using RoR2.ContentManagement;
using RoR2.UI.MainMenu;
using R2API.Utils;
using R2API;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Rendering;
using IndexFormat = UnityEngine.Rendering.IndexFormat;

namespace LannoLin
{
    [BepInPlugin(Guid, "MUL-T - Timber Hauler (Playtest)", Version)]
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class MULTTimberHauler : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the BepInEx plugin id and the Harmony id, so UnpatchSelf in OnDestroy
        /// removes only patches made under this id.
        /// </summary>
        public const string Guid = "ralvalio.mul-t.e2";
        public const string Version = "0.1.0";
        /// <summary>
        /// Set in Awake. The static initializer and the Harmony postfix reach plugin state through
        /// this field and return early while it is null.
        /// </summary>
        private static MULTTimberHauler instance;
        /// <summary>
        /// Realtime-seconds limit read by CheckLoadDeadline. InitializeSkin sets it to 45 seconds
        /// after the initializer starts.
        /// </summary>
        private float registrationDeadline;

        private string folder;
        private RoR2.SkinDef skin;
        /// <summary>
        /// Hold the last design prepared. PowerCoverAppearance compares the body renderer's
        /// sharedMesh against `mesh` to tell whether this skin is worn, and uses `material` for the
        /// cover.
        /// </summary>
        private Mesh mesh;
        private Material material;
        private GameObject modelPrefab;
        /// <summary>
        /// Index of the chosen renderer within the array from GetComponentsInChildren(true), which
        /// includes inactive children.
        /// </summary>
        private int rendererIndex;
        /// <summary>
        /// Read from power.meshbin on the first Power Mode entry after registration, then shared by
        /// every later cover.
        /// </summary>
        private Mesh powerMesh;
        private HarmonyLib.Harmony powerHooks;

        /// <summary>
        /// These handles are kept and not released in the shown code, so Addressables' reference
        /// counting keeps the loaded parameters, mesh and material in memory.
        /// </summary>
        private readonly List<AsyncOperationHandle> retainedAssets = new List<AsyncOperationHandle>();
        /// <summary>
        /// Becomes true only after the new skins are appended. Both SyncDisplaySkins and the Power
        /// Mode postfix do nothing until then.
        /// </summary>
        private bool registered;

        void Awake()
        {
            // Directory of the plugin assembly. The .meshbin and .png files are read from here.
            folder = Path.GetDirectoryName(Info.Location);
            instance = this;

            // Ties this type into SkinCatalog's system-initializer dependencies, so InitializeSkin
            // takes part in that start-up ordering.
            SystemInitializerInjector.InjectDependency(typeof(SkinCatalog), typeof(MULTTimberHauler));
            powerHooks = new HarmonyLib.Harmony(Guid);
            // Applies only the patch attributes declared on PowerModePatch.
            powerHooks.PatchAll(typeof(PowerModePatch));
            // Both events call SyncDisplaySkins. Any call made before registration returns at
            // once, and a later call does the copy.
            RoR2Application.onLoad += SyncDisplaySkins;
            MainMenuController.OnMainMenuInitialised += SyncDisplaySkins;
        }

        /// <summary>
        /// Ordered after BodyCatalog so FindBodyPrefab can resolve the body. Returning IEnumerator
        /// lets the initializer spread the work over frames.
        /// </summary>
        [SystemInitializer(typeof(BodyCatalog))]
        private static IEnumerator InitializeSkin()
        {
            // Nothing happens if Awake has not run or the plugin object is gone.
            if (!instance) yield break;
            instance.registrationDeadline = Time.realtimeSinceStartup + 45f;

            // The routine is stepped by hand because C# does not allow yield return inside a try
            // that has a catch. Any exception thrown by RegisterAsync, such as a timeout or bad
            // file data, is logged, and start-up goes on without the skin.
            IEnumerator routine = instance.RegisterAsync();
            while (true)
            {
                bool next;
                try { next = routine.MoveNext(); }
                catch (Exception failure)
                {
                    instance.Logger.LogError("RALVALIO_MULT_E2_REGISTRATION_FAILED: " + failure);
                    break;
                }
                if (!next) break;

                // Waits one frame per inner step. The values RegisterAsync yields are not passed
                // on.
                yield return null;
            }

            (routine as IDisposable)?.Dispose();
        }

        /// <summary>
        /// Gathers every game asset the skin depends on, then prepares one SkinDef per Design. Any
        /// failure throws, and the exception is caught by InitializeSkin.
        /// </summary>
        private IEnumerator RegisterAsync()
        {
            Logger.LogInfo("RALVALIO_MULT_E2_REGISTRATION_BEGIN async loader " + Version);

            GameObject prefab = BodyCatalog.FindBodyPrefab("ToolbotBody");
            if (!prefab) throw new InvalidOperationException("ToolbotBody is missing.");
            modelPrefab = prefab.GetComponent<ModelLocator>().modelTransform.gameObject;
            ModelSkinController controller = modelPrefab.GetComponent<ModelSkinController>();
            // Stops without changes if a skin with this name is already attached, so running twice
            // does not add duplicates.
            if (controller.skins.Any(s => s && s.name == "skinRalvaLio_MULT_E2")) yield break;

            // The first existing skin is the base. Its parameters supply the renderer info, and
            // the new skin lists it in baseSkins.
            SkinDef baseSkin = controller.skins[0];
            SkinDefParams baseParams = baseSkin.skinDefParams;
            // The parameters may exist only as an Addressables key. In that case they are loaded,
            // and each waiting frame checks the deadline.
            if (!baseParams && baseSkin.skinDefParamsAddress != null && baseSkin.skinDefParamsAddress

.RuntimeKeyIsValid())
            {
                var paramsLoad = Addressables.LoadAssetAsync<SkinDefParams>(

baseSkin.skinDefParamsAddress.RuntimeKey);
                retainedAssets.Add(paramsLoad);
                while (!paramsLoad.IsDone)
                {
                    CheckLoadDeadline("skin parameters");
                    yield return null;
                }
                baseParams = paramsLoad.Result;
            }
            if (!baseParams) throw new InvalidOperationException(
"MUL-T's base skin parameters are unavailable.");

            SkinnedMeshRenderer[] renderers = modelPrefab
.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // The body renderer is identified as the one with exactly 64 bones, one of them named
            // "head". If none matches, First throws and registration stops.
            SkinnedMeshRenderer target = renderers.First(r => r.bones.Length == 64 && r.bones.Any(b => b && b.name == "head"));
            rendererIndex = Array.IndexOf(renderers, target);
            // The prefab renderer may have no mesh assigned. The mesh is then taken from the base
            // skin's mesh replacement for that renderer, and failing that it is loaded by address.
            Mesh reference = target.sharedMesh;
            if (!reference)
            {
                var replacement = baseParams.meshReplacements.First(r => r.renderer == target);
                reference = replacement.mesh;
                if (!reference)
                {
                    var referenceLoad = Addressables.LoadAssetAsync<Mesh>(
replacement.meshAddress.RuntimeKey);
                    retainedAssets.Add(referenceLoad);
                    while (!referenceLoad.IsDone)
                    {
                        CheckLoadDeadline("reference mesh");
                        yield return null;
                    }
                    reference = referenceLoad.Result;
                }
            }
            // The custom mesh reuses these bind poses, so their count must equal the renderer's
            // bone count, or the bone indices from ReadMesh would point at the wrong matrices.
            if (!reference || reference.bindposes.Length != target.bones.Length)
                throw new InvalidOperationException(
"The installed MUL-T bind pose does not match the renderer.");

            // Material fallback order: the renderer info's default material, then its address,
            // then the renderer's own shared material.
            var rendererInfo = baseParams.rendererInfos.First(r => r.renderer == target);
            Material baseMaterial = rendererInfo.defaultMaterial;
            if (!baseMaterial && rendererInfo.defaultMaterialAddress != null)
            {
                var materialLoad = Addressables.LoadAssetAsync<Material>(
rendererInfo.defaultMaterialAddress.RuntimeKey);
                retainedAssets.Add(materialLoad);
                while (!materialLoad.IsDone)
                {
                    CheckLoadDeadline("material");
                    yield return null;
                }
                baseMaterial = materialLoad.Result;
            }
            if (!baseMaterial) baseMaterial = target.sharedMaterial;
            if (!baseMaterial || !baseMaterial.shader) throw new InvalidOperationException(
"MUL-T's game shader is unavailable.");

            var preparedSkins = new List<SkinDef>();
            foreach (var design in Designs)
            {
                // Each design reads its own copy of the mesh from the same file, so the per-design
                // name and SkinDef do not share a Mesh object.
                mesh = ReadMesh(Path.Combine(folder, "model.meshbin"), target, reference);
                mesh.name = "MULTTimberHauler_" + design.Slug;
                // Copying the base material keeps the game shader and every property not
                // overridden below.
                material = new Material(baseMaterial) { name = "matMULTTimberHauler_" + design.Slug };
                material.SetTexture("_MainTex", ReadTexture("albedo-spec.png", false));
                // A flat normal map combined with _NormalStrength 0 leaves the surface normals
                // from the mesh unchanged.
                material.SetTexture("_NormalTex", Texture2D.normalTexture);
                material.SetColor("_Color", Color.white);
                material.SetFloat("_NormalStrength", 0f);
                material.SetFloat("_Smoothness", 0.28f);
                material.SetFloat("_SpecularStrength", 0.5f);
                material.SetFloat("_SpecularExponent", 8f);
                material.SetFloat("_EmPower", 0.35f);
                material.SetColor("_EmColor", Color.white);
                material.SetTexture("_EmTex", ReadTexture("emission.png", false));
                // Both the keyword and the float are cleared so the shader variant and the
                // property agree.
                material.DisableKeyword("LIMBREMOVAL");
                material.SetFloat("_LimbRemovalOn", 0f);

                var info = rendererInfo;
                info.defaultMaterial = material;
                info.defaultMaterialAddress = new AssetReferenceT<Material>("");
                var skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
                skinParams.rendererInfos = new[] { info };
                skinParams.meshReplacements = new[]
                {
                    new SkinDefParams.MeshReplacement {
                        renderer = target, mesh = mesh,
                        meshAddress = new AssetReferenceT<Mesh>("")
                    }
                };
                skin = ScriptableObject.CreateInstance<RoR2.SkinDef>();
                // This name is the one the duplicate check near the start of RegisterAsync looks
                // for.
                skin.name = "skinRalvaLio_MULT_E2";
                skin.nameToken = "RALVALIO_MULT_E2_TIMBER_HAULER_NAME";
                LanguageAPI.Add(skin.nameToken, design.Name);
                skin.icon = CreateIcon(design.Colors);
                // With no unlockable, the skin can be chosen without unlocking, as the log line's
                // unlocked=true reports.
                skin.unlockableDef = null;
                skin.rootObject = modelPrefab;
                skin.baseSkins = new[] { baseSkin };
                skin.skinDefParams = skinParams;
                preparedSkins.Add(skin);
                // The triangle count is the index count divided by 3. For example, 3000 indices
                // give 1000 triangles.
                Logger.LogInfo("RALVALIO_MULT_E2_PREPARED name=" + design.Name + " vertices=" + mesh.vertexCount + " triangles=" + (mesh.triangles.Length / 3) + " unlocked=true");
                // Prepares one design per frame.
                yield return null;
            }

            // The skins are appended only after every design succeeds, so a failure partway
            // through leaves the controller's list unchanged.
            controller.skins = controller.skins.Concat(preparedSkins).ToArray();
            registered = true;
            Logger.LogInfo("RALVALIO_MULT_E2_REGISTERED count=" + preparedSkins.Count + " version=" + Version);
        }

        /// <summary>
        /// Builds a 64×64 non-mipmapped sprite from the first four colors. Worked example: at x=10,
        /// y=40, y &gt; x and 40 ≤ 53, so the pixel gets colors[1]. At x=30, y=31, |y−x| is 1, so
        /// it lies on the diagonal and is drawn grey.
        /// </summary>
        private static Sprite CreateIcon(Color32[] colors)
        {
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // The icon is split by its two diagonals into four triangles, using colors 0
                    // to 3: 0 along the top edge, 1 on the left, 2 on the right and 3 along the
                    // bottom. The 2-pixel border and the diagonals are drawn dark grey over them.
                    int c = y > x ? (y <= 63 - x ? 1 : 0) : (y > 63 - x ? 2 : 3);
                    pixels[y * 64 + x] = x < 2 || x > 61 || y < 2 || y > 61 || Math.Abs(y - x) < 2 || Math.Abs(y - (63 - x)) < 2
                        ? new Color32(48, 48, 48, 255) : colors[c];
                }
            }
            texture.SetPixels32(pixels);
            // Writes the pixels without generating mipmaps. Marking the texture non-readable drops
            // its CPU-side copy.
            texture.Apply(false, true);
            return Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f));
        }

        /// <summary>
        /// Called only inside the Addressables wait loops, so the time spent reading files and
        /// building meshes is never cut off by the deadline.
        /// </summary>
        private void CheckLoadDeadline(string asset)
        {
            if (Time.realtimeSinceStartup > registrationDeadline)
                throw new TimeoutException("Stopped loading " + asset + "; continuing startup without the skin.");
        }

        /// <summary>
        /// Gives the character-select display model the same skins as the body model. The array is
        /// a shallow copy holding the same SkinDef objects, and a ModelSkinController is added if
        /// the display has none.
        /// </summary>
        private void SyncDisplaySkins()
        {
            if (!registered) return;
            var survivor = SurvivorCatalog.allSurvivorDefs.FirstOrDefault(
s => s && s.bodyPrefab
&& s.bodyPrefab.name == "ToolbotBody");
            // Returns quietly if the survivor or its display prefab cannot be found.
            if (!survivor || !survivor.displayPrefab) return;
            var model = survivor.displayPrefab.GetComponentInChildren<CharacterModel>(true);
            if (!model) return;
            var controller = model.GetComponent<ModelSkinController>()
?? model.gameObject.AddComponent<ModelSkinController>();
            controller.skins = (SkinDef[])modelPrefab.GetComponent<ModelSkinController>()
.skins.Clone();
            Logger.LogInfo("RALVALIO_MULT_E2_DISPLAY_READY skins="
+ controller.skins.Length);
        }

        /// <summary>
        /// The 2×2 size is a placeholder: LoadImage resizes the texture to the decoded PNG. Mipmaps
        /// are created, and `linear` chooses linear or sRGB sampling.
        /// </summary>
        private Texture2D ReadTexture(string name, bool linear)
        {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = name, anisoLevel = 4, filterMode = FilterMode.Trilinear };
            if (!texture.LoadImage(File.ReadAllBytes(Path.Combine(folder, name)), false))
                throw new InvalidDataException("Cannot decode " + name);
            return texture;
        }

        /// <summary>
        /// Reads a binary mesh whose layout is fully checked. The header is a 4-character
        /// signature, then int32 vertex, index and bone counts. Next come the length-prefixed UTF-8
        /// bone names. Each vertex takes 64 bytes: position, normal, UV, four int32 bone ids and
        /// four float weights. The int32 indices follow, with nothing after them. For example, 1000
        /// vertices make a 64000-byte vertex block.
        /// </summary>
        private Mesh ReadMesh(string path, SkinnedMeshRenderer renderer, Mesh reference)
        {
            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                if (new string(r.ReadChars(4)) != "MTE1") throw new InvalidDataException("Invalid mesh signature.");
                int v = r.ReadInt32(), t = r.ReadInt32(), bones = r.ReadInt32();
                // Limits: 3 to 200000 vertices and 3 to 1200000 indices in whole triangles, with a
                // bone count equal to the renderer's.
                if (v < 3 || v > 200000 || t < 3 || t > 1200000 || t % 3 != 0 || bones != renderer.bones.Length)
                    throw new InvalidDataException("Invalid mesh dimensions.");
                // Maps each file bone to the renderer's bone of the same name, so the file may
                // list bones in any order. If the file's bone 0 is "head" and "head" sits at
                // renderer index 5, then map[0] = 5.
                int[] map = new int[bones];
                for (int i = 0; i < bones; i++)
                {
                    int n = r.ReadInt32();
                    if (n < 1 || n > 128) throw new InvalidDataException("Invalid bone name.");
                    string name = System.Text.Encoding.UTF8.GetString(r.ReadBytes(n));
                    map[i] = Array.FindIndex(renderer.bones, b => b && b.name == name);
                    if (map[i] < 0) throw new InvalidDataException("Missing reference bone: " + name);
                }
                Vector3[] positions = new Vector3[v], normals = new Vector3[v];
                Vector2[] uv = new Vector2[v];
                BoneWeight[] weights = new BoneWeight[v];
                for (int i = 0; i < v; i++)
                {
                    positions[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    int[] ids = new int[4];
                    for (int j = 0; j < 4; j++)
                    {
                        int source = r.ReadInt32();
                        if (source < 0 || source >= bones) throw new InvalidDataException("Bone out of range.");
                        ids[j] = map[source];
                    }
                    float[] values = new float[4];
                    for (int j = 0; j < 4; j++) values[j] = r.ReadSingle();
                    // The four weights must be finite, non-negative, and sum to within 0.002 of 1.
                    // For example, 0.5, 0.3, 0.2, 0 passes, and 0.5, 0.5, 0.1, 0 fails with a sum
                    // of 1.1.
                    if (values.Any(n => float.IsNaN(n) || float.IsInfinity(n) || n < 0)
|| Math.Abs(values.Sum() - 1f) > .002f) throw new InvalidDataException("Invalid skin weight.");
                    if (!Finite(positions[i]) || !Finite(normals[i]))
                        throw new InvalidDataException("Non-finite vertex.");
                    weights[i] = new BoneWeight { boneIndex0 = ids[0], boneIndex1 = ids[1],
                        boneIndex2 = ids[2], boneIndex3 = ids[3], weight0 = values[0],
                        weight1 = values[1], weight2 = values[2], weight3 = values[3] };
                }
                var triangles = new int[t];
                for (int i = 0; i < t; i++)
                {
                    triangles[i] = r.ReadInt32();
                    if (triangles[i] < 0 || triangles[i] >= v)
                        throw new InvalidDataException("Triangle out of range.");
                }
                // The stream must end exactly after the last index, so a count that disagrees with
                // the payload is rejected.
                if (r.BaseStream.Position != r.BaseStream.Length)
                    throw new InvalidDataException("Unexpected trailing mesh data.");
                // Object initializers assign in the order written, so the index format is set
                // before triangles. Above 65535 vertices it becomes UInt32; for example, 70000
                // vertices need 32-bit indices.
                var result = new Mesh { name = "MULTTimberHauler", indexFormat = v > 65535
?
IndexFormat.UInt32 : IndexFormat.UInt16,
                    vertices = positions, normals = normals, uv = uv, boneWeights = weights,
                    bindposes = reference.bindposes, triangles = triangles };
                // Bounds come from the vertex positions. Tangents are derived from the normals and
                // UVs.
                result.RecalculateBounds();
                result.RecalculateTangents();
                return result;
            }
        }

        /// <summary>
        /// Removes this plugin's patches, returns every patched cover to its native mesh before
        /// removing its component, and detaches the event handlers.
        /// </summary>
        void OnDestroy()
        {
            if (powerHooks != null) powerHooks.UnpatchSelf();
            foreach (var behavior in FindObjectsOfType<PowerCoverAppearance>())
            {
                behavior.RestoreIfOwned();
                Destroy(behavior);
            }
            RoR2Application.onLoad -= SyncDisplaySkins;
            MainMenuController.OnMainMenuInitialised -= SyncDisplaySkins;
        }

        /// <summary>
        /// Adding the components first means a NaN or infinity in any one of them shows up in the
        /// sum.
        /// </summary>
        private static bool Finite(Vector3 v)
        {
            return !float.IsNaN(v.x + v.y + v.z) && !float.IsInfinity(v.x + v.y + v.z);
        }

        /// <summary>
        /// Each entry becomes one skin. Colors must hold at least four entries for CreateIcon.
        /// </summary>
        private static readonly Design[] Designs = new[]
        {
            new Design("timber-hauler", "MUL-T - Timber Hauler (Playtest)",
                new[] { new Color32(80, 99, 47, 255), new Color32(28, 36, 27, 255), new Color32(204, 88, 29, 255), new Color32(210, 151, 55, 255) })
        };

        private sealed class Design
        {
            public string Slug, Name;
            public Color32[] Colors;
            public Design(string slug, string name, Color32[] colors) { Slug = slug; Name = name; Colors = colors; }
        }

        /// <summary>
        /// Postfix on the dual-wield state's OnEnter. It reads the cover instance fields as they
        /// stand once the original OnEnter has returned.
        /// </summary>
        [HarmonyPatch(typeof(EntityStates.Toolbot.ToolbotDualWield), "OnEnter")]
        private static class PowerModePatch
        {
            /// <summary>
            /// Private fields are read by reflection. coverPrefab is read with a null instance,
            /// that is, as a static field.
            /// </summary>
            static readonly FieldInfo Left = AccessTools.Field(typeof(EntityStates.Toolbot.ToolbotDualWield), "coverLeftInstance");
            static readonly FieldInfo Right = AccessTools.Field(typeof(EntityStates.Toolbot.ToolbotDualWield), "coverRightInstance");
            static readonly FieldInfo Prefab = AccessTools.Field(typeof(EntityStates.Toolbot.ToolbotDualWield), "coverPrefab");

            static void Postfix(EntityStates.Toolbot.ToolbotDualWield __instance)
            {
                if (!instance || !instance.registered) return;
                try
                {
                    var body = __instance.outer.gameObject.GetComponent<CharacterBody>();
                    if (!body || !body.modelLocator || !body.modelLocator.modelTransform) return;
                    // Uses the same 64-bone, head-bearing test as registration to find the body
                    // renderer on this body's model.
                    var main = body.modelLocator.modelTransform.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                        .FirstOrDefault(r => r.bones.Length == 64 && r.bones.Any(b => b && b.name == "head"));
                    var prefab = Prefab.GetValue(null) as GameObject;
                    // The prefab's 2-bone renderer provides the native mesh, materials and bounds
                    // that covers return to.
                    var reference = prefab ? prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                        .FirstOrDefault(r => r.bones.Length == 2) : null;
                    // Thrown into the catch below and only logged, so Power Mode itself goes on.
                    if (!main || !reference || !reference.sharedMesh) throw new InvalidOperationException("Power Mode native renderer unavailable.");
                    foreach (FieldInfo field in new[] { Left, Right })
                    {
                        var cover = field.GetValue(__instance) as GameObject;
                        // A cover that is not set is skipped.
                        if (!cover) continue;
                        var target = cover.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r => r.bones.Length == 2);
                        if (!target) throw new InvalidOperationException("Power Mode cover renderer missing.");
                        // The shared power mesh takes its bone-name mapping from whichever cover
                        // is processed first, then every later cover reuses it.
                        if (!instance.powerMesh) instance.powerMesh = instance.ReadMesh(Path.Combine(instance.folder, "power.meshbin"), target, reference.sharedMesh);
                        cover.AddComponent<PowerCoverAppearance>().Initialize(instance, main, target, reference);
                    }
                }
                catch (Exception error) { instance.Logger.LogError("RALVALIO_MULT_E2_POWER_APPLY_FAILED: " + error); }
            }
        }

        /// <summary>
        /// Keeps one Power Mode cover in step with the body's skin. Each frame it checks whether
        /// the body's mesh has changed and then applies or removes the custom cover.
        /// </summary>
        public sealed class PowerCoverAppearance : MonoBehaviour
        {
            MULTTimberHauler owner;
            SkinnedMeshRenderer main, target;
            Mesh nativeMesh;
            Material[] nativeMaterials;
            Bounds nativeBounds;
            Mesh lastMainMesh;
            bool initialized;

            public void Initialize(MULTTimberHauler plugin,
SkinnedMeshRenderer body,
SkinnedMeshRenderer cover,
SkinnedMeshRenderer reference)
            {
                owner = plugin;
                main = body;
                target = cover;
                // The native appearance is taken from the prefab's renderer, not from the cover's
                // current state.
                nativeMesh = reference.sharedMesh;
                nativeMaterials = (Material[])reference
.sharedMaterials.Clone();
                nativeBounds = reference.localBounds;
                initialized = true;
                ApplyForCurrentSkin();
            }

            void LateUpdate()
            {
                if (!initialized || !owner || !main || !target) return;
                // Reapplies only when the body renderer's mesh reference changes, which avoids
                // assigning every frame.
                if (lastMainMesh != main.sharedMesh)
                    ApplyForCurrentSkin();
            }

            void ApplyForCurrentSkin()
            {
                lastMainMesh = main.sharedMesh;
                // The body shows this skin's mesh, so the cover gets the power mesh and the skin's
                // material. Any other mesh restores the native look.
                if (lastMainMesh == owner.mesh)
                {
                    target.sharedMesh = owner.powerMesh;
                    target.sharedMaterials = new[] { owner.material };
                    target.localBounds = owner.powerMesh.bounds;
                }
                else RestoreIfOwned();
            }

            public void RestoreIfOwned()
            {
                // Restores only while the cover holds this plugin's power mesh, so an appearance
                // set by other code is left alone.
                if (target && owner && target.sharedMesh == owner.powerMesh)
                {
                    target.sharedMesh = nativeMesh;
                    target.sharedMaterials = nativeMaterials;
                    target.localBounds = nativeBounds;
                }
            }

            /// <summary>
            /// Removing the component also returns the cover to its native mesh, materials and
            /// bounds.
            /// </summary>
            void OnDestroy()
            {
                RestoreIfOwned();
            }
        }
    }
}
