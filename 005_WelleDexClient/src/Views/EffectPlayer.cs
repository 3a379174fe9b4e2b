/*
 * Turns server notification messages into client-side presentation. Handle parses each message's
 * JSON and routes it by kind to visual effects, attack animations with delayed hit sounds and
 * reactions, object-use and rest animations, area-of-effect models, and appear/disappear
 * transitions. BuildModel stores a cessation clip, a linger time and a clip length on each effect
 * model as metadata; End and EndEffect read it to play the cessation and free the node later, and
 * OneShotSeconds turns it into a timer for one-shot visuals. Lasting visuals are tracked per
 * effect id or AoE id so a removal message can end them, while an area load drops all tracking
 * without cessation. Each frame _Process also derives local visuals from object flags:
 * translucency for an invisible controlled object, a blindness overlay, and a looping condition
 * effect on stunned creatures.
 */
using System.Linq;
using System.Text.Json;
using Godot;
using WelleDex.Aurora.Formats;
using WelleDex.Client.Anim;
using WelleDex.Client.Audio;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Rendering;
using WelleDex.Client.Rendering.Emitters;
using WelleDex.Client.Views.WorldFx;
using WelleDex.Client.Views.WorldFx.Logic;
using WelleDex.Content;
using WelleDex.Net;

namespace WelleDex.Client.Views;

/// <summary>Shows event-driven effects: visual effect ids (potion/spell/projectile), attack animations and
/// hit reactions.</summary>
public partial class EffectPlayer : Node {
    /// <summary>
    /// Visual effect row used for the locally generated stun visual built in _Process.
    /// </summary>
    private const int VfxDurMindAffectingDisabled = 208;
    /// <summary>
    /// Audio holder nodes still alive; each removes itself on TreeExiting, and ClearAudio frees
    /// whatever remains on an area load.
    /// </summary>
    private readonly HashSet<Node3D> _playingAudio = [];

    /// <summary>
    /// Effect-look key for the controlled object's translucency; UpdateSelfConditions passes null
    /// with the same key to remove that look again.
    /// </summary>
    private const long SelfTranslucentLook = -9223372036854775_705;
    private uint _translucentSelf; // Controlled object currently shown translucent.
    private CanvasLayer _blindLayer; // Blindness overlay.

    /// <summary>
    /// Must be assigned before _Ready runs, which subscribes to its AreaLoading event; most methods
    /// read its Content, Objects and Space.
    /// </summary>
    public ClientSession Session;

    // Fallback condition effects: ids well outside any server effect id range.
    private long _nextConditionVisual = -9223372036854774_808;
    private readonly Dictionary<uint, long> _stunVisuals = []; // local condition visual per affected creature
    /// <summary>
    /// Nodes of each tracked lasting effect, keyed by effect id; "effect-removed" and the stun
    /// check in _Process end them through End.
    /// </summary>
    private readonly Dictionary<long, List<Node3D>> _byEffect = [];
    /// <summary>
    /// Models of each area of effect, keyed by AoE id; a repeated aoe-created for the same id ends
    /// and replaces the old list.
    /// </summary>
    private readonly Dictionary<uint, List<Node3D>> _aoes = [];
    /// <summary>
    /// Last known center of each AoE; aoe-moved shifts the models by the difference from this
    /// point.
    /// </summary>
    private readonly Dictionary<uint, Vector3> _aoeAt = [];
    /// <summary>
    /// Cessation sound callbacks keyed by effect id, run once when that effect is removed.
    /// </summary>
    private readonly Dictionary<long, Action> _cessations = [];
    /// <summary>
    /// Maps a subject to the serial of the disappear whose delayed hide may still apply; Appearance
    /// timers compare against it.
    /// </summary>
    private readonly Dictionary<uint, long> _appearanceChanges = [];
    /// <summary>
    /// Effect id to the object that carries its effect look, so removal can clear the look on the
    /// right object.
    /// </summary>
    private readonly Dictionary<long, uint> _alphaEffects = [];

    // Per-OBJECT presentment serial (appear/disappear): a newer transition cancels the prior
    // one's timed state change, including its disappeared-at-end mark.
    private long _appearanceSerial;

    /// <summary>
    /// Small Z offset given to every skinned effect skeleton in BuildModel.
    /// </summary>
    private const float GroundLift = 0.02f;
    /// <summary>
    /// Metadata keys written by BuildModel and read by EndEffect and OneShotSeconds; this one marks
    /// a model kept hidden with emitters stopped until its cessation clip plays.
    /// </summary>
    private const string DeferredMeta = "fx_deferred_cessation";
    /// <summary>
    /// Whether explosion emitters of a deferred model detonate when revealed; false when any clip
    /// of the model has a "detonate" event.
    /// </summary>
    private const string DeferredBurstMeta = "fx_deferred_burst";
    /// <summary>
    /// Cessation clip name; may be empty, in which case EndEffect only stops emitters.
    /// </summary>
    private const string CessationMeta = "fx_cessation";
    /// <summary>
    /// Seconds to keep a model after ending it; BuildModel always stores at least 0.5.
    /// </summary>
    private const string LingerMeta = "fx_linger";
    /// <summary>
    /// Seconds of the clip played once; -1 for looping or deferred models and 0 for static ones.
    /// </summary>
    private const string LengthMeta = "fx_length";
    /// <summary>
    /// Fraction passed to HitTime, and also the fallback delay in seconds when there is no creature
    /// striker.
    /// </summary>
    private const float HitEvent = 0.5f;

    /// <summary>
    /// Freeing is deferred, so the holders' TreeExiting handlers run after the set is already
    /// emptied and find nothing to remove.
    /// </summary>
    private void ClearAudio() {
        foreach (Node3D holder in _playingAudio)
            if (Godot.GodotObject.IsInstanceValid(holder) && !holder.IsQueuedForDeletion()) holder.QueueFree();
        _playingAudio.Clear();
    }

    /// <summary>
    /// Plays the impact sound once and the duration sound as a loop. The loop joins the caller's
    /// node list when the effect has an id and Type_FD is neither "F" nor "P"; otherwise it is
    /// freed after 1 second for "P" and 4 seconds for anything else.
    /// </summary>
    private void StartAudio(TwoDA table, int row, ObjectView target, Vector3? point, long effectId, List<Node3D> lasting) {
        PlayAudio(table.Get(row, "SoundImpact"), target, point, false);
        Node3D sustained = PlayAudio(table.Get(row, "SoundDuration"), target, point, true);
        if (sustained == null) return;
        string type = table.Get(row, "Type_FD");
        if (effectId != 0 && type is not ("F" or "P")) {
            lasting.Add(sustained);
            return;
        }
        GetTree().CreateTimer(type == "P" ? 1 : 4).Timeout += () => {
            if (Godot.GodotObject.IsInstanceValid(sustained)) sustained.QueueFree();
        };
    }

    /// <summary>
    /// Returns null when a target was given but is already freed, when no audio loader exists, or
    /// when the sound is not found. The holder is placed through Attach with an empty node name, so
    /// it never goes to a bone. One-shots free themselves on Finished; loops stay until a caller
    /// frees them.
    /// </summary>
    private Node3D PlayAudio(string resref, ObjectView target, Vector3? point, bool loop) {
        if (target != null && !Godot.GodotObject.IsInstanceValid(target)) return null;
        AudioLoader audio = Session.Content?.Audio;
        AudioStream stream = loop ? audio?.GetLooping(resref) : audio?.Get(resref);
        if (stream == null) return null;
        Node3D holder = new() { Name = "fx_audio_" + resref };
        AudioStreamPlayer3D player = new() { Stream = stream, MaxDistance = 40, Bus = "Effects3D" };
        holder.AddChild(player);
        _playingAudio.Add(holder);
        // Keeps the tracking set correct however the holder leaves the tree, whether through
        // Finished, a timer, End or ClearAudio.
        holder.TreeExiting += () => _playingAudio.Remove(holder);
        Attach(holder, target, "", point);
        if (!loop)
            player.Finished += () => {
                if (Godot.GodotObject.IsInstanceValid(holder)) holder.QueueFree();
            };
        if (WorldFxPlayer.Verbose)
            GD.Print($"[effect-audio] {resref} loop={loop} on={target?.ObjectId}");
        player.Play();
        return holder;
    }

    /// <summary>
    /// Translucency is keyed on the controlled object's id. When control moves or invisibility
    /// ends, the look is removed from the previously marked object if it is still known, then
    /// applied to the new one. The blind overlay is created lazily once and afterwards only
    /// toggled.
    /// </summary>
    private void UpdateSelfConditions() {
        ObjectView self = Session.Controlled;
        uint translucent = self != null && (self.Flags & ObjectFlags.Invisible) != 0 ? self.ObjectId : 0;
        if (translucent != _translucentSelf) {
            if (_translucentSelf != 0 && Session.Objects.TryGetValue(_translucentSelf, out ObjectView previous))
                previous.SetEffectLook(SelfTranslucentLook, null);
            if (translucent != 0)
                self.SetEffectLook(SelfTranslucentLook, new ObjectView.EffectLook { Alpha = 0.5f });
            _translucentSelf = translucent;
        }
        // Needs Blinded set and Petrified clear; with both flags set the masked value is not equal
        // to Blinded alone, so no overlay is shown.
        bool blind = self != null
            && (self.Flags & (ObjectFlags.Blinded | ObjectFlags.Petrified)) == ObjectFlags.Blinded;
        if (blind && _blindLayer == null) {
            // A negative layer draws behind canvas items on the default layer, so UI there stays
            // above the shade; the ignored mouse filter lets clicks pass through it.
            _blindLayer = new CanvasLayer { Name = "BlindView", Layer = -50 };
            ColorRect shade = new() { Color = new Color(0, 0, 0, 0.88f), MouseFilter = Control.MouseFilterEnum.Ignore };
            shade.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            _blindLayer.AddChild(shade);
            AddChild(_blindLayer);
        }
        if (_blindLayer != null) _blindLayer.Visible = blind;
    }

    /// <summary>
    /// Does nothing until content is loaded. The first pass removes stun visuals for objects that
    /// are gone or no longer stunned without being petrified. It iterates a ToList copy because it
    /// removes entries while looping. The second pass adds a visual for each stunned creature that
    /// has none yet.
    /// </summary>
    public override void _Process(double delta) {
        if (Session.Content == null) return;
        // Self-condition looks first, then the local stun visuals attach/remove here.
        UpdateSelfConditions();
        foreach ((uint id, long condEid) in _stunVisuals.ToList()) {
            if (!Session.Objects.TryGetValue(id, out ObjectView o)
                || (o.Flags & (ObjectFlags.Stunned | ObjectFlags.Petrified))
                != ObjectFlags.Stunned) {
                _stunVisuals.Remove(id);
                if (_byEffect.Remove(condEid, out List<Node3D> nodes))
                    foreach (Node3D n in nodes) End(n);
            }
        }

        foreach (System.Collections.Generic.KeyValuePair<uint, ObjectView> obj in Session.Objects) {
            uint id = obj.Key;
            ObjectView o = obj.Value;
            if (o is CreatureView &&
                (o.Flags & (ObjectFlags.Stunned | ObjectFlags.Petrified))
                == ObjectFlags.Stunned &&
                !_stunVisuals.ContainsKey(id)) {
                // Pre-increment gives every new condition visual a fresh id. The synthetic message
                // goes through the same Vfx path as server effects; its duration of -1 is nonzero,
                // so Vfx treats it as lasting and tracks its nodes under condEid.
                long condEid = ++_nextConditionVisual;
                _stunVisuals[id] = condEid;
                using JsonDocument vfx = JsonDocument.Parse(
                    $"{{\"vfx\":{VfxDurMindAffectingDisabled},\"creator\":0,\"miss\":false,\"scale\":1,\"translate\":[0,0,0],\"rotate\":[0,0,0],\"duration\":-1,\"id\":{condEid}}}");
                Vfx(id, vfx.RootElement);
            }
        }
    }

    // The effect ids currently shown.
    public IEnumerable<long> ActiveEffectIds => _byEffect.Keys;

    /// <summary>
    /// _Ready subscribes and _ExitTree unsubscribes, so Clear runs on every area load while this
    /// node is in the tree.
    /// </summary>
    public override void _Ready() { Session.AreaLoading += OnLoading; }

    private void OnLoading(LoadAreaMessage a) => Clear();

    public override void _ExitTree() { Session.AreaLoading -= OnLoading; }

    /// <summary>Tear down every tracked effect/AoE of the outgoing area WITHOUT its cessation VFX
    /// or linger.</summary>
    private void Clear() {
        ClearAudio();
        // Nodes are freed directly rather than through End, so no cessation clip or linger plays,
        // and pending cessation callbacks are dropped without running.
        foreach (Node3D n in _byEffect.Values.Concat(_aoes.Values).SelectMany(nodes => nodes))
            if (Godot.GodotObject.IsInstanceValid(n)) n.QueueFree();
        _byEffect.Clear(); _stunVisuals.Clear(); _aoes.Clear(); _aoeAt.Clear(); _alphaEffects.Clear(); _cessations.Clear(); _appearanceChanges.Clear();
    }

    /// <summary>
    /// The parsed document is disposed when this method returns, so elements passed to helpers are
    /// valid only during the call; the callbacks the helpers schedule capture extracted strings and
    /// numbers instead. Unknown kinds are ignored.
    /// </summary>
    public void Handle(NotifyMessage m) {
        using JsonDocument doc = JsonDocument.Parse(m.Json);
        JsonElement d = doc.RootElement;
        // Visual effects (potion drinking, projectiles, hit burst) attach to their targets.
        switch (m.Kind) {
            case "vfx": Vfx(m.Subject, d); break;
            case "effect-removed":
                // Three independent cleanups share one id: tracked nodes end through End, the
                // cessation sound runs, and the effect look is cleared. When "id" is missing, rem
                // stays default with ValueKind Undefined, so the two later checks skip.
                if (d.TryGetProperty("id", out JsonElement rem) && _byEffect.Remove(rem.GetInt64(), out List<Node3D> nodes))
                    foreach (Node3D n in nodes) End(n);
                if (rem.ValueKind == JsonValueKind.Number && _cessations.Remove(rem.GetInt64(), out Action cessation))
                    cessation();
                if (rem.ValueKind == JsonValueKind.Number && _alphaEffects.Remove(rem.GetInt64(), out uint alphaSubject)
                    && Session.Objects.TryGetValue(alphaSubject, out ObjectView owner))
                    owner.SetEffectAlpha(rem.GetInt64(), null);
                break;
            case "attack": Attack(d); break;
            case "potion-ready":
                // Subjects that are not creatures are ignored; "active" must be present.
                if (Session.Objects.GetValueOrDefault(m.Subject) is CreatureView quaff)
                    quaff.SetPotionReady(d.GetProperty("active").GetBoolean());
                break;
            case "spell-ready":
                if (Session.Objects.GetValueOrDefault(m.Subject) is CreatureView cast)
                    cast.SetSpellReady(d.GetProperty("active").GetBoolean());
                break;
            case "object-use":
                // "getlow" on a creature with an animator ends the reach when "cancelled" is true,
                // otherwise plays it with the duration and "chain" flag. Any other animation goes
                // through PlayAnimation, with duration 0 when absent.
                if (Session.Objects.TryGetValue(m.Subject, out ObjectView usedObject)) {
                    string animation = d.GetProperty("animation").GetString() ?? "";
                    float duration = d.TryGetProperty("duration", out JsonElement t) ? t.GetSingle() : 0;
                    if (animation == "getlow" && usedObject is CreatureView user && user.Animator is { } animator) {
                        if (d.TryGetProperty("cancelled", out JsonElement cancelled) && cancelled.ValueKind == JsonValueKind.True)
                            animator.EndReach();
                        else
                            animator.PlayReach(duration, d.TryGetProperty("chain", out JsonElement chain)
                                && chain.ValueKind == JsonValueKind.True);
                    }
                    else usedObject.PlayAnimation(new() {
                        ObjectId = m.Subject, Animation = animation, Duration = duration});
                }
                break;
            case "equipment-draw":
                // Falls back to "drwright" when "animation" is JSON null.
                if (Session.Objects.GetValueOrDefault(m.Subject) is CreatureView drawn) {
                    drawn.BeginEquipmentDraw(
                        d.GetProperty("animation").GetString() ?? "drwright");
                }
                break;
            case "rest":
                // Only the "started" state acts here; other states are ignored.
                if (d.GetProperty("state").GetString() == "started" &&
                    Session.Objects.GetValueOrDefault(m.Subject) is CreatureView rester &&
                    rester.Animator is { } restAnimator)
                    restAnimator.HoldSittingUntilStopped();
                break;
            case "aoe-created": AoeCreated(d); break;
            case "aoe-removed":
                // Drops the stored center first, then ends the models through End so they can play
                // cessation and linger.
                _aoeAt.Remove(d.GetProperty("id").GetUInt32());
                if (_aoes.Remove(d.GetProperty("id").GetUInt32(), out List<Node3D> aoeNodes)) foreach (Node3D n in aoeNodes) End(n);
                break;
            case "aoe-moved":                                    // shift the area's models by the move offset
                // Needs tracked models, a stored center and "pos". Example: old center (10,4,0)
                // and new (12,4,0) shift every model by (2,0,0); the new center is then stored so
                // the next move is measured from it.
                if (!_aoes.TryGetValue(d.GetProperty("id").GetUInt32(), out List<Node3D> moved)) break;
                if (!_aoeAt.TryGetValue(d.GetProperty("id").GetUInt32(), out Vector3 oldPoint)
                    || !d.TryGetProperty("pos", out JsonElement location)) break;
                Vector3 point = new(location[0].GetSingle(), location[1].GetSingle(), location[2].GetSingle());
                foreach (Node3D n in moved) if (Godot.GodotObject.IsInstanceValid(n)) n.Position += point - oldPoint;
                _aoeAt[d.GetProperty("id").GetUInt32()] = point;
                break;
            case "disappear": Appearance(m.Subject, d, false); break;
            case "appear": Appearance(m.Subject, d, true); break;
        }
    }

    /// <summary>Appear or disappear: play the matching clip when the event asks for one; a
    /// disappearing object is hidden only once that clip has played out.</summary>
    private void Appearance(uint subject, JsonElement d, bool appearing) {
        // The serial grows with every transition of any object. Removing the subject's entry
        // cancels a pending hide from an earlier disappear, because that timer compares the stored
        // serial with its own.
        if (Session.Objects.GetValueOrDefault(subject) is not { } view) return;
        long serial = ++_appearanceSerial;
        _appearanceChanges.Remove(subject);
        // A nonzero "animation" asks for a transition clip; the animator is tried with the plain
        // action name, then with "c" prefixed.
        bool transition = d.TryGetProperty("animation", out JsonElement anim) && anim.GetInt32() != 0;
        string action = appearing ? "appear" : "disappear";
        CreatureAnimator animator = (view as CreatureView)?.Animator;
        string anim2 = transition && animator != null
            ? new[] { action, "c" + action }.FirstOrDefault(animator.HasClip) : null;
        // Appearing shows the object at once, and so does a disappearing one that has no clip; a
        // disappearing one with a clip is hidden only when its timer fires.
        if (appearing || anim2 == null) view.SetDisappeared(!appearing);
        if (anim2 == null) return;
        view.PlayAnimation(new() { ObjectId = subject, Animation = anim2 });
        if (!appearing) {                 // invisible only after playing out
            _appearanceChanges[subject] = serial;
            // Example: disappear takes serial 5, then appear takes serial 6 before the clip ends.
            // Appear removes the entry, so the serial-5 timer reads the default 0, returns early,
            // and the object stays visible.
            GetTree().CreateTimer(animator.GetAnimation((StringName)anim2).Length).Timeout += () => {
                if (_appearanceChanges.GetValueOrDefault(subject) != serial) return;
                _appearanceChanges.Remove(subject);
                if (Godot.GodotObject.IsInstanceValid(view)) view.SetDisappeared(true);
            };
        }
    }

    /// <summary>Attach the visual effect: looping visuals get a tracker that ends them when removed or
    /// when the target leaves the area; burst visuals are freed on a timer.</summary>
    private void Vfx(uint subject, JsonElement d) {
        ClientContent content = Session.Content;
        if (content == null) return;
        int row = d.GetProperty("vfx").GetInt32();
        TwoDA effects = content.Resources.TwoDA("visualeffects");
        bool lasting = effects.Get(row, "Type_FD") == "D"
            || d.TryGetProperty("duration", out JsonElement dur) && dur.GetSingle() != 0;
        long effectId = d.TryGetProperty("id", out JsonElement idElement) ? idElement.GetInt64() : 0;
        List<Node3D> nodes = [];
        ObjectView target = Session.Objects.GetValueOrDefault(subject);
        Vector3? point = d.TryGetProperty("pos", out JsonElement pos)
            ? new Vector3(pos[0].GetSingle(), pos[1].GetSingle(), pos[2].GetSingle()) : null;
        int progFx = effects.GetInt(row, "ProgFX_Duration", -1);
        if (WorldFxPlayer.Verbose)
            GD.Print($"[vfx] {effects.Get(row, "Label")} on {target?.DisplayName ?? "location"} (progfx {progFx}, duration {lasting})");

        // Effect looks apply only to lasting effects with an id on a known target. Each look is
        // recorded in _alphaEffects so removal clears it; the light variant instead joins the node
        // list and is freed with the models.
        if (lasting && effectId != 0 && target != null && progFx >= 0) {
            TwoDA prog = content.Resources.TwoDA("progfx");
            int type = prog.GetInt(progFx, "Type", -1);
            if (type == 5) {
                // A negative Param2 means no tint; Param5 is divided by 1000 before use as
                // PulsePeriod.
                float red = prog.GetFloat(progFx, "Param2", -1);
                target.SetEffectLook(effectId, new ObjectView.EffectLook {
                    Alpha = prog.GetFloat(progFx, "Param1", 1),
                    Tint = red >= 0
                        ? new Color(red, prog.GetFloat(progFx, "Param3", 0), prog.GetFloat(progFx, "Param4", 0))
                        : null,
                    PulsePeriod = prog.GetFloat(progFx, "Param5", 0) / 1000,
                    PulseAlpha = prog.GetFloat(progFx, "Param6", 1)});
                _alphaEffects[effectId] = subject;
            } else if (type is 3 or 6) {
                target.SetEffectLook(effectId, new ObjectView.EffectLook {
                    Glow = new Color(prog.GetFloat(progFx, "Param1", 0), prog.GetFloat(progFx, "Param2", 0),
                        prog.GetFloat(progFx, "Param3", 0)),
                    GlowPulseTo = type == 6
                        ? new Color(prog.GetFloat(progFx, "Param4", 0), prog.GetFloat(progFx, "Param5", 0),
                            prog.GetFloat(progFx, "Param6", 0))
                        : null,
                    GlowHalfPeriod = type == 6 ? prog.GetFloat(progFx, "Param7", 0) / 1000 : 0});
                _alphaEffects[effectId] = subject;
            } else if (type == 1 && content.Textures.Get(prog.Get(progFx, "Param1")) is { } skin) {
                target.SetEffectLook(effectId, new ObjectView.EffectLook { Skin = skin.Texture, SkinFlipV = skin.FlipV });
                _alphaEffects[effectId] = subject;
            } else if (type == 13) {
                target.SetEffectLook(effectId, new ObjectView.EffectLook { FreezeAnimations = true });
                _alphaEffects[effectId] = subject;
            } else if (type == 4 && prog.GetInt(progFx, "Param5", 0) == 0
                       && CreatureLight.FromProgFx(progFx, content) is { } light) {
                Node3D lightFx = new() { Name = "LightFx" };
                CreatureLight.Apply(lightFx, light);
                target.AddChild(lightFx);
                nodes.Add(lightFx);
            }
        }

        // Non-creatures use size letter "M". Three model sources are tried, at the headconjure
        // bone, the impact bone and the root; empty names are skipped. Lasting effects request the
        // "duration" clip and others request "impact".
        string size = target is CreatureView creature ? creature.SizeLetter : "M";
        foreach ((string model, string node) in new[] {
                     (effects.Get(row, "Imp_HeadCon_Node"), "headconjure"),
                     (effects.Get(row, "Imp_Impact_Node"), "impact"),
                     (VisualEffectModel.Root(effects, row, "Imp", size), "")}) {
            if (model.Length == 0) continue;
            Node3D fx = BuildModel(model, true, lasting ? "duration" : "impact");
            if (fx == null) continue;
            // Unless OrientWithObject is 1, a model on a target is wrapped in WorldAligned; End
            // and the free timer below unwrap its Content.
            if (target != null && effects.GetInt(row, "OrientWithObject", 0) != 1) fx = new WorldAligned(fx);
            Attach(fx, target, node, point);
            nodes.Add(fx);
        }

        // A ProgFX_Impact row of type 12 adds one extra model from Param2 at node Param1; it is
        // never tracked and is always freed by timer.
        int impact = effects.GetInt(row, "ProgFX_Impact", -1);
        TwoDA impactTable = content.Resources.TwoDA("progfx");
        if (impact >= 0 && impactTable.GetInt(impact, "Type", -1) == 12) {
            Node3D failure = BuildModel(impactTable.Get(impact, "Param2"), true, "impact");
            if (failure != null) {
                Attach(failure, target, impactTable.Get(impact, "Param1"), point);
                GetTree().CreateTimer(OneShotSeconds(failure)).Timeout += () => {
                    if (Godot.GodotObject.IsInstanceValid(failure)) failure.QueueFree();
                };
            }
        }

        // Audio runs after the models so a sustained loop joins the same node list and ends with
        // them.
        StartAudio(effects, row, target, point, effectId, nodes);
        // Lasting effects with an id are tracked for removal. The cessation sound captures target
        // and point and is skipped when a given target has since been freed.
        if (lasting && effectId != 0) {
            _byEffect[effectId] = nodes;
            string cessationSound = effects.Get(row, "SoundCessation");
            if (cessationSound.Length > 0)
                _cessations[effectId] = () => {
                    if (target != null && !Godot.GodotObject.IsInstanceValid(target)) return;
                    PlayAudio(cessationSound, target, point, false);
                };
        } else {
            foreach (Node3D n in nodes) {
                Node3D shown = n is WorldAligned { Content: { } inner } ? inner : n;
                // Example: a 1.2 s impact clip with 0.5 s linger sums to 1.7 s and is clamped up
                // to 2.5 s. Nodes without length metadata, such as audio holders and lights, get 3
                // seconds.
                GetTree().CreateTimer(shown.HasMeta(LengthMeta) ? OneShotSeconds(shown) : 3).Timeout += () => {
                    if (Godot.GodotObject.IsInstanceValid(n)) n.QueueFree();
                };
            }
        }
    }

    /// <summary>
    /// Unwraps WorldAligned when its content is still valid. Models from BuildModel carry linger
    /// metadata and end through EndEffect; other nodes, such as audio holders and lights, are freed
    /// at once.
    /// </summary>
    private void End(Node3D n) {
        if (!Godot.GodotObject.IsInstanceValid(n)) return;
        if (n is WorldAligned { Content: { } inner } && Godot.GodotObject.IsInstanceValid(inner)) n = inner;
        if (n.HasMeta(LingerMeta)) {
            EndEffect(n);
            return;
        }
        n.QueueFree();
    }

    /// <summary>
    /// Places fx on a creature bone when a node name is given and the bone exists, else as a child
    /// of the target, else in world space at point or the origin; point is ignored when a target is
    /// present.
    /// </summary>
    public void Attach(Node3D fx, ObjectView target, string node, Vector3? point) {
        if (target is CreatureView creature && creature.Skeleton is { } skeleton && node.Length > 0) {
            int bone = ModelBuilder.FindBone(skeleton, node);
            if (bone >= 0) {
                BoneAttachment3D attach = new() { Name = "fx_attach", BoneName = skeleton.GetBoneName(bone), BoneIdx = bone };
                attach.SetMeta("effect_attachment", true);
                skeleton.AddChild(attach);
                attach.AddChild(fx);
                // Deferred so the check runs after the tree change completes. The attachment is
                // freed once fx is gone, out of the tree, or reparented elsewhere.
                fx.TreeExited += () => Callable.From(() => {
                    if (Godot.GodotObject.IsInstanceValid(attach)
                        && (!Godot.GodotObject.IsInstanceValid(fx) || !fx.IsInsideTree() || fx.GetParent() != attach))
                        attach.QueueFree();
                }).CallDeferred();
                return;
            }
        }
        if (target != null) {
            target.AddChild(fx);
            return;
        }
        Session.Space.AddChild(fx);
        fx.Position = point ?? Vector3.Zero;
    }

    /// <summary>
    /// Returns null for an unknown model. Linger is the longest emitter life, clamped to 0–6 and 0
    /// without emitters, then raised to at least 0.5 when stored. Animated models get a skeleton
    /// and an AnimationPlayer; others take the static branch.
    /// </summary>
    public Node3D BuildModel(string resref, bool burst, string animation = "") {
        ClientContent content = Session.Content;
        ModelData model = content.Models.Get(resref);
        if (model == null) return null;
        Node3D root = new() { Name = "fx_" + resref };
        List<(string, ModelAnimation, bool)> anims = content.Models.AllAnimations(model).ToList();
        float linger = model.Parts.Where(p => p.Emitter != null)
            .Select(p => Math.Clamp(p.Emitter.LifeExpectancy, 0f, 6f)).DefaultIfEmpty(0f).Max();

        string Clip(string name) =>
            anims.FirstOrDefault(a => a.Item1.Equals(name, StringComparison.OrdinalIgnoreCase)).Item1 ?? "";

        if (anims.Count > 0) {
            bool waits = EffectAnimation.WaitsForCessation(animation, anims.Select(a => a.Item1));
            Skeleton3D skeleton = ModelBuilder.BuildSkinned(model, content.Sellarenls,
                part => content.Sellarenls.Get(part.Mesh, SellarenlKind.World, null, true),
                anims.Select(a => a.Item2).ToList(), !waits, false, true, null);
            skeleton.Position = new Vector3(0, 0, GroundLift);
            root.AddChild(skeleton);
            AnimationLibrary library = new();
            foreach ((string name, ModelAnimation clip, _) in anims)
                library.AddAnimation(name, ModelBuilder.BuildAnimation(clip, skeleton, "Skeleton3D", 1));
            AnimationPlayer player = new() { Name = "AnimationPlayer" };
            root.AddChild(player);
            player.AddAnimationLibrary("", library);
            string impact = Clip("impact"), duration = Clip("duration"), cessation = Clip("cessation");
            string fallback = Clip("default");
            // The first clip is "default" when present, else the first listed animation.
            string first = fallback.Length > 0 ? fallback : anims[0].Item1;
            float length;
            // Deferred model: hidden with emitters stopped, and its length is stored as -1; only
            // EndEffect reveals it.
            if (waits) {
                root.Visible = false;
                foreach (AuroraEmitter emitter in skeleton.FindChildren("*", "Node3D", true, false).OfType<AuroraEmitter>())
                    emitter.SetEmitting(false);
                root.SetMeta(DeferredMeta, true);
                root.SetMeta(DeferredBurstMeta, !anims.Any(a =>
                    a.Item2.Events.Any(e => e.Item2.Equals("detonate", StringComparison.OrdinalIgnoreCase))));
                length = float.MaxValue;
            } else if (animation == "duration" && duration.Length > 0) {
                library.GetAnimation(duration).LoopMode = Godot.Animation.LoopModeEnum.Linear;
                if (impact.Length > 0) {
                    player.Play(impact);
                    player.Queue(duration);
                } else player.Play(duration);
                length = float.MaxValue;
            } else {
                // "impact" prefers the impact clip, else the requested clip if it exists, else the
                // first clip. It loops when not burst with no request, or when "duration" was
                // asked but the model lacks it; for example, an AoE model with only "default"
                // loops "default".
                string requested = animation.Length > 0 ? Clip(animation) : "";
                string played = animation == "impact" && impact.Length > 0 ? impact
                    : requested.Length > 0 ? requested : first;
                if (!burst && animation.Length == 0 || animation == "duration" && played != impact)
                    library.GetAnimation(played).LoopMode = Godot.Animation.LoopModeEnum.Linear;
                player.Play(played);
                // The clip length is stored even when the clip loops; OneShotSeconds uses it for
                // timers.
                length = (float)library.GetAnimation(played).Length;
            }
            // Falls back to a "fade" clip; an empty name means no cessation clip.
            root.SetMeta(CessationMeta, cessation.Length > 0 ? cessation : Clip("fade"));
            root.SetMeta(LingerMeta, Math.Max(linger, 0.5f));
            root.SetMeta(LengthMeta, length == float.MaxValue ? -1f : length);
        } else {
            // Static models store length 0, so their timers depend only on linger.
            root.AddChild(ModelBuilder.BuildStatic(model, content.Sellarenls, SellarenlKind.World, true, true, true, true, false).Root);
            root.SetMeta(LingerMeta, Math.Max(linger, 0.5f));
            root.SetMeta(LengthMeta, 0f);
        }
        return root;
    }

    /// <summary>
    /// Adds length, with negatives treated as 0, to linger and clamps to 2.5–12 seconds; missing
    /// metadata counts as length 0 and linger 1. Example: length 4 and linger 6 give 10; length -1
    /// and linger 0.5 give 2.5.
    /// </summary>
    public static float OneShotSeconds(Node3D fx) {
        float length = fx.HasMeta(LengthMeta) ? fx.GetMeta(LengthMeta).AsSingle() : 0;
        float linger = fx.HasMeta(LingerMeta) ? fx.GetMeta(LingerMeta).AsSingle() : 1;
        return Math.Clamp(Math.Max(length, 0) + linger, 2.5f, 12f);
    }

    /// <summary>
    /// Starts from linger, or 0.5 when missing. With a cessation clip, a deferred model is revealed
    /// and its emitters restart. Explosion emitters without keyed birth rate detonate when the
    /// burst flag allows it. The queue is cleared so a queued duration clip does not follow, and
    /// the clip length is added to the wait. Without a cessation clip, emitters stop and the
    /// existing particles play out during linger.
    /// </summary>
    public void EndEffect(Node3D fx) {
        if (!Godot.GodotObject.IsInstanceValid(fx)) return;
        float wait = fx.HasMeta(LingerMeta) ? fx.GetMeta(LingerMeta).AsSingle() : 0.5f;
        string cessation = fx.HasMeta(CessationMeta) ? fx.GetMeta(CessationMeta).AsString() : "";
        AnimationPlayer player = cessation.Length > 0 ? fx.GetNodeOrNull<AnimationPlayer>("AnimationPlayer") : null;
        if (player != null && player.HasAnimation(cessation)) {
            if (fx.HasMeta(DeferredMeta) && fx.GetMeta(DeferredMeta).AsBool()) {
                fx.SetMeta(DeferredMeta, false);
                fx.Visible = true;
                foreach (AuroraEmitter emitter in fx.FindChildren("*", "Node3D", true, false).OfType<AuroraEmitter>()) {
                    emitter.SetEmitting(true);
                    if (emitter.Data.Is("Explosion") && !emitter.Options.Range.BirthRateKeyed
                        && fx.GetMeta(DeferredBurstMeta).AsBool())
                        emitter.Detonate();
                }
            }
            player.ClearQueue();
            player.Play(cessation);
            wait += (float)player.GetAnimation(cessation).Length;
        } else {
            foreach (AuroraEmitter emitter in fx.FindChildren("*", "Node3D", true, false).OfType<AuroraEmitter>())
                emitter.SetEmitting(false);
        }
        // Example: linger 2 plus a 7.5 s cessation gives 9.5, capped to 8 seconds.
        GetTree().CreateTimer(Math.Min(wait, 8f)).Timeout += () => {
            if (Godot.GodotObject.IsInstanceValid(fx)) fx.QueueFree();
        };
    }

    /// <summary>
    /// The attacker animates only when it is a creature and the animation is non-empty. A missing
    /// target stops everything else, including sounds and reaction.
    /// </summary>
    private void Attack(JsonElement d) {
        uint attacker = d.GetProperty("attacker").GetUInt32();
        uint target = d.GetProperty("target").GetUInt32();
        string animation = d.GetProperty("animation").GetString() ?? "";
        CreatureView striker = Session.Objects.GetValueOrDefault(attacker) as CreatureView;
        if (animation.Length > 0 && striker != null)
            striker.PlayAnimation(new() { ObjectId = attacker, Animation = animation });
        if (Session.Objects.GetValueOrDefault(target) is not { } struck) return;
        bool hit = d.GetProperty("hit").GetBoolean();
        if (d.TryGetProperty("sounds", out JsonElement sounds) && sounds.GetArrayLength() > 0) {
            List<string> names = sounds.EnumerateArray().Select(s => s.GetString() ?? "").Where(s => s.Length > 0).ToList();
            // The sound delay comes from the striker's HitTime for this clip, or 0.5 seconds when
            // the attacker is not a known creature.
            double delay = striker?.HitTime(animation, HitEvent) ?? HitEvent;
            GetTree().CreateTimer(delay).Timeout += () => {
                foreach (string name in names) PlayAudio(name, struck, null, false);
            };
        }
        if (struck is CreatureView victim) {
            // A hit plays "damages"; a miss picks "dodges" or "dodgelr" with equal chance, after a
            // fixed 0.35 s delay and only on creatures.
            string reaction = hit ? "damages" : Random.Shared.Next(2) == 0 ? "dodges" : "dodgelr";
            GetTree().CreateTimer(0.35).Timeout += () => {
                if (Godot.GodotObject.IsInstanceValid(victim))
                    victim.PlayAnimation(new() { ObjectId = target, Animation = reaction });
            };
        }
    }

    /// <summary>
    /// Defaults are radius 5, width, length and facing 0, with facing converted from degrees. Shape
    /// "R" gives a rectangle, anything else a circle. For each model column, the NUMACT column with
    /// the same last digit sets the copy count, clamped to 1–12.
    /// </summary>
    private void AoeCreated(JsonElement d) {
        ClientContent content = Session.Content;
        if (content == null) return;
        int row = d.GetProperty("aoe").GetInt32();
        TwoDA table = content.Resources.TwoDA("vfx_persistent");
        JsonElement pos = d.GetProperty("pos");
        Vector3 center = new(pos[0].GetSingle(), pos[1].GetSingle(), pos[2].GetSingle());
        float radius = d.TryGetProperty("radius", out JsonElement radiusValue) ? radiusValue.GetSingle() : 5;
        bool rectangle = d.TryGetProperty("shape", out JsonElement shape) && shape.GetString() == "R";
        float width = d.TryGetProperty("width", out JsonElement widthValue) ? widthValue.GetSingle() : 0;
        float length = d.TryGetProperty("length", out JsonElement lengthValue) ? lengthValue.GetSingle() : 0;
        float facing = d.TryGetProperty("facing", out JsonElement facingValue) ? Mathf.DegToRad(facingValue.GetSingle()) : 0;
        List<Node3D> nodes = [];
        foreach (string column in new[] { "MODEL01", "MODEL02", "MODEL03" }) {
            string model = table.Get(row, column);
            if (model.Length == 0) continue;
            int count = Math.Clamp(table.GetInt(row, "NUMACT0" + column[^1], 1), 1, 12);
            for (int i = 0; i < count; i++) {
                Node3D fx = BuildModel(model, false, "duration");
                if (fx == null) continue;
                Vector3 offset;
                if (rectangle) {
                    // Random point inside the rectangle, rotated by facing in X/Y. Example: facing
                    // 90°, along 2, across 1 gives offset (-1, 2, 0).
                    float along = (float)GD.RandRange(-length / 2, length / 2);
                    float across = (float)GD.RandRange(-width / 2, width / 2);
                    offset = new Vector3(along * Mathf.Cos(facing) - across * Mathf.Sin(facing),
                        along * Mathf.Sin(facing) + across * Mathf.Cos(facing), 0);
                } else {
                    // Random angle, and distance up to 80% of the radius; radius 5 keeps models
                    // within 4 units of the center.
                    float angle = (float)GD.RandRange(0, Mathf.Tau);
                    float distance = (float)GD.RandRange(0, radius * 0.8f);
                    offset = new Vector3(Mathf.Cos(angle) * distance, Mathf.Sin(angle) * distance, 0);
                }
                Session.Space.AddChild(fx);
                fx.Position = center + offset;
                nodes.Add(fx);
            }
        }
        // Only the first column whose model builds is placed at the center; the break skips the
        // rest.
        if (int.TryParse(table.Get(row, "DurationVFX"), out int durationVfx) && durationVfx >= 0) {
            TwoDA effects = content.Resources.TwoDA("visualeffects");
            foreach (string column in new[] { "Imp_Root_M_Node", "Imp_Impact_Node" }) {
                string model = effects.Get(durationVfx, column);
                if (model.Length == 0) continue;
                Node3D fx = BuildModel(model, false, "duration");
                if (fx == null) continue;
                Session.Space.AddChild(fx);
                fx.Position = center;
                nodes.Add(fx);
                break;
            }
        }
        uint id = d.GetProperty("id").GetUInt32();
        // A repeated id ends the old models first, and the center is stored for later aoe-moved
        // messages.
        if (_aoes.Remove(id, out List<Node3D> previous))
            foreach (Node3D n in previous) End(n);
        _aoes[id] = nodes;
        _aoeAt[id] = center;
    }
}
