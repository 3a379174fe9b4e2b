/*
 * Actions an item ring can issue; None is the zero default.
 */
using Godot;

namespace WelleDex.Client.Gameplay.Logic;

public enum ItemRingCommand
{
	None,
	Examine,
	CastSpell,
	Open,
	Equip,
	Sell,
	Use,
	Drop,
	Unequip,
	EquipOffhand,
	Split,
	Buy,
}
