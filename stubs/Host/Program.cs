// Host example of the RimWorld stand-in, not part of the mod: start-up, then one fight (see README).
using HarmonyLib;
using Mineuchi;
using RimWorld;
using Verse;

var arg = args.Select(s => s.Split('=')).ToDictionary(p => p[0], p => p[1]);
string Arg(string key, string def) => arg.GetValueOrDefault(key, def);
ModLoader.LoadCoreAndMod(Directory.GetCurrentDirectory());
Rand.Seed = int.Parse(Arg("seed", "1"));
Run(); // compiled only now that the stand-in has loaded the mod's assembly

Pawn MakePawn(string race)
{
    var p = (Pawn)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(race));
    p.LabelShort = race;
    if (p.skills == null) return p;
    p.skills.GetSkill(SkillDefOf.Melee).Level = int.Parse(Arg("melee", "10"));
    p.skills.GetSkill(SkillDefOf.Shooting).Level = int.Parse(Arg("shooting", "5"));
    if (Arg("violent", "yes") == "no") p.story.disabledWorkTags = WorkTags.Violent;
    if (Arg("weapon", "no") == "yes") p.equipment.Primary = (ThingWithComps)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Knife"));
    p.drafter.Drafted = true;
    return p;
}

void Run()
{
    foreach (var m in Harmony.GetAllPatchedMethods()) Console.WriteLine($"patched {m.DeclaringType.Name}.{m.Name} by {Harmony.GetPatchInfo(m).Owners[0]}");
    foreach (var d in DefDatabase<ThingDef>.AllDefs.Where(d => d.comps?.Any(c => c is CompProperties_Mineuchi) == true)) Console.WriteLine($"comp on {d.defName}");
    Console.WriteLine($"knockdown def {MineuchiDefOf.Mineuchi_Knockdown?.defName}, icon {MineuchiTex.MineuchiIcon?.width}x{MineuchiTex.MineuchiIcon?.height}");
    var attacker = MakePawn("Human");
    foreach (var g in attacker.GetGizmos().Cast<Command>()) Console.WriteLine($"gizmo {g.defaultLabel} {g.disabledReason}");
    var toggle = attacker.GetGizmos().OfType<Command_Toggle>().Last();
    if (Arg("toggle", "yes") == "yes" && !toggle.disabled) toggle.ProcessInput(null); // the game clicks no disabled gizmo
    var (save, fighter) = (Path.GetTempFileName(), MakePawn("Human"));
    Scribe.SaveToFile(save, attacker);
    Scribe.LoadFromFile(save, fighter);
    Console.WriteLine($"mode after loading: {fighter.GetComp<CompMineuchi>().isActive}");
    var target = MakePawn(Arg("target", "human") == "human" ? "Human" : "Wolf");
    var (hits, verbs) = (0, new List<string>());
    for (int i = int.Parse(Arg("blows", "10")); i > 0 && !target.Dead; i--)
    {
        if (fighter.meleeVerbs.TryMeleeAttack(target)) hits++;
        verbs.Add(fighter.meleeVerbs.curMeleeVerb.tool.label);
    }
    Console.WriteLine($"hits {hits} of {verbs.Count}, verbs {string.Join(" ", verbs.Distinct())}");
    foreach (var h in target.health.hediffSet.hediffs) Console.WriteLine($"{h.def.defName} on {h.Part?.def.defName}: {h.Severity:0.###}");
    Console.WriteLine($"target dead: {target.Dead}");
}
