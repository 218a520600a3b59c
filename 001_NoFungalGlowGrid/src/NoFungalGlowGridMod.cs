/*
 * Stops six fungal plant defs from lighting the map and draws an optional soft glow disc in their
 * place. A Harmony prefix on GlowGrid.RegisterGlower blocks registration for those defs unless
 * that plant's real-lighting setting is on. Each frame, FungalGlowMapComponent finds visible,
 * unfogged plants and draws a textured quad for each one. The quad's size and colour come from
 * TryGetVisualProfile, which uses XML comp properties or built-in values scaled by the settings.
 * Materials come from a shared cache. Changing or saving settings calls RefreshAllFungalLighting,
 * which marks each plant's mesh dirty and registers or deregisters its glower to match.
 */
using HarmonyLib;
using RimWorld;
using System;
using System.Collections.Generic;
using UnityEngine;
using Verse;

namespace NoFungalGlowGrid
{
    /// <summary>
    /// RimWorld mod entry point. Loads our settings, applies the Harmony patches
    /// at startup and draws the settings window. The patch logic lives in the
    /// [HarmonyPatch] classes at the bottom of this file.
    /// </summary>
    public class NoFungalGlowGridMod : Mod
    {
        /// <summary>
        /// Shared by every FungalGlowUtility lookup. Until the constructor assigns it, those
        /// lookups return their null-settings fallbacks.
        /// </summary>
        public static NoFungalGlowGridSettings Settings;

        private static Vector2 scrollPosition;

        // The six rows are taller than the window, so they sit in a scroll view. Its height is
        // the one the last draw used, and starts tall enough for every row on the first draw.
        private static float scrollViewHeight = 1000f;

        public NoFungalGlowGridMod(ModContentPack content) : base(content)
        {
            // Settings are assigned before the patches are applied, so the RegisterGlower prefix
            // reads loaded values rather than the null-settings fallbacks.
            Settings = GetSettings<NoFungalGlowGridSettings>();

            // PatchAll applies every [HarmonyPatch] class in this assembly, such as
            // GlowGridRegisterGlowerPatch below.
            new Harmony("quarobex.nofungalglowgrid").PatchAll();
        }

        public override string SettingsCategory()
        {
            return "No Fungal GlowGrid";
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            // Shared by all six DrawRow calls, which only ever set it to true. As a result, at
            // most one refresh runs per window draw, however many controls changed.
            bool settingsChanged = false;
            Listing_Standard listing = new Listing_Standard();
            Rect viewRect = new Rect(0f, 0f, inRect.width - 16f, scrollViewHeight);
            Widgets.BeginScrollView(inRect, ref scrollPosition, viewRect);
            listing.Begin(viewRect);

            listing.Label("Per-plant fungal light controls");
            listing.GapLine();

            DrawRow(listing, "Glowstool", ref Settings.glowstoolVisualGlow, ref Settings.glowstoolVisualOpacity, ref Settings.glowstoolVisualSize, ref Settings.glowstoolCompGlow, ref settingsChanged);
            DrawRow(listing, "Agarilux", ref Settings.agariluxVisualGlow, ref Settings.agariluxVisualOpacity, ref Settings.agariluxVisualSize, ref Settings.agariluxCompGlow, ref settingsChanged);
            DrawRow(listing, "Bryolux", ref Settings.bryoluxVisualGlow, ref Settings.bryoluxVisualOpacity, ref Settings.bryoluxVisualSize, ref Settings.bryoluxCompGlow, ref settingsChanged);
            DrawRow(listing, "Boomshroom", ref Settings.boomshroomVisualGlow, ref Settings.boomshroomVisualOpacity, ref Settings.boomshroomVisualSize, ref Settings.boomshroomCompGlow, ref settingsChanged);
            DrawRow(listing, "Psilocap", ref Settings.psilocapVisualGlow, ref Settings.psilocapVisualOpacity, ref Settings.psilocapVisualSize, ref Settings.psilocapCompGlow, ref settingsChanged);
            DrawRow(listing, "Willowgill", ref Settings.willowgillVisualGlow, ref Settings.willowgillVisualOpacity, ref Settings.willowgillVisualSize, ref Settings.willowgillCompGlow, ref settingsChanged);

            listing.GapLine();
            listing.Label("Fake glow overlay draws a soft visual glow without GlowGrid lighting. Real CompGlower enables vanilla lighting and gameplay glow calculations.");
            scrollViewHeight = listing.CurHeight;
            listing.End();
            Widgets.EndScrollView();

            // RimWorld calls this method on every GUI frame while the window is open, so
            // refreshing only on a detected change avoids rescanning every map each frame.
            if (settingsChanged)
            {
                FungalGlowUtility.RefreshAllFungalLighting();
            }
        }

        public override void WriteSettings()
        {
            base.WriteSettings();
            // Refreshing after the values are persisted means the maps match the saved settings
            // even if no change was detected while drawing.
            FungalGlowUtility.RefreshAllFungalLighting();
        }

        /// <summary>
        /// The refs point straight at Settings fields, so the controls edit the live settings,
        /// which the glow code reads on its next call. settingsChanged is only raised here, never
        /// cleared.
        /// </summary>
        private static void DrawRow(Listing_Standard listing, string label, ref bool visualGlow, ref float visualOpacity, ref float visualSize, ref bool compGlow, ref bool settingsChanged)
        {
            listing.Label(label);

            bool oldVisualGlow = visualGlow;
            listing.CheckboxLabeled("  Fake glow overlay", ref visualGlow, "Draws a soft visual-only glow. This does not light cells and does not use GlowGrid.");
            if (oldVisualGlow != visualGlow)
            {
                settingsChanged = true;
            }

            float oldVisualOpacity = visualOpacity;
            // The label shows the current value as a whole percent, so 0.24 reads as "24%".
            visualOpacity = listing.SliderLabeled("  Fake glow opacity: " + Mathf.RoundToInt(visualOpacity * 100f) + "%", visualOpacity, 0f, 1f, 0.5f, "Controls the fake glow overlay brightness/opacity for this plant.");
            visualOpacity = Mathf.Clamp01(visualOpacity);
            // The 0.001 tolerance keeps tiny float differences from the slider from counting as a
            // change and starting a full-map refresh.
            if (Mathf.Abs(oldVisualOpacity - visualOpacity) > 0.001f)
            {
                settingsChanged = true;
            }

            float oldVisualSize = visualSize;
            // Size is a multiplier on the glow radius. For example, Agarilux at 1.5 (shown as
            // "150%") gets a radius of 10 × 1.5 = 15 cells in TryGetVisualProfile.
            visualSize = listing.SliderLabeled("  Fake glow size: " + Mathf.RoundToInt(visualSize * 100f) + "%", visualSize, 0.25f, 2f, 0.5f, "Controls the fake glow overlay radius for this plant.");
            visualSize = Mathf.Clamp(visualSize, 0.25f, 2f);
            if (Mathf.Abs(oldVisualSize - visualSize) > 0.001f)
            {
                settingsChanged = true;
            }

            bool oldCompGlow = compGlow;
            listing.CheckboxLabeled("  Real CompGlower", ref compGlow, "Registers this plant in RimWorld's GlowGrid for real vanilla lighting.");
            if (oldCompGlow != compGlow)
            {
                settingsChanged = true;
            }

            // Adds vertical space so one plant's controls don't run into the next plant's label.
            listing.Gap(6f);
        }
    }

    /// <summary>
    /// Persisted per-mod settings. Saved via Verse.ModSettings.
    /// </summary>
    public class NoFungalGlowGridSettings : ModSettings
    {
        /// <summary>
        /// Overlays default to on and real lighting (below) defaults to off, so on a fresh install
        /// no target plant lights cells but each one shows a fake glow.
        /// </summary>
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

        /// <summary>
        /// These defaults equal the fallback opacities in TryGetVisualProfile's built-in table.
        /// </summary>
        public float glowstoolVisualOpacity = 0.30f;
        public float agariluxVisualOpacity = 0.24f;
        public float bryoluxVisualOpacity = 0.24f;
        public float boomshroomVisualOpacity = 0.32f;
        public float psilocapVisualOpacity = 0.28f;
        public float willowgillVisualOpacity = 0.22f;

        /// <summary>
        /// 1.0 leaves the profile radius unchanged. DrawRow and ExposeData keep this value in the
        /// 0.25 to 2 range.
        /// </summary>
        public float glowstoolVisualSize = 1.0f;
        public float agariluxVisualSize = 1.0f;
        public float bryoluxVisualSize = 1.0f;
        public float boomshroomVisualSize = 1.0f;
        public float psilocapVisualSize = 1.0f;
        public float willowgillVisualSize = 1.0f;

        /// <summary>
        /// ExposeData runs on both save and load. The default passed to each Look is used when a
        /// key is missing from the stored file, and each default matches its field's initializer.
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

            Scribe_Values.Look(ref glowstoolVisualOpacity, "glowstoolVisualOpacity", 0.30f);
            Scribe_Values.Look(ref agariluxVisualOpacity, "agariluxVisualOpacity", 0.24f);
            Scribe_Values.Look(ref bryoluxVisualOpacity, "bryoluxVisualOpacity", 0.24f);
            Scribe_Values.Look(ref boomshroomVisualOpacity, "boomshroomVisualOpacity", 0.32f);
            Scribe_Values.Look(ref psilocapVisualOpacity, "psilocapVisualOpacity", 0.28f);
            Scribe_Values.Look(ref willowgillVisualOpacity, "willowgillVisualOpacity", 0.22f);

            Scribe_Values.Look(ref glowstoolVisualSize, "glowstoolVisualSize", 1.0f);
            Scribe_Values.Look(ref agariluxVisualSize, "agariluxVisualSize", 1.0f);
            Scribe_Values.Look(ref bryoluxVisualSize, "bryoluxVisualSize", 1.0f);
            Scribe_Values.Look(ref boomshroomVisualSize, "boomshroomVisualSize", 1.0f);
            Scribe_Values.Look(ref psilocapVisualSize, "psilocapVisualSize", 1.0f);
            Scribe_Values.Look(ref willowgillVisualSize, "willowgillVisualSize", 1.0f);

            // Clamping after Look brings stored values that were edited by hand or are out of
            // range back into the slider ranges. On save this leaves in-range values unchanged.
            glowstoolVisualOpacity = Mathf.Clamp01(glowstoolVisualOpacity);
            agariluxVisualOpacity = Mathf.Clamp01(agariluxVisualOpacity);
            bryoluxVisualOpacity = Mathf.Clamp01(bryoluxVisualOpacity);
            boomshroomVisualOpacity = Mathf.Clamp01(boomshroomVisualOpacity);
            psilocapVisualOpacity = Mathf.Clamp01(psilocapVisualOpacity);
            willowgillVisualOpacity = Mathf.Clamp01(willowgillVisualOpacity);

            glowstoolVisualSize = Mathf.Clamp(glowstoolVisualSize, 0.25f, 2f);
            agariluxVisualSize = Mathf.Clamp(agariluxVisualSize, 0.25f, 2f);
            bryoluxVisualSize = Mathf.Clamp(bryoluxVisualSize, 0.25f, 2f);
            boomshroomVisualSize = Mathf.Clamp(boomshroomVisualSize, 0.25f, 2f);
            psilocapVisualSize = Mathf.Clamp(psilocapVisualSize, 0.25f, 2f);
            willowgillVisualSize = Mathf.Clamp(willowgillVisualSize, 0.25f, 2f);
        }
    }

    public static class FungalGlowUtility
    {
        /// <summary>
        /// Matching is ordinal, so names must match exactly, including case. The two "Plant_" names
        /// must be written the same way in every switch below, or those plants fall into the
        /// switches' default branches.
        /// </summary>
        private static readonly HashSet<string> TargetDefNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "Glowstool",
            "Agarilux",
            "Bryolux",
            "Boomshroom",
            "Plant_Psilocap",
            "Plant_Willowgill"
        };

        /// <summary>
        /// A null defName counts as not a target.
        /// </summary>
        public static bool IsTargetDef(string defName)
        {
            return defName != null && TargetDefNames.Contains(defName);
        }

        /// <summary>
        /// With no settings loaded the overlay is on, matching the field default. Any non-target
        /// name returns false, so only the six plants ever get an overlay.
        /// </summary>
        public static bool VisualGlowEnabled(string defName)
        {
            NoFungalGlowGridSettings settings = NoFungalGlowGridMod.Settings;
            if (settings == null)
            {
                return true;
            }

            switch (defName)
            {
                case "Glowstool": return settings.glowstoolVisualGlow;
                case "Agarilux": return settings.agariluxVisualGlow;
                case "Bryolux": return settings.bryoluxVisualGlow;
                case "Boomshroom": return settings.boomshroomVisualGlow;
                case "Plant_Psilocap": return settings.psilocapVisualGlow;
                case "Plant_Willowgill": return settings.willowgillVisualGlow;
                default: return false;
            }
        }

        /// <summary>
        /// With no settings loaded, real lighting stays blocked. The default branch returns true so
        /// a non-target def keeps vanilla lighting, although both callers check IsTargetDef first.
        /// </summary>
        public static bool CompGlowEnabled(string defName)
        {
            NoFungalGlowGridSettings settings = NoFungalGlowGridMod.Settings;
            if (settings == null)
            {
                return false;
            }

            switch (defName)
            {
                case "Glowstool": return settings.glowstoolCompGlow;
                case "Agarilux": return settings.agariluxCompGlow;
                case "Bryolux": return settings.bryoluxCompGlow;
                case "Boomshroom": return settings.boomshroomCompGlow;
                case "Plant_Psilocap": return settings.psilocapCompGlow;
                case "Plant_Willowgill": return settings.willowgillCompGlow;
                default: return true;
            }
        }

        /// <summary>
        /// Returns the setting for a target, otherwise the caller's fallback. Once settings exist,
        /// a target's setting wins over any XML-supplied opacity.
        /// </summary>
        public static float VisualOpacity(string defName, float fallback)
        {
            NoFungalGlowGridSettings settings = NoFungalGlowGridMod.Settings;
            if (settings == null)
            {
                return fallback;
            }

            switch (defName)
            {
                case "Glowstool": return settings.glowstoolVisualOpacity;
                case "Agarilux": return settings.agariluxVisualOpacity;
                case "Bryolux": return settings.bryoluxVisualOpacity;
                case "Boomshroom": return settings.boomshroomVisualOpacity;
                case "Plant_Psilocap": return settings.psilocapVisualOpacity;
                case "Plant_Willowgill": return settings.willowgillVisualOpacity;
                default: return fallback;
            }
        }

        /// <summary>
        /// Works the same way as VisualOpacity. Callers pass 1 as the fallback, so a missing
        /// setting leaves the radius unscaled.
        /// </summary>
        public static float VisualSize(string defName, float fallback)
        {
            NoFungalGlowGridSettings settings = NoFungalGlowGridMod.Settings;
            if (settings == null)
            {
                return fallback;
            }

            switch (defName)
            {
                case "Glowstool": return settings.glowstoolVisualSize;
                case "Agarilux": return settings.agariluxVisualSize;
                case "Bryolux": return settings.bryoluxVisualSize;
                case "Boomshroom": return settings.boomshroomVisualSize;
                case "Plant_Psilocap": return settings.psilocapVisualSize;
                case "Plant_Willowgill": return settings.willowgillVisualSize;
                default: return fallback;
            }
        }

        public static void RefreshAllFungalLighting()
        {
            // Exits outside active play, such as when the settings window is opened from the main
            // menu, where there are no maps to update.
            if (Current.ProgramState != ProgramState.Playing || Find.Maps == null)
            {
                return;
            }

            foreach (Map map in Find.Maps)
            {
                if (map == null || map.listerThings == null)
                {
                    continue;
                }

                List<Thing> things = map.listerThings.AllThings;
                for (int i = 0; i < things.Count; i++)
                {
                    // The cast skips things that have no comps, since GetComp is only available on
                    // ThingWithComps.
                    ThingWithComps thing = things[i] as ThingWithComps;
                    if (thing == null || thing.def == null || !IsTargetDef(thing.def.defName))
                    {
                        continue;
                    }

                    // Runs before the glower check, so plants without a CompGlower still have
                    // their Things-layer mesh rebuilt at this cell.
                    map.mapDrawer.MapMeshDirty(thing.Position, MapMeshFlagDefOf.Things);

                    CompGlower compGlower = thing.GetComp<CompGlower>();
                    if (compGlower == null || map.glowGrid == null)
                    {
                        continue;
                    }

                    // Brings each glower in line with the setting. A glowing glower is registered
                    // by force, one that is not glowing goes through UpdateLit, and a disabled one
                    // is removed from the grid.
                    if (CompGlowEnabled(thing.def.defName))
                    {
                        if (compGlower.Glows)
                        {
                            compGlower.ForceRegister(map);
                        }
                        else
                        {
                            compGlower.UpdateLit(map);
                        }
                    }
                    else
                    {
                        map.glowGrid.DeRegisterGlower(compGlower);
                    }
                }
            }
        }

        /// <summary>
        /// Resolves names to loaded ThingDefs and skips any name with no loaded def, so the array
        /// can hold fewer than six entries or none.
        /// </summary>
        public static ThingDef[] TargetDefs()
        {
            List<ThingDef> defs = new List<ThingDef>();
            foreach (string defName in TargetDefNames)
            {
                ThingDef def = DefDatabase<ThingDef>.GetNamedSilentFail(defName);
                if (def != null)
                {
                    defs.Add(def);
                }
            }
            return defs.ToArray();
        }

        public static bool TryGetVisualProfile(ThingDef def, out float radius, out ColorInt color, out float opacity)
        {
            // The out values are set up front so they hold defined values even when the method
            // returns false.
            radius = 0f;
            color = new ColorInt(255, 255, 255, 0);
            opacity = 0.35f;

            if (def == null || !IsTargetDef(def.defName))
            {
                return false;
            }

            // XML comp properties take precedence over the built-in table. Even then, the size
            // setting scales the XML radius and the opacity setting replaces the XML opacity,
            // which is only a fallback.
            CompProperties_FungalGlowVisual xmlProps = def.GetCompProperties<CompProperties_FungalGlowVisual>();
            if (xmlProps != null)
            {
                radius = xmlProps.glowRadius * VisualSize(def.defName, 1f);
                color = xmlProps.glowColor;
                opacity = VisualOpacity(def.defName, xmlProps.opacity);
                return true;
            }

            // Built-in profiles for defs without the XML comp. Each color's alpha is 0 because
            // GetMaterial replaces the alpha with the opacity. Willowgill at size 0.5 gets a
            // radius of 12 × 0.5 = 6 cells.
            switch (def.defName)
            {
                case "Glowstool":
                    radius = 5.9f * VisualSize(def.defName, 1f);
                    color = new ColorInt(10, 50, 64, 0);
                    opacity = VisualOpacity(def.defName, 0.30f);
                    return true;
                case "Agarilux":
                    radius = 10f * VisualSize(def.defName, 1f);
                    color = new ColorInt(23, 15, 30, 0);
                    opacity = VisualOpacity(def.defName, 0.24f);
                    return true;
                case "Bryolux":
                    radius = 10f * VisualSize(def.defName, 1f);
                    color = new ColorInt(5, 5, 25, 0);
                    opacity = VisualOpacity(def.defName, 0.24f);
                    return true;
                case "Boomshroom":
                    radius = 3f * VisualSize(def.defName, 1f);
                    color = new ColorInt(255, 150, 100, 0);
                    opacity = VisualOpacity(def.defName, 0.32f);
                    return true;
                case "Plant_Psilocap":
                    radius = 5f * VisualSize(def.defName, 1f);
                    color = new ColorInt(50, 33, 145, 0);
                    opacity = VisualOpacity(def.defName, 0.28f);
                    return true;
                case "Plant_Willowgill":
                    radius = 12f * VisualSize(def.defName, 1f);
                    color = new ColorInt(12, 16, 32, 0);
                    opacity = VisualOpacity(def.defName, 0.22f);
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Draws the fake glow overlay for visible target plants every frame.
    /// </summary>
    public class FungalGlowMapComponent : MapComponent
    {
        /// <summary>
        /// Resolved once in FinalizeInit and reused on every draw, so ThingsOfDef lookups need no
        /// name-to-def search per frame.
        /// </summary>
        private ThingDef[] targetDefs;

        public FungalGlowMapComponent(Map map) : base(map)
        {
        }

        public override void FinalizeInit()
        {
            targetDefs = FungalGlowUtility.TargetDefs();
        }

        public override void MapComponentDraw()
        {
            if (map == null || map.listerThings == null)
            {
                return;
            }

            // While no def resolves, the lookup is retried on every draw.
            if (targetDefs == null || targetDefs.Length == 0)
            {
                targetDefs = FungalGlowUtility.TargetDefs();
            }

            // Only plants within two cells of the camera view are considered. A plant farther out
            // is not drawn even when its radius would reach into view. Clipping keeps the
            // rectangle inside map bounds.
            CellRect viewRect = Find.CameraDriver.CurrentViewRect;
            viewRect = viewRect.ExpandedBy(2);
            CellRect clippedRect = viewRect.ClipInsideMap(map);

            for (int defIndex = 0; defIndex < targetDefs.Length; defIndex++)
            {
                ThingDef def = targetDefs[defIndex];
                if (def == null || !FungalGlowUtility.VisualGlowEnabled(def.defName))
                {
                    continue;
                }

                float radius;
                ColorInt color;
                float opacity;
                // Skips the def when there is no profile or the radius is not positive, as can
                // happen only with an XML glowRadius of 0 or less, since size is at least 0.25.
                if (!FungalGlowUtility.TryGetVisualProfile(def, out radius, out color, out opacity) || radius <= 0f)
                {
                    continue;
                }

                List<Thing> things = map.listerThings.ThingsOfDef(def);
                for (int i = 0; i < things.Count; i++)
                {
                    Thing thing = things[i];
                    // Plants on fogged cells are skipped, so the glow does not reveal plants in
                    // unexplored areas. The Spawned and Map checks drop entries that are not
                    // placed on this map.
                    if (thing == null || !thing.Spawned || thing.Map != map || !clippedRect.Contains(thing.Position) || thing.Position.Fogged(map))
                    {
                        continue;
                    }

                    // Drawn immediately through Graphics.DrawMesh, which lasts one frame only, so
                    // the glow has to be issued again on every MapComponentDraw.
                    FungalGlowRenderer.DrawGlowNow(thing.DrawPos, radius, color, opacity);
                }
            }
        }
    }

    /// <summary>
    /// Data-driven visual profile for target plants, read by
    /// FungalGlowUtility.TryGetVisualProfile.
    /// </summary>
    public class CompProperties_FungalGlowVisual : CompProperties
    {
        /// <summary>
        /// Defaults used when a def's XML omits a field. This opacity matters only when no settings
        /// are loaded.
        /// </summary>
        public float glowRadius = 5f;
        public ColorInt glowColor = new ColorInt(255, 255, 255, 0);
        public float opacity = 0.22f;

        public CompProperties_FungalGlowVisual()
        {
            // Ties these properties to CompFungalGlowVisual, so a def that lists them gets that
            // comp on its things.
            compClass = typeof(CompFungalGlowVisual);
        }
    }

    public class CompFungalGlowVisual : ThingComp
    {
        private CompProperties_FungalGlowVisual Props
        {
            get
            {
                // The direct cast assumes the comp was built from CompProperties_FungalGlowVisual.
                // Any other properties type throws InvalidCastException.
                return (CompProperties_FungalGlowVisual)props;
            }
        }

        public override void PostPrintOnto(SectionLayer layer)
        {
            // Intentionally empty. FungalGlowMapComponent draws the glow, so no
            // section-layer footprint is created.
        }

        public override void PostDraw()
        {
            // Intentionally empty. FungalGlowMapComponent draws the glow.
        }
    }

    public static class FungalGlowRenderer
    {
        public static void DrawGlowNow(Vector3 drawPos, float radius, ColorInt color, float opacity)
        {
            if (radius <= 0f)
            {
                return;
            }

            Vector3 pos = drawPos;
            // Places the quad at a fixed height within the MetaOverlays altitude layer, whatever
            // the plant's own draw height.
            pos.y = AltitudeLayer.MetaOverlays.AltitudeFor(-0.20f);

            // plane10 is a one-cell mesh scaled to the diameter. Radius 10 gives a 20-cell quad,
            // and radius 0.3 gives 0.6, which is raised to the one-cell minimum.
            float diameter = Mathf.Max(1f, radius * 2f);
            Matrix4x4 matrix = Matrix4x4.TRS(pos, Quaternion.identity, new Vector3(diameter, 1f, diameter));
            Graphics.DrawMesh(MeshPool.plane10, matrix, FungalGlowMaterials.GetMaterial(color, opacity), 0);
        }

        /// <summary>
        /// Prints the fungal glow mesh into a map draw layer.
        /// </summary>
        public static void PrintGlow(MapDrawLayer layer, Vector3 drawPos, float radius, ColorInt color, float opacity)
        {
            // Uses the same position and diameter rules as DrawGlowNow, but the plane is baked
            // into the layer's mesh and stays there until that section is regenerated.
            if (layer == null || radius <= 0f)
            {
                return;
            }

            Vector3 pos = drawPos;
            pos.y = AltitudeLayer.MetaOverlays.AltitudeFor(-0.20f);

            float diameter = Mathf.Max(1f, radius * 2f);
            Material material = FungalGlowMaterials.GetMaterial(color, opacity);
            Printer_Plane.PrintPlane(layer, pos, new Vector2(diameter, diameter), material);
        }
    }

    /// <summary>
    /// RimWorld runs this class's static initialization during startup, which creates the generated
    /// texture and the empty cache before any draw call.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class FungalGlowMaterials
    {
        private static readonly Texture2D GlowTexture = CreateGlowTexture();
        /// <summary>
        /// Grows by one material for each distinct color and rounded-opacity pair. Nothing removes
        /// entries, so each new slider value adds one.
        /// </summary>
        private static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();

        public static Material GetMaterial(ColorInt colorInt, float opacity)
        {
            opacity = Mathf.Clamp01(opacity);
            // Opacity is rounded to three decimals in the key, so 0.3 and 0.3001 both map to "0.3"
            // and share one material.
            string key = colorInt.ToString() + ":" + opacity.ToString("0.###");

            Material material;
            if (Materials.TryGetValue(key, out material))
            {
                return material;
            }

            // ToColor scales each 0 to 255 channel into the 0 to 1 range.
            Color color = colorInt.ToColor;

            // Scale dim colors up so their brightest channel reaches 0.75,
            // keeping the hue; brighter colors stay as they are.
            float maxChannel = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
            // Bryolux (5, 5, 25) has a brightest channel of about 0.098. The boost of about 7.65
            // lifts it to roughly (0.15, 0.15, 0.75). Pure black (maxChannel 0) is left alone,
            // which also avoids dividing by zero.
            if (maxChannel > 0f && maxChannel < 0.75f)
            {
                float boost = 0.75f / maxChannel;
                color.r *= boost;
                color.g *= boost;
                color.b *= boost;
            }
            // The alpha comes only from opacity, since all profile colors carry alpha 0.
            color.a = opacity;

            // The material pairs the white radial texture with the tint, so the texture's alpha
            // shapes the disc and the color and opacity set its look.
            material = MaterialPool.MatFrom(GlowTexture, ShaderDatabase.MoteGlow, color, 3600);
            Materials[key] = material;
            return material;
        }

        private static Texture2D CreateGlowTexture()
        {
            // Generate a white alpha mask: fully transparent at the outer edge,
            // smoothly more opaque toward the center, so the glow is a soft circle.
            const int size = 64;
            // 64×64 with no mipmaps. Clamp wrapping stops the transparent edge pixels from picking
            // up the opposite side when sampled.
            Texture2D tex = new Texture2D(size, size, TextureFormat.ARGB32, false);
            tex.name = "NoFungalGlowGrid_Glow";
            tex.wrapMode = TextureWrapMode.Clamp;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Maps pixel centres onto -1 to 1, so x = 0 becomes -0.984 and x = 63 becomes
                    // 0.984. Corner pixels lie about 1.39 from the centre and get alpha 0.
                    float nx = ((x + 0.5f) / size) * 2f - 1f;
                    float ny = ((y + 0.5f) / size) * 2f - 1f;
                    float distance = Mathf.Sqrt(nx * nx + ny * ny);

                    // 1.0 in the center, 0.0 at/past the edge of the circle, with a
                    // smoothstep so the falloff isn't a hard ring.
                    float radial = Mathf.Clamp01(1f - distance);
                    // For example, distance 0.5 gives 0.5 before smoothstep and 0.5 after, while
                    // distance 0.75 gives 0.25, which becomes 0.156.
                    radial = radial * radial * (3f - 2f * radial);

                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, radial));
                }
            }

            // Uploads the pixels without rebuilding mipmaps and drops the CPU-side copy. After
            // this, SetPixel and GetPixel can't be used on the texture.
            tex.Apply(false, true);
            return tex;
        }
    }

    /// <summary>
    /// Prevent vanilla GlowGrid lighting for selected fungal plants unless the mod
    /// settings explicitly re-enable it.
    /// </summary>
    [HarmonyPatch(typeof(GlowGrid), nameof(GlowGrid.RegisterGlower))]
    public static class GlowGridRegisterGlowerPatch
    {
        /// <summary>
        /// Returning false makes Harmony skip the original RegisterGlower, so the glower never
        /// enters the grid. Malformed glowers and non-target defs return true and go through
        /// vanilla unchanged.
        /// </summary>
        public static bool Prefix(CompGlower newGlow)
        {
            if (newGlow == null || newGlow.parent == null || newGlow.parent.def == null)
            {
                return true;
            }

            string defName = newGlow.parent.def.defName;
            if (!FungalGlowUtility.IsTargetDef(defName))
            {
                return true;
            }

            // Default GlowGrid lighting is intentionally OFF for the six target plants.
            // Turn it back on per plant in Options > Mod Settings when you want the plant
            // to light cells and contribute to mood/visibility glow calculations.
            return FungalGlowUtility.CompGlowEnabled(defName);
        }
    }
}
