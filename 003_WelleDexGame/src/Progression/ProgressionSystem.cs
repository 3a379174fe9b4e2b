using WelleDex.Game.Objects;

namespace WelleDex.Game.Progression;

/// <summary>
/// Levelling and character-creation settings for player characters.
/// </summary>
public sealed class ProgressionSystem : IWorldSystem
{
    /// <summary>Full hit die on every level-up for player characters.</summary>
    public bool AlwaysMaxHitPoints;
    /// <summary>Whether characters are held to the rules' legality check.</summary>
    public bool EnforceLegalCharacters;
    /// <summary>Whether new characters may be created on this server.</summary>
    public bool AllowCharacterCreation = true;
    /// <summary>
    /// Defaults to the shared, thread-safe instance, which this field can replace.
    /// </summary>
    public Random Random = Random.Shared;

    public ProgressionSystem(World world) { }

    /// <summary>
    /// Nothing advances per tick; this system only holds settings.
    /// </summary>
    public void Step(float dt) { }
}
