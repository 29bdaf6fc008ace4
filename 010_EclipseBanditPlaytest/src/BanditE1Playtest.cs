/*
 * Registers an extra Bandit skin during startup and copies it onto the character-select display
 * model. Awake adds the skin's name token, makes the skin catalog wait for this class, and hooks
 * SyncDisplaySkins to application load and main-menu start. Once the body catalog is ready,
 * InitializeSkin steps RegisterAsync one frame at a time, and any exception is logged and ends
 * registration. RegisterAsync takes the base skin's parameters, mesh and material, loading them
 * through Addressables when needed. It builds a material and three meshes from files in the plugin
 * folder, bakes the weapon meshes into their renderers' space, and appends the new SkinDef to the
 * model's skin array. SyncDisplaySkins does nothing until the registered flag is set.
 */
using BepInEx;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.UI.MainMenu;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace EclipseBanditPlaytest
{
    /// <summary>
    /// The two hard dependencies make BepInEx load the core and language R2API modules first, so
    /// LanguageAPI and SystemInitializerInjector can be used in Awake.
    /// </summary>
    [BepInPlugin(Guid, "Bandit Corner Crew Playtest", Version)]
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class BanditE1Playtest : BaseUnityPlugin
    {
        public const string Guid = "ralvalio.bandit.e1";
        public const string Version = "0.1.1";
        /// <summary>
        /// InitializeSkin is a static initializer, so it reaches the plugin's logger and state
        /// through this instance; if Awake has not run, it exits at once.
        /// </summary>
        private static BanditE1Playtest instance;
        /// <summary>
        /// An absolute real-time limit, set 45 seconds after registration begins; each Addressables
        /// wait checks it through CheckLoadDeadline.
        /// </summary>
        private float registrationDeadline;

        /// <summary>
        /// The plugin assembly's directory; the PNG textures and .meshbin files are read relative
        /// to it.
        /// </summary>
        private string folder;
        private SkinDef skin;
        private Material material;
        private GameObject modelPrefab;
        /// <summary>
        /// Set only as the last step of RegisterAsync, so the display sync stays idle after a
        /// failure, a timeout, or a skin that is already present.
        /// </summary>
        private bool registered;

        // Handles of the assets loaded asynchronously for the skin.
        private readonly List<AsyncOperationHandle> retainedAssets = new List<AsyncOperationHandle>();

        /// <summary>
        /// Injecting this class as a dependency of SkinCatalog orders InitializeSkin before the
        /// skin catalog's own initializer, so the new skin is on the controller when skins are
        /// catalogued.
        /// </summary>
        private void Awake()
        {
            folder = Path.GetDirectoryName(Info.Location);
            instance = this;
            LanguageAPI.Add("RALVALIO_BANDIT_E1_NAME", "Bandit - Corner Crew (Playtest)");
            SystemInitializerInjector.InjectDependency(typeof(SkinCatalog), typeof(BanditE1Playtest));
            // Both hooks run the same sync, so the display list is refreshed at load and again
            // each time the main menu initialises.
            RoR2Application.onLoad += SyncDisplaySkins;
            MainMenuController.OnMainMenuInitialised += SyncDisplaySkins;
        }

        /// <summary>
        /// Runs after BodyCatalog, so FindBodyPrefab can resolve the body. It steps the routine by
        /// hand instead of yielding it whole, so an exception thrown at any step is caught, logged,
        /// and ends registration without reaching the initializer chain. Each successful step
        /// yields null, which passes one frame.
        /// </summary>
        [SystemInitializer(typeof(BodyCatalog))]
        private static IEnumerator InitializeSkin()
        {
            if (!instance) yield break;
            // The 45-second budget covers the whole routine, not each separate load.
            instance.registrationDeadline = Time.realtimeSinceStartup + 45f;
            IEnumerator routine = instance.RegisterAsync();
            while (true)
            {
                bool next;
                try { next = routine.MoveNext(); }
                catch (Exception error)
                {
                    instance.Logger.LogError("BANDIT_E1_PLAYTEST_REGISTRATION_FAILED: " + error);
                    break;
                }
                if (!next) break;
                yield return null;
            }
            (routine as IDisposable)?.Dispose();
        }

        /// <summary>
        /// Every structural mismatch throws rather than returns, and InitializeSkin's catch reports
        /// it; fields such as modelPrefab and material can be left partly set when a throw happens.
        /// </summary>
        private IEnumerator RegisterAsync()
        {
            Logger.LogInfo("BANDIT_E1_PLAYTEST_REGISTRATION_BEGIN version=" + Version + " revision=M005");
            GameObject body = BodyCatalog.FindBodyPrefab("Bandit2Body");
            if (!body) throw new InvalidOperationException("Bandit2Body missing.");
            modelPrefab = body.GetComponent<ModelLocator>().modelTransform.gameObject;
            ModelSkinController controller = modelPrefab.GetComponent<ModelSkinController>();
            if (!controller || controller.skins == null || controller.skins.Length == 0)
                throw new InvalidOperationException("Bandit base skin missing.");
            // If a skin with this name is already on the controller, the routine ends without
            // setting registered, so a second run adds no duplicate.
            if (controller.skins.Any(s => s && s.name == "skinRalvaLioBanditE1")) yield break;

            // The first skin serves as the base: its parameters supply the renderer infos and bind
            // data, and it becomes the new skin's only base skin.
            SkinDef baseSkin = controller.skins[0];
            SkinDefParams baseParams = baseSkin.skinDefParams;
            // Parameters may be held directly or only as an Addressables key. The handle is kept
            // in retainedAssets for the plugin's lifetime, and the loop yields one frame per check
            // until the load finishes or the deadline throws.
            if (!baseParams && baseSkin.skinDefParamsAddress != null && baseSkin.skinDefParamsAddress.RuntimeKeyIsValid())
            {
                AsyncOperationHandle<SkinDefParams> handle = Addressables.LoadAssetAsync<SkinDefParams>(baseSkin.skinDefParamsAddress.RuntimeKey);
                retainedAssets.Add(handle);
                while (!handle.IsDone) { CheckLoadDeadline("base parameters"); yield return null; }
                baseParams = handle.Result;
            }
            if (!baseParams) throw new InvalidOperationException("Bandit base parameters unavailable.");

            Renderer[] modelRenderers = modelPrefab.GetComponentsInChildren<Renderer>(true);
            // Single throws if the body renderer is missing or duplicated. The 98-bone check
            // matches the bone count that ReadMesh requires in every mesh file.
            SkinnedMeshRenderer target = modelRenderers.OfType<SkinnedMeshRenderer>().Single(r => r.name == "Bandit2BodyMesh");
            if (target.bones.Length != 98) throw new InvalidOperationException("Unexpected Bandit skeleton: " + target.bones.Length);

            // Supplies the bindposes that the custom meshes reuse. It is the renderer's shared
            // mesh if set; otherwise it is the base skin's replacement mesh for that renderer,
            // loaded by address if needed. First throws if no replacement targets the renderer.
            Mesh referenceMesh = target.sharedMesh;
            if (!referenceMesh)
            {
                SkinDefParams.MeshReplacement replacement = baseParams.meshReplacements.First(r => r.renderer == target);
                referenceMesh = replacement.mesh;
                if (!referenceMesh && replacement.meshAddress != null && replacement.meshAddress.RuntimeKeyIsValid())
                {
                    AsyncOperationHandle<Mesh> handle = Addressables.LoadAssetAsync<Mesh>(replacement.meshAddress.RuntimeKey);
                    retainedAssets.Add(handle);
                    while (!handle.IsDone) { CheckLoadDeadline("native bind mesh"); yield return null; }
                    referenceMesh = handle.Result;
                }
            }
            // Bindposes must match the renderer's bones one-to-one, because ReadMesh copies them
            // unchanged and its bone indices point into renderer.bones.
            if (!referenceMesh || referenceMesh.bindposes.Length != target.bones.Length)
                throw new InvalidOperationException("Native bindposes unavailable or mismatched.");

            // The material is taken from the first source that works: the base renderer info's
            // material, then its address, then the renderer's shared material.
            CharacterModel.RendererInfo info = baseParams.rendererInfos.First(r => r.renderer == target);
            Material nativeMaterial = info.defaultMaterial;
            if (!nativeMaterial && info.defaultMaterialAddress != null && info.defaultMaterialAddress.RuntimeKeyIsValid())
            {
                AsyncOperationHandle<Material> handle = Addressables.LoadAssetAsync<Material>(info.defaultMaterialAddress.RuntimeKey);
                retainedAssets.Add(handle);
                while (!handle.IsDone) { CheckLoadDeadline("native material"); yield return null; }
                nativeMaterial = handle.Result;
            }
            if (!nativeMaterial) nativeMaterial = target.sharedMaterial;
            if (!nativeMaterial || !nativeMaterial.shader) throw new InvalidOperationException("Native Bandit shader unavailable.");

            // The clone keeps the native shader and its other properties; the lines below replace
            // the textures, colour, lighting values and emission, and turn limb removal off.
            material = new Material(nativeMaterial) { name = "matRalvaLioBanditE1" };
            material.SetTexture("_MainTex", ReadTexture("albedo-spec.png", false));
            // The normal map is created with linear set, so its data is not treated as sRGB
            // colour.
            material.SetTexture("_NormalTex", ReadTexture("normal.png", true));
            material.SetColor("_Color", Color.white);
            material.SetFloat("_NormalStrength", 0f);
            material.SetFloat("_Smoothness", 0.18f);
            material.SetFloat("_SpecularStrength", 0.25f);
            material.SetFloat("_SpecularExponent", 8f);
            material.SetFloat("_EmPower", 0f);
            material.SetTexture("_EmTex", Texture2D.blackTexture);
            material.DisableKeyword("LIMBREMOVAL");
            material.SetFloat("_LimbRemovalOn", 0f);

            List<SkinDefParams.MeshReplacement> replacements = new List<SkinDefParams.MeshReplacement>();
            List<CharacterModel.RendererInfo> infos = new List<CharacterModel.RendererInfo>();
            // Each pair maps a model renderer name to the file stem of its .meshbin file and a
            // suffix for the mesh name. The body stays skinned, while the pistol and shotgun must
            // be MeshFilter renderers.
            foreach (string[] pair in new[] { new[] { "Bandit2BodyMesh", "body" }, new[] { "BanditShotgunMesh", "shotgun" }, new[] { "BanditPistolMesh", "pistol" } })
            {
                Renderer renderer = modelRenderers.Single(r => r.name == pair[0]);
                if (pair[1] != "body" && !renderer.GetComponent<MeshFilter>()) throw new InvalidOperationException("Weapon MeshFilter missing: " + pair[0]);
                // All three files are read against the body renderer's bones and bindposes, so the
                // weapon vertices also carry body bone weights.
                Mesh mesh = ReadMesh(Path.Combine(folder, pair[1] + ".meshbin"), target, referenceMesh);
                mesh.name = "meshRalvaLioBanditE1_" + pair[1];
                // A plain renderer ignores bone weights and bind poses, so each weapon vertex is
                // skinned once, at the model's pose, into the weapon renderer's own space.
                if (pair[1] != "body")
                {
                    Matrix4x4[] binds = referenceMesh.bindposes;
                    // Each bone's matrix maps bind space to the bone, the bone to world at the
                    // prefab's current pose, and world to the weapon's local space. A null bone
                    // gets a zero matrix, so weight on it adds nothing: a 0.25 weight there leaves
                    // a blend scaled to 0.75.
                    Matrix4x4[] skinning = target.bones.Select((b, i) => b ? renderer.transform.worldToLocalMatrix * b.localToWorldMatrix * binds[i] : Matrix4x4.zero).ToArray();
                    Vector3[] vertices = mesh.vertices, normals = mesh.normals;
                    BoneWeight[] weights = mesh.boneWeights;
                    for (int v = 0; v < vertices.Length; v++)
                    {
                        BoneWeight w = weights[v];
                        Matrix4x4 blend = new Matrix4x4();
                        // Linear blend skinning, done entry by entry: each of the 16 entries is
                        // the weighted sum of the four bones' entries, so weights 0.5/0.5 average
                        // two matrices. Positions take the translation, while normals do not and
                        // are renormalised.
                        for (int j = 0; j < 16; j++)
                            blend[j] = skinning[w.boneIndex0][j] * w.weight0 + skinning[w.boneIndex1][j] * w.weight1 + skinning[w.boneIndex2][j] * w.weight2 + skinning[w.boneIndex3][j] * w.weight3;
                        vertices[v] = blend.MultiplyPoint3x4(vertices[v]);
                        normals[v] = blend.MultiplyVector(normals[v]).normalized;
                    }
                    mesh.vertices = vertices;
                    mesh.normals = normals;
                    // The vertices moved, so bounds and tangents are recomputed.
                    mesh.RecalculateBounds();
                    mesh.RecalculateTangents();
                }
                replacements.Add(new SkinDefParams.MeshReplacement { renderer = renderer, mesh = mesh, meshAddress = new AssetReferenceT<Mesh>(string.Empty) });
                // Each renderer info starts from the base entry for the same renderer and keeps
                // its other settings; all three point at the one new material. First throws if the
                // base has no entry.
                CharacterModel.RendererInfo baseInfo = baseParams.rendererInfos.First(r => r.renderer == renderer);
                baseInfo.defaultMaterial = material;
                baseInfo.defaultMaterialAddress = new AssetReferenceT<Material>(string.Empty);
                infos.Add(baseInfo);
            }

            // These four model parts are switched off while this skin is applied; Single throws if
            // any name is missing or duplicated.
            SkinDefParams.GameObjectActivation[] gameObjectActivations = new[]
            {
                "Bandit2ArmsMesh", "Bandit2CoatMesh", "Bandit2HatMesh", "Bandit2AccessoriesMesh"
            }.Select(n => new SkinDefParams.GameObjectActivation
            {
                gameObject = modelRenderers.Single(r => r.name == n).gameObject,
                shouldActivate = false
            }).ToArray();
            SkinDefParams parameters = ScriptableObject.CreateInstance<SkinDefParams>();
            parameters.name = "paramsRalvaLioBanditE1";
            parameters.rendererInfos = infos.ToArray();
            parameters.meshReplacements = replacements.ToArray();
            parameters.gameObjectActivations = gameObjectActivations;
            // The unused replacement lists are set to empty arrays rather than left null.
            parameters.projectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>();
            parameters.minionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>();
            parameters.lightReplacements = Array.Empty<CharacterModel.LightInfo>();

            skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skinRalvaLioBanditE1";
            skin.nameToken = "RALVALIO_BANDIT_E1_NAME";
            // The four colours fill the four triangles that CreateIcon draws, in the order its
            // index mapping sets.
            skin.icon = CreateIcon(new[] {
                new Color32(180, 183, 171, 255), new Color32(23, 29, 34, 255),
                new Color32(23, 41, 69, 255), new Color32(114, 35, 45, 255)
            });
            // With no unlockable, the skin is available without unlocking anything.
            skin.unlockableDef = null;
            skin.unlockableName = string.Empty;
            skin.rootObject = modelPrefab;
            skin.baseSkins = new[] { baseSkin };
            skin.skinDefParams = parameters;
            // The controller gets a new array with the skin appended last, so the skin's index
            // equals the old length.
            controller.skins = controller.skins.Concat(new[] { skin }).ToArray();
            registered = true;
            Logger.LogInfo("BANDIT_E1_PLAYTEST_REGISTERED version=" + Version + " revision=M005 unlocked=true skin=" + skin.name);
        }

        /// <summary>
        /// Builds a 64×64 sprite with no mipmaps; index y*64+x matches SetPixels32's row-major
        /// layout, which starts at the bottom row.
        /// </summary>
        private static Sprite CreateIcon(Color32[] colors)
        {
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Splits the square along both diagonals into four triangles, one colour each:
                    // left, top, bottom and right regions take indices 1, 0, 3 and 2 of the array,
                    // so the array needs at least four entries.
                    int colour = y > x ? (y <= 63 - x ? 1 : 0) : y > 63 - x ? 2 : 3;
                    pixels[y * 64 + x] = x < 2 || x > 61 || y < 2 || y > 61 || Math.Abs(y - x) < 2 || Math.Abs(y - (63 - x)) < 2
                        ? new Color32(48, 48, 48, 255) : colors[colour];
                }
            texture.SetPixels32(pixels);
            // Uploads the pixels and marks the texture non-readable, which frees its CPU copy.
            texture.Apply(false, true);
            return Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Called once per polled frame; the TimeoutException passes through RegisterAsync to
        /// InitializeSkin's catch, which logs it and stops registration.
        /// </summary>
        private void CheckLoadDeadline(string asset)
        {
            if (Time.realtimeSinceStartup > registrationDeadline)
                throw new TimeoutException("Stopped loading " + asset + "; continuing startup without the skin.");
        }

        /// <summary>
        /// Gives the display model a copy of the body model's skin array, not a shared reference,
        /// so later additions appear only after another call.
        /// </summary>
        private void SyncDisplaySkins()
        {
            if (!registered) return;
            SurvivorDef banditSurvivor = SurvivorCatalog.allSurvivorDefs.FirstOrDefault(s =>
                s && s.bodyPrefab && s.bodyPrefab.name == "Bandit2Body");
            GameObject display = banditSurvivor ? banditSurvivor.displayPrefab : null;
            if (!display) return;
            CharacterModel model = display.GetComponentInChildren<CharacterModel>(true);
            if (!model) return;
            // Adds a skin controller to the display model if it has none.
            ModelSkinController displaySkins = model.GetComponent<ModelSkinController>() ?? model.gameObject.AddComponent<ModelSkinController>();
            displaySkins.skins = (SkinDef[])modelPrefab.GetComponent<ModelSkinController>().skins.Clone();
            Logger.LogInfo("BANDIT_E1_PLAYTEST_DISPLAY_READY skins=" + displaySkins.skins.Length);
        }

        /// <summary>
        /// Starts as a 2×2 texture with mipmaps; LoadImage replaces its size and pixels with the
        /// decoded file and keeps it readable. A missing file throws from File.ReadAllBytes, and an
        /// image that fails to decode throws here.
        /// </summary>
        private Texture2D ReadTexture(string name, bool linear)
        {
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = name };
            texture.anisoLevel = 4;
            texture.filterMode = FilterMode.Trilinear;
            if (!texture.LoadImage(File.ReadAllBytes(Path.Combine(folder, name)), false)) throw new InvalidDataException("Cannot decode " + name);
            return texture;
        }

        /// <summary>
        /// The file holds, in BinaryReader's little-endian order: a four-character signature, the
        /// vertex, index and bone counts, the bone names, the vertex records, and the triangle
        /// indices. Any file that does not end exactly after the indices is rejected.
        /// </summary>
        private Mesh ReadMesh(string path, SkinnedMeshRenderer renderer, Mesh reference)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                if (new string(reader.ReadChars(4)) != "PWE1") throw new InvalidDataException("Invalid mesh signature.");
                int vertexCount = reader.ReadInt32(), indexCount = reader.ReadInt32(), boneCount = reader.ReadInt32();
                // Index count must be a whole number of triangles; for example, 36 passes and 35
                // fails.
                if (vertexCount < 3 || vertexCount > 200000 || indexCount < 3 || indexCount > 1200000 || indexCount % 3 != 0 || boneCount != 98)
                    throw new InvalidDataException("Invalid mesh dimensions.");

                // Remaps the file's bone order to the renderer's: targetBones[i] is the position
                // in renderer.bones of the i-th bone named in the file. If the file's bone 0
                // shares its name with renderer.bones[5], vertex index 0 becomes 5.
                int[] targetBones = new int[boneCount];
                for (int i = 0; i < boneCount; i++)
                {
                    // Each name is UTF-8 with a length prefix of 1 to 128 bytes.
                    int length = reader.ReadInt32();
                    if (length < 1 || length > 128) throw new InvalidDataException("Invalid bone name.");
                    string name = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(length));
                    targetBones[i] = Array.FindIndex(renderer.bones, t => t && t.name == name);
                    if (targetBones[i] < 0) throw new InvalidDataException("Missing reference bone: " + name);
                }

                Vector3[] vertices = new Vector3[vertexCount];
                Vector3[] normals = new Vector3[vertexCount];
                Vector2[] uv = new Vector2[vertexCount];
                BoneWeight[] weights = new BoneWeight[vertexCount];
                for (int v = 0; v < vertexCount; v++)
                {
                    // Each vertex record holds 3 position floats, 3 normal floats, 2 UV floats, 4
                    // int bone indices and 4 float weights, 64 bytes in all.
                    vertices[v] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    normals[v] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    uv[v] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                    int[] bones = new int[4];
                    for (int influence = 0; influence < 4; influence++)
                    {
                        int index = reader.ReadInt32();
                        if (index < 0 || index >= boneCount) throw new InvalidDataException("Bone out of range.");
                        bones[influence] = targetBones[index];
                    }
                    float[] skinWeights = new float[4];
                    for (int influence = 0; influence < 4; influence++) skinWeights[influence] = reader.ReadSingle();
                    // Weights must be finite and non-negative and sum to 1 within 0.002: 0.6, 0.3,
                    // 0.1, 0 passes, while 0.6, 0.3, 0, 0 (sum 0.9) fails.
                    if (skinWeights.Any(w => float.IsNaN(w) || float.IsInfinity(w) || w < 0) || Math.Abs(skinWeights.Sum() - 1f) > 0.002f)
                        throw new InvalidDataException("Invalid skin weight.");
                    if (!Finite(vertices[v]) || !Finite(normals[v])) throw new InvalidDataException("Non-finite vertex.");
                    weights[v] = new BoneWeight { boneIndex0 = bones[0], boneIndex1 = bones[1], boneIndex2 = bones[2], boneIndex3 = bones[3],
                        weight0 = skinWeights[0], weight1 = skinWeights[1], weight2 = skinWeights[2], weight3 = skinWeights[3] };
                }

                int[] triangles = new int[indexCount];
                for (int i = 0; i < indexCount; i++)
                {
                    triangles[i] = reader.ReadInt32();
                    if (triangles[i] < 0 || triangles[i] >= vertexCount) throw new InvalidDataException("Triangle out of range.");
                }
                // Rejects extra bytes after the last index, so a count that does not match the
                // data is caught.
                if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Unexpected trailing mesh data.");
                Mesh mesh = new Mesh { name = "meshRalvaLioBanditE1" };
                // 16-bit indices reach only vertex 65535, so larger meshes switch to 32-bit; this
                // must be set before triangles are assigned.
                mesh.indexFormat = vertexCount > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
                mesh.vertices = vertices;
                mesh.normals = normals;
                mesh.uv = uv;
                mesh.boneWeights = weights;
                // Copying the reference bindposes keeps bind pose i paired with renderer bone i,
                // which the remapped weights index.
                mesh.bindposes = reference.bindposes;
                mesh.triangles = triangles;
                mesh.RecalculateBounds();
                mesh.RecalculateTangents();
                return mesh;
            }
        }

        /// <summary>
        /// Tests the sum of the components: a NaN or infinite component makes the sum NaN or
        /// infinite.
        /// </summary>
        private static bool Finite(Vector3 v) { return !float.IsNaN(v.x + v.y + v.z) && !float.IsInfinity(v.x + v.y + v.z); }
    }
}
