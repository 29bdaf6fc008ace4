using System;
using System.Collections.Generic;

namespace Eclipse.AdvancedSkins;

/// <summary>
/// Runs once a frame after the skin's bones are posed; disposed when the skin stops showing.
/// </summary>
public interface ISkinEffectDriver : IDisposable
{
    void Update();
}

/// <summary>
/// Observe runs once a frame before the pose: the source adds what it wants played to
/// candidates; replaced holds the names of the bones the skin drives.
/// </summary>
public interface ISkinMotionSource : IDisposable
{
    void Observe(List<NativeMotionCandidate> candidates, HashSet<string> replaced);
}

public struct NativeMotionCandidate
{
    /// <summary>
    /// The native animator layer the candidate stands for, or -1 for none.
    /// </summary>
    public int SourceLayer;
    /// <summary>
    /// Decides between candidates of one group and equal priority: the higher rank plays.
    /// </summary>
    public int SourceRank;
    public MotionLayer Motion;
}

/// <summary>
/// Of all candidates of a group, only the one of highest priority plays.
/// </summary>
public sealed class MotionLayer
{
    public string Group;
    public int Priority;
    public MotionBlend Blend;
    public WeightedMotion[] Samples;
}

/// <summary>
/// How a layer's samples combine; the default mixes them in proportion to their weights.
/// </summary>
public struct MotionBlend
{
}

public struct WeightedMotion
{
    public MotionClip Clip;
    /// <summary>
    /// In cycles of the clip: the whole part is dropped, so the clip loops.
    /// </summary>
    public double Time;
    public float Weight;
    public string Token;
}
