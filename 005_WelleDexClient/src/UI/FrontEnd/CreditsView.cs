/*
 * Builds a vertically scrolling credits page whose rows are added to a padded column in the order
 * they appear on screen. _Ready lays out two prose blocks from Block, then sections of name,
 * detail and licence rows from Licence. The icon section mixes fixed text with rows that
 * IconCredits reads from a credits table bundled with the icons at runtime. Block and Licence
 * return detached controls for _Ready to add.
 */
using Godot;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI.FrontEnd;

/// <summary>
/// Credits from the window menu. Required by the licences the game's typefaces ship under,
/// which want attribution wherever they are redistributed.
/// </summary>
public partial class CreditsView : ScrollContainer
{
    public override void _Ready()
    {
        // Only vertical scrolling is allowed, so long lines must wrap rather than widen the page;
        // this is why each text label below turns on autowrap.
        HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        SizeFlagsVertical = SizeFlags.ExpandFill;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;

        var body = Ui.VBox(16);
        body.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // The padding wrapper, not body, becomes the scroll container's single child, so the
        // margins scroll along with the content.
        var pad = Ui.Pad(body, 4, 4, 18, 24);
        pad.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        AddChild(pad);

        body.AddChild(Block("WelleDex",
            "An open-source reimplementation of the Aurora engine that runs original Neverwinter Nights modules and persistent worlds. Built with Godot and .NET."));

        body.AddChild(Block("Neverwinter Nights",
            "Neverwinter Nights is a trademark of Wizards of the Coast. All game content shown (models, textures, music, text, modules) is read at runtime from your own installation and is not part of this program. This engine is not affiliated with or endorsed by Beamdog, BioWare or Wizards of the Coast."));

        body.AddChild(Ui.Section("Typefaces"));
        body.AddChild(Licence("Cinzel", "Copyright 2020 The Cinzel Project Authors (github.com/NDISCOVER/Cinzel)", "SIL Open Font License 1.1"));
        body.AddChild(Licence("Inter", "Copyright 2020 The Inter Project Authors (github.com/rsms/inter)", "SIL Open Font License 1.1"));
        body.AddChild(Licence("EB Garamond", "Copyright 2017 The EB Garamond Project Authors (github.com/octaviopardo/EBGaramond12)", "SIL Open Font License 1.1"));

        body.AddChild(Ui.Section("Interface icons"));
        var icons = Ui.Text(
            "Icons from game-icons.net, licensed under Creative Commons Attribution 3.0 (creativecommons.org/licenses/by/3.0). " +
            "The black background square was removed so the glyphs can be tinted. " +
            "The close icon was drawn for this project.", Ui.TextStyle.Small);
        icons.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        body.AddChild(icons);
        // Each row read from the icon table gets an empty licence, so Licence leaves out its
        // right-hand column; if the table is missing, only the paragraph above appears.
        foreach (var (name, authors) in IconCredits())
            body.AddChild(Licence(name, authors, ""));

        body.AddChild(Ui.Section("Software"));
        body.AddChild(Licence("Godot Engine", "Copyright (c) 2014-present Godot Engine contributors; (c) 2007-2014 Juan Linietsky, Ariel Manzur", "MIT License"));
        body.AddChild(Licence(".NET", "Copyright (c) .NET Foundation and contributors", "MIT License"));
        body.AddChild(Licence("LiteNetLib", "Copyright (c) 2020 Ruslan Pyrch", "MIT License"));
        body.AddChild(Licence("Microsoft.Data.Sqlite, SQLitePCLRaw", "Copyright (c) .NET Foundation; Eric Sink", "MIT License (SQLite: public domain)"));
    }

    /// <summary>
    /// A heading in the accent colour over a wrapped reading paragraph, with 6 pixels between them.
    /// </summary>
    private static Control Block(string title, string text)
    {
        var v = Ui.VBox(6);
        v.AddChild(Ui.Text(title, Ui.TextStyle.Title, Palette.AccentBright, 24));
        var body = Ui.Text(text, Ui.TextStyle.Reading, Palette.TextSecondary, 17);
        body.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        v.AddChild(body);
        return v;
    }

    /// <summary>
    /// One row with three columns: a bold name, an expanding small detail and, optionally, a
    /// right-aligned licence caption.
    /// </summary>
    private static Control Licence(string name, string detail, string licence)
    {
        var h = Ui.HBox(16);
        var n = Ui.Text(name, Ui.TextStyle.Strong);
        // The fixed 220-pixel minimum keeps the name column the same width on every row, so the
        // details line up across the whole page.
        n.CustomMinimumSize = new Vector2(220, 0);
        n.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        h.AddChild(n);
        var d = Ui.Text(detail, Ui.TextStyle.Small);
        d.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        d.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        h.AddChild(d);
        // An empty licence string leaves the row with two columns, so the detail takes the width
        // the caption would have used.
        if (licence.Length > 0)
        {
            var l = Ui.Text(licence, Ui.TextStyle.Caption, Palette.Accent);
            l.HorizontalAlignment = HorizontalAlignment.Right;
            l.CustomMinimumSize = new Vector2(170, 0);
            l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            h.AddChild(l);
        }
        return h;
    }

    /// <summary>
    /// CREDITS.md is a pipe-separated table: file |
    /// Authors | Source | Licence.
    /// </summary>
    public static List<(string Authors, string Source)> IconCredits()
    {
        var result = new List<(string, string)>();
        // A missing table yields an empty list rather than an error, so the credits page still
        // builds.
        if (!Godot.FileAccess.FileExists("res://Assets/Icons/CREDITS.md")) return result;
        foreach (var raw in Godot.FileAccess.GetFileAsString("res://Assets/Icons/CREDITS.md").Split('\n'))
        {
            // The text is split on '\n' only; TrimEntries also strips a trailing '\r' from each
            // cell, so files with Windows line endings parse the same way.
            var cells = raw.Split('|', StringSplitOptions.TrimEntries);
            // Skips short rows, rows whose second cell is blank, the header row (second cell
            // "Authors") and the Markdown separator row.
            if (cells.Length < 4 || cells[1].Length == 0 || cells[1] == "Authors" || cells[1].StartsWith("---")) continue;
            // Only the second and third cells are kept; the fourth is read by nothing here.
            result.Add((cells[1], cells[2]));
        }
        return result;
    }
}
