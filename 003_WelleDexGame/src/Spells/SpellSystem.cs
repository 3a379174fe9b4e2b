/*
 * Runs the script side of spell casting and keeps per-caster spell state. RunImpact records the
 * cast on the caster, and a hostile spell aimed at anything other than the caster strips normal
 * invisibility, sanctuary and ethereal effects. It then runs the impact script with spell values
 * in the event context; CastFromItem builds the cast from the iprp_spells table and goes through
 * RunImpact. When an area of effect appears, the creator's last matching cast is copied onto it.
 * Targeting shapes are kept per player and spell and dropped when that creature is removed, and
 * TryCounter resolves counterspells within the caster's area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Spells;

public sealed class SpellSystem : IWorldSystem
{
    /// <summary>
    /// Object id used for no target or no item; CastItem is compared against it before being passed
    /// to scripts.
    /// </summary>
    private const uint InvalidObject = 0x7F000000u;
    private readonly World _world;
    /// <summary>
    /// Keyed by player id and spell id; calling SetTargeting again for the same pair replaces the
    /// entry.
    /// </summary>
    private readonly Dictionary<(uint Player,int Spell), TargetingData> _targeting = new();

    public SpellSystem(World world)
    {
        _world = world;
        world.ObjectAdded += OnObjectAdded;
        world.ObjectRemoved += o => {
            // Keys are copied to a list first because removing entries while enumerating the
            // dictionary's keys would throw.
            if (o is Creature) foreach (var key in _targeting.Keys.Where(k => k.Player == o.Id).ToList()) _targeting.Remove(key); };
    }
    public int Order => 12;
    public void Step(float dt) { }
    public void RunImpact(GameObject caster, SpellCastInfo info, Item item = null, string impactScript = null)
    {
        // Stored before the script runs, so an area of effect added during the script can pick it
        // up in OnObjectAdded.
        caster.LastSpell = info;
        if (item != null) info.CastItem = item.Id;
        // An impactScript of "****" suppresses the script; a null or empty one falls back to the
        // spell table's impact script.
        string script = impactScript is { Length: > 0 }
            ? (impactScript == "****" ? "" : impactScript)
            : SpellTable.ImpactScript(_world, info.SpellId);
        // Concealment breaks even when no script runs, because this check comes before the early
        // return.
        if (SpellTable.Hostile(_world, info.SpellId) && info.Target != caster.Id) BreakConcealment(caster);
        if (script.Length == 0 || _world.Scripts == null) return;
        EventContext ctx = new EventContext().Set("SpellId", info.SpellId).Set("CasterLevel", info.CasterLevel);
        if (info.FeatId >= 0) ctx.Set("SpellFeat", info.FeatId);
        if (info.CastItem != InvalidObject) ctx.Set("SpellCastItem", info.CastItem);
        _world.Scripts.Run(script, caster.Id, ctx);
    }
    public void CastFromItem(GameObject user, Item item, int iprpSpell, GameObject target, Location location)
    {
        TwoDA iprp = _world.Resources.TwoDA("iprp_spells");
        int spell = iprp.GetInt(iprpSpell, "SpellIndex", -1);
        // Rows without a SpellIndex produce no cast.
        if (spell < 0) return;
        int level = iprp.GetInt(iprpSpell, "InnateLvl", SpellTable.Innate(_world, spell));
        // Save DC is 10 + level + level/2 in integer math, so InnateLvl 3 gives 14; caster level
        // is at least 1.
        SpellCastInfo info = new()
        {
            SpellId = spell, CasterLevel = System.Math.Max(1, iprp.GetInt(iprpSpell, "CasterLvl", 1)),
            ClassType = SpellSlots.MetaAny, SaveDC = 10 + level + level / 2, SpellLevel = level,
            CastItem = item.Id, Target = target?.Id ?? InvalidObject,
            TargetLocation = target != null ? TargetLocationOf(target) : location,
        };
        if (user is Creature uc) uc.LastItemCasterLevel = info.CasterLevel;
        RunImpact(user, info, item);
    }
    public Location TargetLocationOf(GameObject target)
    {
        // An item held in an inventory has no area, so its holder's location is used.
        if (target is Item it && it.Area == null && _world.Inventory.Owner(it) is GameObject holder) return holder.Location;
        return target.Location;
    }
    private void BreakConcealment(GameObject caster)
    {
        EffectConstants ec = EffectConstants.Of(_world);
        int invis = ec["EFFECT_TYPE_INVISIBILITY"], normal = ec["INVISIBILITY_TYPE_NORMAL"], sanctuary = ec["EFFECT_TYPE_SANCTUARY"], ethereal = ec["EFFECT_TYPE_ETHEREAL"];
        // Only the normal invisibility type counts. The Any check skips RemoveWhere when nothing
        // matches.
        if (!caster.Effects.Any(e => (e.Type == invis && e.Ints[0] == normal) || e.Type == sanctuary || e.Type == ethereal)) return;
        _world.System<EffectSystem>().RemoveWhere(caster, e => (e.Type == invis && e.Ints[0] == normal) || e.Type == sanctuary || e.Type == ethereal, false);
    }
    private void OnObjectAdded(GameObject o)
    {
        // Only areas of effect without recorded spell info are filled in, so each one is handled
        // once.
        if (o is not AreaOfEffect aoe || aoe.LastSpell != null) return;
        GameObject caster = _world.Get(aoe.Creator);
        SpellCastInfo info = caster?.LastSpell;
        // The creator's latest cast must be the same spell as the area, or nothing is recorded.
        if (caster is null || info is null || info.SpellId != aoe.SpellId || aoe.SpellId < 0) return;
        SpellCastInfo recorded = info.Copy();
        // A negative save DC counts as unset and is filled from the creator's current spell save
        // DC.
        if (recorded.SaveDC < 0) recorded.SaveDC = CreatureRules.SpellSaveDC(_world, caster);
        // A caster level already set on the area overrides the copied one; otherwise the area
        // takes the cast's level.
        if (aoe.CasterLevel > 0) recorded.CasterLevel = aoe.CasterLevel; else aoe.CasterLevel = recorded.CasterLevel;
        aoe.LastSpell = recorded;
    }
    public void SetTargeting(Creature player, int spell, int shape, float sizeX, float sizeY, int flags)
    {
        _targeting[(player.Id, spell)] = new TargetingData(shape, sizeX, sizeY, flags);
        _world.Output?.Notify("spell-targeting", player, new { Spell = spell, Shape = shape, SizeX = sizeX, SizeY = sizeY, Flags = flags }, player);
    }
    public TargetingData? Targeting(Creature player, int spell)
        => _targeting.TryGetValue((player.Id, spell), out TargetingData data) ? data : null;

    /// <summary>
    /// An entry's spell joins the counter chain when the spell level is at most the ruleset value
    /// under Key, or Default when the ruleset has none.
    /// </summary>
    private static readonly (string Key, int Default, int Spell)[] DispelLadder =
    {
        ("COUNTERSPELL_LESSER_DISPEL_THRESHOLD", 2, 94),
        ("COUNTERSPELL_DISPEL_THRESHOLD", 3, 41),
        ("COUNTERSPELL_GREATER_DISPEL_THRESHOLD", 5, 67),
        ("COUNTERSPELL_MORDENKAINENS_DISJUNCTION", 9, 122),
    };
    /// <summary>
    /// Looks for a living creature in the caster's area whose current action is a counterspell
    /// aimed at this caster and that passes a skill check. The first one with a usable slot spends
    /// it and is returned.
    /// </summary>
    public Creature TryCounter(GameObject caster, SpellCastInfo info)
    {
        if (caster.Area is null) return null;
        // Holds the spell level, clamped at 0, which sets both the check DC and which ladder
        // entries apply.
        int casterLevel = Math.Max(0, info.SpellLevel);
        foreach (Creature c in caster.Area!.Objects.OfType<Creature>().ToList())
        {
            if (c == caster || c.IsDead || c.Actions.Count == 0
                || c.Actions[0] is not CounterSpellAction { } counter || counter.Target != caster.Id) continue;
            if (!CreatureRules.SkillCheck(_world, c, 16, 15 + casterLevel, null)) continue;
            var chain = new List<int> { info.SpellId, SpellTable.Counter1(_world, info.SpellId), SpellTable.Counter2(_world, info.SpellId) };
            // With the defaults, a level 3 spell adds the entries with thresholds 3, 5 and 9, but
            // not the one with 2.
            for (int i = 0; i < DispelLadder.Length; i++) if (casterLevel <= Ruleset.Int(_world, DispelLadder[i].Key, DispelLadder[i].Default)) chain.Add(DispelLadder[i].Spell);
            // Tried in order: the spell itself, its two listed counters, then the ladder spells,
            // with duplicates and negatives dropped.
            foreach (int s in chain.Distinct().Where(s => s >= 0))
            {
                // Any class and any metamagic may supply the slot, with spell abilities as a
                // fallback.
                SpellSlot slot = SpellSlots.Find(_world, c, s, SpellSlots.MetaAny, -1, 0, false);
                if (slot == null) continue;
                SpellSlots.Spend(_world, c, slot);
                counter.Countered = true;
                Notify("spell-countered", caster, new { Spell = info.SpellId, Countered = s, By = c.Id });
                _world.Output?.PlayAnimation(c, SpellTable.CastAnimation("out"), 1f, 1f);
                return c;
            }
        }
        return null;
    }
    public void Notify(string kind, GameObject subject, object data)
    { if (subject is Areas.Area || subject.Area != null) _world.Output?.Notify(kind, subject, data, null); }
    public static float[] Vec(Vector3 v) => new[] { v.X, v.Y, v.Z };
    public readonly record struct TargetingData(int Shape, float SizeX, float SizeY, int Flags);
}
