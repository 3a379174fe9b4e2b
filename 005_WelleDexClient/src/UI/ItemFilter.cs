/*
 * Item categories a list can be filtered by; All is the default.
 */
namespace WelleDex.Client.UI;

public enum ItemFilter
{
	All,
	Weapons,
	Armour,
	Consumables,
	Misc,
}
