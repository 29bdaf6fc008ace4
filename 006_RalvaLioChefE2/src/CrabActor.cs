/*
 * Maps a skin component to the CharacterBody that owns it, for use by the crab effect and motion
 * drivers.
 */
using Eclipse.AdvancedSkins;
using RoR2;
using UnityEngine;

namespace RalvaLioChefE2;

internal static class CrabActor
{
    internal static CharacterBody Resolve(Component member)
    {
        if (!member) return null;
        CharacterModel model = member.GetComponentInParent<CharacterModel>();
        // The CharacterModel is accepted only when it is the body's current model transform;
        // otherwise the AdvancedSkinModel's associated body is used.
        if (model && model.body && model.body.modelLocator && model.body.modelLocator.modelTransform == model.transform) return model.body;
        AdvancedSkinModel advanced = member.GetComponentInParent<AdvancedSkinModel>();
        return advanced ? advanced.AssociatedBody : null;
    }
}
