/*
 * Builds one shared radial-falloff texture at startup and hands out materials that tint it.
 * Materials are cached by color and opacity, so each combination is created only once.
 */
using System.Collections.Generic;
using UnityEngine;
using Verse;

namespace NoFungalGlowGrid;

[StaticConstructorOnStartup]
public static class FungalGlowMaterials
{
    private static readonly Texture2D GlowTexture = CreateGlowTexture();
    private static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();

    public static Material GetMaterial(ColorInt colorInt, float opacity)
    {
        opacity = Mathf.Clamp01(opacity);
        // Opacity is rounded to three decimals in the key, so 0.2200 and 0.22 share one material.
        string cacheKey = colorInt.ToString() + ":" + opacity.ToString("0.###");
        Material material;
        if (Materials.TryGetValue(cacheKey, out material))
        {
            return material;
        }

        Color color = colorInt.ToColor;
        float maxChannel = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
        // Dim colors are scaled up so their brightest channel reaches 0.75. For example, (0.3,
        // 0.15, 0) gets a boost of 2.5 and becomes (0.75, 0.375, 0). Black is skipped, which
        // avoids dividing by zero.
        if (maxChannel > 0f && maxChannel < 0.75f)
        {
            float boost = 0.75f / maxChannel;
            color.r = color.r * boost;
            color.g = color.g * boost;
            color.b = color.b * boost;
        }

        // The ColorInt alpha is replaced here, so the default tint's alpha of 0 has no effect and
        // opacity alone sets transparency.
        color.a = opacity;
        material = MaterialPool.MatFrom(GlowTexture, ShaderDatabase.Transparent, color, 3600);
        Materials[cacheKey] = material;
        return material;
    }

    private static Texture2D CreateGlowTexture()
    {
        Texture2D texture = new Texture2D(64, 64, TextureFormat.ARGB32, false);
        texture.name = "NoFungalGlowGrid_Glow";
        texture.wrapMode = TextureWrapMode.Clamp;

        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                // Pixel centers map onto -1..1, so the glow is a circle touching the texture's
                // edges; the corners fall outside it and stay fully transparent.
                float nx = (x + 0.5f) / 64f * 2f - 1f;
                float ny = (y + 0.5f) / 64f * 2f - 1f;
                float dist = Mathf.Sqrt(nx * nx + ny * ny);
                float t = Mathf.Clamp01(1f - dist);
                // Smoothstep softens the falloff. A distance of 0.5 gives t = 0.5, and a distance
                // of 0.75 gives about 0.16.
                t = t * t * (3f - 2f * t);
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, t));
            }
        }

        // Uploads the pixels without mipmaps and drops the CPU-side copy.
        texture.Apply(false, true);
        return texture;
    }
}
