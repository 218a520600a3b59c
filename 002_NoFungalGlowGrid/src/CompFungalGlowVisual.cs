/*
 * Draws a soft round glow under a plant without touching the game's lighting grid. The properties
 * class supplies radius, color and opacity; the component draws the glow on two paths, baked into
 * the map section mesh and drawn again each frame, both gated by the per-plant overlay setting. A
 * shared static class builds one radial falloff texture and caches one material per color and
 * opacity pair.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace NoFungalGlowGrid
{
    /// <summary>
    /// Visual-only glow.
    /// Intentionally does NOT modify RimWorld's GlowGrid/lit cells.
    /// </summary>
    public class CompProperties_FungalGlowVisual : CompProperties
    {
        public float glowRadius = 5f;
        /// <summary>
        /// Alpha is zero here but is replaced by the opacity value when the material is built.
        /// </summary>
        public ColorInt glowColor = new ColorInt(255, 255, 255, 0);
        public float opacity = 0.22f;

        public CompProperties_FungalGlowVisual()
        {
            compClass = typeof(CompFungalGlowVisual);
        }
    }

    public class CompFungalGlowVisual : ThingComp
    {
        private CompProperties_FungalGlowVisual Props => (CompProperties_FungalGlowVisual)props;

        public override void PostPrintOnto(SectionLayer layer)
        {
            PrintGlow(layer);
        }

        public override void PostDraw()
        {
            DrawGlowNow();
        }

        private bool ShouldDraw()
        {
            // Checks that the plant is spawned on a map with a positive radius and that the player
            // has the overlay enabled for its def.
            return parent != null
                && parent.def != null
                && parent.Spawned
                && Props.glowRadius > 0f
                && FungalGlowUtility.VisualGlowEnabled(parent.def.defName);
        }

        private void PrintGlow(SectionLayer layer)
        {
            if (!ShouldDraw() || layer == null)
            {
                return;
            }

            Vector3 drawPos = parent.DrawPos;
            // Uses the same fixed altitude as the per-frame path, slightly below that layer's
            // base, so both draws line up.
            drawPos.y = Altitudes.AltitudeFor((AltitudeLayer)12, -0.2f);

            // The quad spans the full diameter, for example radius 5 gives a 10 by 10 quad; the
            // floor of 1 keeps a tiny radius from shrinking it below one cell.
            float diameter = Mathf.Max(1f, Props.glowRadius * 2f);
            Material material = FungalGlowMaterials.GetMaterial(Props.glowColor, Props.opacity);

            Printer_Plane.PrintPlane(
                layer,
                drawPos,
                new Vector2(diameter, diameter),
                material,
                0f,
                false,
                null,
                null,
                0f,
                0f);
        }

        private void DrawGlowNow()
        {
            if (!ShouldDraw())
            {
                return;
            }

            Vector3 drawPos = parent.DrawPos;
            drawPos.y = Altitudes.AltitudeFor((AltitudeLayer)12, -0.2f);

            float diameter = Mathf.Max(1f, Props.glowRadius * 2f);

            // Scales the unit plane mesh on x and z only, since the map is drawn flat and y holds
            // altitude.
            Matrix4x4 matrix = Matrix4x4.TRS(
                drawPos,
                Quaternion.identity,
                new Vector3(diameter, 1f, diameter));

            Graphics.DrawMesh(
                MeshPool.plane10,
                matrix,
                FungalGlowMaterials.GetMaterial(Props.glowColor, Props.opacity),
                0);
        }
    }

    [StaticConstructorOnStartup]
    public static class FungalGlowMaterials
    {
        public static Material GetMaterial(ColorInt colorInt, float opacity)
        {
            // Clamping first means opacity 1.5 and 1.0 share one cache entry and one material.
            opacity = Mathf.Clamp01(opacity);

            // Opacity is rounded to three decimals in the key, so 0.22 becomes "0.22" and values
            // that differ only past the third decimal reuse one material.
            string key = colorInt.ToString() + ":" + opacity.ToString("0.###");
            if (Materials.TryGetValue(key, out var material))
            {
                return material;
            }

            Color color = colorInt.ToColor;

            // Brighten dim colors so their strongest channel reaches 0.75.
            float maxRgb = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
            if (maxRgb > 0f && maxRgb < 0.75f)
            {
                // For example (0.3, 0.6, 0.15) has max 0.6, scale 1.25, giving (0.375, 0.75,
                // 0.1875); black is left as is because max is 0.
                float scale = 0.75f / maxRgb;
                color.r *= scale;
                color.g *= scale;
                color.b *= scale;
            }

            color.a = opacity;

            material = MaterialPool.MatFrom(
                GlowTexture,
                ShaderDatabase.Transparent,
                color,
                3600);

            Materials[key] = material;
            return material;
        }

        /// <summary>
        /// Static initializers run before any call to GetMaterial, and the startup attribute builds
        /// this texture while the game loads rather than at first draw.
        /// </summary>
        private static readonly Texture2D GlowTexture = CreateGlowTexture();
        private static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();

        private static Texture2D CreateGlowTexture()
        {
            const int size = 64;

            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.name = "NoFungalGlowGrid_Glow";
            texture.wrapMode = TextureWrapMode.Clamp;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Maps each pixel center into -1 to 1, so the center of the texture is near 0
                    // and the edge midpoints are near plus or minus 1.
                    float nx = ((x + 0.5f) / size) * 2f - 1f;
                    float ny = ((y + 0.5f) / size) * 2f - 1f;

                    float distance = Mathf.Sqrt(nx * nx + ny * ny);
                    // Alpha falls linearly from 1 at the center to 0 at distance 1; corners lie
                    // beyond 1 and stay fully transparent.
                    float alpha = Mathf.Clamp01(1f - distance);
                    // Smoothstep softens both ends of the falloff: at distance 0.75 the linear
                    // 0.25 becomes 0.15625.
                    alpha = alpha * alpha * (3f - (2f * alpha));

                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }

            // Uploads the pixels without mipmaps and drops the CPU copy, so the texture cannot be
            // read or changed afterwards.
            texture.Apply(false, true);
            return texture;
        }
    }
}
