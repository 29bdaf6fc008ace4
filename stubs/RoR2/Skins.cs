// Stand-in of the game's RoR2 assembly: SkinDef with its bake, SkinDefParams and ModelSkinController.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;

namespace RoR2
{
    public sealed class SkinDefParams : ScriptableObject
    {
        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
        public MeshReplacement[] meshReplacements = Array.Empty<MeshReplacement>();
        public GameObjectActivation[] gameObjectActivations = Array.Empty<GameObjectActivation>();
        /// <summary>
        /// In this stub the ghost and minion replacement structs below hold no fields, and neither
        /// they nor lightReplacements are ever baked or applied, whereas the game uses them to swap
        /// projectile ghosts, minion skins and the model's lights.
        /// </summary>
        public ProjectileGhostReplacement[] projectileGhostReplacements = Array.Empty<ProjectileGhostReplacement>();
        public MinionSkinReplacement[] minionSkinReplacements = Array.Empty<MinionSkinReplacement>();
        public CharacterModel.LightInfo[] lightReplacements = Array.Empty<CharacterModel.LightInfo>();

        [Serializable]
        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
            public AssetReferenceT<Mesh> meshAddress;
        }

        [Serializable]
        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }

        [Serializable] public struct ProjectileGhostReplacement { }
        [Serializable] public struct MinionSkinReplacement { }
    }

    public sealed class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public UnlockableDef unlockableDef;
        public string unlockableName;
        public GameObject rootObject;
        public SkinDef[] baseSkins = Array.Empty<SkinDef>();
        public SkinDefParams skinDefParams;
        public AssetReferenceT<SkinDefParams> skinDefParamsAddress;
        /// <summary>What applying this skin does, set by BakeAsync; null until a bake succeeded.</summary>
        public RuntimeSkin runtimeSkin;

        /// <summary>
        /// The skin's effect, flattened from its base skins and its own parameters, each entry keyed
        /// by the path of its object below rootObject ("" for rootObject itself), so that it applies
        /// to any copy of the model.
        /// </summary>
        public sealed class RuntimeSkin
        {
            public readonly List<(string path, Type type, CharacterModel.RendererInfo info)> rendererInfos = new List<(string, Type, CharacterModel.RendererInfo)>();
            public readonly List<(string path, Type type, SkinDefParams.MeshReplacement replacement)> meshReplacements = new List<(string, Type, SkinDefParams.MeshReplacement)>();
            public readonly List<(string path, bool shouldActivate)> gameObjectActivations = new List<(string, bool)>();
        }

        /// <summary>
        /// Produces runtimeSkin: the base skins' effects in order (baking those not yet baked),
        /// then this skin's own parameters, loaded by skinDefParamsAddress when skinDefParams is
        /// not set; a later entry for the same object replaces an earlier one.
        /// </summary>
        public IEnumerator BakeAsync()
        {
            var baked = new RuntimeSkin();
            foreach (var baseSkin in baseSkins ?? Array.Empty<SkinDef>())
            {
                if (!baseSkin) continue;
                if (baseSkin.runtimeSkin == null)
                {
                    var bake = baseSkin.BakeAsync();
                    while (bake.MoveNext()) yield return bake.Current;
                }
                if (baseSkin.runtimeSkin == null) { Debug.LogError("Skin " + name + ": base skin " + baseSkin.name + " could not be baked."); yield break; }
                foreach (var e in baseSkin.runtimeSkin.rendererInfos) Set(baked.rendererInfos, e, x => x.path);
                foreach (var e in baseSkin.runtimeSkin.meshReplacements) Set(baked.meshReplacements, e, x => x.path);
                foreach (var e in baseSkin.runtimeSkin.gameObjectActivations) Set(baked.gameObjectActivations, e, x => x.path);
            }
            var parameters = skinDefParams;
            if (!parameters && skinDefParamsAddress != null && skinDefParamsAddress.RuntimeKeyIsValid())
            {
                var load = Addressables.LoadAssetAsync<SkinDefParams>(skinDefParamsAddress.RuntimeKey);
                while (!load.IsDone) yield return null;
                parameters = load.Result;
                if (!parameters) { Debug.LogError("Skin " + name + ": parameters at " + skinDefParamsAddress.RuntimeKey + " could not be loaded."); yield break; }
            }
            if (parameters)
            {
                foreach (var info in parameters.rendererInfos ?? Array.Empty<CharacterModel.RendererInfo>())
                    if (TryPath(info.renderer, out var path)) Set(baked.rendererInfos, (path, info.renderer.GetType(), info), x => x.path);
                foreach (var replacement in parameters.meshReplacements ?? Array.Empty<SkinDefParams.MeshReplacement>())
                    if (TryPath(replacement.renderer, out var path)) Set(baked.meshReplacements, (path, replacement.renderer.GetType(), replacement), x => x.path);
                foreach (var activation in parameters.gameObjectActivations ?? Array.Empty<SkinDefParams.GameObjectActivation>())
                    if (TryPath(activation.gameObject, out var path)) Set(baked.gameObjectActivations, (path, activation.shouldActivate), x => x.path);
            }
            runtimeSkin = baked;
        }

        static void Set<T>(List<T> list, T entry, Func<T, string> key)
        {
            int index = list.FindIndex(x => key(x) == key(entry));
            if (index >= 0) list[index] = entry; else list.Add(entry);
        }

        bool TryPath(Object target, out string path)
        {
            path = null;
            var transform = target is GameObject g ? g.transform : target is Component c ? c.transform : null;
            if (!transform) { Debug.LogWarning("Skin " + name + ": an entry names no object; skipped."); return false; }
            if (!rootObject || !transform.IsChildOf(rootObject.transform))
            {
                Debug.LogWarning("Skin " + name + ": " + transform.name + " is not under the skin's root object; skipped.");
                return false;
            }
            var names = new List<string>();
            for (var t = transform; t != rootObject.transform; t = t.parent) names.Insert(0, t.name);
            path = string.Join("/", names);
            return true;
        }
    }

    /// <summary>Sits on a character's model and applies one of its skins to that model.</summary>
    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();
        public int currentSkinIndex = -1;
        public event Action<int> onSkinApplied;

        /// <summary>
        /// Bakes the skin if needed, then sets its meshes, its renderers' materials (also into the
        /// CharacterModel's baseRendererInfos) and its object activations on this model, loading by
        /// address what is not set directly; then records the index and raises onSkinApplied.
        /// Loaded assets are kept whatever the unload type.
        /// </summary>
        public IEnumerator ApplySkinAsync(int skinIndex, AsyncReferenceHandleUnloadType unloadType)
        {
            if (skins == null || skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex])
            {
                Debug.LogError(name + ": no skin at index " + skinIndex + ".");
                yield break;
            }
            var skin = skins[skinIndex];
            if (skin.runtimeSkin == null)
            {
                var bake = skin.BakeAsync();
                while (bake.MoveNext()) yield return bake.Current;
            }
            var baked = skin.runtimeSkin;
            if (baked == null) { Debug.LogError(name + ": skin " + skin.name + " could not be baked."); yield break; }

            foreach (var (path, type, replacement) in baked.meshReplacements)
            {
                var renderer = Find(path, type) as Renderer;
                if (!renderer) continue;
                var mesh = replacement.mesh;
                if (!mesh && replacement.meshAddress != null && replacement.meshAddress.RuntimeKeyIsValid())
                {
                    var load = Addressables.LoadAssetAsync<Mesh>(replacement.meshAddress.RuntimeKey);
                    while (!load.IsDone) yield return null;
                    mesh = load.Result;
                }
                if (!mesh) { Debug.LogWarning(name + ": skin " + skin.name + " has no mesh for " + path + "; left as it is."); continue; }
                if (renderer is SkinnedMeshRenderer skinned) skinned.sharedMesh = mesh;
                else if (renderer is MeshRenderer && renderer.GetComponent<MeshFilter>()) renderer.GetComponent<MeshFilter>().sharedMesh = mesh;
            }

            var model = GetComponent<CharacterModel>();
            foreach (var (path, type, template) in baked.rendererInfos)
            {
                var renderer = Find(path, type) as Renderer;
                if (!renderer) continue;
                var info = template;
                info.renderer = renderer;
                if (!info.defaultMaterial && info.defaultMaterialAddress != null && info.defaultMaterialAddress.RuntimeKeyIsValid())
                {
                    var load = Addressables.LoadAssetAsync<Material>(info.defaultMaterialAddress.RuntimeKey);
                    while (!load.IsDone) yield return null;
                    info.defaultMaterial = load.Result;
                }
                if (!info.defaultMaterial) { Debug.LogWarning(name + ": skin " + skin.name + " has no material for " + path + "; left as it is."); continue; }
                renderer.sharedMaterial = info.defaultMaterial;
                if (!model) continue;
                var infos = model.baseRendererInfos ?? Array.Empty<CharacterModel.RendererInfo>();
                int index = Array.FindIndex(infos, i => i.renderer == renderer);
                if (index >= 0) { infos = (CharacterModel.RendererInfo[])infos.Clone(); infos[index] = info; }
                else infos = infos.Concat(new[] { info }).ToArray();
                model.baseRendererInfos = infos;
                model.forceUpdate = true;
            }

            foreach (var (path, shouldActivate) in baked.gameObjectActivations)
            {
                var target = Find(path, typeof(GameObject)) as GameObject;
                if (target) target.SetActive(shouldActivate);
            }

            currentSkinIndex = skinIndex;
            onSkinApplied?.Invoke(skinIndex);
        }

        Object Find(string path, Type type)
        {
            var found = path.Length == 0 ? transform : transform.Find(path);
            if (!found) { Debug.LogWarning(name + ": skin names " + path + ", which this model lacks."); return null; }
            return type == typeof(GameObject) ? (Object)found.gameObject : found.GetComponent(type);
        }
    }
}
