using WelleDex.Net;

namespace WelleDex.Client.Gameplay;

/// <summary>Pure object-kind and flag rules for the click/hover pick,
/// extracted so the targeting model is testable without Godot nodes.
/// `Highlightable` picks up what merely *looks* clickable: a selectable thing
/// is always highlightable, and a placeable is when its interactive flag is
/// set.</summary>
public static class PickRules
{
    /// <summary>Whether a picked object can be selected: it carries the
    /// selectable flag, or it is a creature.</summary>
    public static bool Selectable(ObjectKind kind, ObjectFlags flags)
        => flags.HasFlag(ObjectFlags.Selectable) || kind == ObjectKind.Creature;

    /// <summary>Whether the cursor should *look* interactive over it.</summary>
    public static bool Highlightable(ObjectKind kind, ObjectFlags flags)
        => Selectable(kind, flags)
        || (kind == ObjectKind.Placeable && flags.HasFlag(ObjectFlags.Useable));
}
