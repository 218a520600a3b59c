/*
 * Draws a soft glow quad over each spawned target plant every frame, without touching the glow
 * grid.
 */
using UnityEngine;
using Verse;

namespace NoFungalGlowGrid;

public class CompFungalGlowVisual : ThingComp
{
    private CompProperties_FungalGlowVisual Props
    {
        get { return (CompProperties_FungalGlowVisual)props; }
    }

    public override void PostDraw()
    {
        if (parent == null || parent.def == null || !parent.Spawned)
        {
            return;
        }

        if (!FungalGlowUtility.VisualGlowEnabled(parent.def.defName))
        {
            return;
        }

        // A radius of zero or less turns the overlay off for that def.
        float radius = Props.glowRadius;
        if (radius <= 0f)
        {
            return;
        }

        Material material = FungalGlowMaterials.GetMaterial(Props.glowColor, Props.opacity);
        Vector3 pos = parent.DrawPos;
        // Puts the quad in the meta-overlay altitude layer, offset slightly below that layer's
        // base height.
        pos.y = AltitudeLayer.MetaOverlays.AltitudeFor(-0.5f);

        // The diameter is twice the radius. The default radius of 5 gives a 10-cell square, and
        // any radius under 0.5 is held at one cell.
        float size = Mathf.Max(1f, radius * 2f);
        Matrix4x4 matrix = Matrix4x4.TRS(pos, Quaternion.identity, new Vector3(size, 1f, size));
        Graphics.DrawMesh(MeshPool.plane10, matrix, material, 0);
    }
}
