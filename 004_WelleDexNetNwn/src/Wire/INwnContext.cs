using System.Collections.Generic;

namespace WelleDex.Net.Nwn.Wire;

/// <summary>
/// Context consulted by messages whose wire shape depends on game data
/// (2DA tables) or on the build version.
/// </summary>
public interface INwnContext
{
    /// <summary>Number of rows in a 2DA table.</summary>
    int TwoDARowCount(string table);
    /// <summary>Cell value of a 2DA table.</summary>
    string TwoDA(string table, int row, string column);
    /// <summary>
    /// Lets a message choose its field layout when the wire shape differs across build, patch and
    /// postfix levels.
    /// </summary>
    bool Satisfies(int build, int patch, int postfix);
    /// <summary>Whether each trigger template ID is a trap.</summary>
    Dictionary<uint, bool> TriggerIsTrap { get; }
}
