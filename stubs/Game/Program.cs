// Stand-in of the game's executable: startup as the game runs it, the character screen, and one survivor played.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.UI.MainMenu;
using UnityEngine;

namespace Game
{
    static class Program
    {
        static int Main(string[] args)
        {
            string plugins = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "PluginsDir").Value;
            string play = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--plugins" && i + 1 < args.Length) plugins = args[++i];
                else if (args[i] == "--play" && i + 1 < args.Length) play = args[++i];
                else return Fail("Unknown argument: " + args[i] + "\nUsage: Game [--plugins <folder>] [--play <skin name>]");
            }
            if (!Directory.Exists(plugins)) return Fail("No plugins folder at " + plugins + " (build first: dotnet build)");

            Content.Build();
            Chainloader.Start(plugins);
            FrameLoop.Tick();
            SystemInitializerAttribute.Execute();
            RoR2Application.onLoad?.Invoke();
            MainMenuController.OnMainMenuInitialised?.Invoke();
            FrameLoop.Tick();
            CharacterScreen();
            if (play == null) return 0;

            var survivor = Content.Survivors.FirstOrDefault(s => Controller(s.bodyPrefab).skins.Any(k => k && k.name == play));
            if (!survivor) return Fail("No survivor has a skin named " + play);
            return Play(survivor, play);
        }

        static int Fail(string message)
        {
            Console.Error.WriteLine(message);
            return 2;
        }

        static ModelSkinController Controller(GameObject prefab) => prefab.GetComponentInChildren<ModelSkinController>(true);

        static void CharacterScreen()
        {
            Console.WriteLine("== Character screen");
            foreach (var survivor in Content.Survivors)
            {
                Console.WriteLine(survivor.bodyPrefab.name + ":");
                foreach (var skin in Controller(survivor.displayPrefab).skins)
                    Console.WriteLine("  skin " + (skin ? skin.name + "  token=" + skin.nameToken + "  \"" + LanguageAPI.GetString(skin.nameToken) + "\"" : "(missing)"));
                Console.WriteLine("  SkinCatalog: " + string.Join(", ", SkinCatalog.FindSkinsForBody(survivor.bodyPrefab.name).Select(s => s ? s.name : "(missing)")));
            }
        }

        /// <summary>Spawns the survivor, wears the skin, and runs the survivor's moment, printing the model after each step.</summary>
        static int Play(SurvivorDef survivor, string skinName)
        {
            var body = survivor.bodyPrefab;
            var characterBody = body.GetComponent<CharacterBody>();
            var model = body.GetComponent<ModelLocator>().modelTransform;
            var controller = model.GetComponent<ModelSkinController>();
            var motor = characterBody.characterMotor;
            var native = new HashSet<Renderer>(model.GetComponentsInChildren<Renderer>(true));
            var nativeBones = new HashSet<Transform>(native.OfType<SkinnedMeshRenderer>().SelectMany(r => r.bones));
            Console.WriteLine("== Playing " + skinName + " on " + body.name);
            // The prefab itself is activated and played, not an instantiated copy as the game
            // spawns its bodies, so every change made in the steps below stays on the prefab that
            // the catalogs hold.
            body.SetActive(true);
            FrameLoop.Tick();
            Step("worn", () => Apply(controller, Array.FindIndex(controller.skins, s => s && s.name == skinName)));

            switch (body.name)
            {
                case "VoidSurvivorBody":
                    Step("corrupt-mode buff gained", () => characterBody.AddBuff(DLC1Content.Buffs.VoidSurvivorCorruptMode));
                    Step("corrupt-mode buff lost", () => characterBody.RemoveBuff(DLC1Content.Buffs.VoidSurvivorCorruptMode));
                    break;
                case "ToolbotBody":
                    Step("dual wield", () => body.GetComponent<EntityStateMachine>().SetState(new EntityStates.Toolbot.ToolbotDualWield()));
                    break;
                case "DrifterBody":
                    Step("walking", () => motor.velocity = new Vector3(0, 0, 6f));
                    Step("death", () =>
                    {
                        motor.velocity = Vector3.zero;
                        var death = new EntityStates.Drifter.DeathState();
                        body.GetComponent<EntityStateMachine>().SetState(death);
                        foreach (var line in death.shownRenderers) Console.WriteLine("  death OnEnter saw " + line);
                    });
                    break;
                case "ChefBody":
                    Step("walking", () => motor.velocity = new Vector3(0, 0, 6f));
                    Step("cleavers away", () => { motor.velocity = Vector3.zero; body.GetComponent<ChefController>().cleaversAway = true; });
                    Step("cleavers back", () => body.GetComponent<ChefController>().cleaversAway = false);
                    break;
                case "TreebotBody":
                    Step("airborne", () => { motor.isGrounded = false; motor.velocity = new Vector3(0, 4f, 0); });
                    break;
            }
            Step("default skin", () => { motor.isGrounded = true; motor.velocity = Vector3.zero; Apply(controller, 0); });
            return 0;

            // Runs the action, ticks three frames (the motor moving the body), then prints the model.
            void Step(string title, Action action)
            {
                action();
                for (int i = 0; i < 3; i++)
                {
                    // The stub CharacterMotor only holds velocity, unlike the game's motor, which
                    // moves the body itself, so each of the three frames adds velocity times 1/60
                    // here: 6 units a second gives 0.1 a frame, 0.3 over one step.
                    body.transform.position += motor.velocity * (1f / 60f);
                    FrameLoop.Tick();
                }
                Console.WriteLine("-- " + title + " (frame " + Time.frameCount + ")");
                foreach (var renderer in model.GetComponentsInChildren<Renderer>(true)) Print(renderer, native.Contains(renderer) ? "  " : "  + ", nativeBones);
            }
        }

        static void Apply(ModelSkinController controller, int index)
        {
            bool applied = false;
            Action<int> done = i => applied = true;
            controller.onSkinApplied += done;
            controller.StartCoroutine(controller.ApplySkinAsync(index, AsyncReferenceHandleUnloadType.AtNextStageLoad));
            for (int frame = 0; frame < 600 && !applied; frame++) FrameLoop.Tick();
            controller.onSkinApplied -= done;
        }

        static void Print(Renderer renderer, string prefix, HashSet<Transform> nativeBones)
        {
            var skinned = renderer as SkinnedMeshRenderer;
            var mesh = skinned ? skinned.sharedMesh : renderer.GetComponent<MeshFilter>() ? renderer.GetComponent<MeshFilter>().sharedMesh : null;
            string line = prefix + renderer.name + " enabled=" + (renderer.enabled && renderer.gameObject.activeInHierarchy)
                + " mesh=" + (mesh ? mesh.name + " vertices=" + mesh.vertexCount + " center=" + mesh.bounds.center.ToString("F4") : "none")
                + " materials=[" + string.Join(", ", renderer.sharedMaterials.Select(m => m ? m.name : "null")) + "]";
            if (skinned)
            {
                var bones = skinned.bones;
                line += " bones=" + bones.Length;
                var added = bones.Where(b => b && !nativeBones.Contains(b)).ToArray();
                if (added.Length > 0)
                    line += " added bones: " + string.Join(" ", added.Take(3).Select(b => b.name + b.localPosition + b.localRotation.eulerAngles))
                        + " zero-scaled: [" + string.Join(", ", added.Where(b => b.localScale == Vector3.zero).Select(b => b.name)) + "]";
            }
            Console.WriteLine(line);
        }
    }
}
