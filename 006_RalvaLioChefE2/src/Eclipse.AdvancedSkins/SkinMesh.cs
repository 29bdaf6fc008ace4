using System;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace Eclipse.AdvancedSkins;

/// <summary>
/// A mesh skinned to a motion bank's bones, with the bank's bind poses.
/// </summary>
public sealed class SkinMesh
{
    readonly Mesh mesh;
    internal MotionBank Bank { get; }

    SkinMesh(Mesh mesh, MotionBank bank) { this.mesh = mesh; Bank = bank; }

    public static implicit operator Mesh(SkinMesh skin) => skin?.mesh;

    public static SkinMesh Read(Stream stream, MotionBank bank)
    {
        if (bank == null) throw new ArgumentNullException(nameof(bank));
        // File layout, little-endian: "SKN1"; vertex count (Int32, 3 to 200000), index count
        // (Int32, 3 to 1200000, whole triangles) and bone count (Int32, the bank's); each of the
        // bank's bone names in bank order as an Int32 byte length (1 to 128) and UTF-8; then
        // exactly 64 bytes per vertex: position and normal (3 Single each), UV (2 Single), four
        // bone indices (Int32, into the bank's bones) and four weights (Single, non-negative,
        // summing to 1 within 0.002); then the indices (Int32, each below the vertex count).
        return SkinFile.Read(stream, "SKN1", reader =>
        {
            int count = SkinFile.Count(reader, 3, 200000, "vertex"), indexCount = SkinFile.Count(reader, 3, 1200000, "index"), boneCount = reader.ReadInt32();
            if (indexCount % 3 != 0 || boneCount != bank.Bones.Length) throw new InvalidDataException("Invalid mesh dimensions.");
            for (int i = 0; i < boneCount; i++)
                if (SkinFile.Text(reader, "bone name") != bank.Bones[i].Name) throw new InvalidDataException("Bone slot mismatch: " + i + " expected " + bank.Bones[i].Name);
            if (reader.BaseStream.Length - reader.BaseStream.Position != count * 64L + indexCount * 4L) throw new InvalidDataException("Mesh length does not match its counts.");
            var vertices = new Vector3[count]; var normals = new Vector3[count]; var uvs = new Vector2[count]; var weights = new BoneWeight[count];
            var bones = new int[4]; var values = new float[4];
            for (int v = 0; v < count; v++)
            {
                vertices[v] = SkinFile.Vector(reader);
                normals[v] = SkinFile.Vector(reader);
                uvs[v] = new Vector2(SkinFile.Float(reader), SkinFile.Float(reader));
                for (int k = 0; k < 4; k++) { bones[k] = reader.ReadInt32(); if (bones[k] < 0 || bones[k] >= boneCount) throw new InvalidDataException("Bone out of range."); }
                float sum = 0;
                for (int k = 0; k < 4; k++) { values[k] = SkinFile.Float(reader); if (values[k] < 0) throw new InvalidDataException("Invalid skin weight."); sum += values[k]; }
                if (Math.Abs(sum - 1f) > .002f) throw new InvalidDataException("Invalid skin weight.");
                weights[v] = new BoneWeight { boneIndex0 = bones[0], boneIndex1 = bones[1], boneIndex2 = bones[2], boneIndex3 = bones[3], weight0 = values[0], weight1 = values[1], weight2 = values[2], weight3 = values[3] };
            }
            var triangles = new int[indexCount];
            for (int t = 0; t < indexCount; t++) { triangles[t] = reader.ReadInt32(); if (triangles[t] < 0 || triangles[t] >= count) throw new InvalidDataException("Triangle out of range."); }
            var binds = new Matrix4x4[boneCount];
            for (int i = 0; i < boneCount; i++) binds[i] = bank.Bones[i].BindPose;
            var mesh = new Mesh { name = bank.SkinId, indexFormat = count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
            mesh.vertices = vertices; mesh.normals = normals; mesh.uv = uvs; mesh.boneWeights = weights; mesh.bindposes = binds; mesh.triangles = triangles;
            mesh.RecalculateBounds(); mesh.RecalculateTangents();
            return new SkinMesh(mesh, bank);
        });
    }
}
