/*
 * Defines the overlay's radius in cells, its tint and its opacity as def-editable properties, and
 * binds them to CompFungalGlowVisual.
 */
using UnityEngine;
using Verse;

namespace NoFungalGlowGrid;

public class CompProperties_FungalGlowVisual : CompProperties
{
    public float glowRadius = 5f;
    public ColorInt glowColor = new ColorInt(255, 255, 255, 0);
    public float opacity = 0.22f;

    public CompProperties_FungalGlowVisual()
    {
        compClass = typeof(CompFungalGlowVisual);
    }
}
