/*
 * Plays each skin in its own start-program process on the built plugins, then reads the printed
 * blocks of named steps, such as worn, walking, death and default skin, to check what each
 * renderer shows. Step cuts one block out of the output and Renderer picks the single line of a
 * named renderer in it, so each assertion looks at one renderer at one moment. Some tests play on
 * a copied plugins folder with a plugin removed, to see how another plugin steps in.
 */
using System.IO;
using System.Linq;
using Xunit;
using static GameRun;

/// <summary>Each part's job, through the Chainloader and startup as the start program runs them.</summary>
public class PartTests
{
    // Played on the default plugins folder: listed, worn with its meshes and materials, and the default skin back after.
    // The pistols on plain renderers are centred in their own space: their art sits at the gun bones in the body's bind space.
    [Theory]
    [InlineData("RalvaLioAcridE1BogHopper", "CrocoMesh", "mesh=EclipseAcridE1_body", "matEclipseAcridE1_body")]
    [InlineData("RalvaLioMercenaryE3CanopyCutter", "MercSwordMesh", "mesh=EclipseMercenaryE3_sword", "matEclipseMercenaryE3_sword")]
    [InlineData("skinRalvaLioCommandoE6", "GunMeshL", "mesh=RalvaLioCommandoE6_Pistol_l vertices=3 center=(0.0500, 0.0500, 0.0000)", "matRalvaLioCommandoE6")]
    [InlineData("skinHuntressNightRiderPlaytest_night-rider", "HuntressMesh", "mesh=HuntressNightRiderPlaytest_night-rider", "matHuntressNightRiderPlaytest_night-rider")]
    [InlineData("skinRalvaLioBanditE1", "BanditPistolMesh", "mesh=meshRalvaLioBanditE1_pistol vertices=3 center=(0.0500, 0.1300, 0.0000)", "matRalvaLioBanditE1")]
    public void SkinIsListedAndWorn(string skin, string renderer, string mesh, string material)
    {
        // Play fails the test with the whole output unless the program exits with code 0.
        string output = Play(skin);
        Listed(output, skin);
        string worn = Renderer(Step(output, "worn"), renderer);
        // The trailing space makes the mesh name end there, so a longer name that starts the same
        // way does not pass.
        Assert.Contains(mesh + " ", worn);
        Assert.Contains("materials=[" + material + "]", worn);
        // Once the default skin is back, the renderer no longer shows the skin's mesh.
        Assert.DoesNotContain(mesh + " ", Renderer(Step(output, "default skin"), renderer));
    }

    [Theory]
    [InlineData("skinRalvaLioVoidFiendE4", "meshRalvaLioVoidFiendE4")]
    [InlineData("skinRalvaLioVoidFiendE1", "meshRalvaLioVoidFiendE1")]
    public void VoidFiendSkinShowsTheCorruptedMeshOnlyDuringTheBuff(string skin, string mesh)
    {
        string output = Play(skin);
        Listed(output, skin);
        // The body mesh goes from the calm variant to the corrupted one while the buff is held,
        // and back once it is lost.
        Assert.Contains("mesh=" + mesh + "Calm ", Renderer(Step(output, "worn"), "mdlVoidSurvivorBody"));
        Assert.Contains("mesh=" + mesh + "Corrupted ", Renderer(Step(output, "corrupt-mode buff gained"), "mdlVoidSurvivorBody"));
        Assert.Contains("mesh=" + mesh + "Calm ", Renderer(Step(output, "corrupt-mode buff lost"), "mdlVoidSurvivorBody"));
        // While the skin is worn, the head renderer is disabled.
        Assert.Contains("enabled=False", Renderer(Step(output, "worn"), "mdlVoidSurvivorHead"));
    }

    [Fact]
    public void CrabRangoonComesToLifeOnChef()
    {
        string output = Play("RalvaLioChefE2CrabRangoon");
        Listed(output, "RalvaLioChefE2CrabRangoon");
        // Takes the second number printed after "Crab_Root(": for "Crab_Root(0.1, 0.5, 0.2)" it is
        // 0.5.
        float Root(string step) => float.Parse(Renderer(Step(output, step), "meshChef").Split("Crab_Root(")[1].Split(", ")[1]);
        string worn = Renderer(Step(output, "worn"), "meshChef");
        Assert.Contains("mesh=RalvaLioChefE2CrabRangoon ", worn);
        Assert.InRange(Root("worn"), 0.44f, 0.56f);
        // Walking lowers that value by more than 0.02 from its worn position.
        Assert.True(Root("walking") < Root("worn") - 0.02f);
        Assert.Contains("zero-scaled: []", worn);
        // Putting the cleavers away zero-scales Tool_R, and bringing them back clears the list
        // again.
        Assert.Contains("zero-scaled: [Tool_R]", Renderer(Step(output, "cleavers away"), "meshChef"));
        Assert.Contains("zero-scaled: []", Renderer(Step(output, "cleavers back"), "meshChef"));
        string back = Step(output, "default skin");
        // The default skin brings back the 61-bone body and the pizza cutter's own 12-vertex mesh.
        Assert.Contains("bones=61", Renderer(back, "meshChef"));
        Assert.Contains("mesh=meshmeshChefPizzaCutter vertices=12 ", Renderer(back, "meshChefPizzaCutter"));
    }

    [Fact]
    public void HappyCamperPartsSwingAndTheDeathBagShowsOnlyAsDeathStarts()
    {
        string output = Play("RalvaLioDrifterE1HappyCamper");
        Listed(output, "RalvaLioDrifterE1HappyCamper");
        string worn = Step(output, "worn"), walking = Step(output, "walking"), death = Step(output, "death");
        Assert.Contains("mesh=HappyCamper_body ", Renderer(worn, "meshDrifter"));
        // The worn block has 19 renderer lines whose names contain "_actor ".
        Assert.Equal(19, worn.Split('\n').Count(l => l.Contains("_actor ")));
        // A changed lantern line between the worn and walking steps shows that the part moves.
        Assert.NotEqual(Renderer(worn, "HappyCamper_lantern"), Renderer(walking, "HappyCamper_lantern"));
        // The death state's OnEnter already sees the death bag's mesh, so it shows as death
        // starts.
        Assert.Contains("death OnEnter saw meshBag: HappyCamper_death-bag", output);
        Assert.Contains("mesh=HappyCamper_bag ", Renderer(death, "meshBag"));
    }

    [Fact]
    public void RexPackPosesItsHelperBonesEveryFrame()
    {
        string output = Play("skinEclipseRexPricklyCustomer");
        Listed(output, "skinEclipseRexPricklyCustomer");
        // With the pack present, BepInEx skips the EclipseRex plugin.
        Assert.Contains("[Warning:BepInEx] Skipping [REX Eclipse Collection 0.1.2]", output);
        foreach (string step in new[] { "worn", "airborne" })
        {
            string line = Renderer(Step(output, step), "TreebotBotMesh");
            // Both grounded and airborne, the body carries 100 bones with the added helper bones,
            // and none of its printed values is NaN; the default skin has 90.
            Assert.Contains("bones=100 added bones: REX_Tripod_FrontL_Upper", line);
            Assert.DoesNotContain("NaN", line);
        }
        Assert.Contains("bones=90", Renderer(Step(output, "default skin"), "TreebotBotMesh"));
    }

    [Fact]
    public void EclipseRexRegistersWhenThePackIsAbsent()
    {
        // Deleting the pack's folder from a copy leaves EclipseRex to load and register the skin.
        string plugins = Copy(p => Directory.Delete(Path.Combine(p, "008_RexSkinPack"), true));
        string output = Play("skinEclipseRexPricklyCustomer", plugins);
        Assert.Contains("Loading [REX Eclipse Collection 0.1.2]", output);
        Listed(output, "skinEclipseRexPricklyCustomer");
        Assert.Contains("added bones: REX_", Renderer(Step(output, "airborne"), "TreebotBotMesh"));
    }

    [Fact]
    public void TimberHaulerPutsItsPowerMeshOnTheDualWieldCovers()
    {
        string output = Play("skinRalvaLio_MULT_E2");
        Listed(output, "skinRalvaLio_MULT_E2");
        var covers = Step(output, "dual wield").Split('\n').Where(l => l.Contains("ToolbotCoverMesh ")).ToArray();
        // The dual-wield step prints two cover renderers, and both wear the power mesh.
        Assert.Equal(2, covers.Length);
        Assert.All(covers, c => Assert.Contains("mesh=MULTTimberHauler ", c));
    }

    [Fact]
    public void YardSalvagerAddsTheNativeToolTriangles()
    {
        string output = Play("skinRalvaLio_MULT_E1");
        Listed(output, "skinRalvaLio_MULT_E1");
        // The printed triangle count of the native alternates shows that the tool triangles were
        // added.
        Assert.Contains("RALVALIO_MULT_E1_NATIVE_ALTERNATES triangles=6;", output);
        Assert.Contains("mesh=MULTYardSalvager_yard-salvager vertices=21 ", Renderer(Step(output, "worn"), "ToolbotMesh"));
    }
}
