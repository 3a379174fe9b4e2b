using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using WelleDex.Client.UI.Kit;
using WelleDex.Game.SaveGames;

namespace WelleDex.Client.UI.FrontEnd;

/// <summary>The Load Game screen: saves in a grid, with the selection and the Load button beneath.</summary>
public partial class LoadGameScreen : VBoxContainer
{
    /// <summary>
    /// Must be set before the screen enters the tree, since _Ready reads the saves directory from
    /// it.
    /// </summary>
    public required GamePathsHolder Paths;

    // Invoked with the save to load.
    public Action<SaveEntry> Load;

    private SaveGrid _grid;
    private Button _load;
    private Label _detail;

    public override void _Ready()
    {
        AddThemeConstantOverride("separation", 16);
        SizeFlagsVertical = SizeFlags.ExpandFill;

        AddChild(FrontEndUi.Header("Load game", "Continue a journey", "Single-player saves, newest first"));

        _grid = new SaveGrid { EmptyText = "No saved games yet. Start a new game and save with Ctrl+F5 or from the game menu." };
        AddChild(_grid);

        // A strip under the grid: what is selected, and the button that acts on it.
        var strip = Ui.HBox(12);
        _detail = Ui.Text("", Ui.TextStyle.Small);
        _detail.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _detail.ClipText = true;
        _detail.VerticalAlignment = VerticalAlignment.Center;
        strip.AddChild(_detail);
        _load = Ui.Primary("Load", () =>
        {
            // Guards the click when nothing is selected, such as with an empty save folder.
            if (_grid.Selected is { } save)
            {
                Load?.Invoke(save);
            }
        });
        _load.CustomMinimumSize = new Vector2(180f, 46f);
        _load.AddThemeFontSizeOverride("font_size", 17);
        strip.AddChild(_load);
        AddChild(strip);

        // Assigned before Refresh below runs, so the first selection made there can already update
        // the button and the detail line.
        _grid.SelectionChanged = s =>
        {
            _load.Disabled = s == null;
            _detail.Text = s == null ? "" : $"{s.Module}  ·  saved {s.SavedAt:f}";
        };
        _grid.Activated = s => Load?.Invoke(s);

        Refresh();
    }

    /// <summary>Re-reads the save directory.</summary>
    public void Refresh()
    {
        string dir = Paths.SavesDir;
        var saves = ReadSaves(dir);
        // Cards must exist before thumbnails are attached to them by folder.
        _grid.Set(saves, null);
        _grid.SelectFirst();

        // Only saves that carry a screenshot get a thumbnail.
        foreach (SaveEntry save in saves.Where(s => s.HasScreen))
        {
            // The screenshot is read per save, one disk read for each save that has one.
            _grid.SetThumbnail(save.Folder, FrontEndContent.Tga(SaveGameService.ReadScreen(dir, save.Folder)));
        }
    }

    public void FocusFirst()
    {
        // An empty save folder leaves no card to focus.
        if (_grid.Cards.Count > 0)
        {
            _grid.Cards[0].GrabFocus();
        }
    }

    /// <summary>The save folder as menu entries.</summary>
    public static List<SaveEntry> ReadSaves(string dir) =>
        SaveGameService.List(dir).Select(s => new SaveEntry(
            s.Folder, s.Name, s.Kind.ToString().ToLowerInvariant(), s.SavedAt,
            NwnText.Strip(s.AreaName), NwnText.Strip(s.PlayerName),
            s.PlayedSeconds, NwnText.Strip(s.Module), s.HasScreen,
            s.ModulePath)).ToList();
}
