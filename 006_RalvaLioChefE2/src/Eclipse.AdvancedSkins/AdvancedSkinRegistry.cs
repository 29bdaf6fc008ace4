/*
 * Keeps two static tables: definitions keyed by SkinMesh, each checked when registered, and live
 * applications pairing a SkinDef with one of those definitions. A definition must be registered
 * before any application names its mesh, because AdvancedSkinApplications.Register looks it up and
 * throws otherwise. Applications are found by both skin and shown mesh, and disposing one removes
 * it from the live list.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace Eclipse.AdvancedSkins;

public sealed class AdvancedSkinDefinition
{
    public SkinMesh Mesh { get; set; }
    public MotionBank Motion { get; set; }
    /// <summary>
    /// Played, looping, while no motion candidate carries weight.
    /// </summary>
    public string FallbackClip { get; set; }
    /// <summary>
    /// Must be finite and not negative; zero passes.
    /// </summary>
    public float AirTransitionSeconds { get; set; }
    public Func<SkinnedMeshRenderer, ISkinEffectDriver> CreateEffects { get; set; }
    public Func<Animator, MotionBank, ISkinMotionSource> CreateMotionSource { get; set; }
}

public static class AdvancedSkinRegistry
{
    /// <summary>
    /// One definition per SkinMesh; SkinMesh does not override equality, so keys compare by
    /// reference.
    /// </summary>
    static readonly Dictionary<SkinMesh, AdvancedSkinDefinition> definitions = new Dictionary<SkinMesh, AdvancedSkinDefinition>();

    public static void Register(AdvancedSkinDefinition definition)
    {
        if (definition == null || definition.Mesh == null || definition.Motion == null || definition.CreateEffects == null || definition.CreateMotionSource == null)
            throw new ArgumentException("Incomplete advanced skin definition");
        // The mesh must have been read against this very MotionBank instance, not merely an equal
        // one.
        if (definition.Mesh.Bank != definition.Motion) throw new ArgumentException("The skin mesh is not skinned to the definition's motion bank");
        if (!SkinFile.Finite(definition.AirTransitionSeconds) || definition.AirTransitionSeconds < 0) throw new ArgumentException("Invalid air transition time");
        // Called only for its check: MotionBank.Find throws KeyNotFoundException when FallbackClip
        // is null or not in the bank.
        definition.Motion.Find(definition.FallbackClip);
        // Every check runs before the add, so a rejected definition leaves the table unchanged.
        if (definitions.ContainsKey(definition.Mesh)) throw new InvalidOperationException("Advanced skin mesh already registered: " + ((Mesh)definition.Mesh).name);
        definitions.Add(definition.Mesh, definition);
    }

    internal static AdvancedSkinDefinition Find(SkinMesh mesh) => mesh != null && definitions.TryGetValue(mesh, out AdvancedSkinDefinition definition) ? definition : null;
}

/// <summary>
/// Ties a skin to a registered advanced mesh: while the application lives, a model wearing that
/// skin and showing that mesh runs the advanced skin.
/// </summary>
public static class AdvancedSkinApplications
{
    static readonly List<Application> live = new List<Application>();

    public static IDisposable Register(SkinDef skin, SkinMesh mesh)
    {
        if (!skin) throw new ArgumentNullException(nameof(skin));
        AdvancedSkinDefinition definition = AdvancedSkinRegistry.Find(mesh) ?? throw new InvalidOperationException("No advanced skin is registered for this mesh");
        // A skin holds at most one application at a time; disposing it frees the skin for a new
        // one.
        if (live.Exists(a => a.Skin == skin)) throw new InvalidOperationException("Skin already has an advanced application: " + skin.name);
        var application = new Application(skin, definition);
        live.Add(application);
        return application;
    }

    /// <summary>
    /// Returns null for a missing skin or mesh, or when no live application pairs this skin with
    /// this shown mesh; the cast uses SkinMesh's implicit conversion to its Mesh.
    /// </summary>
    internal static Application Find(SkinDef skin, Mesh shown)
    {
        if (!skin || !shown) return null;
        foreach (Application application in live)
            if (application.Skin == skin && (Mesh)application.Definition.Mesh == shown) return application;
        return null;
    }

    internal sealed class Application : IDisposable
    {
        internal readonly SkinDef Skin;
        internal readonly AdvancedSkinDefinition Definition;
        internal Application(SkinDef skin, AdvancedSkinDefinition definition) { Skin = skin; Definition = definition; }
        public void Dispose() => live.Remove(this);
    }
}
