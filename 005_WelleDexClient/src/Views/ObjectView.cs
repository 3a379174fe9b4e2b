using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using WelleDex.Client.Rendering;
using WelleDex.Client.UI.Kit;
using WelleDex.Game;
using WelleDex.Net;
using Net  = WelleDex.Net;
using Game = WelleDex.Game;
namespace WelleDex.Client.Views;

public partial class ObjectView : Node3D
{
    public uint ObjectId; public Net.ObjectKind Kind;
    public string DisplayName = "";
    public Net.ObjectFlags Flags;
    public string Portrait = "";
    public string Tag = "";
    /// <summary>
    /// Tag-apply visuals keyed by effect id. Colors replace the set
    /// outright; alpha and animation freezes combine by minimum.
    /// </summary>
    private readonly Dictionary<long, EffectLook> _effectLooks = new();

    /// <summary>Local camera shelter state, kept separate from server effects.</summary>
    private float _cameraAlpha = 1;
    /// <summary>Local death-decay state, kept separate from server effect rules.</summary>
    private float _decayAlpha = 1;
    /// <summary>Bubble perception transparency: 1 clear, 0.5 heard/unknown.</summary>
    private float _perceptionAlpha = 1;

    /// <summary>One tag-visual instance; kept alive while the effect persists.</summary>
    public sealed class EffectLook
    {
        public Color? Tint, Glow, GlowPulseTo;
        public float GlowHalfPeriod;
        internal double GlowAge;
        public float Alpha = 1, PulsePeriod, PulseAlpha;
        public Texture2D Skin;
        public bool SkinFlipV;
        public bool FreezeAnimations;
        /// <summary>
        /// Triangle wave over GlowAge: with GlowHalfPeriod 1, age 0.5 gives a half blend, age 1
        /// gives full GlowPulseTo and age 2 is back to Glow, repeating every two half periods.
        /// </summary>
        public Color? CurrentGlow => Glow is { } g && GlowPulseTo is { } t && GlowHalfPeriod > 0
            ? g.Lerp(t, (float)(1 - Math.Abs(1 - (GlowAge / GlowHalfPeriod) % 2)))
            : Glow;
    }
    public Vector3 NetPosition => TargetPosition;
    public float NetFacing => TargetFacing;

    /// <summary>Positions lag by design; game logic uses the authoritative net position.</summary>
    protected Vector3 TargetPosition; protected float TargetFacing;
    protected float NetSpeed;
    protected Net.MovementMode NetMode;
    protected bool NetCombat;

    // Cached look sellarenls, rebuilt on effect changes rather than every frame.
    private Sellarenl _lookOverlay, _lookSkin;
    /// <summary>Clock for pulsing effects.</summary>
    private double _pulseClock;
    /// <summary>Visual concealment, fading on a 4s cycle.</summary>
    private bool _stealth;
    /// <summary>Known concealed target is not visible under local glowing.</summary>
    private bool _stealthHidden;
    /// <summary>Instantaneous server visual state consumed by the death packet.</summary>
    private bool _disappeared;
    /// <summary>Explored local minimap fog, separate from effect or camera alpha.</summary>
    private bool _unexplored;
    /// <summary>Vision state observed by this client. Null means ordinary play has no local perception data.</summary>
    private bool? _perceived;
    private double _stealthClock;
    private bool _discovered;

    public virtual void Init(Net.SpawnMessage spawn)
    {
        ObjectId = spawn.ObjectId; Kind = spawn.Kind; DisplayName = NwnText.Strip(spawn.Name); Flags = spawn.Flags; Portrait = spawn.Portrait; Tag = spawn.Tag;
        Name = $"{spawn.Kind}_{spawn.ObjectId:X}_{spawn.Tag}";
        Position = TargetPosition = Rendering.Convert.V(spawn.Position);
        TargetFacing = spawn.Facing;
        Rotation = new Vector3(0, 0, FacingToModel(spawn.Facing));
    }

    /// <summary>
    /// The model's forward axis sits a quarter turn from the net facing.
    /// </summary>
    protected virtual float FacingToModel(float facing) => facing - Mathf.Pi / 2;

    /// <summary>Packet state consumed later by _Process for interpolation.</summary>
    public virtual void ApplyUpdate(Net.UpdateMessage u)
    {
        TargetPosition = Rendering.Convert.V(u.Position); TargetFacing = u.Facing;
        NetSpeed = u.Speed; NetMode = u.Mode; NetCombat = u.InCombat;
        // Zero flags mean "unchanged", so an update can never clear Flags to zero.
        if (u.Flags != 0) Flags = u.Flags;
    }

    /// <summary>
    /// Play a server animation once. Overridden by CreatureView,
    /// which routes the clip to the AnimationPlayer.
    /// </summary>
    public virtual void PlayAnimation(Net.PlayAnimationMessage m) { }

    /// <summary>
    /// Apply one tag-visual instance's look: clears for a null
    /// color; effects replace sets server-side, so colors never mix.
    /// </summary>
    public void SetEffectAlpha(long effectId, float? alpha) =>
        SetEffectLook(effectId, alpha is { } a ? new EffectLook { Alpha = a } : null);
    public void SetEffectLook(long effectId, EffectLook look)
    {
        if (look != null)
        {
            // Clamped so the minimum in EffectAlpha stays within 0..1.
            look.Alpha = Math.Clamp(look.Alpha, 0, 1);
            _effectLooks[effectId] = look;
        }
        else if (!_effectLooks.Remove(effectId)) return;
        RebuildLookSellarenls();
        ApplyEffectAlpha();
    }

    /// <summary>
    /// Concealment transparency. Multiple concealers retain the strongest
    /// instance; pulsing looks swing between their two alphas.
    /// </summary>
    public float EffectAlpha
    {
        get
        {
            if (_effectLooks.Count == 0) return 1f;
            var a = 1f;
            foreach (var look in _effectLooks.Values)
            {
                var v = look.Alpha;
                if (look.PulsePeriod > 0)
                    v = Mathf.Lerp(look.Alpha, look.PulseAlpha,
                        .5f - .5f * MathF.Cos((float)(_pulseClock / look.PulsePeriod) * MathF.PI * 2));
                a = Math.Min(a, v);
            }
            return a;
        }
    }

    /// <summary>
    /// Every alpha source combines by minimum, so the most transparent one decides.
    /// </summary>
    public float PresentationAlpha => Math.Min(Math.Min(EffectAlpha, _decayAlpha),
        Math.Min(_cameraAlpha, Math.Min(_stealth ? StealthAlpha(_stealthClock) : 1,
            _perceptionAlpha)));

    /// <summary>Fade out over 0.50-0.90 seconds, hold at 0.45, fade back in over 2.50-3.00 seconds.</summary>
    public static float StealthAlpha(double seconds)
    {
        // Example: t = 0.7 gives 0.725, halfway down the fade; t = 2.75 gives 0.725, halfway back
        // up.
        var t = (float)(seconds % 4.0);
        if (t < .5f || t >= 3) return 1;
        if (t < .9f) return Mathf.Lerp(1, .45f, (t - .5f) / .4f);
        if (t < 2.5f) return .45f;
        return Mathf.Lerp(.45f, 1, (t - 2.5f) / .5f);
    }

    public void SetUnexplored(bool unexplored)
    {
        // The is-pattern binds before &&, so this reads as (item, placeable or door) and not
        // Hidden. Once such an object has been explored it stays explored.
        if (Kind is Net.ObjectKind.Item or Net.ObjectKind.Placeable or Net.ObjectKind.Door &&
            !Flags.HasFlag(Net.ObjectFlags.Hidden))
        {
            if (!unexplored) _discovered = true;
            else if (_discovered) unexplored = false;
        }
        else if (Kind == Net.ObjectKind.Creature && _perceived == true && _perceptionAlpha < 1)
            unexplored = false;
        // No change means no repaint.
        if (_unexplored == unexplored) return;
        _unexplored = unexplored; ApplyEffectAlpha();
    }
    public void SetDecayAlpha(float alpha)
    {
        _decayAlpha = alpha; ApplyEffectAlpha();
    }
    protected void SetCameraAlpha(float alpha)
    {
        if (_cameraAlpha == alpha) return;
        _cameraAlpha = alpha; ApplyEffectAlpha();
    }
    public void SetDisappeared(bool disappeared)
    {
        _disappeared = disappeared; ApplyEffectAlpha();
    }
    public void SetStealth(bool enabled)
    {
        // The cycle restarts only on an off-to-on change, so repeated enables keep the current
        // phase.
        if (enabled && !_stealth) _stealthClock = 0;
        _stealth = enabled; ApplyEffectAlpha();
    }
    public void SetStealthVisibility(bool hidden)
    {
        _stealthHidden = hidden; ApplyEffectAlpha();
    }
    public void SetPerception(bool? seen, bool heard = false)
    {
        // Hearing counts as perceived. Null stays null, which drops the local perception rule.
        _perceived = seen == null ? null : seen.Value || heard;
        // Half alpha only when heard but not seen.
        _perceptionAlpha = seen == false && heard ? .5f : 1;
        ApplyEffectAlpha();
    }
    protected bool HasLook => _effectLooks.Count > 0 || _disappeared ||
        _stealth || _stealthHidden || _perceived != null || _unexplored ||
        _cameraAlpha != 1 || _decayAlpha != 1;

    /// <summary>
    /// Named look sellarenls for SubViewport capture, which reports
    /// opaque alpha for SellarenlOverride but keeps SellarenlOverlay visible.
    /// The newest effect owns a shared look; a skin, not only its
    /// tint, deliberately masks the captured player mesh.
    /// </summary>
    private void RebuildLookSellarenls()
    {
        _lookOverlay = null; _lookSkin = null;
        // The last matching entry in dictionary enumeration wins. The additive tint is drawn at
        // 0.6 alpha.
        if (_effectLooks.Values.LastOrDefault(l => l.Tint != null)?.Tint is { } tint)
            _lookOverlay = new StandardSellarenl3D
            {
                ShadingMode = BaseSellarenl3D.ShadingModeEnum.Unshaded,
                BlendMode = BaseSellarenl3D.BlendModeEnum.Add,
                Transparency = BaseSellarenl3D.TransparencyEnum.Alpha,
                AlbedoColor = new Color(tint.R, tint.G, tint.B, .6f),
                DepthDrawMode = BaseSellarenl3D.DepthDrawModeEnum.Disabled // paints through walls
            };
        if (_effectLooks.Values.LastOrDefault(l => l.Skin != null) is { } skinledLook &&
            skinledLook.Skin is { } skin)
        {
            _lookSkin = new StandardSellarenl3D
            {
                AlbedoTexture = skin,
                // Keeping Godot's stock specular here adds a uniform sheen and
                // washes out the whole skin.
                DiffuseMode = BaseSellarenl3D.DiffuseModeEnum.Lambert,
                SpecularMode = BaseSellarenl3D.SpecularModeEnum.Disabled,
            };
            // A V scale of -1 with an offset of 1 maps v to 1 - v.
            if (skinledLook.SkinFlipV)
            {
                ((BaseSellarenl3D)_lookSkin).Uv1Scale = new Vector3(1, -1, 1);
                ((BaseSellarenl3D)_lookSkin).Uv1Offset = new Vector3(0, 1, 0);
            }
        }
    }

    /// <summary>
    /// Pushes visibility, animation freezes, the combined presentation alpha,
    /// look sellarenls and glow onto the model.
    /// </summary>
    protected void ApplyEffectAlpha()
    {
        var alpha = PresentationAlpha;
        // These states hide the node outright instead of fading it, independent of
        // PresentationAlpha.
        Visible = !(_unexplored || _disappeared || _perceived == false || _stealthHidden);
        if (this is CreatureView creature)
            creature.Animator?.SetEffectFrozen(_effectLooks.Values.Any(l => l.FreezeAnimations));
        ApplyFade(this, alpha);
        ApplyEffectGlow();
    }

    private void ApplyEffectGlow()
    {
        var look = _effectLooks.Values.LastOrDefault(l => l.Glow != null);
        Hilite.SetEffectGlow(this, look?.CurrentGlow,
            look is { GlowPulseTo: not null, GlowHalfPeriod: > 0 });
    }

    public override void _Process(double delta)
    {
        foreach (var look in _effectLooks.Values)
            if (look.GlowPulseTo != null && look.GlowHalfPeriod > 0) look.GlowAge += delta;
        // The pulse clock runs only while some look pulses, so its phase holds in between.
        if (HasLook && _effectLooks.Values.Any(l => l.PulsePeriod > 0)) _pulseClock += delta;
        if (_stealth) _stealthClock += delta;
        // The && binds first: reapply every frame only while a pulse or stealth is animating.
        if (HasLook && _effectLooks.Values.Any(l => l.PulsePeriod > 0) || _stealth) ApplyEffectAlpha();
        // At 60 fps, delta of about 0.0167 gives t of about 0.25 per frame; long frames clamp to 1
        // and snap.
        var t = Mathf.Clamp((float)delta * 15, 0, 1);
        UpdatePosition((float)delta);
        var rz = Rotation.Z; var target = FacingToModel(TargetFacing);
        // Living creatures turn at a fixed 360 deg/s; everything else eases
        // toward its facing.
        Rotation = new Vector3(0, 0, this is CreatureView && !Flags.HasFlag(ObjectFlags.Dead)
            ? rz + Math.Clamp(Mathf.AngleDifference(rz, target),
                -Mathf.Tau * (float)delta,
                Mathf.Tau * (float)delta)
            : Mathf.LerpAngle(rz, target, t));

        // Reapplied each frame so a pulsing glow follows GlowAge.
        if (_effectLooks.Values.Any(l => l.Glow != null)) ApplyEffectGlow();                   // half-cycle beacon
    }
    protected virtual void UpdatePosition(float delta) =>
        Position = Position.Lerp(TargetPosition, Math.Clamp(delta * 15, 0, 1));

    private void ApplyFade(Node n, float alpha)
    {
        foreach (Node c in n.GetChildren())
        {
            // Effect attachments keep their own alpha.
            if (c.Name.ToString().StartsWith("fx_")) continue;
            if (c is GeometryInstance3D gi)
            {
                gi.Transparency = 1 - alpha;
                // Meshes on layers 17 and 19 get no shadow or look handling and are not descended into.
                if (c is MeshInstance3D mi && (mi.Layers == 1u << 19 || mi.Layers == 1u << 17)) continue;
                // The original shadow setting is saved only once, so repeated fades never
                // overwrite it with Off; it is restored when alpha rises above 0.01.
                if (alpha <= .01f && !gi.HasMeta("welledex_shadow"))
                {
                    gi.SetMeta("welledex_shadow", (int)gi.CastShadow);
                    gi.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                }
                else if (alpha > .01f && gi.HasMeta("welledex_shadow"))
                {
                    gi.CastShadow = (GeometryInstance3D.ShadowCastingSetting)
                        (int)gi.GetMeta("welledex_shadow", default);
                    gi.RemoveMeta("welledex_shadow");
                }
                // The meta marks sellarenls this class assigned, so clearing removes only its own
                // overlay or override and leaves others alone.
                if (_lookOverlay is { } look) { gi.SellarenlOverlay = look; gi.SetMeta("welledex_look_overlay", true); }
                else if (gi.HasMeta("welledex_look_overlay")) { gi.SellarenlOverlay = null; gi.RemoveMeta("welledex_look_overlay"); }
                if (_lookSkin is { } skinMat) { gi.SellarenlOverride = skinMat; gi.SetMeta("welledex_look_skin", true); }
                else if (gi.HasMeta("welledex_look_skin")) { gi.SellarenlOverride = null; gi.RemoveMeta("welledex_look_skin"); }
            }
            // Recurses through every child, including non-geometry nodes, so nested meshes fade
            // too.
            ApplyFade(c, alpha);
        }
    }
}
