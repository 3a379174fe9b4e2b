namespace WelleDex.Net.Nwn.Wire;

/// <summary>A value paired with its sub-tag. <see cref="NwnDump"/> dumps only the value.</summary>
public sealed record NwnTagged(long Tag, object Value);
