using System.Numerics;
using WelleDex.Game.Objects;

namespace WelleDex.Game.Inventory;

/// <summary>
/// One open shop window: the store, whose window it is, and where it was opened.
/// </summary>
public sealed class StoreSession
{
    public required Store Store;

    /// <summary>Whose window it is.</summary>
    public required Creature Player;

    /// <summary>A situational bonus to the player's mark ups and mark downs, in percentage
    /// points.</summary>
    public int BonusMarkUp;
    /// <summary>
    /// Like BonusMarkUp, in percentage points, but for mark downs.
    /// </summary>
    public int BonusMarkDown;

    /// <summary>Where the player stood when the window opened.</summary>
    public Vector3 OpenPosition;
    /// <summary>
    /// Id of the area the window was opened in.
    /// </summary>
    public uint OpenArea;
}
