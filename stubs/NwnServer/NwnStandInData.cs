using WelleDex.Net.Nwn.Bridge;

namespace WelleDex.Stubs.NwnServer;

/// <summary>
/// Stands in for the game install both ends read (NwnResManData reads a real one): the few base-table cells and
/// talk-table lines the stand-in's world uses. The server writes its messages with it and the bridge reads them
/// with it, so the two agree on every data-dependent field.
/// </summary>
public sealed class NwnStandInData : INwnBridgeData
{
    /// <summary>Talk-table lines by strref (the bridge tells of an item received with ItemReceived's).</summary>
    public const uint FighterName = 1, WizardName = 2, GuardName = 3, ItemReceived = 10468;

    /// <summary>Class rows, as the classes table numbers them.</summary>
    public const int Fighter = 4, Wizard = 10;

    private static readonly Dictionary<string, Dictionary<int, Dictionary<string, string>>> Tables = new()
    {
        ["classes"] = new()
        {
            [Fighter] = new() { ["Label"] = "Fighter", ["Name"] = $"{FighterName}", ["PickSchool"] = "0", ["PickDomains"] = "0" },
            [Wizard] = new() { ["Label"] = "Wizard", ["Name"] = $"{WizardName}", ["PickSchool"] = "1", ["PickDomains"] = "0" },
        },
        // The chest's gem and ring; an item's model is written in the shape its row's ModelType names.
        ["baseitems"] = new()
        {
            [1] = new() { ["label"] = "gem", ["ModelType"] = "0" },
            [2] = new() { ["label"] = "ring", ["ModelType"] = "0" },
        },
    };

    private static readonly Dictionary<uint, string> Talk = new()
    {
        [FighterName] = "Fighter",
        [WizardName] = "Wizard",
        [GuardName] = "Guard",
        [ItemReceived] = "You now have <CUSTOM0>.",
    };

    /// <summary>A table's rows run up to its highest numbered row; a table it lacks has none.</summary>
    public int TwoDARowCount(string table) => Tables.TryGetValue(table, out var rows) ? rows.Keys.Max() + 1 : 0;

    /// <summary>A cell it lacks reads empty, as a blank cell does.</summary>
    public string TwoDA(string table, int row, string column) =>
        Tables.TryGetValue(table, out var rows) && rows.TryGetValue(row, out var cells) &&
        cells.TryGetValue(column, out var cell) ? cell : "";

    public string Text(uint strRef, byte gender = 0) => Talk.GetValueOrDefault(strRef, "");

    /// <summary>The stand-in's module uses no haks and no custom talk table, so there is no content to switch.</summary>
    public void UseContent(IReadOnlyList<string> haks, string customTlk) { }
}
