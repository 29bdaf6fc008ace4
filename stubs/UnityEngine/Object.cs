// Stand-in of the Unity engine: UnityEngine.Object with Unity's null rule, Destroy and Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        string objectName = "";
        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        // A destroyed object compares equal to null and converts to false; `??` still sees only real null.
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Destroy takes effect at the end of the current frame, as in Unity.
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        /// <summary>
        /// The delay t is ignored here, so the object is destroyed at the end of the current Tick.
        /// Unity waits t seconds first.
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (obj) FrameLoop.pendingDestroy.Add(obj);
        }
        public static void DestroyImmediate(Object obj)
        {
            if (obj) obj.DestroyNow();
        }
        internal virtual void DestroyNow() { destroyed = true; }

        /// <summary>
        /// A real null original throws NullReferenceException from the call on it, while Unity
        /// throws ArgumentException. Only a destroyed original reaches the check in CloneObject.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.CloneObject(null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)original.CloneObject(parent, worldPositionStays);
        public static Object Instantiate(Object original) => original.CloneObject(null);

        internal virtual Object CloneObject(Transform parent, bool worldPositionStays = false)
        {
            if (!this) throw new ArgumentException("The Object you want to instantiate is null.");
            var copy = (Object)MemberwiseClone();
            copy.name = name + "(Clone)";
            return copy;
        }

        // Only objects in an active hierarchy are found, as Unity leaves prefabs and inactive objects out.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            if (typeof(Component).IsAssignableFrom(typeof(T)))
                return GameObject.all.Where(g => g && g.activeInHierarchy)
                    .SelectMany(g => g.components).OfType<T>()
                    .Where(c => c && (!(c is Behaviour b) || b.enabled)).ToArray();
            if (typeof(T).IsAssignableFrom(typeof(GameObject)))
                return GameObject.all.Where(g => g && g.activeInHierarchy).OfType<T>().ToArray();
            return Array.Empty<T>();
        }
    }

    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            MonoBehaviour.Invoke(instance, "Awake");
            MonoBehaviour.Invoke(instance, "OnEnable");
            return instance;
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute { public Type m_Type0; public RequireComponent(Type type) { m_Type0 = type; } }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }
}
