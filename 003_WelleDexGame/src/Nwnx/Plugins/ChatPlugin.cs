/*
 * Routes NWNX chat calls: scripts send messages, register one chat hook script, read or suppress
 * the current chat event, and set hearing distances. Each World has its own ChatState, found
 * through its NwnxRegistry and created on first use. Intercept puts channel, message, sender and
 * target into a new EventContext and runs the hook on it. The hook reads those keys back through
 * the GetChannel, GetMessage, GetSender and GetTarget functions. SendMessage calls Intercept
 * before it delivers a message to players or speaks it in-world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using WelleDex.Game.Objects;
using WelleDex.Game.Players;
using WelleDex.Game.Scripting;
using WelleDex.Net;

namespace WelleDex.Game.Nwnx.Plugins;

public static class ChatPlugin
{
    // NWScript NWNX_CHAT_CHANNEL_* values.
    public const int PlayerTalk = 1, PlayerShout = 2, PlayerWhisper = 3,
        PlayerTell = 4, ServerMessage = 5, PlayerParty = 6,
        SilentTalk = 13, PlayerDM = 14, DMTalk = 17, DMShout = 18,
        DMWhisper = 19, DMTell = 20, DMParty = 22, DMDM = 30;
    /// <summary>
    /// Intercept writes these event keys, the Get functions read them, and SkipMessage writes the
    /// skip key.
    /// </summary>
    private const string P = "Chat", KeySkip = "nwnx:chat:skip",
        KeyChannel = "nwnx:chat:channel", KeyMessage = "nwnx:chat:message",
        KeySender = "nwnx:chat:sender", KeyTarget = "nwnx:chat:target";
    /// <summary>
    /// Stored as the sender or target id when that object is null.
    /// </summary>
    private const uint OBJECT_INVALID = 0x7F000000;

    private sealed class ChatState
    {
        /// <summary>
        /// An empty script means no hook, so Intercept returns false and never suppresses.
        /// </summary>
        public string Script = Environment.GetEnvironmentVariable("NWNX_CHAT_CHAT_SCRIPT") ?? "";
        /// <summary>
        /// Set only while the hook runs, so messages sent from inside the hook skip the hook.
        /// </summary>
        public bool Running;
        /// <summary>
        /// Defaults for each channel; any channel not listed here has a distance of 0.
        /// </summary>
        public readonly Dictionary<int, float> Distances = new()
        {
            [PlayerTalk] = 20f, [PlayerWhisper] = 3,
            [DMTalk] = 20, [DMWhisper] = 3,
        };
        /// <summary>
        /// Keyed by (listener id, channel). SetDistance adds entries only for player creatures.
        /// </summary>
        public readonly Dictionary<(uint, int), float> Personal = new();
    }

    /// <summary>
    /// Ties one state to each registry, and the table does not keep the registry alive.
    /// </summary>
    private static readonly ConditionalWeakTable<NwnxRegistry, ChatState> _state = new();

    private static ChatState State(World w) => _state.GetValue(w.System<NwnxRegistry>(), _ =>
    {
        var st = new ChatState();
        // A removed object's personal hearing distances go with it.
        w.ObjectRemoved += o =>
        {
            // The handler is added once, when the state is created.
            if (st.Personal.Count == 0) return;
            // ToList copies the keys first, since removing from the dictionary while enumerating
            // its keys would throw.
            foreach (var key in st.Personal.Keys.Where(k => k.Item1 == o.Id).ToList()) st.Personal.Remove(key);
        };
        return st;
    });

    /// <summary>Talk volume &gt; NWNX chat channel, partitioned by the dm flag.</summary>
    public static int Channel(int volume, bool dm = false) => volume switch
    {
        1 => dm ? DMWhisper : PlayerWhisper,
        2 => dm ? DMShout : PlayerShout,
        3 => SilentTalk,
        4 => PlayerDM,
        5 => dm ? DMParty : PlayerParty,
        6 => dm ? DMTell : PlayerTell,
        _ => dm ? DMTalk : PlayerTalk,
    };

    /// <summary>Runs the configured chat hook end to end; true suppresses delivery.
    /// Re-entrant sends from inside the hook deliver unhooked.</summary>
    public static bool Intercept(World world, int channel, string message,
        GameObject? sender, GameObject? target = null)
    {
        var state = State(world);
        // With no script, a hook already running, or no script host, the message is not hooked.
        if (state.Script.Length == 0 || state.Running || world.Scripts == null) return false;
        var ev = new EventContext()
            .Set(KeyChannel, channel).Set(KeyMessage, message)
            .Set(KeySender, sender?.Id ?? OBJECT_INVALID)
            .Set(KeyTarget, target?.Id ?? OBJECT_INVALID);
        // The finally clears the flag even if the script throws, so later messages are hooked
        // again.
        state.Running = true;
        try { world.Scripts.Run(state.Script, sender?.Id ?? OBJECT_INVALID, ev); }
        finally { state.Running = false; }
        // The hook suppresses delivery by setting the skip key to nonzero, as SkipMessage does.
        return ev.Int(KeySkip) != 0;
    }

    /// <summary>Bubble radius for delivery, nearest personal override first.</summary>
    public static float HearingDistance(World world, GameObject? listener, int channel)
    {
        var state = State(world);
        // Example: a PC with a personal Talk entry of 5 gets 5. A channel with no entry anywhere
        // gets 0.
        if (listener != null && state.Personal.TryGetValue((listener.Id, channel), out var personal)) return personal;
        return state.Distances.GetValueOrDefault(channel);
    }

    [NwnxFunc(P, nameof(SendMessage))]
    private static void SendMessage(NwnxCall n)
    {
        // Arguments are popped in the order volume, message, sender, target. The volume is an NWNX
        // channel value.
        int volume = n.PopInt(); string message = n.PopString(); var sender = n.PopObject(); var target = n.PopObject();

        // The dm flag is true for both tell channels. For a non-tell target, the in-world branch
        // is reached only when the target is null.
        bool dm = volume is PlayerTell or DMTell, server = volume == ServerMessage;
        // A tell needs a player creature as target. Otherwise it returns 0, after the creature
        // hears it if there is a sender.
        if (dm && target is not Creature { IsPC: true })
        {
            // A tell to anything but a player is heard in-world by the addressed creature.
            if (sender != null && target is Creature heard) Society.SocietyService.Hear(n.World, sender, heard, message);
            n.Push(0); return;
        }
        // A non-tell aimed at a non-player object is refused with 0.
        if (target != null && target is not Creature { IsPC: true }) { n.Push(0); return; }
        // With no sender, the hook still sees the message but nothing is delivered.
        if (sender == null)
        {
            Intercept(n.World, volume, message, null, target);
            n.Push(1);                                           // no speaker to deliver as
            return;
        }
        if (server || dm || target is Creature)
        {
            if (!Intercept(n.World, volume, message, sender, target))
            {
                var wire = new ChatMessage
                {
                    Speaker = sender.Id,
                    Channel = ClientChannel(volume),
                    SpeakerName = server ? "" : sender.Name.Resolve(n.World.Resources.Talk),
                    Text = message,
                };
                // An addressed player gets the message alone; otherwise every
                // connected player does.
                foreach (var pc in target is Creature tc ? [tc] : n.World.ConnectedPCs)
                    FamiliarPossession.SessionOf(pc)?.Send(wire.Write());
            }
            // Returns 1 whether or not the hook suppressed delivery.
            n.Push(1);
            return;
        }
        // Open channels are spoken in-world at the matching talk volume.
        int c = volume switch
        {
            PlayerShout or DMShout => 2,
            PlayerWhisper or DMWhisper => 1,
            PlayerParty or DMParty => 5,
            PlayerDM or DMDM => 4,
            SilentTalk => 3,
            _ => 0,
        };
        // Example: DMShout (18) is spoken at talk volume 2. SilentTalk uses 3 and the talk channels
        // use 0.
        WorldSpeech.Speak(n.World, sender, message, c);
        // In-world speech does not go through Intercept in this method.
        n.Push(1);
    }

    /// <summary>Wire chat channel for an NWNX chat channel.</summary>
    private static ChatChannel ClientChannel(int channel) => channel switch
    {
        PlayerShout or DMShout => ChatChannel.Shout,
        PlayerWhisper or DMWhisper => ChatChannel.Whisper,
        PlayerTell or DMTell => ChatChannel.Tell,
        PlayerParty or DMParty => ChatChannel.Party,
        PlayerDM or DMDM => ChatChannel.Dm,
        ServerMessage => ChatChannel.Server,
        _ => ChatChannel.Talk,
    };

    /// <summary>
    /// Replaces the script taken from the environment variable. An empty string turns the hook off.
    /// </summary>
    [NwnxFunc(P, "RegisterChatScript")]
    private static void Register(NwnxCall n) => State(n.World).Script = n.PopString();

    [NwnxFunc(P, "SkipMessage")]
    private static void Skip(NwnxCall n) => n.Host?.CurrentEvent.Set(KeySkip, 1);

    [NwnxFunc(P, "GetChannel")]
    private static void Channel(NwnxCall n) => n.Push(n.Host?.CurrentEvent.Int(KeyChannel) ?? 0);
    [NwnxFunc(P, "GetMessage")]
    private static void Message(NwnxCall n) => n.Push(n.Host?.CurrentEvent.Str(KeyMessage) ?? "");
    [NwnxFunc(P, "GetSender")]
    private static void Sender(NwnxCall n) => n.PushObject(ChatObject(n, KeySender));
    [NwnxFunc(P, "GetTarget")]
    private static void Target(NwnxCall n) => n.PushObject(ChatObject(n, KeyTarget));

    // The object stored under the key in the current chat event, else the module.
    private static uint ChatObject(NwnxCall n, string key)
    {
        var ev = n.Host?.CurrentEvent;
        // Falls back to the module's id outside a chat event or when the key is absent.
        return ev is not null && ev.Values.ContainsKey(key) ? ev.Obj(key) : n.World.Module.Id;
    }

    [NwnxFunc(P, "SetChatHearingDistance")]
    private static void SetDistance(NwnxCall n)
    {
        float distance = n.PopFloat(); var listener = n.PopObject(); int channel = n.PopInt();
        // Negative distances are dropped, and nothing is pushed.
        if (distance < 0) return;

        var state = State(n.World);
        // A null listener sets the channel default. A non-player listener changes nothing.
        if (listener == null) state.Distances[channel] = distance;
        else if (listener is Creature { IsPC: true }) state.Personal[(listener.Id, channel)] = distance;
    }

    [NwnxFunc(P, "GetChatHearingDistance")]
    private static void GetDistance(NwnxCall n)
    {
        var listener = n.PopObject(); int channel = n.PopInt();
        // Arguments are popped as listener then channel, the reverse of the order SetDistance pops
        // them.
        n.Push(HearingDistance(n.World, listener, channel));
    }
}
