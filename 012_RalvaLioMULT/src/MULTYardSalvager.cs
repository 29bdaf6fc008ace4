/*
 * Adds a skin to the ToolbotBody model when the game starts. It builds a replacement mesh from a
 * binary file beside the plugin and textures it from PNGs in the same folder. Awake stores the
 * singleton and ties this type into skin catalog initialization. InitializeSkin then steps the
 * RegisterAsync coroutine by hand, so any exception, including the timeout raised by
 * CheckLoadDeadline while Addressables loads are pending, is logged and ends registration without
 * a skin. ReadMesh decodes and checks the mesh, and AddNativeAlternateTools appends the base
 * mesh's tool triangles. Once registered is set, SyncDisplaySkins copies the model's skin list
 * onto the survivor display model.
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
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RalvaLioMULT {
    [BepInPlugin(Guid, "MUL-T - Yard Salvager (Playtest)", Version)]
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class MULTYardSalvager : BaseUnityPlugin {
        public const string Guid = "ralvalio.mul-t.e1";
        public const string Version = "0.1.0";
        /// <summary>
        /// Holds one entry, so RegisterAsync creates exactly one SkinDef. Each design's four colors
        /// fill the four triangles of its generated icon, so every Colors array needs at least four
        /// entries.
        /// </summary>
        private static readonly Design[] Designs = new[] { new Design("yard-salvager", "MUL-T - Yard Salvager (Playtest)", new Color32[] { new Color32(189,126,35,255), new Color32(33,40,40,255), new Color32(125,42,25,255), new Color32(228,209,155,255) }) };
        private sealed class Design { public string Slug, Name; public Color32[] Colors; public Design(string slug, string name, Color32[] colors) { Slug=slug; Name=name; Colors=colors; } }
        /// <summary>
        /// Static because InitializeSkin is static and reaches the plugin's state through this
        /// reference, which Awake sets.
        /// </summary>
        private static MULTYardSalvager instance;
        /// <summary>
        /// Real-time limit for pending Addressables loads, set to 45 seconds after InitializeSkin
        /// starts.
        /// </summary>
        private float registrationDeadline;
        private string folder;
        /// <summary>
        /// Every Addressables handle started during registration is added here and kept for the
        /// plugin's lifetime.
        /// </summary>
        private readonly List<AsyncOperationHandle> retainedAssets = new List<AsyncOperationHandle>();
        /// <summary>
        /// These fields are overwritten on each pass of the design loop and afterwards hold the
        /// last design's objects.
        /// </summary>
        private SkinDef skin;
        private Mesh mesh;
        private Material material;
        private GameObject modelPrefab;
        private int rendererIndex;
        /// <summary>
        /// Set only after the new skins are appended to the controller, and SyncDisplaySkins does
        /// nothing until then.
        /// </summary>
        private bool registered;

        private void Awake() {
            // Directory of the plugin assembly, from which model.meshbin, albedo-spec.png and
            // emission.png are read.
            folder = Path.GetDirectoryName(Info.Location);
            instance = this;
            // Declares this type as an initialization dependency of SkinCatalog, alongside the
            // BodyCatalog dependency on InitializeSkin.
            SystemInitializerInjector.InjectDependency(typeof(SkinCatalog), typeof(MULTYardSalvager));
            // Subscribed to two events, so SyncDisplaySkins can run more than once. Each run
            // replaces the display controller's array, so repeats do not add duplicates.
            RoR2Application.onLoad += SyncDisplaySkins;
            MainMenuController.OnMainMenuInitialised += SyncDisplaySkins;
        }

        /// <summary>
        /// Runs after BodyCatalog, because RegisterAsync looks up the body prefab there. It returns
        /// at once if Awake has not set the instance.
        /// </summary>
        [SystemInitializer(typeof(BodyCatalog))]
        static IEnumerator InitializeSkin() {
            if (!instance) yield break;
            // Uses realtimeSinceStartup, so the 45-second limit does not depend on game time
            // scale.
            instance.registrationDeadline = Time.realtimeSinceStartup + 45f;
            IEnumerator routine = instance.RegisterAsync();
            // MoveNext is called inside try/catch because C# does not allow yield return inside a
            // try that has a catch. Each step of RegisterAsync runs guarded, and one yield follows
            // it.
            while (true) {
                bool hasNext;
                try { hasNext = routine.MoveNext(); }
                catch (Exception exception) { instance.Logger.LogError("RALVALIO_MULT_E1_REGISTRATION_FAILED: " + exception); break; }
                if (!hasNext) break;
                yield return null;
            }
            (routine as IDisposable)?.Dispose();
        }

        IEnumerator RegisterAsync() {
            Logger.LogInfo("RALVALIO_MULT_E1_REGISTRATION_BEGIN async loader " + Version);
            GameObject bodyPrefab = BodyCatalog.FindBodyPrefab("ToolbotBody");
            if (!bodyPrefab) throw new InvalidOperationException("ToolbotBody is missing.");
            // Skins are attached to the model object found through the body's ModelLocator, not to
            // the body prefab itself.
            modelPrefab = bodyPrefab.GetComponent<ModelLocator>().modelTransform.gameObject;
            ModelSkinController controller = modelPrefab.GetComponent<ModelSkinController>();
            // All created skins share this name, so finding it on the controller skips creating a
            // duplicate set.
            if (controller.skins.Any(s => s && s.name == "skinRalvaLio_MULT_E1")) yield break;
            // The first existing skin is the base: its parameters supply the renderer settings,
            // and it becomes the new skin's only base skin.
            SkinDef baseSkin = controller.skins[0];
            SkinDefParams baseParameters = baseSkin.skinDefParams;
            // Parameters may exist only as an Addressables reference. They are loaded only when
            // the key is valid; otherwise the null check below throws.
            if (!baseParameters && baseSkin.skinDefParamsAddress != null && baseSkin.skinDefParamsAddress.RuntimeKeyIsValid()) {
                AsyncOperationHandle<SkinDefParams> handle = Addressables.LoadAssetAsync<SkinDefParams>(baseSkin.skinDefParamsAddress.RuntimeKey);
                retainedAssets.Add(handle);
                // Polls once per step. CheckLoadDeadline throws once the deadline passes, and
                // InitializeSkin catches the exception.
                while (!handle.IsDone) { CheckLoadDeadline("skin parameters"); yield return null; }
                baseParameters = handle.Result;
            }
            if (!baseParameters) throw new InvalidOperationException("MUL-T's base skin parameters are unavailable.");
            SkinnedMeshRenderer[] renderers = modelPrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // Picks the first renderer with exactly 64 bones including one named "head", matching
            // the 64-bone count ReadMesh requires. First throws if none qualifies.
            SkinnedMeshRenderer target = renderers.First(r => r.bones.Length == 64 && r.bones.Any(b => b && b.name == "head"));
            rendererIndex = Array.IndexOf(renderers, target);
            Mesh reference = target.sharedMesh;
            // The prefab renderer may have no mesh of its own. In that case it comes from the base
            // skin's mesh replacement, loaded by address if needed.
            if (!reference) {
                SkinDefParams.MeshReplacement replacement = baseParameters.meshReplacements.First(r => r.renderer == target);
                reference = replacement.mesh;
                if (!reference) {
                    AsyncOperationHandle<Mesh> meshHandle = Addressables.LoadAssetAsync<Mesh>(replacement.meshAddress.RuntimeKey);
                    retainedAssets.Add(meshHandle);
                    while (!meshHandle.IsDone) { CheckLoadDeadline("reference mesh"); yield return null; }
                    reference = meshHandle.Result;
                }
            }
            // The new mesh reuses these bind poses with bone indices into target.bones, so both
            // lengths must match.
            if (!reference || reference.bindposes.Length != target.bones.Length) throw new InvalidOperationException("The installed MUL-T bind pose does not match the renderer.");
            CharacterModel.RendererInfo baseInfo = baseParameters.rendererInfos.First(r => r.renderer == target);
            Material baseMaterial = baseInfo.defaultMaterial;
            if (!baseMaterial && baseInfo.defaultMaterialAddress != null) {
                AsyncOperationHandle<Material> materialHandle = Addressables.LoadAssetAsync<Material>(baseInfo.defaultMaterialAddress.RuntimeKey);
                retainedAssets.Add(materialHandle);
                while (!materialHandle.IsDone) { CheckLoadDeadline("material"); yield return null; }
                baseMaterial = materialHandle.Result;
            }
            // Falls back to the renderer's own material when the base parameters supply none.
            if (!baseMaterial) baseMaterial = target.sharedMaterial;
            if (!baseMaterial || !baseMaterial.shader) throw new InvalidOperationException("MUL-T's game shader is unavailable.");

            List<SkinDef> created = new List<SkinDef>();
            foreach (Design design in Designs) {
                // Called once per design, so each design gets its own mesh instance built from the
                // same file.
                mesh = ReadMesh(Path.Combine(folder, "model.meshbin"), target, reference);
                mesh.name = "MULTYardSalvager_" + design.Slug;
                // Copying the base material keeps the game shader and its other properties. Only
                // the values set below differ.
                material = new Material(baseMaterial) { name = "matMULTYardSalvager_" + design.Slug };
                material.SetTexture("_MainTex", ReadTexture("albedo-spec.png", false));
                // A flat normal texture with strength 0 leaves the lighting driven by the mesh
                // normals.
                material.SetTexture("_NormalTex", Texture2D.normalTexture);
                material.SetColor("_Color", Color.white);
                material.SetFloat("_NormalStrength", 0f);
                material.SetFloat("_Smoothness", 0.28f);
                material.SetFloat("_SpecularStrength", 0.5f);
                material.SetFloat("_SpecularExponent", 8f);
                material.SetFloat("_EmPower", 0.35f);
                material.SetColor("_EmColor", Color.white);
                material.SetTexture("_EmTex", ReadTexture("emission.png", false));
                // Limb removal is switched off both by keyword and by its float property.
                material.DisableKeyword("LIMBREMOVAL");
                material.SetFloat("_LimbRemovalOn", 0f);
                // Starts from the base renderer settings and changes only the material.
                CharacterModel.RendererInfo info = baseInfo;
                info.defaultMaterial = material;
                info.defaultMaterialAddress = new AssetReferenceT<Material>("");
                SkinDefParams parameters = ScriptableObject.CreateInstance<SkinDefParams>();
                parameters.rendererInfos = new[] { info };
                parameters.meshReplacements = new[] { new SkinDefParams.MeshReplacement { renderer = target, mesh = mesh, meshAddress = new AssetReferenceT<Mesh>("") } };
                skin = ScriptableObject.CreateInstance<SkinDef>();
                skin.name = "skinRalvaLio_MULT_E1";
                skin.nameToken = "RALVALIO_MULT_E1_YARD_SALVAGER_NAME";
                // Registers the display name for the token shared by every design.
                LanguageAPI.Add(skin.nameToken, design.Name);
                skin.icon = CreateIcon(design.Colors);
                // With no unlockable the skin is available from the start, which the log line
                // reports as unlocked=true.
                skin.unlockableDef = null;
                skin.rootObject = modelPrefab;
                skin.baseSkins = new[] { baseSkin };
                skin.skinDefParams = parameters;
                created.Add(skin);
                // Triangle count is the index count divided by three, e.g. 3,000 indices give
                // 1,000 triangles.
                Logger.LogInfo("RALVALIO_MULT_E1_PREPARED name=" + design.Name + " vertices=" + mesh.vertexCount + " triangles=" + (mesh.triangles.Length / 3) + " unlocked=true");
                yield return null;
            }
            // Appending keeps every existing skin at its index, so the base skin stays at 0.
            controller.skins = controller.skins.Concat(created).ToArray();
            registered = true;
            Logger.LogInfo("RALVALIO_MULT_E1_REGISTERED count=" + created.Count + " version=" + Version);
        }

        /// <summary>
        /// Draws a 64×64 icon split by both diagonals into four triangles, each filled with one
        /// design color. It adds a dark two-pixel border and dark diagonal lines.
        /// </summary>
        private static Sprite CreateIcon(Color32[] colors) {
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[64 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) {
                // Picks the triangle by comparing y with x and with 63-x. For example, (x=10,y=30)
                // gives 1, (30,60) gives 0, (60,30) gives 2 and (30,10) gives 3.
                int q = y > x ? (y <= 63 - x ? 1 : 0) : (y > 63 - x ? 2 : 3);
                pixels[y * 64 + x] = x < 2 || x > 61 || y < 2 || y > 61 || Math.Abs(y - x) < 2 || Math.Abs(y - (63 - x)) < 2
                    ? new Color32(48, 48, 48, 255) : colors[q];
            }
            // Apply with makeNoLongerReadable true uploads the pixels and drops the CPU-side copy.
            texture.SetPixels32(pixels); texture.Apply(false, true);
            return Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f));
        }

        /// <summary>
        /// Throws instead of returning, so the timeout leaves RegisterAsync through MoveNext into
        /// InitializeSkin's catch.
        /// </summary>
        private void CheckLoadDeadline(string asset) { if (Time.realtimeSinceStartup > registrationDeadline) throw new TimeoutException("Stopped loading " + asset + "; continuing startup without the skin."); }
        private void SyncDisplaySkins() {
            if (!registered) return;
            SurvivorDef definition = SurvivorCatalog.allSurvivorDefs.FirstOrDefault(s => s && s.bodyPrefab && s.bodyPrefab.name == "ToolbotBody");
            if (!definition || !definition.displayPrefab) return;
            // Looks up the ToolbotBody survivor's display prefab and its CharacterModel, returning
            // quietly if either is missing.
            CharacterModel model = definition.displayPrefab.GetComponentInChildren<CharacterModel>(true);
            if (!model) return;
            ModelSkinController controller = model.GetComponent<ModelSkinController>() ?? model.gameObject.AddComponent<ModelSkinController>();
            // Cloning gives the display controller its own array holding the same SkinDef objects
            // as the model, so skin indices match.
            controller.skins = (SkinDef[])modelPrefab.GetComponent<ModelSkinController>().skins.Clone();
            Logger.LogInfo("RALVALIO_MULT_E1_DISPLAY_READY skins=" + controller.skins.Length);
        }

        private Texture2D ReadTexture(string name, bool linear) {
            // A 2×2 placeholder is resized by LoadImage. Mipmaps are enabled for trilinear
            // filtering, and both callers pass false for sRGB color.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = name, anisoLevel = 4, filterMode = FilterMode.Trilinear };
            // LoadImage with false keeps the texture readable. A decode failure throws instead of
            // leaving the placeholder.
            if (!texture.LoadImage(File.ReadAllBytes(Path.Combine(folder, name)), false)) throw new InvalidDataException("Cannot decode " + name);
            return texture;
        }

        private Mesh ReadMesh(string path, SkinnedMeshRenderer renderer, Mesh reference) {
            using (BinaryReader r = new BinaryReader(File.OpenRead(path))) {
                // The file is a 4-char signature, three int32 counts, 64 length-prefixed UTF-8
                // bone names, then per-vertex records, then the int32 indices.
                if (new string(r.ReadChars(4)) != "MTE1") throw new InvalidDataException("Invalid mesh signature.");
                int vertexCount = r.ReadInt32(), indexCount = r.ReadInt32(), boneCount = r.ReadInt32();
                // Bounds cap the arrays at 200,000 vertices and 1,200,000 indices, and the index
                // count must form whole triangles.
                if (vertexCount < 3 || vertexCount > 200000 || indexCount < 3 || indexCount > 1200000 || indexCount % 3 != 0 || boneCount != 64) throw new InvalidDataException("Invalid mesh dimensions.");
                int[] map = new int[boneCount];
                for (int i = 0; i < boneCount; i++) {
                    int length = r.ReadInt32();
                    if (length < 1 || length > 128) throw new InvalidDataException("Invalid bone name.");
                    string name = Encoding.UTF8.GetString(r.ReadBytes(length));
                    // Maps the file's bone order to renderer.bones by name. If file bone 0 is
                    // "head" and renderer.bones[12] is "head", map[0] becomes 12.
                    map[i] = Array.FindIndex(renderer.bones, t => t && t.name == name);
                    if (map[i] < 0) throw new InvalidDataException("Missing reference bone: " + name);
                }
                Vector3[] vertices = new Vector3[vertexCount], normals = new Vector3[vertexCount];
                Vector2[] uv = new Vector2[vertexCount];
                BoneWeight[] weights = new BoneWeight[vertexCount];
                for (int i = 0; i < vertexCount; i++) {
                    vertices[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    int[] indices = new int[4];
                    // Each index is checked against the file's bone count before being replaced by
                    // its renderer index.
                    for (int j = 0; j < 4; j++) { int b = r.ReadInt32(); if (b < 0 || b >= boneCount) throw new InvalidDataException("Bone out of range."); indices[j] = map[b]; }
                    float[] values = new[] { r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle() };
                    // Weights must be finite and non-negative and sum to 1 within 0.002. So
                    // 0.5,0.3,0.2,0 passes, but 0.5,0.5,0.1,0 fails.
                    if (values.Any(float.IsNaN) || values.Any(float.IsInfinity) || values.Any(v => v < 0) || Math.Abs(values.Sum() - 1f) > 0.002f) throw new InvalidDataException("Invalid skin weight.");
                    if (!Finite(vertices[i]) || !Finite(normals[i])) throw new InvalidDataException("Non-finite vertex.");
                    weights[i] = new BoneWeight { boneIndex0 = indices[0], boneIndex1 = indices[1], boneIndex2 = indices[2], boneIndex3 = indices[3], weight0 = values[0], weight1 = values[1], weight2 = values[2], weight3 = values[3] };
                }
                int[] triangles = new int[indexCount];
                for (int i = 0; i < indexCount; i++) { triangles[i] = r.ReadInt32(); if (triangles[i] < 0 || triangles[i] >= vertexCount) throw new InvalidDataException("Triangle out of range."); }
                // The stream must end exactly after the last index; any extra byte rejects the
                // file.
                if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Unexpected trailing mesh data.");
                // UInt16 indices cover vertex counts up to 65,535; larger meshes switch to UInt32.
                Mesh created = new Mesh { name = "CommandoMULTYardSalvager", indexFormat = vertexCount > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
                created.vertices = vertices; created.normals = normals; created.uv = uv; created.boneWeights = weights; created.bindposes = reference.bindposes; created.triangles = triangles;
                // Tangents are computed after normals and UVs are set, since they depend on both.
                created.RecalculateBounds(); created.RecalculateTangents();
                return AddNativeAlternateTools(created, reference, renderer);
            }
        }

        private Mesh AddNativeAlternateTools(Mesh authored, Mesh reference, SkinnedMeshRenderer renderer) {
            HashSet<int> toolBones = new HashSet<int>();
            // Tool bones are those whose names start with spear, saw or grenade, compared
            // ordinally.
            for (int i = 0; i < renderer.bones.Length; i++) {
                string name = renderer.bones[i] ? renderer.bones[i].name : "";
                if (name.StartsWith("spear", StringComparison.Ordinal) || name.StartsWith("saw", StringComparison.Ordinal) || name.StartsWith("grenade", StringComparison.Ordinal)) toolBones.Add(i);
            }
            // The reference mesh must be readable to copy its vertex, weight and index arrays.
            if (toolBones.Count == 0 || !reference.isReadable) throw new InvalidDataException("Native alternate-tool geometry unavailable; registration aborted safely.");
            Vector3[] v = reference.vertices, n = reference.normals; BoneWeight[] w = reference.boneWeights; int[] t = reference.triangles;
            if (v.Length != w.Length || n.Length != v.Length) throw new InvalidDataException("Native tool mesh arrays differ.");
            List<Vector3> vertices = new List<Vector3>(authored.vertices), normals = new List<Vector3>(authored.normals);
            List<Vector2> textureCoordinates = new List<Vector2>(authored.uv); List<BoneWeight> weights = new List<BoneWeight>(authored.boneWeights); List<int> triangles = new List<int>(authored.triangles);
            Dictionary<int,int> remap = new Dictionary<int,int>(); int copied = 0;
            // Copies a triangle only when all three vertices are weighted entirely to tool bones.
            for (int i = 0; i < t.Length; i += 3) if (ToolVertex(w[t[i]], toolBones) && ToolVertex(w[t[i+1]], toolBones) && ToolVertex(w[t[i+2]], toolBones)) {
                // Remap shares vertices used by several copied triangles. Each copied vertex gets
                // the fixed UV (0.875, 0.25), so all tool geometry samples one spot of the albedo.
                for (int j = 0; j < 3; j++) { int index = t[i+j]; if (!remap.TryGetValue(index, out int target)) { target = vertices.Count; remap.Add(index, target); vertices.Add(v[index]); normals.Add(n[index]); weights.Add(w[index]); textureCoordinates.Add(new Vector2(.875f,.25f)); } triangles.Add(target); }
                copied++;
            }
            if (copied == 0) throw new InvalidDataException("No native alternate-tool triangles found.");
            // Clear drops the bind poses and weights, so everything is reassigned. The index
            // format is recomputed because the appended vertices can push the count past 65,535.
            authored.Clear();
            authored.indexFormat = vertices.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            authored.SetVertices(vertices);
            authored.SetNormals(normals);
            authored.SetUVs(0, textureCoordinates);
            authored.boneWeights = weights.ToArray();
            authored.bindposes = reference.bindposes;
            authored.SetTriangles(triangles, 0);
            authored.RecalculateBounds();
            authored.RecalculateTangents();
            Logger.LogInfo("RALVALIO_MULT_E1_NATIVE_ALTERNATES triangles=" + copied + "; draft steel palette; runtime motion untested");
            return authored;
        }
        /// <summary>
        /// Influences with zero or negative weight are ignored. Weights (1,0,0,0) on a saw bone
        /// qualify whatever bones the other slots name.
        /// </summary>
        private static bool ToolVertex(BoneWeight w, HashSet<int> ids) {
            return (w.weight0 <= 0 || ids.Contains(w.boneIndex0)) && (w.weight1 <= 0 || ids.Contains(w.boneIndex1)) && (w.weight2 <= 0 || ids.Contains(w.boneIndex2)) && (w.weight3 <= 0 || ids.Contains(w.boneIndex3));
        }
        /// <summary>
        /// Checks the sum of the components, since a NaN or infinite component makes the sum NaN or
        /// infinite.
        /// </summary>
        private static bool Finite(Vector3 v) { return !(float.IsNaN(v.x + v.y + v.z) || float.IsInfinity(v.x + v.y + v.z)); }
    }
}
