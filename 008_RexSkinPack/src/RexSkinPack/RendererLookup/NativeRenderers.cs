/*
 * Gathers the renderers under an owner and, for each, hands Select its name, whether the active
 * skin definition references it, whether the character model lists it as a base renderer, its path
 * relative to the owner, and whether that path is a known game-model path. The skin definition is
 * the one passed in, or else the first skin of a ModelSkinController found on the owner or the
 * model. Path builds the hierarchy path, and IsKnownNativePath matches it against the fixed set.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace RexSkinPack.RendererLookup
{
    internal static partial class NativeRenderers
    {
        // Renderer hierarchy paths of the game's own character models.
        private static readonly HashSet<string> NativePaths = new HashSet<string>(StringComparer.Ordinal)
        {
            "mdlLoader/PilotFemaleMesh","mdlLoader/LoaderMechMesh","mdlLoader/PilotFemaleFoldedOverJumpsuit",
            "mdlFalseSon/FalseSon_Body","mdlFalseSon/FalseSon_Cloth","mdlFalseSon/L_FalseSon_Weapon",
            "mdlSeeker/meshSeekerBody","mdlSeeker/meshSeekerCloth","mdlSeeker/meshSeekerGlass",
            "mdlChef/meshChef","mdlChef/meshChefPizzaCutter","mdlChef/meshlChefCleaver","mdlChef/meshChefOven","mdlChef/meshChefIceBox",
            "mdlCroco/CrocoMesh","mdlCroco/CrocoSpineMesh",
            "mdlHuntress/HuntressMesh","mdlHuntress/BowMesh","mdlHuntress/HuntressScarfMesh",
            "mdlHuntress (1)/HuntressMesh","mdlHuntress (1)/BowMesh","mdlHuntress (1)/HuntressScarfMesh",
            "mdlMerc/MercMesh","mdlMerc/MercSwordMesh",
            "mdlTreebot/TreebotBotMesh","mdlTreebot/TreebotRootMesh","mdlTreebot/TreebotLeafletMesh","mdlTreebot/TreebotFlowerMesh",
            "mdlVoidSurvivor/mdlVoidSurvivorBody","mdlVoidSurvivor/mdlVoidSurvivorHead","mdlVoidSurvivor/mdlVoidSurvivorMetal",
            "mdlVoidSurvivor/metalcollar.001","mdlBandit2/BanditArmature/ROOT/base/MainWeapon/BanditShotgunMesh",
            "mdlBandit2/BanditArmature/SideWeapon/SideWeaponSpinner/BanditPistolMesh","mdlBandit2/Bandit2AccessoriesMesh"
        };

        /// <summary>
        /// Forwards to the GameObject overload, so both entry points share the same lookup rules.
        /// </summary>
        public static T[] GetSkinRenderers<T>(
            this Component owner,
            bool inactive = false,
            SkinDefParams parameters = null) where T : Renderer
        {
            return GetSkinRenderers<T>(owner.gameObject, inactive, parameters);
        }

        public static T[] GetSkinRenderers<T>(
            this GameObject owner,
            bool inactive = false,
            SkinDefParams parameters = null) where T : Renderer
        {
            // The search covers the owner's own renderer as well as its descendants; inactive
            // decides whether disabled children are searched.
            T[] found = owner.GetComponentsInChildren<T>(inactive);
            // The model may sit on the owner or on any ancestor, while the skin controller is
            // looked for on the owner first, then on the model's object.
            CharacterModel model = owner.GetComponent<CharacterModel>()
                                   ?? owner.GetComponentInParent<CharacterModel>();
            ModelSkinController controller = owner.GetComponent<ModelSkinController>()
                                             ?? (model ? model.GetComponent<ModelSkinController>() : null);
            HashSet<Renderer> skin = new HashSet<Renderer>();

            // The controller's first skin is used only if no parameters were given, the array is
            // non-empty and that entry is present; otherwise skin stays empty.
            SkinDefParams source = parameters;
            if (!source
                && controller
                && controller.skins != null
                && controller.skins.Length > 0
                && controller.skins[0])
            {
                source = controller.skins[0].skinDefParams;
            }

            // rendererInfos and meshReplacements both name renderers that the skin touches;
            // missing entries are skipped and the set drops duplicates.
            if (source)
            {
                if (source.rendererInfos != null)
                {
                    foreach (var info in source.rendererInfos)
                        if (info.renderer) skin.Add(info.renderer);
                }
                if (source.meshReplacements != null)
                {
                    foreach (var replacement in source.meshReplacements)
                        if (replacement.renderer) skin.Add(replacement.renderer);
                }
            }

            // Kept apart from the skin set so that every renderer carries both membership flags.
            HashSet<Renderer> modelRenderers = new HashSet<Renderer>();
            if (model && model.baseRendererInfos != null)
            {
                foreach (var info in model.baseRendererInfos)
                    if (info.renderer) modelRenderers.Add(info.renderer);
            }

            // The path lambda is rebuilt for the known-path test rather than shared.
            return Select(found,
                x => x.name,
                x => skin.Contains(x),
                x => modelRenderers.Contains(x),
                x => Path(x.transform, owner.transform),
                x => IsKnownNativePath(Path(x.transform, owner.transform)));
        }

        /// <summary>
        /// Example: "mdlCroco(Clone)/CrocoMesh" splits at the first slash into root
        /// "mdlCroco(Clone)", is trimmed to "mdlCroco", and "mdlCroco/CrocoMesh" is found in the
        /// set. Null, or a path with no slash, returns false.
        /// </summary>
        internal static bool IsKnownNativePath(string path)
        {
            if (path == null) return false;
            int slash = path.IndexOf('/');
            if (slash < 0) return false;
            string root = path.Substring(0, slash);
            // Normalise only the runtime "(Clone)" suffix of the root and keep the rest of the path exact.
            if (root.EndsWith("(Clone)", StringComparison.Ordinal))
                root = root.Substring(0, root.Length - "(Clone)".Length);
            return NativePaths.Contains(root + path.Substring(slash));
        }

        /// <summary>
        /// Walks upward and stops after adding root's name, so the path starts at the owner; if t
        /// is not below root, the walk runs to the scene top. A renderer on the owner itself yields
        /// only the owner's name, which has no slash.
        /// </summary>
        private static string Path(Transform t, Transform root)
        {
            var parts = new List<string>();
            for (Transform current = t; current; current = current.parent)
            {
                parts.Add(current.name);
                if (current == root) break;
            }
            parts.Reverse();
            return string.Join("/", parts);
        }
    }
}
