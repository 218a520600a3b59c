/*
 * Stops the six fungus defs from registering a light source in the glow grid unless real lighting
 * is enabled for them; any other glower, or one with missing data, passes through unchanged.
 */
using HarmonyLib;
using Verse;

namespace NoFungalGlowGrid
{
    [HarmonyPatch(typeof(GlowGrid), nameof(GlowGrid.RegisterGlower))]
    public static class GlowGridRegisterGlowerPatch
    {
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

            // Returning false skips the game's RegisterGlower, so a target plant with real
            // lighting off never enters the grid.
            return FungalGlowUtility.CompGlowEnabled(defName);
        }
    }
}
