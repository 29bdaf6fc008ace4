// Stand-in of the Unity engine: renderers, mesh filter, property blocks and the Animator component.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] materials0 = Array.Empty<Material>();
        MaterialPropertyBlock block;
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Here visibility is just enabled and active in hierarchy. Unity reports true only while
        /// some camera renders the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public Material sharedMaterial { get => materials0.Length > 0 ? materials0[0] : null; set => materials0 = materials0.Length > 1 ? new[] { value }.Concat(materials0.Skip(1)).ToArray() : new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])materials0.Clone(); set => materials0 = (Material[])(value ?? Array.Empty<Material>()).Clone(); }
        // Reading material or materials gives this renderer its own copies, as Unity does.
        public Material material
        {
            get { if (sharedMaterial && !sharedMaterial.name.EndsWith(" (Instance)")) sharedMaterial = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" }; return sharedMaterial; }
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get { materials0 = materials0.Select(m => m && !m.name.EndsWith(" (Instance)") ? new Material(m) { name = m.name + " (Instance)" } : m).ToArray(); return sharedMaterials; }
            set => sharedMaterials = value;
        }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public Transform probeAnchor { get; set; }
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;
        public int rendererPriority { get; set; }
        public bool forceRenderingOff { get; set; }
        /// <summary>
        /// Gives an empty box at the transform's world position here, whatever the mesh. Unity
        /// gives the world-space bounds of the rendered geometry.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public Bounds localBounds { get; set; }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties == null || properties.IsEmpty ? null : properties.Copy();
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (block != null) foreach (var pair in block.values) dest.values[pair.Key] = pair.Value;
        }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        Transform[] bones0 = Array.Empty<Transform>();
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get => (Transform[])bones0.Clone(); set => bones0 = (Transform[])(value ?? Array.Empty<Transform>()).Clone(); }
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; } = SkinQuality.Auto;
        public bool updateWhenOffscreen { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
    }

    public sealed class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh
        {
            get { if (sharedMesh && !sharedMesh.name.EndsWith(" Instance")) { sharedMesh = Instantiate(sharedMesh); sharedMesh.name = sharedMesh.name.Replace("(Clone)", "") + " Instance"; } return sharedMesh; }
            set => sharedMesh = value;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public bool isEmpty => values.Count == 0;
        internal bool IsEmpty => isEmpty;
        internal MaterialPropertyBlock Copy() { var c = new MaterialPropertyBlock(); foreach (var p in values) c.values[p.Key] = p.Value; return c; }
        public void Clear() => values.Clear();
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
    }

    // The animation system is not simulated: an Animator is a plain component.
    public sealed class Animator : Behaviour
    {
        public bool applyRootMotion { get; set; }
        public float speed { get; set; } = 1f;
        public Avatar avatar { get; set; }
        /// <summary>
        /// Empty in this stub, so nothing advances. Unity's Animator.Update evaluates the animator
        /// by deltaTime.
        /// </summary>
        public void Update(float deltaTime) { }
    }
    public sealed class Avatar : Object { }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }
}
