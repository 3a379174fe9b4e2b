using Godot;
using WelleDex.Client.Preferences;
using WelleDex.Net;

namespace WelleDex.Client.Gameplay;

/// <summary>
/// Speaks the recorded line of the current conversation node at its speaker. A new line cuts the
/// last one off, and the end of the conversation silences it.
/// </summary>
public partial class ConversationVoice : AudioStreamPlayer3D
{
    public ClientSession Session = null!;

    /// <summary>The resref of the line playing or last played; empty when the node had none.</summary>
    public string Sound { get; private set; } = "";

    private uint _speaker;

    /// <summary>About head height above the speaker's feet, in the area's Z-up space.</summary>
    private static readonly Vector3 Mouth = new(0, 0, 1.6f);

    public override void _Ready()
    {
        Bus = AudioBuses.Voice3D;
        Session.DialogReceived += OnDialog;
    }

    public override void _ExitTree() => Session.DialogReceived -= OnDialog;

    private void OnDialog(DialogMessage d)
    {
        Stop();
        Sound = d.Ended ? "" : d.Sound;
        _speaker = d.Speaker;
        if (Sound.Length == 0 || Session.Content?.Audio.Get(Sound) is not { } stream) return;
        Stream = stream;
        Follow();
        Play();
    }

    public override void _Process(double delta)
    {
        if (Playing) Follow();
    }

    /// <summary>Stays at the speaker's mouth while it moves; a speaker out of view leaves the voice where it was.</summary>
    private void Follow()
    {
        if (Session.Objects.TryGetValue(_speaker, out var view) && IsInstanceValid(view))
            GlobalPosition = view.ToGlobal(Mouth);
    }
}
