using System.Text.Json;
using Godot;
using WelleDex.Client.Preferences;
using WelleDex.Client.Views.WorldFx;
using WelleDex.Net;

namespace WelleDex.Client.Gameplay;

/// <summary>
/// Plays the soundset lines creatures call out ("voice-chat" notices: battle cries, greetings, the
/// quick-chat menu) at the creature. Each creature speaks one line at a time.
/// </summary>
public partial class CreatureVoice : Node
{
    public ClientSession Session = null!;

    private readonly Dictionary<uint, AudioStreamPlayer3D> _speaking = new();

    /// <summary>About head height above the creature's feet, in the area's Z-up space.</summary>
    private static readonly Vector3 Mouth = new(0, 0, 1.6f);

    public override void _Ready() => Session.NotifyReceived += OnNotify;

    public override void _ExitTree() => Session.NotifyReceived -= OnNotify;

    private void OnNotify(NotifyMessage message)
    {
        if (message.Kind != "voice-chat") return;
        string sound;
        using (JsonDocument document = JsonDocument.Parse(message.Json)) sound = J.S(document.RootElement, "sound");
        if (sound.Length == 0 || Session.Content?.Audio.Get(sound) is not { } stream) return;
        if (!Session.Objects.TryGetValue(message.Subject, out var view) || !IsInstanceValid(view)) return;

        // A new line from the same creature cuts its last one off.
        if (_speaking.Remove(message.Subject, out var old) && IsInstanceValid(old)) old.QueueFree();
        var player = new AudioStreamPlayer3D
        {
            Name = "Voice_" + sound,
            Stream = stream,
            Bus = AudioBuses.Voice3D,
            Position = Mouth,
        };
        uint subject = message.Subject;
        player.Finished += () =>
        {
            if (_speaking.TryGetValue(subject, out var current) && current == player) _speaking.Remove(subject);
            player.QueueFree();
        };
        view.AddChild(player);
        _speaking[subject] = player;
        player.Play();
    }
}
