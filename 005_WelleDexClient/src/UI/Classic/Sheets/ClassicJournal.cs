using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI.Classic.Sheets;

// The journal: pnl_journal with a tab row (active quests, completed quests, all quests, world
// news) over a list. A quest row folds open to its current entry and earlier entries. The quests
// are the modern journal's (Ctx.Journal), which keeps them from the server's notices.
public partial class ClassicJournal : ClassicWindow
{
    /// <summary>A piece of world news: its headline, text, game day, milliseconds into that day, and priority.</summary>
    public sealed record WorldEntry(string Title, string Text, int Day, int Time, int Priority);

    private static readonly string[] TabNames = { "Active", "Completed", "All", "World" };
    private const float Row = 33f;

    private GuiLabel _title = null!;
    private Control _tabRow = null!;
    private SheetScroll _list = null!;
    private int _tab;
    private readonly HashSet<string> _unfolded = new(StringComparer.Ordinal);
    private IReadOnlyList<WorldEntry> _world = Array.Empty<WorldEntry>();

    protected override GuiPanel Build()
    {
        var a = Assets;
        // A layout definition wins. The panel model is the fallback.
        var p = GuiPanel.FromLayout(a, "journal") ?? GuiPanel.FromModel(a, "pnl_journal");
        _title = SheetKit.Text(p, a, new Rect2((p.Node("Title") ?? new(10, 10)).X, 1, 320, 18), "Journal", SheetKit.Label, null, 0, 0.5f);
        if (p.Get<GuiButton>("XButton") == null)
        {
            var x = GuiButton.Create(a, "ctl_btn_x", "");
            x.PlaceOrigin(p.Node("xbutton") ?? new(342, 18));
            p.AddChild(x);
            p.Register("XButton", x);
        }
        _tabRow = new Control { Position = new Vector2(6, 25), Size = new Vector2(331, 34), MouseFilter = Control.MouseFilterEnum.Pass };
        p.AddChild(_tabRow);
        _list = SheetScroll.Create(a, new Rect2(6, 68, 331, 400), new Rect2(343, 65, 14, 403), p);
        // One scroll step moves exactly one row.
        _list.Bar.Step = Row;
        return p;
    }

    public override void _Ready()
    {
        base._Ready();
        // Hidden windows skip the redraw; Refresh redraws when shown.
        Ctx.Journal.Changed += OnChanged;
        TreeExiting += () => Ctx.Journal.Changed -= OnChanged;
    }

    private void OnChanged()
    {
        if (Visible) Fill();
    }

    public override void Refresh() => Fill();

    public override void Open()
    {
        base.Open();
        Ctx.Journal.SetAttention(false);
        Ctx.Session.Request("journal");
    }

    /// <summary>Shows a tab: 0 active quests, 1 completed, 2 all, 3 world news.</summary>
    public void ShowTab(int tab)
    {
        _tab = Math.Clamp(tab, 0, TabNames.Length - 1);
        Fill();
    }

    /// <summary>Folds open the first quest of the tab shown (or the first piece of news).</summary>
    public void UnfoldFirst()
    {
        if (Shown().FirstOrDefault() is { } first) _unfolded.Add(first.Key);
        Fill();
    }

    /// <summary>The world news the World tab lists, newest first.</summary>
    public void SetWorldEntries(IEnumerable<WorldEntry> entries)
    {
        _world = entries.OrderByDescending(e => e.Day).ThenByDescending(e => e.Time).ToList();
        Fill();
    }

    /// <summary>The rows of the tab shown: a key for folding, the heading, and the folded-away lines.</summary>
    private IEnumerable<(string Key, string Heading, bool Done, IEnumerable<string> Lines)> Shown()
    {
        if (_tab == 3)
            return _world.Select((w, i) => ($"world:{i}", w.Title, false,
                (IEnumerable<string>)new[] { JournalPanel.Stamp(w.Day, w.Time), w.Text }));
        return Ctx.Journal.Quests
            .Where(q => _tab == 2 || q.Ended == (_tab == 1))
            .OrderBy(q => q.Priority)
            .Select(q => (q.Tag, q.Name, q.Ended,
                new[] { JournalPanel.Stamp(q.Day, q.Time), q.Text }
                    .Concat(q.History.SelectMany(h => new[] { JournalPanel.Stamp(h.Day, h.Time), h.Text }))));
    }

    public void Fill()
    {
        var a = Assets;
        foreach (var n in _tabRow.GetChildren()) { _tabRow.RemoveChild(n); n.QueueFree(); }
        _list.Clear();
        _title.Text = "Journal - " + TabNames[_tab];

        float tabWidth = _tabRow.Size.X / TabNames.Length;
        for (int i = 0; i < TabNames.Length; i++)
        {
            // The loop variable is shared by all iterations, so each tab keeps its own copy.
            int index = i;
            _tabRow.AddChild(new TreeRow
            {
                Assets = a, Arrow = 0, HideIconBox = true, Text = TabNames[i], Dim = i != _tab,
                Position = new Vector2(MathF.Round(i * tabWidth), 0), Size = new Vector2(MathF.Round(tabWidth) + 1, 34),
                Clicked = () => ShowTab(index),
            });
        }

        float y = 0;
        float width = _list.Size.X;
        foreach (var (key, heading, done, lines) in Shown())
        {
            bool open = _unfolded.Contains(key);
            var row = new TreeRow
            {
                Assets = a, Arrow = open ? 1 : -1, HideIconBox = true, Text = NwnText.Strip(heading), Dim = done,
                Position = new Vector2(0, y), Size = new Vector2(width, 34),
            };
            row.Clicked = () =>
            {
                if (!_unfolded.Remove(key)) _unfolded.Add(key);
                Fill();
            };
            _list.Content.AddChild(row);
            y += Row;
            if (!open) continue;
            foreach (string line in lines.Select(NwnText.Strip).Where(l => l.Length > 0))
            {
                var label = GuiLabel.Create(a, line, SheetKit.Body, SheetKit.White, 0, 0);
                label.Wrap = true;
                // The label is as tall as the font wraps the line into its width.
                float height = label.Font.Wrap(line, width - 24).Count * label.Font.LineHeight;
                label.Position = new Vector2(12, y + 4);
                label.Size = new Vector2(width - 24, height);
                _list.Content.AddChild(label);
                y += height + 8;
            }
        }
        _list.SetContentHeight(y + 1);
    }
}
