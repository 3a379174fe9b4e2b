using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;

namespace WelleDex.Game;

/// <summary>Side effects the gameplay core leaves to its host: speech, animations, messages and
/// notifications for clients. Without an implementation these calls do nothing, keeping the
/// core headless.</summary>
public interface IWorldOutput
{
    /// <summary>
    /// Volume is passed through unchanged; the chat plugin derives its channel from it.
    /// </summary>
    void Speak(GameObject speaker, string text, int volume);
    void PlayAnimation(GameObject o, int animation, float speed, float duration);
    void SendMessage(Creature pc, string text);
    /// <summary>A floating string above <paramref name="over"/>, for everyone or just its
    /// faction.</summary>
    void FloatingText(Creature over, string text, bool toFaction);
    /// <summary>An engine event for a player's client.</summary>
    void Notify(string kind, GameObject subject, object data, Creature player = null);
    /// <summary>Feedback for a player; by default sent as a plain message.</summary>
    public void SendFeedback(Creature pc, string text, int kind, int message = -1) => SendMessage(pc, text);
}

/// <summary>
/// Scripts call this extension rather than IWorldOutput.Speak directly, so the chat plugin is never
/// bypassed.
/// </summary>
public static class WorldSpeech
{
    /// <summary>Every channel of every speaker goes here, so the chat plugin hears it first; if
    /// it consumes the text the regular output is skipped.</summary>
    public static void Speak(this World world, GameObject speaker, string text, int volume)
    {
        // Interception runs even without a host, so the plugin sees speech in a headless world
        // too.
        if (Nwnx.Plugins.ChatPlugin.Intercept(world,
            Nwnx.Plugins.ChatPlugin.Channel(volume, false), text, speaker, null)) return;
        // With no host attached, the text is dropped after the plugin has had its turn.
        world.Output?.Speak(speaker, text, volume);
    }
}
