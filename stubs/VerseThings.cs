// Stand-in for the game engine: defs and their comp properties, things and comps, spawning, and
// the def loader that reads ThingDef XML and applies a mod's Patches (PatchOperationAdd only).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using UnityEngine;

namespace Verse
{
    public class Def
    {
        public string defName;
    }

    public class ThingDef : Def
    {
        public List<CompProperties> comps = new List<CompProperties>();

        public T GetCompProperties<T>() where T : CompProperties
        {
            return comps.OfType<T>().FirstOrDefault();
        }
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();

        public static List<T> AllDefsListForReading => defs;

        public static void Add(T def) => defs.Add(def);

        public static void Clear() => defs.Clear();

        public static T GetNamedSilentFail(string defName) => defs.FirstOrDefault(d => d.defName == defName);
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;

        public virtual void PostSpawnSetup()
        {
        }

        public virtual void PostPrintOnto(SectionLayer layer)
        {
        }

        public virtual void PostDraw()
        {
        }
    }

    public class Thing
    {
        public ThingDef def;
        public IntVec3 Position;
        private Map map;

        public Map Map => map;
        public bool Spawned => map != null;
        public Vector3 DrawPos => Position.ToVector3Shifted();

        public virtual void SpawnSetup(Map map)
        {
            this.map = map;
            map.listerThings.Add(this);
            map.mapDrawer.MapMeshDirty(Position, MapMeshFlag.Things);
        }
    }

    public class ThingWithComps : Thing
    {
        public readonly List<ThingComp> AllComps = new List<ThingComp>();

        public T GetComp<T>() where T : ThingComp
        {
            return AllComps.OfType<T>().FirstOrDefault();
        }

        public override void SpawnSetup(Map map)
        {
            base.SpawnSetup(map);
            foreach (ThingComp comp in AllComps)
            {
                comp.PostSpawnSetup();
            }
        }
    }

    /// <summary>A light source. A spawned one glows and registers itself in its map's glow grid.</summary>
    public class CompGlower : ThingComp
    {
        /// <summary>
        /// Any spawned parent glows here; the game's CompGlower also needs power, fuel or its
        /// switch to be on when the thing has those comps.
        /// </summary>
        public bool Glows => parent != null && parent.Spawned;

        public override void PostSpawnSetup()
        {
            UpdateLit(parent.Map);
        }

        public void ForceRegister(Map map)
        {
            map.glowGrid.RegisterGlower(this);
        }

        public void UpdateLit(Map map)
        {
            if (Glows)
            {
                map.glowGrid.RegisterGlower(this);
            }
            else
            {
                map.glowGrid.DeRegisterGlower(this);
            }
        }
    }

    public static class GenSpawn
    {
        /// <summary>Makes a thing of the def with one comp per comp properties, and spawns it at the cell.</summary>
        public static ThingWithComps Spawn(ThingDef def, IntVec3 loc, Map map)
        {
            // Every thing is made as a ThingWithComps here whatever its def; the game makes it
            // from the def's thingClass.
            ThingWithComps thing = new ThingWithComps { def = def, Position = loc };
            foreach (CompProperties props in def.comps)
            {
                ThingComp comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = thing;
                comp.props = props;
                thing.AllComps.Add(comp);
            }
            thing.SpawnSetup(map);
            return thing;
        }
    }

    public static class DefLoader
    {
        /// <summary>
        /// Applies each PatchOperationAdd in the folder's XML files to the defs document: the
        /// children of its value are added to every node its xpath selects.
        /// </summary>
        public static void ApplyPatches(XmlDocument defs, string patchesFolder)
        {
            if (!Directory.Exists(patchesFolder))
            {
                return;
            }
            foreach (string file in Directory.GetFiles(patchesFolder, "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                XmlDocument patch = new XmlDocument();
                patch.Load(file);
                foreach (XmlElement operation in patch.SelectNodes("/Patch/Operation"))
                {
                    if (operation.GetAttribute("Class") != "PatchOperationAdd")
                    {
                        throw new NotSupportedException(file + ": only PatchOperationAdd is supported, not " + operation.GetAttribute("Class"));
                    }
                    foreach (XmlNode target in defs.SelectNodes(operation["xpath"].InnerText))
                    {
                        foreach (XmlNode value in operation["value"].ChildNodes)
                        {
                            // Children are always appended here and an order of Prepend is
                            // ignored, whereas the game's PatchOperationAdd inserts them first.
                            target.AppendChild(defs.ImportNode(value, true));
                        }
                    }
                }
            }
        }

        /// <summary>Reads every ThingDef under /Defs into DefDatabase&lt;ThingDef&gt;.</summary>
        public static void LoadThingDefs(XmlDocument defs)
        {
            foreach (XmlElement element in defs.SelectNodes("/Defs/ThingDef"))
            {
                ThingDef def = new ThingDef { defName = element["defName"].InnerText };
                foreach (XmlElement li in element.SelectNodes("comps/li"))
                {
                    CompProperties props = (CompProperties)Activator.CreateInstance(li.HasAttribute("Class") ? FindType(li.GetAttribute("Class")) : typeof(CompProperties));
                    foreach (XmlElement field in li.ChildNodes.OfType<XmlElement>())
                    {
                        var info = props.GetType().GetField(field.Name) ?? throw new FormatException(def.defName + ": " + props.GetType().Name + " has no field " + field.Name);
                        info.SetValue(props, Parse(field.InnerText, info.FieldType));
                    }
                    def.comps.Add(props);
                }
                DefDatabase<ThingDef>.Add(def);
            }
        }

        private static object Parse(string text, Type type)
        {
            if (type == typeof(Type))
            {
                return FindType(text);
            }
            if (type == typeof(ColorInt))
            {
                int[] parts = text.Trim('(', ')', ' ').Split(',').Select(p => int.Parse(p.Trim(), CultureInfo.InvariantCulture)).ToArray();
                return new ColorInt(parts[0], parts[1], parts[2], parts.Length > 3 ? parts[3] : 255);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static Type FindType(string name)
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => a.GetTypes())
                .FirstOrDefault(t => t.FullName == name || t.Name == name)
                ?? throw new TypeLoadException("Could not find type " + name);
        }
    }
}
