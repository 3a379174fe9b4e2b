/*
 * The handlers read positional arguments and do one of three things: build an action and pass it
 * through Enqueue, answer a query from the SpellCastInfo of the calling object, or delegate a
 * defensive check to SpellDefense. Enqueue is the single gate for queued work, and Info is the
 * single source for the last-cast queries. The resistance, immunity and absorption checks share
 * SpellArg, which falls back to the current cast's spell when the spell argument is negative or
 * absent.
 */
using System;
using System.Numerics;
using WelleDex.Game.Areas;
using WelleDex.Game.Inventory;
using WelleDex.Game.Objects;
using WelleDex.Game.Skills;
using WelleDex.Game.Spells;
using WelleDex.Game.WorldObjects;

namespace WelleDex.Game.Scripting.Functions;

/// <summary>The spell/talent action family: queued casts, spell info, saving throws, targeting and rest.</summary>
internal static class SpellFunctions
{
    private static SpellSystem Spells(Call c) => c.World.System<SpellSystem>();

    /// <summary>
    /// Queues an action on a commandable caller. A <see cref="CastSpellAction"/> decides itself whether it
    /// may be queued.
    /// </summary>
    private static void Enqueue(Call c, GameAction a)
    {
        var self = c.Self;
        // Non-cast actions need only a commandable caller. A cast also needs its own Queued check
        // to pass. A refused action is dropped silently, and the script gets no signal.
        if (self is { Commandable: true } && (a is not CastSpellAction cast || cast.Queued(c.World, self)))
            self.Actions.Add(a);
    }

    /// <summary>
    /// A caller that is neither an AreaOfEffect nor a GameObject, including null, yields null, so
    /// every query falls back to its default.
    /// </summary>
    private static SpellCastInfo? Info(Call c) => c.Self switch
    {
        AreaOfEffect aoe => aoe.LastSpell,
        GameObject o => o.LastSpell,
        _ => null
    };

    /// <summary>
    /// The event's SpellId is used unless the caller is an AoE. After that the AoE's own SpellId is
    /// used, then the caller's last cast, and -1 when none is known.
    /// </summary>
    [NwFunc("GetSpellId")]
    private static object? SpellId(Call c) =>
        c.Event.Values.ContainsKey("SpellId") && c.Self is not AreaOfEffect   // an AoE's own spell wins
            ? c.Event.Int("SpellId")
            : c.Self is AreaOfEffect aoe ? aoe.SpellId : c.Self?.LastSpell?.SpellId ?? -1;  // in a cast hook, mid-cast

    [NwFunc("GetSpellTargetObject")]
    private static object? SpellTarget(Call c)
    {
        // Missing cast info becomes InvalidId, and so does a recorded target that no longer
        // resolves in the world.
        var target = (uint)(Info(c)?.Target ?? GameObject.InvalidId);
        return target != GameObject.InvalidId && c.World.Get(target) is not null ? target : GameObject.InvalidId;
    }

    [NwFunc("GetSpellTargetLocation")]
    private static object? SpellTargetLocation(Call c)
    {
        var info = Info(c);
        // Without cast info the result is Location.Invalid.
        if (info is null) return Location.Invalid;
        // A target that has since arrived in an area (a summon that was invisible until it finished
        // appearing) supplies the location instead of the stale one captured at cast time.
        var target = c.World.Get(info.Target);
        return target?.Area is not null ? target.Location : info.TargetLocation;
    }

    /// <summary>
    /// Returns 255 when no cast info exists.
    /// </summary>
    [NwFunc("GetLastSpellCastClass")]
    private static object? CastClass(Call c) => Info(c)?.ClassType ?? 255;

    /// <summary>
    /// Negative or missing levels report as 0.
    /// </summary>
    [NwFunc("GetLastSpellLevel")]
    private static object? SpellLevel(Call c) => Math.Max(0, Info(c)?.SpellLevel ?? 0);

    [NwFunc("GetSpellCastSpontaneously")]
    private static object? Spontaneous(Call c) => Info(c)?.Spontaneous == true ? 1 : 0;

    [NwFunc("ActionCastSpellAtObject")]
    private static object? CastAtObject(Call c)
    {
        // GetIsObjectValid(target): a vanished target races the cast, exactly as with the action-time refusal
        if (c.Obj(1) is null) return null;
        if (c.I(5) > 4) return null;                                // garbage data refuses, not a coerced cast
        // MetaMagic defaults to the host's METAMAGIC_ANY definition and Class defaults to -1. Here
        // DomainLevel is argument 4 and the path type is argument 5.
        Enqueue(c, new CastSpellAction
        {
            Spell = c.I(0),
            Target = c.O(1),
            MetaMagic = c.I(2, c.Host.Definitions.Int("METAMAGIC_ANY")),
            Cheat = c.I(3) != 0,
            DomainLevel = c.I(4),
            ProjectilePathType = c.I(5),
            Instant = c.I(6) != 0,
            Class = c.I(7, -1),
            Spontaneous = c.I(8) != 0
        });
        return null;
    }

    [NwFunc("ActionCastSpellAtLocation")]
    private static object? CastAtLocation(Call c)
    {
        var area = c.L(1);
        if (c.World.Get(area.Area) is null) return null;            // GetIsObjectValid(area)
        if (c.I(4) > 4) return null;
        // The argument order differs from the object form: the path type is argument 4 and
        // DomainLevel moves to argument 8.
        Enqueue(c, new CastSpellAction
        {
            Spell = c.I(0),
            TargetLocation = area,
            MetaMagic = c.I(2, c.Host.Definitions.Int("METAMAGIC_ANY")),
            Cheat = c.I(3) != 0,
            ProjectilePathType = c.I(4),
            Instant = c.I(5) != 0,
            Class = c.I(6, -1),
            Spontaneous = c.I(7) != 0,
            DomainLevel = c.I(8)
        });
        return null;
    }

    [NwFunc("ActionCastFakeSpellAtObject")]
    private static object? FakeAtObject(Call c)
    {
        if (c.Obj(1) is null) return null;
        // Fake casts take only the spell, target and path type and always set Fake and Cheat;
        // metamagic, class and domain level keep the action's defaults.
        Enqueue(c, new CastSpellAction
        {
            Spell = c.I(0),
            Target = c.O(1),
            ProjectilePathType = c.I(2),
            Fake = true,
            Cheat = true
        });
        return null;
    }

    [NwFunc("ActionCastFakeSpellAtLocation")]
    private static object? FakeAtLocation(Call c)
    {
        var area = c.L(1);
        if (c.World.Get(area.Area) is null) return null;
        Enqueue(c, new CastSpellAction
        {
            Spell = c.I(0),
            TargetLocation = area,
            ProjectilePathType = c.I(2),
            Fake = true,
            Cheat = true
        });
        return null;
    }

    [NwFunc("ActionCounterSpell")]
    private static object? CounterSpell(Call c)
    {
        // Only a creature caller counters, and only when argument 0 resolves to an object.
        if (c.Self is Creature && c.Obj(0) is { } target)
            Enqueue(c, new CounterSpellAction { Target = target.Id });
        return null;
    }

    [NwFunc("ActionUseTalentOnObject")]
    private static object? TalentOnObject(Call c)
    {
        var target = c.Obj(1);
        // Talent use on an object requires the target to resolve; the location passed is
        // Location.Invalid.
        if (target is not null) UseTalent(c, c.T(0), target.Id, Location.Invalid);
        return null;
    }

    [NwFunc("ActionUseTalentAtLocation")]
    private static object? TalentAtLocation(Call c)
    {
        var loc = c.L(1);
        if (c.World.Get(loc.Area) is not null) UseTalent(c, c.T(0), GameObject.InvalidId, loc);
        return null;
    }

    /// <summary>
    /// Does nothing for an invalid talent or a non-creature caller, and dispatches on the talent
    /// type.
    /// </summary>
    private static void UseTalent(Call c, Talent t, uint target, Location loc)
    {
        if (!t.Valid || c.Self is not Creature self) return;
        switch (t.Type)
        {
            case 0:                                                 // spell, or an item's spell property
                // A talent with no item or no property becomes a direct cast, with its domain
                // level inferred from SpellSlots using METAMAGIC_ANY and class -1. Otherwise it
                // becomes a use of that item property.
                if (t.Item == GameObject.InvalidId || t.Property is null)
                    Enqueue(c, new CastSpellAction
                        { Spell = t.Id, Target = target, TargetLocation = loc, DomainLevel = SpellSlots.InferDomainLevel(c.World, self, t.Id, c.Host.Definitions.Int("METAMAGIC_ANY"), -1) });
                else
                    Enqueue(c, new UseItemAction { ItemId = t.Item, Property = t.Property, Target = target, TargetLocation = loc });
                break;
            // When the caller is not commandable, this guard fails, no other case matches, and the
            // feat is not used.
            case 1 when self.Commandable:                           // feat
                UseFeatAction.Order(c.World, self, t.Id, 0, target, loc);    // the shared feat-use pipeline
                break;
            case 2:                                                 // skill
                // A skill talent needs an object target. If SkillFunctions.ApplyMode returns true,
                // nothing further is queued.
                if (target == GameObject.InvalidId || SkillFunctions.ApplyMode(c, t.Id)) return;
                // Only skill 13 queues a UseSkillAction; any other skill id ends here with no
                // action.
                if (t.Id == 13)
                    Enqueue(c, new UseSkillAction { Skill = t.Id, Target = target, Range = UseSkillAction.RangeFor(t.Id) });
                break;
        }
    }

    [NwFunc("ActionRest")]
    private static object? Rest(Call c)
    {
        if (c.Self is Creature)
            Enqueue(c, new RestAction { LineOfSightCheck = c.I(0) != 0 });
        return null;
    }

    [NwFunc("SetSpellTargetingData")]
    private static object? SetTargeting(Call c)
    {
        // Only a creature that is a PC gets targeting data; any other argument is ignored.
        if (c.Obj<Creature>(0) is { IsPC: true } pc)
            Spells(c).SetTargeting(pc, c.I(1), c.I(2), c.F(3), c.F(4), c.I(5));
        return null;
    }

    [NwFunc("ResistSpell")]
    private static object? ResistSpell(Call c)
    {
        // Returns 0 when either the caster or the target does not resolve.
        if (c.Obj(0) is not { } caster || c.Obj(1) is not { } target) return 0;
        return SpellDefense.Resist(c.World, caster, target, SpellDefense.InfoFor(c.Self, caster));
    }

    /// <summary>
    /// A negative or absent argument at index, with a caster given, takes the spell id from that
    /// object's cast info, or -1 if there is none.
    /// </summary>
    private static int SpellArg(Call c, GameObject? caster, int index)
    {
        var spell = c.I(index, -1);
        return spell < 0 && caster is not null ? SpellDefense.InfoFor(c.Self, caster)?.SpellId ?? -1 : spell;
    }

    [NwFunc("SpellResistanceCheck")]
    private static object? ResistanceCheck(Call c)
    {
        if (c.Obj(0) is not { } caster || c.Obj(1) is not { } target) return 0;
        // Cast info is looked up for the target argument. The caster level comes from argument 3,
        // then from that info's CasterLevel, then from the target creature's cheat caster level
        // for the resolved spell, and is 0 otherwise.
        var info = SpellDefense.InfoFor(c.Self, target);
        var casterLevel = c.I(3, -1);
        if (casterLevel < 0)
            casterLevel = info?.CasterLevel
                          ?? (target is Creature targetCreature
                                ? SpellSlots.CheatCasterLevel(c.World, targetCreature, SpellArg(c, target, 2))
                                : 0);
        // Argument 4 defaults to -1 and argument 5 defaults to 1, read as true.
        return SpellDefense.ResistanceRoll(c.World, caster, target, casterLevel,
                   c.I(4, -1), c.I(5, 1) != 0)
            ? 1 : 0;
    }

    [NwFunc("SpellImmunityCheck")]
    private static object? ImmunityCheck(Call c)
    {
        if (c.Obj(0) is not { } caster || c.Obj(1) is not { } target) return 0;
        var spell = SpellArg(c, target, 2);
        // Without a known spell the check reports 0 (not immune).
        if (spell < 0) return 0;
        var casterLevel = SpellDefense.LevelOf(c.World, SpellDefense.InfoFor(c.Self, target), spell);
        return SpellDefense.Immune(c.World, caster, target, spell, SpellTable.School(c.World, spell), casterLevel, c.I(3, 1) != 0)
            ? 1 : 0;
    }

    /// <summary>
    /// The argument layout depends on limited. The limited check reads ignoreLevel from argument 5
    /// (default 1) and chargeHit from argument 6 (default 1). The unlimited check reads chargeHit
    /// from argument 5 (default 0). So an unlimited call with only caster and target takes the
    /// spell from cast info, the school from the spell table, and does not charge a hit.
    /// </summary>
    private static object? Absorption(Call c, bool limited)
    {
        if (c.Obj(0) is not { } caster || c.Obj(1) is not { } target) return 0;
        var spell = SpellArg(c, target, 2);
        var school = c.I(3, -1);
        // The school comes from argument 3, then from the spell's table entry, and is 0 when no
        // spell is known.
        if (school < 0) school = spell >= 0 ? SpellTable.School(c.World, spell) : 0;
        var casterLevel = c.I(4, -1);
        if (casterLevel < 0)
        {
            // With no caster-level argument and no spell, there is nothing to derive a level from,
            // so the check reports 0.
            if (spell < 0) return 0;
            casterLevel = SpellDefense.LevelOf(c.World, SpellDefense.InfoFor(c.Self, target), spell);
        }

        var ignoreLevel = limited && c.I(5, 1) != 0;
        var chargeHit = limited ? c.I(6, 1) != 0 : c.I(5) != 0;
        return SpellDefense.Absorb(c.World, caster, target, spell, school, casterLevel, limited,
            ignoreLevel, chargeHit)
            ? 1 : 0;
    }

    [NwFunc("SpellAbsorptionLimitedCheck")]
    private static object? AbsorbLimited(Call c) => Absorption(c, true);

    [NwFunc("SpellAbsorptionUnlimitedCheck")]
    private static object? AbsorbUnlimited(Call c) => Absorption(c, false);

    [NwFunc("GetReflexAdjustedDamage")]
    private static object? ReflexAdjusted(Call c)
    {
        if (c.Obj(1) is not { } target) return c.I(0);              // Invalid target: full damage, as the engine
        // Argument 4 is passed through even when it does not resolve, so ReflexAdjustedDamage may
        // receive null there.
        return SpellDefense.ReflexAdjustedDamage(c.World, c.I(0), target, c.I(2), c.I(3), c.Obj(4));
    }
}
