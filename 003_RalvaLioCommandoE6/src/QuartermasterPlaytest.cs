/*
 * Adds a playtest skin for Commando by building a new SkinDef at catalog start-up from Commando's
 * own model, a custom binary mesh format and two PNG textures in the plugin folder. Awake records
 * the folder and instance, then injects this class as a dependency of SkinCatalog so that the
 * BodyCatalog initializer below runs before skins are cataloged. InitializeSkin steps
 * RegisterAsync one frame at a time, logging any exception and letting start-up go on without the
 * skin. RegisterAsync loads any missing base assets through Addressables under a 45-second
 * deadline. It reads the body and both pistol meshes, bakes the pistols into static meshes and
 * appends the skin to the model's ModelSkinController. SyncDisplaySkins later copies the finished
 * skin list onto the character-select display model, but only once the registered flag is set.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using BepInEx;
using RoR2;
using RoR2.UI.MainMenu;
using R2API.Utils;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Rendering;

namespace RalvaLioCommandoE6 {

[BepInPlugin(Guid, "Quartermaster Playtest", Version)]
[BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
public sealed class QuartermasterPlaytest : BaseUnityPlugin {
    public const string Guid = "ralvalio.commando.e6", Version = "0.1.2";
    /// <summary>
    /// Set in Awake; the static initializer reaches all plugin state through it and does nothing if
    /// it is unset.
    /// </summary>
    private static QuartermasterPlaytest instance;
    /// <summary>
    /// Every Addressables load started by RegisterAsync is added here, so the plugin holds each
    /// handle for its lifetime.
    /// </summary>
    private readonly List<AsyncOperationHandle> retainedAssets = new List<AsyncOperationHandle>();
    /// <summary>
    /// Real-time limit shared by every wait loop in RegisterAsync, checked through
    /// CheckLoadDeadline.
    /// </summary>
    private float registrationDeadline;
    /// <summary>
    /// registered becomes true only as the last step of a successful RegisterAsync, and
    /// SyncDisplaySkins does nothing until then.
    /// </summary>
    string folder; SkinDef skin; Mesh mesh; Material material; GameObject modelPrefab; int rendererIndex; bool registered;

    void Awake() {
        folder = Path.GetDirectoryName(Info.Location);
        instance = this;
        SystemInitializerInjector.InjectDependency(typeof(SkinCatalog), typeof(QuartermasterPlaytest));
        // Both events call the same method; running it twice just replaces the display skin array
        // again.
        RoR2Application.onLoad += SyncDisplaySkins;
        MainMenuController.OnMainMenuInitialised += SyncDisplaySkins;
    }
    [SystemInitializer(typeof(BodyCatalog))]
    static IEnumerator InitializeSkin() {
        if (!instance) yield break;
        // realtimeSinceStartup ignores time scale, so the 45 seconds are wall-clock time from the
        // start of registration.
        instance.registrationDeadline = Time.realtimeSinceStartup + 45f;
        var routine = instance.RegisterAsync();
        // C# forbids yield inside a try that has a catch, so each MoveNext is wrapped here and the
        // yield sits outside it; one frame passes per step of RegisterAsync.
        while (true) {
            bool moveNext;
            try { moveNext = routine.MoveNext(); }
            catch (Exception x) { instance.Logger.LogError("RALVALIO_COMMANDO_E6_REGISTRATION_FAILED: " + x); break; }
            if (!moveNext) break;
            yield return null;
        }
        (routine as IDisposable)?.Dispose();
    }
    IEnumerator RegisterAsync() {
        Logger.LogInfo("RALVALIO_COMMANDO_E6_REGISTRATION_BEGIN async loader " + Version);
        var body = BodyCatalog.FindBodyPrefab("CommandoBody");
        if (!body) throw new InvalidOperationException("CommandoBody is missing.");
        modelPrefab = body.GetComponent<ModelLocator>().modelTransform.gameObject;
        var controller = modelPrefab.GetComponent<ModelSkinController>();
        // The first skin is the default one; it supplies the base renderer settings and becomes
        // the new skin's base skin.
        var defaultSkin = controller.skins[0];
        SkinDefParams baseParams = defaultSkin.skinDefParams;
        // Skin parameters may exist only as an Addressables reference, in which case they are
        // loaded and polled each frame against the deadline.
        if (!baseParams && defaultSkin.skinDefParamsAddress != null && defaultSkin.skinDefParamsAddress.RuntimeKeyIsValid()) {
            AsyncOperationHandle<SkinDefParams> paramsLoad = Addressables.LoadAssetAsync<SkinDefParams>(defaultSkin.skinDefParamsAddress.RuntimeKey);
            retainedAssets.Add(paramsLoad);
            while (!paramsLoad.IsDone) {
                CheckLoadDeadline("skin parameters");
                yield return null;
            }
            baseParams = paramsLoad.Result;
        }
        if (!baseParams) throw new InvalidOperationException("Commando's base skin parameters are unavailable.");
        var renderers = modelPrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        // The body renderer is picked as the one with 78 bones including one named head; First
        // throws if none matches, which ends registration through the caller's catch.
        var target = renderers.First(r => r.bones.Length == 78 && r.bones.Any(b => b && b.name == "head"));
        rendererIndex = Array.IndexOf(renderers, target);
        Mesh reference = target.sharedMesh;
        // The prefab renderer may carry no mesh of its own, so the default skin's mesh
        // replacement, or its address, provides the reference mesh.
        if (!reference) {
            var originalReplacement = baseParams.meshReplacements.First(r => r.renderer == target);
            reference = originalReplacement.mesh;
            if (!reference) {
                AsyncOperationHandle<Mesh> referenceLoad = Addressables.LoadAssetAsync<Mesh>(originalReplacement.meshAddress.RuntimeKey);
                retainedAssets.Add(referenceLoad);
                while (!referenceLoad.IsDone) {
                    CheckLoadDeadline("reference mesh");
                    yield return null;
                }
                reference = referenceLoad.Result;
            }
        }
        // Bind poses must match the bones one to one, because ReadMesh copies them unchanged and
        // the pistol baking indexes them by bone index.
        if (!reference || reference.bindposes.Length != target.bones.Length)
            throw new InvalidOperationException("The installed Commando bind pose does not match the renderer.");
        var baseInfo = baseParams.rendererInfos.First(r => r.renderer == target);
        Material baseMaterial = baseInfo.defaultMaterial;
        if (!baseMaterial && baseInfo.defaultMaterialAddress != null) {
            AsyncOperationHandle<Material> materialLoad = Addressables.LoadAssetAsync<Material>(baseInfo.defaultMaterialAddress.RuntimeKey);
            retainedAssets.Add(materialLoad);
            while (!materialLoad.IsDone) {
                CheckLoadDeadline("material");
                yield return null;
            }
            baseMaterial = materialLoad.Result;
        }
        // If the base material can be found neither directly nor by address, the renderer's
        // current material is used instead.
        if (!baseMaterial) baseMaterial = target.sharedMaterial;
        if (!baseMaterial || !baseMaterial.shader)
            throw new InvalidOperationException("Commando's game shader is unavailable.");
        // Guards against adding a second copy of the skin if registration runs again on the same
        // model.
        if (controller.skins.Any(s => s && s.name == "skinRalvaLioCommandoE6"))
            throw new InvalidOperationException("Quartermaster already registered.");
        mesh = ReadMesh(Path.Combine(folder, "assets", "body.meshbin"), target, reference); mesh.name = "RalvaLioCommandoE6_Body";
        // Copying the base material keeps Commando's game shader; only the textures and shader
        // parameters set below are changed.
        material = new Material(baseMaterial) { name = "matRalvaLioCommandoE6" };
        material.SetTexture("_MainTex", ReadTexture("assets/albedo-spec.png", false));
        material.SetTexture("_NormalTex", ReadTexture("assets/normal.png", true));
        material.SetColor("_Color", Color.white); material.SetFloat("_NormalStrength", .5f);
        material.SetFloat("_Smoothness", .28f); material.SetFloat("_SpecularStrength", .5f);
        material.SetFloat("_SpecularExponent", 8f); material.SetFloat("_EmPower", 0f);
        material.SetTexture("_EmTex", Texture2D.blackTexture); material.DisableKeyword("LIMBREMOVAL");
        material.SetFloat("_LimbRemovalOn", 0f);

        var infos = new List<CharacterModel.RendererInfo>();
        var replacements = new List<SkinDefParams.MeshReplacement>();
        var targetInfo = baseInfo; targetInfo.defaultMaterial = material; targetInfo.defaultMaterialAddress = new AssetReferenceT<Material>("");
        infos.Add(targetInfo);
        replacements.Add(new SkinDefParams.MeshReplacement { renderer = target, mesh = mesh, meshAddress = new AssetReferenceT<Mesh>("") });
        foreach (string side in new[] { "l", "r" }) {
            // Single throws unless exactly one MeshRenderer sits under a parent named gun.l or
            // gun.r respectively.
            var gun = modelPrefab.GetComponentsInChildren<MeshRenderer>(true).Single(r => r.transform.parent && r.transform.parent.name == "gun." + side);
            if (!gun.GetComponent<MeshFilter>()) throw new InvalidOperationException("Native pistol MeshFilter missing.");
            // Pistol files are read against the body renderer, so their bone indices refer to the
            // body's bones used in the skinning matrices below.
            var pistolMesh = ReadMesh(Path.Combine(folder, "assets", "pistol-" + side + ".meshbin"), target, reference);
            pistolMesh.name = "RalvaLioCommandoE6_Pistol_" + side;
            // A plain renderer ignores bone weights and bind poses, so each vertex is skinned once,
            // at the model's pose, into the gun's own space.
            var binds = reference.bindposes;
            // Each matrix takes a vertex from bind space into world space at the bone's current
            // pose, then into the gun's local space; a missing bone gives a zero matrix, so weight
            // on it adds nothing.
            var skinning = target.bones.Select((b, i) => b ? gun.transform.worldToLocalMatrix * b.localToWorldMatrix * binds[i] : Matrix4x4.zero).ToArray();
            var points = pistolMesh.vertices; var pointNormals = pistolMesh.normals; var pointWeights = pistolMesh.boneWeights;
            for (int v = 0; v < points.Length; v++) {
                var w = pointWeights[v]; var blend = new Matrix4x4();
                // Linear blend of the four bone matrices, entry by entry: weights 0.75 and 0.25 on
                // bones a and b give 0.75·Ma + 0.25·Mb.
                for (int j = 0; j < 16; j++) blend[j] = skinning[w.boneIndex0][j] * w.weight0 + skinning[w.boneIndex1][j] * w.weight1 + skinning[w.boneIndex2][j] * w.weight2 + skinning[w.boneIndex3][j] * w.weight3;
                // Normals use only the rotation and scale part and are renormalized, since
                // blending and scaling change their length.
                points[v] = blend.MultiplyPoint3x4(points[v]); pointNormals[v] = blend.MultiplyVector(pointNormals[v]).normalized;
            }
            // Bounds and tangents are rebuilt because every vertex and normal has moved.
            pistolMesh.vertices = points; pistolMesh.normals = pointNormals; pistolMesh.RecalculateBounds(); pistolMesh.RecalculateTangents();
            CharacterModel.RendererInfo gunInfo = baseParams.rendererInfos.First(r => r.renderer == gun);
            gunInfo.defaultMaterial = material; gunInfo.defaultMaterialAddress = new AssetReferenceT<Material>("");
            infos.Add(gunInfo);
            replacements.Add(new SkinDefParams.MeshReplacement { renderer = gun, mesh = pistolMesh, meshAddress = new AssetReferenceT<Mesh>("") });
        }
        var skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
        skinParams.name = "paramsRalvaLioCommandoE6"; skinParams.rendererInfos = infos.ToArray(); skinParams.meshReplacements = replacements.ToArray();
        skin = ScriptableObject.CreateInstance<SkinDef>(); skin.name = "skinRalvaLioCommandoE6";
        skin.nameToken = "RALVALIO_COMMANDO_E6_NAME";
        R2API.LanguageAPI.Add(skin.nameToken, "Commando - Quartermaster (Playtest)");
        skin.icon = CreateIcon(new[] { new Color32(187,154,100,255), new Color32(58,66,65,255), new Color32(202,175,126,255), new Color32(40,45,49,255) });
        skin.unlockableDef = null;
        skin.rootObject = modelPrefab; skin.baseSkins = new[] { defaultSkin }; skin.skinDefParams = skinParams;
        // Appending keeps the default skin at index 0 and gives the new skin the next index.
        controller.skins = controller.skins.Concat(new[] { skin }).ToArray(); registered = true;
        Logger.LogInfo("RALVALIO_COMMANDO_E6_REGISTERED count=1 revision=003 unlocked=true version=" + Version);
    }

    static Sprite CreateIcon(Color32[] colors) {
        var texture = new Texture2D(64,64,TextureFormat.RGBA32,false); var pixels=new Color32[64*64];
        // The two diagonals split the square into four triangles, so (x=32,y=0) gets colors[3],
        // (0,32) colors[1], (63,32) colors[2] and (32,63) colors[0]; a 2-pixel frame and
        // 3-pixel-wide diagonals are dark gray.
        for (int y=0;y<64;y++) for (int x=0;x<64;x++) { int panel=y>x?(y<=63-x?1:0):(y>63-x?2:3); pixels[y*64+x]=x<2||x>61||y<2||y>61||Math.Abs(y-x)<2||Math.Abs(y-(63-x))<2?new Color32(48,48,48,255):colors[panel]; }
        texture.SetPixels32(pixels); texture.Apply(false,true); return Sprite.Create(texture,new Rect(0,0,64,64),new Vector2(.5f,.5f));
    }
    void CheckLoadDeadline(string asset) {
        // The TimeoutException rises out of RegisterAsync and is caught and logged by
        // InitializeSkin, which stops registration.
        if (Time.realtimeSinceStartup > registrationDeadline)
            throw new TimeoutException("Stopped loading " + asset + "; continuing startup without the skin.");
    }
    void SyncDisplaySkins() {
        if (!registered) return;
        // Commando's survivor entry is found by its body prefab name; if it, its display prefab or
        // a CharacterModel is absent, the display is left unchanged.
        var survivor = SurvivorCatalog.allSurvivorDefs.FirstOrDefault(s => s && s.bodyPrefab && s.bodyPrefab.name == "CommandoBody");
        if (!survivor || !survivor.displayPrefab) return;
        var display = survivor.displayPrefab.GetComponentInChildren<CharacterModel>(true);
        if (!display) return;
        var modelController = display.GetComponent<ModelSkinController>() ?? display.gameObject.AddComponent<ModelSkinController>();
        // The display gets its own copy of the array, so later changes to either array leave the
        // other unchanged.
        modelController.skins = (SkinDef[])modelPrefab.GetComponent<ModelSkinController>().skins.Clone();
        Logger.LogInfo("RALVALIO_COMMANDO_E6_DISPLAY_READY skins=" + modelController.skins.Length);
    }
    /// <summary>
    /// The texture starts at 2×2 and LoadImage resizes it to the PNG; linear is set for the normal
    /// map, and mipmaps plus trilinear filtering come from the constructor and settings.
    /// </summary>
    Texture2D ReadTexture(string name,bool linear) { var texture=new Texture2D(2,2,TextureFormat.RGBA32,true,linear); texture.name=name; texture.anisoLevel=4; texture.filterMode=FilterMode.Trilinear; if(!ImageConversion.LoadImage(texture,File.ReadAllBytes(Path.Combine(folder,name)),false)) throw new InvalidDataException("Cannot decode "+name); return texture; }
    Mesh ReadMesh(string path,SkinnedMeshRenderer renderer,Mesh reference) {
        // File layout: "PWE1", vertex, index and bone counts as int32, length-prefixed UTF-8 bone
        // names, per vertex 8 floats, 4 int32 bone indices and 4 float weights, then int32
        // triangle indices and nothing after.
        using(var r=new BinaryReader(File.OpenRead(path))) {
            if(new string(r.ReadChars(4))!="PWE1") throw new InvalidDataException("Invalid mesh signature.");
            int vertexCount=r.ReadInt32(), indexCount=r.ReadInt32(), boneCount=r.ReadInt32();
            // Bone count must equal the 78-bone renderer; index count must form whole triangles,
            // so 9 passes and 10 fails.
            if(vertexCount<3||vertexCount>200000||indexCount<3||indexCount>1200000||indexCount%3!=0||boneCount!=78) throw new InvalidDataException("Invalid mesh dimensions.");
            var boneMap=new int[boneCount];
            for(int i=0;i<boneCount;i++) {
                int nameLength=r.ReadInt32(); if(nameLength<1||nameLength>128) throw new InvalidDataException("Invalid bone name.");
                string name=Encoding.UTF8.GetString(r.ReadBytes(nameLength));
                // Maps each file bone to the renderer bone of the same name, so the file's bone
                // order need not match the renderer's.
                boneMap[i]=Array.FindIndex(renderer.bones,t=>t&&t.name==name);
                if(boneMap[i]<0) throw new InvalidDataException("Missing reference bone: "+name);
            }
            var vertices=new Vector3[vertexCount]; var normals=new Vector3[vertexCount]; var uvs=new Vector2[vertexCount]; var weights=new BoneWeight[vertexCount];
            for(int v=0;v<vertexCount;v++) {
                vertices[v]=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle()); normals[v]=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle()); uvs[v]=new Vector2(r.ReadSingle(),r.ReadSingle());
                int[] bones=new int[4]; for(int k=0;k<4;k++) { int source=r.ReadInt32(); if(source<0||source>=boneCount) throw new InvalidDataException("Bone out of range."); bones[k]=boneMap[source]; }
                float[] sourceWeights=new float[4]; for(int k=0;k<4;k++) sourceWeights[k]=r.ReadSingle();
                // Weights must be finite, non-negative and sum to 1 within 0.002, so 0.5, 0.3,
                // 0.2, 0.001 passes and 0.5, 0.5, 0.1, 0 fails.
                if(sourceWeights.Any(float.IsNaN)||sourceWeights.Any(float.IsInfinity)||sourceWeights.Any(n=>n<0)||Math.Abs(sourceWeights.Sum()-1)>.002f) throw new InvalidDataException("Invalid skin weight.");
                if(!Finite(vertices[v])||!Finite(normals[v])) throw new InvalidDataException("Non-finite vertex.");
                weights[v]=new BoneWeight{boneIndex0=bones[0],boneIndex1=bones[1],boneIndex2=bones[2],boneIndex3=bones[3],weight0=sourceWeights[0],weight1=sourceWeights[1],weight2=sourceWeights[2],weight3=sourceWeights[3]};
            }
            var triangles=new int[indexCount]; for(int i=0;i<indexCount;i++) { triangles[i]=r.ReadInt32(); if(triangles[i]<0||triangles[i]>=vertexCount) throw new InvalidDataException("Triangle out of range."); }
            if(r.BaseStream.Position!=r.BaseStream.Length) throw new InvalidDataException("Unexpected trailing mesh data.");
            // 16-bit indices reach only 65535, so a 70000-vertex mesh switches to 32-bit indices.
            var output=new Mesh { name="CommandoQuartermasterPlaytest", indexFormat=vertexCount>65535?IndexFormat.UInt32:IndexFormat.UInt16, vertices=vertices, normals=normals, uv=uvs, boneWeights=weights, bindposes=reference.bindposes, triangles=triangles };
            output.RecalculateBounds(); output.RecalculateTangents(); return output;
        }
    }
    /// <summary>
    /// Any NaN or infinite component makes the sum NaN or infinite; finite components whose sum
    /// overflows are rejected as well.
    /// </summary>
    static bool Finite(Vector3 v) { return !(float.IsNaN(v.x+v.y+v.z)||float.IsInfinity(v.x+v.y+v.z)); }
}
}
