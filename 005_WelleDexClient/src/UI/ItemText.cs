using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI;

/// <summary>Item text on the client: the bare item name with its markup stripped.</summary>
public static class ItemText
{
    /// <summary>
    /// ItemEntry.From stores this as Name and keeps the unstripped text in RawName.
    /// </summary>
    public static string Clean(string s) => NwnText.Strip(s);

    /// <summary>item_weight shows tenths of a pound, decimal when it is not a whole one.</summary>
    public static string Weight(int tenths) =>
        tenths % 10 == 0 ? $"{tenths / 10} lb" : $"{tenths / 10.0:0.0} lb";
}
