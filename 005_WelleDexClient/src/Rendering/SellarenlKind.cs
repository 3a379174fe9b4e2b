namespace WelleDex.Client.Rendering;

/// <summary>
/// World is zero, so an unset sellarenl kind defaults to World.
/// </summary>
public enum SellarenlKind
{
	World,
	Creature,
	/// <summary>Area tiles: a mix-blended transparent tile gets the depth prepass.</summary>
	Tile,
}
