/*
 * Binds the knockdown condition definition to this field by name when game definitions load.
 */
using RimWorld;
using Verse;

namespace Mineuchi
{
    [DefOf]
    public static class MineuchiDefOf
    {
        public static HediffDef Mineuchi_Knockdown;

        static MineuchiDefOf() => DefOfHelper.EnsureInitializedInCtor(typeof(MineuchiDefOf));
    }
}
