namespace WelleDex.Client.UI;

/// <summary>
/// How one action slot looks, resolved the way the client resolves it. Every window that draws an action - the bar's slots, the radial,
/// the window's rows - asks <see cref="AbilityUser.Look(BarSlot)"/> for one, so they cannot disagree.
/// </summary>
public sealed record SlotLook(string Name, string[] Icons, string Glyph, int Uses = -1, bool Toggled = false, bool Usable = true, string Kind = "", string Detail = "")
{
	/// <summary>Extra icons drawn smaller behind the main one: an inspect-only item's view, attuned state then its passive spells.</summary>
	public string[] SecondaryIcons { get; init; } = [];
}
