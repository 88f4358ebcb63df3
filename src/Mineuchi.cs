/*
 * Adds a saved per-pawn toggle to every humanlike race and uses Harmony patches to change melee
 * while it is on and the attacker is drafted. The gizmo patch shows the toggle on drafted pawns
 * and disables it unless they may do violence, meet shooting and melee minimums and hold no
 * primary equipment. While active, the verb patch narrows melee to blunt attacks and the
 * hit-chance patch scales accuracy down. For blunt, non-ranged, non-explosive hits, TakeDamage
 * steers the blow to a non-vital part, then the injury patch caps severity, may spare the part and
 * may stack knockdown.
 */
using HarmonyLib;
using RimWorld;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;

namespace Mineuchi
{
    public class CompProperties_Mineuchi : CompProperties
    {
        public CompProperties_Mineuchi() { compClass = typeof(CompMineuchi); }
    }

    public class CompMineuchi : ThingComp
    {
        /// <summary>
        /// Every patch reads this flag. It stays set after undrafting, but each patch also checks
        /// Drafted, so the effects apply only while the pawn is drafted.
        /// </summary>
        public bool isActive;

        public override void PostExposeData()
        {
            base.PostExposeData();
            // Stored under the key "mineuchiActive" with false as the default, so saves without
            // the key load with the mode off.
            Scribe_Values.Look(ref isActive, "mineuchiActive", false, false);
        }

        public void Toggle()
        {
            isActive = !isActive;
        }
    }

    [StaticConstructorOnStartup]
    public static class MineuchiInit
    {
        static MineuchiInit()
        {
            // PatchAll applies every HarmonyPatch-attributed class in this assembly under this
            // Harmony id.
            var harmony = new Harmony("brarenex.mineuchi.mod");

            harmony.PatchAll();

            // Adds the comp properties to each humanlike race def. A null comps list is created
            // first, and the Any check keeps a def from getting a second entry.
            foreach (ThingDef td in DefDatabase<ThingDef>.AllDefs)
            {
                if (td.race != null && td.race.Humanlike)
                {
                    if (td.comps == null) td.comps = new List<CompProperties>();
                    if (!td.comps.Any(c => c is CompProperties_Mineuchi))
                        td.comps.Add(new CompProperties_Mineuchi());
                }
            }
        }
    }

    [StaticConstructorOnStartup]
    public static class MineuchiTex
    {
        /// <summary>
        /// Loaded once when the class initializes and shared by every toggle gizmo.
        /// </summary>
        public static readonly Texture2D MineuchiIcon = ContentFinder<Texture2D>.Get("UI/Commands/MineuchiIcon");
    }

    [HarmonyPatch(typeof(Pawn), "GetGizmos")]
    public static class Patch_Pawn_GetGizmos
    {
        public static IEnumerable<Gizmo> Postfix(IEnumerable<Gizmo> __result, Pawn __instance)
        {
            // The original gizmos are passed through first, so the toggle is appended after them.
            foreach (var g in __result) yield return g;
            if (__instance.Drafted == false) yield break; //Pawn이 소집되지 않으면 표시 중단

            // Pawns whose def lacks the comp get no toggle.
            var comp = __instance.GetComp<CompMineuchi>();
            if (comp == null) yield break;

            // The delegates capture this pawn's comp, so clicking flips only its state and the
            // button shows it live.
            var toggleCommand = new Command_Toggle
            {
                hotKey = null,
                defaultLabel = "미누치", defaultDesc = "무사가 땅에 꽂은 칼을 뽑지 못하면 자결한다는 의미로, 최대한의 실력을 발휘하지 못하면 부끄러운 일이라는 훈계가 담겨 있었다. 가능하면 몽둥이를 사용하지만, 몽둥이가 없을 경우 맨손으로 싸운다.\n\n무사가 칼을 뽑을 때마다 그 칼이 무언가의 생명을 삼키는 것은 당연한 일이니, 사람이라는 미숙한 재료를 소중히 다루어 지속적으로 살려두는 것이 현명하지 않을까 말하고 싶다.",
                icon = MineuchiTex.MineuchiIcon,
                isActive = delegate { return comp.isActive; },
                toggleAction = delegate { comp.Toggle(); }
            };
            // Checks run in order and only the first failing one sets the reason: violence
            // allowed, shooting at least 3, melee at least 6, then no primary equipment. A
            // disabled toggle is still returned, and disabling does not change a flag that is
            // already on.
            if (__instance.story == null || __instance.story.WorkTagIsDisabled(WorkTags.Violent))
                toggleCommand.Disable("CannotViolent".Translate(__instance));
            else if (__instance.skills == null || __instance.skills.GetSkill(SkillDefOf.Shooting) == null)
                toggleCommand.Disable("SkillRequiredTKA".Translate("사격", 11));
            else if (__instance.skills.GetSkill(SkillDefOf.Shooting).Level < 3)
                toggleCommand.Disable("SkillRequiredTKA".Translate("사격", 3));
            else if (__instance.skills == null || __instance.skills.GetSkill(SkillDefOf.Melee) == null)
                toggleCommand.Disable("SkillRequiredTKA".Translate("격투", 11));
            else if (__instance.skills.GetSkill(SkillDefOf.Melee).Level < 6)
                toggleCommand.Disable("SkillRequiredTKA".Translate("격투", 6));
            else if (__instance.equipment.Primary != null)
                toggleCommand.Disable("HandsMustBeEmptyToStrip".Translate());
            yield return toggleCommand;
        }
    }

    [HarmonyPatch(typeof(Verb_MeleeAttack), "GetNonMissChance")]
    public static class Patch_Verb_MeleeAttack_GetNonMissChance
    {
        public static void Postfix(Verb_MeleeAttack __instance, ref float __result)
        {
            if (__instance.CasterPawn == null) return;
            var comp = __instance.CasterPawn.GetComp<CompMineuchi>();
            if (comp == null || !comp.isActive || !__instance.CasterPawn.Drafted) return; //필터링 조건: 소집된 Pawn에게만 적용

            int melee = __instance.CasterPawn.skills?.GetSkill(SkillDefOf.Melee)?.Level ?? 0;

            // The penalty is 0.4 minus 1% per melee level, clamped to 0..1. Level 10 gives 0.3, so
            // hit chance is multiplied by 0.7. Level 20 gives 0.2 and a 0.8 multiplier. From level
            // 40 the penalty is 0 and accuracy is unchanged.
            float penalty = Mathf.Clamp01(0.4f - melee * 0.01f);

            __result *= 1f - penalty;
        }
    }

    [HarmonyPatch(typeof(Pawn_MeleeVerbs), "GetUpdatedAvailableVerbsList")]
    public static class Patch_Pawn_MeleeVerbs_GetUpdatedAvailableVerbsList
    {
        /// <summary>
        /// Runs after other postfixes so the filter sees their final list.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        public static void Postfix(Pawn_MeleeVerbs __instance, ref List<VerbEntry> __result)
        {
            if (__instance.Pawn == null) return;
            var comp = __instance.Pawn.GetComp<CompMineuchi>();
            if (comp == null || !comp.isActive || !__instance.Pawn.Drafted) return;

            // 현재 선택 가능한 verbs에서 'blunt'만 추출
            var blunt = __result.Where(v => IsBlunt(v.verb)).ToList();
            // With no blunt verb the list is left as it is, so non-blunt attacks stay available.
            if (blunt.Any())
            {
                // The list is emptied in place and refilled with blunt entries only.
                __result.Clear();

                // If the blunt entries together have positive selection weight, they are reused.
                // Otherwise each one is rebuilt with only the blunt verbs passed as the comparison
                // set, so the weights are computed among those verbs alone.
                if (blunt.Sum(v => v.GetSelectionWeight(null)) > 0) __result.AddRange(blunt);
                else
                {
                    var bluntVerbs = blunt.Select(v => v.verb).ToList();
                    foreach (var v in blunt)
                    {
                        __result.Add(new VerbEntry(v.verb, __instance.Pawn, bluntVerbs, 0f));
                    }
                }
            }
        }

        private static bool IsBlunt(Verb verb)
        {
            if (verb?.verbProps?.meleeDamageDef == null) return false;
            DamageDef dmgDef = verb.verbProps.meleeDamageDef;
            // Counts a verb as blunt when its damage def is Blunt itself, or when its armor
            // category is named Blunt.
            return dmgDef == DamageDefOf.Blunt || dmgDef.armorCategory?.defName == "Blunt";
        }
    }

    [HarmonyPatch(typeof(Thing), "TakeDamage")]
    public static class Patch_Thing_TakeDamage
    {
        /// <summary>
        /// Runs before other prefixes so later ones see the redirected part.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        public static void Prefix(ref DamageInfo dinfo, Thing __instance)
        {
            var pawn = __instance as Pawn;
            if (pawn == null) return;

            var attacker = dinfo.Instigator as Pawn;
            if (attacker == null) return;

            var comp = attacker.GetComp<CompMineuchi>();
            if (comp == null || !comp.isActive || !attacker.Drafted) return;

            if (dinfo.Def == null || dinfo.Def.isRanged || dinfo.Def.isExplosive) return;
            if (dinfo.Def != DamageDefOf.Blunt && dinfo.Def.armorCategory?.defName != "Blunt") return;

            BodyPartRecord preferred = ChooseSafePart(pawn);
            if (preferred != null)
            {
                dinfo.SetHitPart(preferred);
                // Propagation is turned off so the damage stays on the chosen part rather than
                // spreading past it.
                dinfo.SetAllowDamagePropagation(false);
            }
        }

        private static BodyPartRecord ChooseSafePart(Pawn pawn)
        {
            // Candidates are the intact parts, and the safe ones are filtered from them.
            var notMissing = pawn.health.hediffSet.GetNotMissingParts().ToList();
            var safe = notMissing.Where(p => IsSafePart(p)).ToList();
            if (safe.Any())
            {
                var prefer = safe.Where(p => IsMobilityPart(p) || p.height == BodyPartHeight.Bottom).ToList();
                // When a preferred mobility or bottom-height part exists, about 67% of picks use
                // one: half take the healthiest preferred part and half a random one, about 33.5%
                // each. The other 33% take any safe part at random.
                if (Rand.Value < 0.67f && prefer.Any()) {
                    if (Rand.Value < 0.5f) return prefer.OrderByDescending(p => pawn.health.hediffSet.GetPartHealth(p)).First();
                    else return prefer.RandomElement();
                }
                return safe.RandomElement();
            }

            // With no safe part, the first intact core part is used, or else any intact part.
            return notMissing.FirstOrDefault(p => p.IsCorePart) ?? notMissing.RandomElement();
        }

        private static bool IsSafePart(BodyPartRecord part)
        {
            if (part == null) return false;
            if (part.IsCorePart) return false;
            if (part.coverageAbs <= 0f) return false;

            // Top-height and internal parts are excluded before the name checks.
            if (part.height == BodyPartHeight.Top) return false;
            if (part.depth == BodyPartDepth.Inside) return false;

            // Walks from the part up through every ancestor, so a part under an excluded ancestor
            // is excluded too. Matching ignores case and finds the text anywhere in a def name.
            for (BodyPartRecord cur = part; cur != null; cur = cur.parent)
            {
                var partName = cur.def.defName;
                if (partName.IndexOf("head", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    partName.IndexOf("neck", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    partName.IndexOf("brain", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    partName.IndexOf("skull", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    partName.IndexOf("jaw", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    partName.IndexOf("nose", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    partName.IndexOf("ear", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    partName.IndexOf("eye", StringComparison.OrdinalIgnoreCase) >= 0)
                    return false;

                if (cur.groups != null) foreach (var g in cur.groups)
                    {
                        var groupName = g.defName;
                        if (groupName.IndexOf("head", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            groupName.IndexOf("neck", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            groupName.IndexOf("teeth", StringComparison.OrdinalIgnoreCase) >= 0)
                            return false;
                    }
            }

            // Parts tagged with any listed vital-function tag are excluded as well.
            if (part.def.tags != null)
            {
                foreach (var tag in part.def.tags)
                {
                    var tagName = tag.defName;
                    if (tagName == "ConsciousnessSource" || tagName == "BloodPumpingSource" || tagName == "BreathingSource" ||
                        tagName == "MetabolismSource" || tagName == "BloodFiltrationSource" || tagName == "BreathingPathway" || tagName == "EatingPathway" ||
                        tagName == "Spine")
                        return false;
                }
            }

            return true;
        }

        private static bool IsMobilityPart(BodyPartRecord part)
        {
            if (part == null || part.def.tags == null) return false;
            foreach (var tag in part.def.tags)
            {
                var tagName = tag.defName;
                // A tag whose name contains Moving, or is exactly Pelvis, marks a mobility part.
                if (tagName.Contains("Moving") || tagName == "Pelvis") return true;
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(DamageWorker_AddInjury), "FinalizeAndAddInjury", new[] { typeof(Pawn), typeof(Hediff_Injury), typeof(DamageInfo), typeof(DamageWorker.DamageResult) })]
    public static class Patch_DamageWorker_FinalizeAndAddInjury_Hediff
    {
        // Runs after other prefixes so its cap applies to the severity they leave.
        [HarmonyPriority(Priority.Last)]
        public static void Prefix(Pawn pawn, Hediff_Injury injury, DamageInfo dinfo)
        {
            var attacker = dinfo.Instigator as Pawn;
            if (attacker == null) return;
            // Uses the same attacker and damage filters as the TakeDamage patch, and the Postfix
            // repeats them.
            if (dinfo.Def == null || dinfo.Def.isRanged || dinfo.Def.isExplosive) return;
            var comp = attacker.GetComp<CompMineuchi>();
            if (comp == null || !comp.isActive || !attacker.Drafted) return;
            if (dinfo.Def != DamageDefOf.Blunt && dinfo.Def.armorCategory?.defName != "Blunt")
                return;

            bool humanlike = pawn.RaceProps.Humanlike;
            int melee = attacker.skills?.GetSkill(SkillDefOf.Melee)?.Level ?? 0;

            // Humanlike targets take at most 5 severity per injury. Other races keep the full
            // value.
            if (humanlike && injury.Severity > 5f) injury.Severity = 5f;

            if (injury.Part != null)
            {
                float partHealth = pawn.health.hediffSet.GetPartHealth(injury.Part);
                // Only an injury that would use up the part's remaining health gets a spare roll.
                if (injury.Severity >= partHealth)
                {
                    // For example, a humanlike target and melee 10 give 0.5 + 0.2 = 0.7, and from
                    // melee 25 a humanlike part is always spared. On success, a part at 4 health
                    // hit for 5 gets severity 3 and keeps 1 health. Health below 1 gives severity
                    // 0.
                    float spareChance = (humanlike ? 0.5f : 0.35f) + melee * 0.02f;
                    if (Rand.Value < spareChance)
                        injury.Severity = Mathf.Max(0f, partHealth - 1f);
                }
            }
        }

        public static void Postfix(Pawn pawn, Hediff_Injury injury, DamageInfo dinfo)
        {
            var attacker = dinfo.Instigator as Pawn;
            if (attacker == null) return;
            if (dinfo.Def == null || dinfo.Def.isRanged || dinfo.Def.isExplosive) return;
            var comp = attacker.GetComp<CompMineuchi>();
            if (comp == null || !comp.isActive || !attacker.Drafted) return;
            if (dinfo.Def != DamageDefOf.Blunt && dinfo.Def.armorCategory?.defName != "Blunt")
                return;

            // Knockdown applies only to living humanlike targets, and is skipped when the
            // knockdown def did not load.
            if (pawn.RaceProps.Humanlike && !pawn.Dead && MineuchiDefOf.Mineuchi_Knockdown != null)
            {
                int melee = attacker.skills?.GetSkill(SkillDefOf.Melee)?.Level ?? 0;
                float pain = pawn.health.hediffSet.PainTotal;
                // The chance is 0.8% per melee level plus 75% of total pain. Melee 10 and pain 0.2
                // give 0.08 + 0.15 = 0.23.
                float knock = melee * 0.008f + pain * 0.75f;

                if (Rand.Value < knock)
                {
                    // The added severity is 1% per level plus a random 0 to 2% per level, so melee
                    // 10 adds between 0.1 and 0.3.
                    float baseSeverity = melee * 0.01f;
                    float extraSeverity = Rand.Range(0f, melee * 0.02f);
                    float newKnockdown = baseSeverity + extraSeverity;
                    // An existing knockdown grows by the new amount, so repeated hits stack.
                    // Otherwise a new one is added at that amount.
                    var existing = pawn.health.hediffSet.GetFirstHediffOfDef(MineuchiDefOf.Mineuchi_Knockdown);
                    if (existing != null) existing.Severity += newKnockdown;
                    else
                    {
                        existing = HediffMaker.MakeHediff(MineuchiDefOf.Mineuchi_Knockdown, pawn);
                        existing.Severity = newKnockdown;
                        pawn.health.AddHediff(existing, null, null, null);
                    }
                }
            }
        }
    }
}
