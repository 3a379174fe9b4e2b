/*
 * Declares two immutable records: a quickbar entry with its action values, saved action, optional
 * item templates, label and command, and a quickbar item with its equipment slot, coordinates and
 * identifier.
 */
namespace WelleDex.Aurora.Formats;

public sealed record BicQuickbarEntry(int Type, int Parameter, int Class, int Meta, GffStruct? ItemTemplate, int Property, bool UnsupportedItemOptions, WelleDex.Content.QuickbarSlot SavedAction, GffStruct? SecondaryItemTemplate = null, bool Paired = false, string Label = "", string Command = "");
public sealed record BicQuickbarItem(uint EquipmentSlot, int X, int Y, int Property, string Uuid, bool InContainer = false);
