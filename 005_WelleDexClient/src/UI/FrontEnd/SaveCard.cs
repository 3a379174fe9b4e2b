/*
 * Builds a clickable card for one saved game and reports user choices to its owner through the
 * Selected and Activated callbacks. Create stacks a clipped thumbnail frame, the name, a player
 * and area line, and a play-time and saved-ago line in one column. The thumbnail frame holds a
 * placeholder icon and, for some save kinds, a badge. The card keeps its own hover and selection
 * flags, and every change to either goes through Restyle. The picture arrives later through
 * SetThumbnail.
 */
using System;
using System.Linq;
using Godot;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI.FrontEnd;

/// <summary>One saved game as a card — a thumbnail on top, the name under it, the player and the area in small
/// type, and the play time and when it was saved under that. Quick saves and autosaves are badged.</summary>
public partial class SaveCard : PanelContainer
{
    public SaveEntry Entry;
    /// <summary>
    /// Raised on focus and on every left press, so a double click raises it before Activated.
    /// </summary>
    public Action<SaveCard> Selected;
    /// <summary>
    /// Raised on a left double click or on the ui_accept action.
    /// </summary>
    public Action<SaveCard> Activated;

    private TextureRect _thumb;
    /// <summary>
    /// Hover and selection are tracked separately because Restyle gives selection priority over
    /// hover.
    /// </summary>
    private bool _selected, _hover;

    public const int Width = 252;

    public static SaveCard Create(SaveEntry e)
    {
        var c = new SaveCard {Entry = e};
        c.CustomMinimumSize = new Vector2(Width, 0);
        c.MouseFilter = MouseFilterEnum.Stop;
        // Full focus lets keyboard navigation reach the card, and FocusEntered then raises
        // Selected.
        c.FocusMode = FocusModeEnum.All;
        c.MouseDefaultCursorShape = CursorShape.PointingHand;

        var col = Ui.VBox(6);
        // The children ignore the mouse so that hover and clicks are handled by the card itself.
        col.MouseFilter = MouseFilterEnum.Ignore;
        c.AddChild(col);

        // The frame is 232 wide (Width 252 minus 20) and 145 high, and clipping crops the covered
        // thumbnail to it.
        var frame = new PanelContainer
        {
            CustomMinimumSize = new Vector2(Width - 20, 145),
            ClipContents = true,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        frame.AddThemeStyleboxOverride("panel", Styles.Box(Palette.Bg0, 6, Palette.Line, 1, 0, -1, 0, 0.45f));
        // Behind the thumbnail, so it shows only while there is no picture.
        var placeholder = new CenterContainer {MouseFilter = MouseFilterEnum.Ignore};
        placeholder.AddChild(Icons.Rect("save", 30, Palette.TextMuted with {A = .4f}));
        frame.AddChild(placeholder);
        c._thumb = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,   // it lives cropped, not stretched
            MouseFilter = MouseFilterEnum.Ignore,
        };
        frame.AddChild(c._thumb);
        // Only the kinds "quick" and "auto" get a badge; any other kind shows none.
        if (e.Kind is "quick" or "auto")
        {
            var badge = new MarginContainer {MouseFilter = MouseFilterEnum.Ignore};
            badge.AddThemeConstantOverride("margin_left", 6);
            badge.AddThemeConstantOverride("margin_top", 6);
            var chip = FrontEndUi.Chip(e.Kind == "quick" ? "QUICK SAVE" : "AUTOSAVE",
                e.Kind == "quick" ? Palette.Info : Palette.Success);
            chip.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
            chip.SizeFlagsVertical = SizeFlags.ShrinkBegin;
            ((PanelContainer)chip).AddThemeStyleboxOverride("panel", Styles.Box(new Color(0f, 0f, 0f, .7f), 10,
                (e.Kind == "quick" ? Palette.Info : Palette.Success) with {A = .6f}, 1, 8, 2, 0, 0.45f));
            badge.AddChild(chip);
            frame.AddChild(badge);
        }
        col.AddChild(frame);

        // An empty name falls back to a generic label.
        var label = Ui.Text(e.Name.Length > 0 ? e.Name : "Saved game", Ui.TextStyle.Strong, Palette.Text, 16);
        label.ClipText = true;
        col.AddChild(label);
        // Empty parts are dropped, so an empty player with a set area shows the area alone with no
        // separator.
        var where = Ui.Text(string.Join(" · ", new[] {e.Player, e.Area}.Where(s => s.Length > 0)),
            Ui.TextStyle.Small);
        where.ClipText = true;
        col.AddChild(where);

        // Played and saved-ago are one line: the first is how long it has been played, the second is when.
        var meta = Ui.HBox(6);
        meta.MouseFilter = MouseFilterEnum.Ignore;
        // The hourglass, the play time and the dot after it appear only when Played is positive,
        // so a zero play time leaves only the saved-ago text.
        if (e.Played > 0)
        {
            meta.AddChild(Icons.Rect("hourglass", 12, Palette.TextMuted));
            meta.AddChild(Ui.Text(FrontEndContent.FormatPlayTime(e.Played), Ui.TextStyle.Caption,
                Palette.TextMuted, 0));
            meta.AddChild(Ui.Text("·", Ui.TextStyle.Caption, Palette.TextMuted, 0));
        }
        // A default DateTime is treated as no save time, which leaves both the text and its
        // tooltip blank.
        var when = Ui.Text(e.SavedAt == default ? "" : FrontEndContent.FormatAgo(e.SavedAt),
            Ui.TextStyle.Caption, Palette.TextMuted, 0);
        when.TooltipText = e.SavedAt == default ? "" : e.SavedAt.ToString("f");
        meta.AddChild(when);
        col.AddChild(meta);

        // This tooltip does not guard against empty values the way the labels above do.
        c.TooltipText = $"{e.Name}\n{e.Module}\nSaved {e.SavedAt:f}";
        c.Restyle();

        c.MouseEntered += () =>
        {
            c._hover = true;
            c.Restyle();
        };
        c.MouseExited += () =>
        {
            c._hover = false;
            c.Restyle();
        };
        c.FocusEntered += () => c.Selected?.Invoke(c);
        c.GuiInput += ev =>
        {
            if (ev is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left && mb.Pressed)
            {
                c.Selected?.Invoke(c);
                if (mb.DoubleClick) c.Activated?.Invoke(c);
            }
            else if (ev.IsActionPressed("ui_accept")) c.Activated?.Invoke(c);
        };
        return c;
    }

    public bool IsSelected
    {
        get => _selected;
        set
        {
            _selected = value;
            Restyle();
        }
    }

    public void SetThumbnail(Texture2D tex)
    {
        // A null texture is ignored, which leaves the placeholder or the current picture in place.
        if (tex == null) return;
        _thumb.Texture = tex;
        FrontEndUi.FadeIn(_thumb);
    }

    private void Restyle()
    {
        var (idle, hover, sel) = FrontEndUi.CardStyles();
        // When the card is both selected and hovered, the selected style wins.
        AddThemeStyleboxOverride("panel", _selected ? sel : _hover ? hover : idle);
    }
}
