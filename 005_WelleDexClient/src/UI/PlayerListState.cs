using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using WelleDex.Client.UI.Kit;
namespace WelleDex.Client.UI;
/// <summary>One player row of the roster, with party and invite status.</summary>
public sealed record PlayerListEntry(uint Id, string Name, bool Self, bool Party, bool Leader, bool Dislike, bool DislikedBy, bool InvitedMe, bool InvitedThem, int PartySize)
{
    /// <summary>True while this entry is a party leader with followers.</summary>
    public bool LeadsParty => Leader && PartySize > 1;
}
/// <summary>The whole roster as sent by the server, with the local player's party state.</summary>
public sealed record PlayerListState(IReadOnlyList<PlayerListEntry> Players, bool Leader, bool InParty, bool OneParty, uint InvitedBy, bool Dm, int Pvp, string PvpText)
{
    /// <summary>The panel's opening state, before the server has answered.</summary>
    public static readonly PlayerListState Empty = new(System.Array.Empty<PlayerListEntry>(), true, false, false, 0, false, 1, "");

    /// <summary>Parses the server's player-list JSON.</summary>
    public static PlayerListState Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // ToList runs the lazy Select before the document is disposed. A missing "players" or "id"
        // throws, and a missing partySize counts as 1, so LeadsParty stays false.
        var players = root.GetProperty("players").EnumerateArray().Select(p => new PlayerListEntry(
            p.GetProperty("id").GetUInt32(),
            NwnText.Strip(p.GetProperty("name").GetString() ?? ""),
            Bool(p, "self"), Bool(p, "party"), Bool(p, "leader"), Bool(p, "dislike"), Bool(p, "dislikedBy"), Bool(p, "invitedMe"), Bool(p, "invitedThem"),
            p.TryGetProperty("partySize", out var ps) ? ps.GetInt32() : 1)).ToList();
        // Absent pvp reads as 1 and absent invitedBy as 0, matching Empty.
        return new PlayerListState(players,
            Bool(root, "leader"), Bool(root, "inParty"), Bool(root, "oneParty"),
            root.TryGetProperty("invitedBy", out var inv) ? inv.GetUInt32() : 0u,
            Bool(root, "dm"),
            root.TryGetProperty("pvp", out var pvp) ? pvp.GetInt32() : 1,
            root.TryGetProperty("pvpText", out var pt) ? pt.GetString() ?? "" : "");
    }

    /// <summary>
    /// Only a JSON true counts; a missing key, false, null, a string or a number all read as false.
    /// </summary>
    internal static bool Bool(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
    /// <summary>Whether the player may be invited; false for <c>null</c>.</summary>
    public bool CanInvite(PlayerListEntry? p) => p is { Self: false, Party: false, InvitedThem: false } && Leader && !OneParty;

    public bool CanKick(PlayerListEntry? p) => p is { Self: false, Party: true } && Leader && !OneParty;

    /// <summary>
    /// Unlike kicking, handing over leadership stays allowed when OneParty is set.
    /// </summary>
    public bool CanTransfer(PlayerListEntry? p) => p is { Self: false, Party: true } && Leader;
    public bool CanLeave => InParty && !OneParty;
}
