using WelleDex.Game.Combat;
using WelleDex.Game.Inventory;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Objects;
using WelleDex.Game.Players;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting;
using WelleDex.Game.Scripting.Functions;
using WelleDex.Game.Skills;
using WelleDex.Game.Society;

namespace WelleDex.Game.Requests;

/// <summary>Client requests for the abilities panel: feats, skills, item powers, mode toggles and attacks,
/// and the description the panel is built from.</summary>
public static class AbilityRequests
{
    public const int TargetSelf = 1;
    public const int TargetCreature = 2;
    public const int TargetGround = 4;
    public const int TargetItem = 8;
    public const int TargetDoor = 16;
    public const int TargetPlaceable = 32;
    public const int TargetTrigger = 64;

    public const int ModeDetect = 0;
    public const int ModeStealth = 1;
    public const int ModeParry = 2;
    public const int ModePowerAttack = 3;
    public const int ModeImprovedPowerAttack = 4;
    public const int ModeCounterspell = 5;
    public const int ModeFlurry = 6;
    public const int ModeRapidShot = 7;
    public const int ModeExpertise = 8;
    public const int ModeImprovedExpertise = 9;
    public const int ModeDefensiveCast = 10;
    public const int ModeDirtyFighting = 11;

    /// <summary>Toggle modes in quickbar order: mode id, the feat that grants it (-1 when none), the skill
    /// it needs (-1 when none), whether it needs a spellcasting class, and its name.</summary>
    static readonly (int Type, int Feat, int Skill, bool Epic, string Bit)[] Modes =
    {
        (0, -1, -1, false, "Detect Mode"),
        (1, -1, 5, false, "Stealth Mode"),
        (2, -1, 10, false, "Parry"),
        (3, 28, -1, false, "Power Attack"),
        (4, 19, -1, false, "Improved Power Attack"),
        (6, 204, -1, false, "Flurry of Blows"),
        (7, 30, -1, false, "Rapid Shot"),
        (8, 389, -1, false, "Expertise"),
        (9, 390, -1, false, "Improved Expertise"),
        (10, -1, -1, true, "Defensive Casting"),
        (11, 425, -1, false, "Dirty Fighting"),
    };

    #region Actions

    /// <summary>The mutually exclusive combat modes: switching one on switches the others off.</summary>
    static readonly int[] CombatModes = { 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };

    /// <summary>The mode each toggle feat switches.</summary>
    static readonly Dictionary<int, int> ModeFeats = Modes.Where(m => m.Feat >= 0).ToDictionary(m => m.Feat, m => m.Type);

    /// <summary>The skills clicked from the abilities panel: the target types each accepts, and whether
    /// the panel shows it as hostile.</summary>
    static readonly Dictionary<int, (int Skill, bool Hostile)> ActiveSkills = new()
    {
        [0] = (2, false),
        [2] = (112, false),
        [4] = (3, false),
        [9] = (48, false),
        [13] = (2, true),
        [15] = (49, false),
        [18] = (2, true),
        [7] = (8, false),
    };

    [ClientRequest("abilities")]
    static void Abilities(Request r)
    {
        // The reply carries the cursor target; the feed is handed the description built without
        // one.
        var feed = r.World.System<AbilitiesFeed>();
        feed.Subscribe(r.Player);
        var target = r.World.Get(r.Id("target"));
        r.World.Output?.Notify("abilities", r.Player, Describe(r.World, r.Player, target), r.Player);
        feed.Sent(r.Player, Describe(r.World, r.Player, null));
    }

    [ClientRequest("cancel-polymorph")]
    static void CancelPolymorph(Request r)
    {
        var effect = CancellablePolymorph(r.World, r.Player);
        if (effect != null) r.World.System<EffectSystem>().CancelPolymorph(r.Player, effect);
    }

    /// <summary>The polymorph effect the player may end by hand, if the current form has one.</summary>
    static Effect? CancellablePolymorph(World w, Creature c)
    {
        var k = EffectConstants.Of(w);
        var form = c.PolymorphForm;
        // A form that is already ending cannot be cancelled again.
        if (form == null || form.Ending) return null;
        var effect = c.Effects.FirstOrDefault(e => e.UniqueId == form.EffectId && e.Type == k["EFFECT_TYPE_POLYMORPH"]);
        // Only an effect whose Ints[1] is zero may be cancelled by hand.
        return effect != null && effect.Ints[1] == 0 ? effect : null;
    }

    [ClientRequest("use-feat")]
    static void UseFeat(Request r)
    {
        var w = r.World;
        var c = r.Player;
        var feat = r.Int("feat", -1);
        if (c.IsDead || !c.Commandable || c.Area == null) return;
        // Toggle feats are handled before the active-feat and uses checks, and flip the mode from
        // its current state. SetMode checks the feat only when switching on.
        if (ModeFeats.TryGetValue(feat, out var mode))
        {
            SetMode(w, c, mode, !c.ActionModes.Contains(mode));
            return;
        }
        if (!IsActiveFeat(w, feat) || !CreatureRules.OwnsFeat(w, c, feat)) return;
        // Owning the feat but failing this check is the only refusal that answers the client;
        // every other refusal here is silent.
        if (!CreatureRules.HasFeat(w, c, feat, false))
        {
            w.Output?.SendMessage(c, "You have no uses of " + FeatName(w, feat) + " left.");
            return;
        }
        var sub = r.Int("sub", 0);
        // Sub 0 means no sub-option; any other value must be one that SubOptions lists for the
        // feat.
        if (sub != 0 && !SubOptions(w, feat).Any(s => s.Id == sub)) return;
        // Aim fails only when the clicked object is out of reach; an empty click aims at the
        // player.
        if (!Aim(r, out var target, out var location)) return;
        ActionQueues.EnqueuePlayerTask(w, c, new UseFeatAction { Feat = feat, SubFeat = sub, Target = target, TargetLocation = location });
        w.System<AbilitiesFeed>().Soon(c);
    }

    [ClientRequest("use-skill")]
    static void UseSkill(Request r)
    {
        var w = r.World;
        var c = r.Player;
        var skill = r.Int("skill", -1);
        if (c.IsDead || !c.Commandable || c.Area == null) return;
        // Skills 5 and 8 both toggle stealth, and 6, 14 and 17 toggle detect. Each flips from the
        // creature's own flag rather than ActionModes, and skips the ActiveSkills and rank checks.
        if (skill is 5 or 8)
        {
            SetMode(w, c, ModeStealth, !c.StealthMode);
            return;
        }
        if (skill is 6 or 14 or 17)
        {
            SetMode(w, c, ModeDetect, !c.DetectMode);
            return;
        }
        if (!ActiveSkills.TryGetValue(skill, out var active) || !CreatureRules.HasSkill(w, c, skill)) return;
        var sub = r.Int("sub", 0);
        // Disable Trap (2) must name one of TrapSubSkills, where 0 is disarm; every other skill
        // must send 0.
        if (skill == 2 ? !TrapSubSkills.Contains(sub) : sub != 0) return;
        var item = r.Obj<Item>("item");
        if (item != null && !r.Owns(item)) return;
        var target = w.Get(r.Id("target"));
        // The Hostile flag in ActiveSkills only tells the panel how to show a skill; this fallback
        // reads the TargetSelf bit of the types. Skill 4 (3 = self and creature) and skill 15 (49
        // = self, door, placeable) take the player when nothing is clicked. Skills 13 and 18
        // (types 2) still need a target.
        if (target == null && (active.Skill & TargetSelf) != 0) target = c;
        if (target == null) return;
        // An item target only ever leads to identifying (skill 7) an item the player owns. Any
        // other skill on an item does nothing.
        if (target is Item held)
        {
            if (skill == 7 && r.Owns(held)) w.System<SkillSystem>().TryIdentify(c, held);
            return;
        }
        // && binds tighter than ||, so the middle clause means the player was targeted without the
        // self bit. Accepts lets a creature-only skill take the player, and this clause turns that
        // down.
        if (target.Area != c.Area || target == c && (active.Skill & TargetSelf) == 0 || !Accepts(active.Skill, target, c)) return;
        // Set Trap needs a kit: the one sent, else the first item with property 70.
        if (skill == 15)
        {
            if (item == null) item = FirstWith(w, c, 70);
            if (item == null)
            {
                w.Output?.SendMessage(c, "You need a trap kit to set a trap.");
                return;
            }
        }
        // Heal and Open Lock fall back to the first item with property 80 or 55, and go ahead with
        // no item when none is found.
        if (skill == 4 && item == null) item = FirstWith(w, c, 80);
        if (skill == 9 && item == null) item = FirstWith(w, c, 55);
        ActionQueues.EnqueuePlayerTask(w, c, new UseSkillAction
        {
            Skill = skill, SubSkill = sub, ItemId = item?.Id ?? 0x7F000000u, Target = target.Id, Range = UseSkillAction.RangeFor(skill),
        });
    }

    [ClientRequest("use-item")]
    static void UseItem(Request r)
    {
        var w = r.World;
        var c = r.Player;
        if (c.IsDead || !c.Commandable || c.Area == null) return;
        var item = r.Obj<Item>("item");
        if (item == null || !r.Owns(item) || item.IsDestroyed) return;
        var index = r.Int("prop", -1);
        if (index < 0 || index >= item.Properties.Count) return;
        var p = item.Properties[index];
        if (!p.Valid || !p.Useable || !IsActivatable(p)) return;
        var skills = w.System<SkillSystem>();
        if (!CanActivateFromUi(skills, c, item))
        {
            w.Output?.SendMessage(c, "You cannot use that item.");
            return;
        }
        // Only cast-spell properties have their uses checked here; kits are limited by their
        // stack.
        if (p.Type == 15 && !w.Inventory.CanUseItemProperty(item, p))
        {
            w.Output?.SendMessage(c, "That item has no uses left.");
            return;
        }
        // Kit properties run as their skill: healer's kit 80 as 4, thieves' tools 55 as 9, trap
        // kit 70 as 15.
        var skill = p.Type switch { 80 => 4, 55 => 9, 70 => 15, _ => -1 };
        if (skill >= 0)
        {
            // a trap kit may be set on the ground
            if (skill == 15 && w.Get(r.Id("target")) == null && r.Element("pos") != null)
            {
                // The player stands as Target and the ground point goes in Spot.
                ActionQueues.EnqueuePlayerTask(w, c, new UseSkillAction
                {
                    Skill = skill, ItemId = item.Id, Target = c.Id, Spot = new Location(c.Area.Id, r.Vec("pos"), 0f), Range = UseSkillAction.RangeFor(skill),
                });
                return;
            }
            // With no object clicked, the player is the target. Accepts passes the player only for
            // types with the self or creature bit, so thieves' tools (48) on an empty click do
            // nothing.
            var target = w.Get(r.Id("target")) ?? c;
            var types = ActiveSkills[skill].Skill;
            if (target.Area != c.Area || !Accepts(types, target, c) || target == c && (types & TargetSelf) == 0) return;
            ActionQueues.EnqueuePlayerTask(w, c, new UseSkillAction
            {
                Skill = skill, ItemId = item.Id, Target = target.Id, Range = UseSkillAction.RangeFor(skill),
            });
            return;
        }
        uint aim;
        Location location;
        // Potions always aim at the drinker, whatever was clicked.
        if (ItemRules.IsPotion(item.BaseItem))
        {
            aim = c.Id;
            location = Location.Invalid;
        }
        else if (!Aim(r, out aim, out location)) return;
        ActionQueues.EnqueuePlayerTask(w, c, new UseItemAction { ItemId = item.Id, Property = p, Target = aim, TargetLocation = location });
        w.System<AbilitiesFeed>().Soon(c);
    }

    [ClientRequest("item-info")]
    static void ItemInfo(Request r)
    {
        var item = r.Obj<Item>("item");
        if (item == null || !r.Owns(item) || item.IsDestroyed) return;
        var inv = r.World.Inventory;
        r.World.Output?.Notify("item-info", r.Player, new
        {
            item = item.Id, name = item.Name.Resolve(r.World.Resources.Talk), icon = inv.Icon(item, r.Player), stack = item.StackSize,
            equippable = inv.Rules.EquipableSlots(item.BaseItem) != 0, equipped = r.Player.Equipment.ContainsValue(item),
            slot = InventorySystem.SlotOf(r.Player, item), equipSlots = inv.Rules.EquipableSlots(item.BaseItem),
        }, r.Player);
    }

    [ClientRequest("attack")]
    static void Attack(Request r)
    {
        var target = r.World.Get(r.Id("target"));
        if (target == null || target == r.Player || target.Area != r.Player.Area || r.Player.IsDead || !r.Player.Commandable) return;
        if (target is not (Creature or Door or Placeable)) return;
        if (r.World.RefusesPvp(r.Player, target)) return;
        var ev = NwnxEvent.Begin(r.World, "NWNX_ON_INPUT_ATTACK_OBJECT", r.Player)
            ?.Add("TARGET", target).Add("PASSIVE", false).Add("CLEAR_ALL_ACTIONS", true).Add("ADD_TO_FRONT", false);
        // A cancelled attack still fires the event's after half and queues nothing. A null event
        // from Begin counts as not cancelled, and the attack goes ahead.
        if (ev?.Before() ?? false)
        {
            ev!.After();
            return;
        }
        using (new NwnxEvent.AfterScope(ev))
        {
            // The queue is emptied before the attack action goes in, which matches the
            // CLEAR_ALL_ACTIONS the event reports.
            ActionQueues.Clear(r.World, r.Player);
            r.Player.Actions.Add(new AttackAction { Target = target.Id });
            r.World.System<CombatSystem>().Attack(r.Player, target);
        }
    }

    public static bool SetMode(World w, Creature c, int mode, bool on)
    {
        CreatureRules.EnsureInit(w, c);
        // Holding feat 240 refuses every change to detect mode, on or off.
        if (mode == 0 && CreatureRules.HasFeat(w, c, 240, true)) return false;
        // Detect and Stealth belong to the skill system. Every other toggle is a combat mode and goes
        // through the nwnx event -- cancellable, and switching the others off first.
        if (mode is 0 or 1) return w.System<SkillSystem>().SetActionMode(c, mode, on);
        // FirstOrDefault yields a tuple with a null Bit for an id the table lacks, such as
        // Counterspell, and that id is refused.
        var t = Modes.FirstOrDefault(m => m.Type == mode && m.Bit != null);
        if (t.Bit == null) return false;
        // Requirements apply only to switching on, so a mode can always be switched off, even
        // after its feat is lost.
        if (on && !Qualifies(w, c, t)) return false;
        // Asking for the state already in force returns true with no event, no message and no
        // panel refresh.
        if (on == c.ActionModes.Contains(mode)) return true;
        // Only player characters raise the event; a cancelled event leaves the mode as it was and
        // returns false. The id goes through NwnxCombatMode, so Rapid Shot 7 is sent as 6.
        if (c.IsPC && NwnxEvent.Begin(w, on ? "NWNX_ON_COMBAT_MODE_ON" : "NWNX_ON_COMBAT_MODE_OFF", c)
            ?.Add("COMBAT_MODE_ID", NwnxCombatMode(mode)).Fire() == true) return false;
        ApplyCombatMode(w, c, mode, on);
        return true;
    }

    /// <summary>Our mode ids count the detect (0) and stealth (1) bits the nwnx enum lacks, so every
    /// combat mode clicked here is the enum member below it.</summary>
    static int NwnxCombatMode(int mode) => mode >= 2 && mode <= 11 ? mode - 1 : 11;

    /// <summary>The mode change itself, nwnx's post-event part: the cancelled modes switch off before the
    /// ON and each switch is its own message.</summary>
    internal static void ApplyCombatMode(World w, Creature c, int mode, bool on)
    {
        // ToArray runs the Where at once. The other combat modes are therefore removed before the
        // new one is added, and only modes that were actually on are listed. Switching a mode off
        // never touches the others. Counterspell (5) is switched off here too, though Modes has no
        // row for it.
        var otherModes = on && CombatModes.Contains(mode) ? CombatModes.Where(m => m != mode && c.ActionModes.Remove(m)).ToArray() : Array.Empty<int>();
        // changed is false when the mode was already in that state, so no message goes out for it,
        // but the creature is still marked changed.
        var changed = on ? c.ActionModes.Add(mode) : c.ActionModes.Remove(mode);
        w.MarkChanged(c);
        if (changed && on && mode == ModeDefensiveCast) NotifyMode(w, c, mode, true); // Defensive Casting's own message comes before the cancelled ones
        foreach (var other in otherModes) NotifyMode(w, c, other, false);
        // Defensive Casting's ON message was already sent above. Every other mode reports after
        // the cancelled ones, so turning Expertise on over Power Attack sends Power Attack off,
        // then Expertise on.
        if (changed && !(on && mode == ModeDefensiveCast)) NotifyMode(w, c, mode, on);
        w.System<AbilitiesFeed>().Soon(c); // toggles open no action, and don't wait a tick for the panel
    }

    /// <summary>Tells the client a mode switched, with its name and the game's message for it; a mode
    /// without a message sends an empty one.</summary>
    public static void NotifyMode(World w, Creature c, int mode, bool on)
    {
        var sid = mode switch
        {
            0 => on ? 58275 : 58276,
            1 => on ? 58277 : 58278,
            2 => on ? 58279 : 58280,
            3 => on ? 58281 : 58282,
            4 => on ? 58283 : 58284,
            6 => on ? 63811 : 63812,
            7 => on ? 63809 : 63810,
            8 => on ? 1758 : 1759,
            9 => on ? 1760 : 1761,
            10 => on ? 1766 : 1767,
            11 => on ? 3873 : 3876,
            _ => -1,
        };
        // A negative sid, as for Counterspell and any unknown mode, sends an empty message.
        w.Output?.Notify("action-mode", c, new { creature = c.Id, mode, on, name = ModeName(w, mode), feedback = sid < 0 ? "" : w.Resources.TlkString((uint)sid) });
    }

    /// <summary>A mode's name: its feat's name, Parry's skill name, else the table's own.</summary>
    static string ModeName(World w, int mode)
    {
        var m = Modes.FirstOrDefault(m => m.Type == mode);
        if (m.Bit == null) return "";
        if (m.Feat >= 0) return FeatName(w, m.Feat);
        // Parry's name comes from row 10 of skills.2da, the skill it requires; Detect and Stealth
        // use the table text.
        return mode == 2 ? Tlk(w, w.Resources.TwoDA("skills").GetInt(10, "Name", -1), m.Bit) : m.Bit;
    }

    #endregion

    #region Description

    /// <summary>Everything the abilities panel shows for one creature: its feats with remaining uses,
    /// its toggle modes, its skills, the items it can activate, and the target when the creature
    /// perceives it or holds it.</summary>
    public static object Describe(World w, Creature c, GameObject target = null)
    {
        CreatureRules.EnsureInit(w, c);
        var feats = Feats(w, c);
        var quickbar = ModeList(w, c);
        var skills = Skills(w, c);
        var items = Items(w, c);
        return new
        {
            feats,
            modes = quickbar,
            skills,
            items,
            target = target == null || !GameServer.Perceives(w, c, target)
                && !(target is Item held && w.Inventory.Owner(held) == c) ? null : DescribeTarget(w, c, target),
        };
    }

    /// <summary>The creature's clickable feats in id order, without superseded rows and mode toggles.</summary>
    static List<object> Feats(World w, Creature c)
    {
        var feats = w.Resources.TwoDA("feat");
        var rows = CreatureRules.AllFeats(w, c).ToHashSet();
        // A feat named as SUCCESSOR by another owned feat is hidden. Owning A, whose SUCCESSOR is
        // B, and also owning B lists only A.
        var successors = rows.Select(f => feats.GetInt(f, "SUCCESSOR", -1)).Where(f => f >= 0).ToHashSet();
        var list = new List<object>();
        foreach (var f in rows.Order())
        {
            if (successors.Contains(f) || ModeFeats.ContainsKey(f)) continue; // superseded copies, and modes get their own section
            if (!IsActiveFeat(w, f)) continue; // passives aren't clickable
            var uses = CreatureRules.MaxFeatUses(w, c, f);
            var left = CreatureRules.RemainingFeatUses(w, c, f);
            var spell = feats.GetInt(f, "SPELLID", -1);
            var master = feats.GetInt(f, "MASTERFEAT", -1);
            var masterfeats = w.Resources.TwoDA("masterfeats");
            list.Add(new
            {
                feat = f, name = FeatName(w, f), icon = Lower(feats.Get(f, "ICON")),
                // -1 = unlimited
                uses = uses < 0 ? -1 : left, max = uses,
                targetType = FeatTargetType(w, f), hostile = feats.GetInt(f, "HostileFeat", 0) == 1 || spell >= 0 && Spells.SpellTable.Hostile(w, spell),
                spell, master, masterName = master >= 0 ? Tlk(w, masterfeats.GetInt(master, "STRREF", -1)) : "",
                masterIcon = master >= 0 ? Lower(masterfeats.Get(master, "ICON")) : "",
                subs = SubOptions(w, f).Select(s => new { id = s.Id, name = s.Name, icon = s.Icon, targetType = s.TargetType }).ToArray(),
            });
        }
        return list;
    }

    /// <summary>The toggle modes the creature qualifies for, with whether each is on.</summary>
    static List<object> ModeList(World w, Creature c)
    {
        var feats = w.Resources.TwoDA("feat");
        var skills = w.Resources.TwoDA("skills");
        var list = new List<object>();
        foreach (var m in Modes)
        {
            // Detect has no feat, skill or class requirement, so it is always listed.
            if (!Qualifies(w, c, m)) continue;
            var name = ModeName(w, m.Type);
            var icon = "";
            if (m.Feat >= 0) icon = Lower(feats.Get(m.Feat, "ICON"));
            else if (m.Type <= 2) icon = Lower(skills.Get(m.Type == 2 ? 10 : m.Type == 1 ? 8 : 14, "Icon")); // modes without a feat take a skill's icon
            // Stealth and detect read the creature's own flags; the combat modes read ActionModes.
            var on = m.Type switch { 1 => c.StealthMode, 0 => c.DetectMode, _ => c.ActionModes.Contains(m.Type) };
            list.Add(new { mode = m.Type, name, icon, on, feat = m.Feat, combat = CombatModes.Contains(m.Type) });
        }
        return list;
    }

    /// <summary>The panel's clickable skills the creature has, with its rank, the target types and, for
    /// Disable Trap, the trap subskills.</summary>
    static List<object> Skills(World w, Creature c)
    {
        var skills = w.Resources.TwoDA("skills");
        var list = new List<object>();
        foreach (var (skill, active) in ActiveSkills.OrderBy(kv => kv.Key))
        {
            // Rows past the end of skills.2da are skipped.
            if (skill >= skills.RowCount || !CreatureRules.HasSkill(w, c, skill)) continue;
            list.Add(new
            {
                skill,
                name = Tlk(w, skills.GetInt(skill, "Name", -1), skills.Get(skill, "Label")),
                icon = Lower(skills.Get(skill, "Icon")),
                rank = CreatureRules.SkillRank(w, c, skill),
                targetType = active.Skill,
                hostile = active.Hostile,
                subs = skill == 2 ? new[]
                {
                    new { id = 0, name = "Disarm Trap", icon = "ir_dis_trap" },
                    new { id = 102, name = "Examine Trap", icon = "ir_examine" },
                    new { id = 100, name = "Flag Trap", icon = "ir_flag_trap" },
                    new { id = 101, name = "Recover Trap", icon = "ir_rec_trap" },
                } : Array.Empty<object>(),
            });
        }
        return list;
    }

    /// <summary>The subskills Disable Trap accepts: disarm, examine, flag and recover.</summary>
    static readonly int[] TrapSubSkills = { 0, 102, 100, 101 };

    /// <summary>Items with an activatable property, each with the powers it offers.</summary>
    static List<object> Items(World w, Creature c)
    {
        var inv = w.Inventory;
        var talk = w.Resources.Talk;
        var iprp = w.Resources.TwoDA("iprp_spells");
        var skillSystem = w.System<SkillSystem>();
        var list = new List<object>();
        foreach (var item in inv.AllItems(c))
        {
            if (item.IsDestroyed) continue;
            // powers stays null until the first activatable property, so an item with none is left
            // out.
            List<object> powers = null!;
            for (var i = 0; i < item.Properties.Count; i++)
            {
                var p = item.Properties[i];
                if (!p.Valid || !p.Useable || !IsActivatable(p)) continue;
                var spell = p.Type == 15 ? iprp.GetInt(p.SubType, "SpellIndex", -1) : -1;
                var name = p.Type switch
                {
                    15 => item.Identified ? Tlk(w, iprp.GetInt(p.SubType, "Name", -1), "Use") : "Use",
                    80 => "Heal",
                    55 => "Open Lock",
                    70 => "Set Trap",
                    _ => "",
                };
                powers ??= new List<object>();
                // Kit powers take their skill's target types from ActiveSkills: healer's kit 3,
                // thieves' tools 48, trap kit 49.
                powers.Add(new
                {
                    index = i,
                    key = QuickbarItemState.PowerKey(p),
                    name,
                    spell,
                    icon = spell >= 0 ? Lower(iprp.Get(p.SubType, "Icon")) : "",
                    // potions and personal spells aim at the user
                    targetType = p.Type == 15
                        ? (ItemRules.IsPotion(item.BaseItem) || spell >= 0 && Spells.SpellTable.IsPersonal(w, spell) ? TargetSelf : spell >= 0 ? SpellTargetType(w, spell) : TargetSelf)
                        : p.Type switch
                        {
                            80 => ActiveSkills[4].Skill,
                            55 => ActiveSkills[9].Skill,
                            _ => ActiveSkills[15].Skill,
                        },
                    hostile = spell >= 0 && Spells.SpellTable.Hostile(w, spell),
                    uses = UsesLeft(item, p),
                    ready = p.Type != 15 || inv.CanUseItemProperty(item, p),
                });
            }
            if (powers == null) continue;
            list.Add(new
            {
                item = item.Id, name = item.Name.Resolve(talk), icon = inv.Icon(item, c), key = QuickbarItemState.Key(item),
                stack = item.StackSize, charges = item.Charges,
                identified = item.Identified, equipped = c.Equipment.ContainsValue(item), slot = InventorySystem.SlotOf(c, item),
                usable = CanActivateFromUi(skillSystem, c, item), props = powers,
            });
        }
        return list;
    }

    /// <summary>What the panel knows about the object under the cursor: an item's icon and layout, lock
    /// and known trap state, and a creature's state and relation to the player.</summary>
    public static object? DescribeTarget(World w, Creature pc, GameObject o)
    {
        var t = o as ITrappable;
        var lock_ = o as ILockable;
        // A trap shows only once this player has detected it or it has been flagged.
        var trapKnown = t != null && t.IsTrapped && (t.Trap.DetectedBy.Contains(pc.Id) || t.Trap.Flagged);
        // Non-creatures get 50, and only a creature with reputation 10 or less counts as hostile.
        var reaction = o is Creature ? w.Factions.ReputationOf(o, pc) : 50;
        var creature = o as Creature;
        var item = o as Item;
        var slots = item == null ? 0 : w.Inventory.Rules.EquipableSlots(item.BaseItem);
        var familiar = AssociateService.Get(w, pc, 3, 1);
        return new
        {
            id = o.Id, self = o == pc,
            portrait = Portraits.ResRef(w, o),
            itemIcon = item == null ? Array.Empty<string>() : w.Inventory.Icon(item, pc), itemBase = item?.BaseItem ?? -1, itemStack = item?.StackSize ?? 0,
            itemWidth = item == null ? 0 : w.Inventory.Footprint(item).Width, itemHeight = item == null ? 0 : w.Inventory.Footprint(item).Height,
            equipGround = item != null && slots != 0, equipOffhand = item != null && (slots & 48) == 48 && !w.Inventory.Rules.IsTwoHanded(item.BaseItem, pc.Size),
            locked = lock_?.IsLocked ?? false, lockable = lock_?.Lock.Lockable ?? false, keyRequired = lock_?.KeyRequiredFlag ?? false,
            trapped = trapKnown, trapRecoverable = trapKnown && t!.Trap.Recoverable, trapDisarmable = trapKnown && t!.Trap.Disarmable,
            hasInventory = o is Placeable { HasInventory: true },
            dead = creature?.IsDead ?? false, hostile = creature != null && reaction <= 10,
            injured = creature != null && creature.CurrentHitPoints < creature.MaxHitPoints,
            diseased = creature is { Race: 8 or 9 or 19 },
            pc = creature?.IsPC ?? false,
            associate = creature != null && creature != pc && creature.Master != 0x7F000000u && AssociateService.CommandableBy(w, pc, creature),
            associateType = creature != null && creature != pc && creature.Master != 0x7F000000u && AssociateService.CommandableBy(w, pc, creature) ? creature.AssociateType : 0,
            party = creature is { IsPC: true } && creature != pc ? PartyService.Of(w).Facts(pc, creature) : null,
            plot = o.Plot,
            canPossessFamiliar = familiar != null && (o == pc || o == familiar) && FamiliarPossession.CanPossess(w, pc, familiar),
            familiar = AssociateService.Get(w, pc, 3, 1)?.Id ?? 0x7F000000u,
            canUnpossessFamiliar = o == pc && pc.Player?.FamiliarMaster != null,
            canCancelPolymorph = o == pc && CancellablePolymorph(w, pc) != null,
        };
    }

    #endregion

    /// <summary>Feats that need a click: attack feats, and feats that cast a spell.</summary>
    public static bool IsActiveFeat(World w, int feat)
    {
        if (feat < 0) return false;
        if (Combat.CombatSystem.IsAttackFeat(feat)) return true;
        var feats = w.Resources.TwoDA("feat");
        // Ids past the end of feat.2da count as passive.
        return feat < feats.RowCount && feats.GetInt(feat, "SPELLID", -1) >= 0;
    }

    /// <summary>A mode's requirements: its feat, its skill, and for Defensive Casting a spell-caster class.</summary>
    static bool Qualifies(World w, Creature c, (int Type, int Feat, int Skill, bool Epic, string Bit) m)
    {
        if (m.Feat >= 0 && !CreatureRules.OwnsFeat(w, c, m.Feat)) return false;
        if (m.Skill >= 0 && !CreatureRules.HasSkill(w, c, m.Skill)) return false;
        // Any class with at least one level that casts spells qualifies for Defensive Casting.
        if (m.Epic && !c.Classes.Any(cl => cl.Level > 0 && CreatureRules.IsSpellCaster(w, cl.Class))) return false;
        return true;
    }

    /// <summary>Whether the skill system lets the creature activate the item from the panel.</summary>
    static bool CanActivateFromUi(SkillSystem skills, Creature c, Item item) => skills.CanActivateSpellItem(c, item);

    /// <summary>The item properties the panel activates.</summary>
    internal static bool IsActivatable(ItemProperty p)
    {
        return p.Type is 15 or 55 or 70 or 80; // cast spell, thieves' tools, trap kit, healer's kit
    }

    /// <summary>Uses the button shows: the stack for kits and tools, the uses left today, or the charges
    /// over the spell's charge cost; -1 when there's no limit to show.</summary>
    static int UsesLeft(Item item, ItemProperty p)
    {
        if (p.Type != 15) return p.Type is 80 or 70 or 55 ? item.StackSize : -1;
        var perDay = InventorySystem.MaxUsesPerDay(p);
        // A per-day limit wins over charges, with the stored uses capped at the day's maximum.
        if (perDay > 0) return Math.Min(p.UsesPerDay, perDay);
        // CostTable 3 with value 1 counts the stack. Values 2 to 6 divide the charges by 7 minus
        // the value, in whole numbers: 10 charges at value 4 show 10 / 3 = 3, and value 6 shows
        // the charges as they are.
        return p.CostTable == 3 && p.CostTableValue == 1 ? item.StackSize
            : p.CostTable == 3 && p.CostTableValue is >= 2 and <= 6 ? item.Charges / (7 - p.CostTableValue)
            : -1;
    }

    /// <summary>A feat's sub-options, resolved to names and icons: two fixed choices for feat 5, else the
    /// subradial spells of the feat's spell.</summary>
    public static List<(int Id, string Name, string Icon, int TargetType)> SubOptions(World w, int feat)
    {
        var list = new List<(int, string, string, int)>();
        if (feat == 5)
        {
            list.Add((1, "Leg", "", 2));
            list.Add((2, "Arm", "", 2));
            return list;
        }
        var spells = Spells.SpellTable.Table(w);
        var spell = w.Resources.TwoDA("feat").GetInt(feat, "SPELLID", -1);
        if (spell < 0) return list;
        // Only SubRadSpell1 to SubRadSpell5 are read; zero, negative and unknown spell ids are
        // skipped.
        for (var i = 1; i <= 5; i++)
        {
            var s = spells.GetInt(spell, "SubRadSpell" + i, -1);
            if (s <= 0 || !Spells.SpellTable.Exists(w, s)) continue;
            list.Add((s, Tlk(w, spells.GetInt(s, "Name", -1), spells.Get(s, "Label")),
                Lower(spells.Get(s, "IconResRef")), SpellTargetType(w, s)));
        }
        return list;
    }

    /// <summary>How a feat aims: attack feats at a creature, TARGETSELF rows at the user, else by the
    /// spell's own targets field.</summary>
    static int FeatTargetType(World w, int feat)
    {
        var feats = w.Resources.TwoDA("feat");
        if (Combat.CombatSystem.IsAttackFeat(feat)) return TargetCreature;
        // A TARGETSELF of 1 overrides the spell's own target field.
        if (feats.GetInt(feat, "TARGETSELF", 0) == 1) return TargetSelf;
        var spell = feats.GetInt(feat, "SPELLID", -1);
        return spell >= 0 ? SpellTargetType(w, spell) : TargetSelf;
    }

    /// <summary>spells.2da's TargetType column is hexadecimal text ("0x1F").</summary>
    public static int SpellTargetType(World w, int spell)
    {
        var raw = Spells.SpellTable.Table(w).Get(spell, "TargetType");
        // NumberStyles.HexNumber rejects a "0x" prefix, so it is cut first. "0x1F" then parses to
        // 31 = self, creature, ground, item and door.
        if (raw.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) raw = raw[2..];
        // Text that still fails to parse, including an empty cell, aims at the user.
        return int.TryParse(raw, System.Globalization.NumberStyles.HexNumber, null, out var v) ? v : TargetSelf;
    }

    static bool Accepts(int types, GameObject o, Creature pc) => o switch
    {
        _ when o == pc => (types & (TargetSelf | TargetCreature)) != 0,
        Creature => (types & TargetCreature) != 0,
        Door => (types & TargetDoor) != 0,
        Placeable => (types & TargetPlaceable) != 0,
        Trigger => (types & TargetTrigger) != 0,
        Item => (types & TargetItem) != 0,
        _ => false,
    };

    /// <summary>The click's object or ground point. An object must be in the player's area; an item may
    /// also be one the player holds.</summary>
    static bool Aim(Request r, out uint target, out Location location)
    {
        target = 0x7F000000u;
        location = Location.Invalid;
        var o = r.World.Get(r.Id("target"));
        if (o != null)
        {
            // A held item counts when it lies in the player's area or the player owns it. The null
            // check stops two objects with no area from matching.
            bool visible = o is Item held ? held.Area == r.Player.Area && held.Area != null || r.Owns(held) : o.Area == r.Player.Area;
            if (!visible) return false;
            target = o.Id;
            return true;
        }
        // Area is set here, because every caller returns early when the player has no area.
        if (r.Element("pos") != null) { location = new Location(r.Player.Area!.Id, r.Vec("pos"), 0f); return true; }
        target = r.Player.Id; // nothing clicked: the player
        return true;
    }

    /// <summary>
    /// The first match in AllItems order wins.
    /// </summary>
    static Item? FirstWith(World w, Creature c, int propertyType) =>
        w.Inventory.AllItems(c).FirstOrDefault(i => !i.IsDestroyed && i.Properties.Any(p => p.Valid && p.Type == propertyType));

    #region Names

    static string FeatName(World w, int feat)
    {
        var f = w.Resources.TwoDA("feat");
        return Tlk(w, f.GetInt(feat, "FEAT", -1), f.Get(feat, "LABEL"));
    }

    static string Tlk(World w, int strref, string fallback = "")
    {
        // Negative strrefs and empty strings both give the fallback.
        if (strref < 0) return fallback;
        var s = w.Resources.TlkString((uint)strref);
        return s.Length > 0 ? s : fallback;
    }

    static string Lower(string s) => s.ToLowerInvariant();

    #endregion
}
