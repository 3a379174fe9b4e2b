/*
 * Collects what a playtest saw (stats, areas, quests, conversations, bugs and a timeline) and
 * writes it out three ways. Callers fill the public lists and call Count and Event while the test
 * runs, then call Write once per snapshot. Write serializes the object itself to report.json and
 * renders the same data through Markdown and Html. Both renderers share BugGroups for bug order, T
 * for times, and Short for trimming long text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelleDex.Client.Playtest;

/// <summary>
/// A bug, deduplicated by a key that is stable across reloads of the same module
/// (where and what happened — never HP values, monster runtime ids, or counts).
/// </summary>
public sealed class PlaytestBug
{
    public string Kind { get; set; } = "";
    public string Key { get; set; } = "";
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Area { get; set; } = "";
    public double Time { get; set; }
    /// <summary>
    /// Starts at one, so a bug that was recorded once counts as one occurrence. Both renderers sum
    /// Count for their total occurrence figures.
    /// </summary>
    public int Count { get; set; } = 1;
    /// <summary>
    /// Null means no image: the JSON options drop the property, and neither renderer emits an image
    /// tag.
    /// </summary>
    public string Screenshot { get; set; }
    public List<string> Log { get; set; } = new();
}

public sealed class PlaytestArea
{
    public string ResRef { get; set; } = "";
    public string Name { get; set; } = "";
    public double FirstEntered { get; set; }
    public int Visits { get; set; }
    public double Seconds { get; set; }
    public string Screenshot { get; set; }
    public int Talked { get; set; }
    public int Used { get; set; }
    public int Fought { get; set; }
    public int Transitions { get; set; }
}

public sealed class PlaytestConversation
{
    public string Speaker { get; set; } = "";
    public string Area { get; set; } = "";
    public string FirstLine { get; set; } = "";
    /// <summary>
    /// Starts at one so a newly added conversation already counts the first time it was heard.
    /// </summary>
    public int Times { get; set; } = 1;
    public double Time { get; set; }
    public int Nodes { get; set; }
    public int Replies { get; set; }
    public string Screenshot { get; set; }
}

public sealed class PlaytestQuest
{
    public string Tag { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Rendered in stored order joined by arrows, so the list order is the progression the report
    /// shows.
    /// </summary>
    public List<int> States { get; set; } = new();
    public bool Finished { get; set; }
    public string LastText { get; set; } = "";
    public double FirstTime { get; set; }
    public double LastTime { get; set; }
}

public sealed class PlaytestEvent
{
    public double Time { get; set; }
    public string Kind { get; set; } = "";
    public string Text { get; set; } = "";
}

/// <summary>
/// What a playtest leaves behind: report.json (machine-readable),
/// report.md (for the person fixing it) and report.html (with the screenshots inline).
/// </summary>
public sealed class PlaytestReport
{
    /// <summary>
    /// Null properties are left out, so an unset Screenshot does not appear in report.json at all.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public string Module { get; set; } = "";
    public string Character { get; set; } = "";
    public string Started { get; set; } = "";
    public double Seconds { get; set; }
    public bool GodMode { get; set; }
    public string Outcome { get; set; } = "running";

    public Dictionary<string, int> Stats { get; set; } = new();
    public List<PlaytestArea> Areas { get; set; } = new();
    public List<PlaytestQuest> Quests { get; set; } = new();
    public List<PlaytestConversation> Conversations { get; set; } = new();
    public List<PlaytestBug> Bugs { get; set; } = new();
    public List<PlaytestEvent> Timeline { get; set; } = new();

    /// <summary>
    /// GetValueOrDefault gives 0 for an unseen stat, so the first Count("kills") stores 1 and
    /// Count("kills", 3) then stores 4.
    /// </summary>
    public void Count(string stat, int by = 1) => Stats[stat] = Stats.GetValueOrDefault(stat) + by;

    public void Event(double time, string kind, string text)
    {
        // Times are rounded to a tenth of a second. Past 3000 entries the oldest event is dropped,
        // so a long run keeps only its latest events. RemoveAt(0) shifts the whole list each time.
        Timeline.Add(new PlaytestEvent { Time = Math.Round(time, 1), Kind = kind, Text = text });
        if (Timeline.Count > 3000) Timeline.RemoveAt(0);
    }

    public void Write(string dir)
    {
        // CreateDirectory does nothing if the directory exists, and each WriteAllText replaces an
        // earlier report in the same directory.
        Directory.CreateDirectory(dir);
        // Serializes every public property, including the nested lists. The static options field
        // is not part of the output.
        File.WriteAllText(Path.Combine(dir, "report.json"), JsonSerializer.Serialize(this, Json));
        File.WriteAllText(Path.Combine(dir, "report.md"), Markdown());
        File.WriteAllText(Path.Combine(dir, "report.html"), Html());
    }

    /// <summary>
    /// Formats as minutes:seconds without wrapping to hours, so 125.7 gives "02:05" and 3725 gives
    /// "62:05".
    /// </summary>
    private static string T(double seconds)
        => $"{(int)(seconds / 60):00}:{(int)(seconds % 60):00}";

    /// <summary>
    /// Bugs are grouped by Kind, ordered by KindOrder, and ties are broken by total occurrences,
    /// highest first. For example, a "ui" kind with 7 occurrences comes before a "ui"-ranked tie
    /// with 3 but after any "exception" group.
    /// </summary>
    private IEnumerable<IGrouping<string, PlaytestBug>> BugGroups()
        => Bugs.GroupBy(b => b.Kind).OrderBy(g => KindOrder(g.Key)).ThenByDescending(g => g.Sum(b => b.Count));

    /// <summary>
    /// Lower numbers are listed first, and any kind not named here sorts last with 11.
    /// </summary>
    private static int KindOrder(string kind) => kind switch
    {
        "exception" => 0, "stuck-screen" or "black-screen" or "loading" => 1,
        "cutscene" or "no-control" => 2, "dialog-loop" or "dialog" => 3, "ui" => 4,
        "script-error" => 5, "stuck" or "combat" or "transition" => 6, "module-switch" => 7,
        "unimplemented" => 8, "content" => 9, "frame-spike" => 10, _ => 11
    };

    private string Markdown()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"# Playtest: {Module}");
        sb.AppendLine();
        sb.AppendLine($"- Character: {Character}{(GodMode ? " (god mode)" : "")}");
        sb.AppendLine($"- Started: {Started}, ran {T(Seconds)} — outcome: **{Outcome}**");
        sb.AppendLine($"- Areas: {Areas.Count}, conversations: {Conversations.Count}, quests touched: {Quests.Count}, bugs: {Bugs.Count} distinct ({Bugs.Sum(b => b.Count)} occurrences)");
        if (Stats.Count > 0)
            sb.AppendLine("- Stats: " + string.Join(", ", Stats.OrderBy(k => k.Key).Select(k => $"{k.Key} {k.Value}")));

        sb.AppendLine();
        sb.AppendLine("## Bugs");
        foreach (var group in BugGroups())
        {
            sb.AppendLine();
            // "distinct" is the number of bug entries in the group, and "total" is the sum of
            // their Count values.
            sb.AppendLine($"### {group.Key} ({group.Count()} distinct, {group.Sum(b => b.Count)} total)");
            foreach (var b in group.OrderBy(b => b.Time))
            {
                sb.AppendLine();
                sb.AppendLine($"- **{Escape(b.Title)}** — {b.Area} at {T(b.Time)}{(b.Count > 1 ? $", ×{b.Count}" : "")}");
                // Continuation lines get two spaces of indentation so a multi-line detail stays
                // inside its list item.
                if (b.Detail.Length > 0) sb.AppendLine($"  {Escape(b.Detail).Replace("\n", "\n  ")}");
                if (b.Screenshot != null) sb.AppendLine($"  ![{b.Kind}]({b.Screenshot})");
                if (b.Log.Count > 0)
                {
                    // The fence is indented to match, so the log block renders under its bug
                    // instead of ending the list.
                    sb.AppendLine("  ```");
                    foreach (var l in b.Log) sb.AppendLine("  " + l);
                    sb.AppendLine("  ```");
                }
            }
        }

        sb.AppendLine();
        sb.AppendLine("## Areas");
        sb.AppendLine();
        sb.AppendLine("| Area | ResRef | First | Visits | Time | Talked | Used | Fought | Exits taken |");
        sb.AppendLine("|---|---|---|---|---|---|---|---|---|");
        foreach (var a in Areas)
            sb.AppendLine($"| {Escape(a.Name)} | {a.ResRef} | {T(a.FirstEntered)} | {a.Visits} | {T(a.Seconds)} | {a.Talked} | {a.Used} | {a.Fought} | {a.Transitions} |");

        sb.AppendLine();
        sb.AppendLine("## Quests");
        sb.AppendLine();
        foreach (var q in Quests)
            sb.AppendLine($"- **{Escape(q.Name)}** ({q.Tag}) states {string.Join(" → ", q.States)}{(q.Finished ? " — finished" : "")}: {Escape(Short(q.LastText, 200))}");

        sb.AppendLine();
        sb.AppendLine("## Conversations");
        sb.AppendLine();
        foreach (var c in Conversations)
            sb.AppendLine($"- {T(c.Time)} **{Escape(c.Speaker)}** ({c.Area}) ×{c.Times}, {c.Nodes} lines, {c.Replies} replies: “{Escape(Short(c.FirstLine, 120))}”");

        sb.AppendLine();
        sb.AppendLine("## Timeline");
        sb.AppendLine();
        foreach (var e in Timeline)
            sb.AppendLine($"- {T(e.Time)} `{e.Kind}` {Escape(e.Text)}");

        return sb.ToString();
    }

    private static string Short(string s, int n)
    {
        s = s.Replace('\n', ' ').Trim();
        // Newlines become spaces and the ends are trimmed before measuring. A longer string keeps
        // n-1 characters plus an ellipsis, so Short("abcdefgh", 5) gives "abcd…", exactly n long.
        return s.Length <= n ? s : s[..(n - 1)] + "…";
    }

    /// <summary>
    /// Escaping pipes keeps text from splitting Markdown table cells. Turning angle brackets into
    /// entities stops viewers from treating logged text as inline HTML.
    /// </summary>
    private static string Escape(string s) => s.Replace("|", "\\|").Replace("<", "&lt;").Replace(">", "&gt;");

    private string Html()
    {
        // Every string taken from the data passes through H. T output and plain integers are
        // appended directly because they hold only digits and separators.
        string H(string s) => System.Net.WebUtility.HtmlEncode(s);
        var sb = new System.Text.StringBuilder();
        // The stylesheet is inlined so report.html is a single file. Screenshot paths are used as
        // given for both the link and the image.
        sb.Append("<!doctype html><meta charset=utf-8><title>Playtest ").Append(H(Module)).Append("</title><style>")
          .Append("body{font:14px system-ui,sans-serif;background:#111418;color:#ddd;margin:24px;max-width:1300px}h1,h2,h3{color:#e3c27a}")
          .Append("a{color:#9cf}.bug{border:1px solid #333;border-radius:8px;padding:10px;margin:10px 0;background:#181c22;overflow:hidden}")
          .Append(".bug img,.thumbs img{max-width:320px;max-height:180px;border:1px solid #444;border-radius:4px;float:right;margin-left:12px}")
          .Append("pre{background:#0b0d10;padding:8px;overflow:auto;font-size:12px;max-height:260px;clear:both}table{border-collapse:collapse}td,th{border:1px solid #333;padding:4px 8px}")
          .Append(".thumbs{display:flex;flex-wrap:wrap;gap:10px}.thumbs figure{margin:0;width:330px}.thumbs img{float:none}figcaption{font-size:12px;color:#aaa}")
          .Append(".k{color:#e3c27a;font-weight:600}</style>");

        sb.Append("<h1>Playtest: ").Append(H(Module)).Append("</h1><p>Character ").Append(H(Character))
          .Append(GodMode ? " (god mode)" : "").Append(" · started ").Append(H(Started)).Append(" · ran ").Append(T(Seconds))
          .Append(" · outcome <b>").Append(H(Outcome)).Append("</b><br>")
          .Append($"{Areas.Count} areas · {Conversations.Count} conversations · {Quests.Count} quests · {Bugs.Count} distinct bugs ({Bugs.Sum(b => b.Count)} total)</p>");
        if (Stats.Count > 0)
            sb.Append("<p>").Append(H(string.Join(" · ", Stats.OrderBy(k => k.Key).Select(k => $"{k.Key} {k.Value}")))).Append("</p>");

        sb.Append("<h2>Bugs</h2>");
        foreach (var group in BugGroups())
        {
            // Unlike the Markdown heading, this one shows only the number of distinct bugs in the
            // group.
            sb.Append($"<h3>{H(group.Key)} ({group.Count()})</h3>");
            foreach (var b in group.OrderBy(b => b.Time))
            {
                sb.Append("<div class=bug>");
                if (b.Screenshot != null)
                    sb.Append($"<a href=\"{H(b.Screenshot)}\"><img src=\"{H(b.Screenshot)}\" loading=lazy></a>");
                sb.Append($"<span class=k>{H(b.Title)}</span><br>{H(b.Area)} at {T(b.Time)}{(b.Count > 1 ? $" · ×{b.Count}" : "")}");
                // The text is encoded first and line breaks are added afterwards. In the other
                // order, the br tags would themselves be escaped.
                if (b.Detail.Length > 0) sb.Append("<p>").Append(H(b.Detail).Replace("\n", "<br>")).Append("</p>");
                if (b.Log.Count > 0)
                    sb.Append("<pre>").Append(H(string.Join("\n", b.Log))).Append("</pre>");
                sb.Append("</div>");
            }
        }

        // Areas and conversations use the same thumbs flex layout, one figure per entry with an
        // optional screenshot.
        sb.Append("<h2>Areas</h2><div class=thumbs>");
        foreach (var a in Areas)
        {
            sb.Append("<figure>");
            if (a.Screenshot != null) sb.Append($"<a href=\"{H(a.Screenshot)}\"><img src=\"{H(a.Screenshot)}\" loading=lazy></a>");
            sb.Append($"<figcaption><b>{H(a.Name)}</b> ({H(a.ResRef)}) first {T(a.FirstEntered)}, {a.Visits} visit(s), {T(a.Seconds)}; talked {a.Talked}, used {a.Used}, fought {a.Fought}, exits {a.Transitions}</figcaption></figure>");
        }
        sb.Append("</div><h2>Quests</h2><ul>");
        foreach (var q in Quests)
            sb.Append($"<li><b>{H(q.Name)}</b> ({H(q.Tag)}) {H(string.Join(" → ", q.States))}{(q.Finished ? " — finished" : "")}<br><small>{H(q.LastText)}</small></li>");
        sb.Append("</ul><h2>Conversations</h2><div class=thumbs>");
        foreach (var c in Conversations)
        {
            sb.Append("<figure>");
            if (c.Screenshot != null) sb.Append($"<a href=\"{H(c.Screenshot)}\"><img src=\"{H(c.Screenshot)}\" loading=lazy></a>");
            sb.Append($"<figcaption>{T(c.Time)} <b>{H(c.Speaker)}</b> ({H(c.Area)}) ×{c.Times}, {c.Nodes} lines, {c.Replies} replies<br>“{H(Short(c.FirstLine, 160))}”</figcaption></figure>");
        }
        sb.Append("</div><h2>Timeline</h2><pre>");
        // The kind is left-aligned in 12 columns so the event texts line up in the preformatted
        // block.
        foreach (var e in Timeline) sb.Append(H($"{T(e.Time)} {e.Kind,-12} {e.Text}")).Append('\n');
        sb.Append("</pre>");
        return sb.ToString();
    }
}
