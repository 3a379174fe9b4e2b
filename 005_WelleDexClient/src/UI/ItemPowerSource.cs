namespace WelleDex.Client.UI {
	/// <summary>One activatable power of an item, with its spell, targeting and remaining uses.</summary>
	public sealed record ItemPower(
		int Index,
		string Name,
		int Spell,
		string Icon,
		int TargetType,
		bool Hostile,
		int Uses,
		bool Ready,
		string Key);

	/// <summary>A usable item with its state and the powers it provides.</summary>
	public sealed record ItemAbility(
		uint Item,
		string Name,
		string[] Icon,
		int Stack,
		int Charges,
		bool Identified,
		bool Equipped,
		bool Usable,
		ItemPower[] Powers,
		string Key);
}
