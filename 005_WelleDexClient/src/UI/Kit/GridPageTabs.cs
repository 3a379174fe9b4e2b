/*
 * Builds a column of toggle tabs, one per page of an ItemGrid, that change the grid's page when
 * clicked or when a dragged item rests on them. Create styles each tab and gives it a Turn
 * callback that sets Grid.Page and calls Refresh. Refresh then syncs each tab's pressed state,
 * fill dot and tooltip from the grid. Tabs read the grid only inside Refresh, so changes made
 * elsewhere show once it is called.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace WelleDex.Client.UI.Kit;

/// <summary>
/// The page selector for a paged grid: one vertical tab per page.
/// </summary>
public partial class GridPageTabs : VBoxContainer
{
    public ItemGrid Grid;

    private readonly List<Button> _tabs = new List<Button>();
    /// <summary>
    /// Labels for the first ten pages; later pages fall back to their 1-based number, so index 11
    /// shows "12".
    /// </summary>
    private static readonly string[] Numerals = {"I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X"};

    public static GridPageTabs Create(ItemGrid grid)
    {
        var tabs = new GridPageTabs { Grid = grid };
        tabs.AddThemeConstantOverride("separation", 4);

        for (int page = 0; page < grid.Spec.Pages; page++)
        {
            // A for loop shares one variable across iterations, so each Turn closure needs its own
            // copy of the page index.
            int captured = page;
            // Tab height splits the grid's page height among the pages, minus the 4 px separation,
            // with a floor of 28; e.g. Cell 40, PageHeight 6, Pages 3 gives 240 / 3 - 4 = 76.
            var button = new PageTab
            {
                Text = page < Numerals.Length ? Numerals[page] : (page + 1).ToString(),
                ToggleMode = true,
                FocusMode = Control.FocusModeEnum.None,
                CustomMinimumSize = new Vector2(
                    34, Math.Max(28, grid.Cell * grid.Spec.PageHeight / grid.Spec.Pages - 4)),
                TooltipText = $"Page {page + 1}",
                Turn = () =>
                {
                    // Only an actual page change touches the grid and re-syncs every tab.
                    if (grid.Page != captured) { grid.Page = captured; tabs.Refresh(); }
                },
            };
            button.AddThemeFontOverride("font", Fonts.Display);
            button.AddThemeFontSizeOverride("font_size", 13);
            button.AddThemeStyleboxOverride("normal", Styles.Box(
                new Color(1, 1, 1, 0.03f), 6, Palette.Line, shadow: 0));
            button.AddThemeStyleboxOverride("hover", Styles.Box(
                new Color(1, 1, 1, 0.07f), 6, Palette.LineStrong, shadow: 0));
            var chosen = Styles.Box(new Color(
                Palette.Accent.R, Palette.Accent.G, Palette.Accent.B, 0.16f), 6, Palette.Accent,
                shadow: 0);
            button.AddThemeStyleboxOverride("pressed", chosen);
            // The chosen tab keeps the same look while hovered.
            button.AddThemeStyleboxOverride("hover_pressed", chosen);
            button.AddThemeColorOverride("font_color", Palette.TextSecondary);
            button.AddThemeColorOverride("font_pressed_color", Palette.AccentBright);
            button.AddThemeColorOverride("font_hover_pressed_color", Palette.AccentBright);
            button.Pressed += button.Turn;
            tabs.AddChild(button);
            tabs._tabs.Add(button);
        }
        tabs.Refresh();
        return tabs;
    }

    public void Refresh()
    {
        for (int page = 0; page < _tabs.Count; page++)
        {
            // Sets the state without emitting toggle signals while syncing to the grid.
            _tabs[page].SetPressedNoSignal(page == Grid.Page);
            ((PageTab)_tabs[page]).Filled = Grid.CountOnPage(page) > 0;
            _tabs[page].TooltipText = $"Page {page + 1}: {Grid.CountOnPage(page)} items";
        }
    }

    // Holding a dragged item over a tab turns to its page; a short dwell
    // so merely passing over a tab doesn't count.
    private partial class PageTab : Button
    {
        public Action Turn;

        // A dot marks a page that holds something.
        private bool _filled;
        public bool Filled
        {
            get => _filled;
            set { _filled = value; QueueRedraw(); }
        }
        public override void _Draw()
        {
            if (_filled) DrawCircle(new Vector2(Size.X - 6, 6), 2.2f, Palette.Accent);
        }

        private double _dragHover;
        private bool _dragWasOver;

        public override bool _CanDropData(Vector2 atPosition, Variant data)
        {
            // Nothing drops on a tab; an item dragged over it only arms the dwell.
            if (ItemDragging.From(data) != null
                && new Rect2(Vector2.Zero, Size).HasPoint(atPosition))
                _dragWasOver = true;
            // Returning false means the tab never accepts the drop.
            return false;
        }

        /// <summary>
        /// The dwell timer resets whenever the drag ends, the drag is unarmed, the pointer leaves,
        /// or this is the current page. At 60 fps, about 30 frames of hovering trigger Turn.
        /// </summary>
        public override void _Process(double delta)
        {
            // Half a second of dragging over the tab turns to its page;
            // the current page's tab does nothing.
            if (!GetViewport().GuiIsDragging() || !_dragWasOver
                || !GetGlobalRect().HasPoint(ItemDragging.Pointer(this)) || ButtonPressed)
            {
                _dragHover = 0;
                return;
            }
            _dragHover += delta;
            // Once Turn runs, Refresh presses this tab, so the next frame resets the timer.
            if (_dragHover >= 0.5) { _dragHover = 0; Turn(); }
        }
    }
}
