// Stand-in of the game's RoR2 assembly: a character's body, model and their components, and ChildLocator.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    /// <summary>The model of a character: the renderers it draws and the materials they show.</summary>
    public class CharacterModel : MonoBehaviour
    {
        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();
        public LightInfo[] baseLightInfos = Array.Empty<LightInfo>();
        /// <summary>Set when baseRendererInfos changed; the next LateUpdate gives each renderer its material again.</summary>
        public bool forceUpdate;

        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public AssetReferenceT<Material> defaultMaterialAddress;
            public bool ignoreOverlays;
            public bool hideOnDeath;
        }

        [Serializable] public struct LightInfo { }

        void LateUpdate()
        {
            if (!forceUpdate) return;
            forceUpdate = false;
            foreach (var info in baseRendererInfos ?? Array.Empty<RendererInfo>())
                if (info.renderer && info.defaultMaterial) info.renderer.sharedMaterial = info.defaultMaterial;
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class CharacterBody : MonoBehaviour
    {
        /// <summary>Raised from each body's Start.</summary>
        public static event Action<CharacterBody> onBodyStartGlobal;
        Dictionary<BuffDef, int> buffs = new Dictionary<BuffDef, int>();

        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();

        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;
        public int GetBuffCount(BuffDef buffDef) => buffDef && buffs.TryGetValue(buffDef, out var count) ? count : 0;
        public void AddBuff(BuffDef buffDef) { if (buffDef) buffs[buffDef] = GetBuffCount(buffDef) + 1; }
        public void RemoveBuff(BuffDef buffDef)
        {
            int count = GetBuffCount(buffDef);
            if (count > 1) buffs[buffDef] = count - 1; else if (count == 1) buffs.Remove(buffDef);
        }

        // A copy of a body starts without the original's buffs.
        void Awake() { buffs = new Dictionary<BuffDef, int>(); }
        void Start() { onBodyStartGlobal?.Invoke(this); }
    }

    public class CharacterMotor : MonoBehaviour
    {
        public bool isGrounded;
        public Vector3 velocity;
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health = 100f;
        public bool alive => health > 0f;
    }

    public class ChefController : MonoBehaviour
    {
        public bool cleaversAway;
    }
}

/// <summary>Names transforms of a model so that code can find them by name.</summary>
public class ChildLocator : MonoBehaviour
{
    [Serializable]
    struct NameTransformPair
    {
        [SerializeField] string name;
        [SerializeField] Transform transform;
        public NameTransformPair(string name, Transform transform) { this.name = name; this.transform = transform; }
        public string Name => name;
        public Transform Transform => transform;
    }

    [SerializeField] NameTransformPair[] transformPairs = Array.Empty<NameTransformPair>();

    /// <summary>Adds a named entry, as the game's prefab data holds them.</summary>
    public void AddChild(string childName, Transform child) { transformPairs = transformPairs.Concat(new[] { new NameTransformPair(childName, child) }).ToArray(); }
    public Transform FindChild(string childName) => transformPairs.FirstOrDefault(p => p.Name == childName).Transform;
}
