namespace WelleDex.Game.Objects;

/// <summary>
/// The record kept of one spell cast, which GetLastSpell later hands out; a fresh one starts from
/// -1 and INVALID.
/// </summary>
public sealed class SpellCastInfo {
    public int SpellId = -1, FeatId = -1;
    public int ClassType = 0xFF, SaveDC = -1;
    public int CasterLevel, MetaMagic;
    public bool Spontaneous;
    public int DomainLevel;
    public uint CastItem = GameObject.InvalidId;
    public uint Target = GameObject.InvalidId;
    public Location TargetLocation = Location.Invalid;
    public bool Instant;
    public int SpellLevel = -1;

    /// <summary>
    /// Every field is a value type, Location included, so the copy shares no state with the record
    /// it came from.
    /// </summary>
    public SpellCastInfo Copy() => (SpellCastInfo)MemberwiseClone();
}
