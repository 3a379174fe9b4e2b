using System.Runtime.CompilerServices;

namespace WelleDex.Game.Scripting.Functions;

/// <summary>Marks effects whose icon is hidden. The mark is kept by identity in a weak table, so the effect
/// itself is not changed.</summary>
public static class EffectIcons
{
    /// <summary>
    /// AddOrUpdate makes hiding the same effect twice harmless.
    /// </summary>
    public static void Hide(Effect e) => _hidden.AddOrUpdate(e, true);
    public static bool IsHidden(Effect e) => _hidden.TryGetValue(e, out _);

    /// <summary>
    /// Weak keys: the mark disappears when its effect is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Effect, object> _hidden = new();
}
