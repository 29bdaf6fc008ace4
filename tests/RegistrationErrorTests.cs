using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;
using Xunit;
using static GameRun;

/// <summary>The error paths the registrations share: each ends only its own part's registration, and startup goes on.
/// One class per group, so that the groups' runs of the start program go in parallel.</summary>
public abstract class RegistrationErrors
{
    internal static readonly string[] Skins = { "RalvaLioAcridE1BogHopper", "RalvaLioMercenaryE3CanopyCutter", "skinRalvaLioCommandoE6",
        "skinRalvaLioVoidFiendE4", "RalvaLioDrifterE1HappyCamper", "RalvaLioChefE2CrabRangoon", "skinHuntressNightRiderPlaytest_night-rider",
        "skinEclipseRexPricklyCustomer", "skinRalvaLioVoidFiendE1", "skinRalvaLioBanditE1", "skinRalvaLio_MULT_E2", "skinRalvaLio_MULT_E1" };

    public static TheoryData<string> Breaches = new() { "signature", "dimensions", "weights", "trailing" };
    protected static readonly Dictionary<string, string> Plain = new() { ["signature"] = "Invalid mesh signature.", ["dimensions"] = "Invalid mesh dimensions.",
        ["weights"] = "Invalid skin weight.", ["trailing"] = "Unexpected trailing mesh data." };
    protected static readonly Dictionary<string, string> Rex = new() { ["signature"] = "Invalid REX mesh header", ["dimensions"] = "Unexpected REX dimensions",
        ["weights"] = "Invalid weights or normal", ["trailing"] = "Trailing mesh bytes" };

    protected static string EndsOnly(string skin, string failed, string message, string file, string breach, Action<string> also = null)
    {
        var (code, output) = Start(Copy(p => { also?.Invoke(p); Breach(Path.Combine(p, file), breach); }));
        Assert.True(code == 0, output);
        Assert.Contains(failed + "System.IO.InvalidDataException: " + message, output);
        Assert.DoesNotContain("  skin " + skin + "  token=", output);
        Assert.False(InSkinCatalog(output, skin), output);
        foreach (string other in Skins.Where(s => s != skin)) Listed(output, other);
        return output;
    }

    /// <summary>Header: signature, vertex, index and bone counts (Int32); the file ends with 64-byte vertices
    /// (position, normal, uv, four bone indices, four weights) and then the Int32 indices.</summary>
    static void Breach(string path, string breach)
    {
        byte[] b = File.ReadAllBytes(path);
        int vertex0 = b.Length - 4 * BitConverter.ToInt32(b, 8) - 64 * BitConverter.ToInt32(b, 4);
        switch (breach)
        {
            case "signature": b[0] = (byte)'X'; break;
            case "dimensions": BitConverter.GetBytes(2).CopyTo(b, 4); break; // 2 vertices: below the readers' 3
            case "weights": for (int k = 0; k < 4; k++) BitConverter.GetBytes(0.5f).CopyTo(b, vertex0 + 48 + 4 * k); break; // they sum to 2
            case "trailing": b = b.Append((byte)0).ToArray(); break;
            case "position": b[vertex0] ^= 1; break; // vertex 0's x, still finite
        }
        File.WriteAllBytes(path, b);
    }
}

// A bad mesh file, one class per reader family.
public class Pwe1MeshTests : RegistrationErrors
{
    [Theory, MemberData(nameof(Breaches))]
    public void EndsOnlyAcrid(string breach) => EndsOnly("RalvaLioAcridE1BogHopper", "ACRID_E1_REGISTRATION_FAILED: ", Plain[breach], "001_RalvaLioAcridE1/body.meshbin", breach);
}

public class Hep1MeshTests : RegistrationErrors
{
    [Theory, MemberData(nameof(Breaches))]
    public void EndsOnlyNightRider(string breach) => EndsOnly("skinHuntressNightRiderPlaytest_night-rider", "RALVALIO_HUNTRESS_E2_REGISTRATION_FAILED: ", Plain[breach],
        "007_HuntressNightRiderStandalone/skins/night-rider/model.meshbin", breach);
}

public class Mte1MeshTests : RegistrationErrors
{
    [Theory, MemberData(nameof(Breaches))]
    public void EndsOnlyTimberHauler(string breach) => EndsOnly("skinRalvaLio_MULT_E2", "RALVALIO_MULT_E2_REGISTRATION_FAILED: ", Plain[breach], "011_LannoLin/model.meshbin", breach);
}

public class Rex1MeshTests : RegistrationErrors
{
    // EclipseRex registers only when the pack is absent.
    [Theory, MemberData(nameof(Breaches))]
    public void EndsOnlyEclipseRex(string breach) => EndsOnly("skinEclipseRexPricklyCustomer", "ECLIPSE_REX_REGISTRATION_FAILED: ", Rex[breach], "008_EclipseRex/assets/body.meshbin", breach,
        p => Directory.Delete(Path.Combine(p, "008_RexSkinPack"), true));
}

public class ManifestAndRollbackTests : RegistrationErrors
{
    // The manifests are checked before the mesh is read: a changed byte (a mesh still valid) fails 004's hash, an added byte 005's size.
    [Theory]
    [InlineData("VOIDFIEND_E4_REGISTRATION_FAILED ", "Orange asset hash mismatch: calm.meshbin", "004_RalvaLioVoidFiendE4/calm.meshbin", "position", "skinRalvaLioVoidFiendE4")]
    [InlineData("DRIFTER_E1_REGISTRATION_FAILED ", "Asset length mismatch body.meshbin", "005_RalvaLioDrifterE1/body.meshbin", "trailing", "RalvaLioDrifterE1HappyCamper")]
    public void ManifestMismatch(string failed, string message, string file, string breach, string skin) => EndsOnly(skin, failed, message, file, breach);

    // The pack's only member fails: nothing of the pack stays, and EclipseRex, superseded by it, does not step in.
    [Fact]
    public void RexPackRollsBackAfterAFailedMember()
    {
        string output = EndsOnly("skinEclipseRexPricklyCustomer", "REX_PACK_REGISTRATION_FAILED: ", Rex["weights"], "008_RexSkinPack/assets/e1/body.meshbin", "weights");
        Assert.Contains("TreebotBody:\n  skin skinTreebotDefault  token=TREEBOT_DEFAULT_SKIN_NAME  \"Default\"\n  SkinCatalog: skinTreebotDefault\n", output);
        Assert.DoesNotContain("REX_PACK_REGISTERED", output);
        Assert.DoesNotContain("REX_PACK_DISPLAY_READY", output);
    }
}

[CollectionDefinition(nameof(InProcess), DisableParallelization = true)]
public class InProcess { }

/// <summary>Startup as the start program runs it, in this process, with the initializers run a second time.</summary>
[Collection(nameof(InProcess))]
public class SecondRegistrationTests
{
    [Fact]
    public void ASecondRegistrationAddsNoSecondCopy()
    {
        var log = new StringWriter();
        var console = Console.Out;
        Console.SetOut(log);
        try
        {
            Game.Content.Build();
            Chainloader.Start(Plugins);
            FrameLoop.Tick();
            SystemInitializerAttribute.Execute();
            SystemInitializerAttribute.Execute();
        }
        finally { Console.SetOut(console); }
        var names = Game.Content.Survivors.SelectMany(s => s.bodyPrefab.GetComponentInChildren<ModelSkinController>(true).skins).Select(s => s.name).ToList();
        var wrong = RegistrationErrors.Skins.Select(skin => (skin, copies: names.Count(n => n == skin))).Where(s => s.copies != 1).ToList();
        Assert.True(wrong.Count == 0, "copies after a second registration: " + string.Join(", ", wrong) + "\n" + log);
    }
}
