/*
 * Keeps a local copy of the controlled creature's equipment, backpack, open container, open store
 * and barter sides, built from the server's gui object-list entries and inventory messages, and
 * sends it to the client as JSON notifications. Client asks enter through FromClient and become
 * server requests. Server traffic enters through ObjectList and ToClient, which update the caches
 * and set change flags. Tick drives the timed requests: backpack pages one after another, then
 * each carried bag, then every store panel and page, each step waiting until the server goes
 * quiet. Flush turns the change flags into views, and the inventory view waits until a first full
 * gathering has finished.
 */
using static WelleDex.Net.Nwn.Messages.InventoryMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateGuiMessages;
using static WelleDex.Net.Nwn.Messages.GuiInventoryMessages;
using static WelleDex.Net.Nwn.Messages.InputMessages;
using static WelleDex.Net.Nwn.Messages.ItemPropertyMessages;
using static WelleDex.Net.Nwn.Messages.StoreMessages;
using static WelleDex.Net.Nwn.Messages.GuiInfoPopupMessages;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using static WelleDex.Net.Nwn.Messages.BarterMessages;
using static WelleDex.Net.Nwn.Messages.ClientSideMessageFeedbackMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateAppearanceMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdatePlayerinfoMessages;
using static WelleDex.Net.Nwn.Messages.GoldMessages;
using static WelleDex.Net.Nwn.Messages.GuiContainerMessages;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Bridge;

/// <summary>
/// The inventory the client expects to find, in the shape it reads. The
/// contents come off the same wire as every other object, gathered as the
/// server sends them: the equipment and backpack pages are asked for one after
/// the other, each bag is opened in turn, and the shop's panels are paged
/// through, and the result is sent to the interface as JSON views.
/// </summary>
public sealed class NwnInventory
{
    private const int BaseGold = 76; // baseitems.2da:76 ("gold")
    /// <summary>
    /// Both barter sides are created together when a barter starts and cleared together when it
    /// ends, so a non-null _mine means a barter is running. Bag reads and the equipment re-listing
    /// hold back while it is.
    /// </summary>
    private BarterSide? _mine;
    private BarterSide? _theirs;
    /// <summary>
    /// True when the controlled creature started the barter. Lock and accept messages carry an
    /// initiator flag, and comparing it with this value picks the side.
    /// </summary>
    private bool _asked;

    /// <summary>One side of a bartering.</summary>
    private sealed class BarterSide
    {
        /// <summary>The creature the side is for.</summary>
        public uint Player;

        /// <summary>
        /// Locked and Accepted mirror the server's lock and accept messages for this side. Any
        /// change to the side's items sets Accepted back to false on both sides.
        /// </summary>
        public bool Locked;
        public bool Accepted;
        public readonly Dictionary<uint, Held> Items = new();
    }

    /// <summary>An item as last described by the server, and where it sits.</summary>
    private sealed class Held
    {
        public readonly uint Id;
        public ItemAppearanceAndProps Look;
        /// <summary>
        /// -1 means the item has no grid place, for example while worn. Entry then leaves x and y
        /// out of the JSON.
        /// </summary>
        public int X = -1;
        public int Y = -1;
        /// <summary>
        /// The object the item sits in: the creature for the backpack, a bag's id for its contents,
        /// or the container or barter player. InventoryView orders and groups backpack items by
        /// this value.
        /// </summary>
        public uint Holder;
        /// <summary>
        /// Store panel index after StorePanel's 1/4 swap; only stock items set it.
        /// </summary>
        public int Panel;

        public Held(uint id, ItemAppearanceAndProps look)
        {
            Id = id;
            Look = look;
        }
    }

    public INwnBridgeData Data { get; }

    public NwnInventoryHost Host { get; }

    /// <summary>
    /// Six backpack pages are read per gathering, and the inventory view reports the same count as
    /// the grid's page number.
    /// </summary>
    public const int BackpackPages = 6;
    /// <summary>
    /// Wait times in seconds, compared against the time Tick passes in. FirstAnswer and Settle pace
    /// the store look, PageWait is the wait after each page or bag request, PageSettle is the
    /// shorter wait after an item arrives, Gather delays a non-urgent gathering so several changes
    /// share one, and AfterArea delays the gathering after an area change.
    /// </summary>
    private const double FirstAnswer = 1.0;
    private const double Settle = 0.4;
    private const double PageWait = 0.35;
    private const double PageSettle = 0.12;
    private const double Gather = 0.15;
    private const double AfterArea = 3.0;
    private const int SlotLeftHand = 5;
    /// <summary>
    /// Equip slots are bits 0 to 17 of a mask; Slots bounds the slot index and the mask taken from
    /// the item data.
    /// </summary>
    private const int Slots = 18;
    private const int MaxStorePages = 64;

    /// <summary>The invalid object id: no container, no store.</summary>
    private const uint NoObject = 0x7F000000u;

    /// <summary>
    /// _carried holds backpack items and the contents of carried bags, told apart by Holder.
    /// _equipped is keyed by slot index, _container holds the open container's items, and _stock
    /// holds the store's items across all panels.
    /// </summary>
    private readonly Dictionary<uint, Held> _carried = new();
    private readonly Dictionary<int, Held> _equipped = new();
    private readonly Dictionary<uint, Held> _container = new();
    private readonly Dictionary<uint, Held> _stock = new();
    /// <summary>
    /// -1 until the first player-info update arrives, so that update reports a delta of 0 rather
    /// than the whole amount.
    /// </summary>
    private int _gold = -1;
    private int _weight;
    /// <summary>
    /// Strength picks the encumbrance table row. Once a slot update has supplied it, _strengthShown
    /// stops player-info updates from overwriting it with the base score.
    /// </summary>
    private int _strength = 10;
    private bool _female, _strengthShown;
    private bool _inventoryChanged, _containerChanged, _storeChanged;
    private double _now;
    private uint _owner;
    /// <summary>
    /// _active means the client has the inventory panel up for this creature, and _reopen means the
    /// server closed it since then. While either blocks, Want does nothing. _wanted asks for a
    /// gathering at _syncAt, _syncing means pages are being read, and _ready is false until the
    /// first gathering (with its bag reads) has finished, which holds back inventory views.
    /// </summary>
    private bool _active, _reopen, _wanted, _syncing, _ready;
    /// <summary>
    /// The inventory the server's panel currently shows. Backpack and slot gui entries count only
    /// while this is the controlled creature.
    /// </summary>
    private uint _shown = NoObject;
    private double _syncAt, _syncQuiet;
    /// <summary>
    /// Backpack pages still to ask for. _seen and _seenSlots collect what the server listed during
    /// this gathering, so FinishSync can drop whatever was not listed again.
    /// </summary>
    private readonly Queue<int> _pages = new();
    private readonly HashSet<uint> _seen = new();
    private readonly HashSet<int> _seenSlots = new();
    /// <summary>
    /// Set when the gathering closed and reopened the panel, which makes the server list every
    /// slot. Only then are unlisted slots dropped as empty.
    /// </summary>
    private bool _equipmentListed;
    /// <summary>
    /// The container the server opened for the player. _bagOpen is the bag opened by the bag read.
    /// At most one of them is set, because a real container opening cancels the bag read.
    /// </summary>
    private uint _containerId = NoObject;
    private uint _bagOpen = NoObject;

    /// <summary>
    /// The bags in the backpack, opened one after the other; their contents
    /// are carried into the backpack with the bag as holder.
    /// </summary>
    private readonly Queue<uint> _bags = new();
    private readonly HashSet<uint> _bagSeen = new();
    /// <summary>
    /// _bagSeen holds the bag items heard during the current bag's read. _bagsWanted asks for the
    /// bags to be read again at the next Flush, and _bagQuiet is when the current bag counts as
    /// fully read.
    /// </summary>
    private bool _readingBag, _bagsWanted;
    private double _bagQuiet;

    private bool _storeOpen;
    /// <summary>
    /// _storeLooking means the panel-by-panel stock read is running, and _storeAgain asks for
    /// another read once it ends.
    /// </summary>
    private bool _storeLooking, _storeAgain;

    /// <summary>From the panel the store opened on (StoreOpenPanelS2C).</summary>
    private StoreOpenPanelS2C _terms;

    /// <summary>The panel whose page is on screen.</summary>
    private int _storePanel;

    /// <summary>
    /// _storePage is the page of _storePanel on screen. _storePages holds the page count of each of
    /// the five panels, as the server reported it, and is reset to 1 when a store opens.
    /// </summary>
    private int _storePage;
    private readonly int[] _storePages = { 1, 1, 1, 1, 1 };
    /// <summary>
    /// Panel requests still to send during a store look; _storeSeen collects stock heard during
    /// that look.
    /// </summary>
    private readonly Queue<NwnMessage> _storeViews = new();
    private readonly HashSet<uint> _storeSeen = new();
    private double _storeQuiet;
    /// <summary>
    /// The item last sent for identification. The next backpack update for it marks it identified,
    /// and 0 means none is pending.
    /// </summary>
    private uint _pendingIdentify;

    /// <summary>
    /// Turns a client barter ask into server requests. It reads ids and numbers through the parsing
    /// helpers FromClient passes in, so missing or bad keys arrive as 0 or the fallback.
    /// </summary>
    private void BarterRequest(string kind, Func<string, uint> id, Func<string, int, int> number)
    {
        Action<NwnMessage> say = Host.ToServer;
        switch (kind)
        {
            case "barter-request":
                say(new BarterRqstStartBarter
                {
                    Target = id("target"),
                    Item = NoObject
                });
                break;
            case "barter-offer":
                // 255 for both coordinates is the same value Coord gives when the client names no
                // place.
                say(new BarterRqstAddItem { Item = id("item"), X = 255, Y = 255 });
                break;
            case "barter-withdraw":
                say(new BarterRqstRemoveItem { Item = id("item"), X = 255, Y = 255 });
                break;
            case "barter-gold":
            {
                var wanted = Math.Max(0, number("amount", 0));
                if (_mine == null || wanted == Gold(_mine)) return;
                // Each gold entry offered so far is withdrawn, then the whole wanted amount is
                // offered again as one transfer. For example, with 30 offered and 50 wanted, the
                // 30 is withdrawn and 50 is transferred; wanted 0 only withdraws.
                foreach (var held in _mine.Items.Values.Where(h => h.Look.BaseItemId == BaseGold).ToList())
                    say(new BarterRqstRemoveItem { Item = held.Id, X = 255, Y = 255 });
                if (wanted > 0)
                    say(new GoldTransferGold
                    {
                        ObjectId = Pc,
                        Amount = wanted,
                        Barter = true,
                        XPos = 255,
                        YPos = 255
                    });
                break;
            }
            // Accepted as a barter kind, but it sends nothing.
            case "barter-answer":
                break;
            case "barter-lock":
                say(new BarterRqstLockList { Locked = true });
                break;
            case "barter-accept":
                say(new BarterRqstAcceptTrade { Accept = true });
                break;
            case "barter-cancel":
                say(new BarterRqstCloseBarter { Close = true });
                break;
        }
    }

    /// <summary>
    /// A gui update for one of the barter window's two sides ('B' ours, 'A'
    /// theirs). Any change to either side clears both acceptances.
    /// </summary>
    private bool Barter(ObjListGuiEntry gui)
    {
        // The element is checked after the side is picked. 'A' and 'B' entries are consumed here
        // even with no barter running, so they never reach the inventory switch in Gui.
        var side = gui.Element switch { 'B' => _mine, 'A' => _theirs, _ => null };
        if (gui.Element is not ('A' or 'B')) return false;
        if (side == null) return true;
        switch (gui.Value)
        {
            case GuiRepositoryItemAdd add:
                // Each side keeps its own copy of the item, held by that side's player, apart from
                // the backpack cache.
                side.Items[add.ItemId] = new Held(add.ItemId, add.Item) { X = add.X, Y = add.Y, Holder = side.Player };
                break;
            case GuiRepositoryItemDelete del:
                side.Items.Remove(del.ItemId);
                break;
            case GuiRepositoryItemUpdate upd:
                if (!side.Items.TryGetValue(upd.ItemId, out var mine)) break;
                Restack(mine, upd.StackSize, upd.Cost);
                break;
        }
        // Both sides exist here, because side was non-null and the two are set and cleared
        // together.
        _mine!.Accepted = _theirs!.Accepted = false;
        BarterState();
        return true;
    }

    private void Barter(NwnMessage message)
    {
        switch (message)
        {
            case BarterAcptStartBarter st:
                // Our side is built for the controlled creature, and the other side for whichever
                // of the two creatures we are not.
                _asked = st.InitiatorCreature == Pc;
                _mine = new BarterSide { Player = Pc };
                _theirs = new BarterSide { Player = _asked ? st.RecipientCreature : st.InitiatorCreature };
                BarterState();
                break;
            case BarterAcptLockList l:
                if (_mine == null) break;
                (l.Initiator == _asked ? _mine : _theirs!).Locked = l.Locked;
                BarterState();
                break;
            case BarterAcptAcceptTrade acc:
                if (_mine == null) break;
                (acc.Initiator == _asked ? _mine : _theirs!).Accepted = acc.Accept;
                BarterState();
                break;
            case BarterAcptCloseBarter close:
                // A close without acceptance is shown as cancelled, and a regathering is asked for
                // because a completed trade changes the backpack.
                EndBarter(!close.Accepted);
                Want(false);
                break;
        }
    }

    /// <summary>
    /// The client is told only if a barter was actually running. Bags are read again because they
    /// are not read while a barter is open.
    /// </summary>
    private void EndBarter(bool cancelled)
    {
        if (_mine != null)
            Notify("barter-close", new JsonObject { ["cancelled"] = cancelled }, Pc);
        _mine = _theirs = null;
        _bagsWanted = true;
    }

    /// <summary>
    /// Adds the stack sizes of all gold entries on a side in 64 bits and clips the sum to
    /// int.MaxValue. A missing side counts as 0.
    /// </summary>
    private static int Gold(BarterSide? side) => side == null ? 0
        : (int)Math.Min(side.Items.Values.Where(h => h.Look.BaseItemId == BaseGold).Sum(h => (long)h.Look.StackSize), int.MaxValue);

    private void BarterState()
    {
        // Sends both sides together, so the client always gets a complete barter window.
        if (_mine == null || _theirs == null) return;
        Notify("barter-state",
            new JsonObject { ["mine"] = BarterView(_mine), ["theirs"] = BarterView(_theirs) }, Pc);
    }

    public NwnInventory(INwnBridgeData data, NwnInventoryHost host)
    {
        Data = data;
        Host = host;
    }

    private uint Pc => Host.Controlled();

    /// <summary>
    /// Handles a client ask whose kind is in Kinds and returns false for anything else. JSON that
    /// is blank, not an object, or unparsable becomes an empty object, so every lookup below falls
    /// back to its default rather than throwing.
    /// </summary>
    public bool FromClient(string kind, string json)
    {
        if (!Kinds.Contains(kind)) return false;
        // Checked first, so a change of controlled creature resets the caches before the ask is
        // carried out.
        Owner();

        JsonObject d;
        try
        {
            d = !string.IsNullOrWhiteSpace(json)
                ? JsonNode.Parse(json) as JsonObject ?? new JsonObject()
                : new JsonObject();
        }
        catch (JsonException) { d = new JsonObject(); }

        // Missing, non-numeric, negative or values above uint.MaxValue all give 0.
        uint Id(string key) =>
            d[key] is JsonValue v && v.TryGetValue(out long n) && n >= 0 && n <= uint.MaxValue ? (uint)n : 0;

        int Int(string key, int fallback = -1) =>
            d[key] is JsonValue v && v.TryGetValue(out int n) ? n : fallback;

        // Grid coordinates 0 to 254 pass through. Anything else, including a missing key (-1),
        // becomes 255.
        byte Coord(string key)
        {
            int n = Int(key);
            return n is >= 0 and < 255 ? (byte)n : (byte)255;
        }

        var send = Host.ToServer;
        uint self = Pc;
        switch (kind)
        {
            case "inventory":
                // A closed or server-closed panel is opened and gathered at once. An open one only
                // needs its view sent again.
                if (!_active || _reopen) Want(true); else _inventoryChanged = true;
                Flush();
                return true;

            case "item-info":
                ItemInfo(Id("item"));
                return true;

            case "equip":
            {
                uint item = Id("item");
                bool offhand = d["offhand"] is JsonValue o && o.TryGetValue(out bool off) && off;
                // A null slot means the item is unknown or fits no slot, and then nothing is sent.
                // The server gets the slot as a one-bit mask, for example slot 5 as 32.
                int? slot = EquipSlot(item, Int("slot", -1), offhand);
                if (slot != null) send(new InventoryEquipC2S { Item = item, Creature = self, EquipSlot = 1U << slot.Value });
                return true;
            }

            case "unequip":
                send(new InventoryUnequipC2S
                {
                    Item = Id("item"), TargetRepository = self,
                    X = Coord("x"), Y = Coord("y")
                });
                return true;

            case "item-move":
            {
                uint item = Id("item");
                uint target = Id("target");
                // A missing target, 0, or the invalid id means the creature's own backpack.
                target = target > 0 && target != NoObject ? target : self;
                // Moving a worn item into the backpack is sent as an unequip, since a repository
                // move would not take it off.
                if (target == self && _equipped.Values.Any(h => h.Id == item))
                    send(new InventoryUnequipC2S
                    {
                        Item = item, TargetRepository = self,
                        X = Coord("x"), Y = Coord("y")
                    });
                else
                    send(new InventoryRepositoryMoveC2S
                    {
                        Item = item, TargetRepository = target,
                        X = Coord("x"), Y = Coord("y")
                    });
                return true;
            }

            case "container-take":
                send(new InventoryRepositoryMoveC2S
                {
                    Item = Id("item"), TargetRepository = self,
                    X = Coord("x"), Y = Coord("y")
                });
                return true;

            case "container-take-all":
                // One move per item, all with no coordinates, into the creature's backpack. The
                // cache is not changed here; it follows the server's replies.
                foreach (var held in _container.Values.ToList())
                    send(new InventoryRepositoryMoveC2S
                    {
                        Item = held.Id, TargetRepository = self, X = 0xFF, Y = 0xFF
                    });
                return true;

            case "container-put":
                // Without an open container the ask is dropped.
                if (_containerId != NoObject)
                    send(new InventoryRepositoryMoveC2S
                        {
                            Item = Id("item"), TargetRepository = _containerId,
                            X = Coord("x"), Y = Coord("y")
                        });
                return true;

            case "container-close":
                // The server is told only when a container is open, but the local state is cleared
                // either way. No close notification is sent for a close the client asked for
                // itself.
                if (_containerId != NoObject)
                    send(new GuiContainerStatus { Container = NoObject });
                CloseContainer(false);
                return true;

            case "pickup":
                send(new InventoryPickupC2S
                {
                    Item = Id("item"), TargetRepository = NoObject,
                    X = Coord("x"), Y = Coord("y")
                });
                return true;

            case "drop":
                // Spot uses the client's position if it gave one, else the creature's own.
                send(new InventoryDropC2S { Item = Id("item"), Position = Spot(d) });
                return true;

            case "drop-gold":
                // Only positive amounts are dropped. The invalid id as object plus a destination
                // marks a drop to the ground, in contrast to the barter transfer.
                if (Int("amount", 0) > 0)
                    send(new GoldTransferGold
                    {
                        ObjectId = NoObject, Amount = Int("amount", 0),
                        Barter = false, Destination = Spot(d)
                    });
                return true;

            case "item-split":
                // The count is held to 1..65535 so it fits the message's ushort; a missing count
                // splits off 1.
                send(new InputSplitItem { Item = Id("item"), Count = (ushort)Math.Clamp(Int("count", 1), 1, 65535) });
                return true;

            // Without a property index, the item's first usable property
            // (cast spell and the like) is taken.
            case "item-use":
            case "use-item":
            {
                uint item = Id("item");
                int prop = Int("prop", -1);
                // Example: with no prop given and a property list whose first matching name is at
                // index 2, index 2 is used. If none matches, FindIndex gives -1 and nothing is
                // sent.
                if (prop < 0 && Find(item) is { } held)
                    prop = held.Look.Properties.FindIndex(p => p.Name is 15 or 55 or 70 or 80);
                // The index travels as a byte, so values outside 0..255 are dropped silently but
                // still reported as handled.
                if (prop is < 0 or > 255) return true;
                uint wanted = Id("target");
                // A three-number "pos" array aims at a place, and then the target is left null.
                // Otherwise the named object is the target, or the creature itself when none or
                // the invalid id is given.
                var at = d["pos"] is JsonArray p && p.Count == 3
                    ? ((float)p[0]!, (float)p[1]!, (float)p[2]!) : ((float, float, float)?)null;
                send(new InputUseItem
                {
                    Item = item, ActivePropertyIndex = (byte)prop,
                    Target = at != null ? null : wanted > 0 && wanted != NoObject ? wanted : self,
                    Position = at
                });
                return true;
            }

            case "examine":
            {
                uint eid = Id("object");
                // Objects not held in any cache are reported as not handled here.
                if (Find(eid) == null && !_stock.ContainsKey(eid) && !_container.ContainsKey(eid)) return false;
                send(new InputExamine { Target = eid });
                return true;
            }

            case "store-buy":
                send(new StoreRequestBuy
                {
                    Item = Id("item"),
                    DesiredX = Coord("x"),
                    DesiredY = Coord("y"),
                    DesiredRepository = self
                });
                return true;

            case "store-sell":
                send(new StoreRequestSell { Item = Id("item") });
                return true;

            case "store-identify":
                // Remembered so the backpack update that follows can mark the item identified.
                _pendingIdentify = Id("item");
                send(new StoreIdentify { Item = _pendingIdentify });
                return true;

            case "store-close":
                // Like container-close: the server is told only if a store is open, and the local
                // store state is always cleared without a close notification.
                if (_storeOpen)
                    send(new StoreClose());
                CloseStore(false);
                return true;

            case "barter-request":
            case "barter-offer":
            case "barter-withdraw":
            case "barter-gold":
            case "barter-lock":
            case "barter-accept":
            case "barter-cancel":
            case "barter-answer":
                BarterRequest(kind, Id, Int);
                return true;

            // Accepted so the client gets no unhandled result, but rearranging does nothing here.
            case "inventory-arrange":
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Where a client ask to wear an item lands: the slot it named, else the
    /// left hand for an off-hand ask, else the first free slot the item fits,
    /// else the first slot it fits at all.
    /// </summary>
    private int? EquipSlot(uint item, int asked, bool offhand)
    {
        // Any slot index from 0 to 17 the client names is used as given, without checking the item
        // fits it.
        if (asked is >= 0 and < Slots) return asked;
        var held = Find(item);
        // Unknown items give mask 0 and so no slot. Bits above 17 are cut off.
        var mask = held == null ? 0 : NwnItems.EquipableSlots(Data, (int)held.Look.BaseItemId) & ((1 << Slots) - 1);
        if (mask == 0) return null;
        if (offhand && (mask & (1 << SlotLeftHand)) != 0) return SlotLeftHand;
        for (int slot = 0; slot < Slots; slot++)
            if ((mask & (1 << slot)) != 0 && !_equipped.ContainsKey(slot)) return slot;
        // Every fitting slot is taken, so the lowest fitting one is used and its item replaced.
        // Example: mask 0b10100 gives slot 2 if free, else 4 if free, else 2.
        return BitOperations.TrailingZeroCount(mask);
    }

    /// <summary>Where to drop: the position the client names, else the creature.</summary>
    private (float X, float Y, float Z) Spot(JsonObject d)
    {
        if (d["position"] is JsonArray p && p.Count == 3)
            return ((float)p[0]!, (float)p[1]!, (float)p[2]!);
        var at = Host.Position();
        return (at.X, at.Y, at.Z);
    }

    /// <summary>
    /// Reads one object-list update: gui entries go to Gui, and player-info and appearance entries
    /// for the controlled creature update gold, weight, strength and gender. Flush then sends
    /// whatever changed.
    /// </summary>
    public void ObjectList(GameObjUpdateObjList list)
    {
        Owner();
        var mine = false;
        foreach (var entry in list.Entries)
            switch (entry)
            {
                case ObjListGuiEntry gui:
                    // Remembers whether any store ('M') entry arrived, so a running store look can
                    // move on at once instead of waiting out its timer.
                    mine |= gui.Element == 'M';
                    Gui(gui);
                    break;
                case GameObjUpdateObjListPlayerInfo info when info.ObjectId == Pc:
                {
                    var ability = info.AbilityScores?.Values;
                    if (ability != null && !_strengthShown) _strength = ability.StrBase;
                    var look = info.AcGoldWeightLevelup;
                    if (look == null) break;
                    _weight = look.Weight;
                    // Gold arrives wider than int and is clipped. Example: from 100 to 130 gives
                    // delta 30. The very first value always gives delta 0.
                    int gold = (int)Math.Min(look.Gold, int.MaxValue);
                    if (_gold != gold)
                    {
                        int delta = _gold < 0 ? 0 : gold - _gold;
                        _gold = gold;
                        Notify("gold-changed", new JsonObject { ["gold"] = _gold, ["delta"] = delta }, Pc);
                        // Store views carry the player's gold, so an open store is redrawn too.
                        _storeChanged |= _storeOpen;
                    }
                    break;
                }

                case GameObjUpdateObjListAppearanceCreature look
                    when look.ObjectId == Pc
                         && (look.Flags & UpdateCreatureAppearanceFlags.Gender) != 0:
                    _female = look.Gender == 1;
                    break;
            }

        // After this update's store entries, the next page or panel is asked for right away.
        if (mine && _storeLooking) NextStoreView();
        Flush();
    }

    /// <summary>
    /// One gui element: 'I' the equipment slots, 'R' the backpack, 'C' the
    /// open container (or the bag being read), 'M' the store.
    /// </summary>
    private void Gui(ObjListGuiEntry gui)
    {
        // Barter entries are handled and consumed first.
        if (Barter(gui)) return;
        // Backpack and slot entries count only while the server's panel shows the controlled
        // creature; entries for other inventories are ignored.
        bool mine = _shown == Pc;
        switch (gui.Element, gui.Value)
        {
            case ('I', GuiInventorySlotAdd add):
                if (!mine || add.Slot == 0) break;
                // The slot arrives as a one-bit mask. For example 0x20 gives slot 5, and a zero
                // mask is ignored.
                int slotted = BitOperations.TrailingZeroCount(add.Slot);
                _equipped[slotted] = new Held(add.ItemId, add.Item) { Holder = Pc };
                // An item moved into a slot leaves the backpack cache, so it is never listed
                // twice.
                _carried.Remove(add.ItemId);
                _seenSlots.Add(slotted);
                // Heard marks a listing and shortens the wait before the next page.
                Heard();
                _inventoryChanged = true;
                break;

            case ('I', GuiInventorySlotDelete del):
                if (!mine || del.Slot == 0) break;
                // The view is redrawn only if a slot was actually emptied.
                _inventoryChanged |= _equipped.Remove(BitOperations.TrailingZeroCount(del.Slot));
                break;

            case ('I', GuiInventorySlotUpdate upd):
                if (!mine) break;
                (_weight, _strength) = (upd.Weight, upd.StrVal);
                _strengthShown = true;
                _inventoryChanged = true;
                break;

            case ('R', GuiRepositoryItemAdd rep):
                if (!mine) break;
                _carried[rep.ItemId] = new Held(rep.ItemId, rep.Item) { X = rep.X, Y = rep.Y, Holder = Pc };
                _seen.Add(rep.ItemId);
                Heard();
                _inventoryChanged = true;
                break;

            case ('R', GuiRepositoryItemDelete rep):
                if (!mine) break;
                _inventoryChanged |= _carried.Remove(rep.ItemId);
                break;

            case ('R', GuiRepositoryItemUpdate upd):
                if (!mine || !_carried.TryGetValue(upd.ItemId, out var changed)) break;
                Restack(changed, upd.StackSize, upd.Cost);
                // The identify reply shows up as an update of the item, which is taken as
                // identification done.
                if (upd.ItemId == _pendingIdentify)
                {
                    changed.Look.Identified = true;
                    _pendingIdentify = 0;
                }

                _inventoryChanged = true;
                break;

            case ('R', GuiRepositoryItemMove mov):
                if (!mine || !_carried.TryGetValue(mov.ItemId, out var moving)) break;
                (moving.X, moving.Y) = (mov.X, mov.Y);
                _inventoryChanged = true;
                break;

            case ('C', GuiContainerItemAdd cadd):
                // An item goes to the open container if there is one, else to the bag being read,
                // else nowhere.
                if (_containerId != NoObject)
                {
                    _container[cadd.ItemId] = new Held(cadd.ItemId, cadd.Item) { X = cadd.X, Y = cadd.Y, Holder = _containerId };
                    _containerChanged = true;
                }
                // A bag being read: its items are carried into the backpack.
                else if (_bagOpen != NoObject)
                {
                    _carried[cadd.ItemId] = new Held(cadd.ItemId, cadd.Item) { X = cadd.X, Y = cadd.Y, Holder = _bagOpen };
                    _bagSeen.Add(cadd.ItemId);
                    // Each bag item pushes back the end of that bag's read by PageSettle.
                    _bagQuiet = _now + PageSettle;
                    _inventoryChanged = true;
                }
                break;

            case ('C', GuiContainerItemDelete cdel):
                if (_containerId != NoObject) _containerChanged |= _container.Remove(cdel.ItemId);
                else if (_carried.TryGetValue(cdel.ItemId, out var inside) && inside.Holder == _bagOpen)
                    _inventoryChanged |= _carried.Remove(cdel.ItemId);
                break;

            case ('C', GuiContainerItemUpdate cup):
                if (Contents(cup.ItemId) is not { } restacked) break;
                Restack(restacked, cup.StackSize, cup.Cost);
                Touched();
                break;

            case ('C', GuiContainerItemMove cmov):
                if (Contents(cmov.ItemId) is not { } placed) break;
                (placed.X, placed.Y) = (cmov.X, cmov.Y);
                Touched();
                break;

            case ('M', GuiStorePages pages):
                if (!_storeOpen) break;
                // The current page names the panel, and NumPanels is taken as that panel's page
                // count, held to 1..64. Example: 3 becomes 3, 0 becomes 1.
                _storePanel = StorePanel(pages.CurrentPage);
                _storePage = 0;
                _storePages[_storePanel] = Math.Clamp((int)pages.NumPanels, 1, MaxStorePages);
                break;

            case ('M', GuiStoreItemAdd add):
                if (!_storeOpen) break;
                _stock[add.ItemId] = new Held(add.ItemId, add.Item)
                {
                    X = add.X, Y = add.Y, Panel = _storePanel
                };
                // Marked as seen, so the end of the look keeps it.
                _storeSeen.Add(add.ItemId);
                _storeChanged = true;
                break;

            case ('M', GuiStoreItemDelete del):
                // Deletions heard while a look is paging through panels are not acted on. The end
                // of the look removes whatever it did not see.
                if (!_storeLooking) _storeChanged |= _stock.Remove(del.ItemId);
                break;

            case ('M', GuiStoreReposition move):
                if (_stock.TryGetValue(move.ItemId, out var moved))
                {
                    moved.X = move.X; moved.Y = move.Y;
                    _storeChanged = true;
                }
                break;
        }
    }

    /// <summary>
    /// The open container's item, or, with none open, the item of the bag
    /// being read.
    /// </summary>
    private Held? Contents(uint id)
    {
        // With no container open, only items whose holder is the bag being read count. If no bag
        // is open either, Holder would have to be the invalid id, which backpack items never have.
        if (_containerId == NoObject)
            return _carried.GetValueOrDefault(id) is { } inside && inside.Holder == _bagOpen ? inside : null;
        return _container.GetValueOrDefault(id);
    }

    /// <summary>A container or backpack page changed, whichever was read.</summary>
    private void Touched()
    {
        if (_containerId != NoObject) _containerChanged = true; else _inventoryChanged = true;
    }

    /// <summary>The shell's panel for the server's store panel: 1 and 4 swap.</summary>
    private static int StorePanel(int nwnPanel) => Math.Clamp(nwnPanel, 0, 4) switch { 1 => 4, 4 => 1, { } p => p };

    /// <summary>
    /// The look object is changed in place, so every cache holding this Held sees the new stack and
    /// cost.
    /// </summary>
    private static void Restack(Held held, uint stack, uint cost)
    {
        held.Look.StackSize = stack;
        held.Look.Cost = cost;
    }

    // ---- server -> client ----------------------------------------------

    public bool ToClient(NwnMessage message)
    {
        Owner();
        switch (message)
        {
            case GuiInventoryStatus gui:
                // The panel opening for our creature activates it and starts a full gathering. Any
                // other inventory only moves _shown, which stops backpack entries from being
                // taken.
                if (gui.Active)
                {
                    _shown = gui.Inventory;
                    if (gui.Inventory == Pc)
                    {
                        _active = true;
                        _reopen = false;
                        Want(true);
                    }
                }
                else if (gui.Inventory == Pc || gui.Inventory == _shown)
                {
                    _shown = NoObject;
                    _reopen = true;
                    _wanted = false;
                }
                break;

            case GuiContainerStatusS2C status:
                if (status.Container == NoObject)
                {
                    CloseContainer(true);
                    break;
                }

                // A real container opening ends any bag read still running.
                if (_readingBag) _ready = true;
                _readingBag = false;
                _bags.Clear();
                _bagOpen = NoObject;
                _containerId = status.Container;
                _container.Clear();
                _containerChanged = true;
                break;

            case InventoryEquip taken:
            {
                // Equip replies for items not in the caches, or with no slot bit, change nothing
                // locally but still ask for a regathering.
                var inside = Find(taken.Item);
                if (inside != null && taken.EquipSlot != 0)
                {
                    int slot = BitOperations.TrailingZeroCount(taken.EquipSlot);
                    _carried.Remove(inside.Id);
                    // Whatever was worn there goes back into the backpack.
                    if (_equipped.TryGetValue(slot, out var previous) && previous.Id != inside.Id)
                    {
                        previous.X = previous.Y = -1; previous.Holder = Pc;
                        _carried[previous.Id] = previous;
                        Notify("creature-equipment",
                            new JsonObject { ["item"] = previous.Id, ["slot"] = -1, ["visual"] = null }, Pc);
                    }

                    // An item already worn elsewhere is taken out of its old slot first, so it
                    // appears only once.
                    foreach (int other in _equipped.Where(kv => kv.Value.Id == inside.Id).Select(kv => kv.Key).ToList())
                        _equipped.Remove(other);
                    inside.X = inside.Y = -1;
                    _equipped[slot] = inside;
                    Notify("creature-equipment", new JsonObject { ["item"] = inside.Id, ["slot"] = slot, ["visual"] = null }, Pc);
                }

                Want(false);
                _inventoryChanged = true;
                break;
            }

            case InventoryUnequip unequip:
            {
                // A copy of the matching slots is taken first, because the dictionary is changed
                // inside the loop.
                foreach (var (slot, held) in _equipped.Where(kv => kv.Value.Id == unequip.Item).ToList())
                {
                    _equipped.Remove(slot);
                    held.X = held.Y = -1; held.Holder = Pc;
                    _carried[held.Id] = held;
                    Notify("creature-equipment",
                        new JsonObject { ["item"] = held.Id, ["slot"] = -1, ["visual"] = null }, Pc);
                }
                // Both equip and unequip ask for a delayed regathering, so grid places the server
                // chose are picked up.
                Want(false);
                _inventoryChanged = true;
                break;
            }

            case InventoryDrop dropped:
                Forget(dropped.Item);
                break;

            case InventoryRepositoryMove:
            case InventoryPickup:
                Want(false);
                break;

            // Nothing changed on the server, so the current views are sent again and overwrite the
            // client's own move.
            case InventoryEquipCancel:     // the client undoes its own move
            case InventoryUnequipCancel:
            case InventoryDropCancel:
            case InventoryPickupCancel:
            case InventoryRepositoryMoveCancel:
                _inventoryChanged = true;
                _containerChanged = _containerId != NoObject;
                break;

            case StoreOpenPanelS2C opened:
                OpenStore(opened);
                break;

            case StoreConfirmTransaction confirmed:
                // Only the store's gold is updated from the reply. The full stock is then read
                // again, since a sale or purchase changes it.
                if (_terms != null) _terms.StoreGold = confirmed.StoreGold;
                _storeChanged |= _storeOpen;
                Want(false);
                LookThroughStore();
                break;

            case StoreClose:
                CloseStore(true);
                break;

            case GuiInfoPopupExamineItemData examine:
                if (examine.Item == NoObject) return false;
                Examined(examine);
                break;

            case ItemPropertyUpdateProps refresh:
            {
                var held = Find(refresh.Item);
                if (held == null) return false;
                // The property and uses types are copied field by field between the two message
                // namespaces, keeping the item's other look data.
                held.Look.Properties = refresh.Properties.Select(p => new Messages.GameObjUpdateAppearanceMessages.ItemPropertyEntry
                {
                    Name = p.Name, Subtype = p.Subtype,
                    CostTableValue = p.CostTableValue, Param1 = p.Param1
                }).ToList();
                held.Look.UsesLeft = new Messages.GameObjUpdateAppearanceMessages.ItemUsesLeft
                {
                    UseableProperties = refresh.UsesLeft.UseableProperties,
                    Uses = refresh.UsesLeft.Uses.ToList()
                };
                _inventoryChanged = true;
                break;
            }

            case ItemPropertyUpdateUses uses:
            {
                var held = Find(uses.Item);
                if (held == null) return false;
                held.Look.UsesLeft = new Messages.GameObjUpdateAppearanceMessages.ItemUsesLeft
                {
                    UseableProperties = uses.UsesLeft.UseableProperties,
                    Uses = uses.UsesLeft.Uses.ToList()
                };
                _inventoryChanged = true;
                break;
            }

            case ItemPropertyUpdateName name:
            {
                var held = Find(name.Item);
                if (held == null) return false;
                // Tag 1 marks the original name and tag 0 the display name. Any other name value
                // leaves the current name in place.
                held.Look.Name = name.Name.Value switch
                {
                    Messages.ItemPropertyMessages.OriginalItemName original =>
                        new NwnTagged(1, new Messages.GameObjUpdateAppearanceMessages.OriginalItemName { Name = original.Name }),
                    Messages.ItemPropertyMessages.DisplayItemName display =>
                        new NwnTagged(0, new Messages.GameObjUpdateAppearanceMessages.DisplayItemName { Name = display.Name }),
                    _ => held.Look.Name
                };
                _inventoryChanged = true;
                break;
            }

            case BarterAcptStartBarter or BarterAcptLockList or BarterAcptAcceptTrade or BarterAcptCloseBarter:
                Barter(message);
                break;

            default:
                return false;
        }

        Flush();
        return true;
    }

    /// <summary>
    /// Any item received or lost asks for a delayed regathering; other feedback is ignored.
    /// </summary>
    public void Feedback(ClientSideMessageFeedback feedback)
    {
        // An item received or lost: the inventory is gathered again.
        var payload = feedback.Payload?.Value;
        if (payload is FeedbackItemReceived or FeedbackItemLost)
            Want(false);
    }

    /// <summary>
    /// Everything open is closed on an area change, and an inventory that was
    /// up is gathered again once the new area has settled.
    /// </summary>
    public void AreaChanged()
    {
        // The container, store and barter are closed with notifications, and every bag read,
        // gathering and page request still running is dropped.
        CloseContainer(true);
        CloseStore(true);
        EndBarter(true);
        _bagOpen = NoObject;
        _readingBag = false;
        _bags.Clear();
        _syncing = false;
        _pages.Clear();
        _shown = NoObject;
        // Only an inventory that was up and not closed by the server comes back, AfterArea seconds
        // later. Tick starts that gathering directly, because _active is cleared below and Want
        // would otherwise refuse.
        if (_active && !_reopen)
        {
            _wanted = true;
            _syncAt = _now + AfterArea;
        }
        _active = false;
    }

    /// <summary>
    /// Binds the inventory to the controlled creature; a new one starts from
    /// an empty cache.
    /// </summary>
    private void Owner()
    {
        // Ids 0 and the invalid id mean no creature is controlled, and then nothing changes.
        uint who = Pc;
        if (who == _owner || who is 0 or NoObject) return;
        // Taken before AreaChanged clears _active, so an inventory that was up for the old
        // creature comes back at once for the new one, overriding AreaChanged's delay.
        bool wasReady = _owner != 0 && _active && !_reopen;
        if (_owner != 0) AreaChanged();
        _owner = who;
        _carried.Clear();
        _equipped.Clear();
        // _ready goes false, so no view of the new creature is sent until its first gathering has
        // finished.
        _gold = -1;
        _strengthShown = _ready = false;
        _inventoryChanged = true;
        if (wasReady)
        {
            _wanted = true;
            _syncAt = _now;
        }
    }

    /// <summary>
    /// Called with the current time in seconds. Each timed step moves on only once its quiet time
    /// has passed, and a new gathering is not started over one already running.
    /// </summary>
    public void Tick(double now)
    {
        _now = now;
        if (Pc is 0 or NoObject) return;
        Owner();
        if (_wanted && !_syncing && now >= _syncAt) StartSync();
        if (_syncing && now > _syncQuiet) NextPage();
        if (_readingBag && now > _bagQuiet) NextBag(false);
        if (_storeLooking && now > _storeQuiet) NextStoreView();
        Flush();
    }

    /// <summary>
    /// Asks for the inventory to be gathered. <paramref name="now"/> opens the
    /// panel and starts at once; otherwise the ask waits a moment so that
    /// several changes are gathered together.
    /// </summary>
    private void Want(bool now = false)
    {
        // An urgent ask opens the panel. A delayed ask does nothing while the panel is closed or
        // closed by the server.
        if (now) { _active = true; _reopen = false; }
        if (!_active || _reopen) return;
        // A gathering already waiting keeps its time, so repeated asks within the Gather window
        // become one. Example: asks at t=10.00 and t=10.10 both gather at t=10.15.
        if (!_wanted) _syncAt = _now + (now ? 0 : Gather);
        _wanted = true;
        if (now && !_syncing) StartSync();
    }

    private void StartSync()
    {
        // Starts one gathering. The equipment is listed again only when no container and no barter
        // is open, because the panel is then closed and reopened.
        _wanted = false;
        _syncing = _active = true;
        _seen.Clear();
        _seenSlots.Clear();
        uint self = Pc;
        _equipmentListed = _containerId == NoObject && _mine == null;
        if (_equipmentListed)
            // Closing and reopening the panel makes the server list the equipment again.
            Host.ToServer(new GuiInventoryStatusC2S { Active = false, Inventory = self });
        if (_equipmentListed || _shown != self)
            Host.ToServer(new GuiInventoryStatusC2S { Active = true, Inventory = self });
        _shown = self;
        _pages.Clear();
        // Pages are asked for in the order 1, 2, 3, 4, 5, 0, since n % 6 turns the last one into
        // 0.
        for (int n = 1; n <= BackpackPages; n++) _pages.Enqueue(n % BackpackPages);
        // The first page request goes out at the next Tick after this wait.
        _syncQuiet = _now + PageWait;
    }

    private void NextPage()
    {
        // Once the queue is empty and the last page's wait is over, the gathering ends.
        if (_pages.Count == 0)
        {
            FinishSync();
            return;
        }
        Host.ToServer(new GuiInventorySelectPanelC2S
        {
            Panel = (byte)_pages.Dequeue(), PlayerPanel = true
        });
        _syncQuiet = _now + PageWait;
    }

    private void Heard()
    {
        // Every item heard pushes the next step to PageSettle after it, which can make the wait
        // shorter. Example: a page asked at t=0 would wait until 0.35, but an item at t=0.05 moves
        // the next step to 0.17.
        if (_syncing) _syncQuiet = _now + PageSettle;
    }

    private void FinishSync()
    {
        _syncing = false;
        // Backpack items not listed by any page are gone. Items held by bags are left to the bag
        // read.
        foreach (uint id in _carried.Values.Where(h => h.Holder == Pc && !_seen.Contains(h.Id)).Select(h => h.Id).ToList())
            _carried.Remove(id);
        // Slots are pruned only when the reopened panel listed every slot; otherwise unlisted
        // slots may simply not have been sent.
        if (_equipmentListed)
            foreach (int slot in _equipped.Keys.Where(s => !_seenSlots.Contains(s)).ToList())
                _equipped.Remove(slot);
        // Items of a bag that is no longer carried.
        foreach (uint id in _carried.Values.Where(h => h.Holder != Pc && !_carried.ContainsKey(h.Holder))
                     .Select(h => h.Id).ToList())
            _carried.Remove(id);
        _inventoryChanged = true;
        _bagsWanted = true;
        ReadBags();
        // With no bags to read, the inventory is ready now; otherwise NextBag marks it ready after
        // the last bag.
        if (!_readingBag) _ready = true;
    }

    /// <summary>
    /// Opens each bag in the backpack in turn, carrying its items into the
    /// backpack. Not while anything else is open.
    /// </summary>
    private void ReadBags()
    {
        // Bags are opened through the same container channel, so reading waits while a container,
        // store or barter is open, while a gathering runs, or while a read is already going.
        if (!_bagsWanted || _readingBag || _syncing || _containerId != NoObject || _storeOpen
            || _mine != null) return;
        _bagsWanted = false;
        _bags.Clear();
        // Every item held directly by the creature whose base item falls in the "container"
        // category is queued. Bags inside bags are not queued.
        foreach (var held in _carried.Values.Where(h => h.Holder == Pc && NwnItems.Category(Data, (int)h.Look.BaseItemId) == "container"))
            _bags.Enqueue(held.Id);
        if (_bags.Count == 0) return;
        _readingBag = true;
        NextBag(true);
    }

    private void NextBag(bool first = false)
    {
        // When a bag's wait has ended, its items that were not heard again are dropped. On the
        // first call no bag is open yet, so nothing is pruned.
        if (!first && _bagOpen != NoObject)
        {
            // Only this bag's own items that were not heard again are removed.
            foreach (uint id in _carried.Values.Where(h => h.Holder == _bagOpen && !_bagSeen.Contains(h.Id))
                         .Select(h => h.Id).ToList())
                _carried.Remove(id);
        }
        _inventoryChanged = true;
        if (_bags.Count == 0)
        {
            _readingBag = false;
            _ready = true;
            return;
        }
        // The next bag is opened on the server; its items arrive as 'C' entries, and the read
        // moves on after PageWait or after the last item's PageSettle.
        _bagOpen = _bags.Dequeue();
        _bagSeen.Clear();
        _bagQuiet = _now + PageWait;
        Host.ToServer(new GuiContainerStatus { Container = _bagOpen });
    }

    /// <summary>
    /// notify is true when the server closed the container or the area changed. Bags are read again
    /// afterwards, since reads wait while a container is open.
    /// </summary>
    private void CloseContainer(bool notify)
    {
        if (_containerId == NoObject) return;
        if (notify)
            Notify("container-close", new JsonObject { ["container"] = _containerId }, _containerId);
        _containerId = NoObject;
        _container.Clear();
        _bagsWanted = true;
    }

    /// <summary>
    /// Backpack and bag items followed by worn ones, each id once.
    /// </summary>
    public IEnumerable<(uint Id, ItemAppearanceAndProps Look)> Items() =>
        _carried.Values.Concat(_equipped.Values).Select(h => (h.Id, h.Look)).DistinctBy(i => i.Id);

    /// <summary>
    /// Looks in the backpack cache first, then the worn items; bag contents are found too, since
    /// they sit in _carried.
    /// </summary>
    private Held? Find(uint id) =>
        _carried.GetValueOrDefault(id) ?? _equipped.Values.FirstOrDefault(h => h.Id == id);

    private void Forget(uint id)
    {
        _inventoryChanged |= _carried.Remove(id);
        // A worn item found in any slot is cleared from all of them.
        foreach (int slot in _equipped.Where(kv => kv.Value.Id == id).Select(kv => kv.Key).ToList())
        {
            _equipped.Remove(slot);
            _inventoryChanged = true;
        }
    }

    private void OpenStore(StoreOpenPanelS2C terms)
    {
        // The opening terms are kept for prices and limits. The stock, page counts and any running
        // look are reset, and a fresh look begins on the panel the store opened on.
        _terms = terms;
        _storeOpen = true;
        _stock.Clear();
        _storeLooking = false;
        _storePanel = StorePanel(terms.Panel);
        _storePage = 0;
        Array.Fill(_storePages, 1);
        LookThroughStore();
    }

    private void CloseStore(bool notify)
    {
        // Only a close from the server or an area change tells the client. The bag read is asked
        // for again because it waits while a store is open.
        if (_storeOpen && notify)
            Notify("store-close", new JsonObject { ["store"] = NoObject }, NoObject);
        _storeOpen = _storeLooking = _storeAgain = false;
        _storeViews.Clear();
        _stock.Clear();
        _pendingIdentify = 0;
        _bagsWanted = true;
    }

    /// <summary>
    /// Pages through every store panel to gather the whole stock; a look asked
    /// for while one is running is run again afterwards.
    /// </summary>
    private void LookThroughStore()
    {
        if (!_storeOpen) return;
        // A look asked for during a running one is not lost: it is marked and started once the
        // running look finishes.
        if (_storeLooking)
        {
            _storeAgain = true;
            return;
        }
        _storeViews.Clear();
        _storeSeen.Clear();
        // Panels are queued in the order 1, 2, 3, 4, 0, from n % 5.
        for (int n = 1; n <= 5; n++) _storeViews.Enqueue(new StoreOpenPanelC2S { Panel = (byte)(n % 5) });
        _storeLooking = true;
        // The first step waits Settle seconds, so the opening panel's entries can arrive before
        // the first page change.
        _storeQuiet = _now + Settle;
    }

    private void NextStoreView()
    {
        // Pages of the current panel come first. Example: with 3 pages on the panel, pages 1 and 2
        // are asked for before the next panel.
        if (_storePage + 1 < _storePages[_storePanel])
        {
            _storePage++;
            Host.ToServer(new StoreOpenPage { Page = (byte)Math.Min(_storePage, 255) });
            _storeQuiet = _now + Settle;
        }
        else if (_storeViews.Count > 0)
        {
            Host.ToServer(_storeViews.Dequeue());
            _storeQuiet = _now + FirstAnswer;
        }
        else
        {
            // After every panel and page, stock not heard during this look is dropped, and the
            // store view is allowed out again.
            foreach (uint id in _stock.Keys.Where(id => !_storeSeen.Contains(id)).ToList())
                _stock.Remove(id);
            _storeLooking = false;
            _storeChanged = true;
            if (_storeAgain)
            {
                _storeAgain = false;
                LookThroughStore();
            }
        }
    }

    /// <summary>
    /// Sends each view whose flag is set and whose condition holds, then tries the bag read. An
    /// inventory change stays pending until _ready. The container flag is cleared whether or not a
    /// view went out, and a store change waits until the look ends.
    /// </summary>
    private void Flush()
    {
        if (Pc is 0 or NoObject) return;
        if (_inventoryChanged && _ready)
        {
            Notify("inventory-open", InventoryView(), Pc);
            _inventoryChanged = false;
        }

        if (_containerChanged && _containerId != NoObject)
            Notify("container-open", ContainerView(), _containerId);
        _containerChanged = false;

        if (_storeChanged && _storeOpen && !_storeLooking)
        {
            Notify("store-open", StoreView(), NoObject);
            _storeChanged = false;
        }

        ReadBags();
    }

    private JsonObject Entry(Held h)
    {
        // Grid coordinates are added only for placed items; worn items and items with no place are
        // sent without them.
        var entry = NwnItems.Entry(Data, h.Id, h.Look, _female);
        if (h.X >= 0)
        {
            entry["x"] = h.X;
            entry["y"] = h.Y;
        }
        return entry;
    }

    private JsonObject InventoryView()
    {
        var equipped = new JsonArray();
        foreach (var (slot, held) in _equipped.OrderBy(kv => kv.Key))
        {
            var entry = Entry(held);
            entry["slot"] = slot;
            equipped.Add(entry);
        }

        var items = new JsonArray();
        // Items directly in the backpack come first, then bag contents, each ordered by row and
        // then column. Container says which bag holds each item.
        foreach (var held in _carried.Values.OrderBy(h => h.Holder == Pc ? 0 : 1).ThenBy(h => h.Y).ThenBy(h => h.X))
        {
            var entry = Entry(held);
            entry["container"] = held.Holder;
            items.Add(entry);
        }

        return new JsonObject
        {
            ["creature"] = Pc, ["gold"] = Math.Max(0, _gold), ["weight"] = _weight,
            ["normalLoad"] = Load("Normal"), ["heavyLoad"] = Load("Heavy"),
            ["encumbrance"] = _weight > Load("Heavy") ? 2 : _weight > Load("Normal") ? 1 : 0,
            ["grid"] = Grid(10, 6, BackpackPages), ["bagGrid"] = Grid(7, 5, 1),
            ["equipped"] = equipped, ["items"] = items
        };
    }

    private JsonObject ContainerView()
    {
        var items = new JsonArray();
        foreach (var held in _container.Values.OrderBy(h => h.Y).ThenBy(h => h.X))
            items.Add(Entry(held));
        return new JsonObject
        {
            ["container"] = _containerId, ["name"] = Host.NameOf(_containerId),
            ["grid"] = Grid(7, 5, 0), ["items"] = items
        };
    }

    private JsonObject StoreView()
    {
        // _terms is set by OpenStore, and StoreView is only built while the store is open.
        var terms = _terms;
        var items = new JsonArray();
        foreach (var held in _stock.Values.OrderBy(h => h.Panel).ThenBy(h => h.Y).ThenBy(h => h.X))
        {
            var entry = Entry(held);
            entry["panel"] = held.Panel;
            // Prices are shown as the store sells them, from the item cost and the sell rate.
            entry["price"] = SellPrice(held.Look, terms.SellRate);
            items.Add(entry);
        }

        var offers = new JsonArray();
        // Every carried item, bag contents included, gets the price the store would pay, or -1
        // where it will not buy.
        foreach (var held in _carried.Values)
            offers.Add(new JsonObject { ["id"] = held.Id, ["price"] = BuyPrice(held, terms) });

        var categoryPages = new JsonArray();
        foreach (int pages in _storePages) categoryPages.Add(pages);

        return new JsonObject
        {
            ["store"] = NoObject, ["name"] = "",
            ["markUp"] = (int)terms.SellRate, ["markDown"] = (int)terms.BuyRate,
            ["gold"] = terms.StoreGold, ["playerGold"] = Math.Max(0, _gold),
            ["grid"] = Grid(10, 10, 0), ["categoryPages"] = categoryPages,
            ["maxBuyPrice"] = terms.MaxBuy, ["identifyCost"] = terms.IdCost,
            ["blackMarket"] = terms.BlackMarket, ["offers"] = offers, ["items"] = items
        };
    }

    /// <summary>What the store asks for an item: at least 1 for anything with a cost.</summary>
    private static int SellPrice(ItemAppearanceAndProps item, int markUp)
    {
        // Computed in 64 bits and capped at int.MaxValue. Example: cost 50 at markup 150 gives 75,
        // and cost 1 at markup 10 gives 0, which is raised to 1. A negative markup counts as 0.
        long price = (long)item.Cost * Math.Max(0, markUp) / 100;
        return (int)Math.Clamp(price, item.Cost > 0 ? 1 : 0, int.MaxValue);
    }

    /// <summary>
    /// What the store pays for an item, or -1 when it will not buy it: a
    /// base item it does not trade in, stolen goods outside a black market, or
    /// a bag with something inside.
    /// </summary>
    private int BuyPrice(Held h, StoreOpenPanelS2C t)
    {
        int baseItem = (int)Math.Min(h.Look.BaseItemId, int.MaxValue);
        // WillNotBuy makes BuyList a list of refused base items. Otherwise a non-empty BuyList is
        // the only items bought, and an empty one means any base item is bought.
        if (t.WillNotBuy ? t.BuyList.Contains(baseItem) : t.BuyList.Count > 0 && !t.BuyList.Contains(baseItem)) return -1;
        if (h.Look.Stolen && !t.BlackMarket) return -1;
        if (_carried.Values.Any(inside => inside.Holder == h.Id)) return -1;
        // Stolen goods use the black market rate. Example: cost 200 at rate 25 gives 50, and a
        // MaxBuy of 40 lowers it to 40; a negative MaxBuy sets no cap.
        long price = (long)((ulong)h.Look.Cost * (ulong)(h.Look.Stolen ? t.BlackMarketRate : t.BuyRate)) / 100;
        if (t.MaxBuy >= 0) price = Math.Min(price, t.MaxBuy);
        return (int)Math.Clamp(price, 0, int.MaxValue);
    }

    private void ItemInfo(uint id)
    {
        var held = Find(id);
        if (held == null) return;
        // The slot the item is worn in, or -1 when it is only carried.
        int slot = _equipped.Where(kv => kv.Value.Id == id).Select(kv => kv.Key).DefaultIfEmpty(-1).First();
        int mask = NwnItems.EquipableSlots(Data, (int)held.Look.BaseItemId);
        var icon = new JsonArray();
        foreach (var name in NwnItems.Icon(Data, held.Look, _female)) icon.Add(name);
        Notify("item-info", new JsonObject
        {
            ["item"] = id, ["name"] = NwnItems.Name(Data, held.Look), ["icon"] = icon,
            ["stack"] = NwnItems.Stack(held.Look), ["equippable"] = mask != 0,
            ["equipped"] = slot >= 0, ["slot"] = slot, ["equipSlots"] = mask
        }, Pc);
    }

    private void Examined(GuiInfoPopupExamineItemData examine)
    {
        // Looks in the backpack and worn items first, then the store's stock, then the open
        // container; an item in none of them is not described.
        var held = Find(examine.Item)
                   ?? _stock.GetValueOrDefault(examine.Item) ?? _container.GetValueOrDefault(examine.Item);
        var appearance = held?.Look;
        if (appearance == null) return;
        // The server's identified flag, when present, overwrites the cached one, so later views
        // show it too.
        appearance.Identified = examine.Identified ?? appearance.Identified;
        var described = examine.Description?.Value;
        // A string reference is resolved through the game's text table with its gender. A literal
        // description is used as it stands, and a missing description gives an empty text.
        string text = described switch
        {
            LocDescription { Text: { IsStrRef: true } s } => Data.Text(s.StrRef, s.Gender),
            LocDescription { Text: var s } => s.Text,
            StringDescription s => s.Text,
            _ => ""
        };
        var properties = new JsonArray();
        // An unidentified item shows a single "Unidentified" line in place of its properties.
        // Properties whose text comes back empty are skipped.
        if (!appearance.Identified)
            properties.Add("Unidentified");
        else
            foreach (var prop in examine.Properties ?? new List<ExamineItemProperty>())
            {
                var line = NwnItems.PropertyText(Data, new Messages.GameObjUpdateAppearanceMessages.ItemPropertyEntry
                {
                    Name = prop.Name,
                    Subtype = prop.Subtype,
                    CostTableValue = prop.CostTableValue,
                    Param1 = prop.Param1
                });
                if (line != null && line.Length > 0) properties.Add(line);
            }
        var icon = new JsonArray();
        foreach (var name in NwnItems.Icon(Data, appearance, _female)) icon.Add(name);
        var info = NwnItems.Info(Data, appearance);
        // Charges are listed only when above zero; weight is passed on whenever the server sends
        // it.
        if (examine.NumCharges is int counted && counted > 0) info["charges"] = counted;
        if (examine.Weight is int turned) info["weight"] = turned;
        Notify("examine", new JsonObject
        {
            ["object"] = examine.Item, ["kind"] = "item",
            ["name"] = NwnItems.Name(Data, appearance), ["description"] = text, ["portrait"] = "",
            ["icon"] = icon, ["properties"] = properties, ["subtitle"] = "",
            ["info"] = info, ["identified"] = appearance.Identified
        }, examine.Item);
    }

    private int Load(string column)
    {
        // The strength is held to the table's rows. Example: strength 60 with 60 rows uses row 59.
        // With no rows, row 0 is read, and a value that does not parse gives a load of 0.
        int row = Math.Clamp(_strength, 0, Math.Max(0, Data.TwoDARowCount("encumbrance") - 1));
        return int.TryParse(Data.TwoDA("encumbrance", row, column), out int value) ? value : 0;
    }

    private static JsonObject Grid(int width, int pageHeight, int pages) =>
        new JsonObject { ["width"] = width, ["pageHeight"] = pageHeight, ["pages"] = pages };

    /// <summary>
    /// Every notification goes out as a NotifyMessage with its JSON serialized to text, and the
    /// subject is the object the view is about.
    /// </summary>
    private void Notify(string kind, JsonObject json, uint subject) =>
        Host.Emit(new NotifyMessage { Kind = kind, Subject = subject, Json = json.ToJsonString() }.Write());

    /// <summary>
    /// The kinds FromClient claims; any other kind is returned unhandled before the JSON is parsed.
    /// </summary>
    private static readonly HashSet<string> Kinds = new()
    {
        "inventory", "item-info", "equip", "unequip", "item-move", "container-take", "container-take-all",
        "container-put", "container-close", "pickup", "drop", "drop-gold", "item-split", "item-use", "use-item",
        "examine", "store-buy", "store-sell", "store-identify", "store-close", "barter-request", "barter-offer",
        "barter-withdraw", "barter-gold", "barter-lock", "barter-accept", "barter-cancel", "barter-answer",
        "inventory-arrange"
    };

    private JsonObject BarterView(BarterSide side)
    {
        var items = new JsonArray();
        // Gold entries are left out of the item list and shown as the summed gold figure instead.
        // The locked flag is reported as "offered".
        foreach (var held in side.Items.Values.Where(h => h.Look.BaseItemId != BaseGold).OrderBy(h => h.Y).ThenBy(h => h.X))
            items.Add(Entry(held));
        return new JsonObject
        {
            ["id"] = side.Player, ["name"] = Host.NameOf(side.Player), ["portrait"] = "",
            ["gold"] = Gold(side), ["offered"] = side.Locked, ["accepted"] = side.Accepted,
            ["items"] = items
        };
    }
}
