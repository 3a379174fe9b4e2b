/*
 * Handles client examine requests and the ActionExamine script function, which build a description
 * payload for a game object and notify the examining player. The client path first checks that the
 * player can see the object. It may also try to identify an unidentified item the player owns, and
 * it wraps sending in an NWNX examine event that can cancel it. The script path queues an action
 * that sends the same payload when it runs for a PC. Describe builds the payload from templates,
 * 2DA tables and talk-table strrefs, using CreatureSubtitle and PropertyText for the creature line
 * and item property text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Inventory;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Requests;

public static class Examine
{
    [ClientRequest("examine")]
    static void ExamineRequest(Request r)
    {
        var o = r.World.Get(r.Id("object"));
        if (o == null) return;
        // && binds tighter than ||, so an item counts as visible in three cases: it lies in the
        // player's area, the player owns it, or it is held by the store in the player's current
        // inventory session. Every other kind of object needs perception.
        bool visible = o is Item item
            ? item.Area != null && item.Area == r.Player.Area
                || r.World.Inventory.Owner(item) == r.Player
                || r.World.Inventory.SessionOf(r.Player)?.Store is { } store
                    && r.World.Inventory.Holder(item) == store
            : GameServer.Perceives(r.World, r.Player, o);
        if (!visible) return;
        // Only an unidentified item owned by the examiner gets an identify attempt, and it happens
        // before the description is built.
        if (o is Item unknown && !unknown.Identified
            && r.World.Inventory.Owner(unknown) is var wielder
            && wielder == r.Player)
            r.World.System<WelleDex.Game.Skills.SkillSystem>().TryIdentify(r.Player, unknown);
        var before = NwnxEvent.Begin(r.World, "NWNX_ON_EXAMINE_OBJECT", r.Player)?
            .Add("EXAMINEE_OBJECT_ID", o);
        // When Before reports true the examine is not sent, but After is still called before
        // returning, just as it is after a normal send.
        if (before?.Before() == true) { before.After(); return; }
        Send(r.World, r.Player, o);
        before?.After();
    }

    [Scripting.NwFunc("ActionExamine")]
    static object ActionExamine(Scripting.Call c)
    {
        // With no Self nothing is queued; the function always returns null.
        c.Self?.Actions.Add(new ExamineAction { Target = c.O(0) });
        return null;
    }

    sealed class ExamineAction : GameAction
    {
        public uint Target;

        /// <summary>
        /// Completes on its first step whether or not anything was sent; a non-PC owner or a target
        /// that no longer exists sends nothing.
        /// </summary>
        public override ActionStatus Step(World world, GameObject owner, float dt)
        {
            if (owner is Creature pc && pc.IsPC && world.Get(Target) is { } o)
                Send(world, pc, o);
            return ActionStatus.Done;
        }
    }

    public static void Send(World w, Creature pc, GameObject o) =>
        w.Output?.Notify("examine", o, Describe(w, o, pc), pc);

    public static object? Describe(World w, GameObject o, Creature? viewer = null)
    {
        var tlk = w.Resources.Talk;
        string description = o.Description;
        string portrait = "";
        string[] equipFillSlots = Array.Empty<string>();
        string[] properties = Array.Empty<string>();
        string subtitle = "";
        object? info = null;
        string typeName = o.Type.ToString().ToLowerInvariant();
        switch (o)
        {
            case Item i:
                var template = i.Template;
                // An identified item keeps its own non-empty description, while an unidentified
                // one always takes the template's "Description" text, replacing any custom one. If
                // both are empty, the base item's 2DA strref is the last fallback.
                var descLoc = i.Identified ? template.GetLocString("DescIdentified") : template.GetLocString("Description");
                if (description.Length == 0 || !i.Identified)
                    description = descLoc.Resolve(tlk);
                if (description.Length == 0)
                    description = StrRef(w.Resources.TwoDA("baseitems").GetInt(i.BaseItem, "Description"));
                equipFillSlots = w.Inventory.Icon(i, viewer);
                info = w.Inventory.ItemInfo(i, viewer);
                // Unidentified items list just "Unidentified"; otherwise only properties with
                // DurationType 1 or 2 whose text resolves to something non-empty are listed.
                properties = !i.Identified
                    ? new[] { "Unidentified" }
                    : i.Properties.Where(p => p.DurationType is 1 or 2)
                        .Select(p => PropertyText(w, p))
                        .Where(s => s.Length > 0)
                        .ToArray();
                break;
            case Creature c:
                if (description.Length == 0)
                    description = c.Template.GetLocString("Description").Resolve(tlk);
                portrait = Portraits.Display(w, c);
                subtitle = CreatureSubtitle(w, c);
                break;
            // Placeables only fall back to the template when their own description is empty; other
            // object types keep o.Description as is.
            case Placeable p when description.Length == 0:
                description = p.Template.GetLocString("Description").Resolve(tlk);
                break;
        }
        // identified is false only for an unidentified item; creatures and placeables always
        // report true.
        return new
        {
            @object = o.Id, kind = typeName, name = o.Name.Resolve(tlk),
            description = description, portrait = portrait,
            icon = equipFillSlots, properties,
            subtitle = subtitle, info = info,
            identified = !(o is Item u && !u.Identified),
        };

        // A negative strref yields an empty string instead of a talk-table lookup.
        string StrRef(int strref) => strref >= 0 ? w.Resources.TlkString((uint)strref) : "";
    }

    /// <summary>
    /// Joins gender and race with a space, then adds non-zero class levels joined by " / ", and
    /// separates the two parts with " · ". For example, Male, Elf, Fighter 3, Wizard 2 gives "Male
    /// Elf · Fighter 3 / Wizard 2". Out-of-range rows and empty parts are dropped.
    /// </summary>
    static string CreatureSubtitle(World w, Creature c)
    {
        var res = w.Resources;
        var r = res.TwoDA("racialtypes");
        string race = c.Race < r.RowCount ? StrRef(r.GetInt(c.Race, "Name")) : "";
        string gender = "";
        var g = res.TwoDA("gender");
        if (c.Gender < g.RowCount) gender = StrRef(g.GetInt(c.Gender, "NAME"));
        var classTable = res.TwoDA("classes");
        string classNames = string.Join(" / ", c.Classes
            .Where(x => x.Level > 0 && x.Class < classTable.RowCount)
            .Select(x => $"{StrRef(classTable.GetInt(x.Class, "Name"))} {x.Level}".Trim()));
        string genderRace = string.Join(" ", new[] { gender, race }.Where(s => s.Length > 0));
        return string.Join(" · ", new[] { genderRace, classNames }.Where(s => s.Length > 0));

        string StrRef(int strref) => strref >= 0 ? res.TlkString((uint)strref) : "";
    }

    /// <summary>
    /// Starts with the property label from GameStrRef, falling back to Name and then the raw Label
    /// text. It then appends the subtype, cost value and parameter value names, each read from the
    /// Name strref of a row in the 2DA the property refers to. Empty pieces are skipped, and an
    /// out-of-range type returns "".
    /// </summary>
    public static string PropertyText(World w, ItemProperty p)
    {
        var res = w.Resources;
        var defs = res.TwoDA("itempropdef");
        if (p.Type < 0 || p.Type >= defs.RowCount) return "";
        int labelStr = defs.GetInt(p.Type, "GameStrRef");
        if (labelStr < 0) labelStr = defs.GetInt(p.Type, "Name");
        var bits = new List<string> { labelStr >= 0 ? res.TlkString((uint)labelStr) : defs.Get(p.Type, "Label") };
        var subType = defs.Get(p.Type, "SubTypeResRef");
        if (subType != null && subType.Length > 0) bits.Add(Row(subType, p.SubType));
        var cost = res.TwoDA("iprp_costtable");
        if (p.CostTable > 0 && p.CostTable < cost.RowCount) bits.Add(Row(cost.Get(p.CostTable, "Name"), p.CostTableValue));
        var paramTable = res.TwoDA("iprp_paramtable");
        // A Param1 in 0..254 is used directly as the iprp_paramtable row; otherwise the row comes
        // from itempropdef's Param1ResRef, or -1 when that cell is empty.
        int pi = p.Param1 is >= 0 and < 255 ? p.Param1
            : defs.IsEmpty(p.Type, "Param1ResRef") ? -1 : defs.GetInt(p.Type, "Param1ResRef");
        if (pi >= 0 && pi < paramTable.RowCount
            && paramTable.Get(pi, "TableResRef") is { Length: > 0 } param)
            bits.Add(Row(param, p.Param1Value));
        return string.Join(" ", bits.Where(s => s.Length > 0));

        string Row(string table, int row)
        {
            if (table.Length > 0)
            {
                var t = res.TwoDA(table.ToLowerInvariant());
                if (row >= 0 && row < t.RowCount && t.GetInt(row, "Name") is var s && s >= 0)
                    return res.TlkString((uint)s);
            }
            return "";
        }
    }
}
