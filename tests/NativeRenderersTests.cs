using System;
using System.IO;
using System.Linq;
using RexSkinPack.RendererLookup;
using Xunit;

public class NativeRenderersTests
{
    [Theory]
    [InlineData("mdlCroco(Clone)/CrocoMesh", true)]
    [InlineData("mdlCroco/CrocoMesh", true)]
    [InlineData("mdlCroco (1)/CrocoMesh", false)]
    [InlineData("mdlCroco(Clone)/CrocoMesh(Clone)", false)]
    [InlineData("mdlCroco(Clone)", false)]
    [InlineData(null, false)]
    public void IsKnownNativePathStripsOnlyTheRootsCloneSuffix(string path, bool known)
    {
        Assert.Equal(known, NativeRenderers.IsKnownNativePath(path));
    }

    sealed record R(string Name, string Path, string Flags);

    // A1, A2 and A3 share a name, U is alone; flags: s in the skin data, m among the model's base
    // renderers, n at a known native path.
    [Theory]
    [InlineData("m", "s", "mn", "U A2")]
    [InlineData("m", "n", "m", "A1 U A3")]
    [InlineData("", "", "n", "U A3")]
    [InlineData("", "", "", "A1 U A2 A3")]
    public void SelectKeepsUniqueNamesAndTheBestRankedOfAClash(string a1, string a2, string a3, string kept)
    {
        R[] found = { new("A", "root/A1", a1), new("U", "root/U", ""), new("A", "root/A2", a2), new("A", "root/A3", a3) };
        var log = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(log);
        R[] selected;
        try
        {
            selected = NativeRenderers.Select(found, r => r.Name, r => r.Flags.Contains('s'), r => r.Flags.Contains('m'),
                r => r.Path, r => r.Flags.Contains('n'));
        }
        finally { Console.SetOut(console); }
        Assert.Equal(kept, string.Join(" ", selected.Select(r => r.Path.Substring(5))));
        // Each dropped renderer, and none other, is named by its path in a warning.
        foreach (R r in found)
            Assert.Equal(!selected.Contains(r), log.ToString().Contains(r.Path));
    }
}
