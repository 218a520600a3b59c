/*
 * Skips GlowGrid.RegisterGlower for the six target plants unless their real-lighting setting is
 * on; every other glower registers normally.
 */
using HarmonyLib;
using Verse;

namespace NoFungalGlowGrid;

[HarmonyPatch(typeof(GlowGrid), "RegisterGlower")]
public static class GlowGridRegisterGlowerPatch
{
    /// <summary>
    /// Harmony binds arguments by name, so newGlow must match the original parameter's name.
    /// Returning false skips the original method.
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

        return FungalGlowUtility.CompGlowEnabled(defName);
    }
}
