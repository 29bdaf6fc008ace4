// Stand-in of the Unity engine: GameObject and Component, with activation and Instantiate of a hierarchy.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool activeSelfValue = true;
        public Transform transform { get; }
        /// <summary>
        /// Any int is stored here, while Unity accepts only layers 0 to 31 and logs an error for
        /// any other value.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, while Unity throws a UnityException for a tag that is not
        /// defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            this.components.Add(transform);
            all.Add(this);
            foreach (var type in components) AddComponent(type);
        }

        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value || destroyed) return;
            bool was = activeInHierarchy;
            activeSelfValue = value;
            if (was != activeInHierarchy) ActivationChanged(activeInHierarchy);
        }

        // Runs Awake/OnEnable or OnDisable on every behaviour whose object changed activeInHierarchy.
        internal void ActivationChanged(bool nowActive)
        {
            if (!activeSelfValue) return;
            foreach (var b in components.OfType<MonoBehaviour>().ToArray()) b.HierarchyActivation(nowActive);
            foreach (var child in transform.children.ToArray()) child.gameObject.ActivationChanged(nowActive);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            components.Add(component);
            if (component is MonoBehaviour behaviour) behaviour.Added();
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => c).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }
        static void Collect<T>(GameObject g, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            result.AddRange(g.components.Where(c => c).OfType<T>());
            foreach (var child in g.transform.children) Collect(child.gameObject, includeInactive, result);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var found = t.gameObject.components.Where(c => c).OfType<T>().FirstOrDefault();
                if (found != null) return found;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            for (var t = transform; t; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) result.AddRange(t.gameObject.components.Where(c => c).OfType<T>());
            return result.ToArray();
        }

        public static GameObject Find(string name) => all.FirstOrDefault(g => g && g.activeInHierarchy && g.name == name);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            bool active = activeInHierarchy;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in components.ToArray()) c.Destroyed(active);
            if (transform.parent) transform.parent.children.Remove(transform);
            destroyed = true;
            all.Remove(this);
        }

        // A copy of the whole hierarchy; references that point inside the original point inside the copy.
        internal override Object CloneObject(Transform parent, bool worldPositionStays = false)
        {
            if (!this) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(this, map);
            copy.name = name + "(Clone)";
            foreach (var pair in map) if (pair.Key is Component && !(pair.Key is Transform)) Remap((Component)pair.Value, map);
            if (parent) copy.transform.SetParent(parent, worldPositionStays);
            if (copy.activeInHierarchy) copy.ActivationChanged(true);
            return copy;
        }
        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag, activeSelfValue = false };
            map[source] = copy; map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (var c in source.components.Where(c => c && !(c is Transform)))
            {
                // MemberwiseClone copies every field, private and non-serialized ones too, and
                // shares lists and non-Object arrays with the original. Unity's Instantiate copies
                // only serialized fields, deep-copies serialized lists and arrays, and leaves
                // other fields at their initial values.
                var clone = (Component)c.ShallowCopy();
                clone.Attach(copy);
                if (clone is MonoBehaviour b) b.ResetLifecycle();
                copy.components.Add(clone);
                map[c] = clone;
            }
            foreach (var child in source.transform.children)
            {
                var childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.parentValue = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            copy.activeSelfValue = source.activeSelfValue;
            return copy;
        }
        /// <summary>
        /// Only fields that hold an Object or an array of Objects are redirected into the copy.
        /// Objects held in a List or inside a nested class keep pointing at the original, unlike
        /// Unity's Instantiate, which remaps serialized references wherever they sit.
        /// </summary>
        static void Remap(Component clone, Dictionary<Object, Object> map)
        {
            for (var type = clone.GetType(); type != null && type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(clone);
                    if (value is Object o && map.TryGetValue(o, out var mapped)) field.SetValue(clone, mapped);
                    else if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
                    {
                        var copy = (Array)array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var m)) copy.SetValue(m, i);
                        field.SetValue(clone, copy);
                    }
                }
        }
    }

    public class Component : Object
    {
        GameObject owner;
        internal void Attach(GameObject g) => owner = g;
        internal Object ShallowCopy() => (Object)MemberwiseClone();
        public GameObject gameObject => owner;
        public Transform transform => owner ? owner.transform : null;
        public override string name { get => owner ? owner.name : base.name; set { if (owner) owner.name = value; else base.name = value; } }
        public string tag { get => owner.tag; set => owner.tag = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform) { owner.DestroyNow(); return; }
            Destroyed(owner && owner.activeInHierarchy);
        }
        internal void Destroyed(bool active)
        {
            if (destroyed) return;
            if (this is MonoBehaviour b) b.Removed(active);
            owner.components.Remove(this);
            destroyed = true;
        }
        internal override Object CloneObject(Transform parent, bool worldPositionStays = false)
            => ((GameObject)owner.CloneObject(parent, worldPositionStays)).GetComponent(GetType());
    }
}
