// Stand-in for the game engine: the RimWorld namespace's def references that the mod calls.
using Verse;

namespace RimWorld
{
    public static class MapMeshFlagDefOf
    {
        public static readonly MapMeshFlag Things = MapMeshFlag.Things;
    }
}
