using System;
using System.Linq;
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;
using WelleDex.Game.Requests;

namespace WelleDex.Game.WorldObjects;

/// <summary>
/// Outdoor weather: a probability per area, rolled at intervals, overridable per area.
/// </summary>
public sealed class WeatherSystem : IWorldSystem
{
    public const double RollInterval = 300.0;

    private readonly World _world;
    private double _next;

    /// <summary>Step order among the world systems.</summary>
    public int Order => 30;

    public WeatherSystem(World world) => _world = world;

    public void Step(float dt)
    {
        // Areas are scanned at most every 5 time units. Each area's own NextWeatherRoll decides
        // whether it rolls.
        if (_world.Time < _next) return;
        _next = _world.Time + 5;
        foreach (Area area in _world.Areas)
        {
            // An area without settings of its own is only rolled once a player character is in it.
            if (area.Environment == null && !area.Objects.Any(o => o is Creature { IsPC: true })) continue;
            AreaEnvironment env = AreaSettings.Of(_world, area);
            if (_world.Time < env.NextWeatherRoll) continue;
            // Clients are told only when the visible weather changes. Interiors and overridden
            // areas stay silent however the roll lands.
            int before = Current(area, env);
            Roll(env);
            // The roll still happens under an override, so a current roll is ready once the
            // override is cleared.
            env.NextWeatherRoll = _world.Time + RollInterval;
            int now = Current(area, env);
            if (now != before) _world.Output?.Notify("weather", area, Data(area, env));
        }
    }

    /// <summary>
    /// Roll the weather on one die: snow first, then rain, so the two chances are mutually exclusive.
    /// </summary>
    public static void Roll(AreaEnvironment env)
    {
        int r = System.Random.Shared.Next(100);
        // With ChanceSnow 20 and ChanceRain 30: r 0–19 snows (2), 20–49 rains (1), 50–99 is clear
        // (0). Past a sum of 100, rain gets only the remainder.
        env.RolledWeather = r < env.ChanceSnow ? 2 : r < env.ChanceSnow + env.ChanceRain ? 1 : 0;
    }

    /// <summary>
    /// What clients see. Interior areas are always clear, whatever the override.
    /// </summary>
    public static object Data(Area area, AreaEnvironment env) => new { Weather = Current(area, env), Lightning = env.ChanceLightning };

    public static int Current(Area area, AreaEnvironment env)
        => area.IsInterior ? 0 : env.WeatherOverride >= 0 ? env.WeatherOverride : env.RolledWeather;
}
