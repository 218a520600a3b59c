/*
 * Lets each of six fungal plant species either light the map for real or only show a drawn glow.
 * The mod constructor loads the settings into a static field and applies a Harmony prefix that
 * stops RegisterGlower from adding a target plant's glower to the GlowGrid unless its "real" flag
 * is on. Each frame, a map component draws a radial glow quad over every visible, unfogged target
 * plant whose "visual" flag is on, using materials cached by color and opacity. When a flag
 * changes, RefreshAllFungalLighting dirties plant meshes on open maps and registers or deregisters
 * their glowers to match.
 */
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using System.Collections.Generic;

namespace NoFungalGlowGrid
{
    public class NoFungalGlowGridMod : Mod
    {
        public static NoFungalGlowGridSettings Settings;

        public NoFungalGlowGridMod(ModContentPack content) : base(content)
        {
            // Settings is assigned before PatchAll, so the RegisterGlower prefix reads loaded
            // values. Until then the utility falls back to visual on and real off, the same as the
            // field defaults.
            Settings = GetSettings<NoFungalGlowGridSettings>();
            // PatchAll applies every [HarmonyPatch] class in this assembly, here the
            // GlowGrid.RegisterGlower prefix.
            new Harmony("example.nofungalglowgrid").PatchAll();
        }

        public override string SettingsCategory()
        {
            return "No Fungal GlowGrid";
        }

        /// <summary>
        /// The settings UI is redrawn every GUI frame. Maps refresh only in a frame where at least
        /// one checkbox actually flipped, not on every redraw.
        /// </summary>
        public override void DoSettingsWindowContents(Rect inRect)
        {
            var changed = false;
            var listing = new Listing_Standard();
            listing.Begin(inRect);
            listing.Label("Per-plant fungal light controls");
            listing.GapLine();
            // The fields are passed by ref, so CheckboxLabeled writes the new value straight into
            // the shared Settings instance that the patch and the map component read.
            DrawRow(listing, "Glowstool", ref Settings.glowstoolVisualGlow, ref Settings.glowstoolCompGlow, ref changed);
            DrawRow(listing, "Agarilux", ref Settings.agariluxVisualGlow, ref Settings.agariluxCompGlow, ref changed);
            DrawRow(listing, "Bryolux", ref Settings.bryoluxVisualGlow, ref Settings.bryoluxCompGlow, ref changed);
            DrawRow(listing, "Boomshroom", ref Settings.boomshroomVisualGlow, ref Settings.boomshroomCompGlow, ref changed);
            DrawRow(listing, "Psilocap", ref Settings.psilocapVisualGlow, ref Settings.psilocapCompGlow, ref changed);
            DrawRow(listing, "Willowgill", ref Settings.willowgillVisualGlow, ref Settings.willowgillCompGlow, ref changed);
            listing.GapLine();
            listing.Label("Fake glow overlay draws a soft visual glow without GlowGrid lighting. Real CompGlower enables vanilla lighting and gameplay glow calculations.");
            listing.End();

            // Refreshing here makes open maps follow a toggle at once, without waiting for the
            // settings to be written on close.
            if (changed)
                FungalGlowUtility.RefreshAllFungalLighting();
        }

        public override void WriteSettings()
        {
            // Refreshing after the save also covers changes that reach the fields without going
            // through DrawRow's change detection.
            base.WriteSettings();
            FungalGlowUtility.RefreshAllFungalLighting();
        }

        /// <summary>
        /// CheckboxLabeled reports no change itself, so each flag is compared before and after the
        /// call. settingsChanged is only ever set to true, never reset, so one flip in any of the
        /// six rows keeps it true for the whole frame.
        /// </summary>
        private static void DrawRow(Listing_Standard listing, string label, ref bool visualGlow, ref bool compGlow, ref bool settingsChanged)
        {
            listing.Label(label);
            var oldVisualGlow = visualGlow;
            listing.CheckboxLabeled("  Fake glow overlay", ref visualGlow, "Draws a soft visual-only glow. This does not light cells and does not use GlowGrid.");
            if (oldVisualGlow != visualGlow)
                settingsChanged = true;
            var oldCompGlow = compGlow;
            listing.CheckboxLabeled("  Real CompGlower", ref compGlow, "Registers this plant in RimWorld's GlowGrid for real vanilla lighting.");
            if (oldCompGlow != compGlow)
                settingsChanged = true;
            listing.Gap(6f);
        }
    }

    /// <summary>
    /// Holds two independent flags per species: the drawn overlay (default on) and real GlowGrid
    /// lighting (default off). Both can be on, both off, or either one alone.
    /// </summary>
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

        /// <summary>
        /// Each key matches its field name, and each default matches the field initializer. A
        /// config that lacks a key therefore loads the same value a fresh install would.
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

    public static class FungalGlowUtility
    {
        /// <summary>
        /// Ordinal comparison makes matching exact and case-sensitive. Two entries carry a "Plant_"
        /// prefix, and the switch statements below must use these same strings or the species falls
        /// to their default branch.
        /// </summary>
        private static readonly HashSet<string> TargetDefNames = new HashSet<string>(System.StringComparer.Ordinal)
        {
            "Glowstool",
            "Agarilux",
            "Bryolux",
            "Boomshroom",
            "Plant_Psilocap",
            "Plant_Willowgill"
        };

        public static bool IsTargetDef(string defName)
        {
            // A null defName is treated as not a target.
            return defName != null && TargetDefNames.Contains(defName);
        }

        /// <summary>
        /// Returns true when settings are not loaded yet, matching the field default. Any
        /// non-target def returns false, so the overlay never draws for other things.
        /// </summary>
        public static bool VisualGlowEnabled(string defName)
        {
            var settings = NoFungalGlowGridMod.Settings;
            if (settings == null)
                return true;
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
        /// Returns false when settings are not loaded yet, so target plants stay out of the
        /// GlowGrid by default. Any non-target def returns true, which lets the prefix pass every
        /// other glower through unchanged.
        /// </summary>
        public static bool CompGlowEnabled(string defName)
        {
            var settings = NoFungalGlowGridMod.Settings;
            if (settings == null)
                return false;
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
        /// Does nothing outside active play. Otherwise it scans every thing on every map and
        /// resyncs each target plant's mesh and glower with the current settings.
        /// </summary>
        public static void RefreshAllFungalLighting()
        {
            if (Current.ProgramState != ProgramState.Playing || Find.Maps == null)
                return;
            foreach (var map in Find.Maps)
            {
                if (map == null || map.listerThings == null)
                    continue;
                var things = map.listerThings.AllThings;
                for (var i = 0; i < things.Count; i++)
                {
                    // Only ThingWithComps can carry a CompGlower, so other things are skipped
                    // before GetComp.
                    if (!(things[i] is ThingWithComps thing) || thing.def == null || !IsTargetDef(thing.def.defName))
                        continue;
                    // The Things mesh at the plant's cell is dirtied even when the plant has no
                    // CompGlower, so its section is redrawn with the new settings either way.
                    map.mapDrawer.MapMeshDirty(thing.Position, MapMeshFlagDefOf.Things);
                    var glow = thing.GetComp<CompGlower>();
                    if (glow == null || map.glowGrid == null)
                        continue;
                    if (CompGlowEnabled(thing.def.defName))
                    {
                        // When real lighting is now on and the comp reports it glows,
                        // ForceRegister adds it, because the prefix may have blocked its earlier
                        // registration. Otherwise UpdateLit lets the comp recompute its lit state.
                        if (glow.Glows)
                            glow.ForceRegister(map);
                        else
                            glow.UpdateLit(map);
                    }
                    else
                    {
                        // Removes the glower from the grid when real lighting is off for this
                        // species.
                        map.glowGrid.DeRegisterGlower(glow);
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the target names with GetNamedSilentFail and skips any def that is not loaded.
        /// The array can therefore hold fewer than six entries, or none.
        /// </summary>
        public static ThingDef[] TargetDefs()
        {
            var defs = new List<ThingDef>();
            foreach (var defName in TargetDefNames)
            {
                var def = DefDatabase<ThingDef>.GetNamedSilentFail(defName);
                if (def != null)
                    defs.Add(def);
            }
            return defs.ToArray();
        }

        /// <summary>
        /// The out values are assigned first, so callers always get defined values even on a false
        /// return. A CompProperties_FungalGlowVisual on the def overrides the built-in table. For
        /// example, a Glowstool def without it yields radius 5.9, color (10,50,64) and opacity
        /// 0.55.
        /// </summary>
        public static bool TryGetVisualProfile(ThingDef def, out float radius, out ColorInt color, out float opacity)
        {
            radius = 0f;
            color = new ColorInt(255, 255, 255, 0);
            opacity = 0.35f;
            if (def == null || !IsTargetDef(def.defName))
                return false;

            var props = def.GetCompProperties<CompProperties_FungalGlowVisual>();
            if (props != null)
            {
                radius = props.glowRadius;
                color = props.glowColor;
                opacity = props.opacity;
                return true;
            }

            switch (def.defName)
            {
                case "Glowstool":
                    radius = 5.9f;
                    color = new ColorInt(10, 50, 64, 0);
                    opacity = 0.55f;
                    return true;
                case "Agarilux":
                    radius = 10f;
                    color = new ColorInt(23, 15, 30, 0);
                    opacity = 0.48f;
                    return true;
                case "Bryolux":
                    radius = 10f;
                    color = new ColorInt(5, 5, 25, 0);
                    opacity = 0.48f;
                    return true;
                case "Boomshroom":
                    radius = 3f;
                    color = new ColorInt(255, 150, 100, 0);
                    opacity = 0.55f;
                    return true;
                case "Plant_Psilocap":
                    radius = 5f;
                    color = new ColorInt(50, 33, 145, 0);
                    opacity = 0.52f;
                    return true;
                case "Plant_Willowgill":
                    radius = 12f;
                    color = new ColorInt(12, 16, 32, 0);
                    opacity = 0.44f;
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Caches the target defs once the map has finished initializing, then draws the visual overlay
    /// every frame for target plants near the camera view.
    /// </summary>
    public class FungalGlowMapComponent : MapComponent
    {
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
                return;
            // An empty or null cache is rebuilt on each draw until at least one target def
            // resolves.
            if (targetDefs == null || targetDefs.Length == 0)
                targetDefs = FungalGlowUtility.TargetDefs();

            var viewRect = Find.CameraDriver.CurrentViewRect;
            // The view rectangle is widened by two cells and clipped to the map, so plants just
            // off screen still draw glow that spills into view.
            viewRect = viewRect.ExpandedBy(2);
            var cellRect = viewRect.ClipInsideMap(map);
            for (var t = 0; t < targetDefs.Length; t++)
            {
                var def = targetDefs[t];
                if (def == null || !FungalGlowUtility.VisualGlowEnabled(def.defName))
                    continue;
                if (!FungalGlowUtility.TryGetVisualProfile(def, out var radius, out var color, out var opacity) || radius <= 0f)
                    continue;
                var things = map.listerThings.ThingsOfDef(def);
                for (var i = 0; i < things.Count; i++)
                {
                    var thing = things[i];
                    // Skips plants that are despawned, on another map, outside the widened view,
                    // or under fog, so no glow reveals hidden plants.
                    if (thing == null || !thing.Spawned || thing.Map != map || !cellRect.Contains(thing.Position) || thing.Position.Fogged(map))
                        continue;
                    // The glow is drawn immediately each frame rather than baked into a map mesh.
                    // Toggling the visual flag therefore takes effect on the next frame.
                    FungalGlowRenderer.DrawGlowNow(thing.DrawPos, radius, color, opacity);
                }
            }
        }
    }

    /// <summary>
    /// The def-level override read by TryGetVisualProfile. Its own defaults (radius 5, white,
    /// opacity 0.22) apply to any field a def leaves out.
    /// </summary>
    public class CompProperties_FungalGlowVisual : CompProperties
    {
        public float glowRadius = 5f;
        public ColorInt glowColor = new ColorInt(255, 255, 255, 0);
        public float opacity = 0.22f;

        public CompProperties_FungalGlowVisual()
        {
            compClass = typeof(CompFungalGlowVisual);
        }
    }

    /// <summary>
    /// Draws nothing in either hook. The map component does all overlay drawing, and
    /// TryGetVisualProfile reads only this comp's properties.
    /// </summary>
    public class CompFungalGlowVisual : ThingComp
    {
        private CompProperties_FungalGlowVisual Props => (CompProperties_FungalGlowVisual)props;

        public override void PostPrintOnto(SectionLayer layer)
        {
        }

        public override void PostDraw()
        {
        }
    }

    public static class FungalGlowRenderer
    {
        /// <summary>
        /// MeshPool.plane10 is a one-cell plane, scaled here to the glow's diameter. Radius 5.9
        /// gives an 11.8-cell quad, while any radius under 0.5 still gives at least one cell. The
        /// height is set to a MetaOverlays altitude, so the quad draws on that overlay layer.
        /// </summary>
        public static void DrawGlowNow(Vector3 drawPos, float radius, ColorInt color, float opacity)
        {
            if (radius <= 0f)
                return;
            var pos = drawPos;
            pos.y = AltitudeLayer.MetaOverlays.AltitudeFor(-0.2f);
            var diameter = Mathf.Max(1f, radius * 2f);
            var matrix = Matrix4x4.TRS(pos, Quaternion.identity, new Vector3(diameter, 1f, diameter));
            Graphics.DrawMesh(MeshPool.plane10, matrix, FungalGlowMaterials.GetMaterial(color, opacity), 0);
        }

        /// <summary>
        /// Uses the same altitude and size rules as DrawGlowNow, but prints a plane into a section
        /// layer instead of drawing it every frame.
        /// </summary>
        public static void PrintGlow(MapDrawLayer layer, Vector3 drawPos, float radius, ColorInt color, float opacity)
        {
            if (layer == null || radius <= 0f)
                return;
            var pos = drawPos;
            pos.y = AltitudeLayer.MetaOverlays.AltitudeFor(-0.2f);
            var diameter = Mathf.Max(1f, radius * 2f);
            var material = FungalGlowMaterials.GetMaterial(color, opacity);
            Printer_Plane.PrintPlane(layer, pos, new Vector2(diameter, diameter), material, 0f, false, null, null, 0f, 0f);
        }
    }

    /// <summary>
    /// RimWorld runs the static initializers of classes with this attribute during startup. The
    /// glow texture is therefore built during loading rather than on the first draw.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class FungalGlowMaterials
    {
        private static readonly Texture2D GlowTexture = CreateGlowTexture();
        private static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();

        /// <summary>
        /// Materials are cached by color text plus opacity rounded to three decimals, so opacities
        /// that round alike share one material. A color whose brightest channel is below 0.75 is
        /// scaled up until that channel reaches 0.75, which keeps its hue. For example, Glowstool
        /// (10,50,64) becomes about (0.12,0.59,0.75). Black stays black, and colors already at or
        /// above 0.75 are not changed.
        /// </summary>
        public static Material GetMaterial(ColorInt colorInt, float opacity)
        {
            // Opacity is clamped to 0..1 before building the key, so out-of-range values share the
            // material of their clamped value.
            opacity = Mathf.Clamp01(opacity);
            var key = colorInt.ToString() + ":" + opacity.ToString("0.###");
            if (Materials.TryGetValue(key, out var cached))
                return cached;
            var color = colorInt.ToColor;
            var maxChannel = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
            if (maxChannel > 0f && maxChannel < 0.75f)
            {
                var scale = 0.75f / maxChannel;
                color.r *= scale;
                color.g *= scale;
                color.b *= scale;
            }
            // The ColorInt alpha is discarded, and the clamped opacity alone sets transparency.
            color.a = opacity;
            var material = MaterialPool.MatFrom(GlowTexture, ShaderDatabase.MoteGlow, color, 3600);
            Materials[key] = material;
            return material;
        }

        /// <summary>
        /// Builds a 64×64 white texture whose alpha falls off from the center. Pixel centers map to
        /// -1..1, and alpha is one minus the distance, clamped, then smoothstepped. The center
        /// pixels come out near 1, alpha reaches 0 at distance 1, and the corners stay 0. Clamp
        /// wrapping stops the edges bleeding across. Apply(false, true) uploads the texture without
        /// mipmaps and drops its readable copy.
        /// </summary>
        private static Texture2D CreateGlowTexture()
        {
            var texture = new Texture2D(64, 64, TextureFormat.ARGB32, false);
            texture.name = "NoFungalGlowGrid_Glow";
            texture.wrapMode = TextureWrapMode.Clamp;
            for (var y = 0; y < 64; y++)
            {
                for (var x = 0; x < 64; x++)
                {
                    var dx = (x + 0.5f) / 64f * 2f - 1f;
                    var dy = (y + 0.5f) / 64f * 2f - 1f;
                    var r = Mathf.Sqrt(dx * dx + dy * dy);
                    var alpha = Mathf.Clamp01(1f - r);
                    alpha = alpha * alpha * (3f - 2f * alpha);
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            texture.Apply(false, true);
            return texture;
        }
    }

    [HarmonyPatch(typeof(GlowGrid), nameof(GlowGrid.RegisterGlower))]
    public static class GlowGridRegisterGlowerPatch
    {
        /// <summary>
        /// Returning false makes Harmony skip the original RegisterGlower. Null glowers, parents or
        /// defs, and all non-target things, pass through untouched. A target plant registers only
        /// when its real-lighting flag is on.
        /// </summary>
        public static bool Prefix(CompGlower newGlow)
        {
            if (newGlow == null || newGlow.parent == null || newGlow.parent.def == null)
                return true;
            var defName = newGlow.parent.def.defName;
            if (!FungalGlowUtility.IsTargetDef(defName))
                return true;
            return FungalGlowUtility.CompGlowEnabled(defName);
        }
    }
}
