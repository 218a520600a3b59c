// The jobs and rules that every part shares, run once in each part's own test process.
using System.IO;
using NoFungalGlowGrid;
using UnityEngine;
using Verse;
using Xunit;

public class CommonTests
{
    [Fact]
    public void Start_LoadsSettingsAndKeepsFungalGlowersOffTheGrid()
    {
        var world = new World("<agariluxCompGlow>True</agariluxCompGlow>");
        ThingWithComps glowstool = world.Spawn("Glowstool");
        ThingWithComps agarilux = world.Spawn("Agarilux", 20, 20);
        ThingWithComps torch = world.Spawn("TorchLamp", 30, 30);

        Assert.False(world.OnGrid(glowstool));
        Assert.True(world.OnGrid(agarilux));
        Assert.True(world.OnGrid(torch));
    }

    [Fact]
    public void SettingsWindow_RealGlowClickChangesSettingAndRefreshesMaps()
    {
        var world = new World();
        ThingWithComps glowstool = world.Spawn("Glowstool");

        world.Window("Glowstool/" + World.RealBox);

        Assert.True(NoFungalGlowGridMod.Settings.glowstoolCompGlow);
        Assert.True(world.OnGrid(glowstool));
        Assert.Contains("[x]   " + World.RealBox, Listing_Standard.Rows);
    }

    [Fact]
    public void Settings_AreSavedAndReadBack()
    {
        var world = new World();
        world.Window("Bryolux/" + World.OverlayBox, "Willowgill/" + World.RealBox);
        world.Mod.WriteSettings();

        NoFungalGlowGridMod.Settings = null;
        new NoFungalGlowGridMod(world.Mod.Content);

        Assert.False(NoFungalGlowGridMod.Settings.bryoluxVisualGlow);
        Assert.True(NoFungalGlowGridMod.Settings.willowgillCompGlow);
        Assert.True(NoFungalGlowGridMod.Settings.glowstoolVisualGlow);
        Assert.False(NoFungalGlowGridMod.Settings.glowstoolCompGlow);
    }

    [Fact]
    public void Refresh_RegistersWhenRealGlowTurnsOnAndRemovesWhenOff()
    {
        var world = new World();
        ThingWithComps psilocap = world.Spawn("Plant_Psilocap");
        ThingWithComps torch = world.Spawn("TorchLamp", 11, 11);
        world.Frame();
        SectionLayer section = world.Map.mapDrawer.Sections[0, 0];

        NoFungalGlowGridMod.Settings.psilocapCompGlow = true;
        World.Refresh();
        Assert.True(world.OnGrid(psilocap));
#if !PART003
        Assert.True(section.Dirty);
#endif

        NoFungalGlowGridMod.Settings.psilocapCompGlow = false;
        World.Refresh();
        Assert.False(world.OnGrid(psilocap));
        Assert.True(world.OnGrid(torch));
    }

    [Fact]
    public void Refresh_OutsidePlayDoesNothing()
    {
        var world = new World();
        ThingWithComps glowstool = world.Spawn("Glowstool");
        Current.ProgramState = ProgramState.Entry;

        world.Window("Glowstool/" + World.RealBox);

        Assert.True(NoFungalGlowGridMod.Settings.glowstoolCompGlow);
        Assert.False(world.OnGrid(glowstool));
    }

    [Fact]
    public void NullSettings_FallBackToOverlayOnAndRealGlowOff()
    {
        NoFungalGlowGridMod.Settings = null;

        Assert.True(FungalGlowUtility.VisualGlowEnabled("Boomshroom"));
        Assert.False(FungalGlowUtility.CompGlowEnabled("Boomshroom"));
        Assert.False(GlowGridRegisterGlowerPatch.Prefix(new CompGlower { parent = new ThingWithComps { def = new ThingDef { defName = "Boomshroom" } } }));
    }

    [Fact]
    public void UnknownDefNames_AreNotTargetsAndKeepVanillaLighting()
    {
        new World();

        Assert.False(FungalGlowUtility.IsTargetDef("glowstool"));
        Assert.False(FungalGlowUtility.IsTargetDef("Psilocap"));
        Assert.False(FungalGlowUtility.IsTargetDef(null));
        Assert.False(FungalGlowUtility.VisualGlowEnabled("TorchLamp"));
        Assert.True(FungalGlowUtility.CompGlowEnabled("TorchLamp"));
        Assert.True(GlowGridRegisterGlowerPatch.Prefix(new CompGlower()));
    }

    [Fact]
    public void GlowMaterials_OneMaterialPerColourAndOpacity_DimColoursBrightened()
    {
        Material bryolux = FungalGlowMaterials.GetMaterial(new ColorInt(5, 5, 25, 0), 0.3f);

        Assert.Same(bryolux, FungalGlowMaterials.GetMaterial(new ColorInt(5, 5, 25, 0), 0.30001f));
        Assert.NotSame(bryolux, FungalGlowMaterials.GetMaterial(new ColorInt(5, 5, 25, 0), 0.31f));
        Assert.Same(FungalGlowMaterials.GetMaterial(new ColorInt(5, 5, 25, 0), 1f), FungalGlowMaterials.GetMaterial(new ColorInt(5, 5, 25, 0), 1.5f));
        Assert.Equal(new Color(0.15f, 0.15f, 0.75f, 0.3f), bryolux.color, new ColorComparer());
        Assert.Equal(new Color(1f, 150 / 255f, 100 / 255f, 0.5f), FungalGlowMaterials.GetMaterial(new ColorInt(255, 150, 100, 0), 0.5f).color, new ColorComparer());
        Assert.Equal(new Color(0f, 0f, 0f, 0.2f), FungalGlowMaterials.GetMaterial(new ColorInt(0, 0, 0, 255), 0.2f).color, new ColorComparer());
    }
}

public class ColorComparer : System.Collections.Generic.IEqualityComparer<Color>
{
    public bool Equals(Color a, Color b) => Mathf.Abs(a.r - b.r) < 0.002f && Mathf.Abs(a.g - b.g) < 0.002f && Mathf.Abs(a.b - b.b) < 0.002f && Mathf.Abs(a.a - b.a) < 0.002f;

    public int GetHashCode(Color c) => 0;
}
