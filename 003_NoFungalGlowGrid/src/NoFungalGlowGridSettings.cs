/*
 * Stores two switches for each of the six glowing plants, one for the cosmetic overlay and one for
 * real lighting, and saves them in the game's mod config. Overlays start on and real lighting
 * starts off.
 */
using Verse;

namespace NoFungalGlowGrid;

public class NoFungalGlowGridSettings : ModSettings
{
    public bool glowstoolVisualGlow = true;
    public bool agariluxVisualGlow = true;
    public bool bryoluxVisualGlow = true;
    public bool boomshroomVisualGlow = true;
    public bool psilocapVisualGlow = true;
    public bool willowgillVisualGlow = true;

    public bool glowstoolCompGlow = false;
    public bool agariluxCompGlow = false;
    public bool bryoluxCompGlow = false;
    public bool boomshroomCompGlow = false;
    public bool psilocapCompGlow = false;
    public bool willowgillCompGlow = false;

    public override void ExposeData()
    {
        // The third argument is the value used when a key is missing from the saved file. It
        // matches the field initializer, so an empty config gives the same state as a new object.
        Scribe_Values.Look(ref glowstoolVisualGlow, "glowstoolVisualGlow", true);
        Scribe_Values.Look(ref agariluxVisualGlow, "agariluxVisualGlow", true);
        Scribe_Values.Look(ref bryoluxVisualGlow, "bryoluxVisualGlow", true);
        Scribe_Values.Look(ref boomshroomVisualGlow, "boomshroomVisualGlow", true);
        Scribe_Values.Look(ref psilocapVisualGlow, "psilocapVisualGlow", true);
        Scribe_Values.Look(ref willowgillVisualGlow, "willowgillVisualGlow", true);

        // Real lighting defaults to off, so by default these plants add nothing to the glow grid.
        Scribe_Values.Look(ref glowstoolCompGlow, "glowstoolCompGlow", false);
        Scribe_Values.Look(ref agariluxCompGlow, "agariluxCompGlow", false);
        Scribe_Values.Look(ref bryoluxCompGlow, "bryoluxCompGlow", false);
        Scribe_Values.Look(ref boomshroomCompGlow, "boomshroomCompGlow", false);
        Scribe_Values.Look(ref psilocapCompGlow, "psilocapCompGlow", false);
        Scribe_Values.Look(ref willowgillCompGlow, "willowgillCompGlow", false);
    }
}
