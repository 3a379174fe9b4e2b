using WelleDex.Aurora.Formats;
using WelleDex.Game.Objects;

namespace WelleDex.Game.Objects;

/// <summary>
/// The template an object was made from, for every object kind that keeps one; null for the others.
/// </summary>
internal static class TemplateAccess {
    /// <summary>
    /// Kinds without a template return null despite the non-null return type, so callers must
    /// check.
    /// </summary>
    public static GffStruct TemplateOf(GameObject o) => o switch {
        Creature c => c.Template,
        Item i => i.Template,
        Placeable p => p.Template,
        Door d => d.Template,
        Store s => s.Template,
        Encounter e => e.Template,
        _ => null!
    };
}
