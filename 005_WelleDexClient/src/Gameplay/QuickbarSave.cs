using System;
using System.Linq;
using System.Text.Json;
using WelleDex.Content;

namespace WelleDex.Client.Gameplay;

/// <summary>
/// The quickbar's saved state.  The grid type is a parameter, so this class
/// names none of the game's own content types.
/// </summary>
public sealed class QuickbarSave<T> where T : QuickbarSlot, new()
{
    /// <summary>
    /// Deserialization keeps these defaults for any property the JSON lacks, so a file without
    /// Version reads as 2.
    /// </summary>
    public int Version { get; set; } = 2;
    public T[][] Bars { get; set; } = Array.Empty<T[]>();
    public int Page { get; set; }

    /// <summary>Reads the current file, or else the legacy one, or null if the
    /// text is neither.  <paramref name="current"/> and <paramref name="legacy"/>
    /// are the two files read as text, or null when that one does not exist --
    /// so this class never touches the file system.</summary>
    public static QuickbarSave<T>? Read(string? current, string? legacy)
    {
        try
        {
            // A current file wins even if it fails to parse; the legacy file is then not tried,
            // and the result is null.
            if (current is not null)
                return JsonSerializer.Deserialize<QuickbarSave<T>>(current);
            if (legacy is not null)
            {
                // The legacy file: up to twelve [id, class] spell pairs, read
                // into a single bar; anything else is an empty slot.
                var b = JsonSerializer.Deserialize<int[][]>(legacy);
                // Only the first 12 entries are kept. An entry that is not a pair becomes
                // default(T) instead of failing the read.
                return b is null ? null : new QuickbarSave<T>
                {
                    Bars = new[]
                    {
                        b.Take(12)
                            .Select(x => x is not { Length: 2 }
                                ? default(T)!
                                : new T() { Kind = "spell", Id = x[0], Class = x[1] }).ToArray(),
                    },
                };
            }
        }
        catch (JsonException) { }
        // Only JsonException is swallowed; any other exception reaches the caller.
        return null;
    }
}

/// <summary>Which of a quickbar's slots the server has been sent.
///
/// Convergence is by diffing what is on the bar against the last thing sent,
/// slot by slot, comparing the serialized form.</summary>
public sealed class QuickbarSync
{
    /// <summary>The slots the server has been shown, serialized the way they
    /// are stored -- so comparing is comparing strings, and "no slot" is the
    /// string "null".</summary>
    private readonly string[] _sent = new string[36];

    /// <summary>Slots to be sent on the next <see cref="Changes"/> even when
    /// they show no difference.</summary>
    private readonly System.Collections.Generic.HashSet<int> _pending = new();

    /// <summary>Whether <c>_sent</c> means anything yet.</summary>
    public bool Ready { get; private set; }

    /// <summary>Forget it, for a module the server has not been told about
    /// yet.</summary>
    public void Reset() { Ready = false; _pending.Clear(); }

    /// <summary>Record what the server holds, so a later view is compared
    /// against it rather than against a local surmise.</summary>
    public void Receive(System.Collections.Generic.IReadOnlyList<QuickbarSlot?> slots)
    {
        // All 36 entries are rewritten each time, and slots past the end of the list are stored as
        // "null".
        for (int i = 0; i < _sent.Length; i++)
            _sent[i] = System.Text.Json.JsonSerializer.Serialize(i < slots.Count ? slots[i] : null);
        // Pending forces are kept, so they still go out on the next Changes.
        Ready = true;
    }

    /// <summary>Every slot whose serialization moved since it was last sent,
    /// plus any slot forced with <paramref name="force"/>; each is recorded as
    /// sent as it is returned.</summary>
    public System.Collections.Generic.IEnumerable<(int Index, QuickbarSlot? Slot)> Changes(
        System.Collections.Generic.IEnumerable<QuickbarSlot?> slots, int force = -1)
    {
        // A force is recorded even before Ready, so it waits for the first Changes after Receive.
        // Indices outside 0..35 are ignored.
        if (force >= 0 && force < 36) _pending.Add(force);
        // Before Receive there is nothing to compare against, so nothing is reported.
        if (!Ready) yield break;
        int index = 0;
        // This is a lazy iterator: _sent is updated only as the caller enumerates. Stopping early
        // leaves the later slots unsent, and slots past 36 are ignored.
        foreach (var slot in slots.Take(_sent.Length))
        {
            string now = System.Text.Json.JsonSerializer.Serialize(slot);
            // A forced slot is sent even without a difference.
            if (_pending.Remove(index) || now != _sent[index]) { _sent[index] = now; yield return (index, slot); }
            index++;
        }
    }
}
