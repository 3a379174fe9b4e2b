/*
 * Reads and writes the payloads of inventory, repository, container, store, quickbar and
 * character-sheet GUI updates as INwnStruct classes. Each class has a Read that pulls fields from
 * an NwnReader and a Write that pushes the same fields to an NwnWriter in the same order. Nothing
 * on the wire names a field, so its position is its only identity, and Read and Write must always
 * change together. Nested payloads such as item appearance and effect icons go through ReadStruct
 * and WriteStruct, and variable parts use a count prefix, a presence bool or a bit mask.
 * GuiCharacterSheet nests deepest: its flags decide which of the char-sheet structs follow.
 */
using System.Collections.Generic;
using WelleDex.Content;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

/// <summary>
/// A static container only: each nested class is one payload, and the classes refer to each other
/// only through nested fields, such as AttackMod inside CharSheetCombatInfo.
/// </summary>
public static class GameObjUpdateGuiMessages
{
    /// <summary>
    /// Layout is two position bytes, an object id, then the nested item appearance struct.
    /// GuiRepositoryItemAdd, GuiContainerItemAdd and GuiStoreItemAdd repeat this layout in their
    /// own code, so a change to one does not carry over to the others.
    /// </summary>
    public sealed class GuiRepoItemAddShape : INwnStruct
    {
        /// <summary>
        /// X and Y are single bytes, so positions range from 0 to 255.
        /// </summary>
        [NwnField("x")] public byte X { get; set; }
        [NwnField("y")] public byte Y { get; set; }
        [NwnField("item_id")] public uint ItemId { get; set; }
        /// <summary>
        /// Starts as a fresh instance so Write can run on an object that was never read; Read
        /// replaces it with the struct ReadStruct returns rather than filling the existing one.
        /// </summary>
        [NwnField("item")] public GameObjUpdateAppearanceMessages.ItemAppearanceAndProps Item { get; set; } = new();

        public void Read(NwnReader r)
        {
            X = r.ReadByte();
            Y = r.ReadByte();
            // Item ids go through ReadObjectId rather than ReadDword, and Write uses the matching
            // WriteObjectId; every reader and writer call in a class must pair up this way.
            ItemId = r.ReadObjectId();
            Item = r.ReadStruct<GameObjUpdateAppearanceMessages.ItemAppearanceAndProps>();
        }

        public void Write(NwnWriter w)
        {
            w.WriteByte(X);
            w.WriteByte(Y);
            w.WriteObjectId(ItemId);
            w.WriteStruct(Item);
        }
    }

    /// <summary>
    /// Layout is the object id, then stack size and cost as dwords; GuiRepositoryItemUpdate and
    /// GuiContainerItemUpdate use the same layout.
    /// </summary>
    public sealed class GuiRepoItemUpdateShape : INwnStruct
    {
        [NwnField("item_id")] public uint ItemId { get; set; }
        [NwnField("stack_size")] public uint StackSize { get; set; }
        [NwnField("cost")] public uint Cost { get; set; }

        public void Read(NwnReader r)
        {
            ItemId = r.ReadObjectId();
            // Stack size and cost are plain unsigned dwords, read with ReadDword and not as object
            // ids.
            StackSize = r.ReadDword();
            Cost = r.ReadDword();
        }

        public void Write(NwnWriter w)
        {
            w.WriteObjectId(ItemId);
            w.WriteDword(StackSize);
            w.WriteDword(Cost);
        }
    }

    /// <summary>
    /// Carries only the object id; the repository, container and store delete messages use this
    /// same one-field layout.
    /// </summary>
    public sealed class GuiRepoItemDeleteShape : INwnStruct
    {
        [NwnField("item_id")] public uint ItemId { get; set; }

        public void Read(NwnReader r) => ItemId = r.ReadObjectId();
        public void Write(NwnWriter w) => w.WriteObjectId(ItemId);
    }

    /// <summary>
    /// The add layout without the trailing item struct: two position bytes and the object id.
    /// GuiRepositoryItemMove, GuiContainerItemMove and GuiStoreReposition use it too.
    /// </summary>
    public sealed class GuiRepoItemMoveShape : INwnStruct
    {
        [NwnField("x")] public byte X { get; set; }
        [NwnField("y")] public byte Y { get; set; }
        [NwnField("item_id")] public uint ItemId { get; set; }

        public void Read(NwnReader r)
        {
            X = r.ReadByte();
            Y = r.ReadByte();
            ItemId = r.ReadObjectId();
        }

        public void Write(NwnWriter w)
        {
            w.WriteByte(X);
            w.WriteByte(Y);
            w.WriteObjectId(ItemId);
        }
    }

    /// <summary>
    /// Addressed by a dword slot number instead of the x/y byte pair the other add messages use,
    /// followed by the object id and the item struct.
    /// </summary>
    public sealed class GuiInventorySlotAdd : INwnStruct
    {
        [NwnField("slot")] public uint Slot { get; set; }
        [NwnField("item_id")] public uint ItemId { get; set; }
        [NwnField("item")] public GameObjUpdateAppearanceMessages.ItemAppearanceAndProps Item { get; set; } = new();

        public void Read(NwnReader r)
        {
            // Slot is read with ReadDword, not ReadObjectId, even though it precedes an object id.
            Slot = r.ReadDword();
            ItemId = r.ReadObjectId();
            Item = r.ReadStruct<GameObjUpdateAppearanceMessages.ItemAppearanceAndProps>();
        }

        public void Write(NwnWriter w)
        {
            w.WriteDword(Slot);
            w.WriteObjectId(ItemId);
            w.WriteStruct(Item);
        }
    }

    public sealed class GuiInventorySlotDelete : INwnStruct
    {
        /// <summary>
        /// Only the slot number is sent; no item id comes with a delete by slot.
        /// </summary>
        [NwnField("slot")] public uint Slot { get; set; }

        public void Read(NwnReader r) => Slot = r.ReadDword();
        public void Write(NwnWriter w) => w.WriteDword(Slot);
    }

    /// <summary>GuiInventorySlotUpdate (weight/AC/STR readout).</summary>
    public sealed class GuiInventorySlotUpdate : INwnStruct
    {
        /// <summary>
        /// Weight is a signed int on the wire and Ac a signed short, so negative values round-trip;
        /// StrVal is an unsigned byte.
        /// </summary>
        [NwnField("weight")] public int Weight { get; set; }
        [NwnField("ac")] public short Ac { get; set; }
        [NwnField("str_val")] public byte StrVal { get; set; }

        public void Read(NwnReader r)
        {
            // The read order is weight, Ac, then StrVal, and Write keeps that order.
            Weight = r.ReadInt();
            Ac = r.ReadShort();
            StrVal = r.ReadByte();
        }

        public void Write(NwnWriter w)
        {
            w.WriteInt(Weight);
            w.WriteShort(Ac);
            w.WriteByte(StrVal);
        }
    }

    /// <summary>
    /// Same layout as GuiRepoItemAddShape: two position bytes, object id, item struct.
    /// </summary>
    public sealed class GuiRepositoryItemAdd : INwnStruct
    {
        [NwnField("x")] public byte X { get; set; }
        [NwnField("y")] public byte Y { get; set; }
        [NwnField("item_id")] public uint ItemId { get; set; }
        [NwnField("item")] public GameObjUpdateAppearanceMessages.ItemAppearanceAndProps Item { get; set; } = new();

        public void Read(NwnReader r)
        {
            X = r.ReadByte();
            Y = r.ReadByte();
            ItemId = r.ReadObjectId();
            Item = r.ReadStruct<GameObjUpdateAppearanceMessages.ItemAppearanceAndProps>();
        }

        public void Write(NwnWriter w)
        {
            w.WriteByte(X);
            w.WriteByte(Y);
            w.WriteObjectId(ItemId);
            w.WriteStruct(Item);
        }
    }

    public sealed class GuiRepositoryItemDelete : INwnStruct
    {
        [NwnField("item_id")] public uint ItemId { get; set; }

        public void Read(NwnReader r) => ItemId = r.ReadObjectId();
        public void Write(NwnWriter w) => w.WriteObjectId(ItemId);
    }

    public sealed class GuiRepositoryItemUpdate : INwnStruct
    {
        [NwnField("item_id")] public uint ItemId { get; set; }
        [NwnField("stack_size")] public uint StackSize { get; set; }
        [NwnField("cost")] public uint Cost { get; set; }

        public void Read(NwnReader r)
        {
            ItemId = r.ReadObjectId();
            StackSize = r.ReadDword();
            Cost = r.ReadDword();
        }

        public void Write(NwnWriter w)
        {
            w.WriteObjectId(ItemId);
            w.WriteDword(StackSize);
            w.WriteDword(Cost);
        }
    }

    /// <summary>
    /// Same three fields as GuiRepoItemMoveShape, in the same order.
    /// </summary>
    public sealed class GuiRepositoryItemMove : INwnStruct
    {
        [NwnField("x")] public byte X { get; set; }
        [NwnField("y")] public byte Y { get; set; }
        [NwnField("item_id")] public uint ItemId { get; set; }

        public void Read(NwnReader r)
        {
            X = r.ReadByte();
            Y = r.ReadByte();
            ItemId = r.ReadObjectId();
        }

        public void Write(NwnWriter w)
        {
            w.WriteByte(X);
            w.WriteByte(Y);
            w.WriteObjectId(ItemId);
        }
    }

    /// <summary>
    /// A single byte, so the page count ranges from 0 to 255.
    /// </summary>
    public sealed class GuiContainerPages : INwnStruct
    {
        [NwnField("num_pages")] public byte NumPages { get; set; }

        public void Read(NwnReader r) => NumPages = r.ReadByte();
        public void Write(NwnWriter w) => w.WriteByte(NumPages);
    }

    /// <summary>
    /// Same layout as the other add messages; only the class differs.
    /// </summary>
    public sealed class GuiContainerItemAdd : INwnStruct
    {
        [NwnField("x")] public byte X { get; set; }
        [NwnField("y")] public byte Y { get; set; }
        [NwnField("item_id")] public uint ItemId { get; set; }
        [NwnField("item")] public GameObjUpdateAppearanceMessages.ItemAppearanceAndProps Item { get; set; } = new();

        public void Read(NwnReader r)
        {
            X = r.ReadByte();
            Y = r.ReadByte();
            ItemId = r.ReadObjectId();
            Item = r.ReadStruct<GameObjUpdateAppearanceMessages.ItemAppearanceAndProps>();
        }

        public void Write(NwnWriter w)
        {
            w.WriteByte(X);
            w.WriteByte(Y);
            w.WriteObjectId(ItemId);
            w.WriteStruct(Item);
        }
    }

    public sealed class GuiContainerItemDelete : INwnStruct
    {
        [NwnField("item_id")] public uint ItemId { get; set; }

        public void Read(NwnReader r) => ItemId = r.ReadObjectId();
        public void Write(NwnWriter w) => w.WriteObjectId(ItemId);
    }

    public sealed class GuiContainerItemUpdate : INwnStruct
    {
        [NwnField("item_id")] public uint ItemId { get; set; }
        [NwnField("stack_size")] public uint StackSize { get; set; }
        [NwnField("cost")] public uint Cost { get; set; }

        public void Read(NwnReader r)
        {
            ItemId = r.ReadObjectId();
            StackSize = r.ReadDword();
            Cost = r.ReadDword();
        }

        public void Write(NwnWriter w)
        {
            w.WriteObjectId(ItemId);
            w.WriteDword(StackSize);
            w.WriteDword(Cost);
        }
    }

    public sealed class GuiContainerItemMove : INwnStruct
    {
        [NwnField("x")] public byte X { get; set; }
        [NwnField("y")] public byte Y { get; set; }
        [NwnField("item_id")] public uint ItemId { get; set; }

        public void Read(NwnReader r)
        {
            X = r.ReadByte();
            Y = r.ReadByte();
            ItemId = r.ReadObjectId();
        }

        public void Write(NwnWriter w)
        {
            w.WriteByte(X);
            w.WriteByte(Y);
            w.WriteObjectId(ItemId);
        }
    }

    /// <summary>
    /// Two bytes in a fixed order: the panel count first, then the current page.
    /// </summary>
    public sealed class GuiStorePages : INwnStruct
    {
        [NwnField("num_panels")] public byte NumPanels { get; set; }
        [NwnField("current_page")] public byte CurrentPage { get; set; }

        public void Read(NwnReader r)
        {
            NumPanels = r.ReadByte();
            CurrentPage = r.ReadByte();
        }

        public void Write(NwnWriter w)
        {
            w.WriteByte(NumPanels);
            w.WriteByte(CurrentPage);
        }
    }

    /// <summary>
    /// Same layout as the move messages: two position bytes, then the object id.
    /// </summary>
    public sealed class GuiStoreReposition : INwnStruct
    {
        [NwnField("x")] public byte X { get; set; }
        [NwnField("y")] public byte Y { get; set; }
        [NwnField("item_id")] public uint ItemId { get; set; }

        public void Read(NwnReader r)
        {
            X = r.ReadByte();
            Y = r.ReadByte();
            ItemId = r.ReadObjectId();
        }

        public void Write(NwnWriter w)
        {
            w.WriteByte(X);
            w.WriteByte(Y);
            w.WriteObjectId(ItemId);
        }
    }

    public sealed class GuiStoreItemAdd : INwnStruct
    {
        [NwnField("x")] public byte X { get; set; }
        [NwnField("y")] public byte Y { get; set; }
        [NwnField("item_id")] public uint ItemId { get; set; }
        [NwnField("item")] public GameObjUpdateAppearanceMessages.ItemAppearanceAndProps Item { get; set; } = new();

        public void Read(NwnReader r)
        {
            X = r.ReadByte();
            Y = r.ReadByte();
            ItemId = r.ReadObjectId();
            Item = r.ReadStruct<GameObjUpdateAppearanceMessages.ItemAppearanceAndProps>();
        }

        public void Write(NwnWriter w)
        {
            w.WriteByte(X);
            w.WriteByte(Y);
            w.WriteObjectId(ItemId);
            w.WriteStruct(Item);
        }
    }

    public sealed class GuiStoreItemDelete : INwnStruct
    {
        [NwnField("item_id")] public uint ItemId { get; set; }

        public void Read(NwnReader r) => ItemId = r.ReadObjectId();
        public void Write(NwnWriter w) => w.WriteObjectId(ItemId);
    }

    /// <summary>QuickbarButtonUpdate (one button).</summary>
    public sealed class QuickbarButtonUpdate : INwnStruct
    {
        /// <summary>
        /// Wire order is button index, object type, object id, property index, then the use count
        /// as a word. This class is also the element type of GuiQuickbarUseCount.
        /// </summary>
        [NwnField("button_index")] public byte ButtonIndex { get; set; }
        [NwnField("object_type")] public byte ObjectType { get; set; }
        [NwnField("item_id")] public uint ItemId { get; set; }
        [NwnField("property_index")] public byte PropertyIndex { get; set; }
        [NwnField("uses")] public ushort Uses { get; set; }

        public void Read(NwnReader r)
        {
            ButtonIndex = r.ReadByte();
            ObjectType = r.ReadByte();
            ItemId = r.ReadObjectId();
            PropertyIndex = r.ReadByte();
            Uses = r.ReadWord();
        }

        public void Write(NwnWriter w)
        {
            w.WriteByte(ButtonIndex);
            w.WriteByte(ObjectType);
            w.WriteObjectId(ItemId);
            w.WriteByte(PropertyIndex);
            w.WriteWord(Uses);
        }
    }

    public sealed class GuiQuickbarUseCount : INwnStruct
    {
        /// <summary>
        /// Starts empty, so Write on a fresh object sends a zero count.
        /// </summary>
        [NwnField("buttons")] public List<QuickbarButtonUpdate> Buttons { get; set; } = new();

        public void Read(NwnReader r)
        {
            // The count is framed as a Byte wire type, and Write uses the same type, so the two
            // widths must stay matched. Math.Max guards the list capacity because List throws on a
            // negative capacity; a negative n also skips the loop, which leaves an empty list.
            int n = (int)r.ReadInteger(NwnWireType.Byte);
            var list = new List<QuickbarButtonUpdate>(System.Math.Max(0, n));
            for (int i = 0; i < n; i++)
            {
                var b = r.ReadStruct<QuickbarButtonUpdate>();
                list.Add(b);
            }
            // Buttons is assigned only after every element has been read, so a read that throws
            // midway leaves the previous list in place.
            Buttons = list;
        }

        public void Write(NwnWriter w)
        {
            // Each button is written through WriteStruct, so its own Write decides its layout; an
            // empty list sends just the zero count.
            w.WriteInteger(NwnWireType.Byte, Buttons.Count);
            foreach (var b in Buttons) w.WriteStruct(b);
        }
    }

    /// <summary>
    /// Bit positions match the literal shifts tested in GuiCharacterSheet. The enum is long-based,
    /// but GuiCharacterSheet reads and writes the mask with NwnWireType.Dword, and every defined
    /// bit is below 16.
    /// </summary>
    [System.Flags]
    public enum CharacterSheetFlags : long
    {
        /// <summary>
        /// Each member is a distinct single bit, so any set of them can be OR-ed into one mask.
        /// </summary>
        Abilities = 1L << 0,
        Fortsave = 1L << 1,
        Willsave = 1L << 2,
        Reflexsave = 1L << 3,
        Currentxp = 1L << 4,
        Baseattack = 1L << 5,
        CombatInformation = 1L << 6,
        Skills = 1L << 7,
        Effecticons = 1L << 8,
        Feats = 1L << 9,
        Ac = 1L << 10,
        Hitpoints = 1L << 11,
        NegativeLevel = 1L << 12,
        BaseFortsave = 1L << 13,
        BaseWillsave = 1L << 14,
        /// <summary>
        /// The highest defined bit. The base saves (bits 13 to 15) come after NegativeLevel in bit
        /// order, but on the wire they come straight after the plain saves.
        /// </summary>
        BaseReflexsave = 1L << 15,
    }

    /// <summary>CharSheetAbilities, inline ranges = ability scores.</summary>
    public sealed class CharSheetAbilities : INwnStruct
    {
        /// <summary>
        /// Six unsigned stat bytes come first, then six signed bonus values, then six signed base
        /// values, then DexAcMod. Each group runs in the order str, dex, con, int, wis, cha.
        /// </summary>
        [NwnField("str_stat")] public byte StrStat { get; set; }
        [NwnField("dex_stat")] public byte DexStat { get; set; }
        [NwnField("con_stat")] public byte ConStat { get; set; }
        [NwnField("int_stat")] public byte IntStat { get; set; }
        [NwnField("wis_stat")] public byte WisStat { get; set; }
        [NwnField("cha_stat")] public byte ChaStat { get; set; }
        [NwnField("str_bonus")] public sbyte StrBonus { get; set; }
        [NwnField("dex_bonus")] public sbyte DexBonus { get; set; }
        [NwnField("con_bonus")] public sbyte ConBonus { get; set; }
        [NwnField("int_bonus")] public sbyte IntBonus { get; set; }
        [NwnField("wis_bonus")] public sbyte WisBonus { get; set; }
        [NwnField("cha_bonus")] public sbyte ChaBonus { get; set; }
        [NwnField("str_base")] public sbyte StrBase { get; set; }
        [NwnField("dex_base")] public sbyte DexBase { get; set; }
        [NwnField("con_base")] public sbyte ConBase { get; set; }
        [NwnField("int_base")] public sbyte IntBase { get; set; }
        [NwnField("wis_base")] public sbyte WisBase { get; set; }
        [NwnField("cha_base")] public sbyte ChaBase { get; set; }
        [NwnField("dex_ac_mod")] public sbyte DexAcMod { get; set; }

        public void Read(NwnReader r)
        {
            StrStat = r.ReadByte();
            DexStat = r.ReadByte();
            ConStat = r.ReadByte();
            IntStat = r.ReadByte();
            WisStat = r.ReadByte();
            ChaStat = r.ReadByte();
            // ReadChar returns sbyte, so these fields hold -128 to 127 while the stat bytes hold 0
            // to 255; swapping a Char call for a Byte call changes how the same wire value is
            // interpreted.
            StrBonus = r.ReadChar();
            DexBonus = r.ReadChar();
            ConBonus = r.ReadChar();
            IntBonus = r.ReadChar();
            WisBonus = r.ReadChar();
            ChaBonus = r.ReadChar();
            StrBase = r.ReadChar();
            DexBase = r.ReadChar();
            ConBase = r.ReadChar();
            IntBase = r.ReadChar();
            WisBase = r.ReadChar();
            ChaBase = r.ReadChar();
            DexAcMod = r.ReadChar();
        }

        public void Write(NwnWriter w)
        {
            w.WriteByte(StrStat);
            w.WriteByte(DexStat);
            w.WriteByte(ConStat);
            w.WriteByte(IntStat);
            w.WriteByte(WisStat);
            w.WriteByte(ChaStat);
            w.WriteChar(StrBonus);
            w.WriteChar(DexBonus);
            w.WriteChar(ConBonus);
            w.WriteChar(IntBonus);
            w.WriteChar(WisBonus);
            w.WriteChar(ChaBonus);
            w.WriteChar(StrBase);
            w.WriteChar(DexBase);
            w.WriteChar(ConBase);
            w.WriteChar(IntBase);
            w.WriteChar(WisBase);
            w.WriteChar(ChaBase);
            w.WriteChar(DexAcMod);
        }
    }

    /// <summary>CharSheetBaseAttack, inline base_attack.</summary>
    public sealed class CharSheetBaseAttack : INwnStruct
    {
        /// <summary>
        /// UseMonkTables is sent as a bool directly after the base attack byte.
        /// </summary>
        [NwnField("base_attack")] public byte BaseAttack { get; set; }
        [NwnField("use_monk_tables")] public bool UseMonkTables { get; set; }

        public void Read(NwnReader r)
        {
            BaseAttack = r.ReadByte();
            UseMonkTables = r.ReadBool();
        }

        public void Write(NwnWriter w)
        {
            w.WriteByte(BaseAttack);
            w.WriteBool(UseMonkTables);
        }
    }

    /// <summary>CharSheetHitPoints, inline hit_points.</summary>
    public sealed class CharSheetHitPoints : INwnStruct
    {
        [NwnField("current_hp")] public short CurrentHp { get; set; }
        [NwnField("max_hp")] public short MaxHp { get; set; }

        public void Read(NwnReader r)
        {
            // Current value first, then the maximum, each a signed short, so a current value below
            // zero round-trips.
            CurrentHp = r.ReadShort();
            MaxHp = r.ReadShort();
        }

        public void Write(NwnWriter w)
        {
            w.WriteShort(CurrentHp);
            w.WriteShort(MaxHp);
        }
    }

    /// <summary>CharSheetFeats, inline feats.</summary>
    public sealed class CharSheetFeats : INwnStruct
    {
        [NwnField("feats")] public List<ushort> Feats { get; set; } = new();
        [NwnField("bonus_feats")] public List<ushort> BonusFeats { get; set; } = new();

        public void Read(NwnReader r)
        {
            // Two Word-counted lists follow one another: the feat list, then the bonus feat list,
            // each entry a word. For feats [1, 2] and no bonus feats, the wire holds count 2,
            // words 1 and 2, then count 0.
            int n = (int)r.ReadInteger(NwnWireType.Word);
            var list = new List<ushort>(System.Math.Max(0, n));
            for (int i = 0; i < n; i++)
            {
                ushort v = r.ReadWord();
                list.Add(v);
            }
            // Each list property is replaced only after all of its entries have been read.
            Feats = list;

            int n2 = (int)r.ReadInteger(NwnWireType.Word);
            var list2 = new List<ushort>(System.Math.Max(0, n2));
            for (int i = 0; i < n2; i++)
            {
                ushort v = r.ReadWord();
                list2.Add(v);
            }
            BonusFeats = list2;
        }

        public void Write(NwnWriter w)
        {
            // Each count is written immediately before its own list, matching the interleaving in
            // Read.
            w.WriteInteger(NwnWireType.Word, Feats.Count);
            foreach (var v in Feats) w.WriteWord(v);
            w.WriteInteger(NwnWireType.Word, BonusFeats.Count);
            foreach (var v in BonusFeats) w.WriteWord(v);
        }
    }

    /// <summary>CharSheetNegativeLevels, inline negative_levels.</summary>
    public sealed class CharSheetNegativeLevels : INwnStruct
    {
        [NwnField("levels")] public List<byte> Levels { get; set; } = new();

        public void Read(NwnReader r)
        {
            // The count uses NwnWireType.Byte, as in GuiQuickbarUseCount, and each level is one
            // unsigned byte.
            int n = (int)r.ReadInteger(NwnWireType.Byte);
            var list = new List<byte>(System.Math.Max(0, n));
            for (int i = 0; i < n; i++)
            {
                byte v = r.ReadByte();
                list.Add(v);
            }
            Levels = list;
        }

        public void Write(NwnWriter w)
        {
            w.WriteInteger(NwnWireType.Byte, Levels.Count);
            foreach (var v in Levels) w.WriteByte(v);
        }
    }

    /// <summary>AttackMod, inline_forward.</summary>
    public sealed class AttackMod : INwnStruct
    {
        /// <summary>
        /// Modifier and WeaponWield are always present. Each versus field is preceded by its own
        /// presence bool and is read only when that bool is true; otherwise it stays null.
        /// </summary>
        [NwnField("modifier")] public sbyte Modifier { get; set; }
        [NwnField("weapon_wield")] public byte WeaponWield { get; set; }
        [NwnField("versus_race")] public byte? VersusRace { get; set; }
        [NwnField("versus_lawchaos")] public byte? VersusLawchaos { get; set; }
        [NwnField("versus_goodevil")] public byte? VersusGoodevil { get; set; }

        public void Read(NwnReader r)
        {
            Modifier = r.ReadChar();
            // The widths passed as bits are 3 for WeaponWield and VersusGoodevil, 2 for
            // VersusLawchaos and none for VersusRace, and Write repeats them. Changing one side
            // alone shifts every later field.
            WeaponWield = r.ReadByte(bits: 3);
            // When a presence bool is false, nothing more is read for that field, so the next bool
            // follows directly.
            VersusRace = r.ReadBool() ? r.ReadByte() : (byte?)null;
            VersusLawchaos = r.ReadBool() ? r.ReadByte(bits: 2) : (byte?)null;
            VersusGoodevil = r.ReadBool() ? r.ReadByte(bits: 3) : (byte?)null;
        }

        public void Write(NwnWriter w)
        {
            w.WriteChar(Modifier);
            w.WriteByte(WeaponWield, bits: 3);
            // The presence bool comes from NwnCond.Truthy of the nullable rather than from
            // HasValue, so that helper decides which values count as present. An absent value
            // writes only the bool.
            bool hasVR = NwnCond.Truthy(VersusRace);
            w.WriteBool(hasVR);
            if (hasVR) w.WriteByte(VersusRace.GetValueOrDefault());
            bool hasVL = NwnCond.Truthy(VersusLawchaos);
            w.WriteBool(hasVL);
            if (hasVL) w.WriteByte(VersusLawchaos.GetValueOrDefault(), bits: 2);
            bool hasVG = NwnCond.Truthy(VersusGoodevil);
            w.WriteBool(hasVG);
            if (hasVG) w.WriteByte(VersusGoodevil.GetValueOrDefault(), bits: 3);
        }
    }

    /// <summary>CombatMod, inline_forward. Same shape as AttackMod plus modifier_type.</summary>
    public sealed class CombatMod : INwnStruct
    {
        /// <summary>
        /// Same wire order as AttackMod, except that ModifierType, written with bits: 5, sits
        /// between Modifier and WeaponWield.
        /// </summary>
        [NwnField("modifier")] public sbyte Modifier { get; set; }
        [NwnField("modifier_type")] public byte ModifierType { get; set; }
        [NwnField("weapon_wield")] public byte WeaponWield { get; set; }
        [NwnField("versus_race")] public byte? VersusRace { get; set; }
        [NwnField("versus_lawchaos")] public byte? VersusLawchaos { get; set; }
        [NwnField("versus_goodevil")] public byte? VersusGoodevil { get; set; }

        public void Read(NwnReader r)
        {
            Modifier = r.ReadChar();
            ModifierType = r.ReadByte(bits: 5);
            WeaponWield = r.ReadByte(bits: 3);
            // The three versus fields read exactly as in AttackMod, with the same presence bools
            // and widths.
            VersusRace = r.ReadBool() ? r.ReadByte() : (byte?)null;
            VersusLawchaos = r.ReadBool() ? r.ReadByte(bits: 2) : (byte?)null;
            VersusGoodevil = r.ReadBool() ? r.ReadByte(bits: 3) : (byte?)null;
        }

        public void Write(NwnWriter w)
        {
            w.WriteChar(Modifier);
            w.WriteByte(ModifierType, bits: 5);
            w.WriteByte(WeaponWield, bits: 3);
            bool hasVR = NwnCond.Truthy(VersusRace);
            w.WriteBool(hasVR);
            if (hasVR) w.WriteByte(VersusRace.GetValueOrDefault());
            bool hasVL = NwnCond.Truthy(VersusLawchaos);
            w.WriteBool(hasVL);
            if (hasVL) w.WriteByte(VersusLawchaos.GetValueOrDefault(), bits: 2);
            bool hasVG = NwnCond.Truthy(VersusGoodevil);
            w.WriteBool(hasVG);
            if (hasVG) w.WriteByte(VersusGoodevil.GetValueOrDefault(), bits: 3);
        }
    }

    /// <summary>CharSheetCombatInfo, inline combat_info.</summary>
    public sealed class CharSheetCombatInfo : INwnStruct
    {
        /// <summary>
        /// Each tuple holds two values read with bits: 5 and one signed byte; the tuple members are
        /// unnamed, so the code refers to them as Item1, Item2 and Item3.
        /// </summary>
        [NwnField("creature_weapons")] public List<(byte, byte, sbyte)> CreatureWeapons { get; set; } = new();
        [NwnField("num_attacks")] public byte NumAttacks { get; set; }
        [NwnField("on_hand_attack_mod")] public sbyte OnHandAttackMod { get; set; }
        [NwnField("on_hand_damage_mod")] public sbyte OnHandDamageMod { get; set; }
        /// <summary>
        /// SpellResistance is signed, while ArcaneSpellFailure and ArmorCheckPenalty are unsigned
        /// and read with narrower widths.
        /// </summary>
        [NwnField("spell_resistance")] public sbyte SpellResistance { get; set; }
        [NwnField("arcane_spell_failure")] public byte ArcaneSpellFailure { get; set; }
        [NwnField("armor_check_penalty")] public byte ArmorCheckPenalty { get; set; }
        [NwnField("unarmed_damage_dice")] public byte UnarmedDamageDice { get; set; }
        [NwnField("unarmed_damage_die")] public byte UnarmedDamageDie { get; set; }
        [NwnField("on_hand_crit_range")] public byte OnHandCritRange { get; set; }
        [NwnField("on_hand_crit_mult")] public byte OnHandCritMult { get; set; }
        [NwnField("off_hand_equipped")] public bool OffHandEquipped { get; set; }
        /// <summary>
        /// These four off-hand fields are null unless OffHandEquipped is set, and Read assigns null
        /// explicitly, so values from an earlier read do not linger when the object is reused.
        /// </summary>
        [NwnField("off_hand_attack_mod")] public sbyte? OffHandAttackMod { get; set; }
        [NwnField("off_hand_damage_mod")] public sbyte? OffHandDamageMod { get; set; }
        [NwnField("off_hand_crit_range")] public byte? OffHandCritRange { get; set; }
        [NwnField("off_hand_crit_mult")] public byte? OffHandCritMult { get; set; }
        [NwnField("attack_mods")] public List<AttackMod> AttackMods { get; set; } = new();
        [NwnField("damage_mods")] public List<CombatMod> DamageMods { get; set; } = new();

        public void Read(NwnReader r)
        {
            // The widths here (3, 7, 5, 5, 5, and later 4 and 3) must match the widths in Write
            // one for one.
            NumAttacks = r.ReadByte(bits: 3);
            OnHandAttackMod = r.ReadChar();
            OnHandDamageMod = r.ReadChar();
            SpellResistance = r.ReadChar();
            ArcaneSpellFailure = r.ReadByte(bits: 7);
            ArmorCheckPenalty = r.ReadByte(bits: 5);
            UnarmedDamageDice = r.ReadByte(bits: 5);
            UnarmedDamageDie = r.ReadByte(bits: 5);

            // Each of the three fixed tuples is two bits: 5 values followed by a signed byte, in
            // that order.
            int count = 3;
            var list = new List<(byte, byte, sbyte)>(System.Math.Max(0, count));
            for (int i = 0; i < count; i++)
            {
                byte a = r.ReadByte(bits: 5);
                byte b = r.ReadByte(bits: 5);
                sbyte c = r.ReadChar();
                (byte, byte, sbyte) t = new (a, b, c);
                list.Add(t);
            }
            CreatureWeapons = list;

            OnHandCritRange = r.ReadByte(bits: 4);
            OnHandCritMult = r.ReadByte(bits: 3);
            // OffHandEquipped is a plain bool on the wire, read before any off-hand value.
            OffHandEquipped = r.ReadBool();
            // Every off-hand field is gated by the same test on OffHandEquipped, so either all
            // four are read in order or none are; when none are read, all four end as null.
            if (NwnCond.L(OffHandEquipped) == 1L) OffHandAttackMod = r.ReadChar(); else OffHandAttackMod = null;
            if (NwnCond.L(OffHandEquipped) == 1L) OffHandDamageMod = r.ReadChar(); else OffHandDamageMod = null;
            if (NwnCond.L(OffHandEquipped) == 1L) OffHandCritRange = r.ReadByte(bits: 4); else OffHandCritRange = null;
            if (NwnCond.L(OffHandEquipped) == 1L) OffHandCritMult = r.ReadByte(bits: 3); else OffHandCritMult = null;
            {
                // The braces scope n and list2, so the damage block below can reuse the names.
                // Attack mods and then damage mods each take a Byte count followed by that many
                // structs; CombatMod entries carry the extra ModifierType field.
                int n = (int)r.ReadInteger(NwnWireType.Byte);
                var list2 = new List<AttackMod>(System.Math.Max(0, n));
                for (int i = 0; i < n; i++)
                {
                    var s = r.ReadStruct<AttackMod>();
                    list2.Add(s);
                }
                AttackMods = list2;
            }
            {
                int n = (int)r.ReadInteger(NwnWireType.Byte);
                var list2 = new List<CombatMod>(System.Math.Max(0, n));
                for (int i = 0; i < n; i++)
                {
                    var s = r.ReadStruct<CombatMod>();
                    list2.Add(s);
                }
                DamageMods = list2;
            }
        }

        public void Write(NwnWriter w)
        {
            // Mirrors Read field by field, with the same bits widths.
            w.WriteByte(NumAttacks, bits: 3);
            w.WriteChar(OnHandAttackMod);
            w.WriteChar(OnHandDamageMod);
            w.WriteChar(SpellResistance);
            w.WriteByte(ArcaneSpellFailure, bits: 7);
            w.WriteByte(ArmorCheckPenalty, bits: 5);
            w.WriteByte(UnarmedDamageDice, bits: 5);
            w.WriteByte(UnarmedDamageDie, bits: 5);

            // No count is written for creature weapons, and the reader always takes exactly three
            // entries. Exactly three tuples are written: missing ones go out as zero and any beyond
            // the third are left out, so no field after it shifts for the reader.
            for (int i = 0; i < 3; i++)
            {
                // An entry past the end of the list becomes default, which is (0, 0, 0).
                var t = i < CreatureWeapons.Count ? CreatureWeapons[i] : default;
                w.WriteByte(t.Item1, bits: 5);
                w.WriteByte(t.Item2, bits: 5);
                w.WriteChar(t.Item3);
            }

            w.WriteByte(OnHandCritRange, bits: 4);
            w.WriteByte(OnHandCritMult, bits: 3);
            w.WriteBool(OffHandEquipped);
            // Write tests the same OffHandEquipped condition as Read. Off-hand values set while
            // OffHandEquipped is false are not sent, and null values sent while it is true go out
            // as zero.
            if (NwnCond.L(OffHandEquipped) == 1L) w.WriteChar(OffHandAttackMod.GetValueOrDefault());
            if (NwnCond.L(OffHandEquipped) == 1L) w.WriteChar(OffHandDamageMod.GetValueOrDefault());
            if (NwnCond.L(OffHandEquipped) == 1L) w.WriteByte(OffHandCritRange.GetValueOrDefault(), bits: 4);
            if (NwnCond.L(OffHandEquipped) == 1L) w.WriteByte(OffHandCritMult.GetValueOrDefault(), bits: 3);
            // Both mod lists go out as a Byte count followed by the structs, attack mods before
            // damage mods.
            w.WriteInteger(NwnWireType.Byte, AttackMods.Count);
            foreach (var s in AttackMods) w.WriteStruct(s);
            w.WriteInteger(NwnWireType.Byte, DamageMods.Count);
            foreach (var s in DamageMods) w.WriteStruct(s);
        }
    }

    /// <summary>CharSheetSkills, inline skills. Sparse array indexed by skill id against 2DA count.</summary>
    public sealed class CharSheetSkills : INwnStruct
    {
        /// <summary>
        /// One slot per row of the skills 2DA; a null slot means that skill's bit in the mask was
        /// clear.
        /// </summary>
        [NwnField("ranks")] public List<(sbyte Ranks, bool Untrained)?> Ranks { get; set; } = new();

        public void Read(NwnReader r)
        {
            // The mask is a dword, and the list length comes from the reader's context row count
            // for "skills" rather than from the wire, so reader and writer must see the same row
            // count. For mask 5 with four rows, the list becomes [entry, null, entry, null], and
            // only the two entries consume bytes.
            ulong mask = (ulong)r.ReadInteger(NwnWireType.Dword);
            int skills = r.Context.TwoDARowCount("skills");
            var list = new List<(sbyte Ranks, bool Untrained)?>(System.Math.Max(0, skills));
            for (int i = 0; i < skills; i++)
            {
                // A set bit i means a signed rank followed by an Untrained bool comes next. The i
                // >= 64 test comes first because a C# ulong shift by 64 or more wraps its count
                // and would test a low bit again.
                if (i >= 64 || (mask >> i & 1ul) == 0) { list.Add(null); continue; }
                (sbyte, bool) s = (r.ReadChar(), r.ReadBool());
                list.Add(s);
            }
            Ranks = list;
        }

        public void Write(NwnWriter w)
        {
            // Write walks the list only up to the smaller of the row count and Ranks.Count, so
            // surplus list entries are neither flagged nor written.
            int skills = w.Context.TwoDARowCount("skills");
            ulong mask = 0;
            // A mask bit can be set only for an index below the 2DA row count, below the list
            // length and below 32. A null entry leaves its bit clear.
            for (int i = 0; i < skills && i < Ranks.Count && i < 32; i++)
                if (Ranks[i] != null) mask |= 1ul << i;
            // The mask is widened to long only to fit WriteInteger's parameter; Read casts it back
            // to ulong.
            w.WriteInteger(NwnWireType.Dword, (long)mask);
            for (int i = 0; i < skills && i < Ranks.Count; i++)
            {
                // Repeats the conditions that built the mask, so exactly the flagged entries
                // follow it, in index order.
                if (i >= 32 || Ranks[i] == null) continue;
                var s = Ranks[i]!.Value;
                w.WriteChar(s.Ranks);
                w.WriteBool(s.Untrained);
            }
        }
    }

    /// <summary>
    /// GuiCharacterSheet, selected-char snapshot.
    /// Fields are gated by a CharacterSheetFlags mask.
    /// </summary>
    public sealed class GuiCharacterSheet : INwnStruct
    {
        /// <summary>
        /// The object id leads the payload, and Flags, which follows it, decides which of the
        /// nullable properties below are read or written; a property whose bit is clear is null
        /// after Read.
        /// </summary>
        [NwnField("object_id")] public uint ObjectId { get; set; }
        [NwnField("flags")] public CharacterSheetFlags Flags { get; set; }
        [NwnField("abilities")] public CharSheetAbilities? Abilities { get; set; }
        [NwnField("fort_save")] public sbyte? FortSave { get; set; }
        [NwnField("will_save")] public sbyte? WillSave { get; set; }
        [NwnField("reflex_save")] public sbyte? ReflexSave { get; set; }
        [NwnField("base_fort_save")] public sbyte? BaseFortSave { get; set; }
        [NwnField("base_will_save")] public sbyte? BaseWillSave { get; set; }
        [NwnField("base_reflex_save")] public sbyte? BaseReflexSave { get; set; }
        [NwnField("experience")] public uint? Experience { get; set; }
        [NwnField("base_attack")] public CharSheetBaseAttack? BaseAttack { get; set; }
        [NwnField("combat_info")] public CharSheetCombatInfo? CombatInfo { get; set; }
        [NwnField("ac")] public short? Ac { get; set; }
        [NwnField("hit_points")] public CharSheetHitPoints? HitPoints { get; set; }
        [NwnField("skills")] public CharSheetSkills? Skills { get; set; }
        [NwnField("effect_icons")] public GameObjUpdatePlayerinfoMessages.EffectIconsUpdate? EffectIcons { get; set; }
        [NwnField("feats")] public CharSheetFeats? Feats { get; set; }
        [NwnField("negative_levels")] public CharSheetNegativeLevels? NegativeLevels { get; set; }

        public void Read(NwnReader r)
        {
            // Object id first, then the flags dword; every read after these two depends on Flags.
            ObjectId = r.ReadObjectId();
            Flags = (CharacterSheetFlags)r.ReadInteger(NwnWireType.Dword);
            // Tests use the literal shifts of CharacterSheetFlags, but wire order is not bit
            // order: bits 0 to 3, then 13 to 15, then 4, 5, 6, 10, 11, 7, 8, 9 and 12. Write
            // follows the same order, so a new field goes at its wire position, not its bit
            // position.
            if (NwnCond.Flag(Flags, 1L << 0)) Abilities = r.ReadStruct<CharSheetAbilities>(); else Abilities = null;
            if (NwnCond.Flag(Flags, 1L << 1)) FortSave = r.ReadChar(); else FortSave = null;
            if (NwnCond.Flag(Flags, 1L << 2)) WillSave = r.ReadChar(); else WillSave = null;
            if (NwnCond.Flag(Flags, 1L << 3)) ReflexSave = r.ReadChar(); else ReflexSave = null;
            if (NwnCond.Flag(Flags, 1L << 13)) BaseFortSave = r.ReadChar(); else BaseFortSave = null;
            if (NwnCond.Flag(Flags, 1L << 14)) BaseWillSave = r.ReadChar(); else BaseWillSave = null;
            if (NwnCond.Flag(Flags, 1L << 15)) BaseReflexSave = r.ReadChar(); else BaseReflexSave = null;
            // Experience is the only dword in the chain; each save value is a single signed byte.
            if (NwnCond.Flag(Flags, 1L << 4)) Experience = r.ReadDword(); else Experience = null;
            if (NwnCond.Flag(Flags, 1L << 5)) BaseAttack = r.ReadStruct<CharSheetBaseAttack>(); else BaseAttack = null;
            if (NwnCond.Flag(Flags, 1L << 6)) CombatInfo = r.ReadStruct<CharSheetCombatInfo>(); else CombatInfo = null;
            if (NwnCond.Flag(Flags, 1L << 10)) Ac = r.ReadShort(); else Ac = null;
            if (NwnCond.Flag(Flags, 1L << 11)) HitPoints = r.ReadStruct<CharSheetHitPoints>(); else HitPoints = null;
            if (NwnCond.Flag(Flags, 1L << 7)) Skills = r.ReadStruct<CharSheetSkills>(); else Skills = null;
            // The effect icons struct is defined in GameObjUpdatePlayerinfoMessages, so its layout
            // is set there.
            if (NwnCond.Flag(Flags, 1L << 8)) EffectIcons = r.ReadStruct<GameObjUpdatePlayerinfoMessages.EffectIconsUpdate>(); else EffectIcons = null;
            if (NwnCond.Flag(Flags, 1L << 9)) Feats = r.ReadStruct<CharSheetFeats>(); else Feats = null;
            // NegativeLevels is read last, so whenever bit 12 is set it is the final field of the
            // message.
            if (NwnCond.Flag(Flags, 1L << 12)) NegativeLevels = r.ReadStruct<CharSheetNegativeLevels>(); else NegativeLevels = null;
        }

        public void Write(NwnWriter w)
        {
            w.WriteObjectId(ObjectId);
            // Flags is cast to long for WriteInteger with the Dword wire type, matching the read.
            w.WriteInteger(NwnWireType.Dword, (long)Flags);
            // For a set bit, struct properties must be non-null because they are passed with the
            // null-forgiving operator, while value properties fall back to zero through
            // GetValueOrDefault. For Flags 0x803 (Abilities, Fortsave, Hitpoints), the body holds
            // the abilities struct, one signed byte, then the hit points struct.
            if (NwnCond.Flag(Flags, 1L << 0)) w.WriteStruct(Abilities!);
            if (NwnCond.Flag(Flags, 1L << 1)) w.WriteChar(FortSave.GetValueOrDefault());
            if (NwnCond.Flag(Flags, 1L << 2)) w.WriteChar(WillSave.GetValueOrDefault());
            if (NwnCond.Flag(Flags, 1L << 3)) w.WriteChar(ReflexSave.GetValueOrDefault());
            if (NwnCond.Flag(Flags, 1L << 13)) w.WriteChar(BaseFortSave.GetValueOrDefault());
            if (NwnCond.Flag(Flags, 1L << 14)) w.WriteChar(BaseWillSave.GetValueOrDefault());
            if (NwnCond.Flag(Flags, 1L << 15)) w.WriteChar(BaseReflexSave.GetValueOrDefault());
            if (NwnCond.Flag(Flags, 1L << 4)) w.WriteDword(Experience.GetValueOrDefault());
            if (NwnCond.Flag(Flags, 1L << 5)) w.WriteStruct(BaseAttack!);
            if (NwnCond.Flag(Flags, 1L << 6)) w.WriteStruct(CombatInfo!);
            if (NwnCond.Flag(Flags, 1L << 10)) w.WriteShort(Ac.GetValueOrDefault());
            if (NwnCond.Flag(Flags, 1L << 11)) w.WriteStruct(HitPoints!);
            if (NwnCond.Flag(Flags, 1L << 7)) w.WriteStruct(Skills!);
            if (NwnCond.Flag(Flags, 1L << 8)) w.WriteStruct(EffectIcons!);
            if (NwnCond.Flag(Flags, 1L << 9)) w.WriteStruct(Feats!);
            if (NwnCond.Flag(Flags, 1L << 12)) w.WriteStruct(NegativeLevels!);
        }
    }
}
