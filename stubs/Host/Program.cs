/*
 * Host example of the RimWorld stand-in: loads the repo as the mod folder the way the game does,
 * prints what start-up did, then plays one melee fight from its arguments. Not part of the mod.
 * Arguments (key=value): melee, shooting, violent (yes/no), weapon (yes/no), target (human/animal),
 * blows, toggle (yes/no), seed.
 */
using HarmonyLib;
using Mineuchi;
using RimWorld;
using Verse;

var arg = args.Select(s => s.Split('=')).ToDictionary(p => p[0], p => p[1]);
string Arg(string key, string def) => arg.TryGetValue(key, out var v) ? v : def;

ModLoader.LoadCoreAndMod(Directory.GetCurrentDirectory());
// The mod's types are used only in Run, which is compiled after the stand-in has loaded the mod.
Run();

void Run()
{
    foreach (var m in Harmony.GetAllPatchedMethods())
        Console.WriteLine($"patched {m.DeclaringType.Name}.{m.Name} by {string.Join(", ", Harmony.GetPatchInfo(m).Owners)}");
    foreach (var d in DefDatabase<ThingDef>.AllDefs.Where(d => d.comps?.Any(c => c is CompProperties_Mineuchi) == true))
        Console.WriteLine($"race {d.defName} has CompProperties_Mineuchi");
    Console.WriteLine($"knockdown def: {MineuchiDefOf.Mineuchi_Knockdown?.defName}, icon: {MineuchiTex.MineuchiIcon?.width}x{MineuchiTex.MineuchiIcon?.height}");

    Rand.Seed = int.Parse(Arg("seed", "1"));
    Pawn MakePawn(string race, string name)
    {
        var p = (Pawn)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(race));
        p.LabelShort = name;
        return p;
    }
    Pawn MakeAttacker()
    {
        var p = MakePawn("Human", "Kenji");
        p.skills.GetSkill(SkillDefOf.Melee).Level = int.Parse(Arg("melee", "10"));
        p.skills.GetSkill(SkillDefOf.Shooting).Level = int.Parse(Arg("shooting", "5"));
        if (Arg("violent", "yes") == "no") p.story.disabledWorkTags = WorkTags.Violent;
        if (Arg("weapon", "no") == "yes") p.equipment.Primary = (ThingWithComps)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Knife"));
        p.drafter.Drafted = true;
        return p;
    }

    var attacker = MakeAttacker();
    foreach (var g in attacker.GetGizmos().OfType<Command>())
        Console.WriteLine($"gizmo {g.defaultLabel}" + (g.disabled ? $" (disabled: {g.disabledReason})" : ""));
    // Like the game, a disabled gizmo takes no click.
    var toggle = attacker.GetGizmos().OfType<Command_Toggle>().Last();
    if (Arg("toggle", "yes") == "yes" && !toggle.disabled) toggle.ProcessInput(null);

    var save = Path.GetTempFileName();
    Scribe.SaveToFile(save, attacker);
    var fighter = MakeAttacker();
    Scribe.LoadFromFile(save, fighter);
    Console.WriteLine($"mode after loading: {(fighter.GetComp<CompMineuchi>().isActive ? "on" : "off")}");

    var target = MakePawn(Arg("target", "human") == "human" ? "Human" : "Wolf", "Target");
    int hits = 0;
    var verbs = new List<string>();
    for (int i = int.Parse(Arg("blows", "10")); i > 0 && !target.Dead; i--)
    {
        if (fighter.meleeVerbs.TryMeleeAttack(target)) hits++;
        verbs.Add(fighter.meleeVerbs.curMeleeVerb.tool.label);
    }
    Console.WriteLine($"hits: {hits} of {verbs.Count}, verbs used: {string.Join(", ", verbs.Distinct())}");
    foreach (var h in target.health.hediffSet.hediffs.OfType<Hediff_Injury>())
        Console.WriteLine($"injury {h.def.defName} on {h.Part.def.defName}: {h.Severity:0.##}");
    Console.WriteLine($"knockdown: {target.health.hediffSet.GetFirstHediffOfDef(MineuchiDefOf.Mineuchi_Knockdown)?.Severity ?? 0f:0.###}");
    Console.WriteLine($"target dead: {target.Dead}");
}
