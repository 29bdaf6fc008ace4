using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Eclipse.AdvancedSkins;
using UnityEngine;
using Xunit;

// Part 006's two readers (MBK1 motion bank, SKN1 skin mesh): a small valid file of each reads, and every
// breach of a rule, each made on its own in otherwise valid bytes, is an InvalidDataException.
public class AdvancedSkinsReaderTests
{
    // Rest pose (position, rotation x y z w, scale) and an identity bind pose.
    static readonly float[] Rest = { 0, 0, 0, 0, 0, 0, 1, 1, 1, 1 }, Bind = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

    static void Text(BinaryWriter w, string s) { byte[] b = Encoding.UTF8.GetBytes(s); w.Write(b.Length); w.Write(b); }
    static void Floats(BinaryWriter w, params float[] values) { foreach (float f in values) w.Write(f); }

    static byte[] Bytes(string signature, string breach, Action<BinaryWriter> body)
    {
        var stream = new MemoryStream();
        using (var w = new BinaryWriter(stream))
        {
            w.Write(Encoding.ASCII.GetBytes(breach == "signature" ? signature.ToLowerInvariant() : signature));
            body(w);
            if (breach == "trailing byte") w.Write((byte)0);
        }
        byte[] bytes = stream.ToArray();
        // "cut" ends the file inside an Int32 of the header; "truncated" drops the last byte.
        return breach == "cut" ? bytes[..18] : breach == "truncated" ? bytes[..^1] : bytes;
    }

    // Two bones (Root, Tool_R under it) and the three clips the crab requires, two frames each.
    static byte[] BankBytes(string breach = null) => Bytes("MBK1", breach, w =>
    {
        if (breach == "skin id utf-8") { w.Write(1); w.Write((byte)0xFF); }
        else Text(w, breach == "skin id length" ? "" : "Crab");
        w.Write(breach == "bone count" ? int.MaxValue : 2); w.Write(3);
        foreach (var (name, parent) in new[] { ("Root", -1), ("Tool_R", breach == "parent" ? 1 : 0) })
        {
            Text(w, name); w.Write(parent);
            w.Write(breach == "non-finite" ? float.NaN : 0f); Floats(w, Rest[1..]); Floats(w, Bind);
        }
        foreach (string clip in new[] { "idle", "scuttle", "claw_grip_proof" })
        {
            Text(w, clip); w.Write(1f);
            int frames = breach == "frame count" ? 0 : 2;
            w.Write(frames);
            for (int k = 0; k < frames * 2; k++) Floats(w, Rest);
        }
    });

    // A triangle skinned to the bank's bones.
    static byte[] MeshBytes(string breach = null) => Bytes("SKN1", breach, w =>
    {
        int vertices = breach == "vertex count" ? 2 : 3, indices = breach == "index count" ? 4 : 3;
        w.Write(vertices); w.Write(indices); w.Write(breach == "bone count" ? 3 : 2);
        Text(w, "Root"); Text(w, breach == "bone name" ? "Tool_L" : "Tool_R");
        if (breach == "bone count") Text(w, "Claw");
        for (int v = 0; v < vertices; v++)
        {
            Floats(w, breach == "non-finite" ? float.PositiveInfinity : v, v % 2, 0, 0, 0, 1, 0, 0);
            w.Write(0); w.Write(breach == "bone index" ? 2 : 1); w.Write(0); w.Write(0);
            Floats(w, breach == "negative weight" ? 1.5f : .5f, breach == "negative weight" ? -.5f : breach == "weight sum" ? .49f : .5f, 0, 0);
        }
        foreach (int i in new[] { 0, 1, breach == "index" ? vertices : vertices - 1, 0 }.Take(indices)) w.Write(i);
    });

    static MotionBank Bank(string breach = null) => MotionBank.Read(new MemoryStream(BankBytes(breach)));

    [Fact]
    public void SmallValidBankAndMeshRead()
    {
        MotionBank bank = Bank();
        Assert.Equal("Crab", bank.SkinId);
        Assert.Equal(new[] { "Root", "Tool_R" }, bank.Bones.Select(b => b.Name));
        Assert.Equal(new[] { -1, 0 }, bank.Bones.Select(b => b.Parent));
        Assert.Equal(1f, bank.Find("claw_grip_proof").Duration);
        Mesh mesh = SkinMesh.Read(new MemoryStream(MeshBytes()), bank);
        Assert.Equal(3, mesh.vertexCount);
        Assert.Equal(new[] { 0, 1, 2 }, mesh.triangles);
        Assert.Equal(2, mesh.bindposes.Length);
    }

    [Fact]
    public void FindOfAMissingClipThrows()
    {
        Assert.Throws<KeyNotFoundException>(() => Bank().Find("walk"));
        Assert.Throws<KeyNotFoundException>(() => Bank().Find(null));
    }

    [Theory]
    [InlineData("signature")]
    [InlineData("bone count")] // int.MaxValue: refused before the bone array is sized
    [InlineData("frame count")]
    [InlineData("non-finite")]
    [InlineData("skin id length")]
    [InlineData("skin id utf-8")]
    [InlineData("parent")] // Tool_R its own parent
    [InlineData("trailing byte")]
    [InlineData("truncated")]
    [InlineData("cut")]
    public void BankBreachIsInvalidData(string breach) => Assert.Throws<InvalidDataException>(() => Bank(breach));

    [Theory]
    [InlineData("signature")]
    [InlineData("vertex count")] // 2, with the bytes of 2 vertices
    [InlineData("index count")] // 4, not whole triangles
    [InlineData("non-finite")]
    [InlineData("bone count")] // 3 names, the bank has 2
    [InlineData("bone name")]
    [InlineData("bone index")]
    [InlineData("weight sum")]
    [InlineData("negative weight")]
    [InlineData("index")]
    [InlineData("trailing byte")]
    [InlineData("truncated")]
    [InlineData("cut")]
    public void MeshBreachIsInvalidData(string breach) => Assert.Throws<InvalidDataException>(() => SkinMesh.Read(new MemoryStream(MeshBytes(breach)), Bank()));
}
