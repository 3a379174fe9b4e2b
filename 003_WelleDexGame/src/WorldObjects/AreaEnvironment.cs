/*
 * Holds an area's environment state, filled once by Load and then changed in place. Load takes
 * music and ambient settings from the AreaProperties struct of the .git, and weather, fog, sky and
 * rest settings from the .are. It then derives the wind values from WindPower. AreaSettings.Of
 * loads the environment on first use and stores it on the area, and Clone gives a copied area its
 * own instance.
 */
using WelleDex.Game.Objects;

namespace WelleDex.Game.WorldObjects;

/// <summary>An area's music, ambient sound, weather, fog, sky, wind and lighting settings, read
/// from its .are and .git and changed by scripts at run time.</summary>
public sealed class AreaEnvironment
{
    public int MusicDay;
    public int MusicNight;
    public int MusicBattle;
    public int MusicDelay;
    public bool MusicPlaying = true;
    public int AmbientDay;
    public int AmbientNight;
    public int AmbientDayVolume;
    public int AmbientNightVolume;
    public bool AmbientPlaying = true;
    public bool BattlePlaying;
    public int ChanceRain;
    public int ChanceSnow;
    public int ChanceLightning;
    public int WindPower;
    public int WeatherOverride = -1;
    public int RolledWeather;
    public double NextWeatherRoll;
    public int SunFog;
    public int MoonFog;
    public int SkyBox;
    public bool NoRest;
    /// <summary>
    /// Read together with SunDirectionSet; the default vector alone does not show whether a value
    /// was ever assigned.
    /// </summary>
    public System.Numerics.Vector3 SunDirection = new(-1f, -1f, -1f);
    public bool SunDirectionSet;
    public System.Numerics.Vector3 MoonDirection = new(-1f, -1f, -1f);
    public bool MoonDirectionSet;
    public System.Numerics.Vector3 WindDirection = new(1f, 1f, 0f);
    public float WindMagnitude;
    public float WindYaw;
    public float WindPitch;
    public bool WindScripted;
    public bool TileBorderDisabled;
    public bool DefaultGrassDisabled;
    public bool LightingDirty;
    public Dictionary<int, object> GrassOverrides = new();
    public Dictionary<uint, bool[]> Explored = new();
    public Dictionary<uint, List<PersonalMapPin>> PersonalMapPins = new();

    public static AreaEnvironment Load(Aurora.Resources.ResMan rm, Areas.Area area)
    {
        var are = area.Are;
        // An instance made at run time has a fresh resref such as nw_0, so its .git is read under
        // SourceResRef, the resref it was made from.
        var git = rm.ReadGff(area.SourceResRef.Length > 0 ? area.SourceResRef : area.ResRef,
            Aurora.Resources.ResType.Git);
        // With no .git, or no AreaProperties in it, an empty struct is used, so music reads 0 and
        // both ambient volumes read 127.
        var props = git?.GetStruct("AreaProperties") ?? new Aurora.Formats.GffStruct(0u);
        // Wind follows WindPower: 1 gives magnitude 1, yaw 100, pitch 3; 2 gives 2, 150, 5. Any
        // other value, 0 or 3 for example, leaves all three at zero.
        var env = new AreaEnvironment
        {
            MusicDay = (int)props.GetInt("MusicDay", 0),
            MusicNight = (int)props.GetInt("MusicNight", 0),
            MusicBattle = (int)props.GetInt("MusicBattle", 0),
            MusicDelay = (int)props.GetInt("MusicDelay", 0),
            AmbientDay = (int)props.GetInt("AmbientSndDay", 0),
            AmbientNight = (int)props.GetInt("AmbientSndNight", 0),
            AmbientDayVolume = (int)props.GetInt("AmbientSndDayVol", 127),
            AmbientNightVolume = (int)props.GetInt("AmbientSndNitVol", 127),
            ChanceRain = (int)are.GetInt("ChanceRain", 0),
            ChanceSnow = (int)are.GetInt("ChanceSnow", 0),
            ChanceLightning = (int)are.GetInt("ChanceLightning", 0),
            WindPower = (int)are.GetInt("WindPower", 0),
            SunFog = (int)are.GetInt("SunFogAmount", 0),
            MoonFog = (int)are.GetInt("MoonFogAmount", 0),
            SkyBox = (int)are.GetInt("SkyBox", 0),
            NoRest = are.GetInt("NoRest", 0) != 0,
        };
        (env.WindMagnitude, env.WindYaw, env.WindPitch) = env.WindPower switch
        {
            1 => (1f, 100f, 3f),
            2 => (2f, 150f, 5f),
            _ => (0f, 0f, 0f),
        };
        return env;
    }

    /// <summary>A copy for another area: exploration and map pins start empty, grass overrides
    /// are copied.</summary>
    public AreaEnvironment Clone()
    {
        // MemberwiseClone copies value fields such as the vectors but shares the dictionaries, so
        // each dictionary is replaced below. The new GrassOverrides still holds the same value
        // objects as the original.
        var copy = (AreaEnvironment)MemberwiseClone();
        copy.Explored = new Dictionary<uint, bool[]>();
        copy.PersonalMapPins = new Dictionary<uint, List<PersonalMapPin>>();
        copy.GrassOverrides = new Dictionary<int, object>(GrassOverrides);
        return copy;
    }
}

/// <summary>
/// Of assigns through ??=, so later calls return the same instance and its changes persist. Resolve
/// returns a non-area target's Area. A null target falls back to self when self is an area, else to
/// self's Area.
/// </summary>
public static class AreaSettings
{
    /// <summary>The area's environment, loaded on first use.</summary>
    public static AreaEnvironment Of(World world, Areas.Area area) =>
        area.Environment ??= AreaEnvironment.Load(world.Resources, area);

    /// <summary>The area <paramref name="target"/> is or stands in; without a target, that of
    /// <paramref name="self"/>.</summary>
    public static Areas.Area? Resolve(GameObject? target, GameObject? self) => target switch
    {
        Areas.Area a => a,
        null => self as Areas.Area ?? self?.Area,
        _ => target.Area,
    };
}
