/*
 * Holds the state of one loaded area: the .are struct, the music and ambient settings filled in by
 * the loader, the tile array, one combined walkmesh, and the objects placed in it. Describe packs
 * this state into a LoadAreaMessage. It reads lighting, fog, flags and sky values from the .are
 * struct each time it is called, so later edits to Are show up. The door and trigger arrays and
 * both pathfinders are lazily built caches. Anyone who changes Objects or the walkmesh must set
 * the relevant cache to null so it is rebuilt on next access.
 */
using System.Numerics;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;
using WelleDex.Game.WorldObjects;
using WelleDex.Net;

namespace WelleDex.Game.Areas;

/// <summary>A loaded area: tiles, static walkmesh, and every object inside it.</summary>
public sealed class Area : GameObject
{
    /// <summary>
    /// Edge length of one grid cell in world units. The loader centres tile i at ((i % Width) +
    /// 0.5) * 10 along X.
    /// </summary>
    public const float TileSize = 10f;

    /// <summary>The .are GFF: tileset, lighting, fog, name.</summary>
    public GffStruct Are = new();
    public GffStruct Properties = new();
    public int MusicDay;
    public int MusicNight;
    public int MusicBattle;
    public int AmbientDay;
    public int AmbientNight;
    public int AmbientDayVolume = 64;
    public int AmbientNightVolume = 64;
    public int MusicDelay;

    public string Tileset = "";
    public int Width;
    public int Height;
    public TileInfo[] Tiles = [];
    /// <summary>
    /// Set to null by the loader whenever a trigger is added to this area.
    /// </summary>
    public Trigger[] TriggerCache;
    public Door[] DoorCache;
    public float TileHeightStep = 5f;

    public readonly Walkmesh Walkmesh = new();
    public readonly List<GameObject> Objects = [];
    Pathfinder _pathfinder;
    /// <summary>Stats-blind variant for movement; see Pathfinder's movementMode.</summary>
    Pathfinder _movementPathfinder;

    public AreaEnvironment Environment;
    public string SourceResRef = "";

    /// <summary>
    /// Built from Objects on first read and kept until DoorCache is set back to null. A door added
    /// without clearing it would be missing from this array.
    /// </summary>
    public Door[] Doors => DoorCache ??= [.. Objects.OfType<Door>()];

    public override ObjectType Type => ObjectType.Area;

    /// <summary>
    /// Flags is a bit field: 1 is interior, 2 is underground and 4 is natural. For example, Flags 5
    /// reports interior and natural but not underground.
    /// </summary>
    public bool IsInterior => (Are.GetInt("Flags") & 1) != 0;
    public bool IsUnderground => (Are.GetInt("Flags") & 2) != 0;
    public bool IsNatural => (Are.GetInt("Flags") & 4) != 0;
    /// <summary>
    /// Both start at 0x7F000000 until NoteEntryEvent records an entering or exiting object.
    /// </summary>
    public uint LastEntered = 0x7F000000u, LastLeft = 0x7F000000u;

    public readonly CreatureGrid CreatureGrid = new();

    /// <summary>
    /// ShadowOpacity defaults to 60 and is clamped to 0..100, so a stored 150 is sent as 100.
    /// FogClipDist defaults to 45 when absent, and SkyBox is sent as the decimal text of its
    /// integer.
    /// </summary>
    public LoadAreaMessage Describe(TalkTable tlk) => new()
    {
        AreaId = Id, ResRef = ResRef, Name = Name.Resolve(tlk),
        Tileset = Tileset, Width = Width, Height = Height, Tiles = Tiles,
        IsNight = Are.GetInt("IsNight") != 0,
        IsInterior = IsInterior, IsUnderground = IsUnderground, IsNatural = IsNatural,
        SunAmbient = (uint)Are.GetInt("SunAmbientColor"), SunDiffuse = (uint)Are.GetInt("SunDiffuseColor"), SunFogColor = (uint)Are.GetInt("SunFogColor"),
        MoonAmbient = (uint)Are.GetInt("MoonAmbientColor"), MoonDiffuse = (uint)Are.GetInt("MoonDiffuseColor"), MoonFogColor = (uint)Are.GetInt("MoonFogColor"),
        SunFogAmount = (byte)Are.GetInt("SunFogAmount"), MoonFogAmount = (byte)Are.GetInt("MoonFogAmount"),
        SunShadows = Are.GetInt("SunShadows") != 0, MoonShadows = Are.GetInt("MoonShadows") != 0,
        FogClipDistance = Are.GetFloat("FogClipDist", 45f), SkyBox = Are.GetInt("SkyBox").ToString(),
        MusicDay = MusicDay, MusicNight = MusicNight, MusicBattle = MusicBattle,
        AmbientDay = AmbientDay, AmbientNight = AmbientNight,
        AmbientDayVolume = AmbientDayVolume, AmbientNightVolume = AmbientNightVolume,
        MusicDelay = MusicDelay,
        DayNightCycle = Are.GetInt("DayNightCycle") != 0,
        LoadScreen = (int)Are.GetInt("LoadScreenID"), ShadowOpacity = (byte)Math.Clamp(Are.GetInt("ShadowOpacity", 60), 0, 100),
    };

    public IEnumerable<T> ObjectsOf<T>() where T : GameObject => Objects.OfType<T>();

    internal void NoteEntryEvent(string field, EventContext ctx)
    {
        // Only the OnEnter and OnExit fields record anything; any other event name leaves both
        // values unchanged.
        if (field == "OnEnter") LastEntered = ctx.Obj("Entering");
        else if (field == "OnExit") LastLeft = ctx.Obj("Exiting");
    }

    /// <summary>
    /// Drops both planners so the next read of Pathfinder or MovementPathfinder builds a fresh one
    /// against the current walkmesh.
    /// </summary>
    internal void ResetPathfinders()
    {
        _pathfinder = null;
        _movementPathfinder = null;
    }

    public Pathfinder Pathfinder => _pathfinder ??= new(this);
    /// <summary>See Pathfinder's movementMode: a stat-blind plan for creatures actually moving.</summary>
    public Pathfinder MovementPathfinder => _movementPathfinder ??= new(this, movementMode: true);
    /// <summary>
    /// Drops only the ordinary planner; the movement planner stays cached.
    /// </summary>
    internal void ResetPathfinder() => _pathfinder = null;
}
