/*
 * Checks the RexSkinPack helpers that decide what a pack owns and may give back, using plain
 * arrays, strings and tuples in place of game objects: a mesh partition that renumbers vertices,
 * and the restore or reconcile rules for material arrays, a single reference slot and a list of
 * renderer entries keyed by name.
 */
using System;
using System.Linq;
using RexSkinPack;
using Xunit;

public class OwnershipTests
{
    [Fact]
    public void MeshPartitionRenumbersSourceVerticesInOrderOfFirstUse()
    {
        // The first uses of 5, 2 and 7 get the new numbers 0, 1 and 2, so the repeated 5 maps back
        // to 0.
        var partition = new MeshPartition(new[] { 5, 2, 5, 7 });
        Assert.Equal(new[] { 5, 2, 7 }, partition.SourceVertices);
        Assert.Equal(new[] { 0, 1, 0, 2 }, partition.Triangles);
        // Copy takes source elements 5, 2 and 7, which are 'f', 'c' and 'h'; a seven-element
        // source has no index 7 and throws.
        Assert.Equal(new[] { 'f', 'c', 'h' }, partition.Copy("abcdefgh".ToCharArray()));
        Assert.Throws<IndexOutOfRangeException>(() => partition.Copy(new char[7]));
        // A negative source index is rejected when the partition is built.
        Assert.Throws<ArgumentOutOfRangeException>(() => new MeshPartition(new[] { 0, -1, 1 }));
    }

    [Fact]
    public void MaterialOwnershipRestoresOnlyWhatItStillOwns()
    {
        string[] original = { "native" }, owned = { "pack0", "pack1" };
        // With no current array there is nothing to restore, and null comes back.
        Assert.Null(MaterialOwnership.Restore(original, owned, null, 2));
        // While every slot still holds the owned material, the original array itself comes back.
        Assert.Same(original, MaterialOwnership.Restore(original, owned, new[] { "pack0", "pack1" }, 2));
        // A single-submesh mesh keeps only a slot 0 that others changed.
        Assert.Equal(new[] { "other" }, MaterialOwnership.Restore(original, owned, new[] { "other", "pack1" }, 1));
        // In each case the current array comes back as the same instance.
        foreach (var (current, submeshes) in new[] { (new[] { "other", "pack1" }, 2), (new[] { "other", "else" }, 1), (new[] { "pack0" }, 1) })
            Assert.Same(current, MaterialOwnership.Restore(original, owned, current, submeshes));
    }

    [Fact]
    public void ReferenceOwnershipRestoresOnlyWhileTheSlotHoldsTheOwnedReference()
    {
        string slot = "native";
        // Building the owner writes "pack" into the slot at once and keeps the slot's earlier
        // value as Previous.
        var owner = new ReferenceOwnership<string>(() => slot, v => slot = v, "pack");
        Assert.Equal("pack", slot);
        Assert.Equal("native", owner.Previous);
        Assert.True(owner.Restore());
        Assert.Equal("native", slot);
        // A second Restore returns false, since the first already gave the slot back.
        Assert.False(owner.Restore());

        // A fourth argument becomes Previous in place of the slot's content.
        owner = new ReferenceOwnership<string>(() => slot, v => slot = v, "pack", "target");
        Assert.Equal("target", owner.Previous);
        slot = new string("pack".ToCharArray()); // equal text, another reference
        Assert.False(owner.Restore());
        slot = "pack";
        Assert.False(owner.Restore()); // ownership was dropped
        Assert.Equal("pack", slot);
    }

    [Fact]
    public void RendererInfoOwnershipRemovesAndReconcilesOwnedEntries()
    {
        var infos = new[] { ("a", 1), ("b", 2), ("c", 3) };
        // Remove drops entries whose key is owned and keeps the others in order.
        Assert.Equal(new[] { ("a", 1), ("c", 3) }, RendererInfoOwnership.Remove(infos, new[] { "b" }, i => i.Item1));
        // When every owned key is already present, the same array comes back.
        Assert.Same(infos, RendererInfoOwnership.Reconcile(infos, new[] { "c", "a" }, i => i.Item1, k => ("new", k)));
        string[] owned = { "b", "z" };
        // Missing owned keys are appended in owned order, each built by the factory from its index
        // into owned.
        Assert.Equal(new[] { ("a", 1), ("c", 3), ("b", 0), ("z", 0) },
            RendererInfoOwnership.Reconcile(infos, owned, i => i.Item1, k => (owned[k], 0)));
        var twice = new[] { ("a", 1), ("b", 2), ("a", 3) };
        // Both "a" entries are removed and one fresh "a" is appended after "b".
        Assert.Equal(new[] { ("b", 2), ("a", 0) }, RendererInfoOwnership.Reconcile(twice, new[] { "a" }, i => i.Item1, k => ("a", 0)));
    }
}
