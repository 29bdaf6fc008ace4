/*
 * Adds extra skins to the TreebotBody (REX) model. When the game initializes its systems,
 * InitializeSkins hands Register to StartupGuard. Register loads the native mesh, material and
 * transparent shader through Addressables, and builds a rig, materials and an icon for each roster
 * entry from files under the plugin's assets folder. It bakes each SkinDef and then appends all of
 * them to the model's ModelSkinController in a single assignment. A failure or timeout runs
 * Rollback, which undoes only what this plugin published. After registration, SyncDisplay copies
 * the skin array onto the survivor display prefab.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using R2API.Utils;
using RoR2;
using RoR2.UI.MainMenu;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RexSkinPack {

[BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
[BepInIncompatibility("com.rodanius.pineapplerex")]
[BepInPlugin(Guid, "REX Skin Pack", Version)]
public sealed class RexSkinPackPlugin : BaseUnityPlugin {
  public const string Guid = "ralvalio.rex.collection";
  public const string Version = "0.2.1";
  /// <summary>
  /// Set in Awake so the static SystemInitializer method can reach the plugin's state and logger.
  /// </summary>
  static RexSkinPackPlugin instance;

  [Serializable]
  public sealed class MaterialFile {
    public MaterialSpec[] materials;
  }
  [Serializable]
  public sealed class MaterialSpec {
    public string name;
    public bool textured;
    public bool transparent;
    public bool doubleSided;
    public float[] color;
    public float metallic;
    public float roughness;
  }

  string folder;
  GameObject modelPrefab;
  /// <summary>
  /// Every Addressables load handle started by Register, kept for the lifetime of the plugin.
  /// </summary>
  readonly List<AsyncOperationHandle> retained =
      new List<AsyncOperationHandle>();
  /// <summary>
  /// Meshes this plugin added to RexRigDefinition.Registered, so Rollback removes exactly those and
  /// nothing registered elsewhere.
  /// </summary>
  readonly List<Mesh> committedMeshes = new List<Mesh>();
  /// <summary>
  /// Becomes true only after the skin array is published. It blocks a second registration and gates
  /// SyncDisplay.
  /// </summary>
  bool registered;
  /// <summary>
  /// Absolute Time.realtimeSinceStartup value in seconds, checked both by the StartupGuard
  /// predicate and by CheckDeadline.
  /// </summary>
  float deadline;
  /// <summary>
  /// Rollback restores originalSkins only while the controller still holds the committedSkins array
  /// by reference, so a later replacement made by other code is left alone.
  /// </summary>
  ModelSkinController pendingController;
  SkinDef[] originalSkins;
  SkinDef[] committedSkins;
  /// <summary>
  /// Non-null only when this plugin added the RexCosmeticRig itself. A rig that was already present
  /// is never destroyed on rollback.
  /// </summary>
  RexCosmeticRig installedRig;

  void Awake() {
    instance = this;
    folder = Path.GetDirectoryName(Info.Location);
    // Ties SkinCatalog initialization to this class's SystemInitializer, so the pack skins are in
    // the controller before the catalog reads it.
    SystemInitializerInjector.InjectDependency(typeof(SkinCatalog),
                                               typeof(RexSkinPackPlugin));
    // Both events can fire before registration completes; SyncDisplay returns early until then.
    RoR2Application.onLoad += SyncDisplay;
    MainMenuController.OnMainMenuInitialised += SyncDisplay;
  }

  /// <summary>
  /// Runs after BodyCatalog and SurvivorCatalog because Register needs FindBodyPrefab and
  /// allSurvivorDefs.
  /// </summary>
  [SystemInitializer(typeof(BodyCatalog), typeof(SurvivorCatalog))]
  static IEnumerator InitializeSkins() {
    // Without a plugin instance, or once it has registered, there is nothing to register, so the
    // catalog gets an enumerator that finishes at once (a second run would otherwise fail on the
    // pack's own skin and roll the first registration back).
    if (!instance || instance.registered) return Empty();
    // Each run gets a fresh 90-second budget; for example, starting at 10.0 s gives a deadline of
    // 100.0 s.
    instance.deadline = Time.realtimeSinceStartup + 90.0f;
    return StartupGuard.Run(instance.Register,
        () => Time.realtimeSinceStartup > instance.deadline,
        ex => { instance.Rollback();
                  instance.Logger.LogError("REX_PACK_REGISTRATION_FAILED: " + ex); });
  }

  static IEnumerator Empty() { yield break; }

  /// <summary>
  /// Called in every Addressables wait loop and at the start of each roster entry, so a stalled
  /// load ends as a TimeoutException.
  /// </summary>
  void CheckDeadline() {
    if (Time.realtimeSinceStartup > deadline)
      throw new TimeoutException("REX pack loading exceeded deadline");
  }

  void Rollback() {
    // Cleared first so SyncDisplay stops copying pack skins even if a later step of the rollback
    // fails.
    registered = false;
    if (pendingController && committedSkins != null &&
        pendingController.skins == committedSkins)
      pendingController.skins = originalSkins;
    foreach (Mesh mesh in committedMeshes)
      RexRigDefinition.Registered.Remove(mesh);
    committedMeshes.Clear();
    if (installedRig) Destroy(installedRig);
    installedRig = null;
    committedSkins = null;
  }

  /// <summary>
  /// Each failure throws rather than yielding an error, leaving StartupGuard's error callback to
  /// roll back. No state that Rollback must undo is published until the final identity check
  /// passes.
  /// </summary>
  IEnumerator Register() {
    SkinSpec[] specs = PackRoster.Skins;
    // Ids become SkinDef names and drive the already-registered check below. For example, the Ids
    // a, b, a give 2 distinct values for 3 entries, so the roster is rejected.
    if (specs.Length == 0 || specs.Select(s => s.Id).Distinct().Count() != specs.Length)
      throw new InvalidOperationException("Invalid REX pack roster");

    GameObject body = BodyCatalog.FindBodyPrefab("TreebotBody");
    if (!body) throw new InvalidOperationException("TreebotBody missing");
    modelPrefab = body.GetComponent<ModelLocator>().modelTransform.gameObject;
    ModelSkinController controller =
        modelPrefab.GetComponent<ModelSkinController>();
    if (!controller || controller.skins == null || controller.skins.Length == 0)
      throw new InvalidOperationException("REX default skin missing");
    // A currently registered member is never a valid source for the next
    // member. This prevents both coexisting standalone packs and Eclipse
    // packs from stacking into pre-baked skins.
    if (controller.skins.Any(s => s && specs.Any(spec => spec.Id == s.name)))
      throw new InvalidOperationException("A REX pack skin is already registered; remove the superseded standalone package");
    // Recorded before the first yield so Rollback can compare against and restore the array seen
    // at the start.
    pendingController = controller;
    originalSkins = controller.skins;
    SkinDef defaultSkin = originalSkins[0];
    SkinDefParams defaultParams = defaultSkin.skinDefParams;
    // The default skin may reference its parameters only by address, in which case they are loaded
    // here frame by frame.
    if (!defaultParams && defaultSkin.skinDefParamsAddress != null &&
        defaultSkin.skinDefParamsAddress.RuntimeKeyIsValid()) {
      var paramsHandle = Addressables.LoadAssetAsync<SkinDefParams>(
          defaultSkin.skinDefParamsAddress.RuntimeKey);
      retained.Add(paramsHandle);
      while (!paramsHandle.IsDone) { CheckDeadline(); yield return null; }
      defaultParams = paramsHandle.Result;
    }
    if (!defaultParams) throw new InvalidOperationException("REX skin parameters unavailable");
    SkinnedMeshRenderer[] skinRenderers =
        RendererLookup.NativeRenderers.GetSkinRenderers<
            SkinnedMeshRenderer>(modelPrefab, true, defaultParams);
    // Single throws if there is no renderer of that name or more than one, which also ends in
    // rollback.
    SkinnedMeshRenderer target = skinRenderers.Single(r =>
        r.name == "TreebotBotMesh");
    Mesh mesh = target.sharedMesh;
    // An empty shared mesh means the default skin supplies the body mesh through a mesh
    // replacement, directly or by address.
    if (!mesh) {
      var meshReplacement = defaultParams.meshReplacements.First(r =>
          r.renderer == target);
      mesh = meshReplacement.mesh;
      if (!mesh && meshReplacement.meshAddress != null &&
          meshReplacement.meshAddress.RuntimeKeyIsValid()) {
        var meshHandle = Addressables.LoadAssetAsync<Mesh>(
            meshReplacement.meshAddress.RuntimeKey);
        retained.Add(meshHandle);
        while (!meshHandle.IsDone) { CheckDeadline(); yield return null; }
        mesh = meshHandle.Result;
      }
    }
    // Rig files are authored against exactly 90 bones and 90 bind poses, so any other count
    // rejects the whole pack.
    if (!mesh || target.bones.Length != 90 || mesh.bindposes.Length != 90)
      throw new InvalidOperationException("REX native rig layout changed");
    CharacterModel.RendererInfo nativeInfo = defaultParams.rendererInfos.First(r =>
        r.renderer == target);
    Material sourceMaterial = nativeInfo.defaultMaterial;
    if (!sourceMaterial && nativeInfo.defaultMaterialAddress != null &&
        nativeInfo.defaultMaterialAddress.RuntimeKeyIsValid()) {
      var materialHandle = Addressables.LoadAssetAsync<Material>(
          nativeInfo.defaultMaterialAddress.RuntimeKey);
      retained.Add(materialHandle);
      while (!materialHandle.IsDone) { CheckDeadline(); yield return null; }
      sourceMaterial = materialHandle.Result;
    }
    // Falls back to the renderer's own material when the renderer info has neither a material nor
    // a usable address.
    if (!sourceMaterial) sourceMaterial = target.sharedMaterial;
    if (!sourceMaterial || !sourceMaterial.shader)
      throw new InvalidOperationException("REX native material unavailable");
    // Loaded once and shared by every transparent material entry of every roster entry.
    var shaderHandle = Addressables.LoadAssetAsync<Shader>(
        "RoR2/Base/Shaders/HGStandardTransparent.shader");
    retained.Add(shaderHandle);
    while (!shaderHandle.IsDone) { CheckDeadline(); yield return null; }
    if (!shaderHandle.Result) throw new InvalidOperationException("Native transparent shader unavailable");
    SurvivorDef treebotSurvivor = SurvivorCatalog.allSurvivorDefs.Single(s =>
        s && s.bodyPrefab == body);
    if (!treebotSurvivor.displayPrefab)
      throw new InvalidOperationException("REX display prefab missing");
    CharacterModel displayModel =
        treebotSurvivor.displayPrefab.GetComponentInChildren<CharacterModel>(true);
    if (!displayModel) throw new InvalidOperationException("REX display model missing");
    // The display prefab is checked as well because SyncDisplay later puts these same skins on it.
    SkinnedMeshRenderer displayTarget = RendererLookup.NativeRenderers.GetSkinRenderers<
        SkinnedMeshRenderer>(displayModel, true, null).Single(r => r.name ==
        "TreebotBotMesh");
    // One shared empty mesh hides the root, leaflet and flower renderers in every pack skin.
    Mesh emptyVisual = new Mesh();
    emptyVisual.name = "REXPack_EmptyNativeVisual";

    var resultSkins = new List<SkinDef>();
    var rigs = new List<RexRigDefinition>();
    foreach (SkinSpec spec in specs) {
      CheckDeadline();
      // For example, a Tier 2 entry reads from the folder assets/e2 next to the plugin DLL.
      string assets = Path.Combine(folder, "assets", "e" + spec.Tier);
      RexRigDefinition rig = RexRigDefinition.Read(
          Path.Combine(assets, "body.meshbin"), target, mesh, spec.Solver,
          spec.RendererToAuthor, "REX Pack " + spec.Name);
      // Names are compared as sets against the rig's first 90 names, so bone order is not checked
      // and duplicate names collapse.
      if (displayTarget.bones.Length != 90 ||
          displayTarget.bones.Any(b => !b) ||
          new HashSet<string>(displayTarget.bones.Select(b => b.name))
              .SetEquals(rig.Names.Take(90)) != true)
        throw new InvalidOperationException("REX display bone layout mismatch");
      Material[] materials = BuildMaterials(assets, spec, sourceMaterial,
                                              shaderHandle.Result);
      // Each submesh needs its own material; the count in materials.json must equal the rig mesh's
      // submesh count.
      if (materials.Length != rig.Mesh.subMeshCount)
        throw new InvalidDataException("Material/submesh count mismatch for " + spec.Name);
      rig.Materials = materials;
      rig.NativeMaterial = sourceMaterial;
      rig.PrepareMaterialMeshes();

      // Replacements carry their meshes directly, so nothing further is loaded when the skin is
      // applied.
      var replacements = new List<SkinDefParams.MeshReplacement> {
        new SkinDefParams.MeshReplacement { renderer = target, mesh = rig.Mesh,
            meshAddress = new AssetReferenceT<Mesh>("") } };
      foreach (string name in new[] {
          "TreebotRootMesh", "TreebotLeafletMesh", "TreebotFlowerMesh"
      }) {
        SkinnedMeshRenderer empty = skinRenderers.Single(x => x.name == name);
        replacements.Add(new SkinDefParams.MeshReplacement { renderer = empty,
            mesh = emptyVisual, meshAddress = new AssetReferenceT<Mesh>("") });
      }
      // Starts from the native renderer info and puts the first pack material in place of the
      // native default.
      CharacterModel.RendererInfo info = nativeInfo;
      info.defaultMaterial = materials[0];
      info.defaultMaterialAddress = new AssetReferenceT<Material>("");
      // Every other replacement list is set to an empty array, so the pack skin changes only
      // meshes and the body renderer's material.
      var parameters = ScriptableObject.CreateInstance<SkinDefParams>();
      parameters.name = "paramsRexPack" + spec.Tier;
      parameters.rendererInfos = new[] { info };
      parameters.meshReplacements = replacements.ToArray();
      parameters.gameObjectActivations = Array.Empty<SkinDefParams.GameObjectActivation>();
      parameters.projectileGhostReplacements =
          Array.Empty<SkinDefParams.ProjectileGhostReplacement>();
      parameters.minionSkinReplacements =
          Array.Empty<SkinDefParams.MinionSkinReplacement>();
      parameters.lightReplacements = Array.Empty<CharacterModel.LightInfo>();

      var skin = ScriptableObject.CreateInstance<SkinDef>();
      // Naming the skin by its roster Id is what lets a later registration detect it through the
      // check above.
      skin.name = spec.Id;
      // For example, Tier 3 gives the token REX_PACK_E3_NAME, displayed as "REX - " followed by
      // the entry's name.
      skin.nameToken = "REX_PACK_E" + spec.Tier + "_NAME";
      skin.unlockableDef = null;
      skin.rootObject = modelPrefab;
      skin.baseSkins = new[] { defaultSkin };
      skin.skinDefParams = parameters;
      skin.skinDefParamsAddress = new AssetReferenceT<SkinDefParams>("");
      skin.icon = Icon(assets, spec);
      R2API.LanguageAPI.Add(skin.nameToken, "REX - " + spec.Name);
      // Every replaced renderer must hold a mesh and lie under the model prefab that the skin
      // targets.
      foreach (SkinDefParams.MeshReplacement r in replacements)
        if (!r.renderer || !r.mesh || !r.renderer.transform.IsChildOf(
            modelPrefab.transform)) throw new InvalidOperationException(
          "REX renderer root mismatch");

      yield return skin.BakeAsync();
      // A null runtimeSkin after BakeAsync is treated as a failed bake for that entry.
      if (skin.runtimeSkin == null)
        throw new InvalidOperationException("REX private bake failed: " + spec.Name);
      resultSkins.Add(skin);
      rigs.Add(rig);
    }
    // No asynchronous handoff occurs after this identity check. Native Treebot
    // state therefore cannot replace the array between owned-contract checks and
    // publication of the committed skin set.
    if (controller.skins != originalSkins)
      throw new InvalidOperationException("REX skins changed during pack preparation");
    // The native skins keep their indices and the pack skins follow them in roster order.
    committedSkins = originalSkins.Concat(resultSkins).ToArray();
    foreach (RexRigDefinition rig in rigs) {
      RexRigDefinition.Registered.Add(rig.Mesh, rig);
      committedMeshes.Add(rig.Mesh);
    }
    // Adds the rig component only when it is missing, leaving installedRig null if one already
    // exists.
    if (!modelPrefab.GetComponent<RexCosmeticRig>())
      installedRig = modelPrefab.AddComponent<RexCosmeticRig>();
    // Publication comes last, so a throw anywhere earlier leaves the native array in place.
    controller.skins = committedSkins;
    registered = true;
    Logger.LogInfo("REX_PACK_REGISTERED version=" + Version +
        " members=" + specs.Length +
        " unlocked=true native_gameplay_validation_pending=true");
  }

  static Texture2D Texture(string path, bool linear, bool point) {
    // The 2x2 size is replaced by LoadImage with the decoded image size. The texture keeps
    // mipmaps, and linear is set only for the normal map.
    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
    tex.name = Path.GetFileNameWithoutExtension(path);
    // Point sampling with clamping is used only for Tier 1 albedo; every other texture uses
    // trilinear filtering with repeat.
    tex.filterMode = point ? FilterMode.Point : FilterMode.Trilinear;
    tex.wrapMode = point ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;
    if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path), false))
      throw new InvalidDataException("Texture decode failed: " + Path.GetFileName(path));
    return tex;
  }

  /// <summary>
  /// Returns one material per MaterialSpec in file order. Without materials.json it returns a
  /// single textured white material, and without normal-ag.png no normal map is applied.
  /// </summary>
  static Material[] BuildMaterials(string assets, SkinSpec spec, Material source,
                                     Shader glass) {
    Texture2D albedo = Texture(Path.Combine(assets, "albedo-spec.png"), false,
                                 spec.Tier == 1);
    string normalPath = Path.Combine(assets, "normal-ag.png");
    Texture2D normal = File.Exists(normalPath) ? Texture(normalPath, true, false) : null;
    string path = Path.Combine(assets, "materials.json");
    MaterialSpec[] materials;
    if (File.Exists(path)) {
      MaterialFile file = JsonUtility.FromJson<MaterialFile>(
          File.ReadAllText(path));
      materials = file == null ? null : file.materials;
      // Between 1 and 16 entries are accepted.
      if (materials == null || materials.Length < 1 || materials.Length > 16)
        throw new InvalidDataException("Material metadata");
    } else {
      materials = new[] {
        new MaterialSpec { name = spec.Name, textured = true,
                            color = new[] { 1f, 1f, 1f, 1f },
                            roughness = 0.72f }
      };
    }

    var result = new List<Material>();
    foreach (MaterialSpec ms in materials) {
      // Rejects a color that does not have 4 finite components in 0..1, and a roughness that is
      // NaN or outside 0..1.
      if (ms.color == null || ms.color.Length != 4 ||
          ms.color.Any(x => float.IsNaN(x) || float.IsInfinity(x) ||
                            x < 0f || x > 1f) ||
          float.IsNaN(ms.roughness) || ms.roughness < 0f || ms.roughness > 1f)
        throw new InvalidDataException("Invalid material properties");
      // Transparent entries use the loaded transparent shader; others copy the native material
      // with its properties.
      var material = ms.transparent ? new Material(glass) : new Material(source);
      material.name = "matREXPackE" + spec.Tier + "_" + ms.name;
      material.SetTexture("_MainTex", ms.textured ? albedo : Texture2D.whiteTexture);
      material.SetColor("_Color", new Color(ms.color[0], ms.color[1],
                                            ms.color[2], ms.color[3]));
      material.SetFloat("_NormalStrength", ms.textured && normal != null ? 0.30f : 0f);
      if (ms.textured && normal) material.SetTexture("_NormalTex", normal);
      // Untextured smoothness is 1 - roughness, so 0.72 gives 0.28. Untextured specular
      // interpolates with metallic, so 0.5 gives 0.425.
      material.SetFloat("_Smoothness", ms.textured ? 0.28f : 1f - ms.roughness);
      material.SetFloat("_SpecularStrength",
                         ms.textured ? 0.50f : Mathf.Lerp(0.15f, 0.70f, ms.metallic));
      material.SetFloat("_SpecularExponent", 8f);
      material.SetFloat("_EmPower", 0f);
      material.SetTexture("_EmTex", Texture2D.blackTexture);
      material.DisableKeyword("LIMBREMOVAL");
      material.SetFloat("_LimbRemovalOn", 0f);
      material.DisableKeyword("SPLATMAP");
      material.SetFloat("_SplatmapOn", 0f);
      material.DisableKeyword("USE_VERTEX_COLORS");
      material.SetFloat("_ColorsOn", 0f);
      material.DisableKeyword("FORCE_SPEC");
      material.SetFloat("_ForceSpecOn", 0f);
      if (material.HasProperty("_Cull"))
        material.SetFloat("_Cull", ms.doubleSided ? 0f : 2f);
      if (ms.transparent) {
        material.DisableKeyword("USE_DITHER");
        material.SetFloat("_useDither", 0f);
        // Queue 3000 is Unity's transparent queue, with depth writes turned off where the shader
        // supports them.
        material.renderQueue = 3000;
        if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 0f);
      }
      result.Add(material);
    }
    return result.ToArray();
  }

  /// <summary>
  /// Uses selection-icon.png when present. Otherwise it draws 64x64 pixels with a two-pixel border
  /// in a fixed dark color, spec.Top in rows 32 to 63 and spec.Bottom in rows 0 to 31.
  /// </summary>
  static Sprite Icon(string assets, SkinSpec spec) {
    string path = Path.Combine(assets, "selection-icon.png");
    Texture2D tex;
    if (File.Exists(path)) tex = Texture(path, false, false);
    else {
      tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
      var pixels = new Color32[64 * 64];
      for (int y = 0; y < 64; ++y)
        for (int x = 0; x < 64; ++x)
          pixels[y * 64 + x] = x < 2 || y < 2 || x > 61 || y > 61
              ? new Color32(25, 35, 30, 255)
              : (y > 31 ? spec.Top : spec.Bottom);
      tex.SetPixels32(pixels);
      // Builds no mipmaps and marks the texture non-readable.
      tex.Apply(false, true);
    }
    return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                         new Vector2(0.5f, 0.5f));
  }

  /// <summary>
  /// Copies the registered skin array onto the display prefab and adds the cosmetic rig there.
  /// Errors are logged and never propagate into the event that triggered the call.
  /// </summary>
  void SyncDisplay() {
    if (!registered) return;
    try {
      // Matches by prefab name, so it can run without references captured during Register.
      SurvivorDef treebot = SurvivorCatalog.allSurvivorDefs.FirstOrDefault(s =>
          s && s.bodyPrefab && s.bodyPrefab.name == "TreebotBody");
      if (!treebot || !treebot.displayPrefab) return;
      CharacterModel model =
          treebot.displayPrefab.GetComponentInChildren<CharacterModel>(true);
      if (!model) return;
      ModelSkinController controller =
          model.GetComponent<ModelSkinController>() ??
          model.gameObject.AddComponent<ModelSkinController>();
      // A clone, so replacing elements in one controller's array does not change the other.
      controller.skins = (SkinDef[])modelPrefab.GetComponent<ModelSkinController>().skins.Clone();
      if (!model.GetComponent<RexCosmeticRig>())
        model.gameObject.AddComponent<RexCosmeticRig>();
      Logger.LogInfo("REX_PACK_DISPLAY_READY skins=" + controller.skins.Length);
    } catch (Exception ex) {
      Logger.LogError("REX_PACK_DISPLAY_FAILED: " + ex);
    }
  }

  /// <summary>
  /// Unsubscribes both handlers added in Awake.
  /// </summary>
  void OnDestroy() {
    RoR2Application.onLoad -= SyncDisplay;
    MainMenuController.OnMainMenuInitialised -= SyncDisplay;
  }
}
}
