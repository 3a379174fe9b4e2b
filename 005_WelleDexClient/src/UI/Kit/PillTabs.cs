/*
 * Builds a horizontal row of toggle pills in which at most one stays pressed. `Add` creates and
 * styles each button and wires its click to `Select`. `Select` records the index, re-syncs every
 * button's pressed state, and optionally raises `Changed`. `Clear` removes all pills and resets
 * the selection to none.
 */
using System.Collections.Generic;
using Godot;

namespace WelleDex.Client.UI.Kit;

/// A row of `FilterPill` toggle buttons — `Changed(index)` fires with the pill's index in the order it was added.
[GlobalClass]
public partial class PillTabs : HBoxContainer
{
    public event System.Action<int>? Changed;
    /// <summary>
    /// -1 means no pill is selected; only `Select` and `Clear` change it.
    /// </summary>
    public int Selected { get; private set; } = -1;
    readonly List<Button> _buttons = new();

    public PillTabs()
    {
        AddThemeConstantOverride("separation", 6);
    }

    // `dim` keeps secondary tabs visibly quieter at rest while active/hover match the primary.
    public Button Add(string text, string? tooltip = null, bool dim = false)
    {
        // Captured before the list grows, so the click handler below gets this pill's position,
        // e.g. 0 for the first pill added.
        int index = _buttons.Count;
        var b = new Button { Text = text, ToggleMode = true, FocusMode = FocusModeEnum.None, TooltipText = tooltip ?? "", MouseDefaultCursorShape = CursorShape.PointingHand };
        var normal = Styles.Box(new Color(0f, 0f, 0f, 0.25f), 14, Palette.LineStrong, 1, 12, 5);
        var hover  = Styles.Box(Palette.Bg3, 14, Palette.AccentDim, 1, 12, 5);
        var active = Styles.Box(Palette.Accent with { A = 0.20f }, 14, Palette.Accent, 1, 12, 5);
        foreach (var state in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled" })
        {
            // Maps hover to the hover box, pressed and hover_pressed to the active box, and normal
            // and disabled to the resting box.
            b.AddThemeStyleboxOverride(state, state switch { "hover" => hover, "pressed" or "hover_pressed" => active, _ => normal });
        }

        b.AddThemeColorOverride("font_color", dim ? Palette.TextMuted : Palette.TextSecondary);
        b.AddThemeColorOverride("font_pressed_color", Palette.AccentBright);
        b.AddThemeColorOverride("font_hover_pressed_color", Palette.AccentBright);
        b.AddThemeFontOverride("font", Fonts.UiMedium);
        b.AddThemeFontSizeOverride("font_size", 13);
        // Clicking an already-pressed toggle would turn it off, but `Select` presses it again, so
        // a click never leaves the row empty.
        b.Pressed += () => Select(index);
        _buttons.Add(b);
        AddChild(b);
        return b;
    }

    public void Select(int index, bool notify = true)
    {
        Selected = index;
        for (int i = 0; i < _buttons.Count; i++)
        {
            // An index outside 0..Count-1, such as -1, leaves every pill unpressed.
            _buttons[i].SetPressedNoSignal(i == index);
        }

        if (notify)
        {
            // Fires even when the index equals the previous `Selected`.
            Changed?.Invoke(index);
        }
    }

    /// Drops every pill. `Selected` resets to -1 — re-`Select` after.
    public void Clear()
    {
        foreach (var b in _buttons)
        {
            // Detaching at once takes the pill out of layout now, while `QueueFree` frees it
            // later.
            RemoveChild(b);
            b.QueueFree();
        }

        _buttons.Clear();
        Selected = -1;
    }

    public int Count => _buttons.Count;
}
