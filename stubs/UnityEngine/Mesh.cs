// Stand-in of the Unity engine: Mesh with its vertex channels, submeshes and the checks Unity makes on triangles.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct BoneWeight : IEquatable<BoneWeight>
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
        public static bool operator ==(BoneWeight a, BoneWeight b) => a.Equals(b);
        public static bool operator !=(BoneWeight a, BoneWeight b) => !a.Equals(b);
        public bool Equals(BoneWeight o) => boneIndex0 == o.boneIndex0 && boneIndex1 == o.boneIndex1 && boneIndex2 == o.boneIndex2 && boneIndex3 == o.boneIndex3
            && weight0.Equals(o.weight0) && weight1.Equals(o.weight1) && weight2.Equals(o.weight2) && weight3.Equals(o.weight3);
        public override bool Equals(object o) => o is BoneWeight w && Equals(w);
        public override int GetHashCode() => HashCode.Combine(boneIndex0, boneIndex1, boneIndex2, boneIndex3, weight0, weight1, weight2, weight3);
    }

    public sealed class Mesh : Object
    {
        Vector3[] vertexArray = Array.Empty<Vector3>(), normalArray = Array.Empty<Vector3>();
        Vector4[] tangentArray = Array.Empty<Vector4>();
        Vector2[] uvArray = Array.Empty<Vector2>();
        Color[] colorArray = Array.Empty<Color>();
        BoneWeight[] weightArray = Array.Empty<BoneWeight>();
        Matrix4x4[] bindposeArray = Array.Empty<Matrix4x4>();
        List<int[]> submeshes = new List<int[]> { Array.Empty<int>() };
        IndexFormat format = IndexFormat.UInt16;

        public Mesh() { name = ""; }
        public bool isReadable { get; internal set; } = true;
        public Bounds bounds { get; set; }
        public int vertexCount => vertexArray.Length;

        // Getters hand out copies, as Unity's do.
        public Vector3[] vertices { get => (Vector3[])vertexArray.Clone(); set => vertexArray = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Vector3[] normals { get => (Vector3[])normalArray.Clone(); set => normalArray = Channel(value, normalArray, "normals"); }
        public Vector4[] tangents { get => (Vector4[])tangentArray.Clone(); set => tangentArray = Channel(value, tangentArray, "tangents"); }
        public Vector2[] uv { get => (Vector2[])uvArray.Clone(); set => uvArray = Channel(value, uvArray, "uv"); }
        public Color[] colors { get => (Color[])colorArray.Clone(); set => colorArray = Channel(value, colorArray, "colors"); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weightArray.Clone(); set => weightArray = Channel(value, weightArray, "boneWeights"); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])bindposeArray.Clone(); set => bindposeArray = (Matrix4x4[])(value ?? Array.Empty<Matrix4x4>()).Clone(); }
        // A channel must be empty or hold one entry per vertex; Unity refuses any other length.
        T[] Channel<T>(T[] value, T[] current, string channel)
        {
            value = value ?? Array.Empty<T>();
            if (value.Length == 0 || value.Length == vertexArray.Length) return (T[])value.Clone();
            Debug.LogError("Mesh." + channel + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return current;
        }

        public IndexFormat indexFormat { get => format; set => format = value; }
        public int subMeshCount
        {
            get => submeshes.Count;
            set { while (submeshes.Count < value) submeshes.Add(Array.Empty<int>()); if (value >= 0 && submeshes.Count > value) submeshes.RemoveRange(value, submeshes.Count - value); }
        }
        public int[] triangles
        {
            get => submeshes.SelectMany(s => s).ToArray();
            // Unity recalculates the bounds when triangles are assigned. This setter only replaces
            // the submeshes, so bounds keep their old value until RecalculateBounds or
            // SetTriangles with calculateBounds is called.
            set { if (Valid(value)) { submeshes = new List<int[]> { (int[])value.Clone() }; } }
        }
        public int[] GetTriangles(int submesh) => (int[])submeshes[submesh].Clone();
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= submeshes.Count) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            if (!Valid(triangles)) return;
            submeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);
        // Unity refuses indices past the vertex count, and past 65535 under a 16-bit index buffer.
        bool Valid(int[] indices)
        {
            indices = indices ?? Array.Empty<int>();
            if (indices.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return false; }
            foreach (int i in indices)
            {
                if (i < 0 || i >= vertexArray.Length) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + indices.Length + ", VertexCount: " + vertexArray.Length); return false; }
                if (format == IndexFormat.UInt16 && i > ushort.MaxValue) { Debug.LogError("Failed setting triangles. The index buffer of 16-bit format cannot address vertex " + i + "."); return false; }
            }
            return true;
        }

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetVertices(Vector3[] v) => vertices = v;
        public void SetNormals(List<Vector3> v) => normals = v.ToArray();
        public void SetNormals(Vector3[] v) => normals = v;
        /// <summary>
        /// Only channel 0 is stored; any other channel is silently dropped, whereas Unity keeps the
        /// data for each channel in its own uv set.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> v) { if (channel == 0) uv = v.ToArray(); }
        public void SetUVs(int channel, Vector2[] v) { if (channel == 0) uv = v; }
        /// <summary>
        /// Empty here; in Unity it is a performance hint for meshes updated often and does not
        /// change mesh data.
        /// </summary>
        public void MarkDynamic() { }

        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored here and both overloads clear the same channels; bindposes
        /// and indexFormat are not reset.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            vertexArray = normalArray = Array.Empty<Vector3>(); tangentArray = Array.Empty<Vector4>(); uvArray = Array.Empty<Vector2>();
            colorArray = Array.Empty<Color>(); weightArray = Array.Empty<BoneWeight>(); submeshes = new List<int[]> { Array.Empty<int>() };
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { bounds = default; return; }
            Vector3 min = vertexArray[0], max = vertexArray[0];
            foreach (var v in vertexArray) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            var b = new Bounds(); b.SetMinMax(min, max); bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[vertexArray.Length];
            var t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                var face = Vector3.Cross(vertexArray[t[i + 1]] - vertexArray[t[i]], vertexArray[t[i + 2]] - vertexArray[t[i]]);
                n[t[i]] += face; n[t[i + 1]] += face; n[t[i + 2]] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normalArray = n;
        }
        // Per-triangle UV derivatives, accumulated per vertex and made orthogonal to the normal.
        public void RecalculateTangents()
        {
            int count = vertexArray.Length;
            if (normalArray.Length != count || uvArray.Length != count) { tangentArray = new Vector4[count]; return; }
            var tan = new Vector3[count]; var bit = new Vector3[count];
            var t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                int a = t[i], b = t[i + 1], c = t[i + 2];
                Vector3 e1 = vertexArray[b] - vertexArray[a], e2 = vertexArray[c] - vertexArray[a];
                Vector2 d1 = uvArray[b] - uvArray[a], d2 = uvArray[c] - uvArray[a];
                float r = d1.x * d2.y - d2.x * d1.y;
                if (Math.Abs(r) < 1E-12f) continue;
                r = 1f / r;
                var s = (e1 * d2.y - e2 * d1.y) * r;
                var u = (e2 * d1.x - e1 * d2.x) * r;
                tan[a] += s; tan[b] += s; tan[c] += s; bit[a] += u; bit[b] += u; bit[c] += u;
            }
            tangentArray = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                var n = normalArray[i];
                var o = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
                if (o.sqrMagnitude < 0.5f) o = Vector3.Cross(n, Math.Abs(n.x) < 0.9f ? Vector3.right : Vector3.up).normalized;
                float w = Vector3.Dot(Vector3.Cross(n, o), bit[i]) < 0f ? -1f : 1f;
                tangentArray[i] = new Vector4(o.x, o.y, o.z, w);
            }
        }

        internal override Object CloneObject(Transform parent, bool worldPositionStays = false)
        {
            var copy = (Mesh)base.CloneObject(parent, worldPositionStays);
            copy.submeshes = submeshes.Select(s => (int[])s.Clone()).ToList();
            return copy;
        }
    }

    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
}
