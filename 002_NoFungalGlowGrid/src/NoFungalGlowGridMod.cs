/*
 * Lets the player pick, for each glowing fungus, a visual glow overlay, real grid lighting, or
 * both, and saves those choices. The constructor stores the loaded settings in a static field that
 * the rest of the code reads, then applies every Harmony patch in the assembly. The settings
 * window writes checkbox changes straight into the shared settings object and refreshes map
 * lighting when any box flips; saving the settings refreshes it again.
 */
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace NoFungalGlowGrid
{
    public class NoFungalGlowGridMod : Mod
    {
        /// <summary>
        /// Set once in the constructor; readers in other classes treat null as "settings not loaded
        /// yet" and fall back to defaults.
        /// </summary>
        public static NoFungalGlowGridSettings Settings;

        public NoFungalGlowGridMod(ModContentPack content)
            : base(content)
        {
            Settings = GetSettings<NoFungalGlowGridSettings>();

            var harmony = new Harmony("quarobex.nofungalglowgrid");
            // Applies every class marked with a Harmony patch attribute in this assembly,
            // including the RegisterGlower prefix, which reads Settings; Settings is assigned
            // first.
            harmony.PatchAll();
        }

        public override string SettingsCategory()
        {
            return "No Fungal GlowGrid";
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            // Set by any row whose checkbox changed this frame, so the lighting refresh runs at
            // most once per frame and only after a real change.
            bool changed = false;

            var listing = new Listing_Standard();
            listing.Begin(inRect);

            listing.Label("Per-plant fungal light controls");
            listing.GapLine();

            // Each row edits the settings fields in place through ref, so a toggle takes effect
            // right away, before the settings are saved.
            DrawRow(listing, "Glowstool", ref Settings.glowstoolVisualGlow, ref Settings.glowstoolCompGlow, ref changed);
            DrawRow(listing, "Agarilux", ref Settings.agariluxVisualGlow, ref Settings.agariluxCompGlow, ref changed);
            DrawRow(listing, "Bryolux", ref Settings.bryoluxVisualGlow, ref Settings.bryoluxCompGlow, ref changed);
            DrawRow(listing, "Boomshroom", ref Settings.boomshroomVisualGlow, ref Settings.boomshroomCompGlow, ref changed);
            DrawRow(listing, "Psilocap", ref Settings.psilocapVisualGlow, ref Settings.psilocapCompGlow, ref changed);
            DrawRow(listing, "Willowgill", ref Settings.willowgillVisualGlow, ref Settings.willowgillCompGlow, ref changed);

            listing.GapLine();
            listing.Label("Fake glow overlay draws a soft visual glow without GlowGrid lighting. Real CompGlower enables vanilla lighting and gameplay glow calculations.");

            listing.End();

            if (changed)
            {
                // The refresh exits early unless a game is running, so toggling boxes from the
                // main menu only changes the stored values.
                FungalGlowUtility.RefreshAllFungalLighting();
            }
        }

        public override void WriteSettings()
        {
            base.WriteSettings();
            // Refreshes again after saving, so maps match the stored values even if nothing
            // flagged a change this frame.
            FungalGlowUtility.RefreshAllFungalLighting();
        }

        private static void DrawRow(
            Listing_Standard listing,
            string label,
            ref bool visualGlow,
            ref bool compGlow,
            ref bool settingsChanged)
        {
            listing.Label(label);

            // CheckboxLabeled writes the new state back through the ref, so the old value is kept
            // to tell whether this click changed it.
            bool oldVisualGlow = visualGlow;
            listing.CheckboxLabeled(
                "  Fake glow overlay",
                ref visualGlow,
                "Draws a soft visual-only glow. This does not light cells and does not use GlowGrid.");

            if (oldVisualGlow != visualGlow)
            {
                // Only ever set to true here, never cleared, so one changed row is enough to
                // trigger the refresh.
                settingsChanged = true;
            }

            bool oldCompGlow = compGlow;
            listing.CheckboxLabeled(
                "  Real CompGlower",
                ref compGlow,
                "Registers this plant in RimWorld's GlowGrid for real vanilla lighting.");

            if (oldCompGlow != compGlow)
            {
                settingsChanged = true;
            }

            listing.Gap(6f);
        }
    }

    public class NoFungalGlowGridSettings : ModSettings
    {
        // Fake visual glow defaults.
        public bool glowstoolVisualGlow = true;
        public bool agariluxVisualGlow = true;
        public bool bryoluxVisualGlow = true;
        public bool boomshroomVisualGlow = true;
        public bool psilocapVisualGlow = true;
        public bool willowgillVisualGlow = true;

        // Real GlowGrid/CompGlower defaults.
        public bool glowstoolCompGlow = false;
        public bool agariluxCompGlow = false;
        public bool bryoluxCompGlow = false;
        public bool boomshroomCompGlow = false;
        public bool psilocapCompGlow = false;
        public bool willowgillCompGlow = false;

        /// <summary>
        /// Each key and default matches its field's initializer, so a config file with a key
        /// missing loads the same value a fresh install would have.
        /// </summary>
        public override void ExposeData()
        {
            Scribe_Values.Look(ref glowstoolVisualGlow, "glowstoolVisualGlow", true);
            Scribe_Values.Look(ref agariluxVisualGlow, "agariluxVisualGlow", true);
            Scribe_Values.Look(ref bryoluxVisualGlow, "bryoluxVisualGlow", true);
            Scribe_Values.Look(ref boomshroomVisualGlow, "boomshroomVisualGlow", true);
            Scribe_Values.Look(ref psilocapVisualGlow, "psilocapVisualGlow", true);
            Scribe_Values.Look(ref willowgillVisualGlow, "willowgillVisualGlow", true);

            Scribe_Values.Look(ref glowstoolCompGlow, "glowstoolCompGlow", false);
            Scribe_Values.Look(ref agariluxCompGlow, "agariluxCompGlow", false);
            Scribe_Values.Look(ref bryoluxCompGlow, "bryoluxCompGlow", false);
            Scribe_Values.Look(ref boomshroomCompGlow, "boomshroomCompGlow", false);
            Scribe_Values.Look(ref psilocapCompGlow, "psilocapCompGlow", false);
            Scribe_Values.Look(ref willowgillCompGlow, "willowgillCompGlow", false);
        }
    }
}
