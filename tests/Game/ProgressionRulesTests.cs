using WelleDex.Aurora.Resources;
using WelleDex.Game;
using WelleDex.Game.Objects;
using WelleDex.Game.Progression;

namespace WelleDex.Tests.Game;

/// <summary>
/// A level's choices checked by <see cref="ProgressionRules"/> against small game tables written as 2DA text.
/// </summary>
public class ProgressionRulesTests
{
    private const int Sorcerer = 9;

    /// <summary>One 2DA: a header and rows numbered from 0.</summary>
    private static string Table(string columns, params string[] rows)
        => "2DA V2.0\n\n" + columns + "\n" + string.Concat(rows.Select((r, i) => $"{i} {r}\n"));

    /// <summary>A world whose one class, the sorcerer, learns two of its two level-0 spells at its first level.</summary>
    private static World NewWorld()
    {
        var root = Path.Combine(Path.GetTempPath(), "welledex-progression-rules-" + Guid.NewGuid().ToString("N"));
        var data = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
        var classes = Enumerable.Repeat("**** **** **** **** **** ****", Sorcerer).Append("Sorcerer 1 4 1 cls_spkn_sorc Wiz_Sorc").ToArray();
        var files = new Dictionary<string, string>
        {
            ["classes"] = Table("Label Name HitDie SpellCaster SpellKnownTable SpellTableColumn", classes),
            ["cls_spkn_sorc"] = Table("SpellLevel0", "2"),
            ["spells"] = Table("Label Wiz_Sorc", "Flare 0", "Ray 0"),
        };
        foreach (var (name, text) in files) File.WriteAllText(Path.Combine(data, name + ".2da"), text);
        var resources = new ResMan(new GamePaths(root, root));
        resources.Add(new DirectorySource(data));
        return new World(resources);
    }

    [Fact]
    public void ASpellChosenAtALevelPastNineIsARuleError()
    {
        var choice = new LevelChoice { Class = Sorcerer, Spells = { [10] = [0] } };

        var plan = ProgressionRules.Plan(NewWorld(), new Creature(), choice);

        Assert.Contains(plan.Errors, e => e.Code == "spells" && e.Message == "There are no level 10 spells.");
    }
}
