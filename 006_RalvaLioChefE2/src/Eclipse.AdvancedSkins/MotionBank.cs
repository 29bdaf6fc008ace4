using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Eclipse.AdvancedSkins;

/// <summary>
/// A skin's own skeleton and its named clips.
/// </summary>
public sealed class MotionBank
{
    readonly Dictionary<string, MotionClip> clips = new Dictionary<string, MotionClip>(StringComparer.Ordinal);
    public string SkinId { get; }
    public MotionBone[] Bones { get; }

    MotionBank(string skinId, MotionBone[] bones) { SkinId = skinId; Bones = bones; }

    public MotionClip Find(string name)
    {
        if (name == null || !clips.TryGetValue(name, out MotionClip clip)) throw new KeyNotFoundException("Motion bank " + SkinId + " has no clip " + name);
        return clip;
    }

    public static MotionBank Read(Stream stream)
    {
        // File layout, little-endian: "MBK1"; the skin id (Int32 byte length 1 to 128, then UTF-8);
        // bone count (Int32, 1 to 512) and clip count (Int32, 1 to 256). Per bone: its name (as
        // the skin id, unique), its parent (Int32: -1 for the model itself, else an earlier bone),
        // its rest local position (3 Single), rotation (4 Single x, y, z, w, unit length within
        // 0.01) and scale (3 Single), and its bind pose (16 Single in Matrix4x4 index order, that
        // is column by column, invertible). Per clip: its name (as the skin id, unique), its
        // duration (Single seconds, 0.01 to 600), its frame count (Int32, 1 to 65536), then frame
        // after frame, for each bone in bank order, local position, rotation and scale as in the
        // rest pose (40 bytes). Frames are evenly spaced from time 0 to the duration, both ends
        // included, so a looping clip repeats its first frame last.
        return SkinFile.Read(stream, "MBK1", reader =>
        {
            string skinId = SkinFile.Text(reader, "skin id");
            int boneCount = SkinFile.Count(reader, 1, 512, "bone"), clipCount = SkinFile.Count(reader, 1, 256, "clip");
            var bones = new MotionBone[boneCount];
            var names = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < boneCount; i++)
            {
                string name = SkinFile.Text(reader, "bone name");
                int parent = reader.ReadInt32();
                if (!names.Add(name)) throw new InvalidDataException("Duplicate bone: " + name);
                // Parents come first, so the skeleton can be built in file order.
                if (parent < -1 || parent >= i) throw new InvalidDataException("Invalid parent of bone " + name);
                Vector3 position = SkinFile.Vector(reader);
                Quaternion rotation = SkinFile.Rotation(reader);
                Vector3 scale = SkinFile.Vector(reader);
                var bind = new Matrix4x4();
                for (int k = 0; k < 16; k++) bind[k] = SkinFile.Float(reader);
                float determinant = bind.determinant;
                if (determinant == 0 || !SkinFile.Finite(determinant)) throw new InvalidDataException("Singular bind pose of bone " + name);
                bones[i] = new MotionBone(name, parent, position, rotation, scale, bind);
            }
            var bank = new MotionBank(skinId, bones);
            for (int c = 0; c < clipCount; c++)
            {
                string name = SkinFile.Text(reader, "clip name");
                float duration = SkinFile.Float(reader);
                int frames = SkinFile.Count(reader, 1, 65536, "frame");
                if (duration < .01f || duration > 600f) throw new InvalidDataException("Invalid duration of clip " + name);
                if (bank.clips.ContainsKey(name)) throw new InvalidDataException("Duplicate clip: " + name);
                SkinFile.Require(reader, (long)frames * boneCount * 40, "clip " + name);
                var clip = new MotionClip(bank, duration, frames);
                for (int k = 0; k < frames * boneCount; k++)
                {
                    clip.Positions[k] = SkinFile.Vector(reader);
                    clip.Rotations[k] = SkinFile.Rotation(reader);
                    clip.Scales[k] = SkinFile.Vector(reader);
                }
                bank.clips.Add(name, clip);
            }
            return bank;
        });
    }
}

public sealed class MotionBone
{
    public string Name { get; }
    /// <summary>
    /// Index of the parent bone in the bank, or -1 when the bone sits directly under the model.
    /// </summary>
    public int Parent { get; }
    public Vector3 Position { get; }
    public Quaternion Rotation { get; }
    public Vector3 Scale { get; }
    public Matrix4x4 BindPose { get; }

    internal MotionBone(string name, int parent, Vector3 position, Quaternion rotation, Vector3 scale, Matrix4x4 bindPose)
    {
        Name = name; Parent = parent; Position = position; Rotation = rotation; Scale = scale; BindPose = bindPose;
    }
}

public sealed class MotionClip
{
    internal readonly MotionBank Bank;
    internal readonly int Frames;
    /// <summary>
    /// Frame-major: entry frame * bone count + bone.
    /// </summary>
    internal readonly Vector3[] Positions, Scales;
    internal readonly Quaternion[] Rotations;
    public float Duration { get; }

    internal MotionClip(MotionBank bank, float duration, int frames)
    {
        Bank = bank; Duration = duration; Frames = frames;
        int count = frames * bank.Bones.Length;
        Positions = new Vector3[count]; Scales = new Vector3[count]; Rotations = new Quaternion[count];
    }
}
