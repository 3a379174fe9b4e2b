using System;
using WelleDex.Net;
using Godot;
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using WelleDex.Client.Preferences;
using WelleDex.Content;

namespace WelleDex.Client.Views;

/// <summary>
/// The light a lit creature carries: IPRP_VISUALFX(LIGHTSOURCE) decoded to the
/// progfx model whose looping light track shines -- torch flame, lantern glow.
/// </summary>
public static class CreatureLight
{
    /// <summary>Anchor node, so a replacing cast cleans up after itself.</summary>
    public const string NodeName = "CreatureLight";

    /// <summary>Effect casters share one layer.</summary>
    public const uint CasterLayer = 0x40000;

    public readonly record struct Spec(Color Color, float Radius, bool Shadow);

    /// <summary>The brightest lighting source among a look's equipped items,
    /// or null when none.</summary>
    public static Spec? For(Appearance a, ClientContent content)
    {
        Spec? best = null;
        foreach (ItemVisual item in a.Equipment)
        {
            // Items whose LightColor is 0xFF are skipped before any table lookup.
            if (item.LightColor == 0xFF) continue;
            if (FromProperty(item.LightColor, item.LightLevel, content) is not { } spec) continue;
            // Only a strictly brighter light replaces the current one, so ties keep the earlier
            // item; brightness sums the channels, so 1.0,1.0,0.5 scores 2.5.
            if (best is { } b && !(Brightness(spec.Color) > Brightness(b.Color))) continue;
            best = spec;
        }
        return best;
    }

    static float Brightness(Color c) => c.R + c.G + c.B;

    /// <summary>Decode one itemdef LIGHTSOURCE property via the data tables:
    /// iprp_color names the colour, iprp_lightcost the reach with the progfx
    /// table's own suffix, visualeffects names the exact progfx row.</summary>
    public static Spec? FromProperty(int color, int level, ClientContent content)
    {
        ResMan rm = content.Resources;
        string name = rm.TwoDA("iprp_color").Get(color, "Label").ToUpperInvariant();
        string cost = rm.TwoDA("iprp_lightcost").Get(level, "Label");
        // The reach is the text between the first '(' and the first "m)": a label ending "(20m)"
        // gives 20, so a YELLOW colour yields VFX_DUR_LIGHT_YELLOW_20.
        int open = cost.IndexOf('(');
        int close = cost.IndexOf("m)", StringComparison.Ordinal);
        // An empty colour label, or a reach with no "m)" after its '(', yields no light.
        if (name.Length == 0 || open < 0 || close <= open) return null;
        string resref = "VFX_DUR_LIGHT_" + name + "_" + cost[(open + 1)..close];

        TwoDA vfx = rm.TwoDA("visualeffects");
        for (int i = 0; i < vfx.RowCount; ++i)
        {
            // Labels compare case-insensitively, and the first matching row decides even when its
            // ProgFX_Duration is missing.
            if (!string.Equals(vfx.Get(i, "Label"), resref, StringComparison.OrdinalIgnoreCase)) continue;
            return FromProgFx(vfx.GetInt(i, "ProgFX_Duration", -1), content);
        }
        return null;
    }

    /// <summary>The light a progfx model's looping track emits: its last
    /// colour and radius, and the base-model part (if any) carrying it.</summary>
    public static Spec? FromProgFx(int prog, ClientContent content)
    {
        if (prog < 0) return null;
        TwoDA progfx = content.Resources.TwoDA("progfx");
        // Any other progfx type gives no light.
        if (progfx.GetInt(prog, "Type", -1) != 4) return null;           // instanced model
        ModelData? model = content.Models.Get(progfx.Get(prog, "Param7"));
        if (model is null) return null;
        if (!model.Animations.TryGetValue(progfx.Get(prog, "Param1"), out ModelAnimation? anim)) return null;

        // The torch's other tracks animate geometry; only the looping light
        // track carries colours.
        foreach ((string part, AnimationTrack track) in anim.Tracks)
        {
            // Only the first track with light colours counts; any later ones are ignored.
            if (track.LightColors.Length == 0) continue;
            int pi = model.FindPart(part);
            LightData? light = pi >= 0 ? model.Parts[pi].Light : null;
            // The last keyframe is taken as the steady colour and radius.
            System.Numerics.Vector3 c = track.LightColors[^1];
            // Without radius keys, the part's own light radius is used, or 10 when no part carries
            // a light.
            float radius = track.LightRadii.Length == 0 ? light?.Radius ?? 10f : track.LightRadii[^1];
            return new Spec(new Color(c.X, c.Y, c.Z), radius, light?.Shadow ?? false);
        }
        return null;
    }

    /// <summary>Set <paramref name="view"/>'s carried light to <paramref name="spec"/>,
    /// or drop it (null). The light rides the left hand, eye height.</summary>
    public static void Apply(Node3D view, Spec? spec)
    {
        // A prior cast's light goes at once -- a blow-out must not leave it.
        Node? old = view.GetNodeOrNull(NodeName);
        // RemoveChild detaches at once, so the new light can take NodeName instead of a renamed
        // duplicate; QueueFree only frees it later.
        if (old is not null) { view.RemoveChild(old); old.QueueFree(); }
        if (spec is not { } s) return;

        var light = new OmniLight3D
        {
            Name = NodeName,
            LightColor = s.Color,
            LightEnergy = Energy,
            OmniRange = s.Radius * RangeScale,
            OmniAttenuation = Attenuation,
            ShadowEnabled = s.Shadow && GraphicsApply.ShadowsOn,
            ShadowCasterMask = CasterLayer,         // its own torch blocks it
            ShadowOpacity = ShadowOpacity,
            Position = new Vector3(0f, Forward, Height),
        };
        view.AddChild(light);
    }

    // -- tuned knobs a designer may edit in code ----------------------------

    /// <summary>Eye height -- the forearm is held out to that side.</summary>
    public static float Height = 3.7f;
    /// <summary>Radius tile to Godot units: max(4, trunc(r * 0.6))(r + 1) comes
    /// to 2.37x the progfx tile, amortised over r < 5's lower floor and the
    /// barely-visible truncation jumps.</summary>
    public static float RangeScale = 2.37f;
    /// <summary>Falloff power: single-source rooms read ~1 at 1.4 m and ~0.4 at
    /// 2 m, where 2.0 dips to ~0.35 and 3 to ~0.1 (measured 12.05-13.62), so
    /// the smoother 2.15 sits on that curve past the point-blank peak.</summary>
    public static float Attenuation = 2.15f;
    /// <summary>TORCH_FIRE's colour is 1.0,1.0,0.5 -- all three clipped to 1.0
    /// in a plain framebuffer; energy 5.9 reads like the tonemapped viewer.</summary>
    public static float Energy = 5.9f;
    /// <summary>Metres along the heading: the torch is held out in front, so
    /// its own head never swallows the point-blank light (TORCH_FIRE's light
    /// spans ~0.15-0.25 along X in a 1.4 m creature).</summary>
    public static float Forward = 0.4f;
    /// <summary>Godot's hard shadows sit ~30% deeper than tonemapped NWN's
    /// soft penumbrae.</summary>
    public static float ShadowOpacity = 0.8f;
}
