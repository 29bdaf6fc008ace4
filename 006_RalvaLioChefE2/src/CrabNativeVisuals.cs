/*
 * Puts each companion renderer's original mesh back where it was swapped for the empty mesh, once
 * the target no longer shows the custom mesh and again on destroy.
 */
using UnityEngine;

namespace RalvaLioChefE2;

/// <summary>
/// The late execution order makes this check follow other scripts' LateUpdate.
/// </summary>
[DefaultExecutionOrder(32001)]
public sealed class CrabNativeVisuals : MonoBehaviour
{
    [SerializeField] SkinnedMeshRenderer target;
    [SerializeField] Mesh custom, empty;
    [SerializeField] SkinnedMeshRenderer[] companions;
    [SerializeField] Mesh[] originals;
    public void Configure(SkinnedMeshRenderer target, Mesh custom, Mesh empty, SkinnedMeshRenderer[] companions, Mesh[] originals)
    {
        this.target = target; this.custom = custom; this.empty = empty; this.companions = companions; this.originals = originals;
    }
    void LateUpdate() { if (!target || companions == null || target.sharedMesh == custom) return; Restore(); }
    void Restore()
    {
        if (companions == null) return;
        // Relies on originals matching companions index for index.
        for (int i = 0; i < companions.Length; i++) if (companions[i] && companions[i].sharedMesh == empty) companions[i].sharedMesh = originals[i];
    }
    void OnDestroy() => Restore();
}
