using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using WelleDex.Content;

namespace WelleDex.Client.Views.WorldFx.Logic;

/// <summary>
/// The build of a bound Point2Point beam: which emitters decorate it, which reattachable references mark its endpoints,
/// and whether the stock connector is still needed.
/// </summary>
public static class BeamModelLayout
{
    /// <summary>Model decorations (crown and similar), each placed through its own part's at-rest hierarchy: <paramref name="Transform"/>
    /// is the owning part's global pose, <paramref name="Targeted"/> whether that part carries a reattachable reference endpoints move to.</summary>
    public readonly record struct Decoration(EmitterData Data, Matrix4x4 Transform, bool Targeted = false);

    /// <summary>
    /// Yields one decoration per part with a non-lightning emitter. transforms[i] is taken as part
    /// i's rest pose, so RestGlobals must return one entry per part, in part order.
    /// </summary>
    public static IEnumerable<Decoration> Decorations(ModelData model)
    {
        var transforms = model.RestGlobals();
        for (var i = 0; i < model.Parts.Count; i++)
        {
            var emitter = model.Parts[i].Emitter;
            // Parts with no emitter, or with a lightning emitter, are not decorations.
            if (emitter == null || emitter.Is("Lightning")) continue;
            yield return new Decoration(emitter, transforms[i], CanTarget(model, i));
        }
    }

    public static IEnumerable<ModelReference> EndpointReferences(ModelData model)
    {
        foreach (var part in model.Parts)
        {
            var reference = part.Reference;
            if (reference is not { Reattachable: true, Model: not null and not "" }) continue;
            // A reference counts only if its parent index is in range and that parent's emitter is
            // a lightning emitter. A bad parent index is skipped, never used to index.
            if (part.Parent < 0 || part.Parent >= model.Parts.Count || model.Parts[part.Parent].Emitter is not { } carrier || !carrier.Is("Lightning")) continue;
            yield return reference;
        }
    }

    /// <summary>
    /// True only for an in-range part whose emitter passes PointToPoint.Supports and that has a
    /// direct child with a named reattachable reference. Anything else is false.
    /// </summary>
    public static bool CanTarget(ModelData model, int part)
    {
        if (part >= 0 && part < model.Parts.Count && model.Parts[part].Emitter is { } owner && PointToPoint.Supports(owner))
            return model.Parts.Any(p => p.Parent == part && p.Reference is { Reattachable: true, Model: not null and not "" });
        return false;
    }

    /// <summary>Point2Point beams that could not be built need the stock program placed between the endpoints. That is only a fallback:
    /// models with their own lightning emitters provide their own connectors.</summary>
    public static bool NeedsLegacyConnector(ModelData model, bool boundPointToPoint = false)
        => model.Parts.Any(p => p.Emitter is { P2P: true })
            && !model.Parts.Any(p => p.Emitter is { } e && e.Is("Lightning"))
            && (!boundPointToPoint || model.Parts.Where((p, i) => p.Emitter is { P2P: true } && !CanTarget(model, i)).Any());
}
