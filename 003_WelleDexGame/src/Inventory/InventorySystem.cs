/*
 * Keeps every world object's inventory, equipment and store stock, and is the one path through
 * which items are copied, moved, stacked, equipped, dropped, bought and sold. Contents are read
 * from templates lazily, by EnsureLoaded and Load, and Normalize then fixes each item's Possessor
 * id and grid cell; Holder and Owner trust that cached id and check it against the holder's lists.
 * MoveTo is the central move: it asks the NWNX-style arrival events, detaches the item, merges or
 * places it on the target's grid, and fires the module acquire, unacquire and disturb events
 * through the world queue. Changed only queues holder ids; Step flushes them once per world step,
 * after stale store sessions are closed, so each screen is redrawn at most once. Store sessions
 * are keyed by player id and hold the bonus markups that SellPrice and BuyPrice add.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Nwnx.Plugins;
using WelleDex.Net;
using WelleDex.Game.Requests;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting;
using WelleDex.Game.Skills;
using WelleDex.Game.Conversations;
using WelleDex.Game.Spells;
using WelleDex.Game.WorldObjects;

namespace WelleDex.Game.Inventory
{
    /// <summary>
    /// The inventories, equipment and stores of the world's objects.
    /// </summary>
    public sealed class InventorySystem : IWorldSystem
    {
        /// <summary>Part 1 of a simple item's model.</summary>
        public const int ApprSimpleModel = 0;
        /// <summary>The colour of one of a parameterised item's colour layers.</summary>
        public const int ApprWeaponColor = 1;
        /// <summary>One part of a parameterised item's model.</summary>
        public const int ApprWeaponModel = 2;
        /// <summary>One part of an armour piece's model.</summary>
        public const int ApprArmorModel = 3;
        /// <summary>The colour of one armour piece part.</summary>
        public const int ApprArmorColor = 4;

        /// <summary>
        /// DisturbType values that Disturb passes to a placeable's or creature's disturbed script;
        /// MoveTo and Drop send the added and removed values.
        /// </summary>
        public const int DisturbAdded = 0;
        public const int DisturbRemoved = 1;
        public const int DisturbStolen = 2;
        /// <summary>
        /// The world whose objects, resources, output and event queue every method here works
        /// through.
        /// </summary>
        private readonly World _world;
        /// <summary>
        /// Set by the first EnsureLoaded call; after that, EnsureLoaded returns at once and later
        /// objects are loaded one by one through OnAdded and Load.
        /// </summary>
        private bool _loaded;

        /// <summary>Whether every inventory was already rescanned for a lost holder this step.</summary>
        private bool _rescannedThisStep;

        /// <summary>
        /// Item property type numbers compared with ItemProperty.Type. ItemInfo treats the range
        /// from the alignment-group limit to the terrain limit as use limitations and lists them as
        /// requirements; cast spell also marks scrolls for their icon and drives UseItemProperty.
        /// </summary>
        private const int PropUseLimitAlignmentGroup = 62;
        private const int PropUseLimitSpecificAlignment = 65;
        private const int PropUseLimitTerrain = 66;
        private const int PropThievesTools = 55;
        private const int PropTrap = 70;
        private const int PropHealersKit = 80;
        private const int PropCastSpell = 15;

        /// <summary>
        /// Possessor value of an item that nothing holds, and the id reported for a missing object
        /// in event contexts.
        /// </summary>
        private const uint InvalidId = 0x7F000000;
        /// <summary>
        /// Base item rows that get their own handling: armour for proficiency and icons, scrolls
        /// for spell icons, gold for turning coins into a creature's gold.
        /// </summary>
        private const int BaseItemArmor = 16, BaseItemScroll = 75, BaseItemGold = 76;
        /// <summary>
        /// Values of the baseitems ModelType column; they decide how appearance parts are read and
        /// which icon layers Icon builds.
        /// </summary>
        private const int ModelSimple = 0, ModelLayered = 1, ModelComposite = 2, ModelArmor = 3;
        /// <summary>
        /// The right hand as a slot index (for SlotOf and Unequip) and as an equipment key bit, the
        /// left hand's key bit, and the highest slot index Equip accepts.
        /// </summary>
        private const int RightHandIndex = 4, RightHandBit = 16, LeftHandBit = 32, MaxEquipSlot = 17;
        /// <summary>
        /// Resource type numbers used when checking whether a palette, TGA or DDS texture exists
        /// for an icon.
        /// </summary>
        private const ushort ResTga = 3, ResPlt = 6, ResDds = 2033;

        /// <summary>
        /// The item whose arrival event skipped the most recent MoveTo. MoveTo clears it on entry,
        /// so Refused only speaks about the last move made.
        /// </summary>
        private Item? _refused;

        /// <summary>
        /// Ids of holders whose screens need redrawing, filled by Changed and drained by
        /// FlushChanges during Step; a set, so many changes in one step cost one redraw.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<uint> _changedInventories = new System.Collections.Generic.HashSet<uint>();
        /// <summary>
        /// Holders whose saved grid positions ArrangeLoaded has already validated; because Add
        /// returns false afterwards, later Normalize calls only place items still lacking a cell.
        /// </summary>
        private readonly HashSet<uint> _gridChecked = new HashSet<uint>();
        /// <summary>
        /// Creatures already offered default ammunition, so each creature is checked once however
        /// often it is loaded.
        /// </summary>
        private readonly HashSet<uint> _ammoChecked = new HashSet<uint>();
        /// <summary>
        /// Per object, the list snapshot taken by FirstItem and the index NextItem last returned;
        /// dropped when the object is removed from the world.
        /// </summary>
        private readonly Dictionary<uint, (List<Item> Items, int Next)> _cursors = new();

        /// <summary>Per-creature overrides of the <c>UseableFlag</c> column.</summary>
        public readonly Dictionary<uint, bool> UseableOverrides = new();
        /// <summary>
        /// Open store sessions, keyed by the player's id; a player has at most one at a time.
        /// </summary>
        private readonly Dictionary<uint, StoreSession> _storeSessions = new();

        /// <summary>
        /// Subscribes to world additions and removals so new creatures, placeables and stores are
        /// loaded on arrival and destroyed holders take their contents with them.
        /// </summary>
        public InventorySystem(World world)
        {
            _world = world;
            Rules = new ItemRules(world);
            world.ObjectAdded += OnAdded;
            world.ObjectRemoved += OnRemoved;
        }

        /// <summary>
        /// Queues a redraw. An item is resolved to its Owner first, so an arrow in a quiver in a
        /// PC's backpack queues the PC's id; an NPC, or a bag lying on the ground (Owner null),
        /// queues nothing.
        /// </summary>
        public void Changed(GameObject holderOrItem)
        {
            // Only a PC's inventory, placeables and stores are redrawn.
            var h = holderOrItem is Item it ? Owner(it) : holderOrItem;
            if (h is Creature { IsPC: true } || h is Placeable or Store)
                _changedInventories.Add(h.Id);
        }

        /// <summary>
        /// Sends the queued redraws. The set is copied and cleared before any notification goes
        /// out, so a Changed call made while redrawing is queued for the next step instead of
        /// altering the set being walked.
        /// </summary>
        private void FlushChanges()
        {
            if (_changedInventories.Count == 0) return;
            var changed = _changedInventories.ToArray();
            _changedInventories.Clear();
            foreach (uint id in changed)
            {
                // A live PC gets its whole inventory view again, a refresh of its abilities feed,
                // and, if its store session is still valid, the store screen too. SessionOf may
                // close the session here.
                if (_world.Get(id) is Creature c && c.IsPC && !c.IsDestroyed)
                {
                    _world.Output?.Notify("inventory-open", c, InventoryView(c), c);
                    _world.System<AbilitiesFeed>().Soon(c);
                    if (_storeSessions.ContainsKey(c.Id) && SessionOf(c) is { } backdrop)
                        _world.Output?.Notify("store-open", backdrop.Store, StoreView(backdrop.Store, c), c);
                    continue;
                }
                // A placeable refreshes whoever has it open; a store resends its screen to every
                // customer. Destroyed holders are skipped.
                if (_world.Get(id) is Placeable p && !p.IsDestroyed)
                    _world.System<ContainerService>().RefreshViewers(p);
                else if (_world.Get(id) is Store s && !s.IsDestroyed)
                    StoreChanged(s);
            }
        }

        /// <summary>
        /// A new, unplaced copy of an item: its state, properties, scripts and contents,
        /// and its variables when <paramref name="copyVars"/> is set. The caller decides
        /// what it belongs to and where.
        ///
        /// <c>asStored</c> takes the permanent property records as stored and copies
        /// the contents in reverse order.
        /// </summary>
        public Item Copy(Item src, bool copyVars, bool asStored = false)
        {
            // Builds the copy field by field; the name is cloned and the template deep-cloned, so
            // later edits to the copy's appearance do not reach the source.
            var dst = new Item
            {
                Tag = src.Tag,
                ResRef = src.ResRef,
                Name = src.Name.Clone(),
                Description = src.Description,
                Plot = src.Plot,
                BaseItem = src.BaseItem,
                StackSize = src.StackSize,
                Template = src.Template.DeepClone(),
                Identified = src.Identified,
                Stolen = src.Stolen,
                Cursed = src.Cursed,
                Droppable = src.Droppable,
                Pickpocketable = src.Pickpocketable,
                Charges = src.Charges,
                Cost = src.Cost,
                AddCost = src.AddCost,
                Infinite = src.Infinite,
                HiddenWhenEquipped = src.HiddenWhenEquipped,
                UseableOnGround = src.UseableOnGround
            };
            // Duration type 2 properties are narrowed through AsStored when asStored is set; every
            // other property is cloned as it is.
            foreach (var p in src.Properties)
                dst.Properties.Add(asStored && p.DurationType == 2 ? AsStored(p) : p.Clone()); // 2: permanent
            foreach (var kv in src.PartColorOverrides) dst.PartColorOverrides[kv.Key] = kv.Value;
            foreach (var kv in src.Scripts) dst.Scripts[kv.Key] = kv.Value;
            if (copyVars) CopyLocals(src.Locals, dst.Locals);
            // Plugin values held on the source are written into the copy's template.
            if (src.PluginValues != null)
                NwnxPersistence.WriteField(src, dst.Template, false);
            // Registered before the contents are copied so each child's Possessor can point at the
            // new item's id.
            _world.Register(dst);

            // With asStored the children are walked from last to first, so the copy's contents
            // list ends up reversed.
            IEnumerable<Item> contents = asStored
                ? Enumerable.Reverse(src.Inventory)
                : src.Inventory;
            foreach (var child in contents)
            {
                // Each child is copied recursively with the same flags; its own Copy call
                // registers it.
                var copy = Copy(child, copyVars, asStored);
                dst.Inventory.Add(copy);
                copy.Possessor = dst.Id;
            }
            return dst;
        }

        /// <summary>
        /// A copy of a property with each of its fields narrowed to its stored width.
        /// </summary>
        public static ItemProperty AsStored(ItemProperty p)
        {
            // Each numeric field is cast to the width it is stored with, dropping higher bits: a
            // SubType of 65537 becomes 1, and a Param1 of 300 becomes 44.
            var c = p.Clone();
            c.Type = (ushort)p.Type;
            c.SubType = (ushort)p.SubType;
            c.CostTable = (byte)p.CostTable;
            c.CostTableValue = (ushort)p.CostTableValue;
            c.Param1 = (byte)p.Param1;
            c.Param1Value = (byte)p.Param1Value;
            c.ChanceToAppear = (byte)p.ChanceToAppear;
            return c;
        }

        /// <summary>
        /// Copies every variable kind key by key; keys already in the target are overwritten and
        /// keys only the target has are kept.
        /// </summary>
        public static void CopyLocals(LocalVariables from, LocalVariables to)
        {
            foreach (var k in from.Ints) to.Ints[k.Key] = k.Value;
            foreach (var k in from.Floats) to.Floats[k.Key] = k.Value;
            foreach (var k in from.Strings) to.Strings[k.Key] = k.Value;
            foreach (var k in from.Objects) to.Objects[k.Key] = k.Value;
            foreach (var k in from.Locations) to.Locations[k.Key] = k.Value;
            foreach (var k in from.Jsons) to.Jsons[k.Key] = k.Value;
        }

        /// <summary>
        /// Places a fresh copy beside its original. Without a target it goes to the original's
        /// Owner, or its Holder when Owner is null (such as a bag on the ground). A move refused by
        /// its arrival event still returns the copy; if nothing holds the original it is dropped in
        /// the original's area, or destroyed when the original lies in no area.
        /// </summary>
        private Item? PlaceLike(Item copy, Item original, GameObject? target)
        {
            target ??= Owner(original) ?? Holder(original);
            if (target != null)
                return MoveTo(copy, target, null, true) ?? (Refused(copy) ? copy : null);
            // Not owned by anything: the copy lies where the original lies, and
            // is gone if the original lies nowhere.
            if (original.Area != null && Drop(copy, original.Location))
                return copy;
            _world.Destroy(copy);
            return null;
        }

        /// <c>CopyItem</c>. Adds the new item to the end of the object's inventory, or
        /// places it where the original was if the target is invalid.
        public Item? CopyItem(Item src, GameObject? target, bool copyVars)
        {
            // An item with contents cannot be copied this way, and a target without an inventory
            // fails; either returns null before any copy exists.
            EnsureLoaded();
            if (src.Inventory.Count > 0) return null;
            if (target != null && !HasInventory(target)) return null;
            var it = Copy(src, copyVars);
            // The copy loses any curse and is made droppable and pickpocketable whatever the
            // source was.
            it.Cursed = false;
            it.Droppable = true;
            it.Pickpocketable = true;
            return PlaceLike(it, src, target);
        }

        // A stored appearance is a byte field; past 255 a word field named with an
        // "x" prefix holds the full value.
        private static int Wide(GffStruct t, string field) => (int)CreatureFactory.Wide(t, field);
        /// <summary>
        /// Example: 300 stores a byte of 255 and a word of 300. A later 12 stores 12 in both,
        /// because the word field now exists, so a stale wide value can never outlive a smaller
        /// one.
        /// </summary>
        private static void SetWide(GffStruct t, string field, int value)
        {
            t.SetByte(field, Math.Min(value, 255));
            if (value > 255 || t.Has("x" + field)) t.SetWord("x" + field, value);
        }

        /// <summary>
        /// Unknown base items fall back to the simple model type.
        /// </summary>
        private int ModelType(int baseItem) => _world.Resources.TwoDA("baseitems").GetInt(baseItem, "ModelType", ModelSimple);

        /// <summary><c>GetAppearance</c>, where <paramref name="type"/> is a <c>NWNX_CREATURE_FUNCTION_APPR_*</c> slot.</summary>
        public int GetAppearance(Item item, int type, int index)
        {
            // Weapon parts pack a model and a colour digit into one stored value: ModelPart2
            // holding 123 reads as model 12 and colour 3. Indexes outside 0..2 give -1.
            var t = item.Template;
            switch (type)
            {
                case ApprSimpleModel: return Wide(t, "ModelPart1");
                case ApprWeaponModel: return index is >= 0 and <= 2 ? Wide(t, $"ModelPart{index + 1}") / 10 : -1;
                case ApprWeaponColor: return index is >= 0 and <= 2 ? Wide(t, $"ModelPart{index + 1}") % 10 : -1;
                case ApprArmorModel:
                    // A layered item has a single model, ModelPart1, whatever index is asked.
                    if (ModelType(item.BaseItem) == ModelLayered) return Wide(t, "ModelPart1");
                    return index >= 0 && index < ArmorModelFields.Length ? Wide(t, ArmorModelFields[index]) : -1;
                case ApprArmorColor:
                    // Colour indexes 0..5 are the six armour colour fields. From 6 up they are
                    // per-part overrides keyed by index minus 6, reading 255 when no override is
                    // set; negative indexes give -1.
                    if (index is >= 0 and < 6) return (int)t.GetInt(ArmorColorFields[index]);
                    return index < 6 ? -1 : item.PartColorOverrides.TryGetValue(index - 6, out var c) ? c : 255;
                default: return -1;
            }
        }

        /// <summary>
        /// True when any of a TGA, DDS or PLT texture by that name is present among the resources.
        /// </summary>
        private bool HasIcon(string name)
        {
            var res = _world.Resources;
            foreach (var ext in new[] { "tga", "dds", "plt" })
                if (res.Contains(name, ResType.FromExtension(ext))) return true;
            return false;
        }

        /// <summary>
        /// <c>SetAppearance</c>, with the guards behind it: only a model the game has an
        /// icon for, and only a valid colour. Returns whether the change was allowed.
        /// </summary>
        public bool SetAppearance(Item item, int type, int index, int value, bool anyColour = false)
        {
            // Works on the item's template in place; callers such as CopyAndModify hand it a fresh
            // copy.
            var t = item.Template;
            var b = ModelType(item.BaseItem);
            // The lower-cased item class becomes the stem of every icon name checked below.
            var cls = _world.Resources.TwoDA("baseitems").Get(item.BaseItem, "ItemClass").ToLowerInvariant();

            switch (type)
            {
                case ApprSimpleModel:
                    // Only the low 16 bits of the value are kept; a simple model is always
                    // accepted.
                    SetWide(t, "ModelPart1", value & 0xFFFF);
                    return true;

                case ApprWeaponModel:
                {
                    // Index 3 reports success without changing anything; every other index outside
                    // 0..2 fails.
                    if (index is < 0 or > 2) return index == 3;
                    var field = $"ModelPart{index + 1}";
                    // The new model keeps the colour digit already stored: value 12 over a stored
                    // 53 gives 123.
                    var model = value * 10 + Wide(t, field) % 10;
                    // The layer letter comes from the index, so for class abc a composite model
                    // 123 at index 1 must have an icon named iabc_m_123, and a non-composite one
                    // iabc_123.
                    var layer = "bmt"[index];
                    var named = b == ModelComposite ? $"i{cls}_{layer}_{model:000}" : $"i{cls}_{model:000}";
                    // The change is refused for the armour model type, when the part has no EnvMap
                    // entry for this base item, for negative values, or when no icon texture
                    // exists.
                    var envmap = !_world.Resources.TwoDA("baseitems").IsEmpty(item.BaseItem, $"Part{index + 1}EnvMap");
                    if (b == ModelArmor || !envmap || value < 0 || !HasIcon(named)) return false;
                    SetWide(t, field, model);
                    return true;
                }

                case ApprWeaponColor:
                {
                    if (index is < 0 or > 2) return false;
                    var field = $"ModelPart{index + 1}";
                    // The model digits are kept and the colour replaced; a colour outside 1..9
                    // becomes 1, so a stored 123 given 0 becomes 121.
                    var model = Wide(t, field) / 10 * 10;
                    SetWide(t, field, model + (value is >= 1 and <= 9 ? value : 1));
                    return true;
                }

                case ApprArmorModel:
                {
                    if (b == ModelLayered)
                    {
                        // A layered item checks its single model against its icon, as a weapon
                        // part does.
                        if (value < 0 || !HasIcon($"i{cls}_{value:000}")) return false;
                        SetWide(t, "ModelPart1", value);
                        return true;
                    }
                    if (index < 0 || index >= ArmorModelFields.Length) return false;
                    // For the armour model type, a value at or past the part table's row count is
                    // reported as allowed but not stored.
                    if (b == ModelArmor && value >= _world.Resources.TwoDA(ArmorPartTables[index]).RowCount) return true;
                    // Other armour parts store the low 16 bits of the value without checking any
                    // table.
                    SetWide(t, ArmorModelFields[index], value & 0xFFFF);
                    return true;
                }

                case ApprArmorColor:
                {
                    if (index is >= 0 and < 6)
                    {
                        // Base colours up to 0xAF are stored, and up to 0xFF with anyColour;
                        // anything else leaves the colour unchanged though the call still returns
                        // true.
                        if (value <= 0xAF || (anyColour && value <= 0xFF)) t.SetByte(ArmorColorFields[index], (byte)value);
                        return true;
                    }
                    if (index < 6) return false;
                    // Override indexes map to six colours per armour part, so (index - 6) / 6 must
                    // name one of the part fields; past the last part nothing changes and true is
                    // returned.
                    if ((index - 6) / 6 >= ArmorModelFields.Length) return true;
                    // An out-of-range colour clears the override; with anyColour, 0xFF itself
                    // still clears it.
                    if (value > 0xAF && (!anyColour || value >= 0xFF)) item.PartColorOverrides.Remove(index - 6);
                    else item.PartColorOverrides[index - 6] = (byte)value;
                    return true;
                }

                default:
                    return false;
            }
        }

        /// <summary>
        /// <c>CopyItemAndModify</c>: a new copy of the item with one appearance
        /// changed, unless the change is not allowed - in which case nothing at all
        /// is returned and there is no copy to destroy.
        /// </summary>
        public Item? CopyAndModify(Item src, int type, int index, int value, bool copyVars)
        {
            // Unlike CopyItem, a source with contents is accepted and the copy's Pickpocketable
            // flag is left as copied.
            EnsureLoaded();
            var it = Copy(src, copyVars);
            it.Cursed = false;
            it.Droppable = true;
            // A refused change destroys the copy at once, so the caller never sees an item that
            // has to be cleaned up.
            if (!SetAppearance(it, type, index, value, false))
            {
                _world.Destroy(it);
                return null;
            }
            // With no target given, the copy lands with the original's owner, holder or ground
            // spot, as PlaceLike decides.
            return PlaceLike(it, src, null);
        }

        /// <summary>
        /// <c>CopyObject</c>: a duplicate of any of the kinds that can be copied,
        /// placed at <paramref name="loc"/> or handed to <paramref name="owner"/>.
        ///
        /// The copy is tagged <paramref name="newTag"/> and taken from the original's
        /// current state: its inventory, its variables (when
        /// <paramref name="copyLocalState"/>), its scripts, and for a creature its
        /// appearance, equipment and hit points.
        /// </summary>
        public GameObject? CopyObject(GameObject src, Location loc,
            GameObject? owner, string newTag, bool copyLocalState)
        {
            // The source's own inventory is read first, so a placeable or store that was never
            // opened still has contents to copy.
            EnsureLoaded();
            Load(src);
            var area = _world.Get(loc.Area) as Area;
            // Location facing is in degrees; objects are placed with radians.
            float rot = loc.FacingDegrees * MathF.PI / 180f;
            GameObject? made = null;
            switch (src)
            {
                case Item it:
                {
                    // An item copy always takes the source's variables and the stored property
                    // form, whatever copyLocalState says.
                    var c = Copy(it, true, true);
                    c.Droppable = true;
                    // An owner with an inventory receives it without merging into its stacks;
                    // otherwise it is dropped at the location, and destroyed if neither works.
                    if (owner != null && HasInventory(owner))
                        made = MoveTo(c, owner, null, false) ?? (Refused(c) ? c : null);
                    else if (area != null && Drop(c, loc))
                        made = c;
                    else _world.Destroy(c);
                    break;
                }
                case Creature cr:
                {
                    // Every kind except an item needs the location's area to exist; without one
                    // nothing is made and null is returned.
                    if (area == null) break;
                    var t = cr.Template;
                    // The template is cloned only when plugin values must be written into it, so
                    // the source's own template is left untouched.
                    if (cr.PluginValues != null)
                    {
                        t = (GffStruct)t.DeepClone();
                        NwnxPersistence.WriteField(cr, t, false);
                    }
                    var c = _world.Creatures.FromTemplate(t, false);
                    c.ResRef = cr.ResRef;
                    c.Name = cr.Name.Clone();
                    c.Description = cr.Description;
                    c.Tag = cr.Tag;
                    // A polymorphed source gives the copy its original appearance, portrait and
                    // sound set rather than the form's.
                    c.AppearanceType = cr.PolymorphForm?.OldAppearance ?? cr.AppearanceType;
                    c.Gender = cr.Gender;
                    c.Phenotype = cr.Phenotype;
                    cr.BodyParts.CopyTo(c.BodyParts, 0);
                    c.Colors = (byte[])cr.Colors.Clone();
                    c.Tail = cr.Tail;
                    c.Wings = cr.Wings;
                    c.Portrait = cr.PolymorphForm?.OldPortrait ?? cr.Portrait;
                    c.PortraitId = cr.PolymorphForm?.OldPortraitId ?? cr.PortraitId;
                    c.SoundSet = cr.PolymorphForm?.OldSoundSet ?? cr.SoundSet;
                    c.Faction = cr.Faction;
                    // The copy starts with the original's own hit points.
                    var hp = EffectSystem.OwnHitPoints(_world, cr);
                    (c.CurrentHitPoints, c.MaxHitPoints) = (hp.Item1, hp.Item2);
                    c.Gold = cr.Gold;
                    // Whatever the template equipped or carried is destroyed first, so the copy
                    // carries only copies of the source's current items.
                    foreach (var inv in c.Equipment.Values.Concat(c.Inventory).ToList()) _world.Destroy(inv);
                    c.Equipment.Clear(); c.Inventory.Clear();
                    // The worn copies are the creature's own equipment, so a morphed
                    // creature's are its own rather than the form's.
                    foreach (var kv in EffectSystem.OwnEquipment(cr))
                        c.Equipment[kv.Key] = Copy(kv.Value, true, true);
                    foreach (var it in Enumerable.Reverse(cr.Inventory)) c.Inventory.Add(Copy(it, true, true));
                    // Integer, float, string and object variables from the template are cleared,
                    // and the source's are copied in only when copyLocalState is set.
                    c.Locals.Ints.Clear(); c.Locals.Floats.Clear(); c.Locals.Strings.Clear();
                    c.Locals.Objects.Clear();
                    if (copyLocalState) CopyLocals(cr.Locals, c.Locals);
                    foreach (var s in cr.Scripts) c.Scripts[s.Key] = s.Value;
                    var p = loc.Position;
                    // The height is snapped to the walkmesh when a ground height is found there;
                    // otherwise the given height stands.
                    if (area.Walkmesh.GroundHeight(p.X, p.Y, p.Z) is float z) p.Z = z;
                    // Acquire events for everything the copy carries are queued before it enters
                    // the area.
                    FireSpawnAcquires(c);
                    _world.AddToArea(c, area, p, rot);
                    made = c;
                    break;
                }
                case Placeable pl:
                {
                    if (area == null || _world.Loader == null) break;
                    // Placeables are given the bearing form of the rotation before they are
                    // created.
                    rot = GameObject.BearingFor(rot);
                    var c = _world.Loader.CreatePlaceable(area, pl.Template, loc.Position, rot);
                    c.ResRef = pl.ResRef;
                    c.Name = pl.Name.Clone();
                    // Marked loaded so a later Load does not read the template's ItemList again on
                    // top of the copied contents.
                    c.InventoryLoaded = true;
                    foreach (var it in Enumerable.Reverse(pl.Inventory))
                    {
                        var nc = Copy(it, true, true);
                        c.Inventory.Add(nc); nc.Possessor = c.Id;
                    }
                    if (copyLocalState) CopyLocals(pl.Locals, c.Locals);
                    _world.AddToArea(c, area, loc.Position, rot);
                    made = c;
                    break;
                }
                case Store s:
                {
                    if (area == null) break;
                    var c = new Store
                    {
                        ResRef = s.ResRef,
                        Tag = s.Tag,
                        Name = s.Name.Clone(),
                        Template = s.Template,
                        InventoryLoaded = true,
                        Gold = s.Gold,
                        MaxBuyPrice = s.MaxBuyPrice,
                        IdentifyPrice = s.IdentifyPrice,
                        MarkUp = s.MarkUp,
                        MarkDown = s.MarkDown,
                        BlackMarket = s.BlackMarket,
                        BlackMarketMarkDown = s.BlackMarketMarkDown
                    };
                    c.WillNotBuy.UnionWith(s.WillNotBuy);
                    c.WillOnlyBuy.UnionWith(s.WillOnlyBuy);
                    foreach (var kv in s.Scripts) c.Scripts[kv.Key] = kv.Value;
                    _world.Register(c);
                    // A store's items keep their panel and their order.
                    foreach (var it in s.Inventory)
                    {
                        var nc = Copy(it, true, true);
                        nc.StorePanel = it.StorePanel;
                        c.Inventory.Add(nc); nc.Possessor = c.Id;
                    }
                    if (copyLocalState) CopyLocals(s.Locals, c.Locals);
                    _world.AddToArea(c, area, loc.Position, rot);
                    made = c;
                    break;
                }
                case Waypoint w:
                {
                    if (area == null) break;
                    var c = new Waypoint
                    {
                        ResRef = w.ResRef, Tag = w.Tag, Name = w.Name.Clone(),
                        HasMapNote = w.HasMapNote, MapNote = w.MapNote.Clone()
                    };
                    if (copyLocalState) CopyLocals(w.Locals, c.Locals);
                    _world.AddToArea(c, area, loc.Position, rot);
                    made = c;
                    break;
                }
                case Trigger tg:
                {
                    if (area == null) break;
                    var c = new Trigger
                    {
                        ResRef = tg.ResRef, Tag = tg.Tag, Name = tg.Name.Clone(),
                        TriggerType = tg.TriggerType, Cursor = tg.Cursor
                    };
                    if (copyLocalState)
                    {
                        c.LinkedTo = tg.LinkedTo;
                        c.LinkedToFlags = tg.LinkedToFlags;
                        CopyLocals(tg.Locals, c.Locals);
                    }
                    // Geometry is moved by the offset between the two positions: a vertex at
                    // (12,5,0) of a trigger at (10,5,0), copied to (20,5,0), lands at (22,5,0).
                    foreach (Vector3 v in tg.Geometry) c.Geometry.Add(v - tg.Position + loc.Position);
                    foreach (var lo in tg.Scripts) c.Scripts[lo.Key] = lo.Value;
                    _world.AddToArea(c, area, loc.Position, rot);
                    made = c;
                    break;
                }
                case Encounter en:
                {
                    if (area == null) break;
                    var c = new Encounter
                    {
                        ResRef = en.ResRef, Tag = en.Tag, Name = en.Name.Clone(),
                        Active = en.Active, Template = en.Template
                    };
                    foreach (Vector3 v in en.Geometry) c.Geometry.Add(v - en.Position + loc.Position);
                    foreach (var s in en.Scripts) c.Scripts[s.Key] = s.Value;
                    if (copyLocalState) CopyLocals(en.Locals, c.Locals);
                    _world.AddToArea(c, area, loc.Position, rot);
                    made = c;
                    break;
                }
            }
            // Kinds not handled above, and kinds that needed a missing area, return null.
            if (made == null) return null;
            // An empty new tag restores the source's tag in case the template gave the copy
            // another.
            if (newTag.Length > 0) _world.SetTag(made, newTag);
            else if (made.Tag != src.Tag) _world.SetTag(made, src.Tag);
            // A creature copy is queued for the world's spawn handling.
            if (made is Creature spawned) _world.QueueSpawn(spawned);
            return made;
        }

        public ItemRules Rules { get; }

        public int Order => -100;
        /// <summary>
        /// Order of the work matters: the rescan flag is reset, loading is ensured, stale store
        /// sessions are closed, and only then are redraws sent, so no screen is drawn for a session
        /// that has already ended.
        /// </summary>
        public void Step(float dt)
        {
            _rescannedThisStep = false;
            EnsureLoaded();
            CheckStoreSessions();
            FlushChanges();
        }


        /// <summary>Indexes every inventory found in the loaded areas once.</summary>
        public void EnsureLoaded()
        {
            // Runs once. The object list is copied first because loading registers new items.
            // Items lying in an area with no holder are refreshed from their templates; every
            // other object is loaded.
            if (_loaded) return;
            _loaded = true;
            foreach (var o in _world.AllObjects.ToList())
                if (o is Item gi && o.Area != null && gi.Possessor == InvalidId)
                    RefreshGroundItem(gi);
                else
                    Load(o);
        }

        /// <summary>Reads an inventory's contents the first time it is asked for.</summary>
        public void Load(GameObject o)
        {
            switch (o)
            {
                // A creature is normalized on every call, but is offered default ammunition only
                // the first time.
                case Creature c: Normalize(c); if (_ammoChecked.Add(c.Id)) GiveDefaultAmmo(c); break;
                case Placeable p:
                    // A placeable's template ItemList is read only once; each entry that builds an
                    // item is registered and appended.
                    if (!p.InventoryLoaded)
                    {
                        p.InventoryLoaded = true;
                        foreach (var e in p.Template.GetList("ItemList"))
                            if (_world.Items.FromListEntry(e) is { } it)
                            {
                                _world.Register(it);
                                p.Inventory.Add(it);
                            }
                    }
                    Normalize(p);
                    break;
                case Store s:
                    if (!s.InventoryLoaded) LoadStore(s);
                    Normalize(s);
                    break;
                case Item it:
                    // An item is only normalized when it has contents to lay out.
                    if (it.Inventory.Count > 0) Normalize(it);
                    break;
            }
        }


        private void LoadStore(Store s)
        {
            // Each setting is read only when the template has that field, so a value set before
            // loading stays; the black market markdown defaults to 25.
            s.InventoryLoaded = true;
            var t = s.Template;
            if (t.Has("MarkUp")) s.MarkUp = (int)t.GetInt("MarkUp");
            if (t.Has("MarkDown")) s.MarkDown = (int)t.GetInt("MarkDown");
            if (t.Has("StoreGold")) s.Gold = (int)t.GetInt("StoreGold");
            if (t.Has("MaxBuyPrice")) s.MaxBuyPrice = (int)t.GetInt("MaxBuyPrice");
            if (t.Has("IdentifyPrice")) s.IdentifyPrice = (int)t.GetInt("IdentifyPrice");
            s.BlackMarket = t.GetInt("BlackMarket") != 0;
            s.BlackMarketMarkDown = (int)t.GetInt("BM_MarkDown", 25);
            foreach (var e in t.GetList("WillNotBuy")) s.WillNotBuy.Add((int)e.GetInt("BaseItem"));
            foreach (var e in t.GetList("WillOnlyBuy")) s.WillOnlyBuy.Add((int)e.GetInt("BaseItem"));
            // Items from every StoreList panel are collected; each item's panel is then derived
            // from its base item rather than from the list it came from, and every stocked item is
            // made identified.
            foreach (var panel in t.GetList("StoreList"))
                foreach (var e in panel.GetList("ItemList"))
                {
                    if (_world.Items.FromListEntry(e) is not { } it) continue;
                    _world.Register(it);
                    it.Infinite = e.GetInt("Infinite") != 0;
                    it.StorePanel = Rules.StorePanel(it.BaseItem);
                    it.Identified = true; // A store sells only known items
                    s.Inventory.Add(it);
                }
            var bi = _world.Resources.TwoDA("baseitems");
            // Layout order: StorePanelSort ascending, then unit value ascending, then later
            // entries first. Every cell is cleared before placing, so FirstFit sees an empty grid
            // and packs the items in that order; two equal items end with the later one placed
            // first.
            var sorted = s.Inventory
                .OrderBy(i => bi.GetInt(i.BaseItem, "StorePanelSort", 0))
                .ThenBy(i => Rules.GoldValue(i) / Math.Max(1, i.StackSize))
                .ThenByDescending(s.Inventory.IndexOf).ToArray();
            foreach (var it in sorted) it.InvX = it.InvY = -1;
            foreach (var it in sorted)
                if (FirstFit(s, it) is { } cell) { it.InvX = cell.X; it.InvY = cell.Y; }
        }

        private void RefreshGroundItem(Item item)
        {
            // An item without a BaseItem field in its template is left alone.
            if (!item.Template.Has("BaseItem")) return;
            var fresh = _world.Items.FromTemplate(item.Template);
            // Flags always come from the template; properties, description and contents are taken
            // from it only when the item has none of its own.
            if (item.Properties.Count == 0) item.Properties.AddRange(fresh.Properties);
            item.Identified = fresh.Identified; item.Stolen = fresh.Stolen; item.Cursed = fresh.Cursed;
            item.Charges = fresh.Charges; item.Cost = fresh.Cost; item.AddCost = fresh.AddCost;
            item.Droppable = fresh.Droppable; item.Pickpocketable = fresh.Pickpocketable;
            if (item.Description.Length == 0) item.Description = fresh.Description;
            if (item.Inventory.Count == 0) item.Inventory.AddRange(fresh.Inventory);
            Normalize(item);
        }

        private void Normalize(GameObject holder)
        {
            // Objects with id 0 have not been registered and are skipped.
            if (holder.Id == 0) return;
            // Grid coordinates come with the save. Every grid is checked against
            // its shape exactly once, when first asked for.
            if (_gridChecked.Add(holder.Id)) ArrangeLoaded(holder);
            else if (InventoryList(holder) is { } held && held.Any(i => i.InvX < 0 && !i.IsDestroyed)) PlaceUnplaced(holder);
            // Store pages are recorded on every normalize, so panels grow as placed items reach
            // lower rows.
            if (holder is Store st) RecordStorePages(st);
            // Every equipped and held item gets this holder as its Possessor, recursing into bags,
            // which is what lets FindHolder trust the cached id later.
            if (holder is Creature creature)
                foreach (var it in creature.Equipment.Values)
                {
                    it.Possessor = creature.Id;
                    if (it.Inventory.Count > 0) Normalize(it);
                }
            foreach (var it in InventoryList(holder) ?? new List<Item>())
            {
                it.Possessor = holder.Id;
                if (it.Inventory.Count > 0) Normalize(it);
            }
        }

        private void GiveDefaultAmmo(Creature c)
        {
            // Only NPCs with a right-hand weapon are supplied.
            if (c.IsPC || !c.Equipment.TryGetValue(RightHandBit, out var w)) return;
            // The weapon's AmmunitionType picks the ammunition slot key and the column name under
            // which iprp_ammocost row 1 names the blueprint.
            int slot = _world.Resources.TwoDA("baseitems").GetInt(w.BaseItem, "AmmunitionType", 0) switch
            {
                1 => 0x00800, 2 => 0x02000, 3 => 0x01000, _ => 0
            };
            string blueprint = slot switch
            {
                0x00800 => "Arrow", 0x02000 => "Bolt", 0x01000 => "Bullet",
                _ => ""
            };
            // A weapon needing no ammunition, or an ammunition slot already filled, gets nothing.
            if (slot == 0 || c.Equipment.ContainsKey(slot)) return;
            if (_world.Items.FromBlueprint(_world.Resources.TwoDA("iprp_ammocost").Get(1, blueprint).ToLowerInvariant()) is not { } ammo) return;
            _world.Register(ammo);
            // A full stack that cannot be dropped, flagged DefaultAmmo so RemoveDefaultAmmo can
            // take exactly this ammunition back later.
            ammo.StackSize = Rules.MaxStack(ammo.BaseItem);
            ammo.Droppable = false;
            ammo.DefaultAmmo = true;
            ammo.Possessor = c.Id;
            c.Equipment[slot] = ammo;
        }

        private void OnAdded(GameObject o)
        {
            // Only holders of contents are loaded on arrival; items are normalized through their
            // holders.
            if (o is Creature or Placeable or Store) Load(o);
        }

        private void OnRemoved(GameObject o)
        {
            // Any inventory walk over the object ends when it leaves the world; the rest only
            // applies to destroyed objects.
            _cursors.Remove(o.Id);
            if (!o.IsDestroyed) return;
            // Something inside is destroyed when what holds it is: a bag's contents
            // do not survive the bag.
            if (o is Item gone && FindHolder(gone) is { } held)
            {
                // The owner is worked out before detaching, since afterwards the item no longer
                // resolves to anyone.
                var wasIn = held is Item hi ? Owner(hi) : held;
                // Items of a polymorph form, worn or stored, are detached silently: no encumbrance
                // voice, no lost message and no unacquire event.
                bool formItem = held is Creature { PolymorphForm: { } gf }
                    && (gf.Form.Contains(gone) || gf.Stored.ContainsValue(gone));
                // The PC's encumbrance is read before the detach so VoiceLoadChanged can compare
                // it afterwards.
                int voiceHeld = !formItem && held is Creature ? VoiceLoadBefore(held) : -1;
                DetachFrom(held, gone);
                VoiceLoadChanged(held, voiceHeld);
                if (wasIn is Creature bc && !bc.Destroying && !formItem)
                {
                    // An item marked used up by its last use leaves without a lost message, but
                    // still fires its unacquire events.
                    if (!gone.UsedUp)
                        ReportLost(bc, gone);
                    // A destroyed item is lost by its owner like any other.
                    FireUnacquire(bc, gone);
                    foreach (var inner in gone.Inventory.ToArray()) FireUnacquire(bc, inner);
                }
            }
            // Contents are destroyed with their own container.
            if (o is (Placeable or Store or Item) && InventoryList(o) is { Count: > 0 } held2)
            {
                foreach (var it in held2.ToList()) _world.Destroy(it);
            }
        }


        /// <summary>The list an object's contents live in, or null.</summary>
        public static List<Item>? InventoryList(GameObject o) => o switch
        {
            Creature c => c.Inventory,
            Placeable p => p.Inventory,
            Store s => s.Inventory,
            Item i => i.Inventory,
            _ => null
        };


        /// <summary>
        /// Unlike CanHold, this asks about the holder alone: creatures and stores always have an
        /// inventory, placeables when flagged, items only when their base item is a container.
        /// </summary>
        public bool HasInventory(GameObject o) => o switch
        {
            Creature or Store => true,
            Placeable p => p.HasInventory,
            Item i => Rules.IsContainer(i.BaseItem),
            _ => false
        };


        private static bool DirectlyHolds(GameObject holder, Item item)
        {

            // Counts equipment slots, the polymorph form's stored items and the inventory list,
            // matched by reference or equality as each collection decides.
            return (holder is Creature c && (c.Equipment.ContainsValue(item) || c.PolymorphForm?.Stored.ContainsValue(item) == true))
                || InventoryList(holder)?.Contains(item) == true;
        }
        /// <summary>What holds an item, or null for the ground.</summary>
        public GameObject? Holder(Item item) => item.IsDestroyed ? null : FindHolder(item);

        private GameObject? FindHolder(Item item)
        {
            // The cached Possessor is trusted only after the holder it names is checked to really
            // contain the item.
            var cached = item.Possessor == InvalidId ? null : _world.Get(item.Possessor);
            if (cached != null && DirectlyHolds(cached, item)) return cached;
            // On the ground.
            if (item.Possessor == InvalidId && item.Area != null) return null;
            // The one remaining case is an inventory that was never asked for before.
            // Checked once per step rather than on every call.
            if (_rescannedThisStep) return null;
            // Loading every creature, placeable and store resets Possessor ids through Normalize;
            // a second unresolved call in the same step returns null without scanning again.
            _rescannedThisStep = true;
            foreach (var o in _world.AllObjects.ToList()) if (o is Creature or Placeable or Store) Load(o);
            return (cached = _world.Get(item.Possessor)) != null && DirectlyHolds(cached, item) ? cached : null;
        }

        /// <summary>
        /// The creature or container that ultimately holds the item, with a bag
        /// chain resolved. Null if it's on the ground.
        /// </summary>
        public GameObject? Owner(Item item)
        {
            // Climbs at most eight bag levels; anything still held by an item after that, or lying
            // in a bag on the ground, gives null.
            GameObject? h = Holder(item);
            for (int i = 0; h is Item bag && i < 8; i++) h = Holder(bag);
            return h is Item ? null : h;
        }

        /// <c>NWNX_Object_GetPossessor</c>: <paramref name="returnBags"/> reports the object that
        /// immediately holds it, otherwise whatever ultimately holds the bag it is in.
        public GameObject? Possessor(Item item, bool returnBags) =>
            returnBags ? Holder(item) : Owner(item);


        /// <summary>An object's items, with bag contents one level in.</summary>
        public List<Item> Items(GameObject o)
        {
            // Loads first so a holder never opened still lists its contents.
            EnsureLoaded();
            Load(o);
            var all = new List<Item>();
            // A store lists its stock in its own order instead.
            if (o is Store s) return StoreOrder(s);
            if (InventoryList(o) is not { } list) return all;
            // The list is walked from its end, so newer items come first, each bag followed by its
            // contents, also newest first. [A, Bag{X, Y}] gives Bag, Y, X, A. An item is not
            // expanded further, and items waiting for a cell are left out.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (list[i].IsDestroyed || Waiting(o, list[i])) continue;
                all.Add(list[i]);
                if (o is not Item)
                    for (int j = list[i].Inventory.Count - 1; j >= 0; j--)
                        if (list[i].Inventory[j] is { } inner && !inner.IsDestroyed && !Waiting(list[i], inner)) all.Add(inner);
            }
            return all;
        }

        private List<Item> StoreOrder(Store s)
        {
            var bi = _world.Resources.TwoDA("baseitems");
            var live = s.Inventory.Where(i => !i.IsDestroyed).ToList();
            // Panels follow StorePanelOrder, then StorePanelSort and unit value both descending,
            // then the stock's own order.
            return live.OrderBy(i => Array.IndexOf(StorePanelOrder, Rules.StorePanel(i.BaseItem)))
                .ThenByDescending(i => bi.GetInt(i.BaseItem, "StorePanelSort", 0))
                .ThenByDescending(i => Rules.GoldValue(i) / Math.Max(1, i.StackSize))
                .ThenBy(live.IndexOf).ToList();
        }

        /// <summary>
        /// A grid item with no cell, in a grid of limited size: it is not listed.
        /// </summary>
        private bool Waiting(GameObject holder, Item item) => item.InvX < 0 && Shape(holder).Limited;


        /// <summary>Everything an object directly holds, including its bags' contents.</summary>
        public IEnumerable<Item> AllItems(GameObject o)
        {
            var all = Items(o);
            // Live equipped items come first, then the Items order.
            return o is not Creature c ? all : c.Equipment.Values.Where(i => !i.IsDestroyed).Concat(all);
        }


        /// <summary>
        /// Tags match without regard to case; the first match in AllItems order wins.
        /// </summary>
        public Item? FindByTag(GameObject o, string tag)
            => AllItems(o).FirstOrDefault(i => i.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase));


        /// <c>NWNX_Creature_GetEquipmentSlot</c>: the index of the slot the item occupies,
        /// or -1 if it is not on the creature.
        public static int SlotOf(Creature c, Item item)
        {
            // Matches by reference and returns the slot index of the key.
            foreach (var kv in c.Equipment)
                if (ReferenceEquals(kv.Value, item)) return (int)EquipSlot.Index(kv.Key);
            return -1;
        }


        /// <c>GetFirstItemInInventory</c>: restarts the walk.
        public Item? FirstItem(GameObject o)
        {
            // Snapshots the list, so items added during the walk are not visited until the next
            // FirstItem.
            var list = Items(o);
            _cursors[o.Id] = (list, 0);
            return list.Count > 0 ? list[0] : null;
        }

        /// <c>GetNextItemInInventory</c>: null ends the walk.
        public Item? NextItem(GameObject o)
        {
            // Without a prior FirstItem there is no walk and null is returned.
            if (!_cursors.TryGetValue(o.Id, out var cur)) return null;
            int i = cur.Next + 1;
            while (i < cur.Items.Count && cur.Items[i].IsDestroyed) i++;
            _cursors[o.Id] = (cur.Items, i);
            return i < cur.Items.Count ? cur.Items[i] : null;
        }


        /// <summary>
        /// Could this object hold the item at all? A bag holding a bag, or an item
        /// with contents, is refused.
        /// </summary>
        public bool CanHold(GameObject target, Item item)
        {
            // A destroyed target, or the item itself, can never hold it.
            if (target.IsDestroyed || ReferenceEquals(target, item)) return false;
            switch (target)
            {
                case Creature or Store: return true;
                case Placeable pl: return pl.HasInventory;
                // A bag takes only non-container items with no contents, which keeps nesting to
                // one level.
                case Item b when Rules.IsContainer(b.BaseItem) && !Rules.IsContainer(item.BaseItem) && item.Inventory.Count == 0:
                    // Not into itself, directly or through another bag.
                    for (GameObject? h = b; h is Item chain; h = Holder(chain))
                        if (ReferenceEquals(chain, item)) return false;
                    return true;
                default: return false;
            }
        }


        private void DetachFrom(GameObject holder, Item item)
        {
            // Clears the item from any slot and from a polymorph form's store as well as the
            // inventory list, then queues a redraw; no events fire here.
            if (holder is Creature c)
            {
                foreach (var kv in c.Equipment.Where(kv => ReferenceEquals(kv.Value, item)).ToList())
                    c.Equipment.Remove(kv.Key);
                if (c.PolymorphForm is { } pf)
                    foreach (var kv in pf.Stored.Where(kv => ReferenceEquals(kv.Value, item)).ToList())
                        pf.Stored.Remove(kv.Key);
            }
            InventoryList(holder)?.Remove(item);
            Changed(holder);
        }

        /// <summary>Removes an item from whatever holds it entirely.</summary>
        public void Detach(Item item)
        {
            var old = Holder(item);
            if (old != null)
            {
                // An equipped item first leaves its slot with the removal property events, loses
                // default ammunition if it was the right-hand weapon, is announced, and fires the
                // unequip event.
                if (old is Creature c && SlotOf(c, item) is var wasSlot && wasSlot >= 0)
                {
                    c.Equipment.Remove(EquipSlot.Bit(wasSlot));
                    PropertyEffects(c, item, wasSlot, false);
                    if (wasSlot == RightHandIndex) RemoveDefaultAmmo(c);
                    EquipmentChanged(c, item, -1);
                    FireUnequip(c, item, wasSlot);
                }
                // Placeables and bags announce the removal around the actual detach: before-event
                // first, after-event once the item is gone.
                var leaving = LeavingBefore(old, item);
                DetachFrom(old, item);
                leaving?.After();
                // Leaving a store clears the item's panel so its next store files it afresh.
                if (old is Store) item.StorePanel = -1;
            }
            else if (item.Area != null) _world.LiftFromArea(item);
            // Mid-move: neither here nor there yet.
            item.Possessor = InvalidId;
            item.InvX = item.InvY = -1;
        }


        /// <summary>Whether two items would merge if put together.</summary>
        public bool CanStack(Item a, Item b)
        {
            // Different base items, base items whose stack limit is 1, or the very same item never
            // stack.
            if (ReferenceEquals(a, b) || a.BaseItem != b.BaseItem || Rules.MaxStack(a.BaseItem) <= 1) return false;
            // Same resref and tag; different tags stay apart by intent.
            if (!a.ResRef.Equals(b.ResRef, StringComparison.OrdinalIgnoreCase)
                || !a.Tag.Equals(b.Tag, StringComparison.Ordinal)) return false;
            // State would be lost by a merge: what is identified, stolen, off-limits
            // or unlimited stays with its own stack rather than being swallowed.
            if (a.Identified != b.Identified || a.Stolen != b.Stolen || a.Plot != b.Plot || a.Charges != b.Charges
                || a.Infinite != b.Infinite) return false;
            // When configured, two items that differ in their variables stay apart.
            if (NwnxTweaks.Of(_world).CompareVariablesWhenMerging && !SameLocals(a.Locals, b.Locals)) return false;
            // Property keys are sorted before comparing, so the same properties in another order
            // still stack.
            return PropertyKeys(a).SequenceEqual(PropertyKeys(b));
        }

        /// <summary>
        /// Every variable kind must have the same keys and equal values; JSON values are compared
        /// with ==.
        /// </summary>
        private static bool SameLocals(LocalVariables a, LocalVariables b)
            => DictsEqual(a.Ints, b.Ints) && DictsEqual(a.Floats, b.Floats)
                && DictsEqual(a.Strings, b.Strings) && DictsEqual(a.Objects, b.Objects)
                && DictsEqual(a.Locations, b.Locations) && a.Jsons.Count == b.Jsons.Count
                && a.Jsons.All(kv => b.Jsons.TryGetValue(kv.Key, out var v) && v == kv.Value);

        /// <summary>
        /// Equal count plus every key found with an equal value; maps where every pair matches but
        /// counts differ are unequal.
        /// </summary>
        internal static bool DictsEqual<T>(Dictionary<string, T> x, Dictionary<string, T> y)
            => x.Count == y.Count && x.All(kv => y.TryGetValue(kv.Key, out var v) && EqualityComparer<T>.Default.Equals(kv.Value, v));

        /// <summary>
        /// Each property becomes a dotted key of its fields, sorted ordinally. Properties removed
        /// during this same world time still count, so they cannot be used to make two items stack
        /// in that moment.
        /// </summary>
        private List<string> PropertyKeys(Item item)
        {
            IEnumerable<ItemProperty> props = item.Properties;
            // Properties removed at this very moment still count towards the
            // item's identity.
            if (item.RemovedProperties is { } removed && item.HeldAt == _world.Time)
                props = props.Concat(removed);
            return props.Select(p =>
                $"{p.Type}.{p.SubType}.{p.CostTable}.{p.CostTableValue}.{p.Param1}.{p.Param1Value}.{p.DurationType}")
                .OrderBy(k => k, StringComparer.Ordinal).ToList();
        }


        /// <summary>
        /// Moves an item to a new holder, stacking where the target allows.
        /// Returns the item now referred to (a merged one, otherwise itself),
        /// or null if the move was refused.
        /// </summary>
        public Item? MoveTo(Item item, GameObject target, GameObject? actor = null, bool merge = true, GameObject? source = null, (int X, int Y)? cell = null, bool force = false)
        {
            // The target is loaded so its grid and stacks are known before any room is measured.
            EnsureLoaded();
            Load(target);
            _refused = null;
            (int X, int Y)? at = null;
            if (item.IsDestroyed || !CanHold(target, item)) return null;
            // A form's items never move anywhere.
            if (EffectSystem.IsFormItem(_world, item)) return null;
            // Gold going to a creature, or into a bag a creature owns, becomes gold and never
            // needs a cell.
            bool goldToCreature = item.BaseItem == BaseItemGold
                && (target is Creature || target is Item bag && Owner(bag) is Creature);
            // A cell is only looked for when merging is off or the existing stacks cannot take the
            // whole stack: 15 arrows against stacks with 10 free still need one.
            if (!goldToCreature && (!merge || StackRoom(target, item) < item.StackSize))
            {
                // A cell given explicitly has to be free; otherwise the first free one.
                if (cell is { } wanted && FitsAt(target, item, wanted.X, wanted.Y, item)) at = wanted;
                else if (cell.HasValue) return null;
                else at = FirstFit(target, item, item);
                // Only limited grids can be full; force lets one take the item anyway with no
                // cell, where Items hides it as waiting.
                if (at == null && Shape(target).Limited && !force)
                {
                    InventoryFull(target);
                    return null;
                }
            }
            var owner = Owner(item);
            var holder = Holder(item);
            // The object that will own the item: a bag's owner, or the bag itself when it lies on
            // the ground.
            var into = target is Item ti ? Owner(ti) ?? target : target;
            bool outsideBags = holder is not Item && target is not Item;
            // Encumbrance is only tracked for moves where neither end is a bag.
            int voiceOld = outsideBags ? VoiceLoadBefore(owner) : -1;
            int voiceNew = outsideBags && into != owner ? VoiceLoadBefore(into) : -1;
            // The arrival events are asked before anything moves, so a skip leaves the item
            // exactly where it was.
            var arrival = Arriving(item, target, owner, into, source);
            if (arrival.Skipped)
            {
                // An arrival decided against: the item is where it already was.
                _refused = item;
                arrival.After(false);
                return null;
            }
            Detach(item);
            int carried = item.StackSize;
            // Coins reaching a creature are destroyed and their count added as gold; null is
            // returned though the move happened.
            if (into is Creature gc && item.BaseItem == BaseItemGold)
            {
                var sound = Rules.InventorySound(item);
                _world.Destroy(item); // The coins become the creature's gold.
                AddGold(gc, carried);
                if (gc.IsPC && owner != into) _world.Output?.Notify("item-acquired", gc, new { Id = item.Id, Sound = sound }, gc);
                Disturb(owner, actor, item, DisturbRemoved);
                arrival.After(true);
                return null;
            }
            var list = InventoryList(target)!;
            Item landing = item;
            // An infinite store pile swallows what is sold into it.
            if (merge && target is Store
                && list.FirstOrDefault(other => other.Infinite && other.BaseItem == item.BaseItem
                    && other.ResRef.Equals(item.ResRef, StringComparison.OrdinalIgnoreCase) && other.Tag == item.Tag
                    && other.Identified == item.Identified && other.Stolen == item.Stolen
                    && other.Plot == item.Plot && other.Charges == item.Charges
                    && PropertyKeys(other).SequenceEqual(PropertyKeys(item))) is { } pile)
            {
                item.StackSize = 0;
                landing = pile;
            }
            else if (merge && target is not Store)
            {
                // Fills existing stacks in list order: with a limit of 99, stacks of 95 and 50 and
                // 20 arriving, the first takes 4, the second 16, and the emptied item is
                // destroyed.
                int max = Rules.MaxStack(item.BaseItem);
                foreach (var other in list)
                {
                    if (item.StackSize <= 0) break;
                    if (other.StackSize >= max || !CanStack(other, item)) continue;
                    int move = Math.Min(max - other.StackSize, item.StackSize);
                    other.StackSize += move;
                    item.StackSize -= move;
                    landing = other;
                }
            }
            // Whatever remains is appended and takes the chosen cell, else the first free one,
            // else none.
            if (item.StackSize > 0)
            {
                // A store files the item under its own panel.
                if (target is Store) item.StorePanel = Rules.StorePanel(item.BaseItem);
                list.Add(item);
                item.Possessor = target.Id;
                (item.InvX, item.InvY) = at ?? FirstFit(target, item) ?? (-1, -1);
                landing = item;
            }
            else { item.StackSize = carried; _world.Destroy(item); }
            if (target is Store stt) RecordStorePages(stt);
            Changed(target);
            // A PC receiving an item from someone else gets it droppable and pickpocketable.
            if (owner != into && into is Creature jc && jc.IsPC) { landing.Droppable = true; landing.Pickpocketable = true; }
            if (owner != into) ReportLost(owner, item);
            // Items arriving from a store report with the placed sound event instead of the
            // acquired one.
            if (owner != into) ReportAcquired(into, landing, owner is Store || source is Store ? "item-placed" : "item-acquired");
            bool contents = target is Item;
            // A moved item's contents come with it and change hands too.
            if (owner != into || (contents && into is Creature))
            {
                // A bag's contents follow it only when the bag itself landed rather than merging,
                // and not when it went into another bag.
                var kept = landing == item && !contents
                    ? item.Inventory.Where(i => !i.IsDestroyed).ToList() : new List<Item>();
                if (owner is Creature unacquiredFrom)
                {
                    FireUnacquire(unacquiredFrom, item);
                    foreach (var inner in kept) FireUnacquire(unacquiredFrom, inner);
                }
                if (into is Creature acquiredBy)
                {
                    // The giver is the old holder or the source; moves into a bag name no giver
                    // and report a stack of 0.
                    var giver = contents ? null : (holder ?? source);
                    FireAcquire(acquiredBy, landing, giver, contents ? 0 : carried);
                    foreach (var inner in kept) FireAcquire(acquiredBy, inner, giver, inner.StackSize);
                }
            }
            if (owner != into)
            {
                Disturb(owner, actor, item, DisturbRemoved);
                Disturb(into, actor, landing, DisturbAdded);
            }
            VoiceLoadChanged(owner, voiceOld);
            VoiceLoadChanged(into, voiceNew);
            // When the item merged away, the acquire event is told the stack it joined.
            arrival.After(true, item.IsDestroyed ? landing : null);
            return landing;
        }


        /// <summary>
        /// Puts an item on the ground at a location, cleared of
        /// whatever position it had in its holder.
        /// </summary>
        public bool Drop(Item item, Location loc, GameObject? actor = null)
        {
            EnsureLoaded();
            // Fails for destroyed items and locations whose area does not exist.
            if (item.IsDestroyed || _world.Get(loc.Area) is not Area area) return false;
            if (EffectSystem.IsFormItem(_world, item)) return false; // a form's items are never dropped
            var old = Owner(item);
            // Encumbrance is compared only when a creature held the item directly.
            int voiceOld = Holder(item) is Creature ? VoiceLoadBefore(old) : -1;
            Detach(item);
            var p = loc.Position;
            // The item rests on the walkmesh when a ground height is found.
            if (area.Walkmesh.GroundHeight(p.X, p.Y, p.Z) is float z) p.Z = z;
            _world.AddToArea(item, area, p, loc.FacingDegrees * MathF.PI / 180f);
            ReportLost(old, item);
            // A creature owner fires unacquire for the item and each item inside it.
            if (old is Creature oc)
            {
                FireUnacquire(oc, item);
                foreach (var inner in item.Inventory) FireUnacquire(oc, inner);
            }
            Disturb(old, actor, item, DisturbRemoved);
            VoiceLoadChanged(old, voiceOld);
            return true;
        }

        private void ReportAcquired(GameObject? newOwner, Item item,
            string soundEvent = "item-acquired")
        {
            // Only PCs are told; one message per item and per item inside it, then a single sound
            // notification.
            if (newOwner is not Creature { IsPC: true } pc) return;
            foreach (var it in new[] { item }.Concat(item.Inventory))
                _world.Output?.SendMessage(pc, _world.Resources.TlkString(10468)
                    .Replace("<CUSTOM0>", FeedbackName(it)));
            _world.Output?.Notify(soundEvent, pc, new { Id = item.Id, Sound = Rules.InventorySound(item) }, pc);
        }
        private void ReportLost(GameObject? oldOwner, Item item)
        {

            // PCs get one lost message per item and per item inside it, without a sound.
            if (oldOwner is Creature { IsPC: true } pc)
                foreach (var it in new[] { item }.Concat(item.Inventory))
                    _world.Output?.SendMessage(pc, _world.Resources.TlkString(10469)
                        .Replace("<CUSTOM0>", FeedbackName(it)));
        }

        /// <summary>The name an item reports back about itself: its base item's overridden name while unidentified, else its own.</summary>
        private string FeedbackName(Item item) => !item.Identified
            && _world.Resources.TwoDA("baseitems").GetInt(item.BaseItem, "Name", -1) is >= 0 and int name
            && _world.TlkStringOverridden(name) is { Length: > 0 } real
                ? real
                : item.Name.Resolve(_world.Resources.Talk);


        /// <summary>
        /// Splits a stack, returning the new stack, or null if the count does not split it.
        /// </summary>
        public Item? Split(Item item, int count)
        {
            // The count must leave at least one behind: a stack of 10 split by 3 gives a new stack
            // of 3 and leaves 7; 0 or 10 returns null.
            if (count <= 0 || count >= item.StackSize) return null;

            // The new stack is registered by Copy but held by nothing; the caller must place it.
            var split = Copy(item, true);
            split.StackSize = count;
            item.StackSize -= count;
            Changed(item);
            return split;
        }


        /// <summary>
        /// Creates an item from <paramref name="resref"/> on the target.
        /// A <paramref name="stackSize"/> below 1 is invalid; an empty
        /// tag keeps the blueprint's.
        /// </summary>
        public Item? CreateOn(string resref, GameObject target, int stackSize, string newTag)
        {
            EnsureLoaded();
            // Holders without an inventory, and stack sizes below 1, create nothing.
            if (!HasInventory(target) || stackSize < 1) return null;

            var it = _world.Items.FromBlueprint(resref);
            if (it == null) return null;
            it.Droppable = true;
            _world.Register(it);
            // The new item is normalized and retagged before it is placed.
            Normalize(it);
            if (newTag.Length > 0) _world.SetTag(it, newTag);
            // The stack is cut to the base item's limit: 50 of something stacking to 10 becomes
            // 10.
            it.StackSize = Math.Min(stackSize, Rules.MaxStack(it.BaseItem));

            // An item the target cannot hold still exists and is returned unplaced.
            if (!CanHold(target, it)) return it; // exists, but nowhere
            // Force is passed, so a full limited grid still takes the item, though without a cell.
            var result = MoveTo(it, target, null, true, null, null, true);
            // An item refused by its arrival event is returned where it stands.
            if (Refused(it)) return it;
            // Any other failure leaves nothing lying around: an item nowhere is destroyed.
            if (result == null && !it.IsDestroyed && it.Area == null && Holder(it) == null)
                _world.Destroy(it); // couldn't place it, so don't leave it lying around
            // An item folded into a store's infinite pile is returned itself, though destroyed,
            // rather than the pile.
            return target is Store && it.IsDestroyed ? it : result;
        }


        /// <summary>Puts a held item into an equipment slot.</summary>
        public bool Equip(Creature c, Item item, int slot)
        {
            EnsureLoaded();
            // Slot indexes outside 0..17 and destroyed items fail.
            if (slot is < 0 or > MaxEquipSlot || item.IsDestroyed) return false;
            if (c.PolymorphForm != null) return false; // A form carries its own arms and armour
            // A two-handed item asked for slot 5 goes to the right hand instead.
            if (slot == 5 && Rules.IsTwoHanded(item.BaseItem, c.Size)) slot = RightHandIndex; // Two-handed
            int bit = EquipSlot.Bit(slot);

            // The item must be in the creature's own possessions, in a bag or not.
            if (Owner(item) != c) return false; // Must be in their own inventory
            if (c.Equipment.TryGetValue(bit, out var cur) && ReferenceEquals(cur, item)) return true;
            // An item already worn in another slot fails when the wanted slot is taken; into an
            // empty slot it is moved by the detach below.
            if (cur != null && SlotOf(c, item) >= 0) return false; // Already wearing it elsewhere
            // `NWNX_ON_VALIDATE_ITEM_EQUIP`: a skipped event answers instead of the
            // usability check. The item is not removed from anywhere until this passes.
            var equip = ValidateEquipBefore(c, item, slot);
            // A skipped validate event decides by its result; otherwise the slot, level,
            // proficiency, skill use and size must all allow it.
            bool canEquip = equip != null && equip.Skipped
                   ? equip.ResultIsTrue
                   : (Rules.EquipableSlots(item.BaseItem) & bit) != 0
                   && _world.CanEquipByLevel(c, item)
                   && HasProficiency(c, item) // Levels and feats before anything is uprooted
                   && _world.System<SkillSystem>().CanUseItem(c, item, out _)
                   && Rules.FitsWielder(item.BaseItem, c.Size);
            // The validate event's after is fired with the verdict whichever way it went.
            equip?.Add("BEFORE_RESULT", canEquip).After();
            if (!canEquip) return false;
            // The item's backpack cell, if it had one there, so whatever it displaces can take
            // that spot.
            var was = Holder(item) != c || !c.Inventory.Contains(item) || item.InvX < 0 ? null : ((int X, int Y)?)(item.InvX, item.InvY);
            Detach(item);
            // Displaced items are unequipped with force, so a full backpack cannot stop the equip.
            if (c.Equipment.TryGetValue(bit, out var previous)) Unequip(c, previous, was, true);
            // A two-handed weapon displaces a shield held alongside it.
            if (bit == RightHandBit && Rules.IsTwoHanded(item.BaseItem, c.Size) && c.Equipment.TryGetValue(LeftHandBit, out var other))
                Unequip(c, other, was, true);
            // A left-hand item pushes out a two-handed weapon held in the right hand.
            if (bit == LeftHandBit && c.Equipment.TryGetValue(RightHandBit, out var main) && Rules.IsTwoHanded(main.BaseItem, c.Size))
                Unequip(c, main, was, true);
            c.Equipment[bit] = item;
            item.Possessor = c.Id;
            // The slot is announced before the property effect events run; the module equip event
            // fires for PCs, or all creatures when the tweak is on.
            EquipmentChanged(c, item, slot);
            PropertyEffects(c, item, slot, true);
            if (c.IsPC || NwnxTweaks.Of(_world).FireEquipEventsForAllCreatures)
                _world.RunEvent(_world.Module, "Mod_OnPlrEqItm", new EventContext()
                    .Set("EquippedItem", item.Id).Set("EquippedBy", c.Id).Set("EquippedSlot", slot));
            return true;
        }

        /// <summary>Whether a creature may wield an item right now.</summary>
        public bool CanWield(Creature c, Item item) =>
            !item.IsDestroyed && c.PolymorphForm == null
                   && (Rules.EquipableSlots(item.BaseItem) & RightHandBit) != 0
                   && _world.CanEquipByLevel(c, item) && HasProficiency(c, item)
                   && _world.System<SkillSystem>().CanUseItem(c, item, out _) && Rules.FitsWielder(item.BaseItem, c.Size);

        private int ArmorProficiency(Item item)
        {
            // Base AC 6 or more gives feat 2, 4 to 5 gives 4, 1 to 3 gives 3, and 0 needs none;
            // base AC 5 therefore needs feat 4.
            int ac = Rules.BaseAC(item);
            // Heavy, medium and light armour proficiency; clothing needs none.
            return ac >= 6 ? 2 : ac >= 4 ? 4 : ac >= 1 ? 3 : -1;
        }

        /// <summary>Whether a creature meets an item's proficiency requirements (armour, or baseitems.ReqFeat0..4 — any one met suffices).</summary>
        public bool HasProficiency(Creature c, Item item)
        {
            // Armour checks only its proficiency feat.
            if (item.BaseItem == BaseItemArmor) { int req = ArmorProficiency(item); return req < 0 || CreatureRules.HasFeat(_world, c, req, true); }
            var bi = _world.Resources.TwoDA("baseitems");
            bool any = false;
            for (int i = 0; i < 5; i++)
            {
                // Missing ReqFeat columns and empty cells are skipped; a base item with no feats
                // listed is always usable, otherwise any one listed feat is enough.
                if (bi.ColumnIndex($"ReqFeat{i}") < 0 || bi.IsEmpty(item.BaseItem, $"ReqFeat{i}")) continue;
                any = true;
                if (CreatureRules.HasFeat(_world, c, bi.GetInt(item.BaseItem, $"ReqFeat{i}"), true)) return true;
            }
            return !any;
        }


        /// <summary>Takes an equipped item back into the creature's inventory.</summary>
        public bool Unequip(Creature c, Item item, (int X, int Y)? cell = null, bool force = false)
        {
            // Fails for an item not worn by this creature or while polymorphed.
            int slot = SlotOf(c, item);
            if (slot < 0 || c.PolymorphForm != null) return false;
            (int X, int Y)? at = null;
            // The requested cell is used if it fits, else the first free one; with force the item
            // returns even with no cell.
            if ((at = cell is { } p && FitsAt(c, item, p.X, p.Y) ? p : FirstFit(c, item)) == null && !force)
                { InventoryFull(c); return false; }
            c.Equipment.Remove(EquipSlot.Bit(slot));
            PropertyEffects(c, item, slot, false);
            // Taking off the right-hand weapon also takes the ammunition supplied with it.
            if (slot == RightHandIndex) RemoveDefaultAmmo(c);
            c.Inventory.Add(item);
            item.Possessor = c.Id;
            (item.InvX, item.InvY) = at ?? (-1, -1);
            EquipmentChanged(c, item, -1);
            FireUnequip(c, item, slot);
            return true;
        }


        /// <summary>
        /// Takes away the ammunition quietly supplied with a creature's bow,
        /// crossbow or sling — ammunition otherwise bought or found stays.
        /// </summary>
        private void RemoveDefaultAmmo(Creature c)
        {
            // The same three ammunition slot keys GiveDefaultAmmo fills; bought or found
            // ammunition, without the DefaultAmmo flag, stays.
            foreach (int slot in new[] { 0x00800, 0x02000, 0x01000 })
                if (c.Equipment.TryGetValue(slot, out var it) && it.DefaultAmmo) { c.Equipment.Remove(slot); _world.Destroy(it); }
        }


        private void FireUnequip(Creature c, Item item, int slot)
        {
            // NPC unequips fire the module event only when the tweak asks for all creatures.
            if (!c.IsPC && !NwnxTweaks.Of(_world).FireEquipEventsForAllCreatures) return;
            _world.RunEvent(_world.Module, "Mod_OnPlrUnEqItm", new EventContext()
                .Set("UnequippedItem", item.Id).Set("UnequippedBy", c.Id).Set("UnequippedSlot", slot));
        }

        public void EquipmentChanged(Creature c, Item item, int slot)
        {

            // Always redraws and marks the creature changed; the visual notice needs an output and
            // an area.
            Changed(c);
            _world.MarkChanged(c);
            if (_world.Output == null || c.Area == null) return;
            object? vis = null;
            // A slot of -1 means the item left; a hidden item also sends no visual.
            if (slot >= 0 && !item.HiddenWhenEquipped)
            {
                var v = ItemFactory.Visual(EquipSlot.Bit(slot), item);
                vis = new { Slot = v.Slot, BaseItem = v.BaseItem, Model = v.ModelParts, Colors = v.Colors, Armor = v.ArmorParts };
            }
            // Sent with no single recipient, so everyone seeing the creature hears of it.
            _world.Output.Notify("creature-equipment", c, new { Item = item.Id, Slot = slot, Visual = vis }, null);
        }


        /// <summary>
        /// Adds (or removes) gold, clamped to the non-negative int range.
        /// </summary>
        public void AddGold(Creature c, int amount)
        {
            // Zero changes nothing and sends no notice.
            if (amount == 0) return;
            // Summed as a long then clamped: 100 gold with -250 becomes 0, and a sum past
            // int.MaxValue stops there.
            c.Gold = (int)Math.Clamp((long)c.Gold + amount, 0, int.MaxValue);
            Changed(c);
            if (c.IsPC) _world.Output?.Notify("gold-changed", c, new { Gold = c.Gold, Amount = amount }, c);
        }

        /// <summary>
        /// Lets the skill system know of an acquired item and queues the module's
        /// acquire event.
        /// </summary>
        private void FireAcquire(Creature by, Item item, GameObject? from, int stack)
        {
            // The skill system hears now; the module event is queued, so it runs after the current
            // move has finished.
            _world.System<WelleDex.Game.Skills.SkillSystem>().OnAcquired(by, item);
            // A missing giver is reported as the invalid id.
            var ctx = new EventContext().Set("AcquiredItem", item.Id).Set("AcquiredBy", by.Id)
                .Set("AcquiredFrom", from?.Id ?? InvalidId).Set("AcquiredStack", stack);
            // Through the queue rather than at once.
            _world.After(0, () => _world.RunEvent(_world.Module, "Mod_OnAcquirItem", ctx));
        }

        private void FireUnacquire(Creature lostBy, Item item)
        {
            // Quickbar references to the lost item are handled at once; the module event is
            // queued.
            WelleDex.Game.Requests.QuickbarRequests.LostPairItem(_world, lostBy, item);
            var ctx = new EventContext().Set("LostItem", item.Id).Set("LostBy", lostBy.Id);
            _world.After(0, () => _world.RunEvent(_world.Module, "Mod_OnUnAqreItem", ctx));

        }

        private void Disturb(GameObject? container, GameObject? actor, Item item, int type)
        {
            // Needs an actor other than the container itself; placeables and creatures use
            // different script fields, anything else fires nothing.
            if (container == null || actor == null || ReferenceEquals(actor, container)) return;
            var field = container switch { Placeable => "OnInvDisturbed", Creature => "ScriptDisturbed", _ => "" };
            if (field.Length == 0) return;
            var ctx = new EventContext().Set("Disturber", actor.Id).Set("DisturbItem", item.Id).Set("DisturbType", type);
            _world.After(0, () => _world.RunEvent(container, field, ctx));
        }


        public object InventoryView(Creature target)
        {
            var tlk = _world.Resources.Talk;
            // The normal load is read from the `Normal` column and the heavy one
            // from the `Heavy` column.
            var enc = _world.Resources.TwoDA("encumbrance");
            // The encumbrance row is the carrying strength clamped to the table: a strength of 60
            // against 51 rows reads row 50.
            int row = Math.Clamp(Rules.CarryStrength(target), 0, Math.Max(0, enc.RowCount - 1));
            return new
            {
                Creature = target.Id, Gold = target.Gold,
                Weight = Rules.CarriedTenths(target),
                NormalLoad = enc.GetInt(row, "Normal"),
                HeavyLoad = enc.GetInt(row, "Heavy"),
                Limit = Rules.Encumbrance(target),
                Grid = new { Width = BackpackGrid.Width, PageHeight = BackpackGrid.PageHeight, Pages = BackpackGrid.Pages },
                BagGrid = new { Width = BagGrid.Width, PageHeight = BagGrid.PageHeight, Pages = BagGrid.Pages },
                Equipped = target.Equipment.Select(kv => new
                {
                    Slot = EquipSlot.Index(kv.Key), Id = kv.Value.Id, Name = kv.Value.Name.Resolve(tlk),
                    BaseItem = kv.Value.BaseItem, Stack = kv.Value.StackSize, Icon = Icon(kv.Value, target),
                    Identified = kv.Value.Identified, Info = ItemInfo(kv.Value, target)
                }).ToArray(),
                Items = Items(target).Select(i => new
                {
                    Id = i.Id, Name = i.Name.Resolve(tlk), BaseItem = i.BaseItem,
                    Stack = i.StackSize, Container = Holder(i)?.Id ?? target.Id,
                    Icon = Icon(i, target), Identified = i.Identified, X = i.InvX, Y = i.InvY,
                    Info = ItemInfo(i, target)
                }).ToArray()
            };
        }
        /// <summary>
        /// An item's inventory icon layers, chosen by its base item's class and model
        /// type: a scroll's spell icon, a composite item's three parts, an armour
        /// piece's layers, or a single icon.
        /// </summary>
        public string[] Icon(Item item, Creature? viewer = null)
        {
            // A scroll whose spell has an icon shows only that.
            if (SpellScrollIcon(item) is { } scroll) return new[] { scroll };
            var bi = _world.Resources.TwoDA("baseitems");
            var cls = bi.Get(item.BaseItem, "ItemClass").ToLowerInvariant();
            // A ModelType cell that does not parse counts as the simple type.
            _ = int.TryParse(bi.Get(item.BaseItem, "ModelType"), out int type);
            string fallback = bi.Get(item.BaseItem, "DefaultIcon").ToLowerInvariant();
            // Base items without a class show their default icon, or nothing when that is empty
            // too.
            if (cls.Length == 0) return fallback.Length > 0 ? [fallback] : [];

            // Composite parts use the raw stored value, colour digit included: 123 gives part icon
            // number 123.
            int app(int i) => Wide(item.Template, $"ModelPart{i + 1}");
            return type switch
            {
                ModelComposite => new[] { $"i{cls}_b_{app(0):000}", $"i{cls}_m_{app(1):000}", $"i{cls}_t_{app(2):000}" },
                ModelArmor => ArmorIcon(item, viewer ?? Owner(item) as Creature),
                ModelLayered => LayeredIcon(item, $"i{cls}_{GetAppearance(item, ApprSimpleModel, 0):000}"),
                _ => [$"i{cls}_{GetAppearance(item, ApprSimpleModel, 0):000}"]
            };
        }

        /// <summary>
        /// The icon of the spell a scroll casts, where the game has one.
        /// </summary>
        private string? SpellScrollIcon(Item item)
        {
            // Only the first valid cast spell property is looked at; its spell's icon must exist
            // as a texture.
            if (item.BaseItem != BaseItemScroll) return null;
            var prop = item.Properties.FirstOrDefault(p => p.Valid && p.Type == PropCastSpell);
            if (prop == null) return null;
            var icon = _world.Resources.TwoDA("iprp_spells").Get(prop.SubType, "Icon").ToLowerInvariant();
            return icon.Length > 0 && HasIcon(icon) ? icon : null;
        }

        /// <summary>Fires the acquire events for everything a newly spawned creature carries.</summary>
        public void FireSpawnAcquires(Creature c)
        {
            // The creature is registered before any event names it. Equipment goes in slot key
            // order, then each carried item followed by its contents, all with a stack of 0.
            _world.Register(c);
            foreach (var kv in c.Equipment.OrderBy(kv => kv.Key).ToList())
                FireAcquire(c, kv.Value, null, 0);
            foreach (var it in c.Inventory.ToList())
            {
                FireAcquire(c, it, null, 0);
                foreach (var inner in it.Inventory) FireAcquire(c, inner, null, 0);
            }
        }

        /// <summary>Reports and fires the acquisition of an item already placed into a holder.</summary>
        public void Acquired(GameObject holder, Item item)
        {
            // Redraws, then reports to the bag's owner or the holder; bag contents are acquired
            // with a stack of 0, direct items with their size.
            Changed(holder);
            var owner = holder is Item bag ? Owner(bag) : holder;
            ReportAcquired(owner, item);
            if (owner is Creature c)
            {
                FireAcquire(c, item, null, holder is Item ? 0 : item.StackSize);
                foreach (var inner in item.Inventory) FireAcquire(c, inner, null, inner.StackSize);
            }
        }

        /// <summary>Fires the acquire events for everything a logging-in player carries.</summary>
        public void FireLoginAcquires(Creature pc)
        {
            // Flags are settled before the events fire; every item, equipped or carried, is
            // acquired with its own stack size.
            KeepPlayerItemFlags(pc);
            foreach (var it in AllItems(pc).ToList()) FireAcquire(pc, it, null, it.StackSize);
        }

        /// <summary>A player's items are droppable and pickpocketable unless their template says otherwise.</summary>
        public void KeepPlayerItemFlags(Creature pc)
        {
            // Only items whose template lacks the flag field are forced on; a stored value is left
            // as it is.
            EnsureLoaded();
            Load(pc);
            foreach (var it in AllItems(pc))
            {
                if (!it.Template.Has("Dropable")) it.Droppable = true;
                if (!it.Template.Has("Pickpocketable")) it.Pickpocketable = true;
            }
        }

        /// <summary>The grid a holder lays its items out on.</summary>
        public GridShape Shape(GameObject holder) => holder switch
        {
            Creature => BackpackGrid,
            Placeable => PlaceableGrid,
            Store => StoreGrid,
            _ => BagGrid
        };

        /// <summary>
        /// The width and height in cells that the item's base item takes.
        /// </summary>
        public (int Width, int Height) Footprint(Item item) => Rules.Footprint(item.BaseItem);

        /// <summary>The store panel an item is laid out in (0 outside a store).</summary>
        private int PanelIn(GameObject holder, Item item)
        {
            // Outside a store every item shares panel 0. An item not yet in the store, or without
            // a panel, is placed by its base item's panel.
            if (holder is not Store) return 0;
            return item.StorePanel < 0 || InventoryList(holder)?.Contains(item) != true
                ? Rules.StorePanel(item.BaseItem)
                : item.StorePanel;
        }

        /// <summary>The placed items sharing a grid (and a store panel) with an item.</summary>
        private IEnumerable<Item> GridMates(GameObject holder, Item item, int panel, Item? ignore)
        {
            // Only placed, live items other than the item and the ignored one count; in a store
            // only those on the same panel, so each panel is its own grid.
            var list = InventoryList(holder);
            if (list == null) yield break;
            foreach (var other in list)
            {
                if (ReferenceEquals(other, item) || ReferenceEquals(other, ignore) || other.IsDestroyed
                    || other.InvX < 0 || other.InvY < 0) continue;
                if (holder is Store && other.StorePanel != panel) continue;
                yield return other;
            }
        }

        /// <summary>
        /// Every cell covered by each grid mate: an item at (2,1) of size 2 by 3 covers x 2..3, y
        /// 1..3.
        /// </summary>
        private HashSet<(int, int)> Occupied(GameObject holder, Item item, int panel, Item? ignore)
        {
            var occupied = new HashSet<(int, int)>();
            foreach (var other in GridMates(holder, item, panel, ignore))
            {
                var (w, h) = Footprint(other);
                for (int dx = 0; dx < w; dx++)
                    for (int dy = 0; dy < h; dy++)
                        occupied.Add((other.InvX + dx, other.InvY + dy));
            }
            return occupied;
        }

        /// <summary>
        /// True only if none of the w by h cells from (x, y) is taken.
        /// </summary>
        private static bool Free(HashSet<(int, int)> occupied, int x, int y, int w, int h)
        {
            for (int dx = 0; dx < w; dx++)
                for (int dy = 0; dy < h; dy++)
                    if (occupied.Contains((x + dx, y + dy))) return false;
            return true;
        }

        /// <summary>Whether an item fits in a holder's grid with its top left corner at a cell.</summary>
        public bool FitsAt(GameObject holder, Item item, int x, int y, Item? ignore = null)
        {
            // The whole footprint must lie inside the holder's shape and on free cells of the
            // item's panel.
            var (w, h) = Footprint(item);
            return Shape(holder).Contains(x, y, w, h) && Free(Occupied(holder, item, PanelIn(holder, item), ignore), x, y, w, h);
        }

        /// <summary>The first free cell an item fits in, or null.</summary>
        public (int X, int Y)? FirstFit(GameObject holder, Item item, Item? ignore = null)
        {
            // The search itself is InventoryGridPlacement's, over the cells taken by the item's
            // grid mates.
            var shape = Shape(holder);
            var (w, h) = Footprint(item);
            var occupied = Occupied(holder, item, PanelIn(holder, item), ignore);
            return InventoryGridPlacement.FirstFit(shape, w, h, occupied);
        }

        /// <summary>
        /// Checks saved grid positions: an item off the grid or overlapping one kept
        /// before it loses its cell, and every item without one gets a free cell.
        /// </summary>
        public void ArrangeLoaded(GameObject holder)
        {
            // Positions are trusted in list order: an item off the grid or overlapping an item
            // kept before it loses its cell. A at (0,0) 2 by 2 keeps its place; B at (1,1) then
            // overlaps, is cleared, and is placed afresh.
            var list = InventoryList(holder);
            if (list == null || list.Count == 0) return;
            var shape = Shape(holder);
            var kept = new List<Item>();
            foreach (var it in list)
            {
                if (it.IsDestroyed || it.InvX < 0 || it.InvY < 0) continue;
                var (w, h) = Footprint(it);
                int panel = PanelIn(holder, it);
                bool fits = shape.Contains(it.InvX, it.InvY, w, h);
                if (fits)
                    foreach (var other in kept)
                    {
                        if (holder is Store && other.StorePanel != panel) continue;
                        var (ow, oh) = Footprint(other);
                        // Standard rectangle overlap: both spans must intersect on x and on y.
                        if (it.InvX < other.InvX + ow && other.InvX < it.InvX + w
                            && it.InvY < other.InvY + oh && other.InvY < it.InvY + h)
                        {
                            fits = false;
                            break;
                        }
                    }
                if (fits) kept.Add(it);
                else it.InvX = it.InvY = -1;
            }
            PlaceUnplaced(holder);
        }

        /// <summary>
        /// Gives each live item without a cell the first free one; when none is free the item stays
        /// without one.
        /// </summary>
        private void PlaceUnplaced(GameObject holder)
        {
            var list = InventoryList(holder);
            if (list == null) return;
            foreach (var it in list)
            {
                if (it.IsDestroyed || (it.InvX >= 0 && it.InvY >= 0)) continue;
                if (FirstFit(holder, it) is { } cell) (it.InvX, it.InvY) = cell;
            }
        }

        /// <summary>How many of an item the stacks already in a holder could still take.</summary>
        private int StackRoom(GameObject target, Item item)
        {
            // Free space across matching stacks: a limit of 10 with stacks of 7 and 9 gives 4.
            var list = InventoryList(target);
            if (list == null) return 0;
            int max = Rules.MaxStack(item.BaseItem);
            int room = 0;
            foreach (var other in list)
                if (!ReferenceEquals(other, item) && !other.IsDestroyed && other.StackSize < max && CanStack(other, item))
                    room += max - other.StackSize;
            return room;
        }

        /// <summary>
        /// Whether an item of a base item type would fit in a holder's grid: the
        /// whole grid when it is limited, otherwise the last page in use.
        /// </summary>
        public bool BaseItemFits(GameObject holder, int baseItem)
        {
            // Stores never report room here.
            if (holder is Store) return false;
            var shape = Shape(holder);
            var (w, h) = Rules.Footprint(baseItem);
            var occupied = new HashSet<(int, int)>();
            if (InventoryList(holder) is { } list)
                foreach (var it in list)
                {
                    if (it.IsDestroyed || it.InvX < 0 || it.InvY < 0) continue;
                    var (iw, ih) = Footprint(it);
                    for (int dx = 0; dx < iw; dx++)
                        for (int dy = 0; dy < ih; dy++)
                            occupied.Add((it.InvX + dx, it.InvY + dy));
                }
            int first = 0, last = shape.Rows;
            if (!shape.Limited)
            {
                // An unlimited grid is searched only on the page holding the lowest occupied row:
                // with pages 5 high and row 12 occupied, rows 10 to 14.
                first = occupied.Count == 0 ? 0 : occupied.Max(c => c.Item2) / shape.PageHeight * shape.PageHeight;
                last = first + shape.PageHeight;
            }
            // A limited grid is searched from its first row to its last.
            for (int y = first; y + h <= last; y++)
                for (int x = 0; x + w <= shape.Width; x++)
                    if (shape.Contains(x, y, w, h) && Free(occupied, x, y, w, h)) return true;
            return false;
        }

        /// <summary>Whether a holder has room for an item, counting the stacks it would merge into.</summary>
        public bool HasRoomFor(GameObject target, Item item) =>
            !(Shape(target).Limited && target is Creature && StackRoom(target, item) < item.StackSize)
            || FirstFit(target, item, item).HasValue;

        /// <summary>
        /// Puts an item at a grid cell: into a free spot, onto a stack it merges with,
        /// swapping with a same-sized item lying exactly there, or else into the first
        /// free cell.
        /// </summary>
        public bool MoveToCell(Item item, GameObject target, int x, int y, GameObject? actor = null)
        {
            EnsureLoaded();
            Load(target);
            // Fails when the target cannot hold the item or the footprint leaves the grid.
            if (item.IsDestroyed || !CanHold(target, item)) return false;
            var holder = Holder(item);
            var (w, h) = Footprint(item);
            if (!Shape(target).Contains(x, y, w, h)) return false;
            int panel = PanelIn(target, item);
            // Grid mates overlapping the wanted footprint decide between a plain move, a merge, a
            // swap and a fallback.
            var overlapping = GridMates(target, item, panel, null).Where(o =>
            {
                var (ow, oh) = Footprint(o);
                return x < o.InvX + ow && o.InvX < x + w && y < o.InvY + oh && o.InvY < y + h;
            }).ToList();
            // Whether this is only a rearrangement inside the same holder.
            bool inPlace = holder == target && InventoryList(target)!.Contains(item);

            if (overlapping.Count == 0)
            {
                // On free cells, a move within the holder just changes coordinates; from elsewhere
                // it goes through MoveTo at that cell without merging.
                if (inPlace)
                {
                    item.InvX = x;
                    item.InvY = y;
                    _world.MarkChanged(target);
                    Changed(target);
                    return true;
                }
                return MoveTo(item, target, actor, false, null, (x, y)) != null;
            }

            // A merge needs exactly one item under the footprint that stacks with this one.
            var under = overlapping.Count == 1 ? overlapping[0] : null;
            if (under != null && CanStack(under, item))
            {
                int move = Math.Min(Rules.MaxStack(item.BaseItem) - under.StackSize, item.StackSize);
                if (move <= 0) return false;
                var from = Owner(item);
                var into = target is Item bag ? Owner(bag) ?? target : target;
                // Between different owners only a whole stack may merge, through MoveTo so every
                // event fires; MoveTo may merge into any matching stack.
                if (from != into)
                    return move == item.StackSize && MoveTo(item, target, actor, true) != null;
                // A PC's merge asks the merge event first; skipping it cancels the merge.
                var mergeEvent = actor is Creature { IsPC: true }
                    ? NwnxEvent.Begin(_world, "NWNX_ON_ITEM_MERGE", actor)?.Add("ITEM_TO_MERGE_INTO", under).Add("ITEM_TO_MERGE", item)
                    : null;
                if (mergeEvent?.Before() ?? false)
                {
                    mergeEvent!.After();
                    return false;
                }
                under.StackSize += move;
                item.StackSize -= move;
                // An emptied item gets back the count it merged before being detached and
                // destroyed.
                if (item.StackSize == 0)
                {
                    item.StackSize = move;
                    Detach(item);
                    _world.Destroy(item);
                }
                _world.MarkChanged(target);
                Changed(target);
                mergeEvent?.After();
                return true;
            }

            // A same-sized item lying exactly at the cell swaps places with this one.
            if (under != null && inPlace)
            {
                var (uw, uh) = Footprint(under);
                if (uw == w && uh == h && under.InvX == x && under.InvY == y)
                {
                    (under.InvX, under.InvY) = (item.InvX, item.InvY);
                    (item.InvX, item.InvY) = (x, y);
                    _world.MarkChanged(target);
                    Changed(target);
                    return true;
                }
            }

            // Otherwise the item goes to the first free cell, or nothing happens when there is
            // none.
            if (FirstFit(target, item) is not { } free) return false;
            if (inPlace)
            {
                (item.InvX, item.InvY) = free;
                _world.MarkChanged(target);
                Changed(target);
                return true;
            }
            return MoveTo(item, target, actor, false, null, free) != null;
        }

        /// <summary>Lays a holder's items out afresh: largest first, then by base item and name.</summary>
        public void AutoArrange(GameObject holder)
        {
            var list = InventoryList(holder);
            if (list == null) return;
            var live = list.Where(i => !i.IsDestroyed).ToList();
            // Every cell is cleared first, so placement starts from an empty grid.
            foreach (var it in live) it.InvX = it.InvY = -1;
            var tlk = _world.Resources.Talk;
            // Largest area first, then taller, then base item, then name regardless of case.
            var ordered = live
                .OrderByDescending(i => { var (w, h) = Footprint(i); return w * h; })
                .ThenByDescending(i => Footprint(i).Height)
                .ThenBy(i => i.BaseItem)
                .ThenBy(i => i.Name.Resolve(tlk), StringComparer.OrdinalIgnoreCase);
            foreach (var it in ordered)
                if (FirstFit(holder, it) is { } cell) (it.InvX, it.InvY) = cell;
            _world.MarkChanged(holder);
            Changed(holder);
        }

        private void InventoryFull(GameObject target)
        {
            // Only a PC is told its inventory is full.
            if (target is Creature { IsPC: true } pc)
                _world.Output?.SendFeedback(pc, "Your inventory is full.", 11, 12);
        }

        /// <summary>What the inventory and store screens show about an item.</summary>
        public object ItemInfo(Item item, Creature? viewer = null)
        {
            var res = _world.Resources;
            var bi = res.TwoDA("baseitems");
            // Negative string references give an empty string.
            string Tlk(int strref) => strref >= 0 ? res.TlkString((uint)strref) : "";

            // Only a row inside baseitems gives a type name, dice, feats, charges and size.
            bool known = item.BaseItem >= 0 && item.BaseItem < bi.RowCount;
            string name = known ? Tlk(bi.GetInt(item.BaseItem, "Name", -1)) : "";
            if (name.Length == 0 && known) name = bi.Get(item.BaseItem, "label");
            // Trailing asterisks and spaces are trimmed from the type name.
            name = name.TrimEnd('*', ' ');
            string category = Category(item.BaseItem);

            string damage = "", damageType = "", critical = "";
            // Weapons and ammunition show dice plus enhancement when identified: 1d8 with
            // enhancement 2 reads 1d8 +2.
            if (category is ItemCategory.Weapon or ItemCategory.Ammo && known)
            {
                int dice = bi.GetInt(item.BaseItem, "NumDice", 0);
                int die = bi.GetInt(item.BaseItem, "DieToRoll", 0);
                if (dice > 0 && die > 0)
                {
                    int enhancement = item.Identified ? Rules.Enhancement(item) : 0;
                    damage = $"{dice}d{die}" + (enhancement > 0 ? $" +{enhancement}" : "");
                    damageType = bi.GetInt(item.BaseItem, "WeaponType", 0) switch
                    {
                        1 => "Piercing",
                        2 => "Bludgeoning",
                        3 => "Slashing",
                        4 => "Piercing / Slashing",
                        5 => "Bludgeoning / Piercing",
                        _ => ""
                    };
                    // Threat 2 with multiplier 2 reads 19–20 / ×2; threat 1 reads just 20, and the
                    // multiplier is at least 2.
                    int threat = Math.Max(1, bi.GetInt(item.BaseItem, "CritThreat", 1));
                    int multiplier = Math.Max(2, bi.GetInt(item.BaseItem, "CritHitMult", 2));
                    critical = (threat > 1 ? $"{21 - threat}–20" : "20") + $" / ×{multiplier}";
                }
            }

            // Identified items show their full AC, unidentified ones only their base.
            int ac = item.Identified ? Rules.ACValue(item) : Rules.BaseAC(item);
            bool showAc = category is ItemCategory.Armor or ItemCategory.Shield || ac > 0;
            object? armor = null;
            // Armour class comes from base AC; a DEXBONUS of 100 or more means no dexterity cap,
            // shown as -1.
            if (item.BaseItem == BaseItemArmor)
            {
                var table = res.TwoDA("armor");
                int baseAc = Rules.BaseAC(item);
                int dex = table.GetInt(baseAc, "DEXBONUS", 100);
                armor = new
                {
                    Weight = baseAc == 0 ? "Clothing" : baseAc <= 3 ? "Light" : baseAc <= 5 ? "Medium" : "Heavy",
                    MaxDex = dex >= 100 ? -1 : dex,
                    CheckPenalty = table.GetInt(baseAc, "ACCHECK", 0),
                    SpellFailure = table.GetInt(baseAc, "ARCANEFAILURE%", 0)
                };
            }
            else if (category == ItemCategory.Shield && known)
                armor = new
                {
                    Weight = "Shield",
                    MaxDex = -1,
                    CheckPenalty = -Math.Abs(bi.GetInt(item.BaseItem, "ArmorCheckPen", 0)),
                    SpellFailure = bi.GetInt(item.BaseItem, "ArcaneSpellFailure", 0)
                };

            var properties = new List<object>();
            var requirements = new List<object>();
            bool usable = false;
            foreach (var p in item.Properties)
            {
                // Only durations 1 and 2 are shown, and usability is judged even for unidentified
                // items.
                if (p.DurationType is not (1 or 2)) continue; // temporary or permanent
                // Cast spell, thieves' tools, trap and healer's kit properties make the item
                // usable when the property itself is useable.
                if (p.Type is PropCastSpell or PropThievesTools or PropTrap or PropHealersKit && p.Useable) usable = true;
                if (!item.Identified) continue;
                var text = Examine.PropertyText(_world, p);
                if (text.Length == 0) continue;
                // Use limitations become requirements; only class and race ones are checked
                // against the viewer.
                if (p.Type >= PropUseLimitAlignmentGroup && p.Type <= PropUseLimitTerrain)
                    requirements.Add(new { Text = text, Met = viewer == null || MeetsLimitation(viewer, item, p.Type) });
                else
                {
                    // Per-day properties show their remaining uses: cost value 10 allows 3, so 5
                    // stored uses read (3/3 today).
                    int max = MaxUsesPerDay(p);
                    if (max > 0) text += $" ({Math.Min(p.UsesPerDay, max)}/{max} today)";
                    properties.Add(new { Text = text, Bad = Rules.PropertyCost(p) < 0f, Temporary = p.DurationType == 1 });
                }
            }

            if (known)
            {
                // Armour replaces the base item's feats with its proficiency feat; any one feat
                // met satisfies the requirement.
                var feats = Enumerable.Range(0, 5)
                    .Select(i => bi.ColumnIndex($"ReqFeat{i}") < 0 || bi.IsEmpty(item.BaseItem, $"ReqFeat{i}")
                        ? -1 : bi.GetInt(item.BaseItem, $"ReqFeat{i}", -1))
                    .Where(f => f >= 0).ToList();
                if (item.BaseItem == BaseItemArmor)
                {
                    feats.Clear();
                    int req = ArmorProficiency(item);
                    if (req >= 0) feats.Add(req);
                }
                if (feats.Count > 0)
                {
                    var featTable = res.TwoDA("feat");
                    var names = string.Join(" or ", feats.Select(f => Tlk(featTable.GetInt(f, "FEAT", -1)))
                        .Where(s => s.Length > 0).Distinct());
                    bool met = viewer == null || feats.Any(f => ViewerHasFeat(viewer, f));
                    if (names.Length > 0) requirements.Add(new { Text = names, Met = met });
                }
            }

            int value = Rules.GoldValue(item);
            // A level requirement shows only when item level restrictions are on, the item is
            // identified, and the level is between 2 and the itemvalue row count.
            if (_world.ItemLevelRestrictions && item.Identified)
            {
                int level = ItemPlugin.MinEquipLevel(_world, item);
                if (level > 1 && level <= res.TwoDA("itemvalue").RowCount)
                    requirements.Add(new
                    {
                        Text = $"Character level {level}",
                        Met = viewer is not { IsPC: true } || _world.CanEquipByLevel(viewer, item)
                    });
            }

            int startingCharges = known ? bi.GetInt(item.BaseItem, "ChargesStarting", 0) : 0;
            // Charges show when the item has some, its base item starts with some, or a cast spell
            // property spends charges.
            bool hasCharges = item.Charges > 0 || startingCharges > 0
                || item.Properties.Any(p => p.Type == PropCastSpell && p.CostTable == 3 && p.CostTableValue is >= 2 and <= 6);

            return new
            {
                Type = name,
                Category = category,
                Panel = Rules.StorePanel(item.BaseItem),
                InventorySound = Rules.InventorySound(item),
                Damage = damage,
                DamageType = damageType,
                Critical = critical,
                AC = showAc ? ac : -1,
                Armor = armor,
                Properties = properties,
                Requirements = requirements,
                Charges = hasCharges ? item.Charges : -1,
                Weight = Rules.WeightTenths(item),
                Value = item.Identified ? value : -1,
                Plot = item.Plot,
                Stolen = item.Stolen,
                Cursed = item.Cursed,
                Usable = usable,
                MaxStack = Rules.MaxStack(item.BaseItem),
                Width = known ? Math.Max(1, bi.GetInt(item.BaseItem, "InvSlotWidth", 1)) : 1,
                Height = known ? Math.Max(1, bi.GetInt(item.BaseItem, "InvSlotHeight", 1)) : 1,
                Slots = Rules.EquipableSlots(item.BaseItem)
            };
        }

        private bool ViewerHasFeat(Creature c, int feat) => CreatureRules.HasFeat(_world, c, feat, true);

        /// <summary>Whether a creature meets an item's class or race use limitation.</summary>
        private bool MeetsLimitation(Creature c, Item item, int type)
        {
            // The subtypes of every property of this type form the allowed set: class limits need
            // one of the creature's classes in it, race limits its race, and other types always
            // pass.
            var limits = item.Properties.Where(p => p.Type == type).Select(p => (int)p.SubType).ToList();
            return type switch
            {
                63 => c.Classes.Any(cl => limits.Contains(cl.Class)), // use limitation: class
                64 => limits.Contains((int)c.Race),                    // use limitation: race
                _ => true
            };
        }

        /// <summary>The broad category an item's base item falls in.</summary>
        public string Category(int baseItem)
        {
            var bi = _world.Resources.TwoDA("baseitems");
            // Checks run in order: unknown rows, containers, armour, slot groups, then the
            // baseitems Category column.
            if (baseItem < 0 || baseItem >= bi.RowCount) return ItemCategory.Misc;
            if (Rules.IsContainer(baseItem)) return ItemCategory.Container;
            if (baseItem == BaseItemArmor) return ItemCategory.Armor;
            int slots = Rules.EquipableSlots(baseItem);
            if ((slots & 0x380) != 0) return ItemCategory.Jewelry;   // rings and neck
            if ((slots & 0x44D) != 0) return ItemCategory.Apparel;   // head, boots, arms, cloak, belt
            return bi.GetInt(baseItem, "Category", 0) switch
            {
                1 or 2 or 7 => ItemCategory.Weapon,
                3 => ItemCategory.Shield,
                6 => ItemCategory.Ammo,
                8 => Rules.IsWeapon(baseItem) ? ItemCategory.Weapon : ItemCategory.Consumable,
                9 or 10 or 11 or 15 or 19 => ItemCategory.Consumable,
                _ => ItemCategory.Misc
            };
        }

        /// <summary>
        /// Asks the acquire event when a creature gains the item, or the add event
        /// when it goes into a placeable or a bag.
        /// </summary>
        private Arrival Arriving(Item item, GameObject target, GameObject? oldOwner, GameObject? newOwner, GameObject? source)
        {
            NwnxEvent? acquire = null, add = null;
            // Only a creature becoming the new owner asks the acquire event; placeables and bags
            // ask the add event.
            if (target is Creature c && newOwner == c && oldOwner != c)
                acquire = NwnxEvent.Begin(_world, "NWNX_ON_ITEM_ACQUIRE", c)?.Add("ITEM", item).Add("GIVER", oldOwner ?? source).Add("RESULT", 0);
            else if (target is Placeable or Item)
                add = NwnxEvent.Begin(_world, "NWNX_ON_INVENTORY_ADD_ITEM", target)?.Add("ITEM", item);
            // Only the acquire event's skip counts; the add event's before-result is ignored.
            bool skipped = acquire?.Before() ?? false;
            add?.Before();
            return new Arrival(acquire, add, skipped);
        }

        /// <summary>Whether the last move refused this item by its arrival event.</summary>
        public bool Refused(Item item) => ReferenceEquals(_refused, item);

        /// <summary>Destroys an item unless its destroy event is skipped.</summary>
        public void DestroyItem(Item item)
        {
            var ev = NwnxEvent.Begin(_world, "NWNX_ON_ITEM_DESTROY_OBJECT", item);
            // Destroyed unless the event's before skipped; the after fires either way.
            if (ev?.Before() != true) _world.Destroy(item);
            ev?.After();
        }

        private NwnxEvent? LeavingBefore(GameObject holder, Item item)
        {
            // Only placeables and bags announce removals; the caller fires the after once the item
            // is gone.
            var ev = holder is Placeable or Item
                ? NwnxEvent.Begin(_world, "NWNX_ON_INVENTORY_REMOVE_ITEM", holder)?.Add("ITEM", item)
                : null;
            ev?.Before();
            return ev;
        }

        private NwnxEvent? ValidateEquipBefore(Creature c, Item item, int slot)
        {
            // The before runs here so Equip can read whether it was skipped.
            var ev = NwnxEvent.Begin(_world, "NWNX_ON_VALIDATE_ITEM_EQUIP", c)?.Add("ITEM_OBJECT_ID", item).Add("SLOT", slot);
            ev?.Before();
            return ev;
        }

        /// <summary>Adds or removes gold through the gold events; false when an event skipped it.</summary>
        public bool ChangeGold(Creature c, int amount)
        {
            // Zero is a success with no event.
            if (amount == 0) return true;
            // Positive amounts ask the add-gold event, negative ones the remove-gold event with
            // the absolute amount; a skip leaves the gold as it was.
            var ev = NwnxEvent.Begin(_world, amount > 0 ? "NWNX_ON_INVENTORY_ADD_GOLD" : "NWNX_ON_INVENTORY_REMOVE_GOLD", c)
                ?.Add("GOLD", Math.Abs(amount));
            bool skipped = ev?.Before() ?? false;
            if (!skipped) AddGold(c, amount);
            ev?.After();
            return !skipped;
        }

        /// <summary>
        /// Runs the item property effect events for an item put on or taken off. A
        /// skipped applied event suppresses the property; taking off restores it.
        /// </summary>
        private void PropertyEffects(Creature c, Item item, int slot, bool applied, bool loading = false)
        {
            string name = applied ? "NWNX_ON_ITEMPROPERTY_EFFECT_APPLIED" : "NWNX_ON_ITEMPROPERTY_EFFECT_REMOVED";
            // With nobody listening, taking off restores every property, and putting on does
            // nothing.
            if (!EventsListening(name))
            {
                if (!applied)
                    foreach (var p in item.Properties) ItemPropertyEffects.Restore(p);
                return;
            }
            foreach (var p in item.Properties.ToList())
            {
                if (!p.Valid) continue;
                // A property with no event still has its effect restored when taken off.
                var ev = NwnxEvent.Begin(_world, name, item, "NWNX_ON_ITEMPROPERTY_EFFECT", p.Type);
                if (ev == null)
                {
                    if (!applied) ItemPropertyEffects.Restore(p);
                    continue;
                }
                // Each field is masked to its stored width before it is reported.
                ev.Add("CREATURE", c).Add("LOADING_GAME", loading).Add("INVENTORY_SLOT", slot)
                    .Add("PROPERTY", p.Type).Add("ID", (int)p.Id).Add("SUBTYPE", p.SubType & 0xFFFF).Add("TAG", p.Tag)
                    .Add("COST_TABLE", p.CostTable & 0xFF).Add("COST_TABLE_VALUE", p.CostTableValue & 0xFFFF)
                    .Add("PARAM1", p.Param1 & 0xFF).Add("PARAM1_VALUE", p.Param1Value & 0xFF);
                bool skipped = ev.Before();
                // A skipped applied event suppresses the property; a removal always restores it,
                // skipped or not.
                if (applied && skipped) ItemPropertyEffects.Suppress(p);
                else if (!applied) ItemPropertyEffects.Restore(p);
                ev.After();
            }
        }

        private bool EventsListening(string name) => EventsPlugin.Listening(_world, name);

        /// <summary>
        /// An armour piece: its layered icon, or the base item's default icon when
        /// there are no layers.
        /// </summary>
        private string[] ArmorIcon(Item item, Creature? viewer)
        {
            // The robe part chosen by model field 18 decides, through parts_robe, which body
            // layers are hidden; the layers are chosen for female bodies when the viewer's gender
            // is 1.
            var res = _world.Resources;
            var robes = res.TwoDA("parts_robe");
            int robe = GetAppearance(item, ApprArmorModel, 18);
            return ArmourIcon.Layers(viewer?.Gender == 1, p => GetAppearance(item, ApprArmorModel, p),
                    i => GetAppearance(item, ApprArmorColor, i), resref => res.Contains(resref, ResPlt), c => robes.GetInt(robe, c) == 1)
                    is { Length: > 0 } layers ? layers
                : [res.TwoDA("baseitems").Get(item.BaseItem, "DefaultIcon").ToLowerInvariant()];
        }

        /// <summary>
        /// A layered item's icon: its own texture, or a palette texture coloured with
        /// the item's colours.
        /// </summary>
        private string[] LayeredIcon(Item item, string resref)
        {
            var res = _world.Resources;
            int cut = resref.LastIndexOf('_');
            // A texture missing under its own name is tried with m_ after the last underscore:
            // iabc_012 becomes iabc_m_012.
            if (!res.Contains(resref, ResPlt) && !res.Contains(resref, ResTga) && !res.Contains(resref, ResDds)
                && cut > 0 && res.Contains(resref.Insert(cut + 1, "m_"), ResPlt))
                resref = resref.Insert(cut + 1, "m_");
            if (!res.Contains(resref, ResPlt)) return [resref];
            // A palette icon is named with its colours: the six colour layers fill fixed places of
            // a ten-byte table, each clamped to 0..175, encoded as hex.
            var colours = new byte[10];
            int[] letters = [6, 7, 4, 5, 2, 3];
            for (int i = 0; i < letters.Length; i++) colours[letters[i]] = (byte)Math.Clamp(GetAppearance(item, ApprArmorColor, i), 0, 175);
            return ["iconplt:" + resref + ":" + Convert.ToHexString(colours)];
        }

        /// <summary>
        /// Size comes from the template when it has one, otherwise from the appearance.
        /// </summary>
        internal void ValidateStartingEquipment(Creature c)
        {
            // A template's own size stands; when it does not say, the
            // appearance's does.
            if (!c.Template.Has("CreatureSize"))
                c.Size = CreatureRules.AppearanceSize(_world, c.AppearanceType);
            var kept = c.Equipment.ToArray();
            c.Equipment.Clear();
            foreach (var (slot, it) in kept)
            {
                // A two-handed item in the left hand is checked for the right hand instead.
                int bit = slot == LeftHandBit && Rules.IsTwoHanded(it.BaseItem, c.Size) ? RightHandBit : slot;
                bool ok = (Rules.EquipableSlots(it.BaseItem) & bit) != 0 && HasProficiency(c, it) && Rules.FitsWielder(it.BaseItem, c.Size);
                // Items that fail any check go back to the inventory, as does any item a later one
                // displaces from the same slot.
                if (!ok) c.Inventory.Add(it);
                else
                {
                    if (c.Equipment.TryGetValue(bit, out var existing)) c.Inventory.Add(existing);
                    c.Equipment[bit] = it;
                }
            }
        }

        /// <summary>
        /// A player's open store, closed if the store or the player can no
        /// longer take part (destroyed, or the PC moved away or left the store's area).
        /// </summary>
        public StoreSession? SessionOf(Creature pc)
        {
            // Closed when the store or the PC is destroyed, the PC changed area, or moved more
            // than 2 units from where it opened the store: 2.5 units away closes it.
            if (!_storeSessions.TryGetValue(pc.Id, out var s)) return null;
            if (s.Store.IsDestroyed || pc.IsDestroyed || pc.Area?.Id != s.OpenArea
                || Vector3.DistanceSquared(pc.Position, s.OpenPosition) > 4f) CloseStore(pc);
            else return s;
            return null;
        }

        private void CheckStoreSessions()
        {
            // Runs SessionOf over a copy of the sessions so those it closes are removed safely.
            foreach (var s in _storeSessions.Values.ToArray()) SessionOf(s.Player);
        }

        /// <summary>
        /// Counts only sessions that are still valid, closing stale ones on the way.
        /// </summary>
        public int CustomerCount(Store s) => _storeSessions.Values.ToArray().Count(x => ReferenceEquals(x.Store, s) && SessionOf(x.Player) != null);
        /// <summary><c>StoreGetBonusBuyPrice</c>/<c>StoreGetBonusSellPrice</c>: no session, no bonus.</summary>
        private (int Up, int Down) Bonus(Store s, Creature? pc)
            => pc != null && SessionOf(pc) is { } x && ReferenceEquals(x.Store, s) ? (x.BonusMarkUp, x.BonusMarkDown) : (0, 0);
        /// <summary>
        /// Opens a shop for a player. A session already open at the same shop keeps
        /// its position and bonuses.
        /// </summary>
        /// <param name="bonusMarkUp">Per cent added to what the shopkeeper charges. Kept per open, as NWNX's StoreSetBonusBuyPrice.</param>
        /// <param name="bonusMarkDown">Per cent added to what the shopkeeper pays. As NWNX's StoreSetBonusSellPrice.</param>
        public void OpenStore(Store s, Creature pc, int bonusMarkUp, int bonusMarkDown) => OpenStore(s, pc, bonusMarkUp, bonusMarkDown, false);
        private void OpenStore(Store s, Creature pc, int bonusMarkUp, int bonusMarkDown, bool fromReply)
        {
            // During a conversation reply the opening is deferred through the queue and done
            // later, if both still exist.
            if (!fromReply && _world.System<ConversationService>().SessionOf(pc) is { InReply: true })
            {
                _world.After(0, () => { if (!s.IsDestroyed && !pc.IsDestroyed) OpenStore(s, pc, bonusMarkUp, bonusMarkDown, true); });
                return;
            }
            EnsureLoaded();
            Load(s);
            var existing = SessionOf(pc);
            // A session at another store is closed first; one at the same store keeps its
            // position, area and bonuses. New bonuses are clamped to -100..100.
            if (existing != null && !ReferenceEquals(existing.Store, s)) { CloseStore(pc); existing = null; }
            _storeSessions[pc.Id] = new StoreSession { Store = s, Player = pc,
                OpenPosition = existing?.OpenPosition ?? pc.Position, OpenArea = existing?.OpenArea ?? pc.Area?.Id ?? InvalidId,
                BonusMarkUp = existing?.BonusMarkUp ?? Math.Clamp(bonusMarkUp, -100, 100),
                BonusMarkDown = existing?.BonusMarkDown ?? Math.Clamp(bonusMarkDown, -100, 100) };
            // The store's open script runs before the screen is sent.
            _world.RunEvent(s, "OnOpenStore", new EventContext().Set("OpenedBy", pc.Id));
            // The store's own open script may close the session again; only a
            // session still open is shown.
            if (SessionOf(pc)?.Store != s) return;
            _world.Output?.Notify("store-open", s, StoreView(s, pc), pc);
            if (!fromReply) _world.System<ConversationService>().StoreOpened(pc);
        }

        public void CloseStore(Creature pc)
        {
            // Closing an already closed store does nothing; otherwise the close script runs and
            // the player's screen closes.
            if (!_storeSessions.Remove(pc.Id, out var s)) return;
            _world.RunEvent(s.Store, "OnStoreClosed", new EventContext().Set("ClosedBy", pc.Id));
            _world.Output?.Notify("store-close", s.Store, new { StoreId = s.Store.Id }, pc);
        }

        /// <summary>Widens a shop's panels to the pages their items reach.</summary>
        private void RecordStorePages(Store store)
        {
            // Pages round up and only grow: InvY 12, height 3, pages 10 rows high give (12 + 3 +
            // 9) / 10 = 2 pages.
            foreach (var i in store.Inventory)
                if (!i.IsDestroyed && i.StorePanel is >= 0 and < 5 && i.InvY >= 0)
                    store.CategoryPages[i.StorePanel] = Math.Max(store.CategoryPages[i.StorePanel],
                        (i.InvY + Footprint(i).Height + StoreGrid.PageHeight - 1) / StoreGrid.PageHeight);
        }

        /// <summary>What the store screen shows to a player.</summary>
        public object StoreView(Store s, Creature pc)
        {
            // Session bonuses are added to the store's own markups in what the player sees.
            var (up, down) = Bonus(s, pc);
            var tlk = _world.Resources.Talk;
            return new
            {
                Store = s.Id, Name = s.Name.Resolve(tlk), MarkUp = s.MarkUp + up, MarkDown = s.MarkDown + down,
                Gold = s.Gold, PlayerGold = pc.Gold, Grid = new { Width = StoreGrid.Width, PageHeight = StoreGrid.PageHeight, Pages = StoreGrid.Pages }, CategoryPages = s.CategoryPages,
                MaxBuy = s.MaxBuyPrice, IdentifyCost = s.IdentifyPrice, BlackMarket = s.BlackMarket,
                Offers = Items(pc).Where(i => SlotOf(pc, i) < 0).Select(i => new { Id = i.Id, Price = BuyPrice(s, i, pc) }).ToArray(),
                Items = s.Inventory.Where(i => !i.IsDestroyed).Select(i => new
                {
                    Id = i.Id, Name = i.Name.Resolve(tlk), ResRef = i.ResRef, BaseItem = i.BaseItem, Stack = i.StackSize,
                    Panel = i.StorePanel >= 0 ? i.StorePanel : Rules.StorePanel(i.BaseItem), Infinite = i.Infinite, Identified = i.Identified,
                    Price = SellPrice(s, i, pc), Icon = Icon(i, pc),
                    X = i.InvX, Y = i.InvY,
                    Info = ItemInfo(i, pc)
                }).ToArray()
            };
        }


        /// <summary>What the shopkeeper charges the player for an item.</summary>
        public int SellPrice(Store s, Item item, Creature? pc = null)
        {
            // Gold value times markup plus bonus, in per cent: 250 at 120 + 10 gives 325. A
            // negative total markup counts as 0, and anything with value costs at least 1.
            Load(s);
            long value = Rules.GoldValue(item);
            long price = value * Math.Max(0, s.MarkUp + Bonus(s, pc).Up) / 100;
            return (int)Math.Clamp(price, value > 0 ? 1 : 0, int.MaxValue);
        }


        /// <summary>
        /// What the shopkeeper pays for an item: its gold piece value discounted.
        /// -1 for anything never sold - plot items, containers with contents, and
        /// anything the store refuses (will-not-buy list, not a will-only-buy item,
        /// or stolen when the store has no black market).
        /// </summary>
        public int BuyPrice(Store s, Item item, Creature? pc = null)
        {
            // Refusals come first, then value times markdown plus bonus, in per cent: 200 at 40
            // gives 80.
            Load(s);
            if (item.Plot || item.Inventory.Count > 0) return -1;
            if (s.WillNotBuy.Contains(item.BaseItem)) return -1;
            if (s.WillOnlyBuy.Count > 0 && !s.WillOnlyBuy.Contains(item.BaseItem)) return -1;
            if (item.Stolen && !s.BlackMarket) return -1;
            // An unidentified item is valued by its unit value alone.
            double value = item.Identified ? Rules.GoldValue(item) : Rules.UnitValue(item, false) * Math.Max(1, item.StackSize);
            int down = (item.Stolen ? s.BlackMarketMarkDown : s.MarkDown) + Bonus(s, pc).Down;
            long price = (long)(value * Math.Max(0, down) / 100);
            // A player's own cap for this store wins over the store's.
            int cap = pc?.Overrides is { } o && o.MaxSellToStorePrice.TryGetValue(s.Id, out int c) ? c : s.MaxBuyPrice;
            if (cap >= 0) price = Math.Min(price, cap);
            return (int)Math.Clamp(price, 0, int.MaxValue);
        }


        /// <summary>Buys an item from a store. Returns false if broke, not owned, or no room.</summary>
        public bool Buy(Creature pc, Store s, Item item, (int X, int Y)? cell = null)
        {
            EnsureLoaded();
            Load(s);
            // Only items the store itself owns can be bought, and only when the player can pay.
            if (item.IsDestroyed || Owner(item) != s) return false;
            int price = SellPrice(s, item, pc);
            if (pc.Gold < price) return false;

            var take = item;
            // An infinite pile sells a finite copy and keeps itself.
            if (item.Infinite)
            {
                take = Copy(item, true);
                take.Infinite = false;
            }
            // A requested cell that does not fit is dropped in favour of the first free one.
            if (cell is { } spot && !FitsAt(pc, take, spot.X, spot.Y, take)) cell = null; // A cell that does not fit is dropped
            var moved = MoveTo(take, pc, pc, true, s, cell);
            // A failed move destroys the copy made for it; a null result with the item destroyed
            // still counts as bought.
            if (moved == null && !take.IsDestroyed)
            {
                if (!ReferenceEquals(take, item)) _world.Destroy(take);
                return false;
            }
            AddGold(pc, -price);
            // A store with negative gold has unlimited funds and is not credited.
            if (s.Gold >= 0) s.Gold = (int)Math.Min(int.MaxValue, (long)s.Gold + price);
            TradeFeedback(pc, item, price, false);
            StoreChanged(s);
            return true;
        }


        /// <summary>Sells an item to a store. Returns false if refused by the store's lists or it has no gold.</summary>
        public bool Sell(Creature pc, Store s, Item item)
        {
            // Only unequipped, uncursed items the player owns can be sold, and only when the store
            // buys them and has the gold, or unlimited funds.
            EnsureLoaded();
            Load(s);
            if (item.IsDestroyed || Owner(item) != pc || SlotOf(pc, item) >= 0 || item.Cursed) return false;
            int price = BuyPrice(s, item, pc);
            if (price < 0 || (s.Gold >= 0 && price > s.Gold)) return false;

            // The sold item is made finite before it moves.
            item.Infinite = false;
            if (MoveTo(item, s, pc) == null) return false;
            AddGold(pc, price);
            if (s.Gold >= 0) s.Gold -= price;
            TradeFeedback(pc, item, price, true);
            StoreChanged(s);
            return true;
        }

        private void TradeFeedback(Creature pc, Item item, int price, bool selling)
        {
            // The price message goes only when gold changed hands; the closing message always
            // goes.
            if (price > 0)
                _world.Output?.SendMessage(pc, _world.Resources.TlkString((uint)(selling ? 62489 : 62490))
                    .Replace("<CUSTOM0>", price.ToString()));
            _world.Output?.SendMessage(pc, _world.Resources.TlkString(61618u));
        }


        /// <summary>Pays a store to identify an item.</summary>
        public bool Identify(Creature pc, Store s, Item item)
        {
            Load(s);
            // Fails when already identified, when the store does not identify (negative price), or
            // when the player cannot pay or does not own it.
            if (item.Identified || s.IdentifyPrice < 0 || Owner(item) != pc || pc.Gold < s.IdentifyPrice) return false;
            AddGold(pc, -s.IdentifyPrice);
            item.Identified = true;
            Changed(item);
            StoreChanged(s);
            return true;
        }

        private void StoreChanged(Store s)
        {
            // Every still-valid customer of this store gets the new screen.
            foreach (var sess in _storeSessions.Values.ToArray()) if (ReferenceEquals(sess.Store, s))
                {
                    if (SessionOf(sess.Player)?.Store != s) continue;
                    _world.Output?.Notify("store-open", s, StoreView(s, sess.Player), sess.Player);
                }
        }

        /// <summary>
        /// The uses per day a property's cost allows (cost table 3, values 8 to 12
        /// give 1 to 5), or -1 for anything else.
        /// </summary>
        public static int MaxUsesPerDay(ItemProperty p) => MaxUsesPerDay(p.CostTable, p.CostTableValue);

        /// <summary>
        /// Cost table 3, values 8 to 12 give 1 to 5 uses: 10 gives 3.
        /// </summary>
        public static int MaxUsesPerDay(int costTable, int costValue) =>
            costTable == 3 && costValue is >= 8 and <= 12 ? costValue - 7 : -1;

        /// <summary>
        /// Cost table 3, values 2 to 6 cost 5 down to 1 charges per use: 2 costs 5, 6 costs 1.
        /// </summary>
        private static int ChargesPerUse(ItemProperty p) => p.CostTable == 3 && p.CostTableValue is >= 2 and <= 6
            ? 7 - p.CostTableValue : 0;

        /// <summary>
        /// Sets an item's remaining charges, capped at 250; at 0 or fewer the item is
        /// destroyed.
        /// </summary>
        /// <remarks>Destroyed through the queue (<see cref="World.After"/>): whoever is spending the charge still holds the reference.</remarks>
        public void SetCharges(Item item, int charges)
        {
            // Zero or fewer destroys the item later through the destroy event; otherwise it is
            // capped at 250.
            if (charges <= 0) { _world.After(0, () => { if (!item.IsDestroyed) DestroyItem(item); }); return; }
            item.Charges = Math.Min(charges, 250);
            Changed(item);
        }

        /// <summary>Whether the item can lend the property anything this use (charges left, and day left for a per-day one).</summary>
        public bool CanUseItemProperty(Item item, ItemProperty prop)
        {
            // Needs enough charges for one use, and for a per-day property a day's use left.
            int per = ChargesPerUse(prop), max = MaxUsesPerDay(prop);
            if (per > 0 && item.Charges < per) return false;
            return max <= 0 || Math.Min(prop.UsesPerDay, max) > 0;
        }

        /// <summary>Lends one item property's effect to a target through the cast-spell machinery, spending what the item held.</summary>
        public bool UseItemProperty(GameObject user, Item item, ItemProperty prop, uint target, Location loc, bool decrement)
        {
            // Anything but a cast spell is the skill system's.
            if (prop.Type != PropCastSpell)
                return _world.System<SkillSystem>().UseSkillItem(user, item, prop, target, loc);

            // What this use costs: charges per use, a single-use stack item, and the daily limit.
            int perUse = ChargesPerUse(prop);
            bool stacked = prop.CostTable == 3 && prop.CostTableValue == 1; // single use: one of the stack is spent
            int max = MaxUsesPerDay(prop);
            // Stored uses above the day's limit are cut down to it.
            if (max > 0 && prop.UsesPerDay > max) { prop.UsesPerDay = max; Changed(item); } // never more uses than a day allows
            if (decrement)
            {
                // Only a decrementing use checks charges and remaining daily uses.
                if (perUse > 0 && item.Charges < perUse) return false;
                if (max > 0 && prop.UsesPerDay <= 0) return false; // per-day exhausted: nothing to decrement against
            }

            // With more than one in the stack, one is taken before the effect starts.
            bool looseOne = decrement && stacked && item.StackSize > 1;
            if (looseOne) { item.StackSize--; Changed(item); }
            // Charges are spent before the effect, never going below 0.
            bool spend = decrement && perUse > 0;
            if (spend)
            {
                item.Charges = Math.Max(0, item.Charges - perUse);
                Changed(item);
            }

            var spells = _world.Resources.TwoDA("spells");
            int spellIndex = _world.Resources.TwoDA("iprp_spells").GetInt(prop.SubType, "SpellIndex", -1);
            string script = spellIndex >= 0 ? spells.Get(spellIndex, "ImpactScript") : "";
            // Casting lines play for every spell except the item activation script.
            if (user is Creature skin && !script.Equals("NW_S3_ActItem01", StringComparison.OrdinalIgnoreCase))
                Spells.CastingLines.Uses(_world, skin, item);
            var targetObject = _world.Get(target);
            // A target object's own location wins over the given one.
            var targetLoc = targetObject?.Location ?? loc;
            // The item activation script raises the module's activate event instead of a spell
            // cast.
            if (script.Equals("NW_S3_ActItem01", StringComparison.OrdinalIgnoreCase))
            {
                _world.RunEvent(_world.Module, "Mod_OnActvtItem", new EventContext()
                    .Set("ActivatedItem", item.Id).Set("Activator", user.Id)
                    .Set("ActivatedTarget", targetObject?.Id ?? InvalidId).Set("ActivatedLocation", targetLoc));
            }
            else if (script.Length > 0)
                _world.System<SpellSystem>().CastFromItem(user, item, prop.SubType, targetObject, targetLoc);
            // Non-decrementing uses, or an item destroyed during the use, stop here.
            if (!decrement || item.IsDestroyed) return true;

            if (stacked)
            {
                // The last of a single-use stack is marked used up when its base item stacks, and
                // destroyed half a second later.
                if (!looseOne && item.StackSize > 1) item.StackSize--;
                else if (!looseOne)
                {
                    // The last one is destroyed a moment later, once the use has
                    // started; it is marked used up rather than lost.
                    item.UsedUp = Rules.MaxStack(item.BaseItem) > 1;
                    _world.After(0.5, () => { if (item.IsDestroyed) return; DestroyItem(item); });
                }
            }
            else if (spend) { if (item.Charges == 0 && !NwnxTweaks.Of(_world).PreserveDepletedItems) _world.After(0.5, () => { if (!item.IsDestroyed) DestroyItem(item); }); }
            else if (max > 0) prop.UsesPerDay--;
            if (!item.IsDestroyed && (stacked || max > 0)) Changed(item);
            return true;
        }
        /// <summary>A PC's encumbrance before a change, or -1 when it does not matter.</summary>
        private int VoiceLoadBefore(GameObject? holder) =>
            holder is Creature { IsPC: true } c && !holder!.Destroying ? Rules.Encumbrance(c) : -1;
        /// <summary>
        /// Voice set entry 32 plays when a PC's encumbrance changed to a non-zero value; the
        /// encumbrance system always updates.
        /// </summary>
        private void VoiceLoadChanged(GameObject? holder, int before)
        {
            if (before < 0 || holder is not Creature { IsPC: true } c || holder.Destroying || holder.IsDestroyed) return;
            int now = Rules.Encumbrance(c);
            if (now != 0 && now != before) VoiceService.Play(_world, c, 32, false);
            _world.System<EncumbranceSystem>().Update(c);
        }

        /// <summary>
        /// Category strings ItemInfo sends to the screens.
        /// </summary>
        public static class ItemCategory
        {
            public const string Weapon = "weapon", Ammo = "ammo", Armor = "armor", Shield = "shield", Apparel = "apparel",
                Jewelry = "jewelry", Consumable = "consumable", Container = "container", Misc = "misc";
        }
        /// <summary>
        /// The 19 armour part fields, indexed by ApprArmorModel; index 18 is the robe.
        /// </summary>
        public static readonly string[] ArmorModelFields =
        [
            "ArmorPart_RFoot", "ArmorPart_LFoot", "ArmorPart_RShin", "ArmorPart_LShin", "ArmorPart_LThigh", "ArmorPart_RThigh", "ArmorPart_Pelvis", "ArmorPart_Torso",
            "ArmorPart_Belt", "ArmorPart_Neck", "ArmorPart_RFArm", "ArmorPart_LFArm", "ArmorPart_RBicep", "ArmorPart_LBicep", "ArmorPart_RShoul", "ArmorPart_LShoul",
            "ArmorPart_RHand", "ArmorPart_LHand", "ArmorPart_Robe"
        ];
        /// <summary>
        /// The six armour colour fields, indexed by ApprArmorColor 0..5.
        /// </summary>
        public static readonly string[] ArmorColorFields = ["Leather1Color", "Leather2Color", "Cloth1Color", "Cloth2Color", "Metal1Color", "Metal2Color"];

        /// <summary>
        /// The parts table for each armour model field, by the same index.
        /// </summary>
        private static readonly string[] ArmorPartTables =
        [
            "parts_foot", "parts_foot", "parts_shin", "parts_shin", "parts_legs", "parts_legs", "parts_pelvis", "parts_chest",
            "parts_belt", "parts_neck", "parts_forearm", "parts_forearm", "parts_bicep", "parts_bicep", "parts_shoulder", "parts_shoulder",
            "parts_hand", "parts_hand", "parts_robe"
        ];

        /// <summary>What an arrival looks like from this side: asked once, whichever way work went with it.</summary>
        private readonly struct Arrival(NwnxEvent? acquire, NwnxEvent? add, bool skipped)
        {
            /// <summary>
            /// The acquire and add events asked before the move, and whether the acquire event
            /// skipped it.
            /// </summary>
            public readonly NwnxEvent? Acquire = acquire, Add = add;
            public readonly bool Skipped = skipped;

            /// <summary>
            /// Fires each event's after once; a merged item reports the stack it joined.
            /// </summary>
            public void After(bool ok, Item? into = null)
            {
                if (into != null && Acquire != null) Acquire.Add("ITEM", into);
                // `RESULT` is what the acquisition concluded with, successful or not.
                Acquire?.Add("RESULT", ok).After();
                Add?.After();
            }
        }

        /// <summary>A store's panels, in the order its tabs read.</summary>
        private static readonly int[] StorePanelOrder = [0, 4, 2, 3, 1];

        /// <summary>
        /// The grid each kind of holder uses: creatures the backpack, placeables and stores their
        /// own, and any other holder the bag grid.
        /// </summary>
        public static readonly GridShape BackpackGrid = new(10, 6, 6);
        public static readonly GridShape PlaceableGrid = new(7, 5, 0);
        public static readonly GridShape StoreGrid = new(10, 10, 0);
        public static readonly GridShape BagGrid = new(7, 5, 1);
    }
}
