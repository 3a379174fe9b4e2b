using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.Kit;
using WelleDex.Net;

namespace WelleDex.Client.UI;

/// <summary>
/// The journal (key J): the character's quests from the server's "journal" notices, in an Active and a
/// Completed tab, with the chosen quest's current entry and its earlier entries. A new entry arriving
/// while the journal is closed raises <see cref="Attention"/> until it is opened.
/// </summary>
public partial class JournalPanel : UiTheme.Window
{
    public ClientSession Session = null!;

    /// <summary>One quest as the server last described it.</summary>
    public sealed record Quest(string Tag, string Name, string Text, bool Ended, int Priority, int Xp,
        int Day, int Time, IReadOnlyList<(string Text, int Day, int Time)> History);

    readonly Dictionary<string, Quest> _quests = new(StringComparer.Ordinal);

    /// <summary>The quests in the order they were first written.</summary>
    public IReadOnlyList<Quest> Quests => _quests.Values.ToList();

    /// <summary>Raised whenever a quest is added, changed or removed.</summary>
    public event Action? Changed;

    public bool Attention { get; private set; }
    public event Action? AttentionChanged;

    bool _completed;
    string _selected = "";
    PillTabs _tabs = null!;
    VBoxContainer _list = null!;
    RichTextLabel _entry = null!;

    public static JournalPanel Create(ClientSession session)
    {
        // Offsets of half of 720×480 centre the window on its anchors.
        var p = Create<JournalPanel>("Journal", new Vector2(720, 480), "book");
        p.Session = session;
        p.AnchorLeft = p.AnchorRight = 0.5f;
        p.AnchorTop = p.AnchorBottom = 0.5f;
        p.OffsetLeft = -360;
        p.OffsetRight = 360;
        p.OffsetTop = -240;
        p.OffsetBottom = 240;
        return p;
    }

    public override void _Ready()
    {
        _tabs = new PillTabs();
        _tabs.Add("Active");
        _tabs.Add("Completed");
        _tabs.Select(0, notify: false);
        _tabs.Changed += i => SetTab(i == 1);
        Body.AddChild(_tabs);

        var split = Ui.HBox(12);
        split.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        Body.AddChild(split);

        var listBox = new PanelContainer { CustomMinimumSize = new Vector2(240, 0) };
        listBox.AddThemeStyleboxOverride("panel", Styles.Inset(6));
        split.AddChild(listBox);
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        listBox.AddChild(scroll);
        _list = Ui.VBox(2);
        _list.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        scroll.AddChild(_list);

        _entry = new RichTextLabel
        {
            BbcodeEnabled = true,
            FitContent = false,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        Ui.Style(_entry, Ui.TextStyle.Reading);
        split.AddChild(_entry);

        Session.NotifyReceived += OnNotify;
        VisibilityChanged += () => { if (Visible) SetAttention(false); };
        Fill();
    }

    public override void _ExitTree() => Session.NotifyReceived -= OnNotify;

    public void Toggle()
    {
        if (Visible) Close();
        else { Visible = true; Session.Request("journal"); }
    }

    /// <summary>Shows the completed quests (true) or the active ones (false).</summary>
    public void SetTab(bool completed)
    {
        _completed = completed;
        _tabs?.Select(completed ? 1 : 0, notify: false);
        Fill();
    }

    public void SetAttention(bool on)
    {
        if (Attention == on) return;
        Attention = on;
        AttentionChanged?.Invoke();
    }

    void OnNotify(NotifyMessage m)
    {
        if (m.Kind == "journal-reset")
        {
            _quests.Clear();
            Changed?.Invoke();
            Fill();
            return;
        }
        if (m.Kind != "journal") return;
        using var doc = JsonDocument.Parse(m.Json);
        var r = doc.RootElement;
        string tag = Str(r, "tag");
        if (Flag(r, "removed"))
            _quests.Remove(tag);
        else
        {
            var history = new List<(string, int, int)>();
            if (r.TryGetProperty("history", out var h) && h.ValueKind == JsonValueKind.Array)
                foreach (var e in h.EnumerateArray()) history.Add((Str(e, "text"), Int(e, "day"), Int(e, "time")));
            _quests[tag] = new Quest(tag, Str(r, "name"), Str(r, "text"), Flag(r, "end"), Int(r, "priority"),
                Int(r, "xp"), Int(r, "day"), Int(r, "time"), history);
        }
        // Only a notice that shows the update line asks for the player's attention.
        if (Flag(r, "update") && !Visible) SetAttention(true);
        Changed?.Invoke();
        Fill();
    }

    void Fill()
    {
        if (_list == null) return;
        foreach (var n in _list.GetChildren()) { _list.RemoveChild(n); n.QueueFree(); }
        var shown = _quests.Values.Where(q => q.Ended == _completed).OrderBy(q => q.Priority).ToList();
        if (!shown.Any(q => q.Tag == _selected)) _selected = shown.FirstOrDefault()?.Tag ?? "";
        foreach (var q in shown)
        {
            string tag = q.Tag;
            var button = Ui.Button(NwnText.Strip(q.Name), () => { _selected = tag; Fill(); },
                tag == _selected ? "PrimaryButton" : "GhostButton");
            button.Alignment = HorizontalAlignment.Left;
            button.ClipText = true;
            _list.AddChild(button);
        }
        if (shown.Count == 0)
            _list.AddChild(Ui.Text(_completed ? "No completed quests." : "No active quests.", Ui.TextStyle.Caption));
        _entry.Text = _quests.TryGetValue(_selected, out var quest) ? Describe(quest) : "";
    }

    /// <summary>The quest's current entry, then its earlier entries, newest first.</summary>
    static string Describe(Quest q)
    {
        var text = $"[b]{NwnText.Strip(q.Name)}[/b]\n{Stamp(q.Day, q.Time)}\n\n{NwnText.Strip(q.Text)}";
        foreach (var (entry, day, time) in q.History)
            text += $"\n\n[color=#{Palette.TextMuted.ToHtml(false)}]{Stamp(day, time)}\n{NwnText.Strip(entry)}[/color]";
        return text;
    }

    /// <summary>
    /// A game-calendar stamp: the day number counts 28-day months of 12 to the year, the time is
    /// milliseconds into the day.
    /// </summary>
    public static string Stamp(int day, int time)
    {
        if (day <= 0) return "";
        int year = day / 336, month = day % 336 / 28 + 1, date = day % 28 + 1;
        return $"{year}-{month:00}-{date:00} {time / 3600000 % 24:00}:{time / 60000 % 60:00}";
    }

    static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    static int Int(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.TryGetInt32(out var i) ? i : 0;

    /// <summary>True for JSON true or a non-zero number.</summary>
    static bool Flag(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v)
        && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) && i != 0);
}
