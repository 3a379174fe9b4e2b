using System.Text.Json;
using Godot;
using WelleDex.Aurora;
using WelleDex.Content;
using WelleDex.Game;

namespace WelleDex.Client.UI;

/// <summary>What a right-click found and what a wedge would do, laid out by <see cref="RadialMenu"/>.</summary>
public sealed class RadialEntry
{
    public string Label = "";
    public string Detail = "";

    /// <summary>Name of the placeholder art for the wedge; "cog" by default.</summary>
    public string Glyph = "cog";
    public SlotLook? Look;
    public bool Disabled;
    public bool Active;

    /// <summary>Dropped rather than drawn disabled.</summary>
    public bool Hidden;

    /// <summary>
    /// Builds the submenu's entries each time it is called, not up front.
    /// </summary>
    public Func<List<RadialEntry>>? Open;
    public Action? Act;
    public BarSlot? Slot;
    public string? Sound;
}
