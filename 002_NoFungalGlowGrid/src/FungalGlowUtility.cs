/*
 * Links def names to their saved per-plant settings and pushes setting changes into open maps. Six
 * def names are recognized; the two lookup methods answer whether a def gets the visual overlay or
 * may join the glow grid. The refresh method scans every thing on every map, marks target plants
 * for redraw so the overlay appears or disappears, and registers or deregisters their light
 * sources to match the settings.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace NoFungalGlowGrid
{
    public static class FungalGlowUtility
    {
        /// <summary>
        /// Psilocap and Willowgill are matched with a "Plant_" prefix, unlike their settings
        /// labels; the switch statements below must use these exact strings.
        /// </summary>
        private static readonly HashSet<string> TargetDefNames = new HashSet<string>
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
            return defName != null && TargetDefNames.Contains(defName);
        }

        public static bool VisualGlowEnabled(string defName)
        {
            var settings = NoFungalGlowGridMod.Settings;
            if (settings == null)
            {
                // Matches the field defaults: overlay on when settings are not loaded.
                return true;
            }

            switch (defName)
            {
                case "Glowstool":
                    return settings.glowstoolVisualGlow;
                case "Agarilux":
                    return settings.agariluxVisualGlow;
                case "Bryolux":
                    return settings.bryoluxVisualGlow;
                case "Boomshroom":
                    return settings.boomshroomVisualGlow;
                case "Plant_Psilocap":
                    return settings.psilocapVisualGlow;
                case "Plant_Willowgill":
                    return settings.willowgillVisualGlow;
                default:
                    // Any def outside the six names gets no overlay.
                    return false;
            }
        }

        public static bool CompGlowEnabled(string defName)
        {
            var settings = NoFungalGlowGridMod.Settings;
            if (settings == null)
            {
                // Matches the field defaults: real lighting off when settings are not loaded.
                return false;
            }

            switch (defName)
            {
                case "Glowstool":
                    return settings.glowstoolCompGlow;
                case "Agarilux":
                    return settings.agariluxCompGlow;
                case "Bryolux":
                    return settings.bryoluxCompGlow;
                case "Boomshroom":
                    return settings.boomshroomCompGlow;
                case "Plant_Psilocap":
                    return settings.psilocapCompGlow;
                case "Plant_Willowgill":
                    return settings.willowgillCompGlow;
                default:
                    // Any other def returns true, so the registration prefix never blocks light
                    // sources from unrelated things.
                    return true;
            }
        }

        public static void RefreshAllFungalLighting()
        {
            // Maps and their grids are only touched during play; outside it the new values are
            // picked up when things spawn.
            if (Current.ProgramState != ProgramState.Playing)
            {
                return;
            }

            if (Find.Maps == null)
            {
                return;
            }

            foreach (var map in Find.Maps)
            {
                if (map == null || map.listerThings == null)
                {
                    continue;
                }

                var things = map.listerThings.AllThings;
                for (int i = 0; i < things.Count; i++)
                {
                    var thing = things[i] as ThingWithComps;
                    if (thing == null || thing.def == null || !IsTargetDef(thing.def.defName))
                    {
                        continue;
                    }

                    // Marks the cell's thing mesh for a rebuild so the overlay's PostPrintOnto
                    // runs again and shows or hides the glow.
                    map.mapDrawer.MapMeshDirty(thing.Position, MapMeshFlagDefOf.Things);

                    var comp = thing.GetComp<CompGlower>();
                    if (comp == null || map.glowGrid == null)
                    {
                        continue;
                    }

                    if (CompGlowEnabled(thing.def.defName))
                    {
                        // When the light source reports it is glowing it is registered directly;
                        // otherwise UpdateLit lets the component settle its own lit state.
                        if (comp.Glows)
                        {
                            comp.ForceRegister(map);
                        }
                        else
                        {
                            comp.UpdateLit(map);
                        }
                    }
                    else
                    {
                        // Removes the light source from the grid when real lighting is turned off,
                        // so the plant stops lighting cells right away.
                        map.glowGrid.DeRegisterGlower(comp);
                    }
                }
            }
        }
    }
}
