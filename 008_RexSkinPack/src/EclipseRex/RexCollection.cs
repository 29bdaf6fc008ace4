/*
 * Adds one extra skin to the TreebotBody survivor's model and mirrors it onto the survivor's menu
 * display model. Awake stores the plugin instance and its folder. It also makes SkinCatalog's
 * initialization depend on this class, and hooks SyncDisplay to the load and main-menu events.
 * When the body catalog is ready, InitializeSkins steps the Register coroutine frame by frame
 * under a 45-second deadline, logging and stopping on any exception. Register builds a material, a
 * mesh from RexRigDefinition.Read, the skin parameters and a SkinDef, appends the skin to the
 * model's controller and sets the registered flag. Only after that flag is set does SyncDisplay
 * copy the skin list to the display model.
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

namespace EclipseRex
{
[BepInPlugin(Guid, "REX Eclipse Collection", Version)]
[BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
public sealed class RexCollection : BaseUnityPlugin
{
    public const string Guid = "ralvalio.rex.collection";
    public const string Version = "0.1.2";
    /// <summary>
    /// Set in Awake so the static initializer can reach the plugin; InitializeSkins does nothing if
    /// no instance exists yet.
    /// </summary>
    private static RexCollection instance;
    private string folder;
    /// <summary>
    /// Written by Register and read again by SyncDisplay, which copies this prefab's skin list.
    /// </summary>
    private GameObject modelPrefab;
    /// <summary>
    /// Becomes true only at the very end of Register, so a failed or timed-out registration leaves
    /// SyncDisplay inert.
    /// </summary>
    private bool registered;
    /// <summary>
    /// Absolute realtime limit, set once in InitializeSkins, that every asset wait in Register
    /// checks.
    /// </summary>
    private float deadline;
    /// <summary>
    /// Keeps the addressable load handles created during Register referenced by the plugin.
    /// </summary>
    private readonly List<AsyncOperationHandle> retained = new List<AsyncOperationHandle>();

    private void Awake()
    {
        instance = this;
        folder = Path.GetDirectoryName(Info.Location);
        SystemInitializerInjector.InjectDependency(typeof(SkinCatalog), typeof(RexCollection));
        // Either event may fire before or after registration; SyncDisplay returns early until
        // registration is done, and running it again only recopies the list.
        RoR2Application.onLoad += SyncDisplay;
        MainMenuController.OnMainMenuInitialised += SyncDisplay;
    }

    /// <summary>
    /// Runs after BodyCatalog so TreebotBody can be found; the IEnumerator return lets the
    /// initializer span several frames while assets load.
    /// </summary>
    [SystemInitializer(typeof(BodyCatalog))]
    private static IEnumerator InitializeSkins()
    {
        if (!instance) yield break;
        instance.deadline = Time.realtimeSinceStartup + 45f;
        IEnumerator routine = instance.Register();
        while (true)
        {
            bool entered;
            // C# forbids yield return inside a try with a catch, so the coroutine is advanced
            // manually here to catch each step's exception while still yielding between steps.
            try { entered = routine.MoveNext(); }
            catch (Exception error) { instance.Logger.LogError("ECLIPSE_REX_REGISTRATION_FAILED: " + error); break; }
            if (!entered) break;
            yield return null;
        }
        (routine as IDisposable)?.Dispose();
    }

    private void CheckDeadline()
    {
        // Called only inside the load-polling loops, so the timeout surfaces through MoveNext in
        // InitializeSkins.
        if (Time.realtimeSinceStartup > deadline) throw new TimeoutException("REX asset loading exceeded deadline; continuing without registration");
    }

    private IEnumerator Register()
    {
        GameObject treebot = BodyCatalog.FindBodyPrefab("TreebotBody");
        if (!treebot) throw new InvalidOperationException("TreebotBody missing");
        modelPrefab = treebot.GetComponent<ModelLocator>().modelTransform.gameObject;
        ModelSkinController controller = modelPrefab.GetComponent<ModelSkinController>();
        if (!controller || controller.skins.Length == 0) throw new InvalidOperationException("REX default skin missing");
        // Running registration again aborts here instead of appending a second copy of the skin.
        if (controller.skins.Any(s => s && s.name == "skinEclipseRexPricklyCustomer")) throw new InvalidOperationException("REX E1 already registered");
        // The first skin serves as both the source of native data and the new skin's base skin.
        SkinDef baseSkin = controller.skins[0];
        SkinDefParams source = baseSkin.skinDefParams;
        // The parameters may exist only as an addressable reference; they are then loaded
        // asynchronously and polled once per frame.
        if (!source && baseSkin.skinDefParamsAddress != null && baseSkin.skinDefParamsAddress.RuntimeKeyIsValid())
        {
            AsyncOperationHandle<SkinDefParams> load = Addressables.LoadAssetAsync<SkinDefParams>(baseSkin.skinDefParamsAddress.RuntimeKey);
            retained.Add(load);
            while (!load.IsDone) { CheckDeadline(); yield return null; }
            source = load.Result;
        }
        if (!source) throw new InvalidOperationException("REX skin parameters unavailable");
        SkinnedMeshRenderer[] natives = modelPrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        // Single throws unless exactly one renderer has this name, so a changed hierarchy fails
        // loudly.
        SkinnedMeshRenderer target = natives.Single(r => r.name == "TreebotBotMesh");
        Mesh mesh = target.sharedMesh;
        // The prefab's renderer can lack a mesh; the base skin's replacement for the same
        // renderer, or its addressable, supplies it instead, and First throws if there is none.
        if (!mesh)
        {
            SkinDefParams.MeshReplacement replacement = source.meshReplacements.First(r => r.renderer == target);
            mesh = replacement.mesh;
            if (!mesh && replacement.meshAddress != null && replacement.meshAddress.RuntimeKeyIsValid())
            {
                AsyncOperationHandle<Mesh> load = Addressables.LoadAssetAsync<Mesh>(replacement.meshAddress.RuntimeKey);
                retained.Add(load);
                while (!load.IsDone) { CheckDeadline(); yield return null; }
                mesh = load.Result;
            }
        }
        // The rig must still have 90 bones and 90 bind poses; RexRigDefinition.Read repeats the
        // same check before mapping bones by name.
        if (!mesh || target.bones.Length != 90 || mesh.bindposes.Length != 90) throw new InvalidOperationException("REX native rig layout changed");
        CharacterModel.RendererInfo sourceInfo = source.rendererInfos.First(r => r.renderer == target);
        Material original = sourceInfo.defaultMaterial;
        if (!original && sourceInfo.defaultMaterialAddress != null && sourceInfo.defaultMaterialAddress.RuntimeKeyIsValid())
        {
            AsyncOperationHandle<Material> load = Addressables.LoadAssetAsync<Material>(sourceInfo.defaultMaterialAddress.RuntimeKey);
            retained.Add(load);
            while (!load.IsDone) { CheckDeadline(); yield return null; }
            original = load.Result;
        }
        // The renderer's own shared material is the last fallback when the skin data yields none.
        if (!original) original = target.sharedMaterial;
        if (!original || !original.shader) throw new InvalidOperationException("REX native material unavailable");
        RexRigDefinition rig = RexRigDefinition.Read(Path.Combine(folder, "assets", "body.meshbin"), target, mesh);
        // Copying the native material keeps its shader; only the properties below are overridden.
        Material customer = new Material(original) { name = "matEclipseRexPricklyCustomer009" };
        // LoadImage resizes this 2x2 texture to the PNG's size, and point filtering with clamping
        // keeps flat palette colours from blending.
        Texture2D palette = new Texture2D(2, 2, TextureFormat.RGBA32, true, false) { name = "REX original flat palette", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        if (!ImageConversion.LoadImage(palette, File.ReadAllBytes(Path.Combine(folder, "assets", "albedo-spec.png")), false)) throw new InvalidDataException("REX palette failed to decode");
        customer.SetTexture("_MainTex", palette);
        customer.SetColor("_Color", Color.white);
        // Normal mapping and emission are switched off, and each feature keyword below is disabled
        // together with its matching toggle float.
        customer.SetFloat("_NormalStrength", 0f);
        customer.SetFloat("_Smoothness", .28f);
        customer.SetFloat("_SpecularStrength", .5f);
        customer.SetFloat("_SpecularExponent", 8f);
        customer.SetFloat("_EmPower", 0f);
        customer.SetTexture("_EmTex", Texture2D.blackTexture);
        customer.DisableKeyword("LIMBREMOVAL"); customer.SetFloat("_LimbRemovalOn", 0f);
        customer.DisableKeyword("SPLATMAP"); customer.SetFloat("_SplatmapOn", 0f);
        customer.DisableKeyword("USE_VERTEX_COLORS"); customer.SetFloat("_ColorsOn", 0f);
        customer.DisableKeyword("FORCE_SPEC"); customer.SetFloat("_ForceSpecOn", 0f);
        // This vertexless mesh is assigned to the three secondary native renderers further down,
        // so they draw nothing.
        Mesh empty = new Mesh { name = "EclipseRex_EmptyNativeVisual" };

        // Starts from the native renderer's info so its remaining settings carry over; only the
        // material fields are replaced.
        CharacterModel.RendererInfo customerInfo = sourceInfo;
        customerInfo.defaultMaterial = customer;
        customerInfo.defaultMaterialAddress = new AssetReferenceT<Material>("");
        SkinDefParams skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
        skinParams.name = "paramsEclipseRexPricklyCustomer";
        skinParams.rendererInfos = new[] { customerInfo };
        List<SkinDefParams.MeshReplacement> replacements = new List<SkinDefParams.MeshReplacement>();
        // The main body renderer gets the mesh read from body.meshbin, skinned against that
        // renderer's bones.
        replacements.Add(new SkinDefParams.MeshReplacement { renderer = target, mesh = rig.Mesh, meshAddress = new AssetReferenceT<Mesh>("") });
        foreach (string name in new[] { "TreebotRootMesh", "TreebotLeafletMesh", "TreebotFlowerMesh" })
        {
            SkinnedMeshRenderer native = natives.Single(x => x.name == name);
            replacements.Add(new SkinDefParams.MeshReplacement { renderer = native, mesh = empty, meshAddress = new AssetReferenceT<Mesh>("") });
        }
        skinParams.meshReplacements = replacements.ToArray();
        SkinDef customerSkin = ScriptableObject.CreateInstance<SkinDef>();
        customerSkin.name = "skinEclipseRexPricklyCustomer";
        customerSkin.nameToken = "ECLIPSE_REX_PRICKLY_CUSTOMER_NAME";
        customerSkin.unlockableDef = null;
        customerSkin.rootObject = modelPrefab;
        customerSkin.baseSkins = new[] { baseSkin };
        customerSkin.skinDefParams = skinParams;
        // Icon colour fills the top half of the generated sprite.
        customerSkin.icon = CreateSprite(new Color32(111, 147, 86, 255));
        LanguageAPI.Add(customerSkin.nameToken, "REX - Prickly Customer (Draft)");
        // Records the rig under its generated mesh instance in the static map.
        RexRigDefinition.Registered.Add(rig.Mesh, rig);
        if (!modelPrefab.GetComponent<RexCosmeticRig>()) modelPrefab.AddComponent<RexCosmeticRig>();
        // Concat places the new skin last, so the indexes of existing skins do not change.
        controller.skins = controller.skins.Concat(new[] { customerSkin }).ToArray();
        registered = true;
        Logger.LogInfo("ECLIPSE_REX_REGISTERED collection=" + Version + " members=1 model=009 unlocked=true runtime_validation_pending=true");
    }

    /// <summary>
    /// Builds a 64x64 icon with a 2-pixel dark border, the given colour above row 31 and a fixed
    /// tan below; for example, pixel (10, 40) takes the colour, (10, 10) the tan and (1, 40) the
    /// border.
    /// </summary>
    private static Sprite CreateSprite(Color32 color)
    {
        Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        Color32[] pixels = new Color32[4096];
        for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) pixels[y * 64 + x] = x < 2 || y < 2 || x > 61 || y > 61 ? new Color32(25, 35, 30, 255) : y > 31 ? color : new Color32(184, 116, 75, 255);
        // Apply with true as the second argument makes the texture no longer readable once
        // uploaded.
        texture.SetPixels32(pixels); texture.Apply(false, true);
        return Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f));
    }

    private void SyncDisplay()
    {
        if (!registered) return;
        // Finds the survivor by the body prefab's name and returns quietly if it or its display
        // prefab is absent.
        SurvivorDef survivor = SurvivorCatalog.allSurvivorDefs.FirstOrDefault(s => s && s.bodyPrefab && s.bodyPrefab.name == "TreebotBody");
        if (!survivor || !survivor.displayPrefab) return;
        CharacterModel model = survivor.displayPrefab.GetComponentInChildren<CharacterModel>(true);
        if (!model) return;
        ModelSkinController controller = model.GetComponent<ModelSkinController>() ?? model.gameObject.AddComponent<ModelSkinController>();
        // Cloning gives the display controller its own array holding the same SkinDef objects, so
        // later reassignment on one side does not change the other.
        controller.skins = (SkinDef[])modelPrefab.GetComponent<ModelSkinController>().skins.Clone();
        if (!model.GetComponent<RexCosmeticRig>()) model.gameObject.AddComponent<RexCosmeticRig>();
        Logger.LogInfo("ECLIPSE_REX_DISPLAY_READY skins=" + controller.skins.Length);
    }
    /// <summary>
    /// Unhooks both events so a destroyed plugin is not called back.
    /// </summary>
    private void OnDestroy() { RoR2Application.onLoad -= SyncDisplay; MainMenuController.OnMainMenuInitialised -= SyncDisplay; }
}
}
