// Stand-in of the game's content: survivors' body and display prefabs, default skins and addressable assets, built in code.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Game
{
    /// <summary>Where a renderer's native mesh is: on the renderer (and in the default skin), in the default skin only, or at an address the default skin names.</summary>
    enum MeshSource { Renderer, Replacement, Address }

    /// <summary>
    /// The game loads its survivor prefabs, skins and meshes from Addressables. Here they are
    /// assembled in code, so object names, hierarchy and bone counts are set by these lines and
    /// need not match the game's.
    /// </summary>
    static class Content
    {
        static readonly Shader standard = new Shader("Hopoo Games/Deferred/Standard");
        public static readonly List<SurvivorDef> Survivors = new List<SurvivorDef>();

        /// <summary>Builds every survivor and registers it with the catalogs and Addressables.</summary>
        public static void Build()
        {
            Addressables.Register("RoR2/Base/Shaders/HGStandardTransparent.shader", new Shader("Hopoo Games/Deferred/Standard Transparent"));
            var cover = new GameObject("ToolbotDualWieldCover");
            var coverBones = Enumerable.Range(0, 2).Select(i => Bone(cover.transform, "cover_" + i, new Vector3(0, 0.1f * i, 0))).ToArray();
            var coverRenderer = Skinned(cover.transform, "ToolbotCoverMesh", MeshOf("meshToolbotCover", cover.transform, coverBones), coverBones);
            coverRenderer.sharedMaterial = Material("matToolbotCover");
            EntityStates.Toolbot.ToolbotDualWield.SetCoverPrefab(cover);

            Survivor("CrocoBody", "mdlCroco", (m, d) =>
            {
                var bones = Armature(m, "CrocoArmature", "Croco", 94);
                d.Skinned("CrocoMesh", bones, MeshSource.Replacement, byAddress: true);
                d.Skinned("CrocoSpineMesh", bones, MeshSource.Renderer);
            });
            Survivor("MercBody", "mdlMerc", (m, d) =>
            {
                var bones = Armature(m, "MercArmature", "Merc", 93);
                d.Skinned("MercMesh", bones, MeshSource.Renderer);
                d.Skinned("MercSwordMesh", bones, MeshSource.Renderer);
            });
            Survivor("CommandoBody", "mdlCommandoDualies", (m, d) =>
            {
                var bones = Armature(m, "CommandoArmature", "Commando", 78, (5, "head"));
                d.Skinned("CommandoMesh", bones, MeshSource.Address);
                d.Static("GunMeshL", Bone(bones[0].parent, "gun.l", new Vector3(-0.3f, 1, 0)));
                d.Static("GunMeshR", Bone(bones[0].parent, "gun.r", new Vector3(0.3f, 1, 0)));
            });
            Survivor("VoidSurvivorBody", "mdlVoidSurvivor", (m, d) =>
            {
                var bones = Armature(m, "VoidSurvivorArmature", "VoidSurvivor", 71);
                d.Skinned("mdlVoidSurvivorBody", bones, MeshSource.Renderer, byAddress: true);
                foreach (var part in new[] { "mdlVoidSurvivorHead", "mdlVoidSurvivorMetal", "metalcollar.001" }) d.Skinned(part, bones, MeshSource.Renderer);
            });
            Survivor("DrifterBody", "mdlDrifter", (m, d) =>
            {
                var bones = Armature(m, "DrifterArmature", "Drifter", 120);
                d.Skinned("meshDrifter", bones, MeshSource.Address);
                d.Skinned("meshBag", bones, MeshSource.Renderer, inModel: false);
            });
            Survivor("ChefBody", "mdlChef", (m, d) =>
            {
                var bones = Armature(m, "ChefArmature", "Chef", 61);
                var chef = d.Skinned("meshChef", bones, MeshSource.Replacement);
                chef.transform.localPosition = Vector3.zero;
                chef.transform.localScale = Vector3.one * 100f;
                chef.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                foreach (var part in new[] { "meshChefPizzaCutter", "meshlChefCleaver", "meshChefOven", "meshChefIceBox" }) d.Skinned(part, bones, MeshSource.Replacement);
                // Only the Chef model gets an Animator here, and it has no controller. In the game
                // each survivor model carries an Animator with its controller.
                m.gameObject.AddComponent<Animator>();
            }, body => body.AddComponent<ChefController>());
            Survivor("HuntressBody", "mdlHuntress", (m, d) =>
            {
                var bones = Armature(m, "HuntressArmature", "Huntress", 69, (5, "head"));
                d.Skinned("HuntressMesh", bones, MeshSource.Replacement);
                d.Skinned("BowMesh", bones, MeshSource.Renderer, byAddress: true);
                d.Skinned("HuntressScarfMesh", bones, MeshSource.Renderer);
            });
            Survivor("TreebotBody", "mdlTreebot", (m, d) =>
            {
                var armature = new GameObject("TreebotArmature").transform;
                armature.SetParent(m, false);
                var root = Bone(armature, "ROOT", Vector3.zero);
                var platform = Bone(root, "PlatformBase", new Vector3(0, 1, 0));
                var named = new[] { root, platform, Bone(platform, "FlowerBase", new Vector3(0, 1.6f, 0)),
                    Bone(root, "Foot.Front.l", new Vector3(-0.6f, 0, 0.5f)), Bone(root, "Foot.Front.r", new Vector3(0.6f, 0, 0.5f)), Bone(root, "Foot.Back.r", new Vector3(0, 0, -0.7f)) };
                var bones = named.Concat(Enumerable.Range(6, 84).Select(i => Bone(root, "Treebot_" + i.ToString("00"), new Vector3(0, 0.02f * i, 0)))).ToArray();
                d.Skinned("TreebotBotMesh", bones, MeshSource.Renderer);
                foreach (var part in new[] { "TreebotRootMesh", "TreebotLeafletMesh", "TreebotFlowerMesh" }) d.Skinned(part, bones, MeshSource.Renderer, byAddress: true);
                var muzzle = new GameObject("MuzzleSyringe").transform;
                muzzle.SetParent(named[2], false);
                // Only the Treebot model gets a ChildLocator here, and it holds one child. Each
                // game survivor model carries a ChildLocator with many named children.
                m.gameObject.AddComponent<ChildLocator>().AddChild("MuzzleSyringe", muzzle);
            });
            Survivor("Bandit2Body", "mdlBandit2", (m, d) =>
            {
                var armature = new GameObject("BanditArmature").transform;
                armature.SetParent(m, false);
                var root = Bone(armature, "ROOT", Vector3.zero);
                var main = Bone(Bone(root, "base", new Vector3(0, 1, 0)), "MainWeapon", new Vector3(0.3f, 1, 0));
                var side = Bone(armature, "SideWeapon", new Vector3(-0.3f, 1, 0));
                var spinner = Bone(side, "SideWeaponSpinner", new Vector3(-0.3f, 1, 0));
                var bones = new[] { root, root.Find("base"), main, side, spinner }.Concat(Enumerable.Range(5, 93).Select(i => Bone(root, "Bandit2_" + i.ToString("00"), new Vector3(0, 0.02f * i, 0)))).ToArray();
                d.Skinned("Bandit2BodyMesh", bones, MeshSource.Address);
                d.Static("BanditShotgunMesh", main);
                d.Static("BanditPistolMesh", spinner);
                foreach (var part in new[] { "Bandit2ArmsMesh", "Bandit2CoatMesh", "Bandit2HatMesh", "Bandit2AccessoriesMesh" }) d.Skinned(part, bones, MeshSource.Renderer);
            });
            Survivor("ToolbotBody", "mdlToolbot", (m, d) =>
            {
                var bones = Armature(m, "ToolbotArmature", "Toolbot", 64, (1, "head"), (2, "spear.1"), (3, "spear.2"), (4, "saw.1"), (5, "saw.2"), (6, "grenade.1"), (7, "grenade.2"));
                d.Skinned("ToolbotMesh", bones, MeshSource.Renderer, mesh: ToolbotMesh(m, bones));
            });
        }

        /// <summary>
        /// One survivor: an inactive body prefab with its model, and an inactive display prefab whose
        /// model is built by the same code, so both carry the same renderers and bone names.
        /// </summary>
        static void Survivor(string bodyName, string modelName, Action<Transform, Defaults> buildModel, Action<GameObject> bodyParts = null)
        {
            string survivor = bodyName.Substring(0, bodyName.Length - "Body".Length);
            var body = new GameObject(bodyName);
            body.SetActive(false);
            // A game body prefab also carries networking and gameplay components such as
            // NetworkIdentity, SkillLocator and InputBankTest. Only these five components are
            // added here.
            var characterBody = body.AddComponent<CharacterBody>();
            var locator = body.AddComponent<ModelLocator>();
            body.AddComponent<CharacterMotor>().isGrounded = true;
            body.AddComponent<HealthComponent>();
            body.AddComponent<EntityStateMachine>();
            bodyParts?.Invoke(body);
            var defaults = new Defaults(survivor);
            var model = Model(body.transform, modelName, defaults, buildModel);
            locator.modelTransform = model.transform;
            model.body = characterBody;

            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skin" + survivor + "Default";
            skin.nameToken = survivor.ToUpperInvariant() + "_DEFAULT_SKIN_NAME";
            R2API.LanguageAPI.Add(skin.nameToken, "Default");
            skin.rootObject = model.gameObject;
            var parameters = ScriptableObject.CreateInstance<SkinDefParams>();
            parameters.name = skin.name + "_params";
            parameters.rendererInfos = defaults.Infos.ToArray();
            parameters.meshReplacements = defaults.Replacements.ToArray();
            parameters.gameObjectActivations = defaults.Activations.ToArray();
            // Every survivor's keys are built under RoR2/Base. The game keeps the assets of DLC
            // survivors, such as VoidSurvivor and Chef, under their DLC folders, so those keys
            // differ from the game's.
            string address = "RoR2/Base/" + survivor + "/" + parameters.name + ".asset";
            Addressables.Register(address, parameters);
            skin.skinDefParamsAddress = new AssetReferenceT<SkinDefParams>(address);
            model.GetComponent<ModelSkinController>().skins = new[] { skin };

            var display = new GameObject(survivor + "Display");
            display.SetActive(false);
            var displayModel = Model(display.transform, modelName, new Defaults(survivor), buildModel);
            displayModel.GetComponent<ModelSkinController>().skins = new[] { skin };

            var survivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
            survivorDef.name = survivor;
            survivorDef.bodyPrefab = body;
            survivorDef.displayPrefab = display;
            BodyCatalog.RegisterBody(body);
            SurvivorCatalog.RegisterSurvivor(survivorDef);
            Survivors.Add(survivorDef);
        }

        static CharacterModel Model(Transform parent, string modelName, Defaults defaults, Action<Transform, Defaults> build)
        {
            var model = new GameObject(modelName);
            model.transform.SetParent(parent, false);
            defaults.Model = model.transform;
            build(model.transform, defaults);
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.baseRendererInfos = defaults.Infos.Where(i => defaults.InModel.Contains(i.renderer)).ToArray();
            model.AddComponent<ModelSkinController>();
            return characterModel;
        }

        /// <summary>Collects what the default skin holds for each renderer of one model.</summary>
        sealed class Defaults
        {
            readonly string survivor;
            public Transform Model;
            public readonly List<CharacterModel.RendererInfo> Infos = new List<CharacterModel.RendererInfo>();
            public readonly List<SkinDefParams.MeshReplacement> Replacements = new List<SkinDefParams.MeshReplacement>();
            public readonly List<SkinDefParams.GameObjectActivation> Activations = new List<SkinDefParams.GameObjectActivation>();
            public readonly HashSet<Renderer> InModel = new HashSet<Renderer>();
            public Defaults(string survivor) { this.survivor = survivor; }

            public SkinnedMeshRenderer Skinned(string name, Transform[] bones, MeshSource source, bool byAddress = false, bool inModel = true, Mesh mesh = null)
            {
                mesh = mesh ?? MeshOf("mesh" + name, Model, bones);
                var renderer = Content.Skinned(Model, name, source == MeshSource.Renderer ? mesh : null, bones);
                renderer.rootBone = bones[0];
                Add(renderer, mesh, source, byAddress, inModel);
                return renderer;
            }

            public MeshRenderer Static(string name, Transform parent)
            {
                var go = new GameObject(name);
                go.transform.SetParent(parent, false);
                var mesh = MeshOf("mesh" + name, go.transform, Array.Empty<Transform>());
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = go.AddComponent<MeshRenderer>();
                Add(renderer, mesh, MeshSource.Renderer, false, true);
                return renderer;
            }

            void Add(Renderer renderer, Mesh mesh, MeshSource source, bool byAddress, bool inModel)
            {
                var material = Material("mat" + survivor + renderer.name);
                renderer.sharedMaterial = material;
                var info = new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = byAddress ? null : material, defaultMaterialAddress = new AssetReferenceT<Material>(byAddress ? Key(material.name + ".mat") : "") };
                if (byAddress) Addressables.Register(Key(material.name + ".mat"), material);
                Infos.Add(info);
                if (inModel) InModel.Add(renderer);
                Activations.Add(new SkinDefParams.GameObjectActivation { gameObject = renderer.gameObject, shouldActivate = true });
                var replacement = new SkinDefParams.MeshReplacement { renderer = renderer, mesh = source == MeshSource.Address ? null : mesh, meshAddress = new AssetReferenceT<Mesh>(source == MeshSource.Address ? Key(mesh.name + ".mesh") : "") };
                if (source == MeshSource.Address) Addressables.Register(Key(mesh.name + ".mesh"), mesh);
                Replacements.Add(replacement);
            }
            string Key(string file) => "RoR2/Base/" + survivor + "/" + file;
        }

        static Transform[] Armature(Transform model, string armatureName, string prefix, int count, params (int index, string name)[] overrides)
        {
            var armature = new GameObject(armatureName).transform;
            armature.SetParent(model, false);
            string format = count >= 100 ? "000" : "00";
            return Enumerable.Range(0, count).Select(i => Bone(armature, overrides.Where(o => o.index == i).Select(o => o.name).FirstOrDefault() ?? prefix + "_" + i.ToString(format), new Vector3(0, 0.02f * i, 0))).ToArray();
        }

        /// <summary>A bone at a model-space position (every prefab's model sits at its root's origin).</summary>
        static Transform Bone(Transform parent, string name, Vector3 modelPosition)
        {
            var bone = new GameObject(name).transform;
            bone.SetParent(parent, false);
            bone.position = modelPosition;
            return bone;
        }

        static SkinnedMeshRenderer Skinned(Transform parent, string name, Mesh mesh, Transform[] bones)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var renderer = go.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh;
            renderer.bones = bones;
            return renderer;
        }

        /// <summary>
        /// Game materials carry their own textures and settings. Here each gets a white main
        /// texture, a flat normal map and a white colour, so the materials differ only in name.
        /// </summary>
        static Material Material(string name)
        {
            var material = new Material(standard) { name = name };
            material.SetTexture("_MainTex", Texture2D.whiteTexture);
            material.SetColor("_Color", Color.white);
            material.SetTexture("_NormalTex", Texture2D.normalTexture);
            material.SetFloat("_NormalStrength", 1f);
            return material;
        }

        /// <summary>A small readable mesh: one triangle on each of the first bones, bind poses for every bone.</summary>
        static Mesh MeshOf(string name, Transform space, Transform[] bones)
        {
            var vertices = new List<Vector3>(); var weights = new List<BoneWeight>(); var triangles = new List<int>();
            // Game meshes are full models. Each mesh here has at most four triangles, one on each
            // leading bone and weighted fully to it, and a single triangle when there are no
            // bones.
            for (int b = 0; b < Math.Max(1, Math.Min(bones.Length, 4)); b++) Triangle(vertices, weights, triangles, new Vector3(0, 0.02f * b, 0), b);
            return Finish(name, space, bones, vertices, weights, triangles);
        }

        /// <summary>The MUL-T mesh: a body triangle on the first bone and one triangle on each tool bone.</summary>
        static Mesh ToolbotMesh(Transform model, Transform[] bones)
        {
            var vertices = new List<Vector3>(); var weights = new List<BoneWeight>(); var triangles = new List<int>();
            Triangle(vertices, weights, triangles, Vector3.zero, 0);
            for (int b = 0; b < bones.Length; b++)
                if (new[] { "spear", "saw", "grenade" }.Any(p => bones[b].name.StartsWith(p, StringComparison.Ordinal))) Triangle(vertices, weights, triangles, bones[b].position, b);
            return Finish("meshToolbot", model, bones, vertices, weights, triangles);
        }

        static void Triangle(List<Vector3> vertices, List<BoneWeight> weights, List<int> triangles, Vector3 at, int bone)
        {
            foreach (var corner in new[] { Vector3.zero, new Vector3(0.1f, 0, 0), new Vector3(0, 0.1f, 0) })
            {
                triangles.Add(vertices.Count);
                vertices.Add(at + corner);
                weights.Add(new BoneWeight { boneIndex0 = bone, weight0 = 1f });
            }
        }

        static Mesh Finish(string name, Transform space, Transform[] bones, List<Vector3> vertices, List<BoneWeight> weights, List<int> triangles)
        {
            var mesh = new Mesh { name = name, vertices = vertices.ToArray(), normals = vertices.Select(_ => Vector3.forward).ToArray(), uv = vertices.Select(v => (Vector2)v).ToArray() };
            if (bones.Length > 0) { mesh.boneWeights = weights.ToArray(); mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * space.localToWorldMatrix).ToArray(); }
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
