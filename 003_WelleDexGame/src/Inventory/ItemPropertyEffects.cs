using System.Runtime.CompilerServices;
using System.Threading;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Inventory;

/// <summary>
/// Item properties whose effects are switched off for a while.
/// </summary>
public static class ItemPropertyEffects
{
    /// <summary>
    /// Count of suppressed properties; while it is zero, Active skips the table lookup.
    /// </summary>
    private static int _count;

    /// <summary>Switches the property's effect off. Call Restore in a finally.</summary>
    public static void Suppress(ItemProperty p)
    {
        // Each Suppress of a property is counted, so it stays suppressed until as many Restore
        // calls undo it.
        var box = (StrongBox<int>)_suppressed.GetValue(p, _ => new StrongBox<int>());
        lock (box)
        {
            if (box.Value++ == 0) Interlocked.Increment(ref _count);
        }
    }

    public static void Restore(ItemProperty p)
    {
        if (_count > 0 && _suppressed.TryGetValue(p, out var o))
        {
            var box = (StrongBox<int>)o;
            lock (box)
            {
                if (box.Value > 0 && --box.Value == 0) Interlocked.Decrement(ref _count);
            }
        }
    }

    /// <summary>False while the property is suppressed.</summary>
    public static bool Active(ItemProperty p) =>
        _count == 0 || !(_suppressed.TryGetValue(p, out var o) && Volatile.Read(ref ((StrongBox<int>)o).Value) > 0);

    /// <summary>
    /// Weak keys, so suppression doesn't keep a property alive.
    /// </summary>
    private static readonly ConditionalWeakTable<ItemProperty, object> _suppressed = new();
}
