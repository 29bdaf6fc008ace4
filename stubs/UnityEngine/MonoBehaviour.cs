// Stand-in of the Unity engine: Behaviour and MonoBehaviour with Unity's message order, coroutines and the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (this is MonoBehaviour b) b.EnabledChanged();
            }
        }
        public bool isActiveAndEnabled => this && enabledValue && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        bool awoken, onEnabled, started;
        internal readonly int order;
        internal int sequence;
        static int nextSequence;

        public MonoBehaviour() { order = GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0; }

        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out var method)) return method;
            for (var t = type; t != null && method == null; t = t.BaseType)
                method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, name)] = method;
        }
        // Sends a Unity message; an exception is logged, as Unity logs it, and the caller goes on.
        internal static object Invoke(Object target, string name)
        {
            var method = Message(target.GetType(), name);
            if (method == null) return null;
            try { return method.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }

        internal void ResetLifecycle() { awoken = onEnabled = started = false; }
        internal void Added()
        {
            sequence = nextSequence++;
            FrameLoop.behaviours.Add(this);
            if (gameObject.activeInHierarchy) HierarchyActivation(true);
        }
        internal void HierarchyActivation(bool active)
        {
            if (destroyed) return;
            if (active)
            {
                if (!awoken) { awoken = true; if (!FrameLoop.behaviours.Contains(this)) { sequence = nextSequence++; FrameLoop.behaviours.Add(this); } Invoke(this, "Awake"); }
                if (enabled && !onEnabled && !destroyed && gameObject.activeInHierarchy) { onEnabled = true; Invoke(this, "OnEnable"); }
            }
            else
            {
                StopAllCoroutines();
                if (onEnabled) { onEnabled = false; Invoke(this, "OnDisable"); }
            }
        }
        internal void EnabledChanged()
        {
            if (!awoken || !gameObject.activeInHierarchy) return;
            if (enabled && !onEnabled) { onEnabled = true; Invoke(this, "OnEnable"); }
            else if (!enabled && onEnabled) { onEnabled = false; Invoke(this, "OnDisable"); }
        }
        internal void Removed(bool active)
        {
            StopAllCoroutines();
            if (onEnabled) { onEnabled = false; Invoke(this, "OnDisable"); }
            if (awoken) Invoke(this, "OnDestroy");
            FrameLoop.behaviours.Remove(this);
        }
        internal bool Runnable => this && enabled && gameObject.activeInHierarchy && awoken;
        internal void RunStart()
        {
            if (started || !Runnable) return;
            started = true;
            if (Invoke(this, "Start") is IEnumerator routine) StartCoroutine(routine);
        }
        internal bool Started => started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            FrameLoop.coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }
        public void StopCoroutine(Coroutine coroutine) { if (coroutine != null) coroutine.Stop(); }
        public void StopAllCoroutines() { foreach (var c in FrameLoop.coroutines.Where(c => c.owner == (object)this).ToArray()) c.Stop(); }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object waiting;
        internal bool done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
        internal void Stop() { done = true; stack.Clear(); FrameLoop.coroutines.Remove(this); }

        // Runs until the routine yields something to wait for; a yielded IEnumerator runs inline.
        internal void Step()
        {
            while (!done)
            {
                if (waiting is Coroutine c && !c.done) return;
                if (waiting is IWaitable w && !w.Ready) return;
                waiting = null;
                var top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (!moved)
                {
                    stack.Pop();
                    if (stack.Count == 0) { Stop(); return; }
                    continue;
                }
                if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                waiting = top.Current ?? FrameLoop.NextFrame;
                return;
            }
        }
    }

    internal interface IWaitable { bool Ready { get; } }
    public class YieldInstruction { }
    /// <summary>
    /// Nothing waits on WaitForEndOfFrame in this stub. Step treats it as a plain yielded value, so
    /// the routine resumes at the next coroutine pass of FrameLoop.Tick, before LateUpdate. Unity
    /// instead resumes it at the end of the frame, after rendering.
    /// </summary>
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction, IWaitable
    {
        readonly float until;
        /// <summary>
        /// The deadline is fixed when the object is built. An instance yielded again after that
        /// time does not wait, and a routine that builds it well before yielding waits less. Unity
        /// counts the seconds from the yield.
        /// </summary>
        public WaitForSeconds(float seconds) { until = Time.time + seconds; }
        bool IWaitable.Ready => Time.time >= until;
    }

    /// <summary>
    /// The stand-in's player loop: the host calls Tick once per frame. Pending Addressables loads
    /// complete, then Start, Update, coroutines and LateUpdate run, and deferred Destroys take effect.
    /// </summary>
    public static class FrameLoop
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly List<Action> frameStart = new List<Action>();
        internal sealed class Frame : IWaitable { internal int number; public bool Ready => Time.frameCount > number; }
        internal static object NextFrame => new Frame { number = Time.frameCount };

        public static void Tick(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            foreach (var action in frameStart.ToArray()) { frameStart.Remove(action); action(); }
            var ordered = behaviours.OrderBy(b => b.order).ThenBy(b => b.sequence).ToArray();
            foreach (var b in ordered) b.RunStart();
            foreach (var b in ordered) if (b.Runnable && b.Started) MonoBehaviour.Invoke(b, "Update");
            foreach (var c in coroutines.ToArray()) if (!c.done) c.Step();
            foreach (var b in ordered) if (b.Runnable && b.Started) MonoBehaviour.Invoke(b, "LateUpdate");
            FlushDestroyed();
        }
        public static void FlushDestroyed()
        {
            while (pendingDestroy.Count > 0)
            {
                var obj = pendingDestroy[0];
                pendingDestroy.RemoveAt(0);
                if (obj) obj.DestroyNow();
            }
        }
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime => deltaTime;
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        /// <summary>
        /// Nothing in this stub reads timeScale. Tick advances deltaTime and time by the full step
        /// whatever its value, unlike Unity, which scales both and leaves only unscaledDeltaTime
        /// unscaled.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
    }

    public static class Debug
    {
        static void Write(string level, object message) => Console.WriteLine("[" + level.PadRight(7) + ":   Unity Log] " + message);
        public static void Log(object message) => Write("Info", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogException(Exception exception) => Write("Error", exception);
    }
}
