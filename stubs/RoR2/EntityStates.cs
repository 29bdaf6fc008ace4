// Stand-in of the game's RoR2 assembly: entity states, their state machine and the On.* hook of DeathState.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace RoR2
{
    /// <summary>A component of a body that holds its current entity state.</summary>
    public class EntityStateMachine : MonoBehaviour
    {
        public EntityStates.EntityState state { get; private set; }

        /// <summary>Leaves the current state and enters newState at once.</summary>
        public void SetState(EntityStates.EntityState newState)
        {
            if (newState == null) throw new ArgumentNullException(nameof(newState));
            state?.OnExit();
            newState.outer = this;
            state = newState;
            newState.OnEnter();
        }
    }
}

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;
        public virtual void OnEnter() { }
        public virtual void OnExit() { }

        /// <summary>The model of the body that runs this state, if it has one.</summary>
        protected Transform GetModelTransform()
        {
            var locator = outer ? outer.GetComponent<ModelLocator>() : null;
            return locator ? locator.modelTransform : null;
        }
    }
}

namespace EntityStates.Drifter
{
    public class DeathState : EntityState
    {
        /// <summary>What the model's renderers showed as the death started, one "renderer name: mesh name" a line.</summary>
        public readonly List<string> shownRenderers = new List<string>();

        public override void OnEnter() { global::On.EntityStates.Drifter.DeathState.Run(this); }

        // The game's own OnEnter, innermost under the hooks.
        internal void OrigOnEnter()
        {
            base.OnEnter();
            shownRenderers.Clear();
            var model = GetModelTransform();
            if (!model) return;
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(false).Where(r => r.enabled))
            {
                var mesh = renderer is SkinnedMeshRenderer skinned ? skinned.sharedMesh
                    : renderer.GetComponent<MeshFilter>() ? renderer.GetComponent<MeshFilter>().sharedMesh : null;
                shownRenderers.Add(renderer.name + ": " + (mesh ? mesh.name : "(no mesh)"));
            }
        }
    }
}

namespace EntityStates.Toolbot
{
    public class ToolbotDualWield : EntityState
    {
        static GameObject coverPrefab;
        GameObject coverLeftInstance, coverRightInstance;

        /// <summary>Sets the prefab that each entry into this state copies twice onto the model.</summary>
        public static void SetCoverPrefab(GameObject prefab) { coverPrefab = prefab; }

        public override void OnEnter()
        {
            base.OnEnter();
            var model = GetModelTransform();
            if (!coverPrefab || !model) return;
            coverLeftInstance = UnityEngine.Object.Instantiate(coverPrefab, model);
            coverRightInstance = UnityEngine.Object.Instantiate(coverPrefab, model);
        }

        public override void OnExit()
        {
            if (coverLeftInstance) UnityEngine.Object.Destroy(coverLeftInstance);
            if (coverRightInstance) UnityEngine.Object.Destroy(coverRightInstance);
            base.OnExit();
        }
    }
}

namespace On.EntityStates.Drifter
{
    /// <summary>Hooks of DeathState in the form the game's hook assembly gives them.</summary>
    public static class DeathState
    {
        public delegate void orig_OnEnter(global::EntityStates.Drifter.DeathState self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Drifter.DeathState self);

        static readonly List<hook_OnEnter> onEnter = new List<hook_OnEnter>();

        /// <summary>The hook added last runs outermost; the game's own OnEnter runs innermost.</summary>
        public static event hook_OnEnter OnEnter
        {
            add { if (value != null) onEnter.Add(value); }
            remove { int i = onEnter.LastIndexOf(value); if (i >= 0) onEnter.RemoveAt(i); }
        }

        internal static void Run(global::EntityStates.Drifter.DeathState self)
        {
            orig_OnEnter call = s => s.OrigOnEnter();
            foreach (var hook in onEnter.ToArray())
            {
                var inner = call;
                call = s => hook(inner, s);
            }
            call(self);
        }
    }
}
