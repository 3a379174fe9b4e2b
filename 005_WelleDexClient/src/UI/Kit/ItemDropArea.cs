using System;
using Godot;

namespace WelleDex.Client.UI.Kit;

/// <summary>
/// A panel that accepts item drops: it highlights while a compatible item
/// is dragged across it and fires an action when one is released on it.
/// </summary>
public partial class ItemDropArea : PanelContainer
{
	public Func<ItemDrag, bool> CanAccept;
	public Action<ItemDrag> Accept;

	private bool _target;
	private bool _hover;
	private StyleBox _base;

	public override void _Ready()
	{
		// Snapshot the host's panel skin
		_base = GetThemeStylebox("panel");
		// _CanDropData stops being called once the pointer leaves, so the hover tint is cleared
		// here.
		MouseExited += () =>
		{
			if (_hover) { _hover = false; Refresh(); }
		};
	}

	public override bool _CanDropData(Vector2 atPosition, Variant data)
	{
		bool ok = ItemDragging.From(data) is { } d && (CanAccept?.Invoke(d) ?? false);
		// _CanDropData runs on every pointer move during a drag; restyle only when the answer
		// flips.
		if (ok != _hover)
		{
			_hover = ok;
			Refresh();
		}
		return ok;
	}

	public override void _DropData(Vector2 atPosition, Variant data)
	{
		// Clear the hover before Accept runs, so the tint is gone even if the handler changes the
		// tree.
		_hover = false;
		Refresh();
		if (ItemDragging.From(data) is { } d) Accept?.Invoke(d);
	}

	public override void _Notification(int what)
	{
		if (what == NotificationDragBegin)
		{
			// Every compatible area gets a dim outline as soon as any drag starts, before the
			// pointer reaches it.
			_target = ItemDragging.Current(this) is { } d
				&& (CanAccept?.Invoke(d) ?? false);
			Refresh();
		}
		else if (what == NotificationDragEnd)
		{
			// The drag ended somewhere else; drop the tint.
			if (_target || _hover) { _target = _hover = false; Refresh(); }
		}
	}

	/// <summary>Show the drop target as the host's own selection.</summary>
	private void Refresh()
	{
		// Only flat skins can be recoloured; any other skin leaves the panel untouched.
		if (_base is not StyleBoxFlat skin) return;
		if (!_target && !_hover) { AddThemeStyleboxOverride("panel", skin); return; }
		if (skin.Duplicate() is not StyleBoxFlat spot) return;
		spot.BorderColor = _hover ? Palette.Accent : Palette.AccentDim with { A = 0.7f };
		spot.SetBorderWidthAll(_hover ? 2 : 1);
		if (_hover) spot.BgColor = spot.BgColor.Blend(Palette.AccentGlow with { A = 0.08f });
		AddThemeStyleboxOverride("panel", spot);
	}
}
