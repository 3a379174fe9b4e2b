/*
 * Builds, changes, reads back, applies and walks effect values for the script functions tagged
 * with NwFunc. Every constructor goes through New, which looks up the type code by an
 * "EFFECT_TYPE_" name in EffectConstants, fills in the creator, spell id and caster level from the
 * call's event and self, copies integer parameters into the fixed Ints slots and takes a new
 * script id from EffectSystem. Modifiers go through Modify, which changes only valid or type-0
 * effects. Queries read fields back, and ReportedInts reorders the stored slots into the layout
 * scripts see. Applying and removing are passed to EffectSystem, and a cursor per object drives
 * GetFirstEffect/GetNextEffect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;

namespace WelleDex.Game.Scripting.Functions;

/// <summary>
/// Effect constructors, modifiers, queries and dispatch helpers.
/// </summary>
internal static class EffectFunctions
{
    /// <summary>
    /// Resolves the constant table from the host's definitions each time it is called; nothing in
    /// this class keeps the result.
    /// </summary>
    private static EffectConstants K(Call c) => EffectConstants.Of(c.Host.Definitions);

    private static EffectSystem Sys(Call c) => c.World.System<EffectSystem>();

    /// <summary>
    /// Subtype starts as Magical and creator as the calling object. SpellId comes from the event
    /// only when the event has a "SpellId" key, otherwise -1. When the caller is an AreaOfEffect,
    /// its creator always replaces the caller. Its spell id fills in only when the event had no
    /// key, and its caster level only when the event gave 0.
    /// </summary>
    private static Effect New(Call c, string type, params int[] ints)
    {
        var k = K(c);
        var e = new Effect { Type = k["EFFECT_TYPE_" + type], SubType = k.Magical, Creator = c.SelfId };
        var fromProperty = c.Event.Values.ContainsKey("SpellId");
        e.SpellId = fromProperty ? c.Event.Int("SpellId") : -1;
        e.CasterLevel = c.Event.Int("CasterLevel");
        if (c.Self is AreaOfEffect aoe)
        {
            e.Creator = aoe.Creator;
            if (!fromProperty) e.SpellId = aoe.SpellId;
            if (e.CasterLevel == 0) e.CasterLevel = aoe.CasterLevel;
        }
        // Integer parameters beyond e.Ints.Length are dropped without error; slots with no
        // parameter keep their initial values.
        for (int i = 0; i < ints.Length && i < e.Ints.Length; i++) e.Ints[i] = ints[i];
        // Each construction takes a new script id from EffectSystem, so the id is drawn even for
        // effects that end up invalid.
        e.ScriptId = Sys(c).NextId();
        return e;
    }

    /// <summary>
    /// Built through New, so it still carries creator, spell id and script id, then the type is
    /// forced to 0. Blank differs: it sets only Type = 0 and takes no script id.
    /// </summary>
    private static Effect Invalid(Call c)
    {
        var e = New(c, "INVALIDEFFECT");
        e.Type = 0;
        return e;
    }

    /// <summary>
    /// Changes the effect in place and returns the same instance so calls can be chained inside one
    /// expression.
    /// </summary>
    private static Effect Sub(Effect e, int subType) { e.SubType = subType; return e; }

    /// <summary>
    /// The fixed code given by each state constructor lands in Ints[0].
    /// </summary>
    private static Effect State(Call c, string type, int code) => New(c, type, code);

    /// <summary>
    /// Any ability index outside 0..5 becomes 0, so 7 gives 0 and 3 stays 3.
    /// </summary>
    private static int Ability(int a) => a is < 0 or > 5 ? 0 : a;

    /// <summary>
    /// This helper and the three below copy up to the shorter of the two lengths; extra values are
    /// ignored and untouched slots keep what New left there.
    /// </summary>
    private static Effect WithFloats(Effect e, params float[] f)
    {
        for (int i = 0; i < f.Length && i < e.Floats.Length; i++) e.Floats[i] = f[i];
        return e;
    }

    private static Effect WithStrings(Effect e, params string[] s)
    {
        for (int i = 0; i < s.Length && i < e.Strings.Length; i++) e.Strings[i] = s[i];
        return e;
    }

    private static Effect WithObjects(Effect e, params uint[] o)
    {
        for (int i = 0; i < o.Length && i < e.Objects.Length; i++) e.Objects[i] = o[i];
        return e;
    }

    private static Effect WithVectors(Effect e, params Vector3[] v)
    {
        for (int i = 0; i < v.Length && i < e.Vectors.Length; i++) e.Vectors[i] = v[i];
        return e;
    }

    // ----- Standard effects -----
    [NwFunc("EffectHeal")]
    static object? Heal(Call c) => c.I() <= 0 ? Invalid(c) : New(c, "HEAL", c.I());

    [NwFunc("EffectDamage")]
    static object? Damage(Call c) => New(c, "DAMAGE", c.I(0), c.I(1), c.I(2));

    [NwFunc("EffectAbilityIncrease")]
    static object? AbilityInc(Call c) => New(c, "ABILITY_INCREASE", Ability(c.I(0)), c.I(1));

    [NwFunc("EffectAbilityDecrease")]
    static object? AbilityDec(Call c) => New(c, "ABILITY_DECREASE", Ability(c.I(0)), c.I(1));

    [NwFunc("EffectDamageResistance")]
    static object? DamageResist(Call c) => New(c, "DAMAGE_RESISTANCE", c.I(), c.I(1), c.I(2), c.I(3));

    [NwFunc("EffectResurrection")]
    static object? Resurrection(Call c) => New(c, "RESURRECTION");

    /// <summary>
    /// Parameters are rearranged: c.I(1), c.I(3) and c.I(4) fill Ints 0–2, c.F(2) fills Floats[0],
    /// c.S() fills Strings[0] and c.O(5) fills Objects[0].
    /// </summary>
    [NwFunc("EffectSummonCreature")]
    static object? Summon(Call c) => WithObjects(WithStrings(WithFloats(New(c, "SUMMON_CREATURE", c.I(1), c.I(3), c.I(4)), c.F(2)), c.S()), c.O(5));

    [NwFunc("EffectACIncrease")]
    static object? ACInc(Call c) => New(c, "AC_INCREASE", c.I(0), c.I(1), c.I(2));

    [NwFunc("EffectACDecrease")]
    static object? ACDec(Call c) => New(c, "AC_DECREASE", c.I(0), c.I(1), c.I(2));

    [NwFunc("EffectSavingThrowIncrease")]
    static object? SaveInc(Call c) => New(c, "SAVING_THROW_INCREASE", c.I(0), c.I(1), c.I(2));

    [NwFunc("EffectSavingThrowDecrease")]
    static object? SaveDec(Call c) => New(c, "SAVING_THROW_DECREASE", c.I(0), c.I(1), c.I(2));

    [NwFunc("EffectAttackIncrease")]
    static object? AttackInc(Call c) => New(c, "ATTACK_INCREASE", c.I(0), c.I(1));

    [NwFunc("EffectAttackDecrease")]
    static object? AttackDec(Call c) => New(c, "ATTACK_DECREASE", c.I(0), c.I(1));

    [NwFunc("EffectDamageReduction")]
    static object? DamageReduction(Call c) => New(c, "DAMAGE_REDUCTION", c.I(0), c.I(1), c.I(2), c.I(3));

    [NwFunc("EffectDamageIncrease")]
    static object? DamageInc(Call c) => New(c, "DAMAGE_INCREASE", c.I(0), c.I(1));

    [NwFunc("EffectDamageDecrease")]
    static object? DamageDec(Call c) => New(c, "DAMAGE_DECREASE", c.I(0), c.I(1));

    [NwFunc("EffectEntangle")]
    static object? Entangle(Call c) => New(c, "ENTANGLE");

    [NwFunc("EffectDeath")]
    static object? Death(Call c) => New(c, "DEATH", c.I(), c.I(1));

    [NwFunc("EffectKnockdown")]
    static object? Knockdown(Call c) => New(c, "KNOCKDOWN");

    [NwFunc("EffectCurse")]
    static object? Curse(Call c) => New(c, "CURSE", c.I(), c.I(1), c.I(2), c.I(3), c.I(4), c.I(5));

    [NwFunc("EffectParalyze")]
    static object? Paralyze(Call c) => State(c, "PARALYZE", 8);

    /// <summary>
    /// Values below -1 yield Blank, not Invalid, so the result has no creator or script id; -1
    /// itself is accepted and stored.
    /// </summary>
    [NwFunc("EffectSpellImmunity")]
    static object? SpellImmunity(Call c) => c.I() < -1 ? Blank() : New(c, "SPELL_IMMUNITY", c.I());

    [NwFunc("EffectDeaf")]
    static object? Deaf(Call c) => New(c, "DEAF");

    [NwFunc("EffectSleep")]
    static object? Sleep(Call c) => State(c, "SLEEP", 9);

    [NwFunc("EffectCharmed")]
    static object? Charmed(Call c) => State(c, "CHARMED", 1);

    [NwFunc("EffectConfused")]
    static object? Confused(Call c) => State(c, "CONFUSED", 2);

    [NwFunc("EffectFrightened")]
    static object? Frightened(Call c) => State(c, "FRIGHTENED", 3);

    [NwFunc("EffectDominated")]
    static object? Dominated(Call c) => State(c, "DOMINATED", 7);

    [NwFunc("EffectDazed")]
    static object? Dazed(Call c) => State(c, "DAZED", 5);

    [NwFunc("EffectStunned")]
    static object? Stunned(Call c) => State(c, "STUNNED", 6);

    [NwFunc("EffectRegenerate")]
    static object? Regenerate(Call c) => WithFloats(New(c, "REGENERATE", c.I()), c.F(1));

    [NwFunc("EffectMovementSpeedIncrease")]
    static object? SpeedInc(Call c) => New(c, "MOVEMENT_SPEED_INCREASE", c.I());

    [NwFunc("EffectMovementSpeedDecrease")]
    static object? SpeedDec(Call c) => New(c, "MOVEMENT_SPEED_DECREASE", c.I());

    [NwFunc("EffectAreaOfEffect")]
    static object? AreaOfEffect(Call c) => WithStrings(New(c, "AREA_OF_EFFECT", c.I()), c.S(1), c.S(2), c.S(3));

    /// <summary>
    /// Ints take c.I(0) and c.I(1), Floats[0] takes c.F(2, 1f), and Vectors 0 and 1 take c.V(3) and
    /// c.V(4).
    /// </summary>
    [NwFunc("EffectVisualEffect")]
    static object? VisualEffect(Call c) => WithVectors(WithFloats(New(c, "VISUALEFFECT", c.I(0), c.I(1)), c.F(2, 1f)), c.V(3), c.V(4));

    /// <summary>
    /// c.I(1) is not stored in Ints; it goes to Objects[0] through c.O(1), while Ints hold c.I(0),
    /// c.I(2) and c.I(3).
    /// </summary>
    [NwFunc("EffectBeam")]
    static object? Beam(Call c) => c.I() < 0 ? Blank() : WithVectors(WithFloats(WithObjects(New(c, "BEAM", c.I(0), c.I(2), c.I(3)), c.O(1)), c.F(4, 1f)), c.V(5), c.V(6));

    [NwFunc("EffectSpellResistanceIncrease")]
    static object? SRInc(Call c) => New(c, "SPELL_RESISTANCE_INCREASE", c.I());

    [NwFunc("EffectSpellResistanceDecrease")]
    static object? SRDec(Call c) => New(c, "SPELL_RESISTANCE_DECREASE", c.I());

    [NwFunc("EffectPoison")]
    static object? Poison(Call c) => New(c, "POISON", c.I());

    /// <summary>
    /// The subtype New set to Magical is overwritten with Supernatural.
    /// </summary>
    [NwFunc("EffectDisease")]
    static object? Disease(Call c) => Sub(New(c, "DISEASE", c.I()), K(c).Supernatural);

    [NwFunc("EffectSilence")]
    static object? Silence(Call c) => New(c, "SILENCE");

    [NwFunc("EffectHaste")]
    static object? Haste(Call c) => New(c, "HASTE");

    [NwFunc("EffectSlow")]
    static object? Slow(Call c) => New(c, "SLOW");

    [NwFunc("EffectImmunity")]
    static object? Immunity(Call c) => New(c, "IMMUNITY", c.I());

    [NwFunc("EffectDamageImmunityIncrease")]
    static object? DmgImmInc(Call c) => New(c, "DAMAGE_IMMUNITY_INCREASE", c.I(), c.I(1));

    [NwFunc("EffectDamageImmunityDecrease")]
    static object? DmgImmDec(Call c) => New(c, "DAMAGE_IMMUNITY_DECREASE", c.I(), c.I(1));

    /// <summary>
    /// Zero is accepted here and only negatives give Invalid, whereas Heal also rejects 0.
    /// </summary>
    [NwFunc("EffectTemporaryHitpoints")]
    static object? TempHp(Call c) => c.I() < 0 ? Invalid(c) : New(c, "TEMPORARY_HITPOINTS", c.I());

    /// <summary>
    /// Skill validity comes from ValidSkill below; a failed check yields Invalid, which still takes
    /// a script id.
    /// </summary>
    [NwFunc("EffectSkillIncrease")]
    static object? SkillInc(Call c) => ValidSkill(c, c.I()) ? New(c, "SKILL_INCREASE", c.I(), c.I(1)) : Invalid(c);

    [NwFunc("EffectSkillDecrease")]
    static object? SkillDec(Call c) => ValidSkill(c, c.I()) ? New(c, "SKILL_DECREASE", c.I(), c.I(1)) : Invalid(c);

    [NwFunc("EffectTurned")]
    static object? Turned(Call c) => State(c, "TURNED", 4);

    /// <summary>
    /// A change of exactly 0f yields Blank; otherwise the amount goes to Floats[0] and the subtype
    /// is cleared to 0.
    /// </summary>
    [NwFunc("EffectHitPointChangeWhenDying")]
    static object? HpChangeDying(Call c) => c.F() == 0f ? Blank() : Sub(WithFloats(New(c, "HITPOINTCHANGEWHENDYING"), c.F()), 0);

    [NwFunc("EffectInvisibility")]
    static object? Invisibility(Call c)
    {
        var k = K(c);
        int v = c.I();
        // Only the three named invisibility constants are accepted; any other value yields Blank.
        return v == k["INVISIBILITY_TYPE_NORMAL"] || v == k["INVISIBILITY_TYPE_DARKNESS"] || v == k["INVISIBILITY_TYPE_IMPROVED"] ? New(c, "INVISIBILITY", v) : Blank();
    }

    /// <summary>
    /// Accepts 1 to 100 inclusive, so 0 and 101 both yield Blank.
    /// </summary>
    [NwFunc("EffectConcealment")]
    static object? Concealment(Call c) => c.I() is < 1 or > 100 ? Blank() : New(c, "CONCEALMENT", c.I(), c.I(1));

    [NwFunc("EffectMissChance")]
    static object? MissChance(Call c) => c.I() is < 1 or > 100 ? Blank() : New(c, "MISS_CHANCE", c.I(), c.I(1));

    [NwFunc("EffectDarkness")]
    static object? Darkness(Call c) => New(c, "DARKNESS");

    [NwFunc("EffectDispelMagicAll")]
    static object? DispelAll(Call c) => New(c, "DISPELMAGICALL", c.I());

    [NwFunc("EffectDispelMagicBest")]
    static object? DispelBest(Call c) => New(c, "DISPELMAGICBEST", c.I());

    [NwFunc("EffectUltravision")]
    static object? Ultravision(Call c) => New(c, "ULTRAVISION");

    [NwFunc("EffectNegativeLevel")]
    static object? NegativeLevel(Call c)
    {
        // Only an upper bound is checked; values of 100 or less, negatives included, go through.
        if (c.I() > 100) return Blank();
        var e = New(c, "NEGATIVELEVEL", c.I(), c.I(1));
        // The duration type is forced to Temporary at construction.
        e.DurationType = K(c).Temporary;
        return e;
    }

    [NwFunc("EffectPolymorph")]
    static object? Polymorph(Call c) => New(c, "POLYMORPH", c.I(), c.I(1), c.I(2), c.I(3), c.I(4));

    [NwFunc("EffectSanctuary")]
    static object? Sanctuary(Call c) => c.I() <= 0 ? Blank() : New(c, "SANCTUARY", c.I());

    [NwFunc("EffectTrueSeeing")]
    static object? TrueSeeing(Call c) => New(c, "TRUESEEING");

    [NwFunc("EffectSeeInvisible")]
    static object? SeeInvisible(Call c) => New(c, "SEEINVISIBLE");

    [NwFunc("EffectTimeStop")]
    static object? TimeStop(Call c) => New(c, "TIMESTOP");

    [NwFunc("EffectBlindness")]
    static object? Blindness(Call c) => State(c, "BLINDNESS", 16);

    /// <summary>
    /// c.I() must lie in -1..9 and c.I(2) must be non-negative; failing either yields Blank.
    /// </summary>
    [NwFunc("EffectSpellLevelAbsorption")]
    static object? SpellLevelAbsorption(Call c) => c.I() is < -1 or > 9 || c.I(2) < 0 ? Blank() : New(c, "SPELLLEVELABSORPTION", c.I(), c.I(1), c.I(2));

    [NwFunc("EffectDisappearAppear")]
    static object? DisappearAppear(Call c)
    {
        // The location is split across slots: Area goes to Objects[0], FacingDegrees to Floats[0]
        // and Position to Vectors[0].
        var loc = c.L(0);
        return WithVectors(WithFloats(WithObjects(New(c, "DISAPPEARAPPEAR", c.I(1)), loc.Area), loc.FacingDegrees), loc.Position);
    }

    [NwFunc("EffectDisappear")]
    static object? Disappear(Call c) => Sub(New(c, "DISAPPEAR", c.I()), 0);

    [NwFunc("EffectAppear")]
    static object? Appear(Call c) => Sub(New(c, "APPEAR", c.I()), 0);

    /// <summary>
    /// Only values above 5 are rejected; there is no lower bound.
    /// </summary>
    [NwFunc("EffectModifyAttacks")]
    static object? ModifyAttacks(Call c) => c.I() > 5 ? Blank() : New(c, "MODIFY_ATTACKS", c.I());

    [NwFunc("EffectDamageShield")]
    static object? DamageShield(Call c) => New(c, "ELEMENTALSHIELD", c.I(), c.I(1), c.I(2));

    [NwFunc("EffectSwarm")]
    static object? Swarm(Call c) => WithStrings(New(c, "SWARM", c.I()), c.S(1), c.S(2), c.S(3), c.S(4));

    [NwFunc("EffectTurnResistanceDecrease")]
    static object? TurnResDec(Call c) => New(c, "TURN_RESISTANCE_DECREASE", c.I());

    [NwFunc("EffectTurnResistanceIncrease")]
    static object? TurnResInc(Call c) => New(c, "TURN_RESISTANCE_INCREASE", c.I());

    [NwFunc("EffectPetrify")]
    static object? Petrify(Call c) => State(c, "PETRIFY", 15);

    [NwFunc("EffectCutsceneParalyze")]
    static object? CutsceneParalyze(Call c) => State(c, "CUTSCENE_PARALYZE", 20);

    [NwFunc("EffectCutsceneDominated")]
    static object? CutsceneDominated(Call c) => State(c, "CUTSCENE_DOMINATED", 21);

    /// <summary>
    /// When the third parameter equals the arcane failure type, a different effect type is built
    /// and only c.I() is stored; other types keep all three values.
    /// </summary>
    [NwFunc("EffectSpellFailure")]
    static object? SpellFailure(Call c) => c.I(2) == K(c)["SPELL_FAILURE_TYPE_ARCANE"] ? New(c, "ARCANE_SPELL_FAILURE", c.I()) : New(c, "SPELL_FAILURE", c.I(), c.I(1), c.I(2));

    [NwFunc("EffectEthereal")]
    static object? Ethereal(Call c) => New(c, "ETHEREAL");

    [NwFunc("EffectCutsceneGhost")]
    static object? CutsceneGhost(Call c) => Sub(New(c, "CUTSCENEGHOST"), 0);

    [NwFunc("EffectCutsceneImmobilize")]
    static object? CutsceneImmobilize(Call c) => New(c, "CUTSCENEIMMOBILIZE");

    /// <summary>
    /// Strings are stored out of parameter order: c.S(4) goes to slot 0, then c.S(), c.S(1) and
    /// c.S(2).
    /// </summary>
    [NwFunc("EffectRunScript")]
    static object? RunScript(Call c) => WithStrings(WithFloats(New(c, "RUNSCRIPT"), c.F(3)), c.S(4), c.S(), c.S(1), c.S(2));

    /// <summary>
    /// Icon ids must lie in 1..255.
    /// </summary>
    [NwFunc("EffectIcon")]
    static object? Icon(Call c) => c.I() is < 1 or > 255 ? Blank() : New(c, "ICON", c.I());

    [NwFunc("EffectPacified")]
    static object? Pacified(Call c) => New(c, "PACIFY");

    [NwFunc("EffectBonusFeat")]
    static object? BonusFeat(Call c) => New(c, "BONUS_FEAT", c.I());

    [NwFunc("EffectTimeStopImmunity")]
    static object? TimeStopImmunity(Call c) => New(c, "TIMESTOP_IMMUNITY");

    [NwFunc("EffectForceWalk")]
    static object? ForceWalk(Call c) => New(c, "FORCE_WALK");

    [NwFunc("EffectEnemyAttackBonus")]
    static object? EnemyAttackBonus(Call c) => New(c, "ENEMY_ATTACK_BONUS", c.I());

    /// <summary>
    /// 255 is always accepted. Any other id must be a row of the "skills" 2DA whose Label cell is
    /// not empty; for example, 3 passes only if the table has more than 3 rows and row 3 has a
    /// Label.
    /// </summary>
    static bool ValidSkill(Call c, int skill)
    {
        var table = c.World.Resources.TwoDA("skills");
        return skill == 255 || (skill >= 0 && skill < table.RowCount && !table.IsEmpty(skill, "Label"));
    }

    // ----- Modifiers -----
    static object Modify(Call c, Action<Effect> change)
    {
        // Valid effects, and type-0 effects such as those from Invalid and Blank, pass through
        // With; any other invalid effect comes back unchanged.
        var e = c.E();
        return e is { IsValid: true } or { Type: 0 } ? e.With(change) : e;
    }

    /// <summary>
    /// The constant is read before Modify so the delegate only has to assign it; the three
    /// modifiers below follow the same pattern.
    /// </summary>
    [NwFunc("MagicalEffect")]
    static object? Magical(Call c) { var s = K(c).Magical; return Modify(c, e => e.SubType = s); }

    [NwFunc("SupernaturalEffect")]
    static object? Supernatural(Call c) { var s = K(c).Supernatural; return Modify(c, e => e.SubType = s); }

    [NwFunc("ExtraordinaryEffect")]
    static object? Extraordinary(Call c) { var s = K(c).Extraordinary; return Modify(c, e => e.SubType = s); }

    [NwFunc("UnyieldingEffect")]
    static object? Unyielding(Call c) { var s = K(c).Unyielding; return Modify(c, e => e.SubType = s); }

    [NwFunc("IgnoreEffectImmunity")]
    static object? IgnoreImmunity(Call c) => Modify(c, e => e.IgnoreImmunity = true);

    [NwFunc("TagEffect")]
    static object? TagEffect(Call c)
    {
        // The argument holding the effect is c.E(); the tag comes from c.S(1).
        var tag = c.S(1);
        var reg = c.World.System<Nwnx.NwnxRegistry>();
        // This push tag puts the incoming effect on the registry stack and returns it without
        // setting any tag.
        if (tag == "NWNXEE!ABIv2!X!Y!PUSH") { reg.Stack.Push(new Nwnx.NwnxValue(Nwnx.NwnxType.Effect, c.E())); return c.E(); }
        // The pop tag returns the popped value as an effect, or the incoming effect when PopAs
        // yields null.
        if (tag == "NWNXEE!ABIv2!X!Y!POP") return reg.PopAs(Nwnx.NwnxType.Effect) ?? (object)c.E();
        return Modify(c, e => e.Tag = tag);
    }

    /// <summary>
    /// The new value is captured before Modify, so the delegate does not read the call again.
    /// </summary>
    [NwFunc("SetEffectCreator")]
    static object? SetCreator(Call c) { uint o = c.O(1); return Modify(c, e => e.Creator = o); }

    [NwFunc("SetEffectCasterLevel")]
    static object? SetCasterLevel(Call c) { int l = c.I(1); return Modify(c, e => e.CasterLevel = l); }

    [NwFunc("SetEffectSpellId")]
    static object? SetSpellId(Call c) { int s = c.I(1); return Modify(c, e => e.SpellId = s); }

    /// <summary>
    /// These type codes are exactly the ReportedInts cases that report race and alignment, so a
    /// code added here needs a matching layout there.
    /// </summary>
    static bool TakesVersus(Effect e)
    {
        switch (e.Type)
        {
            case 15 or 40 or 41 or 42 or 43 or 46 or 47 or 50 or 51 or 54 or 55 or 56 or 57 or 63 or 72 or 81:
                return true;
            default:
                return false;
        }
    }

    [NwFunc("VersusAlignmentEffect")]
    static object? VersusAlignment(Call c)
    {
        var k = K(c);
        // Maps alignment constants to slots: neutral to 1, lawful or good to 2, chaotic or evil to
        // 3, anything else to 0. Both axes share this mapping, so ALIGNMENT_GOOD passed as the law
        // value still gives 2.
        int Slot(int v) => v == k["ALIGNMENT_NEUTRAL"] ? 1 : v == k["ALIGNMENT_LAWFUL"] || v == k["ALIGNMENT_GOOD"] ? 2
            : v == k["ALIGNMENT_CHAOTIC"] || v == k["ALIGNMENT_EVIL"] ? 3 : 0;
        int law = Slot(c.I(1)), good = Slot(c.I(2));
        // Effects whose type is not in TakesVersus keep their versus fields; the call still
        // returns a result.
        return Modify(c, e => { if (TakesVersus(e)) { e.VersusLawChaos = law; e.VersusGoodEvil = good; } });
    }

    [NwFunc("VersusRacialTypeEffect")]
    static object? VersusRace(Call c)
    {
        // RacialInvalid is stored as -1, and ReportedInts turns a negative race back into
        // RacialInvalid.
        int race = c.I(1) == K(c).RacialInvalid ? -1 : c.I(1);
        return Modify(c, e => { if (TakesVersus(e)) e.VersusRace = race; });
    }

    [NwFunc("VersusTrapEffect")]
    static object? VersusTrap(Call c) => Modify(c, e => e.VersusTraps = true);

    // ----- Linking -----
    [NwFunc("EffectLinkEffects")]
    static object? Link(Call c)
    {
        var a = c.E();                     // current
        var b = c.E(1);                    // newest becomes the link's own type
        if (!b.IsValid) return a.IsValid ? a.Copy(true) : b;   // quirk: invalid new returns the current
        // The root is a copy of b whose Linked list is cleared, so nested links are not kept as
        // nesting. Instead, the leaves of a, when valid, then the leaves of b are added as one
        // flat list.
        var root = b.Copy(false);
        root.Linked.Clear();
        if (a.IsValid) foreach (var leaf in a.Leaves) root.Linked.Add(leaf.Copy(false));
        foreach (var leaf in b.Leaves) root.Linked.Add(leaf.Copy(false));
        // A new link id is shared by the root and every leaf, and the root takes a new script id
        // of its own.
        root.LinkId = Sys(c).NewLinkId();
        root.ScriptId = Sys(c).NextId();
        foreach (var leaf in root.Linked) leaf.LinkId = root.LinkId;
        return root;
    }

    // ----- Queries -----
    [NwFunc("GetIsEffectValid")]
    static object? IsValid(Call c)
    {
        var e = c.E();
        // A valid effect with Instant duration still reports 0.
        return e.IsValid && e.DurationType != K(c).Instant ? 1 : 0;
    }

    [NwFunc("GetEffectDurationType")]
    static object? DurationType(Call c) => c.E().IsValid ? c.E().DurationType : 0;

    /// <summary>
    /// Type-0 effects such as Invalid results report their stored subtype instead of 0.
    /// </summary>
    [NwFunc("GetEffectSubType")]
    static object? SubType(Call c) => c.E() is { IsValid: true } or { Type: 0 } ? c.E().SubType : 0;

    /// <summary>
    /// The creator id is returned only while the world still finds that object; otherwise
    /// InvalidId.
    /// </summary>
    [NwFunc("GetEffectCreator")]
    static object? Creator(Call c) => c.E() is { IsValid: true } or { Type: 0 } && c.World.Get(c.E().Creator) != null
        ? (object)c.E().Creator : GameObject.InvalidId;

    [NwFunc("GetEffectType")]
    static object? Type(Call c)
    {
        var e = c.E();
        // Invalid, linked, resurrection and property-bound effects all report 0.
        if (!e.IsValid || e.IsLinked || e.Type == K(c).Resurrection || e.Property != null) return 0;
        // Types at or above FirstHidden are shown only when c.I(1) is nonzero; with 0 they report
        // 0.
        return e.Type >= K(c).FirstHidden && c.I(1) == 0 ? 0 : e.Type;
    }

    [NwFunc("GetEffectSpellId")]
    static object? SpellId(Call c) => c.E() is { IsValid: true } or { Type: 0 } ? c.E().SpellId : -1;

    [NwFunc("GetEffectTag")]
    static object? Tag(Call c) => c.E().Tag;

    [NwFunc("GetEffectCasterLevel")]
    static object? CasterLevel(Call c) => c.E().IsValid ? c.E().CasterLevel : 0;

    /// <summary>
    /// Only Temporary effects report a duration; the value is truncated to int.
    /// </summary>
    [NwFunc("GetEffectDuration")]
    static object? Duration(Call c) => c.E() is { IsValid: true, DurationType: var d } && d == K(c).Temporary ? (int)c.E().Duration : 0;

    [NwFunc("GetEffectDurationRemaining")]
    static object? DurationRemaining(Call c)
    {
        var e = c.E();
        if (!e.IsValid || e.DurationType != K(c).Temporary) return 0;
        if (e.Target == GameObject.InvalidId && e.ExpiresAt == 0) return (int)e.Duration;   // not yet applied: full duration
        // Clamped at 0 once the effect has expired; for example ExpiresAt 100 at Time 130 gives 0.
        return (int)Math.Max(0, e.ExpiresAt - c.World.Time);
    }

    /// <summary>
    /// ReportedInts always returns 8 entries, so indexes 0..7 are the whole valid range.
    /// </summary>
    [NwFunc("GetEffectInteger")]
    static object? Int(Call c) => c.I(1) is < 0 or >= 8 ? 0 : ReportedInts(c, c.E())[c.I(1)];

    /// <summary>
    /// Bounds are checked against the actual array length, unlike the fixed 8 used for integers.
    /// </summary>
    [NwFunc("GetEffectFloat")]
    static object? Float(Call c) => c.I(1) < 0 || c.I(1) >= c.E().Floats.Length ? 0f : c.E().Floats[c.I(1)];

    [NwFunc("GetEffectString")]
    static object? String(Call c) => c.I(1) < 0 || c.I(1) >= c.E().Strings.Length ? "" : c.E().Strings[c.I(1)];

    [NwFunc("GetEffectObject")]
    static object? Object(Call c) => c.I(1) < 0 || c.I(1) >= c.E().Objects.Length ? GameObject.InvalidId : c.E().Objects[c.I(1)];

    [NwFunc("GetEffectVector")]
    static object? Vector(Call c) => c.I(1) < 0 || c.I(1) >= c.E().Vectors.Length ? Vector3.Zero : c.E().Vectors[c.I(1)];

    [NwFunc("GetEffectLinkId")]
    static object? LinkId(Call c) => c.E().LinkId;

    public static int[] ReportedInts(Call c, Effect e) => ReportedInts(K(c), e);
    /// <summary>
    /// Returns eight integers in the order scripts read them, built from the stored Ints and the
    /// versus fields.
    /// </summary>
    public static int[] ReportedInts(EffectConstants k, Effect e)
    {
        var r = new int[8];
        // Linked effects and invalid effects with a nonzero type report all zeros; type-0 effects
        // fall through to the layouts.
        if (!e.IsValid && e.Type != 0 || e.IsLinked) return r;
        var slots = e.Ints;
        // A negative stored race turns back into the RacialInvalid constant.
        int race = e.VersusRace >= 0 ? e.VersusRace : k.RacialInvalid;
        int law = e.VersusLawChaos;
        // Only the good/evil slot is turned back into an alignment constant; the law/chaos slot is
        // reported as the raw 0–3 slot number.
        int good = e.VersusGoodEvil switch { 1 => k["ALIGNMENT_NEUTRAL"], 2 => k["ALIGNMENT_GOOD"], 3 => k["ALIGNMENT_EVIL"], _ => 0 };
        bool singleTarget = e.Target != GameObject.InvalidId;
        switch (e.Type)
        {
            // Swaps the first two slots and appends versus data; for example Ints [a, b, c] report
            // as [b, a, race, law, good, c].
            case 46 or 47: Cw(new[] { slots[1], slots[0], race, law, good, slots[2] }); break;
            case 50 or 51: Cw(new[] { slots[1], slots[0], slots[2], race, law, good }); break;
            case 40 or 41 or 42 or 43: Cw(new[] { slots[0], slots[1], race, law, good }); break;
            case 54 or 55: Cw(new[] { slots[0], slots[1], race, law, good }); break;
            case 15 or 56 or 57: Cw(new[] { slots[0], race, law, good }); break;
            case 72: Cw(new[] { slots[0], race, law, good, MissType(k, slots[1]) }); break;
            case 71: Cw(new[] { slots[0], MissType(k, slots[1]) }); break;
            case 63: Cw(new[] { 8, race, law, good, slots[0], 1 }); break;
            case 81: Cw(new[] { 8, race, law, good }); break;
            case 44 or 45: Cw(new[] { slots[0], Math.Min(slots[1], 100) }); break;
            // The percentage is converted through CreatureRules only once the effect has a target.
            case 48: Cw(new[] { singleTarget ? CreatureRules.MovementIncreasePercent(slots[0]) : slots[0] }); break;
            // Floats[0] is reported in thousandths, rounded, so 0.25 gives 250.
            case 3: Cw(new[] { slots[0], (int)MathF.Round(e.Floats[0] * 1000) }); break;
            case 61: Cw(new[] { slots[0], singleTarget ? 0 : slots[1] }); break;
            // slots[3] keeps only its low 8 bits, so 0x1FF reports 0xFF.
            case 62: Cw(new[] { slots[0], slots[5], slots[1], 1, slots[2], 1, slots[3] & 0xff, slots[4] }); break;
            case 100: Cw(new[] { slots[0], slots[1], 1, slots[2] }); break;
            case 74: Cw(new[] { slots[0], 0, slots[1] }); break;
            // The fourth entry is 1 exactly when slots[1] is 0.
            case 68: Cw(new[] { slots[0], slots[1], slots[2], slots[1] == 0 ? 1 : 0 }); break;
            case 93:
                // Each of the eight bits of slots[1] picks an entry: set bits report slots[0] and
                // clear bits report -1. With slots[0] = 7 and slots[1] = 5, this gives [7, -1, 7,
                // -1, -1, -1, -1, -1].
                for (int i = 0; i < 8; i++) r[i] = (slots[1] & (1 << i)) != 0 ? slots[0] : -1;
                break;
            // Any other type copies up to the first 8 stored slots unchanged.
            default: Array.Copy(slots, r, Math.Min(8, slots.Length)); break;
        }
        return r;

        // Writes at most 8 values; positions past v stay 0.
        void Cw(int[] v) { for (int i = 0; i < v.Length && i < 8; i++) r[i] = v[i]; }
    }

    /// <summary>
    /// The normal miss type reports 0; any other value t reports t + 1.
    /// </summary>
    public static int MissType(EffectConstants k, int t) => t == k["MISS_CHANCE_TYPE_NORMAL"] ? 0 : t + 1;

    /// <summary>
    /// Returns 0 when c.Obj(1) yields nothing.
    /// </summary>
    [NwFunc("GetHasSpellEffect")]
    static object? HasSpellEffect(Call c) => c.Obj(1) is { } t && Rules.EffectQueries.HasSpell(t, c.I()) ? 1 : 0;

    // ----- Application -----
    [NwFunc("ApplyEffectToObject")]
    static object? ApplyToObject(Call c)
    {
        // Nothing happens when c.Obj(2) yields no object; the function always returns null.
        if (c.Obj(2) is { } t) Sys(c).Apply(c.E(1), c.I(), t, c.F(3));
        return null;
    }

    [NwFunc("ApplyEffectAtLocation")]
    static object? ApplyAtLocation(Call c)
    {
        // No target check is made here; EffectSystem receives the location as given.
        Sys(c).ApplyAtLocation(c.E(1), c.I(), c.L(2), c.F(3));
        return null;
    }

    [NwFunc("RemoveEffect")]
    static object? Remove(Call c)
    {
        // Nothing happens when c.Obj(0) yields no object.
        if (c.Obj(0) is { } t) Sys(c).RemoveScripted(t, c.E(1));
        return null;
    }

    [NwFunc("SetEffectIconFlashing")]
    static object? IconFlashing(Call c)
    {
        // Only creatures are handled; anything else returns null at once.
        if (c.Obj<Creature>(0) is not { } t) return null;
        // The notification goes out only when the creature has at least one effect, and it is sent
        // to that creature.
        if (t.Effects.Count > 0)
            c.World.Output?.Notify("effect-icon-flash", t, new { Icon = c.I(1), Flashing = c.I(2) != 0 }, t);
        return null;
    }

    // ----- Iteration: one cursor per object; effects removed since the listing are skipped. -----
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<GameObject, Cursor> _cursors = new();

    /// <summary>
    /// Index -1 means the walk has not started or has run past the end.
    /// </summary>
    sealed class Cursor { public List<Effect> List = new(); public int Index = -1; }

    [NwFunc("GetFirstEffect")]
    static object? First(Call c)
    {
        if (c.Obj(0) is not { } o) return Blank();
        var cur = _cursors.GetOrCreateValue(o);
        // Takes a snapshot of the effects that are not hidden; effects added later are not seen
        // until the next GetFirstEffect.
        cur.List = o.Effects.Where(e => !e.Hidden).ToList();
        cur.Index = -1;
        return Advance(o, cur);
    }

    [NwFunc("GetNextEffect")]
    static object? Next(Call c)
    {
        if (c.Obj(0) is not { } o) return Blank();
        var cur = _cursors.GetOrCreateValue(o);
        // If no walk is active, GetNextEffect takes a fresh snapshot and starts from the first
        // entry, so it then acts like GetFirstEffect.
        if (cur.Index < 0) cur.List = o.Effects.Where(e => !e.Hidden).ToList();
        return Advance(o, cur);
    }

    static Effect Advance(GameObject o, Cursor cur)
    {
        // Skips snapshot entries that are no longer on the object, which is how effects removed
        // during the walk are passed over.
        int n = cur.Index + 1;
        while (n < cur.List.Count && !o.Effects.Contains(cur.List[n])) n++;
        // At the end the cursor resets to -1 and Blank is returned, so a further GetNextEffect
        // starts over.
        if (n >= cur.List.Count) { cur.Index = -1; return Blank(); }
        cur.Index = n;
        return cur.List[n];
    }

    /// <summary>
    /// Carries only Type = 0: no creator, spell id or script id, unlike the result of Invalid.
    /// </summary>
    static Effect Blank() => new() { Type = 0 }; // INVALIDEFFECT
}
