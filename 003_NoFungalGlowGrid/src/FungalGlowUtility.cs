/*
 * Maps plant def names to the per-plant settings and pushes real-lighting changes into live maps.
 * IsTargetDef limits the add-on to six def names. VisualGlowEnabled serves the overlay draw, while
 * CompGlowEnabled serves both the registration patch and RefreshAllGlowers, so those two agree on
 * which plants cast real light.
 */
using System;
using System.Collections.Generic;
using Verse;

namespace NoFungalGlowGrid;

public static class FungalGlowUtility
{
    /// <summary>
    /// Ordinal comparison makes matching exact and case-sensitive, so "glowstool" would not match.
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

    public static bool IsTargetDef(string defName)
    {
        return defName != null && TargetDefNames.Contains(defName);
    }

    public static bool VisualGlowEnabled(string defName)
    {
        NoFungalGlowGridSettings settings = NoFungalGlowGridMod.Settings;
        // Before the mod constructor assigns Settings, overlays are shown and real lighting is
        // suppressed, which matches the saved defaults.
        if (settings == null)
        {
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
            // Defs that are not targets never get an overlay.
            default:
                return false;
        }
    }

    public static bool CompGlowEnabled(string defName)
    {
        NoFungalGlowGridSettings settings = NoFungalGlowGridMod.Settings;
        if (settings == null)
        {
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
            // Defs that are not targets report true, so if they are ever asked about, vanilla
            // lighting stays in place.
            default:
                return true;
        }
    }

    public static void RefreshAllGlowers()
    {
        // Outside a running game there are no maps to update, so nothing is done.
        if (Current.ProgramState != ProgramState.Playing || Find.Maps == null)
        {
            return;
        }

        foreach (Map map in Find.Maps)
        {
            if (map == null || map.listerThings == null || map.glowGrid == null)
            {
                continue;
            }

            List<Thing> things = map.listerThings.AllThings;
            for (int i = 0; i < things.Count; i++)
            {
                ThingWithComps thingWithComps = things[i] as ThingWithComps;
                // Only things whose def is one of the six targets are touched; every other light
                // is left as it is.
                if (thingWithComps == null || thingWithComps.def == null || !IsTargetDef(thingWithComps.def.defName))
                {
                    continue;
                }

                CompGlower glower = thingWithComps.GetComp<CompGlower>();
                if (glower == null)
                {
                    continue;
                }

                if (CompGlowEnabled(thingWithComps.def.defName))
                {
                    // A glower that currently glows is forced into the grid. One that does not is
                    // passed to UpdateLit, which works out its state from its current condition.
                    if (glower.Glows)
                    {
                        glower.ForceRegister(map);
                    }
                    else
                    {
                        glower.UpdateLit(map);
                    }
                }
                else
                {
                    // The register prefix only blocks new registrations, so glowers already in
                    // this map's grid have to be removed directly.
                    map.glowGrid.DeRegisterGlower(glower);
                }
            }
        }
    }
}
