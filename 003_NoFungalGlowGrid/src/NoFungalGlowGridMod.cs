/*
 * Registers the add-on with the game, loads its saved settings into a shared static field and
 * applies every Harmony patch in the assembly. It also draws a settings page with two checkboxes
 * for each plant. Turning real lighting on or off in the page, or saving the settings, calls
 * FungalGlowUtility.RefreshAllGlowers so that loaded maps pick up the change.
 */
using UnityEngine;
using Verse;

namespace NoFungalGlowGrid;

public class NoFungalGlowGridMod : Mod
{
    /// <summary>
    /// The utility, the draw component and the patch all read this field. It is null until the
    /// constructor runs, which is why those readers fall back to defaults.
    /// </summary>
    public static NoFungalGlowGridSettings Settings;

    public NoFungalGlowGridMod(ModContentPack content)
        : base(content)
    {
        // Loaded before PatchAll, so patched code sees the saved values rather than null.
        Settings = GetSettings<NoFungalGlowGridSettings>();
        new HarmonyLib.Harmony("quarobex.nofungalglowgrid").PatchAll();
    }

    public override string SettingsCategory()
    {
        return "No Fungal GlowGrid";
    }

    public override void DoSettingsWindowContents(Rect inRect)
    {
        bool compGlowChanged = false;
        Listing_Standard listing = new Listing_Standard();
        listing.Begin(inRect);

        listing.Label("버섯별 조명 설정");
        listing.GapLine();

        DrawRow(listing, "Glowstool", ref Settings.glowstoolVisualGlow, ref Settings.glowstoolCompGlow, ref compGlowChanged);
        DrawRow(listing, "Agarilux", ref Settings.agariluxVisualGlow, ref Settings.agariluxCompGlow, ref compGlowChanged);
        DrawRow(listing, "Bryolux", ref Settings.bryoluxVisualGlow, ref Settings.bryoluxCompGlow, ref compGlowChanged);
        DrawRow(listing, "Boomshroom", ref Settings.boomshroomVisualGlow, ref Settings.boomshroomCompGlow, ref compGlowChanged);
        DrawRow(listing, "Psilocap", ref Settings.psilocapVisualGlow, ref Settings.psilocapCompGlow, ref compGlowChanged);
        DrawRow(listing, "Willowgill", ref Settings.willowgillVisualGlow, ref Settings.willowgillCompGlow, ref compGlowChanged);

        listing.GapLine();
        listing.Label("조명 그래픽은 GlowGrid 계산 없이 그리는 가짜 오버레이입니다. 실제 CompGlower를 켜면 바닐라 조명 계산과 게임플레이 밝기가 다시 적용됩니다.");
        listing.End();

        // Only real-lighting toggles need a refresh, because the overlay reads the settings on
        // every draw.
        if (compGlowChanged)
        {
            FungalGlowUtility.RefreshAllGlowers();
        }
    }

    public override void WriteSettings()
    {
        base.WriteSettings();
        // Refreshes again on save, so real lighting is brought in line with the saved settings
        // even when no toggle was flagged.
        FungalGlowUtility.RefreshAllGlowers();
    }

    private static void DrawRow(
        Listing_Standard listing,
        string label,
        ref bool visualGlow,
        ref bool compGlow,
        ref bool compGlowChanged)
    {
        listing.Label(label);
        listing.CheckboxLabeled("  조명 그래픽", ref visualGlow, "GlowGrid 계산 없이 화면에만 부드러운 빛 오버레이를 그립니다.");

        // Kept so that a toggle made this frame can be detected after CheckboxLabeled writes
        // through the ref.
        bool oldCompGlow = compGlow;
        listing.CheckboxLabeled("  실제 CompGlower", ref compGlow, "켜면 이 식물이 RimWorld GlowGrid에 등록되어 실제 조명/밝기 계산을 합니다.");
        if (oldCompGlow != compGlow)
        {
            compGlowChanged = true;
        }

        listing.Gap(6f);
    }
}
