/*
 * Hides the right-hand tool bone by zeroing its scale while the owning chef's cleavers are away,
 * and puts the scale back on disposal.
 */
using System.Linq;
using Eclipse.AdvancedSkins;
using RoR2;
using UnityEngine;

namespace RalvaLioChefE2;

public sealed class CrabEffects : ISkinEffectDriver
{
    readonly SkinnedMeshRenderer renderer;
    Transform tool;
    Vector3 visibleScale;
    bool masked, disposed;
    public CrabEffects(SkinnedMeshRenderer renderer) { this.renderer = renderer; }

    public void Update()
    {
        if (disposed || !renderer) return;
        // The bone is looked up by name on first use and retried on each update until it is found.
        if (!tool) tool = renderer.bones.FirstOrDefault(b => b && b.name == "Tool_R");
        if (!tool) return;
        // Recorded every frame so that Dispose can restore the last scale seen before masking.
        visibleScale = tool.localScale;
        masked = false;
        CharacterBody body = CrabActor.Resolve(renderer);
        ChefController controller = body ? body.GetComponent<ChefController>() : null;
        if (controller && controller.cleaversAway) { tool.localScale = Vector3.zero; masked = true; }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Restores only when the latest Update zeroed the scale.
        if (masked && tool) tool.localScale = visibleScale;
        masked = false;
    }
}
