using Godot;
using WelleDex.Content;

namespace WelleDex.Client.Rendering.Emitters;

// What an emitter summary says about its particles (EmitterRange.Of).
public struct EmitterRange
{
    public float MaxBirthRate, MaxLife;
    public bool BirthRateKeyed, DetonationEvents;

    // Largest birth rate and lifetime over the base values and the part's
    // animation keys, and whether any animation has a detonate event.
    public static EmitterRange Of(EmitterData e, string part, IEnumerable<ModelAnimation>? animations)
    {
        var r = new EmitterRange { MaxBirthRate = e.BirthRate, MaxLife = e.LifeExpectancy };
        // With no animations the base values stand, and neither flag is set.
        if (animations == null) return r;
        foreach (var anim in animations)
        {
            r.DetonationEvents |= anim.Events.Any(k => k.Event.Equals("detonate", StringComparison.OrdinalIgnoreCase));
            // An animation without a track for this part adds only to the detonate check.
            if (!anim.Tracks.TryGetValue(part, out var track)) continue;
            if (track.EmitterKeys.TryGetValue(EmitterParam.BirthRate, out var birth))
            {
                r.MaxBirthRate = Math.Max(r.MaxBirthRate, birth.Max(0));
                // This is set whenever the part's track keys BirthRate, whatever the keyed values
                // are.
                r.BirthRateKeyed = true;
            }
            if (track.EmitterKeys.TryGetValue(EmitterParam.LifeExp, out var life))
                r.MaxLife = Math.Max(r.MaxLife, life.Max(0));
        }
        return r;
    }
}

// Per-emitter options: a burst variant for one-shot detonations, state
// warm-up for effects alive before the scene and an override for chunks.
public sealed class EmitterOptions
{
    public EmitterRange Range;
    public bool Warm;            // unkeyed emitters start at steady state instead of empty
    public bool BurstUnkeyed;    // no BirthRate keys: one-shot detonation burst
    public Func<string, (Mesh Mesh, Sellarenl Sellarenl)?>? Chunk;
}
