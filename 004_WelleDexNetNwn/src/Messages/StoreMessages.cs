/*
 * Store messages share major 0x07, with minors 0x01 to 0x07 split across the client and server
 * directions. Minor 0x04 is used twice: StoreOpenPanelC2S sends only a panel byte, and
 * StoreOpenPanelS2C sends the panel byte followed by the store's rates, limits, gold, flags and an
 * int list. In every class, Read consumes fields in exactly the order Write emits them. StoreClose
 * carries no payload and is marked Both.
 */
using System.Collections.Generic;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

public static class StoreMessages
{
    /// <summary>
    /// The payload is the item object id, two single-byte DesiredX and DesiredY values, and then
    /// the repository object id.
    /// </summary>
    public sealed class StoreRequestBuy : NwnMessage
    {
        public const byte MajorId = 0x07;
        public const byte MinorId = 0x01;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("item")] public uint Item { get; set; }
        /// <summary>
        /// DesiredX and DesiredY are bytes, so each is limited to 0 to 255.
        /// </summary>
        [NwnField("desired_x")] public byte DesiredX { get; set; }
        [NwnField("desired_y")] public byte DesiredY { get; set; }
        [NwnField("desired_repository")] public uint DesiredRepository { get; set; }

        public override void Read(NwnReader r)
        {
            Item = r.ReadObjectId();
            DesiredX = r.ReadByte();
            DesiredY = r.ReadByte();
            DesiredRepository = r.ReadObjectId();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Item);
            w.WriteByte(DesiredX);
            w.WriteByte(DesiredY);
            w.WriteObjectId(DesiredRepository);
        }
    }

    public sealed class StoreRequestSell : NwnMessage
    {
        public const byte MajorId = 0x07;
        public const byte MinorId = 0x02;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("item")] public uint Item { get; set; }

        public override void Read(NwnReader r) { Item = r.ReadObjectId(); }
        public override void Write(NwnWriter w) { w.WriteObjectId(Item); }
    }

    /// <summary>
    /// This is the server's reply carrying an item id and the store gold, which is a signed 32-bit
    /// int.
    /// </summary>
    public sealed class StoreConfirmTransaction : NwnMessage
    {
        public const byte MajorId = 0x07;
        public const byte MinorId = 0x03;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("item")] public uint Item { get; set; }

        /// <summary>
        /// Gold in store
        /// </summary>
        [NwnField("store_gold")] public int StoreGold { get; set; }

        public override void Read(NwnReader r)
        {
            Item = r.ReadObjectId();
            StoreGold = r.ReadInt();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Item);
            w.WriteInt(StoreGold);
        }
    }

    /// <summary>
    /// Ids match StoreOpenPanelS2C, and Direction is the only property that separates the one-byte
    /// request from the longer server payload.
    /// </summary>
    public sealed class StoreOpenPanelC2S : NwnMessage
    {
        public const byte MajorId = 0x07;
        public const byte MinorId = 0x04;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("panel")] public byte Panel { get; set; }

        public override void Read(NwnReader r) { Panel = r.ReadByte(); }
        public override void Write(NwnWriter w) { w.WriteByte(Panel); }
    }

    public sealed class StoreOpenPanelS2C : NwnMessage
    {
        public const byte MajorId = 0x07;
        public const byte MinorId = 0x04;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("panel")] public byte Panel { get; set; }

        /// <summary>
        /// Sell rate of store
        /// </summary>
        [NwnField("sell_rate")] public short SellRate { get; set; }

        /// <summary>
        /// Buy rate of store
        /// </summary>
        [NwnField("buy_rate")] public byte BuyRate { get; set; }

        /// <summary>
        /// Black market rate of store
        /// </summary>
        [NwnField("black_market_rate")] public byte BlackMarketRate { get; set; }

        /// <summary>
        /// IdCost is a signed 32-bit int, read between BlackMarketRate and MaxBuy.
        /// </summary>
        [NwnField("id_cost")] public int IdCost { get; set; }

        /// <summary>
        /// Max buy limit on store
        /// </summary>
        [NwnField("max_buy")] public int MaxBuy { get; set; }

        /// <summary>
        /// Gold in store
        /// </summary>
        [NwnField("store_gold")] public int StoreGold { get; set; }

        /// <summary>
        /// Does the store have a black market
        /// </summary>
        [NwnField("black_market")] public bool BlackMarket { get; set; }

        /// <summary>
        /// Will this store buy things, or are they selling only?
        /// </summary>
        [NwnField("will_not_buy")] public bool WillNotBuy { get; set; }

        /// <summary>
        /// List of baseitems that the store can buy
        /// </summary>
        [NwnField("buy_list")] public List<int> BuyList { get; set; } = new();

        /// <summary>
        /// SellRate is read as a 16-bit short, while BuyRate and BlackMarketRate are single bytes,
        /// so the field widths are not uniform. After the two bool flags, the BuyList count is read
        /// with the Int wire type rather than Word, unlike the Sound list. For BuyList [3, 7], the
        /// wire holds Int 2, Int 3, Int 7. A count of zero or less leaves the list empty.
        /// </summary>
        public override void Read(NwnReader r)
        {
            Panel = r.ReadByte();
            SellRate = r.ReadShort();
            BuyRate = r.ReadByte();
            BlackMarketRate = r.ReadByte();
            IdCost = r.ReadInt();
            MaxBuy = r.ReadInt();
            StoreGold = r.ReadInt();
            BlackMarket = r.ReadBool();
            WillNotBuy = r.ReadBool();
            { int __n = (int)r.ReadInteger(NwnWireType.Int, 0); var __list = new List<int>(); for (int __i = 0; __i < __n; __i++) { int __e = r.ReadInt(); __list.Add(__e); } BuyList = __list; }
        }

        public override void Write(NwnWriter w)
        {
            w.WriteByte(Panel);
            w.WriteShort(SellRate);
            w.WriteByte(BuyRate);
            w.WriteByte(BlackMarketRate);
            w.WriteInt(IdCost);
            w.WriteInt(MaxBuy);
            w.WriteInt(StoreGold);
            w.WriteBool(BlackMarket);
            w.WriteBool(WillNotBuy);
            // The count is written with the Int wire type and followed by each element as an int,
            // which matches the Read side.
            w.WriteInteger(NwnWireType.Int, BuyList.Count, 0); foreach (var __e in BuyList) w.WriteInt(__e);
        }
    }

    /// <summary>
    /// The page number is a single byte sent from client to server.
    /// </summary>
    public sealed class StoreOpenPage : NwnMessage
    {
        public const byte MajorId = 0x07;
        public const byte MinorId = 0x05;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("page")] public byte Page { get; set; }

        public override void Read(NwnReader r) { Page = r.ReadByte(); }
        public override void Write(NwnWriter w) { w.WriteByte(Page); }
    }

    /// <summary>
    /// Read and Write are empty, so this message is only its ids and can travel in either
    /// direction.
    /// </summary>
    public sealed class StoreClose : NwnMessage
    {
        public const byte MajorId = 0x07;
        public const byte MinorId = 0x06;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.Both;

        public override void Read(NwnReader r)
        {
        }

        public override void Write(NwnWriter w)
        {
        }
    }

    /// <summary>
    /// The request carries only the object id of the item to identify.
    /// </summary>
    public sealed class StoreIdentify : NwnMessage
    {
        public const byte MajorId = 0x07;
        public const byte MinorId = 0x07;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("item")] public uint Item { get; set; }

        public override void Read(NwnReader r) { Item = r.ReadObjectId(); }
        public override void Write(NwnWriter w) { w.WriteObjectId(Item); }
    }
}
