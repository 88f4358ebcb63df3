// Stand-in of RimWorld's and UnityEngine's types that the mod uses. Not part of the mod.
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace UnityEngine
{
    public class Texture { public int width, height; }
    public class Texture2D : Texture { public Texture2D(int w, int h) { width = w; height = h; } }
    public class Event { }
    public static class Mathf
    {
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        public static float Max(float a, float b) => a > b ? a : b;
    }
}

namespace RimWorld
{
    [Flags] public enum WorkTags { None = 0, Violent = 1 }
    public class DefOfAttribute : Attribute { }
    public static class DefOfHelper { public static void EnsureInitializedInCtor(Type defOf) { } }
    public class SkillDef : Def { }
    [DefOf] public static class SkillDefOf { public static SkillDef Shooting, Melee; }
    [DefOf] public static class DamageDefOf { public static DamageDef Blunt; }
    /// <summary>
    /// Level keeps any value set, so 25 stays 25, while RimWorld's SkillRecord clamps it to 0–20.
    /// </summary>
    public class SkillRecord { public SkillDef def; public int Level { get; set; } }
    public class Pawn_SkillTracker { public List<SkillRecord> skills; public SkillRecord GetSkill(SkillDef def) => skills.FirstOrDefault(s => s.def == def); }
    public class Pawn_StoryTracker { public WorkTags disabledWorkTags; public bool WorkTagIsDisabled(WorkTags w) => (disabledWorkTags & w) != 0; }
    public class Pawn_DraftController { public bool Drafted { get; set; } }
}
