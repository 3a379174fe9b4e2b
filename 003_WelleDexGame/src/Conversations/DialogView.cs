namespace WelleDex.Game.Conversations;

/// What a conversation turn presents - the StartDialog observables (§11.3),
/// module-independent: the subtitle text, the loaded Speaker and its display
/// LocString name (the nameplate - "" when TEXT_ERROR), the player replies as
/// (dlg entry index, display text), Ended when no replies remain, Sound =
/// dlg Sound ResRef ("" for none - the client resolves and plays the WAV).
public sealed record DialogView(uint Owner, uint Speaker, string SpeakerName,
    string Text, IReadOnlyList<(int Index, string Text)> Replies, bool Ended, string Sound);
