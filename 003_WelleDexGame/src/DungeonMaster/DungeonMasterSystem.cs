using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using WelleDex.Game.Areas;
using WelleDex.Game.Nwnx.Plugins;
using WelleDex.Game.Objects;
using WelleDex.Net;

namespace WelleDex.Game.DungeonMaster;

/// <summary>
/// The DM's way around the game: possessing a creature, hiding, and the limbo where
/// things sit until they're wanted again. A DM avatar is a normal Creature with DMOwner set.
/// </summary>
public sealed partial class DungeonMasterSystem : IWorldSystem
{
    readonly World _world;

    public Palettes Palettes { get; }

    public int Order => 50;

    readonly HashSet<PlayerSession> _muted = new HashSet<PlayerSession>();
    readonly List<uint> _limbo = new List<uint>();

    public DungeonMasterSystem(World world)
    {
        _world = world;
        Palettes = new Palettes(world);
        // The system listens for removals so it can give a DM back the avatar when a possessed
        // creature is destroyed.
        world.ObjectRemoved += OnRemoved;
    }

    /// <summary>The server's sessions. Null when the requests ran in-process.</summary>
    GameServer Server => _world.Output as GameServer;

    /// <summary>
    /// This is empty when the output is not a GameServer.
    /// </summary>
    public IEnumerable<PlayerSession> DMSessions => Server?.Sessions.Where(s => s.IsDM) ?? Enumerable.Empty<PlayerSession>();

    /// <summary>
    /// Whether the given DM password is accepted: an empty server password lets anyone in,
    /// a missing one no one, otherwise it must match exactly.
    /// </summary>
    public static bool PasswordAccepted(string serverPassword, string given)
        => serverPassword is not null && (serverPassword.Length == 0
            || string.Equals(serverPassword, given, System.StringComparison.Ordinal));

    /// <summary>
    /// Marks a creature as a DM's avatar: hidden, plot and immortal, with a default look
    /// and name when its blueprint gave none.
    /// </summary>
    public void MakeAvatar(PlayerSession s, Objects.Creature c)
    {
        // The avatar starts hidden, and plot plus immortal keep it out of harm.
        c.DMOwner = s;
        c.DMHidden = true;
        c.Plot = true;
        c.IsImmortal = true;
        // Default appearance only when the blueprint gave nothing.
        if (c.Template.Fields.Count == 0)
        {
            c.AppearanceType = 6;
            for (int i = 0; i < c.BodyParts.Length; i++) c.BodyParts[i] = 1;
            // Even then a non-empty name is kept.
            if (c.Name.FirstString.Length == 0) c.Name = new Aurora.Formats.LocString("Dungeon Master");
        }
    }

    /// <summary>The creature a session currently drives (its avatar, possessed or not).</summary>
    public Objects.Creature Avatar(PlayerSession s)
        => s.Creature is not null && s.Creature.DMOwner == s
            ? s.Creature
            : s.Creature is { DMPossessor: not 0x7f00_0000 } c && _world.Get<Objects.Creature>(c.DMPossessor) is { } owned
                ? owned : null;

    /// <summary>
    /// Hides a DM's avatar or makes it visible again, with the DISAPPEAR / APPEAR events
    /// around the change.
    /// </summary>
    public void SetHidden(PlayerSession s, bool hidden)
    {
        var a = Avatar(s);
        // Nothing happens when the state already matches, so no events fire.
        if (a is null || a.DMHidden == hidden) return;
        var evt = hidden ? "DISAPPEAR" : "APPEAR";
        // A BEFORE handler can cancel; the hidden flag is then left unchanged and no AFTER event
        // fires.
        if (Before(a, evt, new Dictionary<string, string>())) return;
        a.DMHidden = hidden;
        _world.MarkChanged(a);
        After(a, evt, new Dictionary<string, string>());
        NotifyState(s);
    }

    /// <summary>What the DM panel is showing about whoever it is driving.</summary>
    public void NotifyState(PlayerSession s)
    {
        if (!s.IsDM || s.Creature is null) return;
        var avatar = Avatar(s);
        // Whenever the session drives something other than the avatar, that creature is reported
        // as possessed.
        var possessed = s.Creature is not null && s.Creature != avatar ? s.Creature : null;
        // 0x7f00_0000 is sent for a missing avatar or possessed creature. Hidden is reported as
        // true when there is no avatar.
        _world.Output?.Notify("dm-state", s.Creature, new
        {
            dm = true,
            avatar = avatar?.Id ?? 0x7f00_0000u,
            possessed = possessed?.Id ?? 0x7f00_0000u,
            possessedName = possessed?.Name.Resolve(_world.Resources.Talk) ?? "",
            hidden = avatar?.DMHidden ?? true,
        }, s.Creature);
    }
}
