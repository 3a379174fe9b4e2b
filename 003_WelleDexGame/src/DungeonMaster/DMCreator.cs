using System.Globalization;
using System.Numerics;
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting.Functions;
using WelleDex.Game.WorldObjects;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Rules;

namespace WelleDex.Game.DungeonMaster;

/// <summary>
/// Spawning from the DM palette: an object is laid down at a point in an area,
/// an item may instead go into a given object's inventory, and encounters,
/// triggers and sounds are built from their templates, the first two with a
/// square around the point.
/// </summary>
public static class DMCreator
{
    /// <summary>Half the side of the square a placed trigger or encounter covers.</summary>
    public const float RegionHalfSize = 5f;

    /// <summary>
    /// Spawns the palette entry's object between the before- and after-events.
    /// An item with <paramref name="into"/> set goes through
    /// <see cref="DMActions.GiveItem"/>.
    /// </summary>
    public static GameObject Spawn(World w, PlayerSession s, string kindKey, string resref,
        Area area, Vector3 pos, float facing, GameObject into = null)
    {
        // A session that is not a DM, an unknown palette kind, an empty resref or a missing
        // resource is refused before any event fires.
        Creature dm = s.IsDM ? w.System<DungeonMasterSystem>().Avatar(s) : null;
        PaletteKind kind = Palettes.Kind(kindKey);
        if (dm == null || kind == null || resref.Length == 0) return null;
        if (w.Resources.Read(resref, kind.ResType) == null) return null;
        var data = new Dictionary<string, string>
        {
            ["AREA"] = DungeonMasterSystem.Hex(area.Id),
            ["OBJECT_TYPE"] = kind.ObjectType.ToString(CultureInfo.InvariantCulture),
            ["POS_X"] = Db(pos.X), ["POS_Y"] = Db(pos.Y), ["POS_Z"] = Db(pos.Z), ["RESREF"] = resref,
        };
        if (w.System<DungeonMasterSystem>().Before(dm, "SPAWN_OBJECT", data))
            return null;
        // An item with a destination goes through GiveItem, which fires its own GIVE_ITEM pair
        // inside this SPAWN_OBJECT pair. An item without one is laid at the point like other
        // objects.
        GameObject target = kind.Key switch
        {
            "item" when into != null => DMActions.GiveItem(w, s, into, resref),
            "encounter" => Encounter(w, resref, area, pos, dm),
            "trigger" => Trigger(w, resref, area, pos),
            "sound" => Sound(w, resref, area, pos),
            _ => ObjectFunctions.Spawn(w, kind.ObjectType, resref, area, pos, facing),
        };
        // OBJECT is only added when something was created; the after-event fires either way.
        if (target != null)
            data["OBJECT"] = DungeonMasterSystem.Hex(target.Id);
        w.System<DungeonMasterSystem>().After(dm, "SPAWN_OBJECT", data);
        return target;
    }

    /// <summary>
    /// Corners run in order around the point with its z kept, e.g. a centre of (10,10) gives (5,5),
    /// (15,5), (15,15), (5,15).
    /// </summary>
    private static List<Vector3> Square(Vector3 c) => new()
    {
        c + new Vector3(-RegionHalfSize, -RegionHalfSize, 0),
        c + new Vector3(RegionHalfSize, -RegionHalfSize, 0),
        c + new Vector3(RegionHalfSize, RegionHalfSize, 0),
        c + new Vector3(-RegionHalfSize, RegionHalfSize, 0),
    };

    /// <summary>What every object class reads from its template the same way.</summary>
    private static void Common(GameObject o, GffStruct s, string resref, string nameField)
    {
        o.Tag = s.GetString("Tag");
        o.ResRef = resref;
        o.Name = s.GetLocString(nameField);
        // Only the first string of the localized description is kept.
        o.Description = s.GetLocString("Description").FirstString;
        o.Locals.LoadFrom(s);
        Objects.WorldObjectFields.Load(o, s);
    }

    private static Encounter Encounter(World w, string resref, Area area, Vector3 pos, Creature dm)
    {
        GffStruct template = w.Resources.ReadGff(resref, 2040);     // encounter template
        if (template == null) return null;
        var e = new Encounter { Template = template, Active = true, Geometry = Square(pos) };
        Common(e, template, resref, "LocalizedName");
        foreach (string bit in new[] { "OnEntered", "OnExhausted", "OnExit", "OnHeartbeat", "OnUserDefined" })
            e.Scripts[bit] = template.GetString(bit);
        e.State.Load(template);
        // The template's spawn points are replaced by a single one at the placement point, facing
        // 0.
        e.State.SpawnPoints.Clear();
        e.State.SpawnPoints.Add((pos, 0f));     // one spawn point, where it was placed
        w.AddToArea(e, area, pos, 0f);
        // The highest-level player in the area triggers it; with no players
        // at all, the DM.
        Creature trigger = area.Objects.OfType<Creature>()
            .Where(c => c.IsPC && c.DMOwner == null && !c.IsDMPossessed)
            .OrderByDescending(c => c.TotalLevel).FirstOrDefault();
        // The encounter is added to the area before the trigger creature is chosen and the spawn
        // tried. Possessed and DM-owned player creatures are never chosen.
        w.System<EncounterSystem>().TrySpawn(e, trigger ?? dm);
        return e;
    }

    private static Trigger Trigger(World w, string resref, Area area, Vector3 pos)
    {
        GffStruct template = w.Resources.ReadGff(resref, ResType.Utt);
        if (template == null) return null;
        var t = new Trigger
        {
            Geometry = Square(pos),
            TriggerType = (int)template.GetInt("Type"),
            LinkedTo = template.GetString("LinkedTo"),
            LinkedToFlags = (byte)template.GetInt("LinkedToFlags"),
            Cursor = (int)template.GetInt("Cursor"),
        };
        Common(t, template, resref, "LocalizedName");
        foreach (string bit in new[]
                 {
                     "OnClick", "OnDisarm", "OnTrapTriggered", "ScriptHeartbeat",
                     "ScriptOnEnter", "ScriptOnExit", "ScriptUserDefine",
                 })
            t.Scripts[bit] = template.GetString(bit);
        w.AddToArea(t, area, pos, 0f);
        return t;
    }

    /// <summary>Places a sound object built from its template.</summary>
    private static Sound Sound(World w, string resref, Area area, Vector3 pos)
    {
        GffStruct template = w.Resources.ReadGff(resref, ResType.Uts);
        if (template == null) return null;
        var s = new Sound
        {
            Template = template,
            Active = template.GetInt("Active") != 0,
            Continuous = template.GetInt("Continuous") != 0,
            Looping = template.GetInt("Looping") != 0,
            Positional = template.GetInt("Positional") != 0,
            MaxDistance = template.GetFloat("MaxDistance"),
            MinDistance = template.GetFloat("MinDistance"),
            Volume = (int)template.GetInt("Volume", 127),
        };
        foreach (GffStruct row in template.GetList("Sounds"))
            s.Sounds.Add(row.GetString("Sound"));
        Common(s, template, resref, "LocName");
        w.AddToArea(s, area, pos, 0f);
        return s;
    }

    /// <summary>
    /// Same formatting as DMActions' F, e.g. 3.14159f gives "3.142".
    /// </summary>
    internal static string Db(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}
