using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI.FrontEnd;

/// <summary>A scrolling grid of save cards, with an optional leading card (such as a
/// continue banner) shown before the saves.</summary>
public partial class SaveGrid : ScrollContainer
{
    /// <summary>
    /// Read again on every Set, so changing it after _Ready updates the empty message at the next
    /// refresh.
    /// </summary>
    public string EmptyText = "No saved games yet.";

    public SaveEntry? Selected { get; private set; }
    public IReadOnlyList<SaveCard> Cards => _cards;

    public Action<SaveEntry?>? SelectionChanged;
    public Action<SaveEntry>? Activated;

    HFlowContainer _flow = null!;
    Control _empty = null!;
    readonly List<SaveCard> _cards = [];

    public override void _Ready()
    {
        HorizontalScrollMode = ScrollMode.Disabled;
        SizeFlagsVertical = SizeFlags.ExpandFill;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;

        var content = Ui.VBox();
        content.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        AddChild(content);

        // Flow rather than a fixed column count: cards take what the window gives them,
        // never cut a picture, and the grid reflows when the window is resized.
        _flow = new HFlowContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _flow.AddThemeConstantOverride("h_separation", 12);
        _flow.AddThemeConstantOverride("v_separation", 12);
        content.AddChild(Ui.Pad(_flow, top: 2, bottom: 2, left: 12, right: 12));

        _empty = new CenterContainer { CustomMinimumSize = new Vector2(0, 260) };
        _empty.Visible = false;
        var col = Ui.VBox(8);
        col.Alignment = BoxContainer.AlignmentMode.Center;
        var muted = Palette.TextMuted;
        // Color is a struct, so only this local copy gets the half alpha.
        muted.A = 0.5f;
        col.AddChild(Icons.Rect("save", 48, muted));
        var label = Ui.Text(EmptyText, Ui.TextStyle.Secondary, Palette.TextMuted);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        // Set finds the label by this name, so renaming it breaks that lookup and its cast.
        label.Name = "Label";
        col.AddChild(label);
        _empty.AddChild(col);
        content.AddChild(_empty);
    }

    /// <summary>Replace everything shown. A leading card (a continue banner that isn't a
    /// save) goes first and is never treated as a file.</summary>
    public void Set(IEnumerable<SaveEntry> saves, Control? leading = null)
    {
        FrontEndUi.Clear(_flow);
        _cards.Clear();
        // The leading card sits in the flow but never in _cards, so Select and SetThumbnail never
        // reach it.
        if (leading is not null) _flow.AddChild(leading);

        foreach (var entry in saves)
        {
            var card = SaveCard.Create(entry);
            card.Selected = Select;
            card.Activated = c => Activated?.Invoke(c.Entry);
            _flow.AddChild(card);
            _cards.Add(card);
        }

        // Shown only when there are no saves and no leading card either.
        _empty.Visible = _cards.Count == 0 && leading is null;
        ((Label)_empty.FindChild("Label", true, false)!).Text = EmptyText;

        // Keep the selection when the list is refreshed - the common case is a rescan
        // after a save, where jumping back to the first card would be disorienting.
        var keep = Selected is null ? null : _cards.FirstOrDefault(c => c.Entry.Folder == Selected.Folder);
        // Matched by folder because every card is new. If that save is gone, the selection clears
        // rather than moving to the first card, and SelectionChanged fires either way.
        Select(keep);
    }

    public void Select(SaveCard? card)
    {
        // Null deselects every card.
        foreach (var c in _cards) c.IsSelected = c == card;
        Selected = card?.Entry;
        SelectionChanged?.Invoke(Selected);
    }

    /// <summary>Select the first card, or clear the selection when there are none.</summary>
    public void SelectFirst() => Select(_cards.FirstOrDefault());

    public void SetThumbnail(string folder, Texture2D tex)
    {
        // Every card with this folder gets the texture, and no match does nothing.
        foreach (var c in _cards)
            if (c.Entry.Folder == folder) c.SetThumbnail(tex);
    }
}
