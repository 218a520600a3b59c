// Joins a part as the example host does: settings folder, mod, defs with the part's Patches, a
// playing map. Compiled into each part's test project, so each part runs in a process of its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using NoFungalGlowGrid;
using UnityEngine;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class World
{
#if PART001
    public const string Part = "001";
#elif PART002
    public const string Part = "002";
#elif PART003
    public const string Part = "003";
#else
    public const string Part = "004";
#endif
#if PART003
    public const string OverlayBox = "조명 그래픽";
    public const string RealBox = "실제 CompGlower";
#else
    public const string OverlayBox = "Fake glow overlay";
    public const string RealBox = "Real CompGlower";
#endif

    public readonly NoFungalGlowGridMod Mod;
    public readonly Map Map;

    /// <summary>A new world; settingsXml, when given, is the saved settings file's body.</summary>
    public World(string settingsXml = null)
    {
        DefDatabase<ThingDef>.Clear();
        Find.Maps.Clear();
        Listing_Standard.Clicks.Clear();
        Listing_Standard.SliderValues.Clear();
        Current.ProgramState = ProgramState.Entry;
        Verse.Mod.SettingsFolder = Directory.CreateTempSubdirectory().FullName;
        string partDir = PartDir();
        var content = new ModContentPack(partDir);
        if (settingsXml != null)
        {
            File.WriteAllText(Path.Combine(Verse.Mod.SettingsFolder, "Mod_" + content.PackageId + "_NoFungalGlowGridMod.xml"), "<SettingsBlock>" + settingsXml + "</SettingsBlock>");
        }
        NoFungalGlowGridMod.Settings = null;
        Mod = new NoFungalGlowGridMod(content);

        var defs = new XmlDocument();
        defs.LoadXml("<Defs>" + string.Concat(new[] { "Glowstool", "Agarilux", "Bryolux", "Boomshroom", "Plant_Psilocap", "Plant_Willowgill", "TorchLamp" }
            .Select(n => $"<ThingDef><defName>{n}</defName><comps><li><compClass>Verse.CompGlower</compClass></li></comps></ThingDef>")) + "</Defs>");
        DefLoader.ApplyPatches(defs, Path.Combine(partDir, "Patches"));
        DefLoader.LoadThingDefs(defs);

        Map = new Map(new IntVec3(50, 1, 50));
        Find.Maps.Add(Map);
        Find.CameraDriver.CurrentViewRect = new CellRect(0, 0, 50, 50);
        Current.ProgramState = ProgramState.Playing;
        Map.FinalizeInit();
    }

    public static string PartDir()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, Part + "_NoFungalGlowGrid")))
        {
            dir = dir.Parent;
        }
        return Path.Combine(dir.FullName, Part + "_NoFungalGlowGrid");
    }

    public ThingWithComps Spawn(string defName, int x = 10, int z = 10) => GenSpawn.Spawn(Def(defName), new IntVec3(x, 0, z), Map);

    public static ThingDef Def(string defName) => DefDatabase<ThingDef>.GetNamedSilentFail(defName);

    public bool OnGrid(ThingWithComps thing) => Map.glowGrid.glowers.Contains(thing.GetComp<CompGlower>());

    /// <summary>Draws one frame and returns what was drawn immediately.</summary>
    public List<DrawnMesh> Frame()
    {
        Graphics.Drawn.Clear();
        Map.MapUpdate();
        return Graphics.Drawn.ToList();
    }

    public List<DrawnMesh> Printed() => Map.mapDrawer.Sections.Cast<SectionLayer>().SelectMany(s => s.Printed).ToList();

    /// <summary>Draws the settings window once at its normal size, with checkbox clicks given as "Plant/label".</summary>
    public void Window(params string[] clicks)
    {
        Listing_Standard.Clicks.AddRange(clicks);
        Mod.DoSettingsWindowContents(new Rect(0f, 0f, 864f, 584f));
        Assert.Empty(Listing_Standard.Clicks);
    }

    public static void Refresh()
    {
#if PART003
        FungalGlowUtility.RefreshAllGlowers();
#else
        FungalGlowUtility.RefreshAllFungalLighting();
#endif
    }
}
