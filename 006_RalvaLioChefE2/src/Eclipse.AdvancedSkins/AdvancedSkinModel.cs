/*
 * Each LateUpdate looks up which registered application matches the current skin and the captured
 * renderer's current mesh, tearing down the old rig when that changes and building a new one when
 * a match appears. Setup must run in order: CaptureNativeTemplate once, then Prepare, after which
 * LateUpdate does the work. While a skin is worn, Pose asks the motion source for candidates,
 * keeps one per group, blends their weighted clip samples into per-bone sums and writes the
 * averages to the created bones. End undoes Begin, and any exception restores the captured mesh
 * and materials and disables the component.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace Eclipse.AdvancedSkins;

/// <summary>
/// Brings an advanced skin to life on its model: while the model wears a registered application
/// and the captured renderer shows its mesh, the skin's own bones are built under the model, posed
/// from the motion source each LateUpdate, and handed to the renderer.
/// </summary>
public sealed class AdvancedSkinModel : MonoBehaviour
{
    // Serialized so that a clone of a prepared prefab keeps its template.
    [SerializeField] SkinnedMeshRenderer nativeRenderer;
    [SerializeField] Animator nativeAnimator;
    [SerializeField] Mesh nativeMesh;
    [SerializeField] Material[] nativeMaterials;
    [SerializeField] Transform[] nativeBones;
    [SerializeField] bool captured;
    /// <summary>
    /// Both collections are cleared and refilled on every Pose call; winners holds one candidate
    /// per motion group, compared by ordinal string.
    /// </summary>
    readonly List<NativeMotionCandidate> candidates = new List<NativeMotionCandidate>();
    readonly Dictionary<string, NativeMotionCandidate> winners = new Dictionary<string, NativeMotionCandidate>(StringComparer.Ordinal);
    AdvancedSkinApplications.Application application;
    MotionBank bank;
    MotionClip fallback;
    double fallbackTime;
    Transform[] bones;
    HashSet<string> replaced;
    ISkinEffectDriver effects;
    ISkinMotionSource source;
    /// <summary>
    /// Per-bone accumulators sized in Begin; rotations packs four floats per bone in x, y, z, w
    /// order at index bone * 4.
    /// </summary>
    Vector3[] positions, scales;
    float[] rotations;

    public bool HasNativeSnapshot => captured;

    /// <summary>
    /// The body whose live model this is; null on a display, which has no body.
    /// </summary>
    public CharacterBody AssociatedBody
    {
        get
        {
            CharacterModel model = GetComponent<CharacterModel>();
            // A live model's CharacterModel names its body directly; otherwise a parent body
            // counts only if its model locator points at this exact transform.
            if (model && model.body) return model.body;
            CharacterBody body = GetComponentInParent<CharacterBody>();
            return body && body.modelLocator && body.modelLocator.modelTransform == transform ? body : null;
        }
    }

    /// <summary>
    /// Records the native state once, so a later call cannot take a skin-altered state for native.
    /// </summary>
    public void CaptureNativeTemplate(SkinnedMeshRenderer renderer, Animator animator, Mesh mesh, Material[] materials)
    {
        if (captured) throw new InvalidOperationException("Native template already captured on " + name);
        if (!renderer || !renderer.transform.IsChildOf(transform) || !animator || !mesh || materials == null || materials.Any(m => !m))
            throw new ArgumentException("Incomplete native template for " + name);
        nativeRenderer = renderer; nativeAnimator = animator; nativeMesh = mesh;
        // The arrays are cloned so that later edits to the caller's arrays do not alter the stored
        // template.
        nativeMaterials = (Material[])materials.Clone(); nativeBones = (Transform[])renderer.bones.Clone();
        captured = true;
    }

    /// <summary>
    /// Checks that the template still stands and enables the component again after a failure.
    /// </summary>
    public void Prepare()
    {
        if (!captured) throw new InvalidOperationException("No native template captured on " + name);
        if (!nativeRenderer || !nativeAnimator || !nativeRenderer.transform.IsChildOf(transform)) throw new InvalidOperationException("Native template of " + name + " was lost");
        enabled = true;
    }

    void LateUpdate()
    {
        // Nothing runs until a template exists, so an uncaptured component never touches the
        // renderer.
        if (!captured) return;
        try
        {
            AdvancedSkinApplications.Application worn = Worn();
            // When the worn application changes from one to another, End runs first and Begin
            // builds the new rig in the same frame.
            if (application != null && application != worn) End();
            if (worn == null) return;
            if (application == null) Begin(worn);
            Pose();
            effects.Update();
        }
        catch (Exception e)
        {
            // A skin that cannot run falls back to the native look until Prepare is called again,
            // rather than failing each frame.
            End();
            // End only restores the bones, so the captured mesh and materials are put back here as
            // well.
            if (nativeRenderer) { nativeRenderer.sharedMesh = nativeMesh; nativeRenderer.sharedMaterials = nativeMaterials; }
            Debug.LogError("ADVANCED_SKIN_FAILED " + name + " " + e);
            enabled = false;
        }
    }

    AdvancedSkinApplications.Application Worn()
    {
        ModelSkinController controller = GetComponent<ModelSkinController>();
        if (!controller || controller.skins == null || !nativeRenderer) return null;
        int index = controller.currentSkinIndex;
        // An out-of-range skin index counts as no application.
        return index >= 0 && index < controller.skins.Length ? AdvancedSkinApplications.Find(controller.skins[index], nativeRenderer.sharedMesh) : null;
    }

    void Begin(AdvancedSkinApplications.Application worn)
    {
        // The application is set before anything can throw, so if a later step fails, End still
        // sees it and destroys the bones already created.
        application = worn;
        AdvancedSkinDefinition definition = worn.Definition;
        bank = definition.Motion;
        fallback = bank.Find(definition.FallbackClip);
        fallbackTime = 0;
        int count = bank.Bones.Length;
        bones = new Transform[count];
        for (int i = 0; i < count; i++)
        {
            MotionBone bone = bank.Bones[i];
            Transform t = new GameObject(bone.Name) { layer = gameObject.layer }.transform;
            // The bank only allows a parent index lower than the bone's own, so the parent
            // transform always exists by this point.
            t.SetParent(bone.Parent < 0 ? transform : bones[bone.Parent], false);
            t.localPosition = bone.Position; t.localRotation = bone.Rotation; t.localScale = bone.Scale;
            bones[i] = t;
        }
        positions = new Vector3[count]; scales = new Vector3[count]; rotations = new float[count * 4];
        // These names are handed to the motion source on each Observe call.
        replaced = new HashSet<string>(bank.Bones.Select(b => b.Name), StringComparer.Ordinal);
        // The renderer is pointed at the new bones here; End hands back the captured native bone
        // array.
        nativeRenderer.bones = bones;
        effects = definition.CreateEffects(nativeRenderer) ?? throw new InvalidOperationException("The skin created no effect driver");
        source = definition.CreateMotionSource(nativeAnimator, bank) ?? throw new InvalidOperationException("The skin created no motion source");
    }

    void Pose()
    {
        candidates.Clear();
        source.Observe(candidates, replaced);
        winners.Clear();
        foreach (NativeMotionCandidate candidate in candidates)
        {
            MotionLayer layer = candidate.Motion;
            if (layer == null || string.IsNullOrEmpty(layer.Group) || layer.Samples == null) throw new InvalidOperationException("Incomplete motion candidate");
            // Higher priority wins, a tie goes to the higher source rank, and a full tie keeps the
            // earlier candidate. For example, two candidates in one group, both priority 2 with
            // ranks 0 and 1, leave the rank 1 candidate.
            if (!winners.TryGetValue(layer.Group, out NativeMotionCandidate best) || layer.Priority > best.Motion.Priority || layer.Priority == best.Motion.Priority && candidate.SourceRank > best.SourceRank)
                winners[layer.Group] = candidate;
        }
        Array.Clear(positions, 0, positions.Length); Array.Clear(scales, 0, scales.Length); Array.Clear(rotations, 0, rotations.Length);
        float total = 0;
        foreach (NativeMotionCandidate winner in winners.Values)
            foreach (WeightedMotion sample in winner.Motion.Samples) total += Accumulate(sample.Clip, sample.Time, sample.Weight);
        // The total is zero when there are no winners or every weight is zero. The fallback clip
        // then advances by deltaTime over its duration in cycles, wrapping at 1: a 2 second clip
        // at dt 0.5 moves a quarter cycle.
        if (total <= 0)
        {
            fallbackTime = (fallbackTime + Time.deltaTime / fallback.Duration) % 1;
            total = Accumulate(fallback, fallbackTime, 1);
        }
        for (int i = 0; i < bones.Length; i++)
        {
            if (!bones[i]) throw new InvalidOperationException("Advanced skin bone destroyed: " + bank.Bones[i].Name);
            // The summed quaternion is normalized; a near-zero sum, as from empty weights, falls
            // back to the bone's rest rotation.
            float x = rotations[i * 4], y = rotations[i * 4 + 1], z = rotations[i * 4 + 2], w = rotations[i * 4 + 3], length = (float)Math.Sqrt(x * x + y * y + z * z + w * w);
            // Dividing by the total weight turns the sums into a weighted average, so samples
            // weighted 1 and 1 give the mean of the two poses.
            bones[i].localPosition = positions[i] / total;
            bones[i].localRotation = length > 1e-6f ? new Quaternion(x / length, y / length, z / length, w / length) : bank.Bones[i].Rotation;
            bones[i].localScale = scales[i] / total;
        }
    }

    /// <summary>
    /// Adds a clip's pose at a time in cycles, with linear keyframe interpolation, and returns the
    /// weight it added.
    /// </summary>
    float Accumulate(MotionClip clip, double time, float weight)
    {
        if (clip == null || clip.Bank != bank || double.IsNaN(time) || double.IsInfinity(time) || !SkinFile.Finite(weight) || weight < 0) throw new InvalidOperationException("Invalid motion sample");
        if (weight == 0) return 0;
        // Only the fractional part of the time is used, and it spans frames 0 to Frames - 1. With
        // 5 frames and time 1.3, frame is 1.2, so frame 1 gets 0.8 of the weight and frame 2 gets
        // 0.2. A negative time such as -0.25 maps to 0.75, and a one-frame clip reads frame 0
        // twice.
        double frame = (time - Math.Floor(time)) * (clip.Frames - 1);
        int first = (int)frame, second = Math.Min(first + 1, clip.Frames - 1);
        float along = (float)(frame - first);
        Add(clip, first, weight * (1 - along));
        Add(clip, second, weight * along);
        return weight;
    }

    void Add(MotionClip clip, int frame, float weight)
    {
        int count = bones.Length;
        for (int i = 0; i < count; i++)
        {
            // Clip data is frame-major, so k is frame * bone count + bone.
            int k = frame * count + i, r = i * 4;
            positions[i] += clip.Positions[k] * weight;
            scales[i] += clip.Scales[k] * weight;
            // q and -q are one rotation: each is added on the side of what is already summed, so
            // that neighbouring rotations never cancel out.
            Quaternion q = clip.Rotations[k];
            float signed = rotations[r] * q.x + rotations[r + 1] * q.y + rotations[r + 2] * q.z + rotations[r + 3] * q.w < 0 ? -weight : weight;
            rotations[r] += q.x * signed; rotations[r + 1] += q.y * signed; rotations[r + 2] += q.z * signed; rotations[r + 3] += q.w * signed;
        }
    }

    void End()
    {
        if (application == null) return;
        application = null;
        // Each disposal is caught separately so one failing driver does not block the other or the
        // restore below.
        foreach (IDisposable part in new IDisposable[] { effects, source })
            try { part?.Dispose(); }
            catch (Exception e) { Debug.LogError("ADVANCED_SKIN_DISPOSE_FAILED " + name + " " + e); }
        effects = null; source = null;
        // The native bones are restored before the created ones are destroyed, so the renderer
        // never points at destroyed transforms.
        if (nativeRenderer) nativeRenderer.bones = nativeBones;
        if (bones != null) foreach (Transform bone in bones) if (bone) Destroy(bone.gameObject);
        bones = null;
    }

    /// <summary>
    /// Disabling or destroying the component runs the same teardown; End returns at once when no
    /// application is active.
    /// </summary>
    void OnDisable() => End();
    void OnDestroy() => End();
}
