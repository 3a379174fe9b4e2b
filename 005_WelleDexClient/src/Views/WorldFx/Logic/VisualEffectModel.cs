using WelleDex.Aurora.Formats;

namespace WelleDex.Client.Views.WorldFx.Logic;

public static class VisualEffectModel
{
    /// <summary>A size's controller root, falling back to Medium when the size's column is empty.</summary>
    public static string Root(TwoDA table, int row, string phase, string size)
    {
        var root = table.Get(row, $"{phase}_Root_{size}_Node");
        // Sizes other than M fall back to M's column when empty. M itself is returned even when
        // empty.
        return root.Length > 0 || size == "M" ? root : table.Get(row, $"{phase}_Root_M_Node");
    }
}
