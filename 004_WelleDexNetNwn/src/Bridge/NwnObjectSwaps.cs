using System.Text.Json.Nodes;

namespace WelleDex.Net.Nwn.Bridge;

/// <summary>
/// Diffs each object's animation and texture replacements against what was already sent, and notifies only the
/// changes: one message per replaced name, with an empty replacement when a swap is cleared.
/// </summary>
public sealed class NwnObjectSwaps(Action<byte[]> emit) {
    public const string Animation = "object-animation", Texture = "object-texture";

    private readonly Dictionary<(uint Id, string Kind), Dictionary<string, string>> _shown = new();
    private readonly HashSet<uint> _carried = [];

    /// <summary>The object's full current replacements for one kind; names no longer listed are cleared.</summary>
    public void Update(uint id, string kind, List<(string Old, string New)>? list) {
        // Null means no information and changes nothing. An empty list clears every swap.
        if (list == null) return;
        // Names compare case-insensitively, so names differing only in case collapse and the last
        // one wins. Empty names are dropped.
        Dictionary<string, string> now = new(StringComparer.OrdinalIgnoreCase);
        foreach ((string o, string n) in list) if (o.Length > 0) now[o] = n;
        Dictionary<string, string>? old = _shown.GetValueOrDefault((id, kind));
        if (old != null) {
            // Names missing from the new list are cleared with an empty replacement before the
            // changed ones are sent.
            foreach (string o in old.Keys.Where(k => !now.ContainsKey(k))) Notify(kind, id, o, "");
        }
        // Replacements compare by exact case, so a case-only change is resent.
        foreach ((string o, string n) in now) if (old is null || !old.TryGetValue(o, out string? got) || got != n) Notify(kind, id, o, n);
        // Dropping empty entries keeps Added and Area from walking dead keys.
        if (now.Count > 0) _shown[(id, kind)] = now; else _shown.Remove((id, kind));
    }

    /// <summary>An object carried over from the last area reappears: send all its swaps again.</summary>
    public void Added(uint id) {
        // Removal makes the resend happen at most once per Area call.
        if (!_carried.Remove(id)) return;
        foreach (((uint show, string kind), Dictionary<string, string> m) in _shown)
            if (show == id) foreach ((string o, string n) in m) Notify(kind, id, o, n);
    }

    /// <summary>New area: only the player's entries are kept, and the player is marked as carried when it has any.</summary>
    public void Area(uint player) {
        // Keys are copied first because removing while enumerating the dictionary throws.
        foreach ((uint, string) k in _shown.Keys.Where(k => k.Item1 != player).ToList()) _shown.Remove(k);
        _carried.Clear();
        if (_shown.Keys.Any(k => k.Item1 == player)) _carried.Add(player);
    }

    private void Notify(string kind, uint id, string old, string replacement) => emit(new NotifyMessage {
        Kind = kind, Subject = id, Json = new JsonObject { ["old"] = old, ["new"] = replacement }.ToJsonString(),
    }.Write());
}
