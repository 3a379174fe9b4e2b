/*
 * Builds a projectile from a visual effect's impact program, but only for type 10 programs that
 * name a model, mapping numeric parameters to named orientation and path; FlightSeconds turns
 * distance into seconds by timing.
 */
using WelleDex.Aurora.Formats;
using WelleDex.Game.Spells;

namespace WelleDex.Client.Views.WorldFx.Logic;

/// <summary>Projectile described by a visualeffects.2da row's impact program when that ProgFx.2da program is of type 10.</summary>
public sealed record SpellProjectile(string Model, string Orientation, string Path, string Timing)
{
    public static SpellProjectile? FromVisual(TwoDA visuals, TwoDA programs, int visual)
    {
        var program = visuals.GetInt(visual, "ProgFX_Impact", -1);
        // A -1 default from either lookup fails these checks and yields null.
        if (program < 0 || programs.GetInt(program, "Type", -1) != 10) return null;
        var model = programs.Get(program, "Param1");
        if (model.Length == 0) return null;
        return new SpellProjectile(model,
            programs.GetInt(program, "Param3", 0) switch { 1 => "target", 2 => "path", _ => "none" },
            programs.GetInt(program, "Param4", 0) switch
            {
                2 => "ballistic", 3 => "highballistic", 4 => "burstup", 5 => "accelerating", 6 => "spiral", 7 => "linked", 8 => "bounce",
                9 => "burst", 10 => "linkedburstup", 11 => "triplehit", 12 => "triplemiss", 13 => "doubleballistic", _ => "homing",
            },
            programs.Get(program, "Param5").ToLowerInvariant());
    }

    /// <summary>
    /// Linear timing covers 50 units per second and linear2 covers 25, each taking at least 0.1 s;
    /// for example, 20 units under linear takes 0.4 s.
    /// </summary>
    public float FlightSeconds(float distance) => Timing switch
    {
        "linear" => Math.Max(0.1f, distance / 50),
        "linear2" => Math.Max(0.1f, distance / 25),
        _ => SpellTable.ProjectileFlightTime(distance),
    };
}
