// Stand-in of the Unity engine: Transform hierarchy with local and world space.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentValue;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 position0 = Vector3.zero, scale0 = Vector3.one;
        Quaternion rotation0 = Quaternion.identity;
        internal Transform() { }

        public Vector3 localPosition { get => position0; set => position0 = value; }
        public Quaternion localRotation { get => rotation0; set => rotation0 = value.normalized; }
        public Vector3 localScale { get => scale0; set => scale0 = value; }
        public Vector3 localEulerAngles { get => rotation0.eulerAngles; set => rotation0 = Quaternion.Euler(value); }
        public Transform parent { get => parentValue; set => SetParent(value, true); }
        public Transform root => parentValue ? parentValue.root : this;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(position0, rotation0, scale0);
                return parentValue ? parentValue.localToWorldMatrix * local : local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentValue ? parentValue.localToWorldMatrix.MultiplyPoint3x4(position0) : position0;
            set => position0 = parentValue ? parentValue.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }
        public Quaternion rotation
        {
            get => parentValue ? parentValue.rotation * rotation0 : rotation0;
            set => rotation0 = parentValue ? Quaternion.Inverse(parentValue.rotation) * value : value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// The parent's lossy scale is multiplied by the local scale one component at a time, which
        /// ignores parent rotation. Unity takes lossyScale from the world matrix, so the two differ
        /// under a rotated parent with non-uniform scale.
        /// </summary>
        public Vector3 lossyScale => parentValue ? Vector3.Scale(parentValue.lossyScale, scale0) : scale0;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentValue) return;
            bool wasActive = gameObject.activeInHierarchy;
            var world = localToWorldMatrix;
            if (parentValue) parentValue.children.Remove(this);
            parentValue = p ? p : null;
            if (parentValue) parentValue.children.Add(this);
            if (worldPositionStays)
            {
                var local = parentValue ? parentValue.worldToLocalMatrix * world : world;
                position0 = local.GetColumn(3);
                scale0 = new Vector3(((Vector3)local.GetColumn(0)).magnitude, ((Vector3)local.GetColumn(1)).magnitude, ((Vector3)local.GetColumn(2)).magnitude);
                rotation0 = Quaternion.LookRotation((Vector3)local.GetColumn(2) / scale0.z, (Vector3)local.GetColumn(1) / scale0.y);
            }
            if (wasActive != gameObject.activeInHierarchy) gameObject.ActivationChanged(!wasActive);
        }

        // Finds a descendant by a slash-separated path of names, as Unity's Transform.Find does.
        public Transform Find(string path)
        {
            var current = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var child in current.children) if (child.name == part) { next = child; break; }
                if (!next) return null;
                current = next;
            }
            return current;
        }
        public bool IsChildOf(Transform p)
        {
            for (var t = this; t; t = t.parentValue) if (t == p) return true;
            return false;
        }
    }
}
