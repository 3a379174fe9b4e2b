/*
 * Implements NWNX Item calls. Each handler pops its arguments, looks up the item, then either
 * edits item or template fields or pushes a computed answer. A missing item makes setters do
 * nothing and getters return a fixed fallback. EntireAppearance and RestoreItemAppearance share
 * one fixed-width hex layout, which is read back through a Cur cursor that ReadHex advances. The
 * minimum equip level combines an override and a modifier kept in NwnxPersistence with the
 * itemvalue 2DA table.
 */
using System;
using System.Linq;
using WelleDex.Game.Scripting;
using WelleDex.Game.Inventory;
using WelleDex.Game.Objects;
namespace WelleDex.Game.Nwnx.Plugins;
public static class ItemPlugin{
const string P="Item";
/// <summary>
/// Colours and Parts shape the per-part colour override table, keyed part*Colors+colour. For
/// example, part 2, colour 3 gives key 15.
/// </summary>
const int Colors=6;
const int Parts=19;
const int ModelParts=3;
/// <summary>
/// Persistence keys for the level override and modifier, read by Setting and written by SetLevel.
/// </summary>
const string LevelOverride="NWNX_Item!MINIMUM_EQUIP_LEVEL_OVERRIDE";
const string LevelModifier="NWNX_Item!MINIMUM_EQUIP_LEVEL_MODIFIER";
// NWNX Item:SetWeight.
[NwnxFunc("Item","SetWeight")]
static void SetWeight(NwnxCall n){var it=n.PopObject<Item>();int deci=n.PopInt();if(it==null)return;
	// Arguments are popped before the null check, so an unknown item still consumes them. Negative
	// weights clamp to 0, and the inventory system is told the item changed.
	it.WeightOverride=Math.Max(0,deci);n.World.Inventory.Changed(it);}
[NwnxFunc("Item","SetBaseGoldPieceValue")]
static void SetBaseValue(NwnxCall n){var it=n.PopObject<Item>();int value=n.PopInt();if(it!=null)it.BaseValueOverride=Math.Max(0,value);}
/// <summary>
/// An explicit override wins. Otherwise the rules' unit value for the item's identified state is
/// used, truncated to int. No item answers 0.
/// </summary>
[NwnxFunc("Item","GetBaseGoldPieceValue")]
static void GetBaseValue(NwnxCall n)=>n.Push(n.PopObject<Item>() is{} it?(it.BaseValueOverride??(int)n.World.Inventory.Rules.UnitValue(it,it.Identified)):0);
[NwnxFunc("Item","SetAddGoldPieceValue")]
static void SetAddValue(NwnxCall n){var it=n.PopObject<Item>();int value=n.PopInt();if(it!=null)it.AddCost=value;}
[NwnxFunc("Item","GetAddGoldPieceValue")]
static void GetAddValue(NwnxCall n)=>n.Push(n.PopObject<Item>()?.AddCost??0);
[NwnxFunc("Item","SetBaseItemType")]
static void SetBaseItem(NwnxCall n){var it=n.PopObject<Item>();int value=n.PopInt();if(it==null)return;
	// Reprice runs after the base type is assigned, so it sees the new type.
	it.BaseItem=value;it.Reprice();n.World.MarkChanged(it);}
[NwnxFunc("Item","GetBaseArmorClass")]
static void GetBaseAC(NwnxCall n)=>n.Push(n.PopObject<Item>() is{} it?n.World.Inventory.Rules.BaseAC(it):-1);
// The whole appearance as one hex string: colour bytes, model part words, armour part words, then the
// per-part colour overrides (FF where none is set).
public static string EntireAppearance(Item item){var t=item.Template;var sb=new System.Text.StringBuilder(328);
	foreach(string f in InventorySystem.ArmorColorFields)sb.Append((t.GetInt(f)&255).ToString("X2",System.Globalization.CultureInfo.InvariantCulture));
	for(int i=1;i<=ModelParts;i++)sb.Append((CreatureFactory.Wide(t,"ModelPart"+i)&0xFFFF).ToString("X4",System.Globalization.CultureInfo.InvariantCulture));
	foreach(string f in InventorySystem.ArmorModelFields)sb.Append((CreatureFactory.Wide(t,f)&0xFFFF).ToString("X4",System.Globalization.CultureInfo.InvariantCulture));
	// Overrides are written colour-major: all parts for colour 0, then all parts for colour 1, and
	// so on. An absent override is written as FF.
	for(int j=0;j<=Colors-1;j++)for(int i=0;i<=Parts-1;i++)sb.Append((item.PartColorOverrides.TryGetValue(i*Colors+j,out int v)?v&255:255).ToString("X2",System.Globalization.CultureInfo.InvariantCulture));
	return sb.ToString();}
[NwnxFunc("Item","GetEntireItemAppearance")]
static void GetEntire(NwnxCall n)=>n.Push(n.PopObject<Item>() is{} it?EntireAppearance(it):"");
[NwnxFunc("Item","RestoreItemAppearance")]
static void Restore(NwnxCall n){var it=n.PopObject<Item>();string text=n.PopString();if(it==null||text.Length!=328||!text.All(Uri.IsHexDigit))return;
	var t=it.Template;var cur=new Cur{text=text};
	foreach(string f in InventorySystem.ArmorColorFields)t.SetByte(f,(byte)ReadHex(2,ref cur));
	for(int i=1;i<=ModelParts;i++)SetWide(t,"ModelPart"+i,ReadHex(4,ref cur));
	foreach(string f in InventorySystem.ArmorModelFields)SetWide(t,f,ReadHex(4,ref cur));
	// The overrides are cleared first, so parts encoded as FF end up with no override instead of
	// keeping an old one.
	it.PartColorOverrides.Clear();
	for(int j=0;j<=Colors-1;j++)for(int i=0;i<=Parts-1;i++){int v=ReadHex(2,ref cur);if(v!=255)it.PartColorOverrides[i*Colors+j]=v;}
	n.World.MarkChanged(it);}
// The field keeps the low byte; the x-prefixed word holds the full value when it doesn't fit or already exists.
static void SetWide(Aurora.Formats.GffStruct t,string field,int value){t.SetByte(field,(byte)Math.Min(value,255));if(value>255||t.Has("x"+field))t.SetWord("x"+field,value);}
[NwnxFunc("Item","SetItemAppearance")]
static void SetAppearance(NwnxCall n){var it=n.PopObject<Item>();int slot=n.PopInt(),model=n.PopInt(),value=n.PopInt();bool colors=n.PopInt()!=0;
	if(it==null||!n.World.Inventory.SetAppearance(it,slot,model,value,true))return;n.World.MarkChanged(it);
	// The owner is marked changed only when the colours flag is set and the item is among the
	// owner's equipped items.
	if(colors&&n.World.Inventory.Owner(it) is Creature owner&&owner.Equipment.ContainsValue(it))n.World.MarkChanged(owner);}
// A stored plugin setting on the item, or 0 when it is missing or not an int.
static int Setting(World w,Item item,string key){var stored=item.PluginValues!=null||TemplateAccess.TemplateOf(item)?.Has("NWNX_POS")==true?NwnxPersistence.Get(item,key):null;return stored?.Value is int number?number:0;}
// Minimum required level: the override, or else the first itemvalue.2da row whose single-item cap covers
// the item's gold value; the modifier is added on top.
public static int MinEquipLevel(World w,Item item){int level=Setting(w,item,LevelOverride);
	if(level<=0){var allowances=w.Resources.TwoDA("itemvalue");int value=w.Inventory.Rules.GoldValue(item);level=allowances.RowCount+1;
		for(int row=0;row<allowances.RowCount;row++)if(value<=allowances.GetInt(row,"MAXSINGLEITEMVALUE",int.MaxValue)){level=row+1;break;}}
	// The sum is masked to one byte, so -1 becomes 255 and 256 becomes 0.
	return(level+Setting(w,item,LevelModifier))&255;}
[NwnxFunc("Item","GetMinEquipLevel")]
static void GetMinLevel(NwnxCall n)=>n.Push(n.PopObject<Item>() is{} it?MinEquipLevel(n.World,it):0);
[NwnxFunc("Item","GetMinEquipLevelModifier")]
static void GetModifier(NwnxCall n)=>n.Push(n.PopObject<Item>() is{} it?Setting(n.World,it,LevelModifier):0);
[NwnxFunc("Item","GetMinEquipLevelOverride")]
static void GetOverride(NwnxCall n)=>n.Push(n.PopObject<Item>() is{} it?Setting(n.World,it,LevelOverride):0);
[NwnxFunc("Item","SetMinEquipLevelModifier")]
static void SetModifier(NwnxCall n)=>SetLevel(n,LevelModifier);
[NwnxFunc("Item","SetMinEquipLevelOverride")]
static void SetOverride(NwnxCall n)=>SetLevel(n,LevelOverride);
/// <summary>
/// The persist flag is passed straight to NwnxPersistence.Set along with the value.
/// </summary>
static void SetLevel(NwnxCall n,string key){var it=n.PopObject<Item>();int value=n.PopInt();bool persist=n.PopInt()!=0;if(it!=null)NwnxPersistence.Set(it,key,NwnxValue.Int(value),persist);}
[NwnxFunc("Item","MoveTo")]
static void MoveTo(NwnxCall n){var item=n.PopObject<Item>();var target=n.PopObject();n.PopInt();
	// Answers 0 for a missing item or target, a move onto itself, or a target without an
	// inventory. The trailing int argument is popped and ignored.
	if(item==null||target==null||(object)target==item||!n.World.Inventory.HasInventory(target)){n.Push(0);return;}
	// An item that has its own inventory cannot be moved into another item.
	if(target is Item&&n.World.Inventory.HasInventory(item)){n.Push(0);return;}
	// The item is lifted from any area before the inventory move. Success means MoveTo returned
	// non-null.
	n.World.LiftFromArea(item);n.Push(n.World.Inventory.MoveTo(item,target,null,false,null,null,true)!=null);}
/// <summary>
/// Parses the next digits characters at the cursor as hex and advances the cursor. Callers pass Cur
/// by ref so the position carries across successive calls.
/// </summary>
static int ReadHex(int digits,ref Cur cur){int v=int.Parse(cur.text.AsSpan(cur.at,digits),System.Globalization.NumberStyles.HexNumber,System.Globalization.CultureInfo.InvariantCulture);cur.at+=digits;return v;}
struct Cur{public string text;public int at;}
}
