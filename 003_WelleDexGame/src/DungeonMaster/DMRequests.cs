/*
 * Handles the DM panel's client requests. Each request handler first checks through Dm that the
 * sender is a DM, then reads its arguments from the Request. It hands the work to
 * DungeonMasterSystem, DMCreator or DMActions and answers with a Notify or chat message addressed
 * only to the requesting player. Action is the hub: after a successful action it resends the
 * Examine panel and, for limbo moves, the SendLimbo list. Players reads the server's session list,
 * so it answers only when the world's output is a GameServer.
 */
using System;
using System.Linq;
using System.Numerics;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;
using WelleDex.Game.Requests;
using WelleDex.Game.Rules;

namespace WelleDex.Game.DungeonMaster;

/// <summary>
/// Request handlers the DM panel sends. Every one of them re-checks IsDM before doing
/// anything: the server doesn't trust the client.
/// </summary>
public static class DMRequests
{
    /// <summary>The DM session, or null.</summary>
    static PlayerSession Dm(Request r)
    {
        // r.Player.Player is the session behind the requesting creature. The property pattern
        // gives null both when there is no session and when IsDM is false, so callers test a
        // single value.
        var s = r.Player.Player;
        return s is { IsDM: true } ? s : null;
    }

    /// <summary>
    /// Fetches the system from the world on every call; nothing is cached in this class.
    /// </summary>
    static DungeonMasterSystem DM(Request r) => r.World.System<DungeonMasterSystem>();

    /// <summary>The whole palette tree of one kind in one request.</summary>
    [ClientRequest("dm-palette")]
    static void Palette(Request r)
    {
        if (Dm(r) is null) return;
        // An unknown kind gives a null palette, and the request is then dropped without any reply.
        var p = Palettes.Kind(r.Str("kind"));
        if (p is null) return;

        // A local recursive converter. Blueprint leaves become {n, r, cr, faction} and folders
        // become {n, c} with their children converted the same way. The cast to object is needed
        // because the two anonymous types differ.
        object Node(PaletteNode n) => n.IsBlueprint
            ? (object)new { n = n.Name, r = n.ResRef, cr = n.CR, faction = n.Faction }
            : new { n = n.Name, c = n.Children.Select(Node).ToList() };

        var tree = DM(r).Palettes.Tree(p);
        // Output is null when nothing is attached, and then no reply is sent. The last argument
        // addresses the tree to the requesting player alone.
        r.World.Output?.Notify("dm-palette", r.Player, new { kind = p.Key, title = p.Title, tree = tree.Select(Node).ToList() }, r.Player);
    }

    [ClientRequest("dm-spawn")]
    static void Spawn(Request r)
    {
        var s = Dm(r);
        if (s is null) return;
        var area = r.Player.Area;
        if (area is null) return;
        // The clicked point; its height is pulled to the walkmesh ground only when it is off by
        // more than 1.5.
        var pos = r.Vec("pos");
        // Put on the ground when the click was well above or below it.
        if (area.Walkmesh.HighestGround(pos.X, pos.Y) is { } ground && MathF.Abs(ground - pos.Z) > 1.5f)
            pos.Z = ground;
        // The optional container to spawn into. An id that names nothing gives null, and that null
        // is passed to DMCreator.Spawn as it is.
        var into = r.World.Get(r.Id("into"));
        // Facing arrives in degrees and is converted to radians, defaulting to 0. For example, 90
        // becomes 90 × π / 180 ≈ 1.571.
        var made = DMCreator.Spawn(r.World, s, r.Str("kind"), r.Str("resref"), area, pos,
            r.Float("facing", 0f) * MathF.PI / 180f, into);
        // Reports success with the spawned object's resolved name, or failure with the requested
        // resref, as a chat message to the DM.
        r.World.Output?.SendMessage(r.Player, made is not null
            ? $"Created {made.Name.Resolve(r.World.Resources.Talk)} ({r.Str("resref")})."
            : $"Could not create {r.Str("resref")}.");
    }

    [ClientRequest("dm-action")]
    static void Action(Request r)
    {
        var s = Dm(r);
        if (s is null) return;
        var w = r.World;
        var target = w.Get(r.Id("target"));
        var area = r.Player.Area;
        // Each case is guarded on the input it needs. A missing target or area falls through to _
        // => false, so done stays false and nothing is resent. take-item is keyed on the "item" id
        // rather than the target, and vfx, set-time, unpossess, appear and disappear need neither.
        bool done = r.Str("action") switch
        {
            "heal" when target is not null => DMActions.Heal(w, s, target),
            "kill" when target is not null => DMActions.Kill(w, s, target),
            "invulnerable" when target is not null => DMActions.ToggleInvulnerable(w, s, target),
            "immortal" when target is not null => DMActions.ToggleImmortal(w, s, target),
            "ai" when target is not null => DMActions.ToggleAI(w, s, target),
            "rest" when target is not null => DMActions.ForceRest(w, s, target),
            "limbo" when target is not null => DMActions.Limbo(w, s, target),
            "lock" when target is not null => DMActions.ToggleLock(w, s, target),
            "destroy" when target is not null => DMActions.Destroy(w, s, target),
            "goto" when target is not null => DMActions.JumpTo(w, s, target),
            "summon" when target is not null => DMActions.JumpHere(w, s, target),
            "jump-point" when area is not null => DMActions.JumpToPoint(w, s, area, r.Vec("pos")),
            "jump-all" when area is not null => DMActions.JumpAllPlayers(w, s, area, r.Vec("pos")),
            "give-xp" when target is not null => DMActions.GiveXP(w, s, target, r.Int("amount")),
            "give-level" when target is not null => DMActions.GiveLevel(w, s, target, r.Int("amount", 1)),
            "give-gold" when target is not null => DMActions.GiveGold(w, s, target, r.Int("amount")),
            "give-item" when target is not null => DMActions.GiveItem(w, s, target, r.Str("resref")) is not null,
            "take-item" when r.Id("item") is var id && w.Get<Item>(id) is { } item => DMActions.TakeItem(w, s, item),
            "vfx" => DMActions.Vfx(w, s, target, area, r.Vec("pos"), r.Int("value", -1)),
            "possess" when target is Creature c => DM(r).Possess(s, c),
            "unpossess" => Unpossess(r, s),
            "appear" => Hidden(r, s, false),
            "disappear" => Hidden(r, s, true),
            "mute" when target is Creature c => DMActions.SetMuted(w, s, c, true),
            "unmute" when target is Creature c => DMActions.SetMuted(w, s, c, false),
            "boot" when target is Creature c => DMActions.Boot(w, s, c, r.Str("reason")),
            "set-time" => DMActions.SetTime(w, s, r.Int("value"), r.Int("minute")),
            "set-weather" when area is not null => DMActions.SetWeather(w, s, area, r.Int("value", -1)),
            "from-limbo" when area is not null => DM(r).FromLimbo(r.Id("target"),
                new Location(area.Id, r.Vec("pos") != Vector3.Zero ? r.Vec("pos") : r.Player.Position + new Vector3(1.5f, 0f, 0f),
                    r.Player.FacingDegrees)),
            _ => false,
        };
        // Whatever the DM just did, the panel of the thing is what they are working with:
        // send it again.
        if (done && target is not null && r.Str("action") is not ("destroy" or "limbo")) Examine(w, r.Player, target, true);
        // Entering or leaving limbo changes DungeonMasterSystem's limbo list, so the list is sent
        // again to keep the panel in step.
        if (done && r.Str("action") is "limbo" or "from-limbo") SendLimbo(r);
    }

    /// <summary>Releases the possessed creature and gives the DM the avatar back.</summary>
    static bool Unpossess(Request r, PlayerSession s)
    {
        // DungeonMasterSystem.Unpossess returns nothing, so this wrapper reports true for the
        // switch even when nothing was possessed.
        r.World.System<DungeonMasterSystem>().Unpossess(s);
        return true;
    }

    static bool Hidden(Request r, PlayerSession s, bool hidden)
    {
        // SetHidden may change nothing, either because the avatar is already in that state or
        // because a BEFORE handler skipped it. True is still reported so the panel refresh runs.
        r.World.System<DungeonMasterSystem>().SetHidden(s, hidden);
        return true;
    }

    [ClientRequest("dm-examine")]
    static void ExamineRequest(Request r)
    {
        if (Dm(r) is null) return;
        if (r.World.Get(r.Id("target")) is not { } o) return;
        // Passes quiet as false, whereas the refresh after an action passes true; the flag is
        // forwarded to the client unchanged.
        Examine(r.World, r.Player, o, false);
    }

    static void Examine(World w, Objects.Creature dm, GameObject o, bool quiet)
    {
        var talk = w.Resources.Talk;
        var lines = new System.Collections.Generic.List<string>();
        var items = new System.Collections.Generic.List<object>();

        // The id is printed in hex, the same form Hex uses for the NWNX event arguments.
        lines.Add($"Tag: {o.Tag}   ResRef: {o.ResRef}   Id: {o.Id:x}");
        // "(limbo)" is shown when the object has no area, which is the state SendToLimbo leaves a
        // creature in.
        lines.Add($"Area: {o.Area?.Name.Resolve(talk) ?? "(limbo)"}   Position: {o.Position.X:0.0}, {o.Position.Y:0.0}, {o.Position.Z:0.0}");

        if (o is Objects.Creature c)
        {
            // Initialises the creature's rules data before any of the derived stats below are
            // read.
            CreatureRules.EnsureInit(w, c);
            var classes = w.Resources.TwoDA("classes");
            // Each class id selects a row of the classes 2DA. Its Name column is a talk-table
            // index, resolved and followed by the level, and the entries are joined with " / ".
            var cls = string.Join(" / ", c.Classes.Select(x => $"{w.Resources.TlkString((uint)classes.GetInt(x.Class, "Name"))} {x.Level}"));
            lines.Add($"Level {c.TotalLevel}: {cls}");
            lines.Add($"HP {c.CurrentHitPoints}/{c.MaxHitPoints}   AC {CreatureRules.ArmorClass(w, c).Total}   BAB {CreatureRules.BaseAttackBonus(w, c)}   CR {c.ChallengeRating:0.#}");
            var abil = new[] { "STR", "DEX", "CON", "INT", "WIS", "CHA" };
            // Relies on the Ability enum running Strength onward in the same order as the STR…CHA
            // labels, since the index i is added to Strength.
            lines.Add(string.Join("  ", abil.Select((a, i) => $"{a} {CreatureRules.AbilityScore(w, c, CreatureRules.Ability.Strength + i)}")));
            lines.Add($"Fort {CreatureRules.SavingThrow(w, c, CreatureRules.SaveType.Fortitude)}  Ref {CreatureRules.SavingThrow(w, c, CreatureRules.SaveType.Reflex)}  Will {CreatureRules.SavingThrow(w, c, CreatureRules.SaveType.Will)}");
            lines.Add($"Alignment {c.LawfulChaotic}/{c.GoodEvil}   Faction {c.Faction}   XP {c.Experience:N0}   Gold {c.Gold:N0}");

            var flags = new System.Collections.Generic.List<string>();
            if (c.Plot) flags.Add("invulnerable");
            if (c.IsImmortal) flags.Add("immortal");
            if (c.IsDead) flags.Add("dead");
            if (c.DMAIOff) flags.Add("AI off");
            if (c.IsDMPossessed) flags.Add("possessed");
            // DMOwner marks a DM avatar, and DMHidden says whether it is currently hidden.
            if (c.DMOwner is not null) flags.Add(c.DMHidden ? "DM (hidden)" : "DM (visible)");
            // Player-driven creatures show the player name and whether the DM system has muted
            // that session.
            if (c.Player is { } p) flags.Add($"player '{p.PlayerName}'" + (w.System<DungeonMasterSystem>().IsMuted(p) ? " (muted)" : ""));
            if (c.StealthMode) flags.Add("stealth");
            if (flags.Count > 0) lines.Add("Flags: " + string.Join(", ", flags));
        }
        else
        {
            // Non-creatures show hit points only when their maximum is above zero.
            if (HitPoints.Maximum(o) is var max && max > 0) lines.Add($"HP {HitPoints.Current(o)}/{max}");
            var locked = o is Door { Locked: true } or Placeable { Locked: true };
            // For an object that is neither plot nor a door or placeable, this adds an empty line.
            lines.Add($"{(o.Plot ? "Plot  " : "")}{(locked ? "Locked" : o is Door or Placeable ? "Unlocked" : "")}");
        }

        // What is in it, with ids so the items can be acted on.
        if (w.Inventory.HasInventory(o))
            foreach (var i in w.Inventory.AllItems(o))
                items.Add(new { id = i.Id, name = i.Name.Resolve(talk), stack = i.StackSize, icon = w.Inventory.Icon(i, null) });

        // At most 40 ints, 40 strings and 20 floats are listed; any further locals are left out.
        foreach (var kv in o.Locals.Ints.Take(40)) lines.Add($"int {kv.Key} = {kv.Value}");
        foreach (var kv in o.Locals.Strings.Take(40)) lines.Add($"string {kv.Key} = \"{kv.Value}\"");
        foreach (var kv in o.Locals.Floats.Take(20)) lines.Add($"float {kv.Key} = {kv.Value}");

        // The panel data is about o but addressed to the DM. immortal and aioff are false for
        // anything that is not a creature.
        w.Output?.Notify("dm-examine", o, new
        {
            target = o.Id,
            kind = o.Type.ToString().ToLowerInvariant(),
            name = o.Name.Resolve(talk),
            lines,
            items,
            quiet,
            plot = o.Plot,
            immortal = (o as Objects.Creature)?.IsImmortal == true,
            aioff = (o as Objects.Creature)?.DMAIOff == true,
        }, dm);
    }

    [ClientRequest("dm-limbo")]
    static void LimboRequest(Request r)
    {
        if (Dm(r) is null) return;
        SendLimbo(r);
    }

    static void SendLimbo(Request r)
    {
        var talk = r.World.Resources.Talk;
        // Limbo ids that no longer resolve to an object are skipped here, not removed from the
        // list.
        var list = r.World.System<DungeonMasterSystem>().Limbo
            .Select(id => r.World.Get(id))
            .Where(o => o is not null)
            .Select(o => new { id = o.Id, name = o.Name.Resolve(talk) })
            .ToList();
        r.World.Output?.Notify("dm-limbo", r.Player, new { creatures = list }, r.Player);
    }

    /// <summary>Who is in the game, for the jump lists.</summary>
    [ClientRequest("dm-players")]
    static void Players(Request r)
    {
        if (Dm(r) is null) return;
        // Without a GameServer there is no session list, so the request goes unanswered.
        if (r.World.Output is not GameServer server) return;
        var talk = r.World.Resources.Talk;
        var dms = r.World.System<DungeonMasterSystem>();
        // Sessions without a creature are left out. The area is an empty string when the session
        // has none, and DMs are listed with dm set.
        var players = server.Sessions.Where(s => s.Creature is not null).Select(s => new
        {
            id = s.Creature.Id,
            name = s.Creature.Name.Resolve(talk),
            player = s.PlayerName,
            area = s.Area?.Name.Resolve(talk) ?? "",
            dm = s.IsDM,
            muted = dms.IsMuted(s),
        }).ToList();
        r.World.Output?.Notify("dm-players", r.Player, new { players }, r.Player);
    }
}
