/*
 * Builds eight-slot command arrays for an item ring: Owned puts Examine, CastSpell and Drop in
 * fixed slots and picks slots 2, 3 and 6 from item facts, while Ware offers only Examine and Buy.
 */
namespace WelleDex.Client.Gameplay.Logic;
public readonly record struct ItemRingFacts(
 bool Bag,bool Equipped,bool Equippable,bool Offhand,int Stack,bool HasPowers,bool StoreOpen);
public static class ItemRingLayout{
 public static ItemRingCommand[]Owned(ItemRingFacts f){
  var c=new ItemRingCommand[8];
  c[0]=ItemRingCommand.Examine;c[1]=ItemRingCommand.CastSpell;c[4]=ItemRingCommand.Drop;
  if(f.HasPowers)c[3]=ItemRingCommand.Use;
  // Slot 2 takes the first match: Open for a bag, then Sell while a store is open, then Equip.
  if(f.Bag)c[2]=ItemRingCommand.Open;
  else if(f.StoreOpen)c[2]=ItemRingCommand.Sell;
  else if(!f.Equipped&&f.Equippable)c[2]=ItemRingCommand.Equip;
  if(f.Equipped)c[6]=ItemRingCommand.Unequip;
  else if(f.Stack>1)c[6]=ItemRingCommand.Split;
  else if(!f.StoreOpen&&f.Equippable&&f.Offhand)c[6]=ItemRingCommand.EquipOffhand;
  return c;
 }
 public static ItemRingCommand[]Ware()=>new[]{ItemRingCommand.Examine,ItemRingCommand.None,ItemRingCommand.Buy,
  ItemRingCommand.None,ItemRingCommand.None,ItemRingCommand.None,ItemRingCommand.None,ItemRingCommand.None};
}
