// One test per job in shared/jobs.md, through the mod as the stand-in loads it.
using System.Reflection;
using HarmonyLib;
using Mineuchi;
using RimWorld;
using Verse;
using Xunit;

/// <summary>
/// All tests share the one static load of defs, keyed strings, textures and patches, so a test that
/// changes a def sets it back, and tests that roll dice fix Rand.Seed first.
/// </summary>
public class JobTests
{
    /// <summary>
    /// This runs once, on first use of the class; calling the loader again would append every def a
    /// second time.
    /// </summary>
    static readonly string ModFolder = ModLoader.LoadCoreAndMod(AppContext.BaseDirectory);
    const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

    // Loads the mod before a test method that names its types is compiled.
    public JobTests() => Assert.NotNull(ModFolder);

    /// <summary>
    /// A race built without skills returns right after its label, undrafted and with no skill
    /// levels.
    /// </summary>
    static Pawn MakePawn(string race, int melee = 10, int shooting = 5)
    {
        var p = (Pawn)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(race));
        p.LabelShort = "Kenji";
        if (p.skills == null) return p;
        p.skills.GetSkill(SkillDefOf.Melee).Level = melee;
        p.skills.GetSkill(SkillDefOf.Shooting).Level = shooting;
        p.drafter.Drafted = true;
        return p;
    }

    /// <summary>
    /// The mode is set straight on the comp, so the gizmo's disable checks are bypassed; drafted
    /// defaults to true because the mode's effects need it.
    /// </summary>
    static Pawn Fighter(bool on, int melee = 10, bool drafted = true)
    {
        var p = MakePawn("Human", melee);
        (p.GetComp<CompMineuchi>().isActive, p.drafter.Drafted) = (on, drafted);
        return p;
    }

    static ThingWithComps Knife() => (ThingWithComps)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Knife"));

    /// <summary>
    /// Skip(1) passes over the draft toggle, which Pawn yields first; null means the pawn offers no
    /// mode toggle.
    /// </summary>
    static Command_Toggle Toggle(Pawn p) => p.GetGizmos().OfType<Command_Toggle>().Skip(1).SingleOrDefault();

    /// <summary>
    /// Runs the hit-chance method, with any patch on it, on a bare verb, so only the caster affects
    /// the result.
    /// </summary>
    static float Chance(Pawn p) => (float)typeof(Verb_MeleeAttack).GetMethod("GetNonMissChance", Hidden)
        .Invoke(new Verb_MeleeAttack { CasterPawn = p }, new object[] { default(LocalTargetInfo) });

    static IEnumerable<string> Verbs(Pawn p, bool weighted = false) => ((List<VerbEntry>)typeof(Pawn_MeleeVerbs)
        .GetMethod("GetUpdatedAvailableVerbsList", Hidden).Invoke(p.meleeVerbs, new object[] { false }))
        .Where(v => !weighted || v.GetSelectionWeight(null) > 0f).Select(v => v.verb.tool.label);

    /// <summary>
    /// No hit part is set, so the worker picks the part; the list gets one hediff per injured part,
    /// so any spreading shows up as extra entries.
    /// </summary>
    static List<Hediff> Blow(Pawn attacker, Pawn target, float amount) =>
        target.TakeDamage(new DamageInfo(DamageDefOf.Blunt, amount, attacker)).hediffs;

    // Leaves each safe part with the given health.
    static void Injure(Pawn target, float health)
    {
        // Picks non-core parts of undefined depth below Top. def is set before Severity because
        // the setter reads def.maxSeverity. For example, 10 hit points and health 3 give a Bruise
        // of 7.
        foreach (var part in target.RaceProps.body.AllParts.Where(p => !p.IsCorePart && p.depth == 0 && p.height != BodyPartHeight.Top))
            target.health.AddHediff(new Hediff_Injury { def = DefDatabase<HediffDef>.GetNamed("Bruise"), Severity = part.def.hitPoints - health }, part);
    }

    static Hediff Knockdown(Pawn p) => p.health.hediffSet.GetFirstHediffOfDef(MineuchiDefOf.Mineuchi_Knockdown);

    [Fact]
    public void StartLoadsTheModFolderLikeTheGame()
    {
        Assert.Equal(new[] { "FinalizeAndAddInjury", "GetGizmos", "GetNonMissChance", "GetUpdatedAvailableVerbsList", "TakeDamage" },
            Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains("brarenex.mineuchi.mod")).Select(m => m.Name).OrderBy(n => n));
        Assert.Single(DefDatabase<ThingDef>.GetNamed("Human").comps);
        Assert.Null(DefDatabase<ThingDef>.GetNamed("Wolf").comps);
        Assert.Same(DefDatabase<HediffDef>.GetNamed("Mineuchi_Knockdown"), MineuchiDefOf.Mineuchi_Knockdown);
        Assert.Equal(16, MineuchiTex.MineuchiIcon.width);
    }

    [Fact]
    public void ToggleFollowsTheDraftGizmoAndFlipsOnlyItsPawn()
    {
        Pawn a = MakePawn("Human"), b = MakePawn("Human");
        // Draft comes first and the mode toggle second, which is the order Toggle relies on.
        Assert.Equal(new[] { "Draft", "미누치" }, a.GetGizmos().Cast<Command>().Select(g => g.defaultLabel));
        var toggle = Toggle(a);
        toggle.ProcessInput(null);
        Assert.True(a.GetComp<CompMineuchi>().isActive && toggle.isActive() && !b.GetComp<CompMineuchi>().isActive);
        toggle.ProcessInput(null);
        Assert.False(toggle.isActive());
        a.drafter.Drafted = false;
        Assert.Null(Toggle(a));
    }

    [Fact]
    public void DisabledReasonsComeInOrderFromTheKeyedFile()
    {
        // The pawn fails every check at first; each step clears one to expose the next, which
        // fixes the order: violence, shooting, melee, then a held weapon.
        var p = MakePawn("Human", melee: 5, shooting: 2);
        p.story.disabledWorkTags = WorkTags.Violent;
        p.equipment.Primary = Knife();
        Assert.Equal("Kenji은(는) 폭력을 쓸 수 없다.", Toggle(p).disabledReason);
        p.story.disabledWorkTags = WorkTags.None;
        Assert.Equal("사격 기술이 3 이상이어야 한다.", Toggle(p).disabledReason);
        p.skills.GetSkill(SkillDefOf.Shooting).Level = 3;
        Assert.Equal("격투 기술이 6 이상이어야 한다.", Toggle(p).disabledReason);
        p.skills.GetSkill(SkillDefOf.Melee).Level = 6;
        Assert.Equal("손에 든 무기를 내려놓아야 한다.", Toggle(p).disabledReason);
        p.equipment.Primary = null;
        Assert.False(Toggle(p).disabled);
    }

    [Fact]
    public void ModeSurvivesSaveAndLoad()
    {
        var (path, loaded) = (Path.GetTempFileName(), Fighter(false));
        Scribe.SaveToFile(path, Fighter(true));
        Scribe.LoadFromFile(path, loaded);
        Assert.True(loaded.GetComp<CompMineuchi>().isActive);
        // Off is the default, so no key is written and loading falls back to off; the file check
        // proves the key is absent.
        Scribe.SaveToFile(path, Fighter(false));
        Scribe.LoadFromFile(path, loaded);
        Assert.False(loaded.GetComp<CompMineuchi>().isActive || File.ReadAllText(path).Contains("mineuchiActive"));
    }

    [Fact]
    public void HitChanceDropsOnlyWhileOnAndDrafted()
    {
        float off = Chance(Fighter(false));
        Assert.Equal(off * 0.7f, Chance(Fighter(true)), 4);
        Assert.Equal(off, Chance(Fighter(true, drafted: false)), 4);
    }

    [Fact]
    public void OnlyBluntVerbsRemainAndGetWeight()
    {
        Assert.Equal(new[] { "fist", "head", "teeth" }, Verbs(Fighter(false)));
        Assert.Equal(new[] { "fist", "head" }, Verbs(Fighter(true)));
        var teeth = DefDatabase<ThingDef>.GetNamed("Human").tools[2];
        // At 40, teeth leaves fist and head under half the strongest power, so they weigh zero
        // while off; while on, teeth is gone and they keep their weight. The def is shared by all
        // tests, hence the reset.
        teeth.power = 40f;
        Assert.Equal(new[] { "teeth" }, Verbs(Fighter(false), weighted: true));
        Assert.Equal(new[] { "fist", "head" }, Verbs(Fighter(true), weighted: true));
        teeth.power = 7f;
        var armed = Fighter(true);
        armed.equipment.Primary = Knife();
        Assert.Equal(new[] { "edge" }, Verbs(armed));
    }

    [Fact]
    public void BlowsLandOnSafePartsWithoutSpreading()
    {
        Rand.Seed = 3;
        Pawn attacker = Fighter(true), target = MakePawn("Human");
        var parts = Enumerable.Range(0, 60).SelectMany(_ => Blow(attacker, target, 0.1f)).Select(h => h.Part.def.defName).ToList();
        Assert.All(parts, p => Assert.Contains(p, new[] { "Arm", "Pelvis", "Leg" }));
        Assert.True(parts.Count(p => p != "Arm") > parts.Count / 2);
        // 100 damage on a wolf still yields a single injury, so the blow does not spread to a
        // parent part.
        Assert.Single(Blow(Fighter(true, melee: 0), MakePawn("Wolf"), 100f));
        // With every safe part at zero health they all count as missing, so the next blow falls on
        // the core part.
        Injure(target, 0f);
        Assert.True(Blow(attacker, target, 1f).Single().Part.IsCorePart);
    }

    [Fact]
    public void InjuriesAreCappedAndPartsSparedOnlyWhileOn()
    {
        Rand.Seed = 5;
        var attacker = Fighter(true, melee: 0);
        Assert.Equal(5f, Blow(attacker, MakePawn("Human"), 12f).Single().Severity);
        Assert.Equal(12f, Blow(attacker, MakePawn("Wolf"), 12f).Single().Severity);
        Assert.All(new[] { Fighter(false), Fighter(true, drafted: false) }, a => Assert.Equal(6f, Blow(a, MakePawn("Human"), 6f)[0].Severity));

        // From melee 25 a humanlike part at 3 health is always spared, left at 1.
        var target = MakePawn("Human");
        // Every safe part sits at 3 health, so the spare applies wherever the blow lands.
        Injure(target, 3f);
        Assert.Equal(2f, Blow(Fighter(true, 25), target, 4f).Single().Severity);
    }

    [Fact]
    public void KnockdownStacksOnHumanlikeTargetsOnly()
    {
        Rand.Seed = 9;
        Pawn attacker = Fighter(true, melee: 20), target = MakePawn("Human"), wolf = MakePawn("Wolf");
        while (Knockdown(target) == null) Blow(attacker, target, 0.1f);
        float first = Knockdown(target).Severity;
        Assert.InRange(first, 0.2f, 0.6f);
        while (Knockdown(target).Severity == first) Blow(attacker, target, 0.1f);
        // A later blow raises the same hediff by at least 0.2, never past 1, and no second
        // knockdown hediff appears.
        Assert.InRange(Knockdown(target).Severity, first + 0.2f, 1f);
        Assert.Single(target.health.hediffSet.hediffs, h => h.def == MineuchiDefOf.Mineuchi_Knockdown);
        for (int i = 0; i < 30; i++) Blow(attacker, wolf, 0.1f);
        Assert.Null(Knockdown(wolf));
    }
}
