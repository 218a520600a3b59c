// Example host: does the game's part for one part of the mod, on the game-engine stand-in in stubs/.
// Usage: dotnet run --project host -- PART [options] [DefName@x,z ...]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using UnityEngine;
using Verse;

/// <summary>
/// Each run starts the game's side in order: it loads one part's assembly, runs its static
/// constructors, builds its Mod, loads defs and patches, builds a map and spawns things. It then
/// prints the glow grid and one frame, drives the settings window with the command-line input,
/// saves, and prints both again.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Each name becomes a ThingDef with one CompGlower comp before the part's patches run, so
    /// spawn arguments can name these or any ThingDef a patch adds under /Defs.
    /// </summary>
    private static readonly string[] PlantDefNames = { "Glowstool", "Agarilux", "Bryolux", "Boomshroom", "Plant_Psilocap", "Plant_Willowgill", "TorchLamp" };

    /// <summary>
    /// Exit code 0 means the run finished and 2 means a usage error; any other exception is not
    /// caught here and ends the process unhandled.
    /// </summary>
    private static int Main(string[] args)
    {
        try
        {
            Run(args);
            return 0;
        }
        catch (UsageException e)
        {
            Console.Error.WriteLine(e.Message);
            return 2;
        }
    }

    private static void Run(string[] args)
    {
        if (args.Length == 0 || !new[] { "001", "002", "003", "004" }.Contains(args[0]))
        {
            throw new UsageException("Unknown part '" + args.FirstOrDefault() + "': give 001, 002, 003 or 004.");
        }
        string part = args[0];
        CellRect? view = null;
        var fogged = new List<IntVec3>();
        var spawns = new List<(string defName, IntVec3 cell)>();
        for (int i = 1; i < args.Length; i++)
        {
            string arg = args[i];
            // The next argument is taken as the option's value even for spawn arguments, which
            // ignore it. Because this check comes before the switch, an unknown "--x" given last
            // reports a missing value rather than an unknown option.
            string value = i + 1 < args.Length ? args[i + 1] : null;
            if (arg.StartsWith("--") && value == null)
            {
                throw new UsageException("Option " + arg + " needs a value.");
            }
            switch (arg)
            {
                // This must be set before the Mod is created, because SettingsFile is built from
                // this folder both when settings are read and when they are written.
                case "--settings": Mod.SettingsFolder = value; i++; break;
                // The four numbers are minX, minZ, width and height; for example "--view
                // 10,10,20,20" gives a rect from cell 10 to cell 29 on both axes.
                case "--view": int[] r = Ints(value, 4); view = new CellRect(r[0], r[1], r[2], r[3]); i++; break;
                case "--fog": fogged.Add(Cell(value)); i++; break;
                // Each value is a "section/label" key that the settings listing removes when it
                // matches, and any key still left after the window is drawn is a usage error.
                case "--click": Listing_Standard.Clicks.Add(value); i++; break;
                case "--slider":
                    // A value containing a second '=' splits into more than two parts and is
                    // rejected; the text before '=' is matched as a prefix of "section/label".
                    string[] kv = (value ?? "").Split('=');
                    if (kv.Length != 2 || !float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                    {
                        throw new UsageException("Bad --slider '" + value + "': give Plant/Slider label=value.");
                    }
                    Listing_Standard.SliderValues[kv[0]] = f;
                    i++;
                    break;
                default:
                    // For example, "Glowstool@10,20" spawns a Glowstool at cell (10, 0, 20);
                    // anything that starts with "-" and is not a known option is rejected here.
                    string[] spawn = arg.Split('@');
                    if (arg.StartsWith("-") || spawn.Length != 2)
                    {
                        throw new UsageException("Unknown option '" + arg + "'.");
                    }
                    spawns.Add((spawn[0], Cell(spawn[1])));
                    break;
            }
        }

        // 1. The part's assembly, by path, and its About.xml.
        string partDir = FindPartDir(part);
        var content = new ModContentPack(partDir);
        // For example, part 002 loads Assemblies/NoFungalGlowGrid002.dll from the part folder;
        // this must happen before the map is built so the Map constructor can find the part's
        // MapComponent subclasses.
        Assembly assembly = Assembly.LoadFrom(Path.Combine(partDir, "Assemblies", "NoFungalGlowGrid" + part + ".dll"));
        Console.WriteLine($"Loaded {assembly.GetName().Name}: {content.Name} ({content.PackageId})");

        // 2. Static constructors of [StaticConstructorOnStartup] classes.
        foreach (Type type in assembly.GetTypes().Where(t => t.IsDefined(typeof(StaticConstructorOnStartupAttribute))))
        {
            // These run before the Mod is created, in the order GetTypes returns the types.
            RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        }

        // 3. The Mod subclass: settings load, Harmony patches apply.
        var mod = (Mod)Activator.CreateInstance(assembly.GetTypes().Single(t => t.IsSubclassOf(typeof(Mod))), content);
        // The path is resolved against the current directory when --settings is relative, and
        // "(loaded)" only means the file exists.
        Console.WriteLine("Settings: " + Path.GetFullPath(mod.SettingsFile) + (File.Exists(mod.SettingsFile) ? " (loaded)" : " (none yet, defaults)"));

        // 4. Defs, each with a glower, then the part's Patches.
        var defs = new XmlDocument();
        // For example, "Glowstool" becomes a ThingDef whose comps list has one entry with
        // compClass Verse.CompGlower, and DefLoader resolves that class by its full name.
        defs.LoadXml("<Defs>" + string.Concat(PlantDefNames.Select(n => $"<ThingDef><defName>{n}</defName><comps><li><compClass>Verse.CompGlower</compClass></li></comps></ThingDef>")) + "</Defs>");
        // Patches edit the XML before it is read, so anything they add becomes part of the loaded
        // ThingDefs.
        DefLoader.ApplyPatches(defs, Path.Combine(partDir, "Patches"));
        DefLoader.LoadThingDefs(defs);

        // 5. The map, play state and spawned things.
        var map = new Map(new IntVec3(50, 1, 50));
        Find.Maps.Add(map);
        Find.CameraDriver.CurrentViewRect = view ?? new CellRect(0, 0, 50, 50);
        // Fog is set before FinalizeInit and before spawning, so components and glowers already
        // see it when they initialise.
        fogged.ForEach(map.fogGrid.Fog);
        // The state is Playing before the map components' FinalizeInit runs.
        Current.ProgramState = ProgramState.Playing;
        map.FinalizeInit();
        Console.WriteLine("Map components: " + string.Join(", ", map.components.Select(c => c.GetType().Name)));
        // Things spawn in argument order, and each glower's PostSpawnSetup tries to register it on
        // the glow grid at that moment.
        foreach (var (defName, cell) in spawns)
        {
            ThingDef def = DefDatabase<ThingDef>.GetNamedSilentFail(defName) ?? throw new UsageException("Unknown defName '" + defName + "'.");
            GenSpawn.Spawn(def, cell, map);
        }

        // 6. Glowers and one frame.
        PrintGlowersAndFrame(map);

        // 7. The settings window at its normal size, then save.
        Console.WriteLine("Settings window: " + mod.SettingsCategory());
        // The window gets a rect of 864 by 584; rows that fall below 584 are listed as clipped and
        // ignore any input aimed at them.
        mod.DoSettingsWindowContents(new Rect(0f, 0f, 864f, 584f));
        Listing_Standard.Rows.ForEach(row => Console.WriteLine("  | " + row));
        // Clicks and slider keys that no row consumed are collected here. The check comes before
        // WriteSettings, so a mistyped label leaves the settings file untouched.
        string unused = string.Join(", ", Listing_Standard.Clicks.Concat(Listing_Standard.SliderValues.Keys));
        if (unused.Length > 0)
        {
            throw new UsageException("No settings row matched: " + unused);
        }
        mod.WriteSettings();
        Console.WriteLine("Settings written.");
        // This second printout shows how the settings just applied change glow-grid membership and
        // what gets drawn.
        PrintGlowersAndFrame(map);
    }

    private static void PrintGlowersAndFrame(Map map)
    {
        Console.WriteLine("Glowers:");
        foreach (ThingWithComps thing in map.listerThings.AllThings.OfType<ThingWithComps>())
        {
            CompGlower glower = thing.GetComp<CompGlower>();
            // A thing with no CompGlower passes null to Contains, which is false, so it also reads
            // as "blocked".
            Console.WriteLine($"  {thing.def.defName} at {thing.Position}: " + (map.glowGrid.glowers.Contains(glower) ? "on the glow grid" : "blocked"));
        }
        // Drawn is cleared first so that it holds only this frame's meshes.
        Graphics.Drawn.Clear();
        map.MapUpdate();
        Console.WriteLine("Frame:");
        Graphics.Drawn.ForEach(d => Console.WriteLine("  drawn " + d));
        // Printed keeps a section's planes until that section is regenerated, so clean sections
        // show again what they printed on an earlier frame.
        foreach (SectionLayer layer in map.mapDrawer.Sections)
        {
            layer.Printed.ForEach(p => Console.WriteLine("  printed " + p));
        }
    }

    private static string FindPartDir(string part)
    {
        // The search starts at the binary's folder and climbs towards the root, and the nearest
        // "<part>_NoFungalGlowGrid" folder wins.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            string candidate = Path.Combine(dir.FullName, part + "_NoFungalGlowGrid");
            if (Directory.Exists(candidate))
            {
                return candidate;
            }
        }
        throw new UsageException("Part folder " + part + "_NoFungalGlowGrid not found.");
    }

    private static IntVec3 Cell(string text)
    {
        int[] xz = Ints(text, 2);
        // Both numbers must lie in 0 to 49; for example, "50,3" is rejected.
        if (xz.Any(v => v < 0 || v >= 50))
        {
            throw new UsageException("Bad cell '" + text + "': the map is 50 by 50 cells.");
        }
        // The first number is x and the second is z, while y is always 0.
        return new IntVec3(xz[0], 0, xz[1]);
    }

    private static int[] Ints(string text, int count)
    {
        string[] parts = (text ?? "").Split(',');
        var values = new int[parts.Length];
        // The part count is checked first, then Where parses each part into values[i] and Any
        // stops at the first part that fails. For example, "3,4" with count 2 gives [3, 4], while
        // "3,,4" has three parts and is rejected.
        if (parts.Length != count || parts.Where((p, i) => !int.TryParse(p, out values[i])).Any())
        {
            throw new UsageException("Bad value '" + text + "': give " + count + " comma-separated whole numbers.");
        }
        return values;
    }

    private sealed class UsageException : Exception
    {
        public UsageException(string message) : base(message)
        {
        }
    }
}
