// Stand-in of the game's RoR2 assembly: the body, survivor and skin catalogs, content defs and startup events.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public static class RoR2Application
    {
        /// <summary>Raised by the game once loading is done.</summary>
        public static Action onLoad;
    }

    /// <summary>The game's content registers body prefabs; the catalog serves them once its initializer ran.</summary>
    public static class BodyCatalog
    {
        static readonly List<GameObject> registered = new List<GameObject>();
        static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

        public static void RegisterBody(GameObject bodyPrefab) { if (bodyPrefab) registered.Add(bodyPrefab); }
        public static IEnumerable<GameObject> allBodyPrefabs => bodyPrefabs;
        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(b => b && b.name == bodyName);

        [SystemInitializer]
        static void Init() { bodyPrefabs = registered.ToArray(); }
    }

    public sealed class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
    }

    public static class SurvivorCatalog
    {
        static readonly List<SurvivorDef> registered = new List<SurvivorDef>();
        static SurvivorDef[] survivorDefs = Array.Empty<SurvivorDef>();

        public static void RegisterSurvivor(SurvivorDef survivorDef) { if (survivorDef) registered.Add(survivorDef); }
        public static IEnumerable<SurvivorDef> allSurvivorDefs => survivorDefs;
        public static SurvivorDef FindSurvivorDefFromBody(GameObject bodyPrefab) => bodyPrefab ? survivorDefs.FirstOrDefault(s => s && s.bodyPrefab == bodyPrefab) : null;

        [SystemInitializer(typeof(BodyCatalog))]
        static void Init() { survivorDefs = registered.ToArray(); }
    }

    /// <summary>Records, when it initializes, the skins each body's model offers at that moment.</summary>
    public static class SkinCatalog
    {
        static readonly Dictionary<string, SkinDef[]> bodySkins = new Dictionary<string, SkinDef[]>();

        /// <summary>The skins recorded for the body of that name; empty when none were.</summary>
        public static SkinDef[] FindSkinsForBody(string bodyName) => bodySkins.TryGetValue(bodyName, out var skins) ? skins : Array.Empty<SkinDef>();

        [SystemInitializer(typeof(BodyCatalog))]
        static void Init()
        {
            bodySkins.Clear();
            foreach (var body in BodyCatalog.allBodyPrefabs)
            {
                var locator = body.GetComponent<ModelLocator>();
                var controller = locator && locator.modelTransform ? locator.modelTransform.GetComponent<ModelSkinController>() : null;
                bodySkins[body.name] = controller && controller.skins != null ? (SkinDef[])controller.skins.Clone() : Array.Empty<SkinDef>();
            }
        }
    }

    public sealed class UnlockableDef : ScriptableObject { }

    public sealed class BuffDef : ScriptableObject { }

    public static class DLC1Content
    {
        public static class Buffs
        {
            public static readonly BuffDef VoidSurvivorCorruptMode = Create("bdVoidSurvivorCorruptMode");
        }

        static BuffDef Create(string name)
        {
            var buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = name;
            return buff;
        }
    }
}

namespace RoR2.UI.MainMenu
{
    public static class MainMenuController
    {
        /// <summary>Raised by the game each time the main menu is built.</summary>
        public static Action OnMainMenuInitialised;
    }
}

namespace RoR2.ContentManagement
{
    public enum AsyncReferenceHandleUnloadType { Preload, AtNextStageLoad }
}
