using System.Collections.Generic;
using WelleDex.Game.Scripting;
using WelleDex.Game.Inventory;
using System.Linq;
using WelleDex.Game.Objects;
namespace WelleDex.Game.Nwnx.Plugins;
static class ItemPropertyPlugin{
const string P="ItemProperty";
/// <summary>
/// An argument that is not a property yields a default property.
/// </summary>
static ItemProperty PopIp(NwnxCall n)=>n.Args.Pop() is{Value:ItemProperty v}?v:new ItemProperty();
// UnpackIP's view: a loose property answers -1 uses for unlimited and carries no id; one on an item reads
// its stored form, with unlimited uses shown as the per-day maximum when there is one.
static ItemProperty View(ItemProperty ip){if(!ip.Valid)return new ItemProperty{Type=0,ChanceToAppear=0,Useable=false,UsesPerDay=0,Id=0};
	if(!ip.OnItem){var five=ip.Clone();if(five.UsesPerDay==255)five.UsesPerDay=-1;five.Id=0;return five;}
	var single=InventorySystem.AsStored(ip);
	if(single.UsesPerDay==255){int uses=InventorySystem.MaxUsesPerDay(single);if(uses>0)single.UsesPerDay=uses;}return single;}
[NwnxFunc("ItemProperty","UnpackIP")]
static void Unpack(NwnxCall n){var ip=PopIp(n);var v=View(ip);n.Push(v.Tag);n.PushObject(v.Creator);n.Push(v.SpellId);n.Push(v.Useable);n.Push(v.ChanceToAppear);
	n.Push(v.UsesPerDay);n.Push(v.Param1Value);n.Push(v.Param1);n.Push(v.CostTableValue);n.Push(v.CostTable);n.Push(v.SubType);n.Push(v.Type);n.Push(v.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));}
// Negative uses per day mean unlimited.
[NwnxFunc("ItemProperty","PackIP")]
static void Pack(NwnxCall n){var ip=new ItemProperty{Type=n.PopInt(),SubType=n.PopInt(),CostTable=n.PopInt(),CostTableValue=n.PopInt(),
	Param1=n.PopInt(),Param1Value=n.PopInt(),UsesPerDay=n.PopInt(),ChanceToAppear=n.PopInt(),Useable=n.PopInt()!=0,SpellId=n.PopInt(),Creator=n.PopObjectId(),Tag=n.PopString()};
	// 255 is the stored form of unlimited. View turns it back into -1 for a loose property.
	if(ip.UsesPerDay<0)ip.UsesPerDay=255;n.Push(new NwnxValue(NwnxType.ItemProperty,ip));}
// GetActiveProperty: the item's type-15 properties by index, in the UnpackIP view; a missing item or an
// index out of range answers an empty property.
[NwnxFunc("ItemProperty","GetActiveProperty")]
static void Active(NwnxCall n){var item=n.PopObject<Item>();int index=n.PopInt();
	var active=item?.Properties.Where(p=>p.Type==15).ToList()??new List<ItemProperty>();
	var v=View(index>=0&&index<active.Count?active[index]:new ItemProperty());
	// Unlike UnpackIP, this answer carries no id, creator or spell id.
	n.Push(v.Tag);n.Push(v.Useable);n.Push(v.ChanceToAppear);n.Push(v.UsesPerDay);n.Push(v.Param1Value);n.Push(v.Param1);n.Push(v.CostTableValue);n.Push(v.CostTable);n.Push(v.SubType);n.Push(v.Type);}
}
