using System;
using System.Collections.Generic;
using System.Linq;
using WelleDex.Game.Areas;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Objects;
using WelleDex.Game.Requests;

namespace WelleDex.Game.WorldObjects;

/// <summary>
/// A player map pin: a note the owner dropped on the minimap, off any placed object. Kept per area,
/// per creature, with <c>uint</c> <c>ObjectId</c> keys like every other per-character table.
/// </summary>
public record PersonalMapPin(string Id, string Note, float X, float Y);

public static class PersonalMapPins
{
    public const int MaxNoteLength = 4096;
    public const int MaxPinsPerArea = 1024;
    public const int MaxPinsPerPlayer = 1024;

    /// <summary>
    /// Counts across every area, so the per-player cap spans areas. An area with no Environment
    /// counts 0.
    /// </summary>
    private static int PinCount(World world, Creature pc) => world.Areas.Sum(a => a.Environment?.PersonalMapPins.GetValueOrDefault(pc.Id)?.Count ?? 0);

    /// <summary>The player's pins in one area (newly added areas simply have none).</summary>
    public static IReadOnlyList<PersonalMapPin> Read(World world, Area area, Creature pc)
        => AreaSettings.Of(world, area).PersonalMapPins.TryGetValue(pc.Id, out var pins) ? pins : [];

    /// <summary>The player's own current area when the request names it, else null (stale sync race).</summary>
    private static Area? CurrentArea(Request r) => r.Player.IsPC && r.Player.Area is { } a && r.Id("area") == a.Id ? a : null;

    /// <summary>Request: drop a map note at <c>x</c>/<c>y</c> in the player's own current area.</summary>
    [ClientRequest("map-pin-add")]
    private static void Add(Request r)
    {
        if (CurrentArea(r) is not { } area) return;
        // NaN defaults make missing coordinates fail the finite check below.
        float x = r.Float("x", float.NaN), y = r.Float("y", float.NaN);
        string note = r.Str("note");
        // Map coordinates run 0..width*10 and 0..height*10 in world units.
        if (!float.IsFinite(x) || !float.IsFinite(y) || x < 0f || y < 0f || x >= area.Width * 10f || y >= area.Height * 10f ||
            note.Length > MaxNoteLength) return;
        var all = AreaSettings.Of(r.World, area).PersonalMapPins;
        if (!all.TryGetValue(r.Player.Id, out var pins)) all[r.Player.Id] = pins = [];
        // Two caps: pins in this area, and pins across all areas.
        if (pins.Count >= MaxPinsPerArea || PinCount(r.World, r.Player) >= MaxPinsPerPlayer) return;
        NwnxEvent? add = NwnxEvent.Begin(r.World, "NWNX_ON_MAP_PIN_ADD_PIN", r.Player)?.Add("PIN_X", x).Add("PIN_Y", y).Add("PIN_NOTE", note);
        // After is called even when Before cancels, so every Begin is closed.
        if (add?.Before() is true) { add.After(); return; }
        // A 32-hex-digit id with no hyphens.
        pins.Add(new PersonalMapPin(Guid.NewGuid().ToString("N"), note, x, y));
        add?.After();
        // The whole map is resent so the client shows the new pin.
        MapExploration.Send(r.World, r.Player);
    }

    /// <summary>Request: change the note on one of the player's own pins.</summary>
    [ClientRequest("map-pin-edit")]
    private static void Edit(Request r) => Change(r, remove: false);

    /// <summary>Request: remove one of the player's own pins.</summary>
    [ClientRequest("map-pin-remove")]
    private static void Remove(Request r) => Change(r, remove: true);

    private static void Change(Request r, bool remove)
    {
        if (CurrentArea(r) is not { } area || !AreaSettings.Of(r.World, area).PersonalMapPins.TryGetValue(r.Player.Id, out var pins)) return;
        int i = pins.FindIndex(p => p.Id == r.Str("id"));
        if (i < 0) return;
        // PIN_ID is the pin's 1-based position in this area's list, not its string Id. The third
        // pin reports 3.
        NwnxEvent? ev = NwnxEvent.Begin(r.World, remove ? "NWNX_ON_MAP_PIN_DESTROY_PIN" : "NWNX_ON_MAP_PIN_CHANGE_PIN", r.Player)?.Add("PIN_ID", i + 1);
        if (ev != null && !remove) ev.Add("PIN_X", pins[i].X).Add("PIN_Y", pins[i].Y).Add("PIN_NOTE", r.Str("note"));
        if (ev?.Before() is true) { ev.After(); return; }
        using NwnxEvent.AfterScope after = new(ev);
        if (remove) pins.RemoveAt(i);
        else
        {
            string note = r.Str("note");
            if (note.Length > MaxNoteLength) return;
            // Pins are records; the list slot is replaced, not mutated.
            pins[i] = pins[i] with { Note = note };
        }
        MapExploration.Send(r.World, r.Player);
    }
}
