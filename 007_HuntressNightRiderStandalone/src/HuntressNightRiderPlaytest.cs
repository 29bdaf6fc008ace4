/*
 * Adds a custom Huntress skin at game startup and copies it onto the character-select display
 * model. Awake records the plugin folder and orders this type's initializer ahead of the skin
 * catalog. InitializeSkin then steps RegisterAsync one frame at a time under a 45-second deadline,
 * logging any exception and letting startup continue. RegisterAsync finds the Huntress model and
 * loads its base parameters, reference mesh and material through Addressables when needed. It
 * builds a mesh, material, icon and SkinDef for each design from files under the plugin folder,
 * then appends them. SyncDisplaySkins runs on load and on main menu setup, and acts only after
 * registration has finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.UI.MainMenu;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace HuntressNightRiderStandalone;

[BepInPlugin(Guid, "Huntress Night Rider Playtest", Version)]
[BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
public sealed class HuntressNightRiderPlaytest : BaseUnityPlugin
{
    public const string Guid = "ralvalio.huntress.e2";
    public const string Version = "0.1.4";
    /// <summary>
    /// Set in Awake and read by the static initializer, which does nothing if Awake has not run.
    /// </summary>
    static HuntressNightRiderPlaytest instance;
    /// <summary>
    /// Absolute realtime in seconds; CheckLoadDeadline throws once the clock passes it.
    /// </summary>
    float registrationDeadline;
    string folder;
    SkinDef skin;
    Mesh mesh;
    Material material;
    GameObject modelPrefab;
    int rendererIndex;
    /// <summary>
    /// Becomes true only after the new skins are appended, and gates SyncDisplaySkins.
    /// </summary>
    bool registered;

    void Awake()
    {
        folder = Path.GetDirectoryName(Info.Location);
        instance = this;
        // Makes SkinCatalog's initialization depend on this type, so InitializeSkin's work is
        // ordered before the skin catalog is built.
        SystemInitializerInjector.InjectDependency(typeof(SkinCatalog), typeof(HuntressNightRiderPlaytest));
        // Either hook can fire before registration finishes; SyncDisplaySkins then returns early,
        // and the other hook gives a later chance.
        RoR2Application.onLoad += SyncDisplaySkins;
        MainMenuController.OnMainMenuInitialised += SyncDisplaySkins;
    }

    /// <summary>
    /// Slug names the folder under skins and suffixes asset names and the language token; Colors
    /// fills the four icon quadrants.
    /// </summary>
    sealed class Design { public string Slug, Name; public Color32[] Colors; public Design(string slug,string name,Color32[] colors){Slug=slug;Name=name;Colors=colors;} }
    static readonly Design[] Designs =
    {
        new("night-rider","Huntress - Night Rider (Playtest)", new[]{new Color32(86,91,78,255),new Color32(42,47,51,255),new Color32(151,160,160,255),new Color32(60,153,146,255)})
    };

    /// <summary>
    /// Runs after BodyCatalog is initialized, because RegisterAsync looks up the Huntress body
    /// prefab there.
    /// </summary>
    [SystemInitializer(typeof(BodyCatalog))]
    static IEnumerator InitializeSkin()
    {
        if (!instance) yield break;
        instance.registrationDeadline = Time.realtimeSinceStartup + 45;
        var routine = instance.RegisterAsync();
        while (true)
        {
            bool next;
            // MoveNext sits inside try because C# allows no yield inside a try with a catch; a
            // thrown load or validation error is logged and ends registration without stopping
            // startup.
            try { next = routine.MoveNext(); }
            catch (Exception error) { instance.Logger.LogError("RALVALIO_HUNTRESS_E2_REGISTRATION_FAILED: " + error); break; }
            if (!next) break;
            // Waits one frame for each step RegisterAsync yields; the yielded value itself is
            // ignored.
            yield return null;
        }
        (routine as IDisposable)?.Dispose();
    }

    /// <summary>
    /// Addressables handles for the loaded base assets, kept for the plugin's lifetime; none is
    /// released here.
    /// </summary>
    readonly List<AsyncOperationHandle> retainedAssets = new();

    IEnumerator RegisterAsync()
    {
        Logger.LogInfo("RALVALIO_HUNTRESS_E2_REGISTRATION_BEGIN async loader " + Version);
        var prefab = BodyCatalog.FindBodyPrefab("HuntressBody");
        if (!prefab) throw new InvalidOperationException("HuntressBody is missing.");
        modelPrefab = prefab.GetComponent<ModelLocator>().modelTransform.gameObject;
        var controller = modelPrefab.GetComponent<ModelSkinController>();
        // If a skin with this name is already on the controller, registration ends so the skin is
        // not added twice.
        if (controller.skins.Any(s => s && s.name == "skinHuntressNightRiderPlaytest_night-rider")) yield break;
        // The first skin is the base: its parameters supply the renderer info, and it becomes the
        // new skin's base skin.
        var baseSkin = controller.skins[0];
        var baseParams = baseSkin.skinDefParams;
        if (!baseParams && baseSkin.skinDefParamsAddress != null && baseSkin.skinDefParamsAddress.RuntimeKeyIsValid())
        {
            var operation = Addressables.LoadAssetAsync<SkinDefParams>(baseSkin.skinDefParamsAddress.RuntimeKey);
            retainedAssets.Add(operation);
            // The deadline is checked every frame while waiting; a TimeoutException here is caught
            // and logged by InitializeSkin.
            while (!operation.IsDone) { CheckLoadDeadline("skin parameters"); yield return null; }
            baseParams = operation.Result;
        }
        if (!baseParams) throw new InvalidOperationException("Huntress's base skin parameters are unavailable.");
        var renderers = modelPrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        // Needs a renderer named HuntressMesh with exactly 69 bones including head, the same bone
        // count ReadMesh demands; First throws if none matches.
        var target = renderers.First(r => r.name == "HuntressMesh" && r.bones.Length == 69 && r.bones.Any(b => b && b.name == "head"));
        rendererIndex = Array.IndexOf(renderers, target);
        var reference = target.sharedMesh;
        // With no shared mesh on the renderer, the mesh comes from the base skin's replacement for
        // that renderer, loaded by address if not already set.
        if (!reference)
        {
            var first = baseParams.meshReplacements.First(r => r.renderer == target);
            reference = first.mesh;
            if (!reference)
            {
                var operation = Addressables.LoadAssetAsync<Mesh>(first.meshAddress.RuntimeKey);
                retainedAssets.Add(operation);
                while (!operation.IsDone) { CheckLoadDeadline("reference mesh"); yield return null; }
                reference = operation.Result;
            }
        }
        // The new mesh reuses these bind poses, so their count must equal the renderer's bone
        // count.
        if (!reference || reference.bindposes.Length != target.bones.Length) throw new InvalidOperationException("The installed Huntress bind pose does not match the renderer.");
        var originalInfo = baseParams.rendererInfos.First(r => r.renderer == target);
        var baseMaterial = originalInfo.defaultMaterial;
        if (!baseMaterial && originalInfo.defaultMaterialAddress != null)
        {
            var operation = Addressables.LoadAssetAsync<Material>(originalInfo.defaultMaterialAddress.RuntimeKey);
            retainedAssets.Add(operation);
            while (!operation.IsDone) { CheckLoadDeadline("material"); yield return null; }
            baseMaterial = operation.Result;
        }
        // Falls back to the renderer's own material when the base parameters give none.
        if (!baseMaterial) baseMaterial = target.sharedMaterial;
        if (!baseMaterial || !baseMaterial.shader) throw new InvalidOperationException("Huntress's game shader is unavailable.");

        var prepared = new List<SkinDef>();
        foreach (var design in Designs)
        {
            // Resolves to plugin folder, then skins, then the slug; the texture paths below are
            // relative and ReadTexture prefixes the folder.
            var directory = Path.Combine(folder, "skins", design.Slug);
            // The mesh, material and skin fields are overwritten per design and end up holding the
            // last one built.
            mesh = ReadMesh(Path.Combine(directory, "model.meshbin"), target, reference);
            mesh.name = "HuntressNightRiderPlaytest_" + design.Slug;
            material = new Material(baseMaterial) { name = "matHuntressNightRiderPlaytest_" + design.Slug };
            // Albedo loads as sRGB and the normal map as linear data, per the second argument.
            material.SetTexture("_MainTex", ReadTexture(Path.Combine("skins", design.Slug, "albedo-spec.png"), false));
            material.SetTexture("_NormalTex", ReadTexture(Path.Combine("skins", design.Slug, "normal.png"), true));
            material.SetColor("_Color", Color.white);
            material.SetFloat("_NormalStrength", 0);
            material.SetFloat("_Smoothness", .28f);
            material.SetFloat("_SpecularStrength", .5f);
            material.SetFloat("_SpecularExponent", 8);
            material.SetFloat("_EmPower", 0);
            material.SetTexture("_EmTex", Texture2D.blackTexture);
            // Turns limb removal off on the copied material through both its keyword and its float
            // property.
            material.DisableKeyword("LIMBREMOVAL");
            material.SetFloat("_LimbRemovalOn", 0);
            var info = originalInfo;
            info.defaultMaterial = material;
            info.defaultMaterialAddress = new AssetReferenceT<Material>("");
            var parameters = ScriptableObject.CreateInstance<SkinDefParams>();
            parameters.rendererInfos = new[] { info };
            var replacements = new List<SkinDefParams.MeshReplacement> { new SkinDefParams.MeshReplacement { renderer = target, mesh = mesh, meshAddress = new AssetReferenceT<Mesh>("") } };
            // Bow and scarf renderers get a zero-vertex mesh, so they draw nothing under this
            // skin.
            foreach (var hidden in renderers.Where(r => r.name is "BowMesh" or "HuntressScarfMesh"))
            {
                var emptyMesh = new Mesh { name = "HuntressNightRiderPlaytest_hidden_" + hidden.name };
                emptyMesh.vertices = new Vector3[0];
                emptyMesh.triangles = new int[0];
                replacements.Add(new SkinDefParams.MeshReplacement { renderer = hidden, mesh = emptyMesh, meshAddress = new AssetReferenceT<Mesh>("") });
            }
            parameters.meshReplacements = replacements.ToArray();
            skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skinHuntressNightRiderPlaytest_" + design.Slug;
            // For slug night-rider this yields RALVALIO_HUNTRESS_E2_NIGHT_RIDER.
            skin.nameToken = "RALVALIO_HUNTRESS_E2_" + design.Slug.ToUpperInvariant().Replace('-', '_');
            LanguageAPI.Add(skin.nameToken, design.Name);
            skin.icon = CreateIcon(design.Colors);
            // With no unlockable the skin is available without unlocking, matching the
            // unlocked=true log.
            skin.unlockableDef = null;
            skin.rootObject = modelPrefab;
            skin.baseSkins = new[] { baseSkin };
            skin.skinDefParams = parameters;
            prepared.Add(skin);
            Logger.LogInfo("RALVALIO_HUNTRESS_E2_PREPARED name=" + design.Name + " vertices=" + mesh.vertexCount + " triangles=" + (mesh.triangles.Length / 3) + " unlocked=true");
            // Spreads the work over frames, one design per frame.
            yield return null;
        }
        // Appends to a new array, so existing skin indices are unchanged and the new skins follow
        // them.
        controller.skins = controller.skins.Concat(prepared).ToArray();
        registered = true;
        Logger.LogInfo("RALVALIO_HUNTRESS_E2_REGISTERED count=" + prepared.Count + " version=" + Version);
    }

    static Sprite CreateIcon(Color32[] colors)
    {
        var texture = new Texture2D(64,64,TextureFormat.RGBA32,false);
        var pixels = new Color32[4096];
        for (var y=0;y<64;y++) for (var x=0;x<64;x++)
        {
            // The two diagonals cut the square into four triangles: 0 when y is high, 1 when x is
            // low, 2 when x is high, 3 when y is low; for example x=0, y=32 gives 1.
            var quadrant=y>x ? (y <= 63-x ? 1 : 0) : (y > 63-x ? 2 : 3);
            pixels[y*64+x] = x<2||x>61||y<2||y>61||Math.Abs(x-y)<2||Math.Abs(x - (63-y))<2 ? new Color32(48,48,48,255) : colors[quadrant];
        }
        texture.SetPixels32(pixels);
        // Uploads without mipmaps and drops the CPU-side pixel copy.
        texture.Apply(false, true);
        return Sprite.Create(texture, new Rect(0,0,64,64), new Vector2(.5f,.5f));
    }

    void CheckLoadDeadline(string asset)
    {
        if (Time.realtimeSinceStartup > registrationDeadline)
            throw new TimeoutException("Stopped loading " + asset + "; continuing startup without the skin.");
    }

    /// <summary>
    /// Gives the display prefab the same skin list as the body's model, adding a skin controller if
    /// it has none.
    /// </summary>
    void SyncDisplaySkins()
    {
        if (!registered) return;
        var survivor = SurvivorCatalog.allSurvivorDefs.FirstOrDefault(s => s && s.bodyPrefab && s.bodyPrefab.name == "HuntressBody");
        if (!survivor || !survivor.displayPrefab) return;
        var model = survivor.displayPrefab.GetComponentInChildren<CharacterModel>(true);
        if (!model) return;
        var controller = model.GetComponent<ModelSkinController>() ?? model.gameObject.AddComponent<ModelSkinController>();
        // Copies the array, so later replacement of the body's array does not change this list.
        controller.skins = (SkinDef[])modelPrefab.GetComponent<ModelSkinController>().skins.Clone();
        Logger.LogInfo("RALVALIO_HUNTRESS_E2_DISPLAY_READY skins=" + controller.skins.Length);
    }

    Texture2D ReadTexture(string name, bool linear)
    {
        // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded image and
        // keeps it readable.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = name, anisoLevel = 4, filterMode = FilterMode.Trilinear };
        if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(Path.Combine(folder, name)), false)) throw new InvalidDataException("Cannot decode " + name);
        return texture;
    }

    /// <summary>
    /// Reads the binary mesh: signature, vertex, index and bone counts, bone names, per-vertex
    /// position, normal, UV, four bone indices and four weights, then the triangle indices, all
    /// through BinaryReader.
    /// </summary>
    Mesh ReadMesh(string path, SkinnedMeshRenderer renderer, Mesh reference)
    {
        using var reader = new BinaryReader(File.OpenRead(path));
        if (new string(reader.ReadChars(4)) != "HEP1") throw new InvalidDataException("Invalid mesh signature.");
        int vertexCount=reader.ReadInt32(), indexCount=reader.ReadInt32(), boneCount=reader.ReadInt32();
        // Caps sizes before allocating arrays; exactly 69 bones is required, matching the renderer
        // chosen in RegisterAsync.
        if (vertexCount<3||vertexCount>200000||indexCount<3||indexCount>1200000||indexCount%3!=0||boneCount!=69) throw new InvalidDataException("Invalid mesh dimensions.");
        var map=new int[boneCount];
        for (int i=0;i<boneCount;++i)
        {
            int length=reader.ReadInt32(); if(length<1||length>128)throw new InvalidDataException("Invalid bone name.");
            string name=Encoding.UTF8.GetString(reader.ReadBytes(length));
            // Maps the file's bone order to the renderer's bone order by name; an unknown name
            // aborts the load.
            map[i]=Array.FindIndex(renderer.bones,t=>t&&t.name==name); if(map[i]<0)throw new InvalidDataException("Missing reference bone: "+name);
        }
        var vertices=new Vector3[vertexCount];var normals=new Vector3[vertexCount];var uvs=new Vector2[vertexCount];var weights=new BoneWeight[vertexCount];
        for(int v=0;v<vertexCount;v++)
        {
            vertices[v]=new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());normals[v]=new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());uvs[v]=new Vector2(reader.ReadSingle(),reader.ReadSingle());
            // Each file bone index is range-checked and then translated through the map.
            var bones=new int[4];for(int j=0;j<4;j++){int b=reader.ReadInt32();if(b<0||b>=boneCount)throw new InvalidDataException("Bone out of range.");bones[j]=map[b];}
            var values=new float[4];for(int j=0;j<4;j++)values[j]=reader.ReadSingle();
            // Weights must be finite and non-negative and sum to 1 within 0.002; for example 0.5,
            // 0.3, 0.2, 0 passes, while 0.5, 0.4, 0, 0 fails.
            if(values.Any(n=>float.IsNaN(n)||float.IsInfinity(n)||n<0)||Math.Abs(values.Sum()-1)>.002f)throw new InvalidDataException("Invalid skin weight.");
            if(!Finite(vertices[v])||!Finite(normals[v]))throw new InvalidDataException("Non-finite vertex.");
            weights[v]=new BoneWeight{boneIndex0=bones[0],boneIndex1=bones[1],boneIndex2=bones[2],boneIndex3=bones[3],weight0=values[0],weight1=values[1],weight2=values[2],weight3=values[3]};
        }
        var triangles=new int[indexCount];for(int i=0;i<indexCount;i++){triangles[i]=reader.ReadInt32();if(triangles[i]<0||triangles[i]>=vertexCount)throw new InvalidDataException("Triangle out of range.");}
        // Every byte must be consumed, so a file with extra or misaligned data is rejected.
        if(reader.BaseStream.Position!=reader.BaseStream.Length)throw new InvalidDataException("Unexpected trailing mesh data.");
        // Indices switch to 32-bit above 65535 vertices; the name set here is replaced in
        // RegisterAsync.
        var output=new Mesh{name="CommandoHuntressNightRiderPlaytest",indexFormat=vertexCount>65535?IndexFormat.UInt32:IndexFormat.UInt16,vertices=vertices,normals=normals,uv=uvs,boneWeights=weights,bindposes=reference.bindposes,triangles=triangles};
        output.RecalculateBounds();output.RecalculateTangents();return output;
    }
    /// <summary>
    /// Tests the sum: a NaN in any component makes it NaN, and an infinity makes it infinite or
    /// NaN, so one check covers all three components.
    /// </summary>
    static bool Finite(Vector3 v)=>!float.IsNaN(v.x+v.y+v.z)&&!float.IsInfinity(v.x+v.y+v.z);
}
