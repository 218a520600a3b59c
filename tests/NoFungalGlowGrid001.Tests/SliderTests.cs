// 001's opacity and size sliders, and the clamping of stored values when they are loaded.
using NoFungalGlowGrid;
using Verse;
using Xunit;

public class SliderTests
{
    [Fact]
    public void SettingsWindow_OpacityAndSizeSlidersChangeTheDrawnGlow()
    {
        var world = new World();
        world.Spawn("Glowstool");
        // The default size draws an 11.8 diameter, so the 23.6 below shows that size 2 doubles it.
        Assert.Equal(11.8f, Assert.Single(world.Frame()).scale.x, 3);

        // Keys take the "Plant/label" form, and Window() draws the settings once so the sliders
        // pick these values up.
        Listing_Standard.SliderValues["Glowstool/Fake glow opacity"] = 0.6f;
        Listing_Standard.SliderValues["Glowstool/Fake glow size"] = 2f;
        world.Window();

        var drawn = Assert.Single(world.Frame());
        Assert.Equal(23.6f, drawn.scale.x, 3);
        // Opacity reaches the drawn material's alpha, not just the stored setting.
        Assert.Equal(0.6f, drawn.material.color.a, 3);
        Assert.Equal(0.6f, NoFungalGlowGridMod.Settings.glowstoolVisualOpacity);
    }

    [Fact]
    public void Settings_LoadClampsOutOfRangeValues()
    {
        // Each of these values lies outside its range, so loading moves it to the nearest bound:
        // opacity 3 to 1, size 0.1 to 0.25, size 9 to 2.
        new World("<glowstoolVisualOpacity>3</glowstoolVisualOpacity><agariluxVisualSize>0.1</agariluxVisualSize><bryoluxVisualSize>9</bryoluxVisualSize>");

        Assert.Equal(1f, NoFungalGlowGridMod.Settings.glowstoolVisualOpacity);
        Assert.Equal(0.25f, NoFungalGlowGridMod.Settings.agariluxVisualSize);
        Assert.Equal(2f, NoFungalGlowGridMod.Settings.bryoluxVisualSize);
        // Agarilux opacity is absent from the file and still reads 0.24.
        Assert.Equal(0.24f, NoFungalGlowGridMod.Settings.agariluxVisualOpacity);
    }
}
