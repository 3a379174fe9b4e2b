/*
 * Turns saved GFF structs back into live world objects, and turns doors, waypoints, triggers,
 * stores, sounds, encounters and areas into GFF structs. It also holds the low-level helpers that
 * write runtime values into GFF fields. Loading dispatches on the file-type string: items,
 * creatures and placeables are built here, and every other kind goes through DeserializePlaced.
 * Each load path registers the object, claims its saved UUID, and then either places it in an area
 * or keeps it in limbo. Writing starts from a copy of the object's template or from a fresh root
 * struct. Sync, SyncFloat, Str and Wide change only fields that differ, and add an absent field
 * only when its value leaves the read default. Each writer ends with WriteCommon.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Areas;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using WelleDex.Game.SaveGames;
using WelleDex.Game.WorldObjects;

namespace WelleDex.Game.Persistence;

// [Game] Behaviour models
public static partial class ObjectSerializer
{
    /// <summary>
    /// Builds one object from a GFF struct, keyed by its trimmed upper-case type. Returns null in
    /// these cases: the item's base item is out of range, a non-item has no area and limbo is
    /// false, a placeable has no world loader, or a limbo-less load of another type has no area.
    /// </summary>
    private static GameObject? DeserializeObject(World world, GffStruct s, string type, Location at, GameObject? owner
        , bool loadObjectState, bool limbo = false)
    {
        Area? area = world.Get(at.Area) as Area;
        // Location facing is held in degrees and objects take radians, so 180 becomes π and 90
        // becomes about 1.5708.
        float facing = at.FacingDegrees * MathF.PI / 180;
        switch (type)
        {
            case "UTI":
            {
                // The -1 default makes a missing BaseItem fail the check. The upper bound is the
                // row count of the baseitems 2DA, so an index equal to RowCount is rejected too.
                long baseItem = s.GetInt("BaseItem", -1);
                if (baseItem < 0 || baseItem >= world.Resources.TwoDA("baseitems").RowCount) return null;
                Item item = world.Items.FromTemplate(s);
                FixItem(world, item);
                world.Register(item);
                // GiveItem returns false for an owner that can't hold the item, and that case
                // falls through to area placement. The acquire hook runs only after a successful
                // add.
                if (owner != null && GiveItem(world, owner, item)) { world.Inventory.Acquired(owner, item); return item; }
                if (area == null)
                {
                    // The item is already registered at this point, so without limbo it and
                    // everything it holds are destroyed rather than left orphaned.
                    if (limbo) return item;
                    DestroyItem(world, item);
                    return null;
                }
                world.AddToArea(item, area, at.Position, facing);
                return item;
            }
            case "UTC" or "BIC":
            {
                // This check runs before any template work, so a rejected creature never gets
                // registered.
                if (area == null && !limbo) return null;
                Creature c = world.Creatures.FromTemplate(s, false);
                // Every equipped and carried item gets its template locals, property tags and UUID
                // read, and records the creature as its possessor.
                foreach (Item it in c.Equipment.Values.Concat(c.Inventory))
                {
                    FixItem(world, it);
                    it.Possessor = c.Id;
                }
                // Without object state, the locals the template brought in are wiped, so the
                // instance starts with none.
                if (loadObjectState) ReadLocals(s, c.Locals);
                else ClearLocals(c.Locals);
                world.Register(c);
                foreach (Item it in c.Equipment.Values.Concat(c.Inventory)) it.Possessor = c.Id;
                ClaimUuid(world, c, s);
                if (area == null)
                {
                    // A limbo creature still fires its spawn acquire events and is queued for
                    // spawn, but no walkmesh is consulted.
                    world.Inventory.FireSpawnAcquires(c);
                    world.QueueSpawn(c);
                    return c;
                }
                Vector3 position = at.Position;
                // GroundHeight yields a nullable height. When ground is found the Z snaps to it;
                // otherwise the saved Z is kept.
                if (area.Walkmesh.GroundHeight(position.X, position.Y, position.Z, 2, false, false, false) is { } groundZ) position.Z = groundZ; // stand on the walkmesh
                world.Inventory.FireSpawnAcquires(c);
                world.AddToArea(c, area, position, facing, false, false);
                world.QueueSpawn(c);
                return c;
            }
            case "UTP":
            {
                if ((area == null && !limbo) || world.Loader is not { } loader) return null;
                // With no area the placeable is created at Vector3.Zero. The radian facing goes
                // through GameObject.BearingFor before CreatePlaceable sees it.
                Placeable p = loader.CreatePlaceable(area, s, area == null ? Vector3.Zero : at.Position, GameObject.BearingFor(facing));
                // Lock and trap values are assigned after creation, with zero defaults, so the
                // saved struct's values are the ones the placeable ends up with.
                p.OpenLockDC = (int)s.GetInt("OpenLockDC", 0);
                p.CloseLockDC = (int)s.GetInt("CloseLockDC", 0);
                p.KeyName = s.GetString("KeyName");
                p.KeyRequired = (int)s.GetInt("KeyRequired", 0);
                p.TrapFlag = (int)s.GetInt("TrapFlag", 0);
                p.TrapType = (int)s.GetInt("TrapType", 0);
                p.TrapDetectDC = (int)s.GetInt("TrapDetectDC", 0);
                p.TrapDisarmDC = (int)s.GetInt("TrapDisarmDC", 0);
                // Only AnimationState 1 loads as open; 0, 2 or any other value loads closed.
                p.IsOpen = s.GetInt("AnimationState", 0) == 1;
                if (loadObjectState) ReadLocals(s, p.Locals);
                else ClearLocals(p.Locals);
                // If CreatePlaceable already filled the inventory, that inventory is kept and
                // ItemList is not read, so items are never added twice.
                p.InventoryLoaded = true;
                if (p.Inventory.Count == 0)
                    foreach (GffStruct e in s.GetList("ItemList"))
                    {
                        // Entries that FromListEntry can't build come back null and are skipped.
                        Item? it = world.Items.FromListEntry(e);
                        if (it == null) continue;
                        FixItem(world, it);
                        world.Register(it);
                        it.Possessor = p.Id;
                        p.Inventory.Add(it);
                    }
                ClaimUuid(world, p, s);
                // A limbo placeable is returned without being added anywhere.
                if (area != null) world.AddToArea(p, area, at.Position, facing);
                return p;
            }
            default:
                // Without an area and without limbo the load fails with null. In limbo, each saved
                // coordinate defaults to 0 when its field is absent.
                if (area == null)
                    // limbo load: anchored at whatever coordinates the file carries, without an area
                    return limbo ? DeserializePlaced(world, s, type, null, new Vector3(
                        s.GetFloat("XPosition", 0), s.GetFloat("YPosition", 0), s.GetFloat("ZPosition", 0)), facing, loadObjectState) : null;
                // In an area the Location's position is used, not the struct's own position
                // fields.
                return DeserializePlaced(world, s, type, area, at.Position, facing, loadObjectState);
        }
    }

    /// <summary>Reads an item's template locals, custom property tags and persistence identity,
    /// registering it and everything it holds.</summary>
    private static void FixItem(World world, Item item)
    {
        // Runs on every item and recurses through containers, so nested contents are registered
        // and claim their UUIDs too.
        GffStruct template = item.Template;
        ReadLocals(template, item.Locals);
        List<GffStruct> templateProperties = template.GetList("PropertiesList"); // CustomTag per index survives
        // Properties pair with template entries by index, up to the shorter list. For example,
        // with 3 runtime properties and 2 entries, only the first 2 get tags.
        for (int i = 0 ; i < item.Properties.Count && i < templateProperties.Count ; i++)
        {
            string custom = templateProperties[i].GetString("CustomTag");
            // An empty CustomTag leaves the property's current tag alone.
            if (custom.Length > 0) item.Properties[i].Tag = custom;
        }
        world.Register(item);
        ClaimUuid(world, item, template);
        // Each held item records its container as possessor, after its own recursive fix.
        foreach (Item held in item.Inventory)
        {
            FixItem(world, held);
            held.Possessor = item.Id;
        }
    }

    /// <summary>Claims the persistence UUID a saved gff carries and reads its NWNX save-data
    /// section into the object.</summary>
    private static void ClaimUuid(World world, GameObject o, GffStruct s)
    {
        // A missing or empty UUID skips the claim, but the NWNX save-data field is read either
        // way.
        if (s.GetString("UUID") is { Length: > 0 } uuid) world.System<PersistenceSystem>().TryClaim(o, uuid);
        NwnxPersistence.ReadField(o, s);
    }

    /// <summary>
    /// Adds an item to an owner's inventory: a creature, a placeable with an inventory,
    /// a store or a container item. Returns false when the owner can't hold it.
    /// </summary>
    public static bool GiveItem(World world, GameObject owner, Item item)
    {
        // Cases are tried in order: creature, placeable with an inventory, store, then an item
        // whose baseitems row has a non-zero Container column.
        switch (owner)
        {
            case Creature c: c.Inventory.Add(item); break;
            case Placeable p when p.HasInventory: p.Inventory.Add(item); break;
            case Store s: s.Inventory.Add(item); break;
            // ReferenceEquals stops an item from being placed inside itself.
            case Item { } bag when !ReferenceEquals(bag, item)
                && world.Resources.TwoDA("baseitems").GetInt(bag.BaseItem, "Container") != 0:
                bag.Inventory.Add(item); break;
            default: return false;
        }
        // Possessor and the change mark are set only after one of the cases has added the item.
        item.Possessor = owner.Id;
        world.MarkChanged(owner);
        return true;
    }

    /// <summary>
    /// Destroys contents depth first, then the item itself. ToList snapshots each inventory so the
    /// loop never enumerates a list that the destroy calls may change.
    /// </summary>
    private static void DestroyItem(World world, Item item)
    {
        foreach (Item held in item.Inventory.ToList()) DestroyItem(world, held);
        world.Destroy(item);
    }

    // [Helpers] GFF-write helpers

    private static bool IsInteger(GffType t) => t is >= GffType.Byte and <= GffType.Int64;

    /// <summary>
    /// Narrows a long to the CLR type of the GFF field type. In an unchecked context an explicit
    /// cast keeps the low bits, so 300 as Byte becomes 44. Types not listed fall back to int.
    /// </summary>
    private static object Cast(GffType t, long v) => t switch
    {
        GffType.Byte => (byte)v,
        GffType.Char => (sbyte)v,
        GffType.Word => (ushort)v,
        GffType.Short => (short)v,
        GffType.DWord => (uint)v,
        GffType.Int => (int)v,
        GffType.DWord64 => (ulong)v,
        GffType.Int64 => v,
        GffType.Float => (float)v,
        GffType.Double => v,
        _ => (int)v,
    };

    /// <summary>
    /// Writes a runtime value into a GFF field, keeping the numeric type a field the entry
    /// already carries has. An absent field is added only when the value differs from
    /// its read default.
    /// </summary>
    private static void Sync(GffStruct s, string label, GffType type, long value, long readDefault)
    {
        // Sync is the core of template-preserving writes. Fields the runtime model matches are
        // left exactly as loaded.
        GffField? f = s.Field(label);
        if (f == null)
        {
            // An absent field is added only when the value differs from readDefault. A readDefault
            // of long.MinValue therefore forces the field to be written.
            if (value == readDefault) return;
            s.Fields.Add(new GffField(label, type, Cast(type, value)));
            return;
        }
        // An existing numeric field keeps its own width. For example, a template Int field stays
        // Int even when Sync is asked for Byte.
        if (IsInteger(f.Type) || f.Type is GffType.Float or GffType.Double) type = f.Type; // fields keep their own widths
        // An equal value under an unchanged type leaves the field, and its boxed value, untouched.
        if (f.Value is IConvertible cv && Convert.ToInt64(cv) == value && f.Type == type) return;
        f.Type = type;
        f.Value = Cast(type, value);
    }

    /// <summary>Writes a floating point value into an entry's own float/double field, adding a missing one only when it differs from readDefault.</summary>
    private static void SyncFloat(GffStruct s, string label, float value, float readDefault)
    {
        GffField? f = s.Field(label);
        if (f == null)
        {
            // The comparison with readDefault is exact float equality.
            if (value != readDefault) s.SetFloat(label, value);
            return;
        }
        // A Double field stays double; a field of any other type is turned into Float.
        if (f.Type == GffType.Double) f.Value = (double)value;
        else { f.Type = GffType.Float; f.Value = value; }
    }

    /// <summary>Writes a string into a field, adding an absent one only when non-empty; string fields keep their own type and a localized value stays localized.</summary>
    private static void Str(GffStruct s, string label, GffType type, string value)
    {
        GffField? f = s.Field(label);
        if (f == null)
        {
            // An empty string never creates a field.
            if (value.Length > 0) s.Fields.Add(new GffField(label, type, value));
            return;
        }
        // A localized field is replaced only when its first string differs from the value. An
        // unchanged name therefore keeps its strref and language entries.
        if (f.Value is LocString known) { if (known.FirstString != value) f.Value = new LocString(value); return; }
        // ExoString and ResRef fields keep their type; any other type is switched to the requested
        // one.
        if (f.Type is not (GffType.ExoString or GffType.ResRef))
            f.Type = type;
        f.Value = value;
    }

    /// <summary>Writes a value that may not fit a byte: past 255, or where the x-prefixed sibling exists, the full value goes into the x-prefixed word field and the byte field saturates. Otherwise the field syncs as a byte against readDefault.</summary>
    private static void Wide(GffStruct s, string label, int value, int readDefault)
    {
        // Example: value 300 writes the x-prefixed field as Word 300 and the plain field as Byte
        // 255. Value 12 with no x-sibling syncs only the byte, and skips it when absent and equal
        // to readDefault. Once the sibling exists, long.MinValue defaults keep both fields written
        // together.
        if (value > byte.MaxValue || s.Has('x' + label))
        {
            Sync(s, 'x' + label, GffType.Word, value, long.MinValue);
            Sync(s, label, GffType.Byte, Math.Min(value, byte.MaxValue), long.MinValue);
        }
        else Sync(s, label, GffType.Byte, value, readDefault);
    }

    /// <summary>
    /// Localized strings compare by content (strref plus language entries) rather than
    /// runtime reference, so a value loaded off the same strref counts as unchanged.
    /// </summary>
    private static bool SameLoc(LocString a, LocString b) => ReferenceEquals(a, b)
        || (a.StrRef == b.StrRef && a.Strings.Count == b.Strings.Count
            && a.Strings.All(kv => b.Strings.TryGetValue(kv.Key, out string? s) && s == kv.Value));

    /// <summary>
    /// Facing in radians becomes a unit orientation vector. Facing 0 gives (1, 0, 0) and facing π/2
    /// gives about (0, 1, 0).
    /// </summary>
    private static void Positioned(GffStruct s, GameObject o)
    {
        s.SetFloat("XPosition", o.Position.X);
        s.SetFloat("YPosition", o.Position.Y);
        s.SetFloat("ZPosition", o.Position.Z);
        s.SetFloat("XOrientation", MathF.Cos(o.Facing));
        s.SetFloat("YOrientation", MathF.Sin(o.Facing));
        s.SetFloat("ZOrientation", 0);
    }

    /// <summary>
    /// Each script goes through Str, so an empty script never adds a slot the struct lacks.
    /// </summary>
    private static void Scripts(GffStruct s, GameObject o)
    {
        foreach ((string label, string value) in o.Scripts) Str(s, label, GffType.ResRef, value);
    }

    /// <summary>A copy of a template as an instance's root struct, without its object id.</summary>
    private static GffStruct FromTemplate(GffStruct template)
    {
        // DeepClone keeps instance writes away from the template. The struct type becomes the root
        // value uint.MaxValue.
        GffStruct s = template.DeepClone();
        s.StructType = RootStruct;
        s.Remove("ObjectId");
        return s;
    }

    // [Helpers] Trap helpers

    /// <summary>Writes an object's trap state as GFF trap fields.</summary>
    private static void WriteTrap(GffStruct s, ITrappable t, bool flag)
    {
        // TrapFlag is written only when flag is true. The other fields always sync, with defaults
        // of 0 for type and DCs and 1 for the five Trap booleans. A struct lacking TrapActive
        // therefore gains it only for an inactive trap.
        if (flag) Sync(s, "TrapFlag", GffType.Byte, t.IsTrapped ? 1 : 0, 0);
        Sync(s, "TrapType", GffType.Byte, t.TrapBaseType, 0);
        Sync(s, "TrapDetectDC", GffType.Byte, t.TrapDetectDCValue, 0);
        Sync(s, "DisarmDC", GffType.Byte, t.TrapDisarmDCValue, 0);
        Sync(s, "TrapDetectable", GffType.Byte, t.Trap.Detectable ? 1 : 0, 1);
        Sync(s, "TrapDisarmable", GffType.Byte, t.Trap.Disarmable ? 1 : 0, 1);
        Sync(s, "TrapOneShot", GffType.Byte, t.Trap.OneShot ? 1 : 0, 1);
        Sync(s, "TrapRecoverable", GffType.Byte, t.Trap.Recoverable ? 1 : 0, 1);
        Sync(s, "TrapActive", GffType.Byte, t.Trap.Active ? 1 : 0, 1);
    }

    // [Game] .utd serializer

    public static GffStruct DoorGff(World world, Door d)
    {
        // s is the copy being written; t is the untouched template, used for comparisons.
        GffStruct s = FromTemplate(d.Template);
        GffStruct t = d.Template;
        Str(s, "Tag", GffType.ExoString, d.Tag);
        Str(s, "TemplateResRef", GffType.ResRef, d.ResRef);
        // The name is compared by content via SameLoc. The description is compared against the
        // template's first string and stored as a single-string LocString.
        if (!SameLoc(d.Name, t.GetLocString("LocName"))) s.SetLocString("LocName", d.Name.Clone());
        if (d.Description != t.GetLocString("Description").FirstString) s.SetLocString("Description", new LocString(d.Description));
        Sync(s, "Appearance", GffType.DWord, d.Appearance, 0);
        Sync(s, "GenericType_New", GffType.DWord, d.GenericType, 0);
        // AnimationState is written as 0 for closed, 2 for opened to side 2, and 1 for any other
        // open door.
        Sync(s, "AnimationState", GffType.Byte, d.IsOpen ? d.OpenedSide == 2 ? 2 : 1 : 0, 0);
        Sync(s, "Locked", GffType.Byte, d.Locked ? 1 : 0, 0);
        Sync(s, "Lockable", GffType.Byte, d.Lock.Lockable ? 1 : 0, 0);
        Sync(s, "AutoRemoveKey", GffType.Byte, d.Lock.AutoRemoveKey ? 1 : 0, 0);
        Sync(s, "KeyRequired", GffType.Byte, d.KeyRequired, 0);
        Str(s, "KeyName", GffType.ExoString, d.KeyName);
        Sync(s, "OpenLockDC", GffType.Byte, d.OpenLockDC, 0);
        Sync(s, "CloseLockDC", GffType.Byte, d.CloseLockDC, 0);
        Sync(s, "Hardness", GffType.Byte, d.Hardness, 0);
        Sync(s, "HP", GffType.Short, d.HitPoints, 0);
        Sync(s, "CurrentHP", GffType.Short, d.CurrentHitPoints, 0);
        Sync(s, "Plot", GffType.Byte, d.Plot ? 1 : 0, 0);
        Str(s, "LinkedTo", GffType.ExoString, d.LinkedTo);
        if (d.LinkedToFlags != 0 || s.Has("LinkedToFlags")) Sync(s, "LinkedToFlags", GffType.Byte, d.LinkedToFlags, 0);
        WriteTrap(s, d, flag: true); // doors always carry the flag
        Scripts(s, d);
        // Doors store X, Y, Z and Bearing instead of the fields Positioned writes, and these are
        // set on every write.
        s.SetFloat("X", d.Position.X);
        s.SetFloat("Y", d.Position.Y);
        s.SetFloat("Z", d.Position.Z);
        s.SetFloat("Bearing", d.Facing);
        WriteCommon(world, s, d);
        return s;
    }

    // [Game] .utw serializer

    public static GffStruct WaypointGff(World world, Waypoint w)
    {
        // Waypoints, triggers and stores start from an empty root struct, so their fields are set
        // outright, with no template comparison.
        var s = new GffStruct(RootStruct);
        s.SetString("Tag", w.Tag);
        s.SetLocString("LocalizedName", w.Name.Clone());
        s.SetByte("HasMapNote", w.HasMapNote ? 1 : 0);
        // MapNote and MapNoteEnabled appear only when the waypoint has a map note.
        if (w.HasMapNote)
        {
            s.SetLocString("MapNote", w.MapNote.Clone());
            s.SetByte("MapNoteEnabled", w.MapNoteEnabled ? 1 : 0);
        }
        Positioned(s, w);
        WriteCommon(world, s, w);
        return s;
    }

    // [Game] .utt serializer

    public static GffStruct TriggerGff(World world, Trigger tr)
    {
        var s = new GffStruct(RootStruct);
        s.SetString("Tag", tr.Tag);
        s.SetResRef("TemplateResRef", tr.ResRef);
        s.SetLocString("LocalizedName", tr.Name.Clone());
        s.SetInt("Type", tr.TriggerType);
        s.SetByte("Cursor", tr.Cursor);
        s.SetString("LinkedTo", tr.LinkedTo);
        // LinkedToFlags is written only when non-zero.
        if (tr.LinkedToFlags != 0) s.SetByte("LinkedToFlags", tr.LinkedToFlags);
        s.SetString("KeyName", tr.KeyName);
        s.SetDWord("Faction", (uint)tr.Faction);
        WriteTrap(s, tr, flag: true); // triggers always carry the flag
        // All seven script slots are set through SetResRef whatever their values.
        foreach (string label in new[] { "OnClick", "OnDisarm", "OnTrapTriggered",
            "ScriptHeartbeat", "ScriptOnEnter", "ScriptOnExit", "ScriptUserDefine" })
            s.SetResRef(label, tr.Script(label));
        Positioned(s, tr);
        // Geometry points are stored relative to the trigger position. A corner at (12, 5, 0) for
        // a trigger at (10, 5, 0) writes (2, 0, 0).
        s.SetList("Geometry", tr.Geometry.Select(p => new GffStruct(3)
            .SetFloat("PointX", p.X - tr.Position.X).SetFloat("PointY", p.Y - tr.Position.Y)
            .SetFloat("PointZ", p.Z - tr.Position.Z)).ToList());
        WriteCommon(world, s, tr);
        return s;
    }

    // [Game] .utm serializer

    public static GffStruct StoreGff(World world, Store st)
    {
        // The inventory is loaded first, so the panel loop below sees every item.
        world.Inventory.Load(st);
        var s = new GffStruct(RootStruct);
        s.SetString("Tag", st.Tag);
        s.SetLocString("LocName", st.Name.Clone());
        s.SetInt("MarkUp", st.MarkUp);
        s.SetInt("MarkDown", st.MarkDown);
        s.SetByte("BlackMarket", st.BlackMarket ? 1 : 0);
        s.SetInt("BM_MarkDown", st.BlackMarketMarkDown);
        s.SetInt("StoreGold", st.Gold);
        s.SetInt("MaxBuyPrice", st.MaxBuyPrice);
        s.SetInt("IdentifyPrice", st.IdentifyPrice);
        s.SetResRef("OnOpenStore", st.Script("OnOpenStore"));
        s.SetResRef("OnStoreClosed", st.Script("OnStoreClosed"));
        // Each base-item filter entry uses struct type 6116.
        s.SetList("WillNotBuy", st.WillNotBuy.Select(b => new GffStruct(6116).SetInt("BaseItem", b)).ToList());
        s.SetList("WillOnlyBuy", st.WillOnlyBuy.Select(b => new GffStruct(6116).SetInt("BaseItem", b)).ToList());
        var panels = new List<GffStruct>();
        // Panels run from 0 to 4. An item's own non-negative StorePanel wins; otherwise the
        // inventory rules map its base item to a panel. Items mapped outside 0..4 are not written.
        for (int panel = 0 ; panel < 5 ; ++panel)
        {
            var items = new List<GffStruct>();
            foreach (Item i in st.Inventory.Where(i => !i.IsDestroyed &&
                (i.StorePanel >= 0 ? i.StorePanel : world.Inventory.Rules.StorePanel(i.BaseItem)) == panel))
            {
                // Each entry's struct type is its index within its panel, and contents are written
                // oldest first.
                GffStruct e = ItemGff(world, i, (uint)items.Count, false);
                // The grid position is written only when both coordinates are set.
                if (i.InvX >= 0 && i.InvY >= 0) { e.SetWord("Repos_PosX", i.InvX); e.SetWord("Repos_Posy", i.InvY); }
                if (i.Infinite) e.SetByte("Infinite", 1);
                items.Add(e);
            }
            panels.Add(new GffStruct((uint)panel).SetList("ItemList", items));
        }
        s.SetList("StoreList", panels);
        Positioned(s, st);
        WriteCommon(world, s, st);
        return s;
    }

    // [Game] .uts serializer

    public static GffStruct SoundGff(World world, Sound snd)
    {
        // Sound instances drop TemplateResRef.
        GffStruct s = FromTemplate(snd.Template);
        s.Remove("TemplateResRef");
        Str(s, "Tag", GffType.ExoString, snd.Tag);
        Sync(s, "Active", GffType.Byte, snd.Active ? 1 : 0, 0);
        Sync(s, "Continuous", GffType.Byte, snd.Continuous ? 1 : 0, 0);
        Sync(s, "Looping", GffType.Byte, snd.Looping ? 1 : 0, 0);
        Sync(s, "Positional", GffType.Byte, snd.Positional ? 1 : 0, 0);
        // Volume's read default is 127, so an absent Volume field stays absent at that value.
        Sync(s, "Volume", GffType.Byte, snd.Volume, 127);
        SyncFloat(s, "MaxDistance", snd.MaxDistance, 0);
        SyncFloat(s, "MinDistance", snd.MinDistance, 0);
        // The sound list is rebuilt from the runtime names on every write.
        s.SetList("Sounds", snd.Sounds.Select(n => new GffStruct(0).SetResRef("Sound", n)).ToList());
        // Sounds store a position only, with no orientation fields.
        s.SetFloat("XPosition", snd.Position.X);
        s.SetFloat("YPosition", snd.Position.Y);
        s.SetFloat("ZPosition", snd.Position.Z);
        WriteCommon(world, s, snd);
        return s;
    }

    // [Game] .ute serializer

    public static GffStruct EncounterGff(World world, Encounter e)
    {
        // Encounter instances drop TemplateResRef, like sounds.
        GffStruct s = FromTemplate(e.Template);
        s.Remove("TemplateResRef");
        EncounterState m = e.State;
        Str(s, "Tag", GffType.ExoString, e.Tag);
        if (!SameLoc(e.Name, e.Template.GetLocString("LocalizedName"))) s.SetLocString("LocalizedName", e.Name.Clone());
        Sync(s, "Active", GffType.Byte, e.Active ? 1 : 0, 0);
        // These read defaults mean values such as MaxCreatures 8 or Respawns -1 add nothing to a
        // struct that lacks the field.
        Sync(s, "DifficultyIndex", GffType.Int, m.DifficultyIndex, 2);
        Sync(s, "MaxCreatures", GffType.Int, m.MaxCreatures, 8);
        Sync(s, "RecCreatures", GffType.Int, m.RecCreatures, 1);
        Sync(s, "Respawns", GffType.Int, m.SpawnsMax, -1);
        Sync(s, "NumberSpawned", GffType.Int, m.SpawnsCurrent, 0);
        Sync(s, "Reset", GffType.Byte, m.Reset ? 1 : 0, 1);
        // ResetTime is cast to int before syncing.
        Sync(s, "ResetTime", GffType.Int, (int)m.ResetTime, 60);
        Sync(s, "SpawnOption", GffType.Int, m.SpawnOption, 0);
        Sync(s, "PlayerOnly", GffType.Byte, m.PlayerOnly ? 1 : 0, 1);
        Sync(s, "Faction", GffType.DWord, m.Faction, 1);
        // The creature and spawn-point lists are rebuilt outright on each write.
        s.SetList("CreatureList", m.Creatures.Select(c => new GffStruct(0)
            .SetResRef("ResRef", c.ResRef).SetFloat("CR", c.CR).SetByte("SingleSpawn", c.SingleSpawn ? 1 : 0)).ToList());
        s.SetList("SpawnPointList", m.SpawnPoints.Select(p => new GffStruct(0)
            .SetFloat("X", p.Position.X).SetFloat("Y", p.Position.Y).SetFloat("Z", p.Position.Z)
            .SetFloat("Orientation", p.Orientation)).ToList());
        Scripts(s, e);
        s.SetFloat("XPosition", e.Position.X);
        s.SetFloat("YPosition", e.Position.Y);
        s.SetFloat("ZPosition", e.Position.Z);
        // Geometry is relative to the encounter position, as for triggers, and uses struct type 1
        // points.
        s.SetList("Geometry", e.Geometry.Select(p => new GffStruct(1)
            .SetFloat("X", p.X - e.Position.X).SetFloat("Y", p.Y - e.Position.Y).SetFloat("Z", p.Z - e.Position.Z)).ToList());
        WriteCommon(world, s, e);
        return s;
    }

    // [Game] .caf serializer: the .are and .git together

    public static GffStruct AreaCaf(World world, Area area)
    {
        // Area locals go into the GIT, so the ARE loses its VarTable. Both halves are nested with
        // struct type 0 under a root struct.
        GffStruct are = AuroraSaveResources.Are(area);
        are.Remove("VarTable");
        are.StructType = 0;
        // The callback handed to Git does nothing.
        GffStruct git = AuroraSaveResources.Git(world, area, _ => { });
        WriteLocals(git, area.Locals);
        // The GIT always carries a VarTable, which is empty when the area holds no locals.
        if (!git.Has("VarTable")) git.SetList("VarTable", new List<GffStruct>());
        git.StructType = 0;
        return new GffStruct(RootStruct).SetStruct("ARE", are).SetStruct("GIT", git);
    }

    /// <summary>
    /// Creates doors, waypoints, triggers, stores, sounds and encounters through the area loader,
    /// using a new AreaLoader when the world has none. A null area yields an object with no area,
    /// and any other type yields null.
    /// </summary>
    private static GameObject? DeserializePlaced(World world, GffStruct s, string type, Area? area, Vector3 position
        , float facing, bool loadState)
    {
        AreaLoader loader = world.Loader ?? new AreaLoader(world);
        GameObject o;
        switch (type)
        {
            case "UTD":
            {
                // Locked is read from the struct after the door is created.
                Door d = loader.CreateDoor(area, s, position, GameObject.BearingFor(facing));
                d.Locked = s.GetInt("Locked", 0) != 0;
                if (area != null)
                {
                    // A door placed in an area rebuilds the area walkmesh, resets the pathfinder
                    // and syncs door walkmesh state, in that order, before the door is added.
                    WalkmeshBuilder.Rebuild(world, area);
                    area.ResetPathfinder();
                    DoorService.SyncWalkmesh(area);
                    world.AddToArea(d, area, position, d.Facing);
                }
                o = d;
                break;
            }
            case "UTW":
                o = loader.CreateWaypoint(area, s, position, facing);
                if (area != null) world.AddToArea(o, area, position, facing);
                break;
            case "UTT":
                o = loader.CreateTrigger(area, s, position);
                if (area != null) world.AddToArea(o, area, position, facing);
                break;
            case "UTM":
                Store st = loader.CreateStore(area, s, position, facing);
                if (area != null) world.AddToArea(st, area, position, facing);
                o = st;
                break;
            case "UTS":
                o = loader.CreateSound(area, s, position);
                if (area != null) world.AddToArea(o, area, position, facing);
                break;
            case "UTE":
                o = loader.CreateEncounter(area, s, position);
                if (area != null) world.AddToArea(o, area, position, facing);
                break;
            default:
                return null;
        }
        // Without state, the template's locals are wiped. UUID and NWNX data are claimed in both
        // cases.
        if (!loadState) ClearLocals(o.Locals);
        ClaimUuid(world, o, s);
        return o;
    }

    /// <summary>Loads an area from its .caf body through <see cref="AreaLoader.Load(string, GffStruct, GffStruct)"/>,
    /// then reads each object's saved state from its template.</summary>
    private static Area? DeserializeArea(World world, GffStruct s)
    {
        // A body without an ARE struct is not an area. A missing GIT reads as an empty struct.
        if (s.GetStruct("ARE") is not { } are) return null;
        GffStruct git = s.GetStruct("GIT") ?? new GffStruct(0);
        string resRef = are.GetString("ResRef");
        AreaLoader loader = world.Loader ?? new AreaLoader(world);
        Area loaded;
        // Only these three exception types turn into a null result; any other exception
        // propagates.
        try { loaded = loader.Load(resRef, are, git); }
        catch (Exception e) when (e is FileNotFoundException or InvalidDataException or KeyNotFoundException) { return null; }
        loaded.SourceResRef = resRef;
        // ToList snapshots the objects before each one reads its saved state from its template.
        foreach (GameObject o in loaded.Objects.ToList())
        {
            GffStruct? template = TemplateAccess.TemplateOf(o);
            if (template != null) ObjectStateGff.Read(world, o, template);
        }
        // The loaded area passes through AreaInstancing.Adopt, and its result is what the caller
        // gets.
        return AreaInstancing.Adopt(world, loaded);
    }
}
