/*
 * Reads a custom binary mesh file into a skinned Unity mesh with 100 bones. Of these, the first 90
 * take their bind poses from the native mesh by bone name, and 10 helper bind poses come from the
 * file. The layout is a four-character header, vertex, index and bone counts, length-prefixed bone
 * names, ten 4x4 helper matrices, then per-vertex position, normal, UV, four bone indices and four
 * weights, and finally the triangle indices. Every value is validated, and any mismatch throws
 * InvalidDataException before a mesh is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;

namespace EclipseRex
{
public sealed class RexRigDefinition
{
    public Mesh Mesh;
    /// <summary>
    /// All 100 bone names in file order; HelperBindposes holds the 10 matrices read from the file.
    /// </summary>
    public string[] Names;
    public Matrix4x4[] HelperBindposes;
    /// <summary>
    /// Static, keyed by mesh instance; entries are added by RexCollection.Register.
    /// </summary>
    public static readonly Dictionary<Mesh, RexRigDefinition> Registered = new Dictionary<Mesh, RexRigDefinition>();

    /// <summary>
    /// Rejects NaN and infinity so that no malformed float reaches the mesh arrays.
    /// </summary>
    private static float Finite(float x)
    {
        if (float.IsNaN(x) || float.IsInfinity(x)) throw new InvalidDataException("Nonfinite mesh value");
        return x;
    }
    private static Vector3 Vec(BinaryReader r) { return new Vector3(Finite(r.ReadSingle()), Finite(r.ReadSingle()), Finite(r.ReadSingle())); }

    public static RexRigDefinition Read(string path, SkinnedMeshRenderer native, Mesh reference)
    {
        using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
        {
            // Lengths here and for bone names count characters as decoded by BinaryReader's
            // default UTF-8 encoding, not bytes.
            if (new string(r.ReadChars(4)) != "REX1") throw new InvalidDataException("Invalid REX mesh header");
            int v = r.ReadInt32(), index = r.ReadInt32(), bones = r.ReadInt32();
            // The index count must be a positive multiple of 3 so it forms whole triangles, and
            // the file must declare exactly 100 bones.
            if (v < 3 || v > 200000 || index < 3 || index > 1200000 || index % 3 != 0 || bones != 100 || native.bones.Length != 90 || reference.bindposes.Length != 90)
                throw new InvalidDataException("Unexpected REX dimensions");
            string[] names = new string[bones];
            for (int i = 0; i < bones; i++)
            {
                int n = r.ReadInt32();
                if (n < 1 || n > 128) throw new InvalidDataException("Bone name length");
                names[i] = new string(r.ReadChars(n));
            }
            if (names.Distinct().Count() != bones) throw new InvalidDataException("Duplicate bone names");
            // Maps each native bone name to its position in the renderer's bone array; duplicate
            // native names would make ToDictionary throw.
            var nativeBones = native.bones.Select((b, i) => new { b, i }).ToDictionary(x => x.b.name, x => x.i);
            Matrix4x4[] binds = new Matrix4x4[bones];
            // The file's first 90 names may be in any order; for example, if names[0] matches
            // native bone 5, binds[0] takes the reference mesh's bindposes[5].
            for (int i = 0; i < 90; i++)
            {
                int source;
                if (!nativeBones.TryGetValue(names[i], out source)) throw new InvalidDataException("Native bone missing: " + names[i]);
                binds[i] = reference.bindposes[source];
            }
            Matrix4x4[] helpers = new Matrix4x4[10];
            for (int i = 90; i < bones; i++)
            {
                // Every bone from index 90 onward must carry the REX_ prefix, and its matrix is
                // read row by row.
                if (!names[i].StartsWith("REX_")) throw new InvalidDataException("Unexpected helper");
                Matrix4x4 m = new Matrix4x4();
                for (int row = 0; row < 4; row++) for (int col = 0; col < 4; col++) m[row, col] = Finite(r.ReadSingle());
                // A bind pose with a determinant near zero is rejected as singular.
                if (Math.Abs(m.determinant) < 1e-8) throw new InvalidDataException("Singular helper bind");
                // Each helper is stored at its bone slot and at its offset among the helpers, e.g.
                // bone 93 goes to helpers[3].
                binds[i] = helpers[i - 90] = m;
            }
            Vector3[] vert = new Vector3[v], normal = new Vector3[v];
            Vector2[] uv = new Vector2[v];
            BoneWeight[] weights = new BoneWeight[v];
            for (int i = 0; i < v; i++)
            {
                vert[i] = Vec(r); normal[i] = Vec(r); uv[i] = new Vector2(Finite(r.ReadSingle()), Finite(r.ReadSingle()));
                int[] bi = new[] { r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32() };
                float[] ww = new[] { Finite(r.ReadSingle()), Finite(r.ReadSingle()), Finite(r.ReadSingle()), Finite(r.ReadSingle()) };
                // Bone indices must lie in 0..99, weights must be non-negative and sum to 1 within
                // 1e-5, and normals must have unit length within 1e-3.
                if (Array.Exists(bi, x => x < 0 || x >= bones) || Array.Exists(ww, x => x < 0)
                    || Math.Abs(ww[0] + ww[1] + ww[2] + ww[3] - 1f) > 0.00001 || Math.Abs(normal[i].magnitude - 1f) > 0.001)
                    throw new InvalidDataException("Invalid weights or normal");
                weights[i] = new BoneWeight { boneIndex0 = bi[0], boneIndex1 = bi[1], boneIndex2 = bi[2], boneIndex3 = bi[3], weight0 = ww[0], weight1 = ww[1], weight2 = ww[2], weight3 = ww[3] };
            }
            int[] tri = new int[index];
            for (int i = 0; i < index; i++) { tri[i] = r.ReadInt32(); if (tri[i] < 0 || tri[i] >= v) throw new InvalidDataException("Triangle index"); }
            // The file must end exactly after the last triangle index.
            if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Trailing mesh bytes");
            // 32-bit indices are required because up to 200000 vertices exceeds the 16-bit range.
            Mesh m2 = new Mesh { name = "EclipseRex_PricklyCustomer_009", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            m2.vertices = vert; m2.normals = normal; m2.uv = uv; m2.boneWeights = weights; m2.bindposes = binds; m2.triangles = tri;
            m2.RecalculateBounds();
            Vector4[] tangents = new Vector4[v];
            for (int i = 0; i < v; i++)
            {
                // The tangent is the cross product of up and the normal, or of right when the
                // normal is nearly vertical; normal (0,0,1) yields (1,0,0), and normal (0,1,0)
                // yields (0,0,1).
                Vector3 tangent = Vector3.Cross(Mathf.Abs(normal[i].y) > 0.99f ? Vector3.right : Vector3.up, normal[i]).normalized;
                tangents[i] = new Vector4(tangent.x, tangent.y, tangent.z, 1f);
            }
            m2.tangents = tangents;
            return new RexRigDefinition { Mesh = m2, Names = names, HelperBindposes = helpers };
        }
    }
}
}
