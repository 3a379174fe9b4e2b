/*
 * Tests PlaytestReport. Counts add up, event times are rounded, and Write produces report.json,
 * report.md and report.html in a temp directory deleted on Dispose. A long run's timeline keeps
 * only the latest events.
 */
using System.Text.Json;
using WelleDex.Client.Playtest;

namespace WelleDex.Tests.Client;

public sealed class PlaytestReportTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("welledex-playtest").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void ARunIsWrittenAsJsonMarkdownAndHtml()
    {
        var report = new PlaytestReport { Module = "test", Outcome = "finished" };
        // Count with no amount adds 1, so with the 2 below "kills" reaches 3.
        report.Count("kills");
        report.Count("kills", 2);
        // A time of 1.26 is stored rounded to one decimal, 1.3.
        report.Event(1.26, "area", "entered the keep");
        report.Bugs.Add(new PlaytestBug { Kind = "stuck", Title = "stuck at the gate" });
        report.Write(_dir);

        using var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(_dir, "report.json")));
        // The event text is searched for across all of the JSON's top-level values, not under one
        // fixed property.
        Assert.Contains(json.RootElement.EnumerateObject(), p => p.Value.ToString().Contains("entered the keep"));
        Assert.Equal(3, report.Stats["kills"]);
        Assert.Equal(1.3, report.Timeline[0].Time);
        Assert.Contains("stuck at the gate", File.ReadAllText(Path.Combine(_dir, "report.md")));
        Assert.Contains("stuck at the gate", File.ReadAllText(Path.Combine(_dir, "report.html")));
    }

    [Fact]
    public void ALongRunKeepsItsLatestHistory()
    {
        var report = new PlaytestReport();
        // 3005 events against a cap of 3000 drop the oldest five, so the first left is "5".
        for (int i = 0; i < 3005; i++) report.Event(i, "tick", i.ToString());
        Assert.Equal(3000, report.Timeline.Count);
        Assert.Equal("5", report.Timeline[0].Text);
    }
}
