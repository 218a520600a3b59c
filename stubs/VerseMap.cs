// Stand-in for the game engine: a map with its things, glow grid, fog grid, map components and
// section meshes, cells and rects, the camera's view rect, altitudes, meshes, materials and the
// game's global state. Nothing is rendered; drawn and printed meshes are recorded.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Verse
{
    public enum ProgramState { Entry, Playing }

    public static class Current
    {
        public static ProgramState ProgramState = ProgramState.Entry;
    }

    public class CameraDriver
    {
        public CellRect CurrentViewRect;
    }

    public static class Find
    {
        public static readonly List<Map> Maps = new List<Map>();
        public static readonly CameraDriver CameraDriver = new CameraDriver();
    }

    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;

        public IntVec3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public Vector3 ToVector3Shifted() => new Vector3(x + 0.5f, y, z + 0.5f);

        public bool Equals(IntVec3 other) => x == other.x && y == other.y && z == other.z;

        public override bool Equals(object obj) => obj is IntVec3 other && Equals(other);

        public override int GetHashCode() => (x * 397 ^ y) * 397 ^ z;

        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct CellRect
    {
        public int minX, minZ, maxX, maxZ;

        public CellRect(int minX, int minZ, int width, int height)
        {
            this.minX = minX;
            this.minZ = minZ;
            maxX = minX + width - 1;
            maxZ = minZ + height - 1;
        }

        public CellRect ExpandedBy(int dist) => new CellRect(minX - dist, minZ - dist, maxX - minX + 1 + 2 * dist, maxZ - minZ + 1 + 2 * dist);

        public CellRect ClipInsideMap(Map map)
        {
            CellRect rect = this;
            rect.minX = Math.Max(minX, 0);
            rect.minZ = Math.Max(minZ, 0);
            rect.maxX = Math.Min(maxX, map.Size.x - 1);
            rect.maxZ = Math.Min(maxZ, map.Size.z - 1);
            return rect;
        }

        public bool Contains(IntVec3 c) => c.x >= minX && c.x <= maxX && c.z >= minZ && c.z <= maxZ;
    }

    public static class GridsUtility
    {
        public static bool Fogged(this IntVec3 c, Map map) => map.fogGrid.IsFogged(c);
    }

    public class FogGrid
    {
        private readonly HashSet<IntVec3> fogged = new HashSet<IntVec3>();

        public bool IsFogged(IntVec3 c) => fogged.Contains(c);

        public void Fog(IntVec3 c) => fogged.Add(c);
    }

    public class Map
    {
        public readonly IntVec3 Size;
        public readonly ListerThings listerThings = new ListerThings();
        public readonly GlowGrid glowGrid = new GlowGrid();
        public readonly FogGrid fogGrid = new FogGrid();
        public readonly MapDrawer mapDrawer;
        public readonly List<MapComponent> components = new List<MapComponent>();

        /// <summary>Builds the map with one of each MapComponent subclass of the loaded assemblies.</summary>
        public Map(IntVec3 size)
        {
            Size = size;
            mapDrawer = new MapDrawer(this);
            foreach (Type type in AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetReferencedAssemblies().Any(r => r.Name == typeof(Map).Assembly.GetName().Name)).SelectMany(a => a.GetTypes()))
            {
                if (type.IsSubclassOf(typeof(MapComponent)) && !type.IsAbstract)
                {
                    components.Add((MapComponent)Activator.CreateInstance(type, this));
                }
            }
        }

        public void FinalizeInit()
        {
            components.ForEach(c => c.FinalizeInit());
        }

        /// <summary>One frame: map components draw, spawned things' comps draw, dirty sections regenerate.</summary>
        public void MapUpdate()
        {
            components.ForEach(c => c.MapComponentDraw());
            // Every spawned thing's comps get PostDraw each frame here, whatever the view rect;
            // the game draws only its dynamically drawn things that are in view.
            foreach (ThingWithComps thing in listerThings.AllThings.OfType<ThingWithComps>().ToList())
            {
                thing.AllComps.ForEach(c => c.PostDraw());
            }
            mapDrawer.RegenerateDirtySections();
        }
    }

    public abstract class MapComponent
    {
        public Map map;

        protected MapComponent(Map map)
        {
            this.map = map;
        }

        public virtual void FinalizeInit()
        {
        }

        public virtual void MapComponentDraw()
        {
        }
    }

    public class ListerThings
    {
        private readonly Dictionary<ThingDef, List<Thing>> byDef = new Dictionary<ThingDef, List<Thing>>();

        public List<Thing> AllThings { get; } = new List<Thing>();

        public List<Thing> ThingsOfDef(ThingDef def) => byDef.TryGetValue(def, out List<Thing> list) ? list : new List<Thing>();

        public void Add(Thing thing)
        {
            AllThings.Add(thing);
            if (!byDef.ContainsKey(thing.def))
            {
                byDef[thing.def] = new List<Thing>();
            }
            byDef[thing.def].Add(thing);
        }
    }

    public class GlowGrid
    {
        /// <summary>The glowers that light this map, in registration order.</summary>
        public readonly List<CompGlower> glowers = new List<CompGlower>();

        // Kept out of line so that a Harmony prefix on it applies at every call.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void RegisterGlower(CompGlower newGlow)
        {
            if (!glowers.Contains(newGlow))
            {
                glowers.Add(newGlow);
            }
        }

        public void DeRegisterGlower(CompGlower oldGlow)
        {
            glowers.Remove(oldGlow);
        }
    }

    public enum MapMeshFlag { Things }

    public class MapDrawLayer
    {
        /// <summary>The planes printed into this layer's mesh since it was last regenerated.</summary>
        public readonly List<DrawnMesh> Printed = new List<DrawnMesh>();
    }

    public class SectionLayer : MapDrawLayer
    {
        public readonly CellRect Rect;
        public bool Dirty = true;

        public SectionLayer(CellRect rect)
        {
            Rect = rect;
        }
    }

    /// <summary>Keeps the map's things mesh in square sections; a dirty section is printed again on the next frame.</summary>
    public class MapDrawer
    {
        public const int SectionSize = 17;

        private readonly Map map;

        public readonly SectionLayer[,] Sections;

        public MapDrawer(Map map)
        {
            this.map = map;
            Sections = new SectionLayer[(map.Size.x + SectionSize - 1) / SectionSize, (map.Size.z + SectionSize - 1) / SectionSize];
            for (int x = 0; x < Sections.GetLength(0); x++)
            {
                for (int z = 0; z < Sections.GetLength(1); z++)
                {
                    Sections[x, z] = new SectionLayer(new CellRect(x * SectionSize, z * SectionSize, SectionSize, SectionSize));
                }
            }
        }

        public void MapMeshDirty(IntVec3 loc, MapMeshFlag dirtyFlags)
        {
            // dirtyFlags is ignored because one Dirty flag per section stands for every layer,
            // whereas the game regenerates only the layers named by the flags.
            Sections[loc.x / SectionSize, loc.z / SectionSize].Dirty = true;
        }

        public void RegenerateDirtySections()
        {
            foreach (SectionLayer layer in Sections)
            {
                if (!layer.Dirty)
                {
                    continue;
                }
                layer.Dirty = false;
                layer.Printed.Clear();
                foreach (ThingWithComps thing in map.listerThings.AllThings.OfType<ThingWithComps>().Where(t => layer.Rect.Contains(t.Position)))
                {
                    thing.AllComps.ForEach(c => c.PostPrintOnto(layer));
                }
            }
        }
    }

    public static class Printer_Plane
    {
        /// <summary>
        /// Only the center, size and material are kept; rot, flipUv, uvs, colors, the altitude bias
        /// and the payload are ignored, whereas the game prints a quad shaped by them.
        /// </summary>
        public static void PrintPlane(MapDrawLayer layer, Vector3 center, Vector2 size, Material mat, float rot = 0f, bool flipUv = false, Vector2[] uvs = null, Color[] colors = null, float topVerticesAltitudeBias = 0f, float uvzPayload = 0f)
        {
            layer.Printed.Add(new DrawnMesh { position = center, scale = new Vector3(size.x, 1f, size.y), material = mat });
        }
    }

    // 002 casts 12 where 001 and 004 name MetaOverlays, with the same offset.
    public enum AltitudeLayer { MetaOverlays = 12 }

    public static class Altitudes
    {
        public const float LayerSpacing = 0.4f;

        /// <summary>The height of a layer, moved by offset layer spacings.</summary>
        public static float AltitudeFor(this AltitudeLayer layer, float offset = 0f) => ((int)layer + offset) * LayerSpacing;
    }

    public struct ColorInt
    {
        public int r, g, b, a;

        public ColorInt(int r, int g, int b, int a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public Color ToColor => new Color(r / 255f, g / 255f, b / 255f, a / 255f);

        public override string ToString() => $"({r}, {g}, {b}, {a})";
    }

    public static class MeshPool
    {
        public static readonly Mesh plane10 = new Mesh { name = "plane10" };
    }

    public static class ShaderDatabase
    {
        public static readonly Shader MoteGlow = new Shader("MoteGlow");
        public static readonly Shader Transparent = new Shader("Transparent");
    }

    /// <summary>Hands out one shared material per texture, shader, colour and render queue.</summary>
    public static class MaterialPool
    {
        private static readonly Dictionary<(Texture2D, Shader, Color, int), Material> Pool = new Dictionary<(Texture2D, Shader, Color, int), Material>();

        public static Material MatFrom(Texture2D tex, Shader shader, Color color, int renderQueue)
        {
            if (!Pool.TryGetValue((tex, shader, color, renderQueue), out Material material))
            {
                material = new Material { mainTexture = tex, shader = shader, color = color, renderQueue = renderQueue };
                Pool[(tex, shader, color, renderQueue)] = material;
            }
            return material;
        }
    }
}
