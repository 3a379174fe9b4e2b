/*
 * Serves the area functions that scripts call by name. Each handler pops its arguments from the
 * NwnxCall in a fixed order and pushes its results back. Most getters and setters read or write
 * fields of the area's ARE struct. Weather chance, wind power, rest and sound also go through the
 * per-area AreaEnvironment returned by Env, and several setters write both places so they stay in
 * step. Tile queries turn world coordinates into a grid index, and TestDirectLine walks the line
 * across the walkmesh in small steps. Trigger and sound creation add new objects to the area,
 * while the export handlers use one shared exclusion set, build GIT or ARE structs, and write them
 * under the persistence user root.
 */
using System.Linq;
using System.Numerics;
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;
using WelleDex.Game.Persistence;
using WelleDex.Game.SaveGames;
using WelleDex.Game.WorldObjects;

namespace WelleDex.Game.Nwnx.Plugins;

// The NWNX Area plugin: weather, lighting, tiles, pathing, created objects, the
// export exclusion list and runtime .git/.are export. Per-area display-override
// state lives in AreaEnvironment.
internal static class AreaPlugin
{
    /// <summary>
    /// Plugin name paired with each function name in the NwnxFunc attributes below.
    /// </summary>
    private const string Plugin = "Area";

    /// <summary>
    /// Indexed by weather type (0 rain, 1 snow, 2 lightning) in SetWeather, so the order must match
    /// the switch there.
    /// </summary>
    private static readonly string[] WeatherFields = { "ChanceRain", "ChanceSnow", "ChanceLightning" };
    /// <summary>
    /// Indexed by colour id 0–3 in GetColors and SetColors; reordering it changes which ARE field
    /// each id reaches.
    /// </summary>
    private static readonly string[] ColorFields = { "MoonAmbientColor", "MoonDiffuseColor", "SunAmbientColor", "SunDiffuseColor" };

    // Export filter bits → the GIT list each strips.
    private static readonly (int Bit, string List)[] FilterLists =
    {
        (1, "Creature List"), (2, "List"), (4, "TriggerList"), (8, "Door List"),
        (16, "AreaEffectList"), (32, "WaypointList"), (64, "Placeable List"),
        (128, "StoreList"), (256, "Encounter List"),
    };

    // The sun/moon direction used when none is set.
    private static readonly Vector3 DefaultLightDirection = new(0.4332243f, 0.48737732f, 0.75814253f);

    // State key of the export exclusion list.
    private const string KeyExcluded = "area:exportExcluded";

    /// <summary>
    /// Gets the area's AreaEnvironment from AreaSettings for the call's world; the rest, wind,
    /// weather, ambient sound and music handlers read or write through it.
    /// </summary>
    private static AreaEnvironment Env(NwnxCall n, Area a) => AreaSettings.Of(n.World, a);
    /// <summary>
    /// Handlers treat a null result as an invalid area and push their fallback value.
    /// </summary>
    private static Area PopArea(NwnxCall n) => n.PopObject<Area>();

    /// <summary>
    /// Pushes a vector tagged NwnxType.Vector, which GetAreaWind needs for its first return value.
    /// </summary>
    private static void PushVector(NwnxCall n, Vector3 v) => n.Push(new NwnxValue(NwnxType.Vector, v));

    [NwnxFunc(Plugin, "GetNumberOfPlayersInArea")]
    static void Players(NwnxCall n)
    {
        var a = PopArea(n);
        // Matches each connected PC's Area against this area; an invalid area gives 0.
        n.Push(a == null ? 0 : n.World.ConnectedPCs.Count(pc => pc.Area == a));
    }

    // The engine's last-entered / last-left bookkeeping — a destroyed creature
    // pushes OBJECT_INVALID.
    static uint Live(NwnxCall n, uint id) => n.World.Get(id) != null ? id : GameObject.InvalidId;

    /// <summary>
    /// Both handlers push OBJECT_INVALID for an invalid area; otherwise they pass the stored id
    /// through Live.
    /// </summary>
    [NwnxFunc(Plugin, "GetLastEntered")]
    static void LastEntered(NwnxCall n) { var a = PopArea(n); n.PushObject(a == null ? GameObject.InvalidId : Live(n, a.LastEntered)); }
    [NwnxFunc(Plugin, "GetLastLeft")]
    static void LastLeft(NwnxCall n) { var a = PopArea(n); n.PushObject(a == null ? GameObject.InvalidId : Live(n, a.LastLeft)); }

    /// <summary>
    /// A missing PlayerVsPlayer field reads as 3; an invalid area pushes 0.
    /// </summary>
    [NwnxFunc(Plugin, "GetPVPSetting")]
    static void GetPvp(NwnxCall n) { var a = PopArea(n); n.Push(a != null ? (int)a.Are.GetInt("PlayerVsPlayer", 3) : 0); }

    [NwnxFunc(Plugin, "SetPVPSetting")]
    static void SetPvp(NwnxCall n)
    {
        // Both arguments are popped before the checks, so the call consumes them either way; only
        // values 0–3 are stored, as a byte.
        var a = PopArea(n); int v = n.PopInt();
        if (a != null && v is >= 0 and <= 3) a.Are.SetByte("PlayerVsPlayer", v);
    }

    /// <summary>
    /// A missing field reads as 0, and so does an invalid area.
    /// </summary>
    [NwnxFunc(Plugin, "GetAreaSpotModifier")]
    static void GetSpot(NwnxCall n) { var a = PopArea(n); n.Push(a != null ? (int)a.Are.GetInt("ModSpotCheck", 0) : 0); }

    [NwnxFunc(Plugin, "SetAreaSpotModifier")]
    static void SetSpot(NwnxCall n)
    {
        var a = PopArea(n); int v = n.PopInt();
        if (a == null) return;
        // Stored as a full int with no range check, so negative modifiers are kept.
        a.Are.SetInt("ModSpotCheck", v);
    }

    [NwnxFunc(Plugin, "GetAreaListenModifier")]
    static void GetListen(NwnxCall n) { var a = PopArea(n); n.Push(a != null ? (int)a.Are.GetInt("ModListenCheck", 0) : 0); }

    [NwnxFunc(Plugin, "SetAreaListenModifier")]
    static void SetListen(NwnxCall n)
    {
        var a = PopArea(n); int v = n.PopInt();
        if (a == null) return;
        a.Are.SetInt("ModListenCheck", v);
    }

    [NwnxFunc(Plugin, "GetNoRestingAllowed")]
    static void GetNoRest(NwnxCall n) { var a = PopArea(n); n.Push(a is { } ? Env(n, a).NoRest : false); }

    [NwnxFunc(Plugin, "SetNoRestingAllowed")]
    static void SetNoRest(NwnxCall n)
    {
        var a = PopArea(n); bool v = n.PopInt() != 0;
        if (a == null) return;
        // Sets the environment flag and the ARE NoRest byte together, so the getter (which reads
        // env) and an ARE export agree.
        Env(n, a).NoRest = v;
        a.Are.SetByte("NoRest", v ? 1 : 0);
    }

    [NwnxFunc(Plugin, "GetWindPower")]
    static void GetWindPower(NwnxCall n) { var a = PopArea(n); n.Push(a is { } ? Env(n, a).WindPower : 0); }

    [NwnxFunc(Plugin, "SetWindPower")]
    static void SetWindPower(NwnxCall n)
    {
        var a = PopArea(n); int v = n.PopInt();
        // Only wind powers 0, 1 and 2 are accepted; anything else changes nothing.
        if (a == null || v is < 0 or > 2) return;
        Env(n, a).WindPower = v;
        a.Are.SetInt("WindPower", v);
    }

    [NwnxFunc(Plugin, "GetAreaWind")]
    static void GetWind(NwnxCall n)
    {
        // An invalid area yields a null env, so it reports the same all-zero wind as an area whose
        // wind was never scripted.
        var env = n.PopObject<Area>() is { } a ? Env(n, a) : null;
        bool scripted = env is { WindScripted: true };
        // Four values are pushed in order: direction vector, magnitude, yaw, pitch.
        PushVector(n, scripted ? env!.WindDirection : Vector3.Zero);
        n.Push(scripted ? env!.WindMagnitude : 0f);
        n.Push(scripted ? env!.WindYaw : 0f);
        n.Push(scripted ? env!.WindPitch : 0f);
    }

    [NwnxFunc(Plugin, "GetWeatherChance")]
    static void GetWeather(NwnxCall n)
    {
        // Types 0, 1 and 2 pick rain, snow and lightning; any other type pushes 0.
        var a = PopArea(n); int type = n.PopInt();
        if (a == null) { n.Push(0); return; }
        var env = Env(n, a);
        n.Push(type switch { 0 => env.ChanceRain, 1 => env.ChanceSnow, 2 => env.ChanceLightning, _ => 0 });
    }

    [NwnxFunc(Plugin, "SetWeatherChance")]
    static void SetWeather(NwnxCall n)
    {
        var a = PopArea(n); int type = n.PopInt(); int chance = n.PopInt();
        // For example, type 1 with chance 40 sets both env.ChanceSnow and the ARE ChanceSnow to
        // 40; type 3 or chance 101 changes nothing.
        if (a == null || type is < 0 or > 2 || chance is < 0 or > 100) return;
        var env = Env(n, a);
        switch (type)
        {
            case 0: env.ChanceRain = chance; break;
            case 1: env.ChanceSnow = chance; break;
            // Reached only for type 2, because the range check above has already rejected the
            // other values.
            default: env.ChanceLightning = chance; break;
        }
        a.Are.SetInt(WeatherFields[type], chance);
    }

    [NwnxFunc(Plugin, "GetFogClipDistance")]
    static void GetFogClip(NwnxCall n) { var a = PopArea(n); n.Push(a?.Are.GetFloat("FogClipDist", 45f) ?? 0f); }

    [NwnxFunc(Plugin, "SetFogClipDistance")]
    static void SetFogClip(NwnxCall n)
    {
        var a = PopArea(n); float v = n.PopFloat();
        // Negative distances are ignored; zero is accepted.
        if (a != null && v >= 0f) a.Are.SetFloat("FogClipDist", v);
    }

    [NwnxFunc(Plugin, "GetShadowOpacity")]
    static void GetShadow(NwnxCall n) { var a = PopArea(n); n.Push(a != null ? (int)a.Are.GetInt("ShadowOpacity", 60) : 0); }

    [NwnxFunc(Plugin, "SetShadowOpacity")]
    static void SetShadow(NwnxCall n)
    {
        var a = PopArea(n); int v = n.PopInt();
        // Only 0–100 is stored.
        if (a != null && v is >= 0 and <= 100) a.Are.SetByte("ShadowOpacity", v);
    }

    // The day/night values: 0 cycling, 1 always bright, 2 always dark.
    [NwnxFunc(Plugin, "GetDayNightCycle")]
    static void GetDayNight(NwnxCall n)
    {
        var a = PopArea(n);
        // A nonzero DayNightCycle means the area cycles and reports 0; otherwise IsNight picks 2
        // or 1. For example, DayNightCycle 0 with IsNight 1 reports 2.
        n.Push(a == null ? 0 : a.Are.GetInt("DayNightCycle", 0) != 0 ? 0 : a.Are.GetInt("IsNight", 0) != 0 ? 2 : 1);
    }

    [NwnxFunc(Plugin, "SetDayNightCycle")]
    static void SetDayNight(NwnxCall n)
    {
        var a = PopArea(n); int m = n.PopInt();
        if (a == null || m is < 0 or > 2) return;
        // Reverses the getter: mode 0 writes cycle 1 and IsNight 0, mode 1 writes 0 and 0, and
        // mode 2 writes 0 and 1.
        a.Are.SetByte("DayNightCycle", m == 0 ? 1 : 0);
        a.Are.SetByte("IsNight", m == 2 ? 1 : 0);
    }

    [NwnxFunc(Plugin, "GetSunMoonColors")]
    static void GetColors(NwnxCall n)
    {
        var a = PopArea(n); int id = n.PopInt();
        // An invalid area pushes -1 and an id outside 0–3 pushes 0; otherwise the stored DWORD is
        // pushed as is, through a uint-to-int cast.
        n.Push(a == null ? -1 : id is >= 0 and <= 3 ? (int)(uint)a.Are.GetInt(ColorFields[id], 0) : 0);
    }

    // ARE colours are stored as 0x00BBGGRR; the API speaks 0x00RRGGBB, so the
    // components are reordered on the way in.
    [NwnxFunc(Plugin, "SetSunMoonColors")]
    static void SetColors(NwnxCall n)
    {
        var a = PopArea(n); int id = n.PopInt(); int c = n.PopInt();
        // Negative colours are rejected.
        if (a == null || id is < 0 or > 3 || c < 0) return;
        // Keeps only the low 24 bits.
        uint rgb = (uint)c & 0x00FFFFFFu;
        // Swaps the red and blue bytes. For example, 0x00112233 becomes (0x33 << 16) | 0x2200 |
        // 0x11 = 0x00332211.
        a.Are.SetDWord(ColorFields[id], ((rgb & 0xFFu) << 16) | (rgb & 0x00FF00u) | ((rgb >> 16) & 0xFFu));
    }

    [NwnxFunc(Plugin, "GetAreaFlags")]
    static void GetFlags(NwnxCall n) { var a = PopArea(n); n.Push(a == null ? -1 : (int)(uint)a.Are.GetInt("Flags", 0)); }

    [NwnxFunc(Plugin, "SetAreaFlags")]
    static void SetFlags(NwnxCall n)
    {
        var a = PopArea(n); int v = n.PopInt();
        if (a == null) return;
        // Reinterpreted as unsigned, so the bit pattern is kept; for example, -1 is stored as
        // 0xFFFFFFFF.
        a.Are.SetDWord("Flags", (uint)v);
    }

    [NwnxFunc(Plugin, "GetMusicIsPlaying")]
    static void MusicPlaying(NwnxCall n)
    {
        var a = PopArea(n); bool battle = n.PopInt() != 0;
        // A nonzero second argument asks about battle music instead of normal music; Env is
        // reached only for a non-null area because && short-circuits.
        n.Push(a != null && (battle ? Env(n, a).BattlePlaying : Env(n, a).MusicPlaying));
    }

    /// <summary>
    /// Each ambient sound getter pushes 0 for an invalid area and otherwise the matching env value.
    /// </summary>
    [NwnxFunc(Plugin, "GetAmbientSoundDay")]
    static void AmbientDay(NwnxCall n) { var a = PopArea(n); n.Push(a == null ? 0 : Env(n, a).AmbientDay); }

    [NwnxFunc(Plugin, "GetAmbientSoundNight")]
    static void AmbientNight(NwnxCall n) { var a = PopArea(n); n.Push(a == null ? 0 : Env(n, a).AmbientNight); }

    [NwnxFunc(Plugin, "GetAmbientSoundDayVolume")]
    static void AmbientDayVolume(NwnxCall n) { var a = PopArea(n); n.Push(a == null ? 0 : Env(n, a).AmbientDayVolume); }

    [NwnxFunc(Plugin, "GetAmbientSoundNightVolume")]
    static void AmbientNightVolume(NwnxCall n) { var a = PopArea(n); n.Push(a == null ? 0 : Env(n, a).AmbientNightVolume); }

    // Tiles are 10m squares on a width×height grid.
    static int TileAt(Area a, float x, float y)
    {
        // Casting truncates toward zero, so callers reject negative coordinates first; for
        // example, x 25.3 and y 7 give tile column 2, row 0.
        int tx = (int)(x / 10f), ty = (int)(y / 10f);
        if (tx >= a.Width || ty >= a.Height) return -1;
        // Row-major index; for example, in an area 8 wide, column 3 and row 4 give 35. Anything
        // past the grid or past Tiles gives -1.
        int index = ty * a.Width + tx;
        return index < a.Tiles.Length ? index : -1;
    }

    static void PushTileInfo(NwnxCall n, Area a, int i)
    {
        // A missing tile pushes five -1 values, the same count as the success path.
        if (i < 0) { for (int k = 0; k < 5; k++) n.Push(-1); return; }
        var t = a.Tiles[i];
        // Pushes tile id, height, orientation, then column and row recovered from the index; for
        // example, with width 8, index 35 gives column 3 and row 4.
        n.Push(t.Id); n.Push(t.Height); n.Push(t.Orientation); n.Push(i % a.Width); n.Push(i / a.Width);
    }

    [NwnxFunc(Plugin, "GetTileInfo")]
    static void TileInfo(NwnxCall n)
    {
        var a = PopArea(n); float x = n.PopFloat(), y = n.PopFloat();
        // An invalid area pushes five -1 values, as for a missing tile.
        if (a == null) { for (int k = 0; k < 5; k++) n.Push(-1); return; }
        if (x < 0f || y < 0f) return;
        PushTileInfo(n, a, TileAt(a, x, y));
    }

    [NwnxFunc(Plugin, "GetTileInfoByTileIndex")]
    static void TileInfoByIndex(NwnxCall n)
    {
        var a = PopArea(n); int i = n.PopInt();
        if (a == null) { for (int k = 0; k < 5; k++) n.Push(-1); return; }
        if (i < 0) return;
        // The index must lie within both Tiles and Width × Height; otherwise five -1 values are
        // pushed.
        PushTileInfo(n, a, i < a.Tiles.Length && i < a.Width * a.Height ? i : -1);
    }

    [NwnxFunc(Plugin, "GetTileModelResRef")]
    static void TileModel(NwnxCall n)
    {
        var a = PopArea(n); float x = n.PopFloat(), y = n.PopFloat();
        if (a == null) { n.Push(""); return; }
        if (x < 0f || y < 0f) return;
        int i = TileAt(a, x, y);
        // Looks up key "Model" in the tileset file's section "TILE" plus the tile id (for example
        // TILE12); a missing tileset, entry or tile gives an empty string.
        n.Push(i < 0 ? "" : TilesetPlugin.SetFile(n.World, a.Tileset)?.Get($"TILE{a.Tiles[i].Id}", "Model", "") ?? "");
    }

    [NwnxFunc(Plugin, "GetTileAnimationLoop")]
    static void GetAnimLoop(NwnxCall n)
    {
        var a = PopArea(n); float x = n.PopFloat(), y = n.PopFloat(); int loop = n.PopInt();
        if (a == null) { n.Push(-1); return; }
        // Loops 1–3 map to bits 0–2 of the tile's AnimLoops.
        if (loop is < 1 or > 3 || x < 0f || y < 0f) return;
        int i = TileAt(a, x, y);
        // For example, AnimLoops 0b101 with loop 3 shifts right by 2 and reports 1; a point off
        // the grid reports -1.
        n.Push(i < 0 ? -1 : (a.Tiles[i].AnimLoops >> (loop - 1)) & 1);
    }

    [NwnxFunc(Plugin, "SetTileAnimationLoop")]
    static void SetAnimLoop(NwnxCall n)
    {
        var a = PopArea(n); float x = n.PopFloat(), y = n.PopFloat();
        int loop = n.PopInt(); bool on = n.PopInt() != 0;
        if (a == null || loop is < 1 or > 3 || x < 0f || y < 0f) return;
        int i = TileAt(a, x, y);
        if (i < 0) return;
        // For example, loop 2 gives bit value 2; turning on ORs it in, turning off ANDs with its
        // complement, and the byte cast keeps the low 8 bits.
        int bit = 1 << (loop - 1);
        a.Tiles[i].AnimLoops = (byte)(on ? a.Tiles[i].AnimLoops | bit : a.Tiles[i].AnimLoops & ~bit);
    }

    // 1 for a clear line, -1 when the line leaves the walkmesh, -2 when it is blocked,
    // -3 when a creature stands in the way; 0 for an invalid area.
    [NwnxFunc(Plugin, "TestDirectLine")]
    static void TestDirectLine(NwnxCall n)
    {
        var a = PopArea(n);
        // Pops start x and y, end x and y, then the range.
        float sx = n.PopFloat(), sy = n.PopFloat(), ex = n.PopFloat(), ey = n.PopFloat(), range = n.PopFloat();
        // This float is popped and discarded so that the flag after it is read from the right
        // place.
        n.PopFloat();
        bool testDynamic = n.PopInt() != 0;
        if (a == null) { n.Push(0); return; }
        var start = new Vector2(sx, sy);
        var end = new Vector2(ex, ey);
        var direction = end - start;
        float length = direction.Length();
        // Creatures in the way first: the nearest one along the line cuts the walk short.
        float distance = float.MaxValue;
        // Projects each living creature onto the segment. The closest point is at t (clamped to
        // 0–1), and a creature within range plus its personal-space radius of that point records t
        // × length as a blocking distance.
        foreach (var creature in a.Objects.OfType<Creature>())
        {
            if (creature.IsDestroyed || creature.IsDead) continue;
            var p = new Vector2(creature.Position.X, creature.Position.Y);
            float r = PersonalSpace.Radius(n.World, creature);
            // A creature whose personal space already contains the start point is skipped, so one
            // standing at the start does not block its own line.
            if (Vector2.Distance(p, start) < r) continue;
            float t = length > 0f ? Math.Clamp(Vector2.Dot(p - start, direction) / (length * length), 0f, 1f) : 0f;
            // For example, start (0,0), end (10,0), a creature at (5,1) with radius 0.5 and range
            // 1: t is 0.5, the closest point is (5,0), and 1 < 1.5, so distance becomes 5.
            if (Vector2.Distance(p, start + direction * t) < range + r) distance = Math.Min(distance, t * length);
        }
        var walkmesh = a.Walkmesh;
        // Finds the first ground height at the start; each later sample searches near the previous
        // height, so the walk follows the ground step by step.
        float? height = walkmesh.GroundHeight(sx, sy, 1000f, 2000f, false, false, true);
        // Samples every 0.25 m with at least one step; for example, a length of 10 gives 40 steps
        // and 41 samples, counting both ends.
        int steps = Math.Max(1, (int)(length / 0.25f));
        for (int i = 0; i <= steps; i++)
        {
            float t = i / (float)steps;
            // Sampling stops past the nearest blocking creature, so ground beyond it is not
            // tested.
            if (t * length > distance) break;
            float x = sx + direction.X * t, y = sy + direction.Y * t;
            // No ground found near the carried height ends the walk with -1; otherwise the new
            // height carries forward to the next sample.
            if ((height = height.HasValue ? walkmesh.GroundHeight(x, y, height.Value, 1f, false, false, true) : null) == null) { n.Push(-1); return; }
            // A second query at the same point, passing testDynamic, ends the walk with -2 when it
            // finds nothing.
            if (walkmesh.GroundHeight(x, y, height.Value, 1f, false, testDynamic, false) == null) { n.Push(-2); return; }
        }
        // -3 is reported only when a creature was found and the walk up to it did not fail first.
        n.Push(distance < float.MaxValue ? -3 : 1);
    }

    // Whether a path links the two points, answered by the area's tile check.
    [NwnxFunc(Plugin, "GetPathExists")]
    static void PathExists(NwnxCall n)
    {
        var a = PopArea(n);
        var start = n.PopVector(); var end = n.PopVector();
        int radius = n.PopInt();
        if (a == null) { n.Push(0); return; }
        if (radius <= 0) return;
        // The answer comes entirely from TilePathCheck for the two popped vectors and the radius.
        n.Push(TilePathCheck.Exists(a, start, end, radius));
    }

    // Quarter turns, 1 to 3.
    [NwnxFunc(Plugin, "RotateArea")]
    static void Rotate(NwnxCall n)
    {
        var a = PopArea(n); int degrees = n.PopInt();
        // The argument counts quarter turns; values outside 1–3 are ignored.
        if (a != null && degrees is >= 1 and <= 3) AreaRotation.Rotate(n.World, a, degrees);
    }

    // A square of the given half-size centred on the point.
    static List<Vector3> Square(float x, float y, float size) =>
        new()
        {
            new Vector3(x - size, y + size, 0f), new Vector3(x - size, y - size, 0f),
            new Vector3(x + size, y - size, 0f), new Vector3(x + size, y + size, 0f),
        };

    /// <summary>
    /// Builds a trigger whose geometry is a square of half-size size around the position, with the
    /// corners at z 0, and places it in the area at the trigger's own facing. For example, size 2
    /// at (10,10) gives corners from (8,8) to (12,12).
    /// </summary>
    static Trigger PlaceTrigger(NwnxCall n, Area a, Vector3 position, float size, string tag, int type)
    {
        var trigger = new Trigger { Position = position, TriggerType = type, Tag = tag, Geometry = Square(position.X, position.Y, size) };
        n.World.AddToArea(trigger, a, position, trigger.Facing);
        return trigger;
    }

    [NwnxFunc(Plugin, "CreateTransition")]
    static void CreateTransition(NwnxCall n)
    {
        var a = PopArea(n); var target = n.PopObject();
        float x = n.PopFloat(), y = n.PopFloat(), z = n.PopFloat(), size = n.PopFloat();
        string tag = n.PopString();
        // The target must be a door or a waypoint; anything else, or an invalid area, pushes
        // OBJECT_INVALID.
        if (a == null || target is not (Door or Waypoint)) { n.PushObject(GameObject.InvalidId); return; }
        // An empty tag falls back to "AreaTransition"; trigger type 1.
        var trigger = PlaceTrigger(n, a, new Vector3(x, y, z), size, tag.Length > 0 ? tag : "AreaTransition", 1);
        trigger.LinkedTo = target.Tag;
        // The link is stored three ways: the target's tag, flag 1 for a door or 2 for a waypoint,
        // and its object id.
        trigger.LinkedToFlags = (byte)(target is Door ? 1 : 2);
        trigger.TransitionTargetId = target.Id;
        trigger.TransitionResolved = true; // the target object arrives already resolved
        n.PushObject(trigger.Id);
    }

    [NwnxFunc(Plugin, "CreateGenericTrigger")]
    static void CreateGenericTrigger(NwnxCall n)
    {
        var a = PopArea(n);
        // Pops the tag before the size, the reverse of CreateTransition's order.
        float x = n.PopFloat(), y = n.PopFloat(), z = n.PopFloat(); string tag = n.PopString(); float size = n.PopFloat();
        if (a == null) { n.PushObject(GameObject.InvalidId); return; }
        // Trigger type 0, with "GenericTrigger" as the fallback tag.
        n.PushObject(PlaceTrigger(n, a, new Vector3(x, y, z), size, tag.Length > 0 ? tag : "GenericTrigger", 0).Id);
    }

    [NwnxFunc(Plugin, "CreateSoundObject")]
    static void CreateSound(NwnxCall n)
    {
        var a = PopArea(n); var position = n.PopVector(); string resref = n.PopString();
        var template = resref.Length > 0 ? n.World.Resources.ReadGff(resref, 2035) : null; // .uts
        // Needs a valid area, a readable template and a world loader; an empty resref leaves the
        // template null and pushes OBJECT_INVALID.
        if (a == null || template == null || n.World.Loader == null) { n.PushObject(GameObject.InvalidId); return; }
        var sound = n.World.Loader.CreateSound(a, template, position);
        // The created sound carries an empty ResRef rather than the template's.
        sound.ResRef = "";
        n.World.AddToArea(sound, a, position, sound.Facing);
        n.PushObject(sound.Id);
    }

    [NwnxFunc(Plugin, "SetDefaultObjectUiDiscoveryMask")]
    static void DiscoveryMask(NwnxCall n)
    {
        uint areaId = n.PopObjectId(); int type = n.PopInt(); int mask = n.PopInt(); bool preserveExisting = n.PopInt() != 0;
        // OBJECT_INVALID passes straight through to UiDiscoveryDefaults; any other id that does
        // not name an Area is ignored.
        if (areaId != GameObject.InvalidId && n.World.Get(areaId) is not Area) return;
        n.World.System<UiDiscoveryDefaults>().Set(areaId, type, mask, preserveExisting);
    }

    // The exclusion list: object ids left out of GIT exports.
    static HashSet<uint> Excluded(NwnxCall n)
    {
        // Kept in the state returned for OBJECT_INVALID rather than per area, so a single set
        // covers every export; it is created and stored on first use.
        var state = n.State(GameObject.InvalidId);
        if (state.TryGetValue(KeyExcluded, out var v) && v.Value is HashSet<uint> h) return h;
        h = new HashSet<uint>();
        state[KeyExcluded] = new NwnxValue(NwnxType.Object, h);
        return h;
    }

    [NwnxFunc(Plugin, "AddObjectToExclusionList")]
    static void Exclude(NwnxCall n) => Excluded(n).Add(n.PopObjectId());

    [NwnxFunc(Plugin, "RemoveObjectFromExclusionList")]
    static void Include(NwnxCall n) => Excluded(n).Remove(n.PopObjectId());

    static string ExportPath(NwnxCall n, string file)
    {
        // A "nwnx" folder under the persistence user root, created when missing.
        string dir = Path.Combine(n.World.System<PersistenceSystem>().UserRoot, "nwnx");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, file);
    }

    // A file name of at most 16 characters that is a plain name, never a path,
    // a drive or a path-shaped string (".", "..", "C:foo").
    private static bool ValidFileName(string name) =>
        name.Length > 0 && name.Length <= 16 && GamePaths.IsPlainName(name);

    [NwnxFunc(Plugin, "ExportGIT")]
    static void ExportGit(NwnxCall n)
    {
        var a = PopArea(n); string resref = n.PopString();
        // Pops the resref, then the locals flag, the UUID flag, the filter bits and the version
        // string, in that order.
        bool exportLocals = n.PopInt() != 0, exportUUID = n.PopInt() != 0;
        int filters = n.PopInt(); n.PopString(); // the file version is ignored
        if (a == null) { n.Push(0); return; }
        // An empty resref falls back to the area's own.
        if (resref.Length == 0) resref = a.ResRef;
        if (resref.Length > 16) return;
        // For example, "my_area" passes, while "../x" or "C:foo" pushes 0.
        if (!ValidFileName(resref)) { n.Push(0); return; }

        var excluded = Excluded(n);
        // Drops ids that no longer resolve to an object before filtering.
        excluded.RemoveWhere(id => n.World.Get(id) == null); // a destroyed object leaves the list

        // Objects in the exclusion set are left out of the GIT that AuroraSaveResources builds.
        var git = AuroraSaveResources.Git(n.World, a, n.Registry.Log, false, o => !excluded.Contains(o.Id));
        // The area's display overrides go along as AreaProperties.
        git.SetStruct("AreaProperties", AreaProperties(a, Env(n, a)));

        // For example, filters 65 (1 + 64) removes "Creature List" and "Placeable List".
        foreach (var (bit, list) in FilterLists)
            if ((filters & bit) != 0) git.Remove(list);

        if (exportLocals) ObjectSerializer.WriteLocals(git, a.Locals);
        // UUID is written only when asked for and the area has one.
        if (exportUUID && a.Uuid is { } uuid) git.SetString("UUID", uuid);

        // The file name is lowercased, so "MyArea" becomes myarea.git; the push reports whether
        // the write succeeded.
        n.Push(TryWrite(n, ExportPath(n, resref.ToLowerInvariant() + ".git"), Gff.Write(git, "GIT ")));
    }

    [NwnxFunc(Plugin, "ExportARE")]
    static void ExportAre(NwnxCall n)
    {
        var a = PopArea(n);
        // Pops resref, name, tag, then the version string.
        string resref = n.PopString(); string name = n.PopString(), tag = n.PopString();
        n.PopString(); // the file version is ignored
        if (a == null) { n.Push(0); return; }
        if (resref.Length > 16) return;
        // Unlike ExportGit, an empty resref is not replaced with the area's own, so it fails the
        // name check and pushes 0.
        if (!ValidFileName(resref)) { n.Push(0); return; }

        // An empty name uses a clone of the area's name, and an empty tag keeps the area's tag.
        var are = Are(a, Env(n, a), resref.ToLowerInvariant(),
            name.Length > 0 ? new LocString(name) : a.Name.Clone(),
            tag.Length > 0 ? tag : a.Tag);
        n.Push(TryWrite(n, ExportPath(n, resref.ToLowerInvariant() + ".are"), Gff.Write(are, "ARE ")));
    }

    // A path that cannot be written (a read-only user directory) is logged and
    // reported as a failed export.
    static bool TryWrite(NwnxCall n, string path, byte[] data)
    {
        // WriteAllBytes replaces any existing file at the path.
        try { File.WriteAllBytes(path, data); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            n.Registry.Log($"[nwnx] export to {path} failed: {e.Message}");
            return false;
        }
    }

    static GffStruct Are(Area a, AreaEnvironment env, string resref, LocString name, string tag)
    {
        var src = a.Are; // the blueprint's light/audio/visibility fields carry through
        // Weather, wind power, rest, fog amounts and skybox come from env; lighting, flags and
        // check modifiers come from the ARE with the same defaults the getters use (45, 60, 3).
        var are = new GffStruct(0)
            .SetLocString("Name", name)
            .SetString("Tag", tag)
            .SetString("ResRef", resref)
            .SetInt("Width", a.Width)
            .SetInt("Height", a.Height)
            .SetResRef("Tileset", a.Tileset)
            .SetInt("ChanceLightning", env.ChanceLightning)
            .SetInt("ChanceRain", env.ChanceRain)
            .SetInt("ChanceSnow", env.ChanceSnow)
            .SetByte("DayNightCycle", (int)src.GetInt("DayNightCycle", 0))
            .SetDWord("Flags", Dw(src, "Flags"))
            .SetFloat("FogClipDist", src.GetFloat("FogClipDist", 45f))
            .SetByte("IsNight", (int)src.GetInt("IsNight", 0))
            .SetByte("LightingScheme", (int)src.GetInt("LightingScheme", 0))
            .SetWord("LoadScreenID", (int)src.GetInt("LoadScreenID", 0))
            .SetInt("ModListenCheck", (int)src.GetInt("ModListenCheck", 0))
            .SetInt("ModSpotCheck", (int)src.GetInt("ModSpotCheck", 0))
            .SetDWord("MoonAmbientColor", Dw(src, "MoonAmbientColor"))
            .SetDWord("MoonDiffuseColor", Dw(src, "MoonDiffuseColor"))
            .SetByte("MoonFogAmount", env.MoonFog)
            .SetDWord("MoonFogColor", Dw(src, "MoonFogColor"))
            .SetByte("MoonShadows", (int)src.GetInt("MoonShadows", 0))
            .SetByte("NoRest", env.NoRest ? 1 : 0)
            .SetResRef("OnHeartbeat", a.Script("OnHeartbeat"))
            .SetResRef("OnUserDefined", a.Script("OnUserDefined"))
            .SetResRef("OnEnter", a.Script("OnEnter"))
            .SetResRef("OnExit", a.Script("OnExit"))
            .SetByte("PlayerVsPlayer", (int)src.GetInt("PlayerVsPlayer", 3))
            .SetByte("ShadowOpacity", (int)src.GetInt("ShadowOpacity", 60))
            .SetByte("SkyBox", env.SkyBox)
            .SetDWord("SunAmbientColor", Dw(src, "SunAmbientColor"))
            .SetDWord("SunDiffuseColor", Dw(src, "SunDiffuseColor"))
            .SetByte("SunFogAmount", env.SunFog)
            .SetDWord("SunFogColor", Dw(src, "SunFogColor"))
            .SetByte("SunShadows", (int)src.GetInt("SunShadows", 0))
            .SetInt("WindPower", env.WindPower);
        // The tile list is taken from the ARE struct that AuroraSaveResources builds for the area.
        are.SetList("Tile_List", AuroraSaveResources.Are(a).GetList("Tile_List"));
        return are;
    }

    /// <summary>
    /// Reads the field as an int, defaulting to 0, and reinterprets it as unsigned; for example, -1
    /// gives 0xFFFFFFFF.
    /// </summary>
    static uint Dw(GffStruct s, string f) => (uint)s.GetInt(f, 0);

    // The display overrides an exported GIT carries; unset sun/moon directions fall
    // back to the default, an unscripted wind to zero.
    static GffStruct AreaProperties(Area a, AreaEnvironment env)
    {
        var src = a.Are;
        var sun = env.SunDirectionSet ? env.SunDirection : DefaultLightDirection;
        var moon = env.MoonDirectionSet ? env.MoonDirection : DefaultLightDirection;
        var wind = env.WindScripted ? env.WindDirection : Vector3.Zero;

        // Colours are copied as stored in the ARE, DisplayName is always empty, and
        // GrassDefDisabled mirrors env.DefaultGrassDisabled.
        return new GffStruct(100)
            .SetInt("AmbientSndDay", env.AmbientDay)
            .SetInt("AmbientSndNight", env.AmbientNight)
            .SetInt("AmbientSndDayVol", env.AmbientDayVolume)
            .SetInt("AmbientSndNitVol", env.AmbientNightVolume)
            .SetInt("MusicBattle", env.MusicBattle)
            .SetInt("MusicDay", env.MusicDay)
            .SetInt("MusicNight", env.MusicNight)
            .SetInt("MusicDelay", env.MusicDelay)
            .SetByte("SkyBox", env.SkyBox)
            .SetDWord("SunAmbientColor", Dw(src, "SunAmbientColor"))
            .SetDWord("SunDiffuseColor", Dw(src, "SunDiffuseColor"))
            .SetDWord("SunFogColor", Dw(src, "SunFogColor"))
            .SetByte("SunFogAmount", env.SunFog)
            .SetDWord("MoonAmbientColor", Dw(src, "MoonAmbientColor"))
            .SetDWord("MoonDiffuseColor", Dw(src, "MoonDiffuseColor"))
            .SetDWord("MoonFogColor", Dw(src, "MoonFogColor"))
            .SetByte("MoonFogAmount", env.MoonFog)
            .SetFloat("SunDirectionX", sun.X).SetFloat("SunDirectionY", sun.Y).SetFloat("SunDirectionZ", sun.Z)
            .SetFloat("MoonDirectionX", moon.X).SetFloat("MoonDirectionY", moon.Y).SetFloat("MoonDirectionZ", moon.Z)
            .SetFloat("WindDirectionX", wind.X).SetFloat("WindDirectionY", wind.Y).SetFloat("WindDirectionZ", wind.Z)
            .SetFloat("WindMagnitude", env.WindScripted ? env.WindMagnitude : 0f)
            .SetFloat("WindYaw", env.WindScripted ? env.WindYaw : 0f)
            .SetFloat("WindPitch", env.WindScripted ? env.WindPitch : 0f)
            .SetString("DisplayName", "")
            .SetByte("GrassDefDisabled", env.DefaultGrassDisabled ? 1 : 0);
    }
}
