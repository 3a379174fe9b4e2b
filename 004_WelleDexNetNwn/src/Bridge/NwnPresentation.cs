/*
 * Turns presentation messages into viewer notifications, spawn and despawn records and animation
 * plays, all sent as encoded bytes through the emit callback. ToClient handles the cases that need
 * no object-list context and reports whether it consumed a message. ObjectList handles the
 * stateful ones in a fixed order: it updates knocked-down flags, lets the world mirror absorb the
 * list, classifies each entry, and then replays animations that were waiting for a creature's
 * first pose. Per-object memory of animations, effects, transforms, highlights, areas of effect
 * and sound emitters keeps repeated server state from being sent again. Area clears that memory,
 * except for the controlled creature's record.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Json.Nodes;
using WelleDex.Aurora.Formats;
using WelleDex.Content;
using static WelleDex.Net.Nwn.Messages.AmbientMessages;
using static WelleDex.Net.Nwn.Messages.AreaMessages;
using static WelleDex.Net.Nwn.Messages.ChatMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateAddMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateAnimationMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateAppearanceMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateDeleteMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateSharedMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateUpdateMessages;
using static WelleDex.Net.Nwn.Messages.InputMessages;
using static WelleDex.Net.Nwn.Messages.NetTypesMessages;
using static WelleDex.Net.Nwn.Messages.QuickChatMessages;
using static WelleDex.Net.Nwn.Messages.SafeProjectileMessages;
using static WelleDex.Net.Nwn.Messages.SetShaderUniformMessages;
using static WelleDex.Net.Nwn.Messages.SoundMessages;
using static WelleDex.Net.Nwn.Messages.VoiceChatMessages;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Bridge;

/// <summary>
/// Turns the server's presentation traffic - visual effects, projectiles, animations, sounds, music,
/// ambience, shader uniforms and visual transforms - into the viewer's notifications, remembering per object
/// what was already shown so that only changes are sent.
/// </summary>
public sealed class NwnPresentation(INwnBridgeData data, NwnWorldMirror world, Action<byte[]> emit)
{
    /// <summary>
    /// Object id used where a message needs a target but has none; it also stands in for a missing
    /// effect creator when effects are keyed.
    /// </summary>
    private const uint InvalidObject = 0x7F000000;
    /// <summary>
    /// Marks an absent spell id in cast data, and is reused as the empty string ref of the fallback
    /// soundset entry in Voice.
    /// </summary>
    private const uint NoSpell = uint.MaxValue;
    /// <summary>
    /// Clip played when a creature leaves a held pose, so a held posture is replaced before the
    /// next clip.
    /// </summary>
    private const string Idle = "pause1";
    /// <summary>
    /// Duration meaning the clip keeps playing until another play replaces it; held postures use
    /// it.
    /// </summary>
    private const float UntilReplaced = 1e6f;
    /// <summary>
    /// Animation code that the object list treats as knocked down and mirrors into the world's
    /// KnockedDown flag.
    /// </summary>
    private const ushort KnockedDown = 5;

    private readonly INwnBridgeData data = data;
    private readonly NwnWorldMirror world = world;
    private readonly Action<byte[]> emit = emit;
    /// <summary>
    /// Per-creature animation and soundset state; the controlled creature's entry survives both
    /// deletions and area changes.
    /// </summary>
    private readonly Dictionary<uint, Creature> creatures = new();
    /// <summary>
    /// Creatures whose animation arrived before the world had a pose for them; ObjectList drains
    /// this set once a pose exists.
    /// </summary>
    private readonly HashSet<uint> pending = [];
    /// <summary>
    /// What has already been sent for each object (highlight, transforms, effect instances), so
    /// only changes go out.
    /// </summary>
    private readonly Dictionary<uint, Shown> shown = new();
    /// <summary>
    /// Areas of effect keyed by object id: table row, attached target, and a position that stays
    /// null until the first finite placement arrives.
    /// </summary>
    private readonly Dictionary<uint, (int Row, uint TargetId, Vector3? Position)> aoes = new();
    /// <summary>
    /// Ids of spawned sound emitters, so a destroy only despawns emitters that were actually
    /// spawned here.
    /// </summary>
    private readonly HashSet<uint> sounds = [];
    /// <summary>
    /// Parsed soundsets per resref, including null for a missing or unreadable file, so each resref
    /// is read at most once.
    /// </summary>
    private readonly Dictionary<string, SoundSet?> soundSets = new();
    private readonly NwnObjectSwaps swaps = new(emit);
    /// <summary>
    /// Counter for effect instance ids; it is incremented before use, so the first instance uses 1.
    /// </summary>
    private long nextEffect;

    /// <summary>
    /// The animation an emote matches (`key`), `Target = InvalidObject`, or null when there is none. Its
    /// `Duration` is part of the message.
    /// </summary>
    public NwnMessage? Emote(string key)
    {
        // Both the emote entry and its script animation must resolve; a miss in either yields null
        // rather than a message.
        Emotes.Emote? emote = Emotes.Find(key);
        if (emote is null
            || NwnAnimations.FromScript(emote.Animation) is not ushort animation)
            return null;
        // No aim is given: InvalidObject and the origin fill the target and position fields.
        return new InputPlayAnimation
        {
            Animation = animation, Target = InvalidObject, Position = (0, 0, 0), Duration = emote.Seconds
        };
    }

    /// <summary>
    /// Returns true when the message was consumed and false to let the caller route it elsewhere; a
    /// visual effect can also return false when VisualEffect cannot place it.
    /// </summary>
    public bool ToClient(NwnMessage message)
    {
        switch (message)
        {
            case AreaVisualEffect v:
                // The message carries no source, so the subject cannot be a target to follow: the area itself.
                Notify("vfx", world.AreaId, new JsonObject
                {
                    ["vfx"] = (int)v.AnimId, ["miss"] = false, ["scale"] = Scale(v.Vt), ["pos"] = Vec(v.Position),
                    ["facing"] = 0f, ["duration"] = 0f, ["id"] = 0L
                });
                return true;
            // The result is VisualEffect's, which is false for a row that is neither a beam with a
            // known target nor a particle emitter.
            case GameObjUpdateVisEffect v:
                return VisualEffect(v);
            case SafeProjectileSpawn p:
                Projectile(p);
                return true;
            case ChatPlaySound sound:
                PlaySound(sound.SpeakerId, sound.Sound);
                return true;
            // A quick-chat line is voiced and captioned in chat, while the voice-chat case below
            // only plays sound.
            case Messages.QuickChatMessages.QuickChat chat:
                Voice(chat.Speaker, (int)chat.SoundSetSoundId, caption: true);
                return true;
            case VoiceChatPlay voice:
                Voice(voice.ObjectId, voice.VoicesetId, caption: false);
                return true;
            // A runtime-created emitter is spawned like the area's static ones and tracked for
            // later destruction.
            case SoundObjectCreate s:
                SpawnSound(s.SoundObject, s.Sound.Position, s.Sound.Active, s.Sound.Positional, s.Sound.Looping,
                    s.Sound.Continuous, s.Sound.Random, s.Sound.RandomPosition, s.Sound.RandomXRange,
                    s.Sound.RandomYRange, s.Sound.Interval, s.Sound.IntervalVariance, s.Sound.PitchVariation,
                    s.Sound.Volume, s.Sound.VolumeVariation, s.Sound.MinDistance, s.Sound.MaxDistance,
                    s.Sound.TimeOfDay, s.Sound.Hours, s.Sound.Sounds);
                return true;
            case SoundObjectDestroy d:
                // Only emitters spawned here are despawned, so a destroy for an unknown or already
                // removed id sends nothing.
                if (sounds.Remove(d.SoundObject)) emit(new DespawnMessage { ObjectId = d.SoundObject }.Write());
                return true;
            case SoundObjectPlay p:
                // Play, stop, volume and position go straight to the emitter as notifications,
                // with no check that it was spawned.
                Notify("sound-object", p.SoundObject, new JsonObject { ["action"] = "play" });
                return true;
            case SoundObjectStop s:
                Notify("sound-object", s.SoundObject, new JsonObject { ["action"] = "stop" });
                return true;
            case SoundObjectChangeVolume v:
                Notify("sound-object", v.SoundObject, new JsonObject { ["action"] = "volume", ["volume"] = v.Volume });
                return true;
            case SoundObjectChangePosition p:
                Notify("sound-object", p.SoundObject, new JsonObject { ["action"] = "position", ["position"] = Vec(p.Position) });
                return true;
            // Music and ambience are area-wide settings sent with the area as subject; day and
            // night use separate keys.
            case AmbientMusicChange m:
                Audio(m.Day ? "musicDay" : "musicNight", m.Track);
                return true;
            case AmbientMusicSetDelay m:
                Audio("musicDelay", m.Delay);
                return true;
            case AmbientMusicPlay m:
                Audio("musicPlaying", m.Play);
                return true;
            case AmbientBattleMusicChange m:
                Audio("musicBattle", m.Track);
                return true;
            case AmbientSoundChange a:
                Audio(a.Day ? "ambientDay" : "ambientNight", a.Track);
                return true;
            case AmbientSoundVolume a:
                Audio(a.Day ? "ambientDayVolume" : "ambientNightVolume", a.Volume);
                return true;
            case AmbientSoundPlay a:
                Audio("ambientPlaying", a.Play);
                return true;
            case SetShaderUniformFloat u:
                ShaderUniform(u.Index, "float", [u.Value]);
                return true;
            case SetShaderUniformInt u:
                // The int uniform also carries its exact value, since the value array holds
                // floats.
                ShaderUniform(u.Index, "int", [u.Value], u.Value);
                return true;
            case SetShaderUniformVec u:
                ShaderUniform(u.Index, "vec4", [u.X, u.Y, u.Z, u.W]);
                return true;
            // Unhandled messages fall through so the caller can process them.
            default:
                return false;
        }
    }

    /// <summary>
    /// Clearing before the spawns keeps ids from the previous area from suppressing or despawning
    /// the new area's objects.
    /// </summary>
    public void Area(AreaClientArea area)
    {
        // The keys are copied with ToList so that removing entries does not change the collection
        // being enumerated.
        foreach (uint id in creatures.Keys.Where(id => id != world.Controlled).ToList()) creatures.Remove(id);
        pending.Clear();
        shown.Clear();
        aoes.Clear();
        sounds.Clear();
        // The swap tracker is told of the area change as well and is given the controlled
        // creature's id.
        swaps.Area(world.Controlled);

        // The area's listed sounds are the static emitters spawned with it.
        foreach (Messages.AreaMessages.Sound sound in area.Sounds)
            SpawnSound(sound.ObjectId, sound.Position, sound.IsActive, sound.Positional, sound.Looping,
                sound.Continuous, sound.Random, sound.RandomPosition, sound.RandomXRange, sound.RandomYRange,
                sound.Interval, sound.IntervalVariance, sound.PitchVariation, sound.Volume, sound.VolumeVariation,
                sound.MinDistance, sound.MaxDistance, sound.TimeOfDay, sound.Hours, sound.SoundList);
    }

    /// <summary>
    /// Processes one object-list update in passes whose order matters: knocked-down flags are set
    /// before the mirror sees the list, the mirror is updated before entries are classified, and
    /// held animations are replayed last, so a creature placed by this list plays its clip now.
    /// </summary>
    public void ObjectList(GameObjUpdateObjList list, Action<GameObjUpdateObjList> mirror)
    {
        foreach (object entry in list.Entries)
        {
            (uint ObjectId, ushort Animation) pose = entry switch
            {
                GameObjUpdateObjListAddCreature { ObjectId: var id, Anim: var anim } => (id, anim),
                GameObjUpdateObjListUpdateCreature
                { ObjectId: var id, AnimTypeData.AnimType: var anim } => (id, anim),
                _ => (0u, (ushort)0)
            };
            // Entries that carry no creature animation were mapped to id 0 above and are skipped.
            if (pose.ObjectId == 0) continue;
            // A creature entering or leaving the knocked-down animation has its flag set or cleared.
            bool knockedDown = pose.Animation == KnockedDown;
            // The flag is set when the new code is the knocked-down one and cleared only when the
            // remembered code was; a creature held at 5 that now reports 1 is cleared, and one
            // going from 1 to 3 is left alone. The remembered code is still the previous one here,
            // because Animate runs later.
            if (knockedDown || creatures.TryGetValue(pose.ObjectId, out Creature existing) && existing.Anim == KnockedDown)
                world.SetFlags(pose.ObjectId, knockedDown ? ObjectFlags.KnockedDown : 0,
                    ObjectFlags.KnockedDown);
        }

        // The mirror learns presence and position first, so the classification below can read both.
        mirror(list);

        foreach (object entry in list.Entries)
            switch (entry)
            {
                case GameObjUpdateObjListAddCreature added:
                {
                    // A fresh add resets the record to standing, with nothing held or waiting,
                    // even when the id was known before.
                    Creature creature = Of(added.ObjectId);
                    creature.Anim = 1;
                    creature.Holding = false;
                    creature.Pending = null;
                    swaps.Added(added.ObjectId);
                    // Only a state other than the two standing poses needs playing at once.
                    if (added.Anim > 1)
                        Animate(added.ObjectId, new() { AnimType = added.Anim }, 1);
                    break;
                }
                case GameObjUpdateObjListAppearanceCreature a:
                {
                    Creature creature = Of(a.ObjectId);
                    // Gender and soundset are overwritten only when the flags mark them present;
                    // Voice later reads the soundset.
                    if ((a.Flags & UpdateCreatureAppearanceFlags.Gender) != 0)
                        creature.Gender = a.Gender;
                    if ((a.Flags & UpdateCreatureAppearanceFlags.Soundset) != 0 && a.SoundsetInfo is { } info)
                        creature.SoundSet = info.Soundset;
                    break;
                }
                // A creature update may carry animation and texture swaps, an animation, effects,
                // transforms and a highlight, each applied only when present; a missing speed
                // plays at 1.
                case GameObjUpdateObjListUpdateCreature u:
                    swaps.Update(u.ObjectId, "object-animation", u.AnimReplacements);
                    swaps.Update(u.ObjectId, "object-texture", u.Textures);
                    if (u.AnimTypeData is { } anim)
                        Animate(u.ObjectId, anim, u.AnimSpeed ?? 1);
                    if (u.Effects is { } effects)
                        Effects(u.ObjectId, effects, true);
                    if (u.VisualTransform is { } vt)
                        Transform(u.ObjectId, vt);
                    // A highlight needs a red value; missing green or blue become -1, which Byte
                    // clamps to 0.
                    if (u.HiliteR is { } r)
                        Hilite(u.ObjectId, r, u.HiliteG ?? -1, u.HiliteB ?? -1);
                    break;
                case GameObjUpdateObjListAddAOE { ObjectId: var id, AreaEffectId: var row, TargetOid: var target }:
                    // Placement arrives on a later update, so the definition is held until it does.
                    aoes[id] = (row, target, null);
                    break;
                // Only areas of effect already defined by an add are placed; an update for an
                // unknown id or without a position matches no case.
                case ObjListUpdateAOE { Position: { } at, Orientation: var facing } u when aoes.ContainsKey(u.ObjectId):
                    AreaOfEffect(u.ObjectId, V(at), facing);
                    break;
                // Generic objects are handled like creatures, except that Effects is told they are
                // not creatures, so their particle effects are shown too.
                case GameObjUpdateObjListUpdateGeneric g:
                    swaps.Update(g.ObjectId, "object-animation", g.AnimReplacements);
                    swaps.Update(g.ObjectId, "object-texture", g.Textures);
                    if (g.Effects is { } visuals)
                        Effects(g.ObjectId, visuals, false);
                    if (g.VisualTransform is { } transform)
                        Transform(g.ObjectId, transform);
                    if (g.HiliteR is { } highlight)
                        Hilite(g.ObjectId, highlight, g.HiliteG ?? -1, g.HiliteB ?? -1);
                    break;
                // The removal notice goes out only for a tracked area of effect; shown state is
                // forgotten either way.
                case ObjListDeleteAOE dead:
                    if (aoes.Remove(dead.ObjectId))
                        Notify("aoe-removed", world.AreaId, new JsonObject { ["id"] = dead.ObjectId });
                    Forget(dead.ObjectId);
                    break;
                case ObjListDeleteGeneric:
                case ObjListDeleteCreature:
                case ObjListDeleteDoor:
                case ObjListDeletePlaceable:
                case ObjListDeleteItem:
                case ObjListDeleteTrigger:
                    // All other deletions share one path, and DeletedId pulls the id from
                    // whichever record type arrived.
                    Forget(DeletedId(entry));
                    break;
            }

        // A pose that arrived with the animation waits here until the first position tick places the creature.
        foreach (uint waiting in pending.ToList())
        {
            // Creatures still without a pose stay pending for a later list.
            if (!world.TryPose(waiting, out _, out _, out _, out _)) continue;
            pending.Remove(waiting);
            // Pending is cleared before the replay so the clip is not played again; Animate now
            // finds a pose and plays it normally.
            if (creatures.TryGetValue(waiting, out Creature? creature) && creature.Pending is { } held)
            {
                creature.Pending = null;
                Animate(waiting, held.Anim, held.Speed);
            }
        }
    }

    /// <summary>
    /// Maps each deletion record type to its object id; any other entry gives 0.
    /// </summary>
    private static uint DeletedId(object entry) => entry switch
    {
        ObjListDeleteGeneric g => g.ObjectId,
        ObjListDeleteCreature c => c.ObjectId,
        ObjListDeleteDoor d => d.ObjectId,
        ObjListDeletePlaceable p => p.ObjectId,
        ObjListDeleteItem it => it.ObjectId,
        ObjListDeleteTrigger t => t.ObjectId,
        _ => 0
    };

    /// <summary>
    /// Drops what is remembered about a departed object; the controlled creature keeps its record.
    /// </summary>
    private void Forget(uint id)
    {
        // Pending and shown state are dropped even for the controlled creature.
        if (id != world.Controlled) creatures.Remove(id);
        pending.Remove(id);
        shown.Remove(id);
    }

    /// <summary>
    /// Plays the clip an animation code calls for and suppresses repeats of a held pose. Without a
    /// world pose, the code is remembered and the clip deferred. With a pose, leaving a held pose
    /// first plays Idle, and then the code selects a standing no-op, a death fall, a conjure or
    /// cast posture, or a table clip.
    /// </summary>
    private void Animate(uint id, AnimTypeData anim, float speed)
    {
        Creature creature = Of(id);
        if (!world.TryPose(id, out _, out _, out _, out _))
        {
            // No pose yet: nothing to play on, and the clip waits for the first position tick.
            creature.Pending = (anim, speed);
            // Anim is updated even while the clip is deferred, so the knocked-down check in
            // ObjectList sees the latest code.
            creature.Anim = anim.AnimType;
            pending.Add(id);
            return;
        }

        ushort code = anim.AnimType;
        // A repeated spell code is the next attempt's announcement; anything else at the held code stays as it is.
        if (creature.Holding && code == creature.Anim && !IsSpell(code)) return;

        bool wasHolding = creature.Holding;
        creature.Anim = code;
        creature.Holding = false;
        // Idle is sent with no duration so a held death, cast or looping clip ends before whatever
        // follows, including the no-op codes below.
        if (wasHolding) Play(id, Idle, speed, 0, false);
        switch (code)
        {
            // Standing and knocked-down codes play nothing beyond the Idle that may have just been
            // sent.
            case 0 or 1 or KnockedDown:
                return;
            case 6:
            case 8:
                // No fall is played on a creature the world marks dying or dead, and in that case
                // nothing is held.
                if ((world.FlagsOf(id) & (ObjectFlags.Dying | ObjectFlags.Dead)) != 0) return;
                creature.Holding = true;
                // Code 6 plays deadfnt and code 8 plays deadbck, each held until replaced.
                Play(id, code == 6 ? "deadfnt" : "deadbck",
                    speed, UntilReplaced, false);
                return;
            case 15 or 16:
                Conjure(id, creature, code, anim.Spell, speed);
                return;
            default:
                if (NwnAnimations.Casts.Contains(code))
                {
                    Cast(id, creature, code, anim, speed);
                    return;
                }

                // A code with no table clip is dropped, leaving Holding false after the reset
                // above.
                if (NwnAnimations.For(code) is not { } clip) return;
                // A looping clip holds until it is replaced; any other plays once.
                creature.Holding = clip.Looping;
                Play(id, clip.Name, speed, clip.Looping ? UntilReplaced : 0, clip.Gesture);
                return;
        }
    }

    /// <summary>Whether a code is one of the casting codes the viewer plays as a spell.</summary>
    private static bool IsSpell(ushort code) =>
        code is 15 or 16 || NwnAnimations.Casts.Contains(code);

    /// <summary>
    /// Sends one animation play. A speed that is zero, negative, infinite or NaN becomes 1, so an
    /// AnimSpeed of 0 plays at normal speed.
    /// </summary>
    private void Play(uint id, string clip, float speed, float duration, bool gesture) =>
        emit(new PlayAnimationMessage
        {
            ObjectId = id, Animation = clip, Speed = speed is > 0 and < float.PositiveInfinity ? speed : 1,
            Duration = duration, Gesture = gesture
        }.Write());

    /// <summary>
    /// The conjuration posture a code calls for. A known spell plays for its conjuration time; otherwise the
    /// posture holds until replaced.
    /// </summary>
    private void Conjure(uint id, Creature creature, ushort code, CastAnimData? cast, float speed)
    {
        creature.Holding = true;
        // A cast record whose id is NoSpell counts as no spell and gives -1.
        int spell = cast is { SpellId: not NoSpell } ? (int)cast.SpellId : -1;
        // ConjTime is read as milliseconds, so "1500" gives 1.5 seconds; an empty, "****" or
        // unparsable cell gives 0, and the posture then holds until replaced.
        float seconds = spell >= 0 ? Int(Spell(spell, "ConjTime")) / 1000f : 0;
        // With no spell, ConjureClip receives an empty script and has only the code to choose
        // from.
        Play(id, NwnAnimations.ConjureClip(spell >= 0 ? Spell(spell, "ConjAnim") : "", code), speed,
            seconds > 0 ? seconds : UntilReplaced, false);
    }

    /// <summary>The release posture, named by the spell's cast animation.</summary>
    private void Cast(uint id, Creature creature, ushort code, AnimTypeData anim, float speed)
    {
        creature.Holding = true;
        // Without a spell, the clip is chosen from the code with an empty script name; either way
        // the posture holds until replaced.
        string script = anim.Spell is { SpellId: not NoSpell } cast
            ? Spell((int)cast.SpellId, "CastAnim") : "";
        Play(id, NwnAnimations.CastClip(script, code), speed, UntilReplaced, false);
    }

    /// <summary>
    /// A released spell missile: origin, target, model and path from the spell row, with a path the release
    /// names taking precedence over the row's own.
    /// </summary>
    private void Projectile(SafeProjectileSpawn p)
    {
        (int spell, int path) = p.Projectile.Value switch
        {
            ProjectileSpell s => ((int)s.SpellId, 0),
            ProjectileSpellCustomPath s => ((int)s.SpellId, (int)s.ProjectilePath),
            _ => (-1, 0)
        };
        // A spell with no projectile or no model is not shown.
        if (spell < 0 || Int(Spell(spell, "Proj")) == 0 || Spell(spell, "ProjModel").Length == 0) return;
        // Any non-finite component of the origin or target is replaced by 0 before use.
        Vector3 from = V(p.OriginLocation), to = V(p.TargetLocation);
        // Custom paths 1 to 4 override the row. Path 0, which plain spell projectiles get, and any
        // other value fall back to the row's ProjType in lowercase, or to default when that cell
        // is empty.
        string route = path switch
        {
            1 => "homing",
            2 => "ballistic",
            3 => "highballistic",
            4 => "accelerating",
            _ => Spell(spell, "ProjType") is { Length: > 0 } type ? type.ToLowerInvariant() : "default"
        };

        // The originator is the subject, with the target object id and both locations carried in
        // the payload; a DeltaTime of 750 gives a 0.75-second flight.
        Notify("spell-projectile", p.Originator, new JsonObject
        {
            ["spell"] = spell,
            ["presentation"] = 0,
            ["target"] = p.Target,
            ["from"] = Vec(from), ["to"] = Vec(to),
            ["model"] = Spell(spell, "ProjModel"),
            ["path"] = route,
            ["showModel"] = Int(Spell(spell, "HasProjectile")) != 0,
            ["spawnPoint"] = Spell(spell, "ProjSpwnPoint"),
            ["sound"] = Spell(spell, "ProjSound"),
            ["orientation"] = Spell(spell, "ProjOrientation"),
            ["delay"] = 0f,
            // The flight lasts the duration the server computed; without one it is derived from the distance.
            ["travel"] = p.DeltaTime > 1
                ? p.DeltaTime / 1000f
                : FlightTime(Vector3.Distance(from, to), route)
        });
    }

    /// <summary>
    /// The time a missile without a server-given duration spends going from origin to target, sized to the
    /// distance and scaled by the route.
    /// </summary>
    private static float FlightTime(float distance, string path)
    {
        // High-ballistic and linked routes take a fixed two seconds, whatever the distance.
        if (path is "highballistic" or "linked") return 2f;
        // A zero, negative or non-finite distance gives a near-instant 0.001 seconds.
        if (!float.IsFinite(distance) || distance <= 0) return 0.001f;
        // The divisor grows with the log of the distance and is scaled by route. For 10 units on a
        // default route, per = 3·ln 10 + 2 ≈ 8.908, so the flight lasts 10 / 8.908 ≈ 1.122
        // seconds; homing doubles the divisor and gives ≈ 0.561.
        float per = 3f * MathF.Log(distance) + 2f, method = path switch
        {
            "homing" => 2f, "accelerating" => 1.5f, "bounce" => 0.8f, _ => 1f
        }, stepSeconds = per * method;
        // Distances at or below about 0.513, where 3·ln d + 2 is not positive, make the divisor
        // non-positive and also give 0.001.
        if (stepSeconds <= 0) return 0.001f;
        // The time is floored to whole milliseconds: 1.12262 seconds becomes 1.122, and a distance
        // of 1 gives 0.5.
        float steps = MathF.Floor(distance / stepSeconds * 1000);
        if (!float.IsFinite(steps)) return 0.001f;
        // Spiral routes add a fixed 2.5 seconds to the computed time.
        return steps / 1000 + (path == "spiral" ? 2.5f : 0);
    }

    /// <summary>Whether a visual-effect table row is a beam rather than a particle emitter.</summary>
    public static bool IsBeam(INwnBridgeData data, int row) =>
        data.TwoDA("visualeffects", row, "Type_FD").Equals("B", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A spell visual: a beam between two known objects, or particles on a known object or, when the target
    /// is unknown, at its location in the area.
    /// </summary>
    private bool VisualEffect(GameObjUpdateVisEffect v)
    {
        // The row's Type_FD is upper-cased so the comparisons below ignore case.
        string type = data.TwoDA("visualeffects", v.VisualEffectId, "Type_FD").ToUpperInvariant();
        // A beam is drawn only when the world knows the target; otherwise it reaches the particle
        // check, fails it, and the method returns false.
        if (type == "B" && world.KindOf(v.TargetId) is not null)
        {
            Notify("beam", v.TargetId, new JsonObject
            {
                ["vfx"] = (int)v.VisualEffectId, ["from"] = v.SourceId, ["bodyPart"] = (int)v.SourceNode,
                ["miss"] = false, ["scale"] = Scale(v.Vt), ["translate"] = Vec(Vector3.Zero),
                ["rotate"] = Vec(Vector3.Zero), ["duration"] = 0f, ["id"] = 0L
            });
            return true;
        }
        if (type == "P")
        {
            JsonObject markers = new()
            {
                ["vfx"] = (int)v.VisualEffectId, ["creator"] = v.SourceId, ["miss"] = false, ["scale"] = Scale(v.Vt),
                ["duration"] = 0f, ["id"] = 0L
            };
            // An unknown target gets the effect at its location with the area as subject; a known
            // target is the subject itself, and no position is sent.
            if (world.KindOf(v.TargetId) is null)
            {
                markers["pos"] = Vec(v.TargetLocation);
                Notify("vfx", world.AreaId, markers);
            }
            else
            {
                Notify("vfx", v.TargetId, markers);
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// The visual effects an update carried. A creature's non-beam effects are skipped. Change type 65 adds
    /// an instance and 68 removes the last one shown for the same row and creator; any other code is ignored.
    /// </summary>
    private void Effects(uint id, List<VisualEffectUpdate> effects, bool creature)
    {
        foreach (VisualEffectUpdate annotation in effects)
        {
            // Beam status is looked up in the table for every entry before the creature filter is
            // applied.
            bool beam = IsBeam(data, annotation.EffectId);
            if (creature && !beam)
                continue;

            (ushort Row, uint Creator) key = (annotation.EffectId, annotation.CreatorId ?? InvalidObject);
            Shown status = ShownOf(id);
            if (annotation.ChangeType == 68)
            {
                // Removal pops the newest instance for the key: two adds of one row by one creator
                // push A and then B, so the first removal sends B. A removal with nothing recorded
                // is skipped.
                if (!status.Effects.TryGetValue(key, out var counted) || !counted.TryPop(out long instance)) continue;
                // An emptied stack is dropped so the dictionary holds only keys with live
                // instances.
                if (counted.Count == 0) status.Effects.Remove(key);
                Notify("effect-removed", id, new JsonObject
                {
                    ["id"] = instance, ["type"] = 0, ["linkId"] = "", ["icon"] = 0
                });
            }
            else if (annotation.ChangeType == 65)
            {
                // Each added instance takes a new id from the counter, with a fixed high bit set,
                // so instances of the same row and creator stay distinct.
                long instance = 1L << 49 | ++nextEffect;
                if (!status.Effects.TryGetValue(key, out Stack<long>? counted))
                    status.Effects[key] = counted = new Stack<long>();
                counted.Push(instance);
                if (beam)
                {
                    // Added effects are sent with duration -1 and their instance id, which is the
                    // id a later removal notice carries.
                    Notify("beam", id, new JsonObject
                    {
                        ["vfx"] = (int)annotation.EffectId, ["from"] = annotation.CreatorId ?? InvalidObject,
                        ["bodyPart"] = (int)(annotation.BodyNode ?? 0), ["miss"] = false, ["scale"] = Scale(annotation.Vt),
                        ["translate"] = Vec(Vector3.Zero), ["rotate"] = Vec(Vector3.Zero), ["duration"] = -1,
                        ["id"] = instance
                    });
                }
                else
                {
                    Notify("vfx", id, new JsonObject
                    {
                        ["vfx"] = (int)annotation.EffectId, ["miss"] = false, ["scale"] = Scale(annotation.Vt),
                        ["translate"] = Vec(Vector3.Zero), ["rotate"] = Vec(Vector3.Zero), ["duration"] = -1,
                        ["id"] = instance
                    });
                }
            }
        }
    }

    /// <summary>
    /// An area of effect's placement: the first finite position creates it, later ones move it.
    /// </summary>
    private void AreaOfEffect(uint id, Vector3 at, OrientationUpdate? facing)
    {
        // The caller has already checked that the id is defined, so the indexer finds it.
        var (row, target, held) = aoes[id];
        // A non-finite position is ignored completely, neither creating nor moving the area of
        // effect.
        if (!Finite(at))
            return;
        // The position is stored before the branch, so later updates compare against it.
        aoes[id] = (row, target, at);
        if (held is { } before)
        {
            // A repeat of the same position sends nothing.
            if (before != at) Notify("aoe-moved", world.AreaId, new JsonObject
            {
                ["id"] = id, ["pos"] = Vec(at)
            });
            return;
        }
        // A full orientation gives the angle from its vector; a bearing is turned by a quarter circle.
        float yaw = facing?.Full == true ? MathF.Atan2(facing.Oy ?? 0, facing.Ox ?? 1) * 180 / MathF.PI
            : facing?.Bearing is float bearing ? (bearing + 90) % 360 : 0;
        // A full orientation with Ox 0 and Oy 1 gives 90 degrees, and a bearing of 300 gives 30.
        // The shape is R only for an R cell, in any case, and C otherwise; an unparsable dimension
        // becomes 0.
        Notify("aoe-created", world.AreaId, new JsonObject
        {
            ["id"] = id, ["aoe"] = row,
            ["shape"] = Aoe(row, "SHAPE").ToUpperInvariant() == "R" ? "R" : "C",
            ["radius"] = AoeNumber(row, "RADIUS"), ["width"] = AoeNumber(row, "WIDTH"), ["length"] = AoeNumber(row, "LENGTH"),
            ["pos"] = Vec(at), ["facing"] = Finite(yaw),
            ["attachedTo"] = target
        });
    }

    /// <summary>
    /// A creature or placeable's visual transforms, keyed by scope and transform type. An identity update
    /// clears every transform held for its scope.
    /// </summary>
    private void Transform(uint id, VisualTransformData vt)
    {
        // Updates in the batch are applied in order, so an identity update clears whatever earlier
        // updates in the same batch set for its scope.
        Shown shown = ShownOf(id);
        foreach (VisualTransformData.Update u in vt.TotalUpdates)
        {
            if (u.Identity)
            {
                // Keys are copied before removal so the dictionary is not changed during
                // enumeration, and the clear is sent only when something was held for the scope.
                List<(int Scope, int Transform)> cleared = shown.Transforms.Keys.Where(k => k.Scope == u.Scope).ToList();
                foreach (var k in cleared) shown.Transforms.Remove(k);
                if (cleared.Count > 0)
                    Notify("visual-transform-clear", id, new JsonObject { ["scope"] = u.Scope });
                continue;
            }

            // Each present component goes to its own channel code with its identity value: 1 for
            // scale and animation speed, 0 for rotations and translations. Only the scale's X is
            // used.
            Channel(id, shown, u.Scope, 0x0A, u.Scale?.X, 1);
            Channel(id, shown, u.Scope, 0x15, u.Rotate?.X, 0);
            Channel(id, shown, u.Scope, 0x16, u.Rotate?.Y, 0);
            Channel(id, shown, u.Scope, 0x17, u.Rotate?.Z, 0);
            Channel(id, shown, u.Scope, 0x1F, u.Translate?.X, 0);
            Channel(id, shown, u.Scope, 0x20, u.Translate?.Y, 0);
            Channel(id, shown, u.Scope, 0x21, u.Translate?.Z, 0);
            Channel(id, shown, u.Scope, 0x28, u.AnimationSpeed, 1);
        }
    }

    /// <summary>
    /// One transform channel's current target. A request identical to what the channel already holds, or a
    /// first one that is the identity without easing, is not sent.
    /// </summary>
    private void Channel(uint id, Shown shown, int scope, int transform, LerpFloat? f, float identity)
    {
        // Absent or non-finite targets are dropped.
        if (f is null || !float.IsFinite(f.ValueTo))
            return;
        var key = (scope, transform);
        float duration = Finite(f.Duration);
        // The tuple of target, easing and finite duration is what gets compared and stored.
        var wire = (f.ValueTo, (int)f.LerpType, duration);
        // With nothing held, a scale of 1 without easing is skipped, while 1 with easing, or 1.5
        // without, is sent and stored.
        if (shown.Transforms.TryGetValue(key, out var held)
            ? held == wire
            : f.ValueTo == identity && f.LerpType == LerpType.None)
            return;
        // The tuple is stored before sending, so the next identical request is suppressed.
        shown.Transforms[key] = wire;
        // elapsed is progress times duration, so a progress of 0.5 over 4 seconds gives 2.
        Notify("visual-transform", id, new JsonObject
        {
            ["transform"] = transform, ["scope"] = scope,
            // Without easing the ramp starts at the target itself.
            ["from"] = f.LerpType == LerpType.None ? f.ValueTo : Finite(f.ValueFrom, f.ValueTo),
            ["value"] = f.ValueTo, ["lerp"] = (int)f.LerpType,
            ["duration"] = duration, ["pauseWithGame"] = f.TimerType == LerpTimerType.WorldTime,
            ["behavior"] = (f.Flags & LerpFlags.Bounce) != 0 ? 1 : 0,
            ["repeats"] = f.RepeatsRemaining, ["elapsed"] = Finite(f.Progress * duration)
        });
    }

    private void Hilite(uint id, float r, float g, float b)
    {
        // Red below 0 or NaN means no highlight (-1). Otherwise each channel is scaled to 0–255
        // and packed: (1, 0.5, 0) gives 0xFF8000, which is 16744448, because 127.5 rounds to 128.
        int color = !(r >= 0) ? -1 : Byte(r) << 16 | Byte(g) << 8 | Byte(b);
        Shown shown = ShownOf(id);
        // A colour equal to the last one sent is skipped, and so is -1 when nothing was ever sent.
        if (shown.Hilite is int held ? held == color : color == -1)
            return;
        shown.Hilite = color;

        // Packed RGB, or -1 for none.
        Notify("hilite-color", id, new JsonObject { ["color"] = color });
    }

    /// <summary>
    /// Non-finite channels become 0 and out-of-range values are clamped, so a -1 from a missing
    /// channel gives 0.
    /// </summary>
    private static int Byte(float channel) => float.IsFinite(channel) ? Math.Clamp((int)MathF.Round(channel * 255), 0, 255) : 0;

    // A one-shot sound at its speaker, or at the controlled creature when the speaker has no pose.
    private void PlaySound(uint source, string resref)
    {
        // An empty resref plays nothing.
        if (resref.Length == 0) return;
        bool located = world.TryPose(source, out Vector3 position, out _, out _, out _);
        // The subject stays the speaker even when the position is borrowed from the controlled
        // creature.
        if (!located) world.TryPose(world.Controlled, out position, out _, out _, out _);
        Notify("play-sound", source, new JsonObject { ["resref"] = resref, ["position"] = Vec(position), ["strref"] = -1 });
    }

    private void Voice(uint speaker, int slot, bool caption)
    {
        // Only known creatures with a recorded soundset speak; -1 marks none.
        if (!creatures.TryGetValue(speaker, out Creature? creature) || creature.SoundSet < 0)
            return;
        // A missing soundset or slot falls back to an empty sound with the NoSpell string ref,
        // which sends neither voice nor caption.
        SoundSet.Entry entry = SoundSetOf(creature.SoundSet)?.Get(slot) ?? new("", NoSpell);
        if (entry.Sound.Length > 0)
            Notify("voice-chat", speaker, new JsonObject
            {
                ["id"] = slot, ["soundset"] = creature.SoundSet, ["sound"] = entry.Sound
            });

        // A quick-chat line is also captioned with the entry's text.
        if (caption && entry.StringRef != NoSpell
            && data.Text((uint)entry.StringRef, 0) is { Length: > 0 } said)
            emit(new ChatMessage { Channel = ChatChannel.Talk, Speaker = speaker,
                SpeakerName = world.NameOf(speaker), Text = said }.Write());
    }

    private SoundSet? SoundSetOf(int soundset)
    {
        // The row's resref is the cache key, so rows that share a file share one parse.
        string resref = data.TwoDA("soundset", soundset, "RESREF");
        if (soundSets.TryGetValue(resref, out SoundSet? cached)) return cached;

        SoundSet? set = null;
        // Only format, end-of-stream and argument errors are absorbed, and they cache null; any
        // other exception propagates and leaves nothing cached.
        try { set = data.Resource(resref, "ssf") is { } bytes ? SoundSet.Read(bytes) : null; }
        catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException or ArgumentException)
        {
        }
        return soundSets[resref] = set;
    }

    private void SpawnSound(uint id, (float X, float Y, float OrientY) at, bool active, bool positional, bool looping,
        bool continuous, bool random, bool randomPosition, float rangeX, float rangeY, uint interval,
        uint intervalVariation, float pitchVariation, byte volume, byte volumeVariation, float minDistance,
        float maxDistance, byte times, uint hours, List<string> sounds)
    {
        // The id is recorded before emitting so that a later destroy despawns it.
        this.sounds.Add(id);
        // The position tuple goes through V, whose third member becomes Z. The emitter's settings
        // travel as a JSON string, with floats made finite and elevation fixed at 0.
        emit(new SpawnMessage
        {
            ObjectId = id,
            Kind = ObjectKind.Sound,
            Position = V(at),
            Extra = new JsonObject
            {
                ["sounds"] = new JsonArray([.. sounds.Select(s => (JsonNode)s)]),
                ["active"] = active, ["continuous"] = continuous, ["looping"] = looping, ["positional"] = positional,
                ["random"] = random, ["randomPosition"] = randomPosition, ["rangeX"] = Finite(rangeX),
                ["rangeY"] = Finite(rangeY), ["elevation"] = 0f, ["interval"] = (int)interval,
                ["intervalVariation"] = (int)intervalVariation, ["pitchVariation"] = Finite(pitchVariation),
                ["volume"] = (int)volume, ["volumeVariation"] = (int)volumeVariation,
                ["minDistance"] = Finite(minDistance), ["maxDistance"] = Finite(maxDistance),
                ["times"] = (int)times, ["hours"] = hours
            }.ToJsonString()
        }.Write());
    }

    /// <summary>
    /// The subject is the controlled creature; the value array holds one component for float and
    /// int uniforms and four for vec4.
    /// </summary>
    private void ShaderUniform(int index, string type, float[] value, int? exact = null)
    {
        var array = new JsonArray();
        foreach (float component in value) array.Add(component);
        JsonObject json = new() { ["shader"] = index, ["type"] = type, ["value"] = array };
        if (exact is { } discrete) json["int"] = discrete;
        Notify("shader-uniform", world.Controlled, json);
    }

    /// <summary>
    /// Each call sends a single key, so area audio settings reach the viewer as separate partial
    /// updates.
    /// </summary>
    private void Audio(string key, JsonNode? value) =>
        Notify("area-audio", world.AreaId, new JsonObject { [key] = value });

    /// <summary>
    /// Creates the record on first use, so any id mentioned here keeps one until it is forgotten or
    /// the area changes.
    /// </summary>
    private Creature Of(uint id)
    {
        if (!creatures.TryGetValue(id, out Creature? creature)) creatures[id] = creature = new();
        return creature;
    }

    /// <summary>
    /// Creates shown state on first use, so even an ignored update leaves an empty entry for its
    /// object.
    /// </summary>
    private Shown ShownOf(uint id)
    {
        if (!shown.TryGetValue(id, out Shown? value)) shown[id] = value = new();
        return value;
    }

    /// <summary>
    /// "****" is the table's empty-cell marker and reads as an empty string, so Int then gives 0.
    /// </summary>
    private string Spell(int spell, string column)
    {
        string value = data.TwoDA("spells", spell, column);
        return value == "****" ? "" : value;
    }

    /// <summary>
    /// Empty or unparsable text gives 0; parsing uses the current culture.
    /// </summary>
    private static int Int(string s) => int.TryParse(s, out int value) ? value : 0;

    /// <summary>
    /// Finite(NaN, 2) is 2, and Finite(infinity, NaN) is 0.
    /// </summary>
    private static float Finite(float v, float fallback = 0) => float.IsFinite(v) ? v
        : float.IsFinite(fallback) ? fallback : 0;

    private static bool Finite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);

    /// <summary>
    /// The uniform scale of the first non-identity scope-0 transform, or 1.
    /// </summary>
    private static float Scale(VisualTransformData? vt) => Finite(vt?.TotalUpdates
        .FirstOrDefault(u => u.Scope == 0 && !u.Identity)?.Scale?.X.ValueTo ?? 1, 1);

    /// <summary>
    /// Non-finite components become 0, and the tuple's third member maps to Z.
    /// </summary>
    private static Vector3 V((float X, float Y, float OrientY) point) => new Vector3(
        Finite(point.X), Finite(point.Y), Finite(point.OrientY));

    /// <summary>
    /// Emitted vectors are kept finite because JSON numbers cannot be NaN or infinite.
    /// </summary>
    private static JsonArray Vec(Vector3 v) => new(Finite(v.X), Finite(v.Y), Finite(v.Z));

    private static JsonArray Vec((float X, float Y, float OrientY) v) => Vec(V(v));

    /// <summary>
    /// Every notification is a kind, a subject id and the payload serialized to text.
    /// </summary>
    private void Notify(string kind, uint subject, JsonObject json) =>
        emit(new NotifyMessage { Kind = kind, Subject = subject, Json = json.ToJsonString() }.Write());

    /// <summary>
    /// Reads the persistent-effect table and maps the empty-cell marker to an empty string.
    /// </summary>
    private string Aoe(int row, string column) => data.TwoDA("vfx_persistent", row, column) is var value
        && value != "****" ? value : "";

    /// <summary>
    /// Parses with the invariant culture so a decimal point reads the same everywhere; failure or a
    /// non-finite value gives 0.
    /// </summary>
    private float AoeNumber(int row, string column) =>
        float.TryParse(Aoe(row, column), NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
        && float.IsFinite(value) ? value : 0;

    /// <summary>
    /// Anim is the last code seen, starting at standing code 1. Holding says a held pose is
    /// playing, and SoundSet -1 means none is known.
    /// </summary>
    private sealed class Creature
    {
        public ushort Anim = 1;
        public bool Holding;
        /// <summary>
        /// A clip and speed waiting for the creature's first pose, cleared once ObjectList replays
        /// it or an add resets the record.
        /// </summary>
        public (AnimTypeData Anim, float Speed)? Pending;
        public int SoundSet = -1;
        public byte Gender;
    }

    /// <summary>
    /// What a body is currently carrying of what the server declared it carrying, keyed the same way
    /// the update declares it: transforms by SCOPE and TYPE, effects by row and creator.
    /// </summary>
    private sealed class Shown
    {
        /// <summary>
        /// Null until a highlight has been sent, so the first -1 is suppressed.
        /// </summary>
        public int? Hilite;
        public readonly Dictionary<(int Scope, int Transform), (float Value, int Lerp, float Seconds)> Transforms = new();
        /// <summary>
        /// Each key holds a stack of instance ids, so repeated additions are removed newest first.
        /// </summary>
        public readonly Dictionary<(ushort Row, uint Creator), Stack<long>> Effects = new();
    }
}
