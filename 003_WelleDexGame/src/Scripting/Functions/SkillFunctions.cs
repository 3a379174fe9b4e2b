using WelleDex.Game.Objects;
using WelleDex.Game.Skills;

namespace WelleDex.Game.Scripting.Functions;

/// <summary>
/// ActionUseSkill — a skill use becomes an action-queue entry on the acting creature, save the stealth
/// and detect toggles and identifying an item in one's own pack, which take effect at once.
/// </summary>
internal static class SkillFunctions
{
    // Skill ids as scripts pass them.
    const int SkillHeal = 4, SkillHide = 5, SkillListen = 6, SkillLore = 7, SkillMoveSilently = 8,
        SkillSearch = 14, SkillSetTrap = 15, SkillSpot = 17;

    /// <summary>
    /// The mode ids SetActionMode receives.
    /// </summary>
    const int ModeDetect = 0, ModeStealth = 1;

    [NwFunc("ActionUseSkill")]
    static object? UseSkill(Call c)
    {
        // Only a commandable creature's own action queue takes the use.
        if (c.Self is not Creature { Commandable: true } self) return null;

        // Setting a trap is rejected before the target fallback below, so it never reaches the
        // queue.
        int skill = c.I(0);
        // Setting a trap is not queued from here.
        if (skill == SkillSetTrap) return null;

        // The skills that need no target fall back on the user itself.
        var target = c.Obj(1)
            ?? (skill is SkillHide or SkillListen or SkillMoveSilently or SkillSearch or SkillSpot ? self : null);

        // Listen and Spot are passive: there is nothing to queue.
        if (target is null || skill is SkillListen or SkillSpot) return null;

        // A mode is a toggle the next action clears.
        if (ApplyMode(c, skill)) return null;

        // Healing needs a kit in the item slot.
        if (skill == SkillHeal && c.Obj(3) is not Item) return null;

        // Lore aimed at an item in the user's own pack identifies it on the spot.
        if (skill == SkillLore && target is Item taken && c.World.Inventory.Owner(taken) == self)
        {
            // The use ends here whether or not the item is identified, so nothing is queued for
            // it.
            c.World.System<SkillSystem>().TryIdentify(self, taken);
            return null;
        }

        // Range comes from the skill alone, not from the target or the item.
        self.Actions.Add(new UseSkillAction
        {
            Skill = skill,
            SubSkill = c.I(2),
            ItemId = c.O(3),
            Target = target.Id,
            Range = UseSkillAction.RangeFor(skill)
        });
        return null;
    }

    /// <summary>
    /// Applies stealth and detect mode, returning whether the skill was one of them.
    /// </summary>
    internal static bool ApplyMode(Call c, int skill)
    {
        // Only stealth and detect flip a mode instead of queueing. The toggle is the opposite of the flag
        // now in force.
        int mode = skill switch
        {
            SkillMoveSilently or SkillHide => ModeStealth,
            SkillSearch => ModeDetect,
            _ => -1
        };
        // Any other skill returns false so the caller goes on to queue it.
        if (mode < 0) return false;

        // Only a commandable creature's mode flips.
        if (c.Self is Creature { Commandable: true } self)
            c.World.System<SkillSystem>().SetActionMode(self, mode, mode == ModeStealth ? !self.StealthMode : !self.DetectMode);
        // True even when nothing flipped, so no caller goes on to queue a stealth or detect skill.
        return true;
    }
}
