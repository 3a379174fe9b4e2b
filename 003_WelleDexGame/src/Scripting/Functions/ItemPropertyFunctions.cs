/*
 * Script-callable functions for building, reading, attaching, removing and iterating item
 * properties. Nearly all constructors go through P, which looks up an "ITEM_PROPERTY_" constant by
 * name from the host definitions, passes the script arguments as subtype, cost value and param1,
 * and records the calling object as creator. The accessors report -1 or 0 for invalid properties.
 * Add and Remove change an item through the EffectSystem and reprice it. Removal also records, per
 * world time, the item's earlier gold value and a queue of removed properties. GetFirst and
 * GetNext share a cursor table keyed by script thread and item Id, which walks a snapshot of the
 * item's properties.
 */
using WelleDex.Game.Inventory;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;

namespace WelleDex.Game.Scripting.Functions;

internal static class ItemPropertyFunctions
{
    // ----- constructors ------------------------------------------------------

    private static EffectConstants K(Call c) => EffectConstants.Of(c.Host.Definitions);

    /// <summary>
    /// Any of sub, cost or param1 left at -1 reaches Make as -1. The constant key is the prefix
    /// plus the given name, so "KEEN" looks up "ITEM_PROPERTY_KEEN".
    /// </summary>
    private static ItemProperty P(Call c, string name, int sub = -1, int cost = -1, int param1 = -1)
    {
        var ip = Rules.ItemPropertyRules.Make(c.World, K(c)["ITEM_PROPERTY_" + name], sub, cost, param1);
        // The creator is stamped whether or not Make produced a valid property; Custom below only
        // stamps valid ones.
        ip.Creator = c.SelfId; return ip;
    }

    /// <summary>
    /// Positional arguments to P fill subtype, then cost value, then param1. Here script argument 0
    /// becomes the subtype and argument 1 the cost value.
    /// </summary>
    [NwFunc("ItemPropertyAbilityBonus")] private static object AbilityBonus(Call c) => P(c, "ABILITY_BONUS", c.I(0), c.I(1));
    /// <summary>
    /// Properties that take a single amount pass it by name as cost, so the subtype stays -1.
    /// </summary>
    [NwFunc("ItemPropertyACBonus")] private static object ACBonus(Call c) => P(c, "AC_BONUS", cost: c.I(0));
    [NwFunc("ItemPropertyACBonusVsAlign")] private static object ACBonusVsAlign(Call c) => P(c, "AC_BONUS_VS_ALIGNMENT_GROUP", c.I(0), c.I(1));
    [NwFunc("ItemPropertyACBonusVsDmgType")] private static object ACBonusVsDmg(Call c) => P(c, "AC_BONUS_VS_DAMAGE_TYPE", c.I(0), c.I(1));
    [NwFunc("ItemPropertyACBonusVsRace")] private static object ACBonusVsRace(Call c) => P(c, "AC_BONUS_VS_RACIAL_GROUP", c.I(0), c.I(1));
    [NwFunc("ItemPropertyACBonusVsSAlign")] private static object ACBonusVsSAlign(Call c) => P(c, "AC_BONUS_VS_SPECIFIC_ALIGNMENT", c.I(0), c.I(1));
    [NwFunc("ItemPropertyEnhancementBonus")] private static object Enhancement(Call c) => P(c, "ENHANCEMENT_BONUS", cost: c.I(0));
    [NwFunc("ItemPropertyEnhancementBonusVsAlign")] private static object EnhVsAlign(Call c) => P(c, "ENHANCEMENT_BONUS_VS_ALIGNMENT_GROUP", c.I(0), c.I(1));
    [NwFunc("ItemPropertyEnhancementBonusVsRace")] private static object EnhVsRace(Call c) => P(c, "ENHANCEMENT_BONUS_VS_RACIAL_GROUP", c.I(0), c.I(1));
    [NwFunc("ItemPropertyEnhancementBonusVsSAlign")] private static object EnhVsSAlign(Call c) => P(c, "ENHANCEMENT_BONUS_VS_SPECIFIC_ALIGNEMENT", c.I(0), c.I(1));
    [NwFunc("ItemPropertyEnhancementPenalty")] private static object EnhPenalty(Call c) => P(c, "DECREASED_ENHANCEMENT_MODIFIER", cost: c.I(0));
    [NwFunc("ItemPropertyWeightReduction")] private static object WeightReduction(Call c) => P(c, "BASE_ITEM_WEIGHT_REDUCTION", cost: c.I(0));
    [NwFunc("ItemPropertyBonusFeat")] private static object BonusFeat(Call c) => P(c, "BONUS_FEAT", c.I(0));
    [NwFunc("ItemPropertyBonusLevelSpell")] private static object BonusLevelSpell(Call c) => P(c, "BONUS_SPELL_SLOT_OF_LEVEL_N", c.I(0), c.I(1));
    [NwFunc("ItemPropertyCastSpell")] private static object CastSpell(Call c) => P(c, "CAST_SPELL", c.I(0), c.I(1));
    [NwFunc("ItemPropertyDamageBonus")] private static object DamageBonus(Call c) => P(c, "DAMAGE_BONUS", c.I(0), c.I(1));
    /// <summary>
    /// The last two script arguments are swapped: argument 1 becomes param1 and argument 2 the cost
    /// value. For script arguments (4, 7, 2) the call is Make with sub 4, cost 2, param1 7. The two
    /// sibling functions below follow the same order.
    /// </summary>
    [NwFunc("ItemPropertyDamageBonusVsAlign")] private static object DamageVsAlign(Call c) => P(c, "DAMAGE_BONUS_VS_ALIGNMENT_GROUP", c.I(0), c.I(2), c.I(1));
    [NwFunc("ItemPropertyDamageBonusVsRace")] private static object DamageVsRace(Call c) => P(c, "DAMAGE_BONUS_VS_RACIAL_GROUP", c.I(0), c.I(2), c.I(1));
    [NwFunc("ItemPropertyDamageBonusVsSAlign")] private static object DamageVsSAlign(Call c) => P(c, "DAMAGE_BONUS_VS_SPECIFIC_ALIGNMENT", c.I(0), c.I(2), c.I(1));
    [NwFunc("ItemPropertyDamageImmunity")] private static object DamageImmunity(Call c) => P(c, "IMMUNITY_DAMAGE_TYPE", c.I(0), c.I(1));
    [NwFunc("ItemPropertyDamagePenalty")] private static object DamagePenalty(Call c) => P(c, "DECREASED_DAMAGE", cost: c.I(0));
    [NwFunc("ItemPropertyDamageReduction")] private static object DamageReduction(Call c) => P(c, "DAMAGE_REDUCTION", c.I(0), c.I(1));
    [NwFunc("ItemPropertyDamageResistance")] private static object DamageResistance(Call c) => P(c, "DAMAGE_RESISTANCE", c.I(0), c.I(1));
    [NwFunc("ItemPropertyDamageVulnerability")] private static object DamageVulnerability(Call c) => P(c, "DAMAGE_VULNERABILITY", c.I(0), c.I(1));
    /// <summary>
    /// Properties with no script arguments pass -1 for subtype, cost and param1.
    /// </summary>
    [NwFunc("ItemPropertyDarkvision")] private static object Darkvision(Call c) => P(c, "DARKVISION");
    [NwFunc("ItemPropertyDecreaseAbility")] private static object DecreaseAbility(Call c) => P(c, "DECREASED_ABILITY_SCORE", c.I(0), c.I(1));
    [NwFunc("ItemPropertyDecreaseAC")] private static object DecreaseAC(Call c) => P(c, "DECREASED_AC", c.I(0), c.I(1));
    [NwFunc("ItemPropertyDecreaseSkill")] private static object DecreaseSkill(Call c) => P(c, "DECREASED_SKILL_MODIFIER", c.I(0), c.I(1));
    [NwFunc("ItemPropertyContainerReducedWeight")] private static object ContainerWeight(Call c) => P(c, "ENHANCED_CONTAINER_REDUCED_WEIGHT", cost: c.I(0));
    [NwFunc("ItemPropertyExtraMeleeDamageType")] private static object ExtraMelee(Call c) => P(c, "EXTRA_MELEE_DAMAGE_TYPE", c.I(0));
    [NwFunc("ItemPropertyExtraRangeDamageType")] private static object ExtraRanged(Call c) => P(c, "EXTRA_RANGED_DAMAGE_TYPE", c.I(0));
    [NwFunc("ItemPropertyHaste")] private static object Haste(Call c) => P(c, "HASTE");
    [NwFunc("ItemPropertyHolyAvenger")] private static object HolyAvenger(Call c) => P(c, "HOLY_AVENGER");
    [NwFunc("ItemPropertyImmunityMisc")] private static object ImmunityMisc(Call c) => P(c, "IMMUNITY_MISCELLANEOUS", c.I(0));
    [NwFunc("ItemPropertyImprovedEvasion")] private static object ImprovedEvasion(Call c) => P(c, "IMPROVED_EVASION");
    [NwFunc("ItemPropertyBonusSpellResistance")] private static object SpellResistance(Call c) => P(c, "SPELL_RESISTANCE", cost: c.I(0));
    [NwFunc("ItemPropertyBonusSavingThrowVsX")] private static object SaveVsX(Call c) => P(c, "SAVING_THROW_BONUS", c.I(0), c.I(1));
    [NwFunc("ItemPropertyBonusSavingThrow")] private static object Save(Call c) => P(c, "SAVING_THROW_BONUS_SPECIFIC", c.I(0), c.I(1));
    [NwFunc("ItemPropertyKeen")] private static object Keen(Call c) => P(c, "KEEN");
    /// <summary>
    /// No subtype here: argument 0 is the cost value and argument 1 is param1.
    /// </summary>
    [NwFunc("ItemPropertyLight")] private static object Light(Call c) => P(c, "LIGHT", cost: c.I(0), param1: c.I(1));
    [NwFunc("ItemPropertyMaxRangeStrengthMod")] private static object Mighty(Call c) => P(c, "MIGHTY", cost: c.I(0));
    [NwFunc("ItemPropertyNoDamage")] private static object NoDamage(Call c) => P(c, "NO_DAMAGE");
    /// <summary>
    /// All three script arguments map in order to subtype, cost value and param1.
    /// </summary>
    [NwFunc("ItemPropertyOnHitProps")] private static object OnHit(Call c) => P(c, "ON_HIT_PROPERTIES", c.I(0), c.I(1), c.I(2));
    [NwFunc("ItemPropertyReducedSavingThrowVsX")] private static object ReducedSaveVsX(Call c) => P(c, "DECREASED_SAVING_THROWS", c.I(0), c.I(1));
    [NwFunc("ItemPropertyReducedSavingThrow")] private static object ReducedSave(Call c) => P(c, "DECREASED_SAVING_THROWS_SPECIFIC", c.I(0), c.I(1));
    [NwFunc("ItemPropertyRegeneration")] private static object Regeneration(Call c) => P(c, "REGENERATION", cost: c.I(0));
    [NwFunc("ItemPropertySkillBonus")] private static object SkillBonus(Call c) => P(c, "SKILL_BONUS", c.I(0), c.I(1));
    [NwFunc("ItemPropertySpellImmunitySpecific")] private static object SpellImmunitySpecific(Call c) => P(c, "IMMUNITY_SPECIFIC_SPELL", cost: c.I(0));
    [NwFunc("ItemPropertySpellImmunitySchool")] private static object SpellImmunitySchool(Call c) => P(c, "IMMUNITY_SPELL_SCHOOL", c.I(0));
    [NwFunc("ItemPropertyThievesTools")] private static object ThievesTools(Call c) => P(c, "THIEVES_TOOLS", cost: c.I(0));
    [NwFunc("ItemPropertyAttackBonus")] private static object AttackBonus(Call c) => P(c, "ATTACK_BONUS", cost: c.I(0));
    [NwFunc("ItemPropertyAttackBonusVsAlign")] private static object AttackVsAlign(Call c) => P(c, "ATTACK_BONUS_VS_ALIGNMENT_GROUP", c.I(0), c.I(1));
    [NwFunc("ItemPropertyAttackBonusVsRace")] private static object AttackVsRace(Call c) => P(c, "ATTACK_BONUS_VS_RACIAL_GROUP", c.I(0), c.I(1));
    [NwFunc("ItemPropertyAttackBonusVsSAlign")] private static object AttackVsSAlign(Call c) => P(c, "ATTACK_BONUS_VS_SPECIFIC_ALIGNMENT", c.I(0), c.I(1));
    [NwFunc("ItemPropertyAttackPenalty")] private static object AttackPenalty(Call c) => P(c, "DECREASED_ATTACK_MODIFIER", cost: c.I(0));
    /// <summary>
    /// The subtype is fixed at 0 and argument 0 becomes the cost value.
    /// </summary>
    [NwFunc("ItemPropertyUnlimitedAmmo")] private static object UnlimitedAmmo(Call c) => P(c, "UNLIMITED_AMMUNITION", 0, c.I(0));
    [NwFunc("ItemPropertyLimitUseByAlign")] private static object LimitAlign(Call c) => P(c, "USE_LIMITATION_ALIGNMENT_GROUP", c.I(0));
    [NwFunc("ItemPropertyLimitUseByClass")] private static object LimitClass(Call c) => P(c, "USE_LIMITATION_CLASS", c.I(0));
    [NwFunc("ItemPropertyLimitUseByRace")] private static object LimitRace(Call c) => P(c, "USE_LIMITATION_RACIAL_TYPE", c.I(0));
    [NwFunc("ItemPropertyLimitUseBySAlign")] private static object LimitSAlign(Call c) => P(c, "USE_LIMITATION_SPECIFIC_ALIGNMENT", c.I(0));
    [NwFunc("ItemPropertyVampiricRegeneration")] private static object VampiricRegen(Call c) => P(c, "REGENERATION_VAMPIRIC", cost: c.I(0));
    [NwFunc("ItemPropertyTrap")] private static object Trap(Call c) => P(c, "TRAP", c.I(0), c.I(1));
    [NwFunc("ItemPropertyTrueSeeing")] private static object TrueSeeing(Call c) => P(c, "TRUE_SEEING");
    /// <summary>
    /// Argument 0 serves as the subtype and may also be param1. The row with that index in the
    /// "iprp_monsterhit" table is checked in its "Param1ResRef" column. If that cell is empty,
    /// param1 is -1; otherwise it is the same value as the subtype. For argument 3 with an empty
    /// cell, the call is Make with sub 3, cost -1, param1 -1.
    /// </summary>
    [NwFunc("ItemPropertyOnMonsterHitProperties")] private static object OnMonsterHit(Call c) => P(c, "ON_MONSTER_HIT", c.I(0), param1: c.World.Resources.TwoDA("iprp_monsterhit").IsEmpty(c.I(0), "Param1ResRef") ? -1 : c.I(0));
    [NwFunc("ItemPropertyTurnResistance")] private static object TurnResistance(Call c) => P(c, "TURN_RESISTANCE", cost: c.I(0));
    [NwFunc("ItemPropertyMassiveCritical")] private static object MassiveCritical(Call c) => P(c, "MASSIVE_CRITICALS", cost: c.I(0));
    [NwFunc("ItemPropertyFreeAction")] private static object FreeAction(Call c) => P(c, "FREEDOM_OF_MOVEMENT");
    [NwFunc("ItemPropertyMonsterDamage")] private static object MonsterDamage(Call c) => P(c, "MONSTER_DAMAGE", cost: c.I(0));
    [NwFunc("ItemPropertyImmunityToSpellLevel")] private static object ImmunitySpellLevel(Call c) => P(c, "IMMUNITY_SPELLS_BY_LEVEL", cost: c.I(0));
    /// <summary>
    /// A subtype of 0 is replaced by 1; every other value passes through unchanged.
    /// </summary>
    [NwFunc("ItemPropertySpecialWalk")] private static object SpecialWalk(Call c) => P(c, "SPECIAL_WALK", c.I(0) == 0 ? 1 : c.I(0));
    [NwFunc("ItemPropertyHealersKit")] private static object HealersKit(Call c) => P(c, "HEALERS_KIT", cost: c.I(0));
    /// <summary>
    /// Only param1 is set; subtype and cost value stay -1.
    /// </summary>
    [NwFunc("ItemPropertyWeightIncrease")] private static object WeightIncrease(Call c) => P(c, "WEIGHT_INCREASE", param1: c.I(0));
    /// <summary>
    /// The script's argument 1 is shifted down by one before it becomes the cost value, so 1
    /// becomes 0 and 0 becomes -1.
    /// </summary>
    [NwFunc("ItemPropertyOnHitCastSpell")] private static object OnHitCastSpell(Call c) => P(c, "ONHITCASTSPELL", c.I(0), c.I(1) - 1);
    [NwFunc("ItemPropertyVisualEffect")] private static object VisualEffect(Call c) => P(c, "VISUALEFFECT", c.I(0));
    [NwFunc("ItemPropertyArcaneSpellFailure")] private static object ArcaneSpellFailure(Call c) => P(c, "ARCANE_SPELL_FAILURE", cost: c.I(0));
    [NwFunc("ItemPropertySellarenl")] private static object Sellarenl(Call c) => P(c, "SELLARENL", cost: c.I(0));
    [NwFunc("ItemPropertyQuality")] private static object Quality(Call c) => P(c, "QUALITY", cost: c.I(0));
    [NwFunc("ItemPropertyAdditional")] private static object Additional(Call c) => P(c, "ADDITIONAL", cost: c.I(0));

    [NwFunc("ItemPropertyCustom")]
    private static object Custom(Call c)
    {
        // The property type is taken as a raw number from argument 0, with no name lookup.
        // Arguments 1 to 3 are read with -1 as their fallback, so a script may leave trailing ones
        // out.
        var ip = Rules.ItemPropertyRules.Make(c.World, c.I(0), c.I(1, -1), c.I(2, -1), c.I(3, -1));
        if (ip.Valid) ip.Creator = c.SelfId;
        return ip;
    }

    // ----- accessors ---------------------------------------------------------

    [NwFunc("GetIsItemPropertyValid")] private static object IsValid(Call c) => c.IP(0).Valid ? 1 : 0;
    /// <summary>
    /// Each of these getters returns -1 for an invalid property, so scripts can tell "no value"
    /// apart from 0. GetIsItemPropertyValid reports 1 or 0 instead. The tag getter reads Tag
    /// without any validity check.
    /// </summary>
    [NwFunc("GetItemPropertyType")] private static object Type(Call c) => c.IP(0).Valid ? c.IP(0).Type : -1;
    [NwFunc("GetItemPropertyDurationType")] private static object DurationType(Call c) => c.IP(0).Valid ? c.IP(0).DurationType : -1;
    [NwFunc("GetItemPropertySubType")] private static object SubType(Call c) => c.IP(0).Valid ? c.IP(0).SubType : -1;
    [NwFunc("GetItemPropertyCostTable")] private static object CostTable(Call c) => c.IP(0).Valid ? c.IP(0).CostTable : -1;
    [NwFunc("GetItemPropertyCostTableValue")] private static object CostTableValue(Call c) => c.IP(0).Valid ? c.IP(0).CostTableValue : -1;
    [NwFunc("GetItemPropertyParam1")] private static object Param1(Call c) => c.IP(0).Valid ? c.IP(0).Param1 : -1;
    [NwFunc("GetItemPropertyParam1Value")] private static object Param1Value(Call c) => c.IP(0).Valid ? c.IP(0).Param1Value : -1;
    [NwFunc("GetItemPropertyTag")] private static object Tag(Call c) => c.IP(0).Tag;

    /// <summary>
    /// The tag is set on the result of Clone, and that result is returned rather than the argument.
    /// </summary>
    [NwFunc("TagItemProperty")]
    private static object TagProperty(Call c) { var ip = c.IP(0).Clone(); ip.Tag = c.S(1); return ip; }

    /// <summary>
    /// Only temporary properties report a duration; all others give 0. The stored duration is cast
    /// to int, which drops any fractional part.
    /// </summary>
    [NwFunc("GetItemPropertyDuration")]
    private static object Duration(Call c) => c.IP(0).Valid && c.IP(0).DurationType == K(c).Temporary ? (int)c.IP(0).Duration : 0;

    [NwFunc("GetItemPropertyDurationRemaining")]
    private static object DurationRemaining(Call c)
    {
        var ip = c.IP(0);
        if (!ip.Valid || ip.DurationType != K(c).Temporary) return 0;
        // An ExpiresAt of 0 is taken as no expiry time set, so the full Duration is reported.
        // Otherwise the time left is clamped at zero. With ExpiresAt 100: at time 70 the result is
        // 30, and at time 130 it is 0.
        return ip.ExpiresAt == 0 ? (int)ip.Duration : (int)Math.Max(0, ip.ExpiresAt - c.World.Time);
    }

    [NwFunc("GetItemPropertyUsesPerDayRemaining")]
    private static object UsesPerDayRemaining(Call c)
    {
        // Returns 0 when argument 0 is not an Item.
        if (c.Obj<Item>(0) is not { } item) return 0;
        var want = c.IP(1);
        // The stored entry is matched by Id rather than taken from the argument, so the count
        // comes from the copy held on the item.
        var p = item.Properties.FirstOrDefault(p => p.Id == want.Id);
        // Properties whose rules give no daily maximum report 0 even if UsesPerDay holds a value.
        if (p == null || Rules.ItemPropertyRules.MaxUsesPerDay(c.World, p) == 0) return 0;
        return p.UsesPerDay;
    }

    [NwFunc("GetItemHasItemProperty")]
    private static object HasProperty(Call c) =>
        c.Obj<Item>(0) is { } item && item.Properties.Any(p => p.Type == c.I(1)) ? 1 : 0;

    // ----- mutation ----------------------------------------------------------

    [NwFunc("AddItemProperty")]
    private static object Add(Call c)
    {
        // Argument order is duration type, property, item, then duration. If the target is not an
        // Item, or the inventory rules reject this property type for its base item, nothing is
        // added.
        if (c.Obj<Item>(2) is not { } item || !c.World.Inventory.Rules.AllowsProperty(item.BaseItem, c.IP(1).Type)) return null!;
        c.World.System<EffectSystem>().AddItemProperty(item, c.IP(1), c.I(0), c.F(3));
        // Repricing follows the add so the item's value reflects the new property.
        item.Reprice();
        // Seed UsesPerDay on the added copy: the last property with the same Id.
        var added = item.Properties.LastOrDefault(p => p.Id == c.IP(1).Id);
        // The daily maximum comes from InventorySystem here, unlike the getter above, which uses
        // ItemPropertyRules. A maximum of 0 or less leaves UsesPerDay as it is.
        if (added is { } q && Inventory.InventorySystem.MaxUsesPerDay(q) is var u && u > 0) q.UsesPerDay = u;
        return null!;
    }

    [NwFunc("RemoveItemProperty")]
    private static object Remove(Call c)
    {
        var want = c.IP(1);
        // Nothing happens if the item is missing or holds no property with the argument's Id.
        if (c.Obj<Item>(0) is not { } item ||
            item.Properties.FirstOrDefault(p => p.Id == want.Id) is not { } stored) return null!;

        // Remember the value it had before this removal, and queue the exact property that was removed.
        int before = c.World.Inventory.Rules.GoldValue(item);
        // If the EffectSystem reports failure, the held value and queue are left untouched.
        if (!c.World.System<EffectSystem>().RemoveItemProperty(item, stored)) return null!;

        // Several removals at the same world time keep the value from before the first one. For
        // example, at time 50 removing a (item worth 500) holds 500. Removing b later at time 50
        // still holds 500, even though the item is now worth less. A removal at time 51 starts
        // over from the item's value at that moment.
        int? restore = item.HeldValue is { } keep && item.HeldAt == c.World.Time ? keep : before;
        // The removal queue grows only within one world time. At a new time it starts as an empty
        // list.
        var queued = item.HeldAt == c.World.Time && item.RemovedProperties is { } q ? q : [];
        queued.Add(stored);
        // The held fields are written after Reprice, so they end up with the values computed here.
        item.Reprice();
        item.HeldValue = restore;
        item.HeldAt = c.World.Time;
        item.RemovedProperties = queued;
        return null!;
    }

    // ----- iteration cursor --------------------------------------------------

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ScriptThread, Dictionary<uint, (List<ItemProperty> list, int next)>> _cursors = new();

    /// <summary>
    /// Cursors live in a ConditionalWeakTable keyed by ScriptThread, so each thread's entries go
    /// away with the thread. Within a thread, each item Id maps to a snapshot list and the index
    /// last returned, so one script can walk several items at once.
    /// </summary>
    [NwFunc("GetFirstItemProperty")]
    private static object First(Call c)
    {
        // When argument 0 is not an Item, an empty property comes back and no cursor is stored.
        if (c.Obj<Item>(0) is not { } item) return new ItemProperty();
        // The snapshot is fixed here, so adding or removing properties during a loop does not
        // shift positions. Properties added after this call are not visited.
        var list = item.Properties.ToList();
        // Calling GetFirst again replaces any earlier cursor for the same item on this thread.
        var map = _cursors.GetOrCreateValue(c.Thread);
        return Advance(item, map, list, 0);
    }

    [NwFunc("GetNextItemProperty")]
    private static object Next(Call c)
    {
        // GetNext without a prior GetFirst on this thread for this item returns an empty property.
        if (c.Obj<Item>(0) is not { } item || !_cursors.TryGetValue(c.Thread, out var map) || !map.TryGetValue(item.Id, out var cur))
            return new ItemProperty();
        // The stored index is the position last returned, so the walk resumes one past it.
        return Advance(item, map, cur.list, cur.next + 1);
    }

    /// <summary>
    /// The scan skips snapshot entries that Contains no longer finds on the item. With snapshot [a,
    /// b, c] and b removed after a was returned, the next call moves from index 1 to 2 and returns
    /// c.
    /// </summary>
    private static ItemProperty Advance(Item item, Dictionary<uint, (List<ItemProperty> list, int next)> map, List<ItemProperty> list, int i)
    {
        // Skip entries removed since the snapshot, and never run off the snapshot list.
        while (i < list.Count && !item.Properties.Contains(list[i])) i++;
        // The index is stored even past the end, so further GetNext calls keep returning an empty
        // property.
        map[item.Id] = (list, i);
        return i < list.Count ? list[i] : new ItemProperty();
    }
}
