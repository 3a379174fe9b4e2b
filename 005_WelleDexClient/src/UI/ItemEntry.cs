using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace WelleDex.Client.UI;

/// <summary>One carried item, as name_item sends it.</summary>
public sealed record ItemEntry(
    uint Id, string Name, int BaseItem, int Stack, string[] Icon,
    int Slot = -1,                              // index into the row's U array
    int Price = 0,
    bool Identified = true,
    int Panel = 0)
{
    /// <summary>
    /// Null when the row has no "info"; the item then counts as 1x1, files under Misc and is never
    /// a bag.
    /// </summary>
    public ItemInfo? Info { get; init; }        // the static shape, when the row carries one

    /// <summary>The name as sent, before cleaning.</summary>
    public string RawName { get; init; } = "";

    /// <summary>Grid cell the row carried: {"x","y"}. -1
    /// where it was not set (the item draws at its packed slot).</summary>
    public int X { get; init; } = -1;
    public int Y { get; init; } = -1;
    public uint Bag { get; init; }
    /// <summary>
    /// Both sizes are clamped to at least 1, so a zero or negative info size still takes one cell.
    /// </summary>
    public int W => Math.Max(1, Info?.Width ?? 1);
    public int H => Math.Max(1, Info?.Height ?? 1);
    public bool IsBag => Info?.Category == "container";
    public int StorePanel => Panel;

    // name_item sends the panel per row; where the item info carries a
    // different value, the row wins.
    public static ItemEntry From(JsonElement e, int slot = -1)
    {
        // Info is read first because the panel falls back to its value.
        var info = e.TryGetProperty("info", out var i) ? ItemInfo.From(i) : null;
        var raw = e.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
        // A missing "id" throws. Other absent fields take defaults: stack 1, identified true, and
        // panel from info or else 1, not the constructor's 0.
        return new ItemEntry(
            e.GetProperty("id").GetUInt32(), ItemText.Clean(raw),
            e.TryGetProperty("baseItem", out var b) ? b.GetInt32() : 0,
            e.TryGetProperty("stack", out var s) ? s.GetInt32() : 1,
            e.TryGetProperty("icon", out var ic) && ic.ValueKind == JsonValueKind.Array
                ? ic.EnumerateArray().Select(x => x.GetString() ?? "").ToArray()
                : Array.Empty<string>(),
            slot,
            e.TryGetProperty("price", out var p) ? p.GetInt32() : 0,
            !e.TryGetProperty("identified", out var id) || id.GetBoolean(),
            e.TryGetProperty("panel", out var pa) ? pa.GetInt32() : info?.Panel ?? 1)
        { Info = info, RawName = raw,
          X = e.TryGetProperty("x", out var gx) ? gx.GetInt32() : -1,
          Y = e.TryGetProperty("y", out var gy) ? gy.GetInt32() : -1 };
    }

    /// <summary>The tab the item belongs to, from the item info's own category.</summary>
    public ItemFilter Filter => Info?.Category switch
    {
        "weapon" or "ammo" => ItemFilter.Weapons,
        "shield" or "armor" or "apparel" or "jewelry" => ItemFilter.Armour,
        "consumable" => ItemFilter.Consumables,
        _ => ItemFilter.Misc,
    };
}
