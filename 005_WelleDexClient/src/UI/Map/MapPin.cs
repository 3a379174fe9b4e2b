using Godot;

namespace WelleDex.Client.UI.Map {
	/// A note pinned to the map at a position.
	public readonly record struct MapPin(string Note, Vector2 Position, string Id = "", bool Personal = false);
}
