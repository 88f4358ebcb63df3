// Stand-in of RimWorld's things, pawns, melee, damage and health, on plain rules. Not part of the mod.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;

namespace Verse;

public class Def { public string defName; public virtual void ResolveReferences() { } }
public class BuildableDef : Def { }
public class KeyBindingDef : Def { }
public class BodyPartTagDef : Def { }
public class BodyPartGroupDef : Def { }
public class DamageArmorCategoryDef : Def { }
public class BodyPartDef : Def { public float hitPoints = 10f; public List<BodyPartTagDef> tags; }
public enum BodyPartHeight { Undefined, Bottom, Middle, Top }
public enum BodyPartDepth { Undefined, Inside, Outside }
public class BodyPartRecord
{
    public BodyPartDef def; public BodyPartRecord parent; public List<BodyPartGroupDef> groups;
    public BodyPartHeight height; public BodyPartDepth depth; public float coverageAbs;
    public List<BodyPartRecord> parts = new();
    public bool IsCorePart => parent == null;
}
public class BodyDef : Def
{
    public BodyPartRecord corePart; public List<BodyPartRecord> AllParts = new();
    public override void ResolveReferences() => Walk(corePart);
    void Walk(BodyPartRecord p) { AllParts.Add(p); foreach (var c in p.parts) { c.parent = p; Walk(c); } }
}
public class RaceProperties { public bool humanlike; public BodyDef body; public bool Humanlike => humanlike; }
public class Tool { public string label; public DamageDef capacity; public float power; }
public class CompProperties { public Type compClass; }
public class ThingDef : BuildableDef
{
    public Type thingClass = typeof(ThingWithComps); public RaceProperties race;
    public List<CompProperties> comps; public List<Tool> tools;
}
public class HediffDef : Def { public Type hediffClass = typeof(Hediff); public float maxSeverity = float.MaxValue, painPerSeverity = 0.0125f; }
public class DamageDef : Def
{
    public bool isRanged, isExplosive; public DamageArmorCategoryDef armorCategory; public HediffDef hediff;
    public Type workerClass = typeof(DamageWorker_AddInjury);
    /// <summary>
    /// Each read makes a new worker, while RimWorld creates one per def and reuses it.
    /// </summary>
    public DamageWorker Worker => (DamageWorker)Activator.CreateInstance(workerClass);
}
public class StaticConstructorOnStartupAttribute : Attribute { }

public static class DefDatabase<T> where T : Def
{
    public static IEnumerable<T> AllDefs => ModLoader.defs.OfType<T>();
    public static T GetNamed(string defName) => AllDefs.First(d => d.defName == defName);
}

public static class Rand
{
    static Random random = new();
    public static int Seed { set => random = new Random(value); }
    public static float Value => (float)random.NextDouble();
    public static float Range(float min, float max) => min + Value * (max - min);
}
public static class GenCollection
{
    public static T RandomElement<T>(this IEnumerable<T> source) { var l = source.ToList(); return l[(int)(Rand.Value * l.Count)]; }
    public static T RandomElementByWeight<T>(this IEnumerable<T> source, Func<T, float> weight)
    {
        var l = source.ToList(); float roll = Rand.Value * l.Sum(weight);
        foreach (var e in l) if ((roll -= weight(e)) < 0f) return e;
        return l.Last();
    }
}

public abstract class Gizmo
{
    public bool disabled; public string disabledReason;
    public void Disable(string reason = null) { disabled = true; disabledReason = reason; }
}
public class Command : Gizmo
{
    public KeyBindingDef hotKey; public Texture icon; public string defaultLabel, defaultDesc;
    public virtual void ProcessInput(Event ev) { }
}
public class Command_Toggle : Command
{
    public Func<bool> isActive; public Action toggleAction;
    public override void ProcessInput(Event ev) => toggleAction();
}

public class Thing
{
    public ThingDef def;
    public virtual void PostMake() { }
    public virtual void ExposeData() { }
    public virtual IEnumerable<Gizmo> GetGizmos() { yield break; }
    public DamageWorker.DamageResult TakeDamage(DamageInfo dinfo) => dinfo.Def.Worker.Apply(dinfo, this);
}
public abstract class ThingComp { public ThingWithComps parent; public CompProperties props; public virtual void PostExposeData() { } }
public class ThingWithComps : Thing
{
    public List<ThingComp> comps = new();
    public T GetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();
    public override void PostMake()
    {
        foreach (var p in def.comps ?? new())
        {
            var c = (ThingComp)Activator.CreateInstance(p.compClass); c.parent = this; c.props = p; comps.Add(c);
        }
    }
    public override void ExposeData() { foreach (var c in comps) c.PostExposeData(); }
}
public static class ThingMaker
{
    public static Thing MakeThing(ThingDef def) { var t = (Thing)Activator.CreateInstance(def.thingClass); t.def = def; t.PostMake(); return t; }
}

public class Pawn : ThingWithComps
{
    public Pawn_StoryTracker story; public Pawn_SkillTracker skills; public Pawn_EquipmentTracker equipment;
    public Pawn_HealthTracker health; public Pawn_DraftController drafter; public Pawn_MeleeVerbs meleeVerbs;
    public string LabelShort { get; set; }
    public bool Drafted => drafter != null && drafter.Drafted;
    public bool Dead => health.Dead;
    public RaceProperties RaceProps => def.race;
    public override void PostMake()
    {
        base.PostMake();
        equipment = new Pawn_EquipmentTracker();
        health = new Pawn_HealthTracker { hediffSet = new HediffSet { pawn = this } };
        meleeVerbs = new Pawn_MeleeVerbs(this);
        if (!RaceProps.Humanlike) return;
        story = new Pawn_StoryTracker(); drafter = new Pawn_DraftController();
        skills = new Pawn_SkillTracker { skills = DefDatabase<SkillDef>.AllDefs.Select(d => new SkillRecord { def = d }).ToList() };
    }
    public override IEnumerable<Gizmo> GetGizmos()
    {
        if (drafter != null)
            yield return new Command_Toggle { defaultLabel = "Draft", isActive = () => drafter.Drafted, toggleAction = () => drafter.Drafted = !drafter.Drafted };
    }
}
public class Pawn_EquipmentTracker { public ThingWithComps Primary { get; set; } }

public class Hediff
{
    public HediffDef def; public Pawn pawn; float severity;
    /// <summary>
    /// Severity is only capped at maxSeverity, and nothing here removes a hediff at zero severity,
    /// as RimWorld's health ticks do.
    /// </summary>
    public virtual float Severity { get => severity; set => severity = Math.Min(value, def.maxSeverity); }
    public BodyPartRecord Part { get; set; }
}
public class HediffWithComps : Hediff { }
public class Hediff_Injury : HediffWithComps { }
public static class HediffMaker
{
    public static Hediff MakeHediff(HediffDef def, Pawn pawn, BodyPartRecord partRecord = null)
    {
        var h = (Hediff)Activator.CreateInstance(def.hediffClass); h.def = def; h.pawn = pawn; h.Part = partRecord; return h;
    }
}
public class HediffSet
{
    public Pawn pawn; public List<Hediff> hediffs = new();
    public float GetPartHealth(BodyPartRecord part) =>
        Math.Max(0f, part.def.hitPoints - hediffs.Where(h => h is Hediff_Injury && h.Part == part).Sum(h => h.Severity));
    /// <summary>
    /// Here a part is missing when its injuries reach its hit points or an ancestor is missing, for
    /// example 10 hit points with injuries of 6 and 4. RimWorld instead marks a destroyed part with
    /// a Hediff_MissingPart.
    /// </summary>
    public bool PartIsMissing(BodyPartRecord part) => part != null && (GetPartHealth(part) <= 0f || PartIsMissing(part.parent));
    public IEnumerable<BodyPartRecord> GetNotMissingParts(BodyPartHeight height = BodyPartHeight.Undefined, BodyPartDepth depth = BodyPartDepth.Undefined, BodyPartTagDef tag = null, BodyPartRecord partParent = null) =>
        pawn.RaceProps.body.AllParts.Where(p => !PartIsMissing(p) && (height == 0 || p.height == height) && (depth == 0 || p.depth == depth)
            && (tag == null || p.def.tags?.Contains(tag) == true) && (partParent == null || p.parent == partParent));
    /// <summary>
    /// Only injuries count here, each as severity × painPerSeverity, capped at 1: at 0.0125,
    /// severities summing to 40 give 0.5. RimWorld counts pain from every hediff.
    /// </summary>
    public float PainTotal => Math.Min(1f, hediffs.OfType<Hediff_Injury>().Sum(h => h.Severity * h.def.painPerSeverity));
    /// <summary>
    /// mustBeVisible is ignored, so hidden hediffs are returned too, unlike RimWorld.
    /// </summary>
    public Hediff GetFirstHediffOfDef(HediffDef def, bool mustBeVisible = false) => hediffs.FirstOrDefault(h => h.def == def);
}
public class Pawn_HealthTracker
{
    public HediffSet hediffSet;
    /// <summary>
    /// This is worked out on each read rather than stored: the pawn counts as dead once the core
    /// part or a part tagged ConsciousnessSource is missing. RimWorld keeps a dead state that is
    /// set when the pawn is killed.
    /// </summary>
    public bool Dead => hediffSet.pawn.RaceProps.body.AllParts.Any(p => hediffSet.PartIsMissing(p)
        && (p.IsCorePart || p.def.tags?.Any(t => t.defName == "ConsciousnessSource") == true));
    public void AddHediff(Hediff hediff, BodyPartRecord part = null, DamageInfo? dinfo = null, DamageWorker.DamageResult result = null)
    {
        // This only appends the hediff, with no merging into an existing hediff and no check for
        // death, both of which RimWorld's AddHediff performs.
        hediff.pawn = hediffSet.pawn; if (part != null) hediff.Part = part; hediffSet.hediffs.Add(hediff);
    }
}

public struct DamageInfo
{
    bool noPropagation;
    public DamageInfo(DamageDef def, float amount, Thing instigator = null) { Def = def; Amount = amount; Instigator = instigator; }
    public DamageDef Def { get; } public float Amount { get; } public Thing Instigator { get; } public BodyPartRecord HitPart { get; private set; }
    public bool AllowDamagePropagation => !noPropagation;
    public void SetHitPart(BodyPartRecord part) => HitPart = part;
    public void SetAllowDamagePropagation(bool allow) => noPropagation = !allow;
}
public class DamageWorker
{
    public class DamageResult { public List<Hediff> hediffs = new(); }
    public virtual DamageResult Apply(DamageInfo dinfo, Thing victim) => new DamageResult();
}
public class DamageWorker_AddInjury : DamageWorker
{
    public override DamageResult Apply(DamageInfo dinfo, Thing victim)
    {
        var result = new DamageResult();
        if (victim is Pawn pawn && !pawn.Dead)
            ApplyToPart(pawn, dinfo.HitPart ?? pawn.health.hediffSet.GetNotMissingParts().RandomElementByWeight(p => p.coverageAbs), dinfo.Amount, dinfo, result);
        return result;
    }
    void ApplyToPart(Pawn pawn, BodyPartRecord part, float amount, DamageInfo dinfo, DamageResult result)
    {
        var injury = (Hediff_Injury)HediffMaker.MakeHediff(dinfo.Def.hediff, pawn, part);
        injury.Severity = amount;
        float rest = FinalizeAndAddInjury(pawn, injury, dinfo, result);
        if (rest > 0f && dinfo.AllowDamagePropagation && part.parent != null) ApplyToPart(pawn, part.parent, rest, dinfo, result);
    }
    // Adds the injury, at most the part's health, and returns the damage left past it.
    protected float FinalizeAndAddInjury(Pawn pawn, Hediff_Injury injury, DamageInfo dinfo, DamageResult result)
    {
        float rest = injury.Severity - pawn.health.hediffSet.GetPartHealth(injury.Part);
        if (rest > 0f) injury.Severity -= rest;
        pawn.health.AddHediff(injury, null, dinfo, result); result.hediffs.Add(injury);
        return rest;
    }
}

public struct LocalTargetInfo { public Thing Thing; public static implicit operator LocalTargetInfo(Thing t) => new() { Thing = t }; }
public class VerbProperties { public DamageDef meleeDamageDef; }
public class Verb { public VerbProperties verbProps; public Tool tool; public Pawn CasterPawn { get; set; } }
public class Verb_MeleeAttack : Verb
{
    /// <summary>
    /// RimWorld takes this from the caster's melee hit chance stat. Here it is 0.5 + 0.025 × Melee
    /// level, with 5 for a pawn without skills: level 10 gives 0.75, and level 20 or more gives 1.
    /// </summary>
    protected virtual float GetNonMissChance(LocalTargetInfo target) => Mathf.Clamp01(0.5f + 0.025f * (CasterPawn.skills?.GetSkill(SkillDefOf.Melee).Level ?? 5));
    public bool TryCastShot(Thing target) => Rand.Value < GetNonMissChance(target) && target.TakeDamage(new DamageInfo(verbProps.meleeDamageDef, tool.power, CasterPawn)) != null;
}
public struct VerbEntry
{
    public Verb verb; float weight;
    // Weighs the verb by its power against the strongest of allVerbs; one under half of it gets 0.
    public VerbEntry(Verb verb, Pawn pawn, List<Verb> allVerbs = null, float highestSelWeight = 1f)
    {
        this.verb = verb; weight = verb.tool.power / (allVerbs ?? new() { verb }).Max(v => v.tool.power);
        if (weight < 0.5f) weight = 0f;
    }
    public float GetSelectionWeight(Thing target) => weight;
}
public class Pawn_MeleeVerbs
{
    public Pawn_MeleeVerbs(Pawn pawn) => Pawn = pawn;
    public Pawn Pawn { get; }
    public Verb curMeleeVerb;
    private List<VerbEntry> GetUpdatedAvailableVerbsList(bool terrainTools)
    {
        var verbs = (Pawn.equipment.Primary?.def ?? Pawn.def).tools.Select(t =>
            (Verb)new Verb_MeleeAttack { tool = t, CasterPawn = Pawn, verbProps = new VerbProperties { meleeDamageDef = t.capacity } }).ToList();
        return verbs.Select(v => new VerbEntry(v, Pawn, verbs)).ToList();
    }
    public bool TryMeleeAttack(Thing target)
    {
        curMeleeVerb = GetUpdatedAvailableVerbsList(false).RandomElementByWeight(e => e.GetSelectionWeight(target)).verb;
        return ((Verb_MeleeAttack)curMeleeVerb).TryCastShot(target);
    }
}
