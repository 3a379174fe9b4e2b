/*
 * Fixed layout sizes for NUI windows and integer scroll-mode codes, where ScrollBoth equals
 * ScrollX plus ScrollY.
 */
using Godot;

namespace WelleDex.Client.UI.Nui.Model;

/// <summary>Stock NUI skin metrics.</summary>
public static class NuiStyle
{
	public const float TitleHeight = 33;
	public const float WindowPadding = 4;
	public const float WidgetMargin = 2;
	public const float GroupPadding = 4;
	public const float ScrollbarSize = 12;
	public const float RowHeight = 25;
	public const int FontSize = 17;

	public const int ScrollNone = 0, ScrollX = 1, ScrollY = 2, ScrollBoth = 3, ScrollAuto = 4;
}
