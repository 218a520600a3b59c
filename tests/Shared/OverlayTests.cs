// The fake glow overlay: 001 and 004 draw it from a map component and a built-in profile table,
// 002 and 003 from each plant's CompFungalGlowVisual, which the part's Patches file adds.
using System.Linq;
using NoFungalGlowGrid;
using Verse;
using Xunit;

public class OverlayTests
{
#if PART001 || PART004
    [Fact]
    public void MapComponent_DrawsOnlySpawnedUnfoggedPlantsNearTheView()
    {
        var world = new World();
        Find.CameraDriver.CurrentViewRect = new CellRect(0, 0, 20, 20);
        world.Map.fogGrid.Fog(new IntVec3(14, 0, 14));
        world.Spawn("Glowstool", 10, 10);
        world.Spawn("Agarilux", 14, 14);
        world.Spawn("Bryolux", 21, 21);
        world.Spawn("Boomshroom", 23, 23);
        world.Spawn("TorchLamp", 5, 5);
#if PART001
        NoFungalGlowGridMod.Settings.glowstoolVisualSize = 0.5f;
        NoFungalGlowGridMod.Settings.glowstoolVisualOpacity = 0.5f;
        const float diameter = 5.9f, alpha = 0.5f;
#else
        const float diameter = 11.8f, alpha = 0.55f;
#endif

        var drawn = world.Frame();

        Assert.Equal(new[] { 10.5f, 21.5f }, drawn.Select(d => d.position.x));
        Assert.Equal(diameter, drawn[0].scale.x, 3);
        Assert.Equal(alpha, drawn[0].material.color.a, 3);
        Assert.Equal(FungalGlowMaterials.GetMaterial(new ColorInt(10, 50, 64, 0), alpha), drawn[0].material);

        NoFungalGlowGridMod.Settings.glowstoolVisualGlow = false;
        Assert.Equal(new[] { 21.5f }, world.Frame().Select(d => d.position.x));
    }

    [Fact]
    public void DefCompProperties_OverrideTheBuiltInProfile()
    {
        new World();
        World.Def("Glowstool").comps.Add(new CompProperties_FungalGlowVisual { glowRadius = 2f, glowColor = new ColorInt(200, 0, 0, 0), opacity = 0.9f });
#if PART001
        NoFungalGlowGridMod.Settings.glowstoolVisualSize = 1.5f;
        const float radius = 3f, opacity = 0.30f;
#else
        const float radius = 2f, opacity = 0.9f;
#endif

        Assert.True(FungalGlowUtility.TryGetVisualProfile(World.Def("Glowstool"), out float r, out ColorInt color, out float o));
        Assert.Equal((radius, 200, opacity), (r, color.r, o));
        Assert.False(FungalGlowUtility.TryGetVisualProfile(World.Def("TorchLamp"), out r, out color, out o));
        Assert.Equal(0f, r);
#if PART001
        NoFungalGlowGridMod.Settings = null;
        FungalGlowUtility.TryGetVisualProfile(World.Def("Glowstool"), out r, out color, out o);
        Assert.Equal((2f, 0.9f), (r, o));
#endif
    }
#else
    [Fact]
    public void PostDraw_DrawsFromTheDefsCompProperties_NotWhileOverlayIsOff()
    {
        var world = new World();
        world.Spawn("Glowstool", 10, 10);
        world.Spawn("TorchLamp", 30, 30);

        var drawn = Assert.Single(world.Frame());
        Assert.Equal(10.5f, drawn.position.x);
        Assert.Equal(11.8f, drawn.scale.x, 3);
        Assert.Same(FungalGlowMaterials.GetMaterial(new ColorInt(10, 50, 64, 0), 0.55f), drawn.material);

        world.Window("Glowstool/" + World.OverlayBox);
        Assert.Empty(world.Frame());
    }
#endif
#if PART002
    [Fact]
    public void PostPrintOnto_BakesTheGlowIntoTheSectionUntilTheOverlayIsTurnedOff()
    {
        var world = new World();
        world.Spawn("Bryolux", 20, 3);
        world.Frame();

        var printed = Assert.Single(world.Printed());
        Assert.Equal((20.5f, 20f), (printed.position.x, printed.scale.x));
        Assert.Equal(0.48f, printed.material.color.a, 3);

        world.Window("Bryolux/" + World.OverlayBox);
        world.Frame();
        Assert.Empty(world.Printed());
    }
#endif
}
