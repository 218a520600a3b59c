// Stand-in for the game engine: a mod's content pack, its settings file and the settings window's
// listing. Listing_Standard draws nothing; it records its rows, marks those below its rect as clipped
// and applies input set beforehand to the others.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using UnityEngine;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartupAttribute : Attribute
    {
    }

    /// <summary>A mod folder, with the name and packageId read from its About/About.xml.</summary>
    public class ModContentPack
    {
        public readonly string RootDir;
        public readonly string Name;
        public readonly string PackageId;

        public ModContentPack(string rootDir)
        {
            RootDir = rootDir;
            XElement about = XElement.Load(Path.Combine(rootDir, "About", "About.xml"));
            Name = (string)about.Element("name");
            PackageId = (string)about.Element("packageId");
        }
    }

    public abstract class Mod
    {
        /// <summary>The folder that settings files are read from and written to.</summary>
        public static string SettingsFolder = "Config";

        private ModSettings modSettings;

        public ModContentPack Content { get; }

        protected Mod(ModContentPack content)
        {
            Content = content;
        }

        public string SettingsFile => Path.Combine(SettingsFolder, "Mod_" + Content.PackageId + "_" + GetType().Name + ".xml");

        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = new T();
                if (File.Exists(SettingsFile))
                {
                    Scribe.Load(SettingsFile, modSettings);
                }
            }
            return (T)modSettings;
        }

        public virtual string SettingsCategory() => "";

        public virtual void DoSettingsWindowContents(Rect inRect)
        {
        }

        public virtual void WriteSettings()
        {
            if (modSettings != null)
            {
                Directory.CreateDirectory(SettingsFolder);
                Scribe.Save(SettingsFile, modSettings);
            }
        }
    }

    public abstract class ModSettings
    {
        public virtual void ExposeData()
        {
        }
    }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        internal static XElement node;

        public static void Load(string path, ModSettings settings)
        {
            Run(LoadSaveMode.LoadingVars, XElement.Load(path), settings);
        }

        public static void Save(string path, ModSettings settings)
        {
            XElement root = new XElement("SettingsBlock");
            Run(LoadSaveMode.Saving, root, settings);
            root.Save(path);
        }

        private static void Run(LoadSaveMode newMode, XElement root, ModSettings settings)
        {
            mode = newMode;
            node = root;
            try
            {
                settings.ExposeData();
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
                node = null;
            }
        }
    }

    public static class Scribe_Values
    {
        /// <summary>Writes the value under the key, or reads it back; a missing key reads as the default.</summary>
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                Scribe.node.Add(new XElement(label, Convert.ToString(value, CultureInfo.InvariantCulture)));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement element = Scribe.node.Element(label);
                value = element == null ? defaultValue : (T)Convert.ChangeType(element.Value, typeof(T), CultureInfo.InvariantCulture);
            }
        }
    }

    public class Listing_Standard
    {
        /// <summary>The rows of the last window drawn.</summary>
        public static readonly List<string> Rows = new List<string>();

        /// <summary>Checkbox clicks to apply, each "section/label": the last Label above the checkbox and its own label, trimmed.</summary>
        public static readonly List<string> Clicks = new List<string>();

        /// <summary>Slider values to apply, keyed like Clicks by the start of "section/label".</summary>
        public static readonly Dictionary<string, float> SliderValues = new Dictionary<string, float>();

        private string section = "";
        private float height;

        /// <summary>The height used so far, clipped rows included.</summary>
        public float CurHeight { get; private set; }

        public void Begin(Rect rect)
        {
            Rows.Clear();
            height = rect.height;
            CurHeight = 0f;
        }

        /// <summary>Takes a row's height and tells whether the row still lies inside the rect given to Begin.</summary>
        private bool Fits(float rowHeight)
        {
            CurHeight += rowHeight;
            return CurHeight <= height;
        }

        public void End()
        {
        }

        public void Label(string label)
        {
            section = label;
            Rows.Add((Fits(24f) ? "" : "(clipped) ") + label);
        }

        public void GapLine()
        {
            Rows.Add((Fits(12f) ? "" : "(clipped) ") + "----");
        }

        public void Gap(float gapHeight)
        {
            CurHeight += gapHeight;
        }

        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            if (!Fits(24f))
            {
                Rows.Add("(clipped) " + label);
                return;
            }
            if (Clicks.Remove(section + "/" + label.Trim()))
            {
                checkOn = !checkOn;
            }
            Rows.Add((checkOn ? "[x] " : "[ ] ") + label);
        }

        public float SliderLabeled(string label, float value, float min, float max, float labelPct = 0.5f, string tooltip = null)
        {
            if (!Fits(24f))
            {
                Rows.Add("(clipped) " + label);
                return value;
            }
            string key = section + "/" + label.Trim();
            foreach (KeyValuePair<string, float> input in SliderValues)
            {
                if (key.StartsWith(input.Key, StringComparison.Ordinal))
                {
                    value = Mathf.Clamp(input.Value, min, max);
                    SliderValues.Remove(input.Key);
                    break;
                }
            }
            Rows.Add(label + " <" + value.ToString("0.###", CultureInfo.InvariantCulture) + ">");
            return value;
        }
    }

    /// <summary>A scroll view draws nothing here: what lies inside its view rect can be scrolled to, so is not clipped.</summary>
    public static class Widgets
    {
        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect, bool showScrollbars = true)
        {
        }

        public static void EndScrollView()
        {
        }
    }
}
