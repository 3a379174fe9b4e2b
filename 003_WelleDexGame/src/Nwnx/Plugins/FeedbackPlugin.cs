using System.Runtime.CompilerServices;
using WelleDex.Game.Objects;
using WelleDex.Game.Players;

namespace WelleDex.Game.Nwnx.Plugins;

/// <summary>
/// NWNX_Feedback: hiding of feedback and combat-log messages, globally or per player, with a per-type
/// whitelist mode in which messages are hidden unless explicitly shown.
/// </summary>
public static class FeedbackPlugin
{
    private const string P = "Feedback";
    public const int Feedback = 0;
    public const int CombatLog = 1;
    public const int Journal = 2;
    /// <summary>
    /// Keyed by the world's NwnxRegistry instance rather than by World.
    /// </summary>
    private static readonly ConditionalWeakTable<NwnxRegistry, FeedbackState> _state = new();

    private static FeedbackState State(World w) => _state.GetValue(w.System<NwnxRegistry>(), _ => new FeedbackState());

    private sealed class FeedbackState
    {
        /// <summary>Key = (customMessageType, message).</summary>
        public readonly Dictionary<(int, int), bool> Global = new();
        /// <summary>Key = (oid, customMessageType, message).</summary>
        public readonly Dictionary<(uint, int, int), bool> Personal = new();
        /// <summary>Whitelist mode per customMessageType.</summary>
        public readonly bool[] Whitelist = new bool[3];
    }

    /// <summary>Whether a message routed with <paramref name="type"/> to <paramref name="pc"/> is hidden: a
    /// personal setting wins over a global one, and without either the whitelist mode decides.</summary>
    public static bool Hidden(World world, Creature pc, int type, int message)
    {
        FeedbackState st = State(world);
        // Fast path: with nothing set and whitelist mode off, every message shows.
        if (st.Global.Count == 0 && st.Personal.Count == 0 && !st.Whitelist[type]) return false;
        // Personal settings are keyed on the session's player creature, not on a possessed body.
        uint subject = (FamiliarPossession.SessionOf(pc)?.PlayerCreature ?? pc).Id;
        // Personal beats global, and an explicit false shows the message even under a global hide
        // or whitelist mode.
        if (st.Personal.TryGetValue((subject, type, message), out bool ph)) return ph;
        if (st.Global.TryGetValue((type, message), out bool gh)) return gh;
        // In whitelist mode a message is hidden unless set to false. E.g. with CombatLog mode on
        // and Global[(1, 5)] = false, only message 5 shows.
        return st.Whitelist[type];
    }

    /// <summary>Whether either the combat-log message or, when given, the feedback message is hidden.</summary>
    public static bool Hides(World world, Creature pc, int combatLog, int message) =>
        Hidden(world, pc, FeedbackPlugin.CombatLog, combatLog)
        || (message >= 0 && Hidden(world, pc, FeedbackPlugin.Feedback, message));

    /// <summary>Feedback / SetMessageHidden — globally for an invalid object, otherwise for that object.</summary>
    [NwnxFunc(P, "SetMessageHidden")]
    private static void SetHidden(NwnxCall n)
    {
        uint oid = n.PopObjectId();
        int customType = n.PopInt();
        int message = n.PopInt();
        // Hide false is stored as an explicit "shown", which differs from having no entry.
        bool hide = n.PopInt() != 0;
        // Out-of-range types are dropped silently.
        if (customType is not (>= 0 and <= 2)) return;
        FeedbackState st = State(n.World);
        if (oid == 0x7F000000u)
        {
            st.Global[(customType, message)] = hide;
        }
        else if (n.World.Get(oid) != null)
        {
            st.Personal[(oid, customType, message)] = hide;
        }
    }

    /// <summary>Feedback / GetMessageHidden — a personal query answers -1 when nothing is set.</summary>
    [NwnxFunc(P, "GetMessageHidden")]
    private static void GetHidden(NwnxCall n)
    {
        uint oid = n.PopObjectId();
        int customType = n.PopInt();
        int message = n.PopInt();
        FeedbackState st = State(n.World);
        if (oid == 0x7F000000u)
        {
            // The global query answers 0 for both "unset" and "set to shown".
            n.Push(st.Global.TryGetValue((customType, message), out bool g) && g ? 1 : 0);
            return;
        }
        n.Push(st.Personal.TryGetValue((oid, customType, message), out bool hidden) ? hidden ? 1 : 0 : -1);
    }

    /// <summary>Feedback / SetFeedbackMode — switches whitelist mode for feedback or combat-log messages.</summary>
    [NwnxFunc(P, "SetFeedbackMode")]
    private static void SetMode(NwnxCall n)
    {
        int mode = n.PopInt();
        bool on = n.PopInt() != 0;
        // Only Feedback and CombatLog take whitelist mode here. Other modes are ignored.
        if (mode is >= 0 and <= 1) State(n.World).Whitelist[mode] = on;
    }
}
