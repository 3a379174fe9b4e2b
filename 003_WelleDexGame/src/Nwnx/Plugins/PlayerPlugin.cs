/*
 * Implements the "Player" functions that can be called through the NWNX bridge, plus a few public
 * helpers used to save and restore quickbars, to show per-observer names and to place a player at
 * spawn. Every handler pops its arguments from the NwnxCall in order and resolves the first one to
 * a player creature through Pc. It then writes per-object state through n.State, pushes results
 * back, or sends a notification to that one player through World.Output. Per-player state lives
 * under string keys such as "qb:N", "name:ID", "transform:ID", "loop:ID", "music" and "spawn".
 * ShownName and SpawnOverride read the same keys through NwnxRegistry.ObjectState, so those key
 * formats must stay in step. World-wide persistent locations are kept in the state of the
 * invalid-object id.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Text.Json;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Areas;
using WelleDex.Game.Conversations;
using WelleDex.Game.DungeonMaster;
using WelleDex.Game.Inventory;
using WelleDex.Game.Objects;
using WelleDex.Game.Players;
using WelleDex.Game.Requests;
using WelleDex.Game.Society;
using WelleDex.Game.WorldObjects;
using WelleDex.Net;

namespace WelleDex.Game.Nwnx.Plugins;

/// <summary>
/// NWNX_Player. The module's quickbar, its per-client UI mutations and session queries.
/// </summary>
public static class PlayerPlugin
{
    /// <summary>
    /// Plugin name given to the NwnxFunc attributes; the DM palette handler writes "Player"
    /// literally instead, so the two must stay equal.
    /// </summary>
    private const string P = "Player";
    /// <summary>
    /// Valid slot indexes run from 0 to 35. The get and set handlers ignore or blank anything
    /// outside that range, and save and restore cover exactly this many rows.
    /// </summary>
    public const int QuickbarSlots = 36;
    /// <summary>
    /// Object id used for "no object": it is pushed when a query has no answer, filled into blank
    /// object fields, and used as the owner of world-wide state such as persistent locations.
    /// </summary>
    private const uint InvalidObject = 0x7F000000;
    /// <summary>
    /// Types of the 13 values that make up one quickbar slot, in stored order. Empty builds a blank
    /// slot from this list, SetQuickBarSlot pops against it and DeserializeQuickbar converts each
    /// JSON field by its entry, so changing it changes the saved format.
    /// </summary>
    private static readonly NwnxType[] SlotLayout =
    [
        NwnxType.Object, NwnxType.Object, NwnxType.Int, NwnxType.Int, NwnxType.String, NwnxType.String,
        NwnxType.String, NwnxType.String, NwnxType.Int, NwnxType.Int, NwnxType.Int, NwnxType.Int, NwnxType.Object
    ];
    /// <summary>
    /// Source of ids for looping visual effects. It is only ever decremented, so the first effect
    /// gets -1000001 and later ones count further down. Being static, it is shared by all players.
    /// </summary>
    private static long _nextLoopingId = -1000000;

    /// <summary>
    /// Pops one object argument and keeps it only if it is a creature flagged as a PC. The argument
    /// is consumed even when null is returned, which keeps the remaining pops aligned.
    /// </summary>
    private static Creature? Pc(NwnxCall n)
    {
        Creature? c = n.PopObject<Creature>();
        return c is { IsPC: true } ? c : null;
    }

    /// <summary>
    /// Sends an "nwnx-player" notice about the player to that same player only. A null player makes
    /// it a no-op, so callers can pass Pc(n) straight through.
    /// </summary>
    private static void Tell(NwnxCall n, Creature? pc, object data)
    {
        if (pc != null)
            n.World.Output?.Notify("nwnx-player", pc, data, pc);
    }

    /// <summary>
    /// Flattens a vector to a three-element array for the anonymous notification payloads.
    /// </summary>
    private static float[] Vec(Vector3 v) => [v.X, v.Y, v.Z];

    /// <summary>
    /// Blank value for one slot field: the invalid-object id for objects, an empty string for
    /// strings, and integer 0 for every other type.
    /// </summary>
    private static NwnxValue Empty(NwnxType t) => t switch
    {
        NwnxType.Object => NwnxValue.Object(InvalidObject),
        NwnxType.String => NwnxValue.String(""),
        _ => NwnxValue.Int(0)
    };

    // ------------------------ quickbar ------------------------

    public static NwnxValue[] Slot(NwnxCall n, Creature c, int slot)
    {
        // Returns the stored array itself, not a copy, when key "qb:N" holds one. Otherwise it
        // returns a fresh blank slot that is not stored, so reading never creates state.
        return n.State(c).TryGetValue($"qb:{slot}", out NwnxValue v) && v.Value is NwnxValue[] arr
            ? arr
            : SlotLayout.Select(Empty).ToArray();
    }

    /// <summary>
    /// Stores one slot from 13 trailing arguments. The creature need not be a PC, but only PCs are
    /// told about the change.
    /// </summary>
    [NwnxFunc(P, "SetQuickBarSlot")]
    private static void SetQuickBarSlot(NwnxCall n)
    {
        Creature? c = n.PopObject<Creature>();
        int slot = n.PopInt();
        NwnxValue[] data = new NwnxValue[SlotLayout.Length];
        // Arguments are popped last-field-first, so data[12] receives the first value popped after
        // the slot index and data[0] the last. A missing value becomes that field's blank default.
        for (int i = data.Length - 1; i >= 0; i--)
            data[i] = n.PopValue() ?? Empty(SlotLayout[i]);
        // Checked only after all pops, so the whole argument list is consumed. An out-of-range
        // slot such as 36 or -1 stores nothing.
        if (c == null || slot is < 0 or >= QuickbarSlots) return;
        // The array is wrapped with type Object as a container; Slot recognises it by its
        // NwnxValue[] payload.
        n.State(c)[$"qb:{slot}"] = new NwnxValue(NwnxType.Object, data);
        // The notice carries only the object id, action id and item resref (fields 0, 2 and 4),
        // not the whole slot.
        if (c.IsPC) Tell(n, c, new
        {
            apply = "quickbar", slot, objectId = data[0].Value, actionId = data[2].Value,
            itemResRef = data[4].Value
        });
    }

    [NwnxFunc(P, "GetQuickBarSlot")]
    private static void GetQuickBarSlot(NwnxCall n)
    {
        Creature? c = n.PopObject<Creature>();
        int slot = n.PopInt();
        // An invalid creature or slot still pushes a full blank slot, so the caller always
        // receives 13 values.
        NwnxValue[] data = c != null && slot is >= 0 and < QuickbarSlots
            ? Slot(n, c, slot)
            : SlotLayout.Select(Empty).ToArray();
        // Field 0 is pushed first and field 12 last.
        foreach (NwnxValue v in data)
            n.Push(v);
    }

    // ------------------------ save / restore ------------------------

    public static string SerializeQuickbar(NwnxCall n, Creature c)
    {
        // Builds one row per slot, 36 in all, blank ones included, each holding the raw values of
        // the 13 fields. The list is then written as UTF-8 JSON and returned as Base64.
        List<object?[]> rows = [];
        for (int i = 0; i < QuickbarSlots; i++)
            rows.Add(Slot(n, c, i).Select(v => v.Value).ToArray());
        return Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(rows));
    }

    /// <summary>
    /// Rebuilds slots from the SerializeQuickbar format. It returns false on bad Base64, bad JSON
    /// or a number that does not fit its field; slots written before such a failure stay written.
    /// </summary>
    public static bool DeserializeQuickbar(NwnxCall n, Creature c, string data)
    {
        try
        {
            JsonElement[][]? rows = JsonSerializer.Deserialize<JsonElement[][]>(Convert.FromBase64String(data));
            // A top-level JSON null deserializes to null and is rejected without touching state.
            if (rows == null) return false;
            // Rows beyond 36 are ignored, and slots with no row keep their current contents; for
            // example, a 10-row input overwrites only slots 0 to 9.
            for (int i = 0; i < Math.Min(rows.Length, QuickbarSlots); i++)
            {
                NwnxValue[] slot = new NwnxValue[SlotLayout.Length];
                for (int k = 0; k < slot.Length; k++)
                {
                    // Short rows are padded with a default JsonElement, whose kind is Undefined,
                    // so those fields fall to the blank value below.
                    JsonElement e = k < rows[i].Length ? rows[i][k] : default;
                    // Each field is read by its declared type, and a value of the wrong JSON kind
                    // becomes blank. A number out of range for uint or int throws FormatException,
                    // which the catch turns into false.
                    slot[k] = SlotLayout[k] switch
                    {
                        NwnxType.Object => NwnxValue.Object(e.ValueKind == JsonValueKind.Number ? e.GetUInt32() : InvalidObject),
                        NwnxType.String => NwnxValue.String(e.ValueKind == JsonValueKind.String ? e.GetString()! : ""),
                        _ => NwnxValue.Int(e.ValueKind == JsonValueKind.Number ? e.GetInt32() : 0)
                    };
                }
                // Stored under the same key and wrapper as SetQuickBarSlot, so Slot reads it back.
                n.State(c)[$"qb:{i}"] = new NwnxValue(NwnxType.Object, slot);
            }
            return true;
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException)
        {
            return false;
        }
    }

    // ------------------------ per-client UI ------------------------

    [NwnxFunc(P, "FloatingTextStringOnCreature")]
    private static void FloatingText(NwnxCall n)
    {
        // The arguments are the player, a target object, the text and a flag. The text is shown
        // over the target for this player only.
        Creature? pc = Pc(n);
        GameObject? target = n.PopObject();
        string text = n.PopString();
        bool faction = n.PopInt() != 0;
        if (pc == null || target == null) return;
        // When the flag is set and a possession session is found for the player, the text goes out
        // over that session as a shout-channel chat message spoken by the target with an empty
        // name. The float notice is then skipped.
        if (faction && FamiliarPossession.SessionOf(pc) is { } session)
        {
            session.Send(new ChatMessage
            {
                Speaker = target.Id, Channel = ChatChannel.Shout, SpeakerName = "", Text = text
            }.Write(), true);
            return;
        }
        n.World.Output?.Notify("float-text", target, new { text }, pc);
    }

    [NwnxFunc(P, "SetPlaceableUsable")]
    private static void SetPlaceableUsable(NwnxCall n)
    {
        Creature? pc = Pc(n);
        Placeable? p = n.PopObject<Placeable>();
        bool usable = n.PopInt() != 0;
        if (pc == null || p == null) return;
        // Kept in the player's state under "usable:ID" as 1 or 0, as well as being sent to the
        // player.
        n.State(pc)[$"usable:{p.Id}"] = NwnxValue.Int(usable ? 1 : 0);
        Tell(n, pc, new { apply = "placeable-usable", placeable = p.Id, usable });
    }

    [NwnxFunc(P, "SetCreatureNameOverride")]
    private static void SetCreatureNameOverride(NwnxCall n)
    {
        Creature? pc = Pc(n);
        Creature? target = n.PopObject<Creature>();
        string name = n.PopString();
        // A non-PC first argument or a missing target does nothing.
        if (pc != null && target != null) SetNameOverride(n, pc, target, name);
    }

    [NwnxFunc(P, "SetPlaceableNameOverride")]
    private static void SetPlaceableNameOverride(NwnxCall n)
    {
        Creature? pc = Pc(n);
        Placeable? p = n.PopObject<Placeable>();
        string name = n.PopString();
        if (pc != null && p != null) SetNameOverride(n, pc, p, name);
    }

    /// <summary>
    /// Shared by the creature and placeable handlers. An empty name deletes the override, so
    /// ShownName falls back to the real name. The player is told in both cases, with an empty name
    /// on removal.
    /// </summary>
    private static void SetNameOverride(NwnxCall n, Creature pc, GameObject target, string name)
    {
        string key = $"name:{target.Id}";
        if (name.Length == 0) n.State(pc).Remove(key); else n.State(pc)[key] = NwnxValue.String(name);
        Tell(n, pc, new { apply = "name-override", objectId = target.Id, name });
    }

    /// <summary>
    /// Looks up the observer's "name:ID" entry written by SetNameOverride and returns it in place
    /// of the given name. For example, if observer 5 has "name:12" set to "Guard", object 12 shows
    /// as "Guard"; without an entry the passed name is returned unchanged.
    /// </summary>
    public static string ShownName(World world, GameObject target, Creature observer, string name)
    {
        return world.System<NwnxRegistry>().ObjectState(observer.Id).TryGetValue($"name:{target.Id}", out NwnxValue v)
            && v.Value is string s ? s : name;
    }

    [NwnxFunc(P, "SetObjectHiliteColorOverride")]
    private static void SetHilite(NwnxCall n)
    {
        Creature? pc = Pc(n);
        GameObject? target = n.PopObject();
        int color = n.PopInt();
        if (pc == null || target == null) return;
        // A negative colour asks for the object's own colour: a creature's HiliteColor, or -1 for
        // any other object. Nothing is stored.
        n.World.Output?.Notify("hilite-color", target,
            new { color = color >= 0 ? color : (target is Creature cr ? cr.HiliteColor : -1) }, pc);
    }

    [NwnxFunc(P, "SetObjectMouseCursorOverride")]
    private static void SetCursor(NwnxCall n)
    {
        Creature? pc = Pc(n);
        GameObject? target = n.PopObject();
        int cursor = n.PopInt();
        if (pc == null || target == null) return;
        // A negative cursor sends back the object's own MouseCursor, which acts as removing the
        // override. Nothing is stored.
        n.World.Output?.Notify("mouse-cursor", target, new { cursor = cursor < 0 ? target.MouseCursor : cursor }, pc);
    }

    [NwnxFunc(P, "SetObjectUiDiscoveryMaskOverride")]
    private static void SetUiDiscovery(NwnxCall n)
    {
        Creature? pc = Pc(n);
        GameObject? target = n.PopObject();
        int mask = n.PopInt();
        // Only creatures, doors, items and placeables are accepted. A negative mask resends the
        // object's own UiDiscoveryMask.
        if (pc == null || target is not (Creature or Door or Item or Placeable)) return;
        n.World.Output?.Notify("ui-discovery", target, new { mask = mask < 0 ? target.UiDiscoveryMask : mask }, pc);
    }

    [NwnxFunc(P, "SetObjectVisualTransformOverride")]
    private static void SetTransform(NwnxCall n)
    {
        Creature? pc = Pc(n);
        GameObject? target = n.PopObject();
        int transform = n.PopInt();
        float value = n.PopFloat();
        // Accepts the same object kinds as the discovery override. The float is popped before the
        // check, so the argument list is always consumed.
        if (pc == null || target is not (Creature or Door or Item or Placeable)) return;
        string key = $"transform:{target.Id}";
        // Records which transform ids this player has overridden on this target, so a later revert
        // knows what to resend. A new set is created when none is stored.
        HashSet<int> transforms = n.State(pc).TryGetValue(key, out NwnxValue v) && v.Value is HashSet<int> h
            ? h : [];
        // A negative transform ignores the popped value, reverts every transform recorded for the
        // target and then drops the record.
        if (transform < 0)
        {
            // Reverts to the object's own value - which is what it is without an override
            foreach (int t in transforms)
            {
                // The object's own value is its stored transform for element 0, evaluated at the
                // current world time, or the type's default when none is stored.
                float own = target.VisualTransforms?.TryGetValue((0, t), out VisualTransform vt) == true
                    ? vt.ValueAt(n.World.Time) : VisualTransform.Default(t);
                SendTransform(n, pc, target, t, own);
            }
            n.State(pc).Remove(key);
            return;
        }
        // Adding an id already in the set is harmless. The set is stored back, which matters the
        // first time, when it was freshly created.
        transforms.Add(transform);
        n.State(pc)[key] = new NwnxValue(NwnxType.Object, transforms);
        SendTransform(n, pc, target, transform, value);
    }

    private static void SendTransform(NwnxCall n, Creature pc, GameObject target, int transform, float value)
    {
        // The transition starts and ends on the same value with zero duration, so the change
        // applies at once without animation.
        n.World.Output?.Notify("visual-transform", target, new
        {
            transform,
            elementField = 0,
            from = value,
            value,
            type = 0,
            duration = 0f,
            wrap = true,
            type2 = 0,
            elementField2 = 0
        }, pc);
    }

    [NwnxFunc(P, "PlaySound")]
    private static void PlaySound(NwnxCall n)
    {
        Creature? pc = Pc(n);
        string wav = n.PopString();
        GameObject? emitter = n.PopObject();
        if (pc == null) return;
        // The emitter supplies the sound's source and position only if it is in an area. A missing
        // or area-less emitter falls back to the player's own position.
        GameObject subject = emitter is { Area: not null } ? emitter : pc;
        n.World.Output?.Notify("play-sound", subject, new { resref = wav, position = Vec(subject.Position), node = -1 }, pc);
    }

    /// <summary>
    /// Payload shared by instant and looping effects on an object: not attached, with the given
    /// scale, offsets, duration and id.
    /// </summary>
    private static object VfxData(int vfx, float scale, Vector3 translate, Vector3 rotate, float duration, long id) =>
        new { vfx, attach = false, scale, translate = Vec(translate), rotate = Vec(rotate), duration, id };

    [NwnxFunc(P, "ShowVisualEffect")]
    private static void ShowVfx(NwnxCall n)
    {
        Creature? pc = Pc(n);
        int vfx = n.PopInt();
        Vector3 apply = n.PopVector();
        float scale = n.PopFloat();
        Vector3 translate = n.PopVector();
        Vector3 rotate = n.PopVector();
        // A player with no area gets nothing. Otherwise the effect is sent about the area, placed
        // at the popped apply point, with duration 0 and id 0.
        if (pc?.Area is not { } area) return;
        n.World.Output?.Notify("vfx", area, new
        {
            vfx,
            attach = false,
            scale,
            pos = Vec(apply),
            duration = 0f,
            translate = Vec(translate),
            rotate = Vec(rotate),
            delay = 0f,
            id = 0L
        }, pc);
    }

    [NwnxFunc(P, "ApplyInstantVisualEffectToObject")]
    private static void InstantVfx(NwnxCall n)
    {
        Creature? pc = Pc(n);
        GameObject? target = n.PopObject();
        int vfx = n.PopInt();
        float scale = n.PopFloat();
        Vector3 translate = n.PopVector();
        Vector3 rotate = n.PopVector();
        if (pc == null || target == null) return;
        // Zero duration and id 0 make this a one-off effect with no tracked id.
        n.World.Output?.Notify("vfx", target, VfxData(vfx, scale, translate, rotate, 0f, 0), pc);
    }

    [NwnxFunc(P, "ApplyLoopingVisualEffectToObject")]
    private static void LoopingVfx(NwnxCall n)
    {
        Creature? pc = Pc(n);
        GameObject? target = n.PopObject();
        int vfx = n.PopInt();
        if (pc == null || target == null) return;
        // Looping effects running on this target for this player, stored as VFX number mapped to
        // effect id.
        string key = $"loop:{target.Id}";
        Dictionary<int, long> loops = n.State(pc).TryGetValue(key, out NwnxValue v)
            && v.Value is Dictionary<int, long> dict ? dict : [];
        // -1 stops every loop on the object; a VFX already playing is stopped instead of restarted
        void Stop(long id) => n.World.Output?.Notify("effect-removed", target, new { id, vfx = 0, creator = "", spell = 0 }, pc);
        if (vfx < 0)
        {
            foreach (long id in loops.Values) Stop(id);
            loops.Clear();
        }
        else if (loops.Remove(vfx, out long running))
        {
            Stop(running);
        }
        else
        {
            // Interlocked keeps the shared counter consistent if calls overlap. The new id is both
            // stored and sent, so a later toggle or -1 can name the same effect in
            // "effect-removed".
            long id = Interlocked.Decrement(ref _nextLoopingId);
            loops[vfx] = id;
            // Every looping effect is sent with scale 1, no offsets and duration -1.
            n.World.Output?.Notify("vfx", target, VfxData(vfx, 1f, Vector3.Zero, Vector3.Zero, -1f, id), pc);
        }
        // Stored back every time, so a newly created dictionary is kept; after a stop-all it
        // remains as an empty dictionary.
        n.State(pc)[key] = new NwnxValue(NwnxType.Object, loops);
    }

    /// <summary>
    /// Returns the player's "music" dictionary, creating and storing an empty one on first use so
    /// that later writes land in state.
    /// </summary>
    private static Dictionary<string, object> MusicOverrides(NwnxCall n, Creature pc)
    {
        if (n.State(pc).TryGetValue("music", out NwnxValue v) && v.Value is Dictionary<string, object> d)
            return d;
        Dictionary<string, object> created = [];
        n.State(pc)["music"] = new NwnxValue(NwnxType.Object, created);
        return created;
    }

    private static void SendMusic(NwnxCall n, Creature pc, string field, object value)
    {
        // Without an area, nothing is stored either, so an override requested at that moment is
        // lost.
        if (pc.Area is not { } area) return;
        Dictionary<string, object> overrides = MusicOverrides(n, pc);
        // The new field is merged into earlier overrides and the full audio state is resent each
        // time. For example, after ChangeBackgroundMusic sets musicNight to 12, a later
        // PlayBackgroundMusic still sends musicNight 12.
        overrides[field] = value;
        AreaEnvironment env = AreaSettings.Of(n.World, area);
        // Overrides apply only to the three tracks and the two playing flags, and only when the
        // stored value has the matching type. Delay and ambient values always come from the area's
        // own settings.
        int Get(string name, int own) => overrides.TryGetValue(name, out object? v) && v is int i ? i : own;
        bool Getb(string name, bool own) => overrides.TryGetValue(name, out object? v) && v is bool b ? b : own;
        n.World.Output?.Notify("area-audio", area, new
        {
            musicDay = Get("musicDay", env.MusicDay),
            musicNight = Get("musicNight", env.MusicNight),
            musicBattle = Get("musicBattle", env.MusicBattle),
            musicDelay = env.MusicDelay,
            musicPlaying = Getb("musicPlaying", env.MusicPlaying),
            battlePlaying = Getb("battlePlaying", env.BattlePlaying),
            ambientDay = env.AmbientDay,
            ambientNight = env.AmbientNight,
            ambientDayVolume = env.AmbientDayVolume,
            ambientNightVolume = env.AmbientNightVolume,
            ambientPlaying = env.AmbientPlaying
        }, pc);
    }

    [NwnxFunc(P, "ChangeBackgroundMusic")]
    private static void ChangeMusic(NwnxCall n)
    {
        Creature? pc = Pc(n);
        bool day = n.PopInt() != 0;
        int track = n.PopInt();
        // The day flag picks the field the track lands in: true for musicDay, false for
        // musicNight.
        if (pc != null) SendMusic(n, pc, day ? "musicDay" : "musicNight", track);
    }

    [NwnxFunc(P, "PlayBackgroundMusic")]
    private static void PlayMusic(NwnxCall n)
    {
        Creature? pc = Pc(n);
        bool play = n.PopInt() != 0;
        if (pc != null) SendMusic(n, pc, "musicPlaying", play);
    }

    [NwnxFunc(P, "ChangeBattleMusic")]
    private static void ChangeBattleMusic(NwnxCall n)
    {
        Creature? pc = Pc(n);
        int track = n.PopInt();
        if (pc != null) SendMusic(n, pc, "musicBattle", track);
    }

    [NwnxFunc(P, "PlayBattleMusic")]
    private static void PlayBattleMusic(NwnxCall n)
    {
        Creature? pc = Pc(n);
        bool play = n.PopInt() != 0;
        if (pc != null) SendMusic(n, pc, "battlePlaying", play);
    }

    [NwnxFunc(P, "UpdateWind")]
    private static void UpdateWind(NwnxCall n)
    {
        Creature? pc = Pc(n);
        Vector3 dir = n.PopVector();
        float magnitude = n.PopFloat();
        float yaw = n.PopFloat();
        float pitch = n.PopFloat();
        if (pc?.Area is not { } area) return;
        n.World.Output?.Notify("area-wind", area,
            new { direction = Vec(dir), magnitude, yaw, pitch, second = true }, pc);
    }

    [NwnxFunc(P, "UpdateSkyBox")]
    private static void UpdateSkyBox(NwnxCall n)
    {
        Creature? pc = Pc(n);
        int skybox = n.PopInt();
        if (pc?.Area is not { } area) return;
        n.World.Output?.Notify("area-skybox", area, new { skybox }, pc);
    }

    [NwnxFunc(P, "UpdateFogColor")]
    private static void UpdateFogColor(NwnxCall n)
    {
        Creature? pc = Pc(n);
        int sun = n.PopInt();
        int moon = n.PopInt();
        if (pc?.Area is not { } area) return;
        // Sends two notices, sun as type 1 and moon as type 2, each keeping only the low 24 bits,
        // so 0x12345678 is sent as 0x345678.
        n.World.Output?.Notify("fog-color", area, new { fogType = 1, color = sun & 0xFFFFFF, fadeTime = 0f }, pc);
        n.World.Output?.Notify("fog-color", area, new { fogType = 2, color = moon & 0xFFFFFF, fadeTime = 0f }, pc);
    }

    [NwnxFunc(P, "UpdateFogAmount")]
    private static void UpdateFogAmount(NwnxCall n)
    {
        Creature? pc = Pc(n);
        int sun = n.PopInt();
        int moon = n.PopInt();
        if (pc?.Area is not { } area) return;
        // Both amounts are clamped to 0-255, so 300 is sent as 255 and -5 as 0.
        n.World.Output?.Notify("area-fog", area, new { sun = Math.Clamp(sun, 0, 255), moon = Math.Clamp(moon, 0, 255) }, pc);
    }

    [NwnxFunc(P, "StartGuiTimingBar")]
    private static void StartTimingBar(NwnxCall n)
    {
        Creature? pc = Pc(n);
        float seconds = n.PopFloat();
        int stringRef = n.PopInt();
        // Tell drops the notice when the first argument is not a PC, after both values have been
        // popped.
        Tell(n, pc, new { apply = "timing-bar", seconds, stringRef });
    }

    [NwnxFunc(P, "StopGuiTimingBar")]
    private static void StopTimingBar(NwnxCall n) => Tell(n, Pc(n), new { apply = "timing-bar-stop" });

    [NwnxFunc(P, "SetAlwaysWalk")]
    private static void AlwaysWalk(NwnxCall n)
    {
        Creature? pc = Pc(n);
        bool walk = n.PopInt() != 0;
        if (pc == null) return;
        // The flag is set on the creature itself and the creature is marked changed, instead of
        // only notifying the player.
        pc.AlwaysWalk = walk;
        n.World.MarkChanged(pc);
    }

    [NwnxFunc(P, "SetRestDuration")]
    private static void RestDuration(NwnxCall n)
    {
        Creature? pc = Pc(n);
        int seconds = n.PopInt();
        if (pc == null) return;
        // A negative value clears the stored duration. Other values are kept at no less than 10,
        // so 3 becomes 10 and 60 stays 60.
        if (seconds < 0) n.State(pc).Remove("restDuration");
        else n.State(pc)["restDuration"] = NwnxValue.Int(Math.Max(10, seconds));
    }

    [NwnxFunc(P, "SetRestAnimation")]
    private static void RestAnimation(NwnxCall n)
    {
        Creature? pc = Pc(n);
        int index = n.PopInt();
        if (pc == null) return;
        // A negative value clears the stored index; zero and above are kept as given.
        if (index < 0) n.State(pc).Remove("restAnimation");
        else n.State(pc)["restAnimation"] = NwnxValue.Int(index);
    }

    [NwnxFunc(P, "UpdateCharacterSheet")]
    private static void UpdateSheet(NwnxCall n)
    {
        Creature? pc = Pc(n);
        if (pc != null) n.World.Output?.Notify("character-sheet", pc, CharacterRequests.Sheet(n.World, pc), pc);
    }

    [NwnxFunc(P, "OpenInventory")]
    private static void OpenInventory(NwnxCall n)
    {
        Creature? pc = Pc(n);
        Creature? target = n.PopObject<Creature>();
        bool open = n.PopInt() != 0;
        // Only a target in the player's own area is accepted. Opening sends the target's inventory
        // view; closing only tells the player.
        if (pc == null || target == null || target.Area != pc.Area) return;
        if (open) n.World.Output?.Notify("inventory-open", target, n.World.Inventory.InventoryView(target), pc);
        else Tell(n, pc, new { apply = "inventory-close", creature = target.Id });
    }

    [NwnxFunc(P, "ForcePlaceableExamineWindow")]
    private static void ExamineWindow(NwnxCall n)
    {
        Creature? pc = Pc(n);
        Placeable? p = n.PopObject<Placeable>();
        if (pc != null && p != null) n.World.Output?.Notify("examine", p, Examine.Describe(n.World, p, pc), pc);
    }

    [NwnxFunc(P, "ForcePlaceableInventoryWindow")]
    private static void InventoryWindow(NwnxCall n)
    {
        Creature? pc = Pc(n);
        Placeable? p = n.PopObject<Placeable>();
        // The window is shown only for placeables that have an inventory.
        if (pc != null && p is { HasInventory: true })
            n.World.System<ContainerService>().Show(pc, p);
    }

    /// <summary>An empty override restores the table's own text (the engine sends the original)</summary>
    [NwnxFunc(P, "SetTlkOverride")]
    private static void TlkOverride(NwnxCall n)
    {
        Creature? pc = Pc(n);
        int strRef = n.PopInt();
        string text = n.PopString();
        bool original = n.PopInt() != 0;
        if (pc == null) return;
        // The world's TlkOverrides entry for strRef is looked up only when the text is empty and
        // the original flag is set. If there is no entry, the empty text is sent.
        string apply = text.Length == 0 && original && n.World.TlkOverrides.TryGetValue(strRef, out string? base_)
            ? base_ : text;
        Tell(n, pc, new { apply = "tlk-override", strRef, text = apply });
    }

    [NwnxFunc(P, "ReloadTlk")]
    private static void ReloadTlk(NwnxCall n)
    {
        Tell(n, Pc(n), new { apply = "reload-tlk" });
    }

    [NwnxFunc(P, "ReloadColorPalettes")]
    private static void ReloadPalettes(NwnxCall n) => Tell(n, Pc(n), new { apply = "reload-color-palettes" });

    [NwnxFunc(P, "SetResManOverride")]
    private static void ResManOverride(NwnxCall n)
    {
        Creature? pc = Pc(n);
        int restype = n.PopInt();
        string resref = n.PopString();
        string lifetime = n.PopString();
        // The resref must be 1 to 16 characters and the second string at most 16; otherwise
        // nothing is sent.
        if (pc == null || resref.Length is 0 or > 16 || lifetime.Length > 16) return;
        Tell(n, pc, new { op = "resman-override", type = restype, from = resref, to = lifetime });
    }

    /// <summary>Per-player pairs matched against <c>&lt;Custom:...&gt;</c> tokens during interpolation</summary>
    [NwnxFunc(P, "SetCustomToken")]
    private static void CustomToken(NwnxCall n)
    {
        Creature? pc = Pc(n);
        int token = n.PopInt();
        string value = n.PopString();
        // Keyed by player id and token number, so setting the same token again replaces the value
        // for that player only.
        if (pc != null) n.World.System<ConversationService>().PlayerTokens[(pc.Id, token)] = value;
    }

    [NwnxFunc(P, "UpdateItemName")]
    private static void UpdateItemName(NwnxCall n)
    {
        Creature? pc = Pc(n);
        Item? item = n.PopObject<Item>();
        // No name is popped; the item is only marked changed.
        if (pc != null && item != null) n.World.MarkChanged(item);
    }

    [NwnxFunc(P, "ToggleDM")]
    private static void ToggleDM(NwnxCall n)
    {
        Creature? pc = Pc(n);
        bool dm = n.PopInt() != 0;
        // Needs a player session. The session and the creature each carry the DM flag, and both
        // are set together.
        if (pc?.Player == null) return;
        pc.Player.IsDM = dm;
        pc.IsPlayerDM = dm;
        Tell(n, pc, new { apply = "dm", dm });
    }

    // ------------------------ queries ------------------------

    [NwnxFunc(P, "GetPlatformId")]
    private static void PlatformId(NwnxCall n) => n.Push(Pc(n)?.Client.Platform ?? 0);

    /// <summary>
    /// A non-PC or missing creature yields 0, and a negative client language is also reported as 0.
    /// </summary>
    [NwnxFunc(P, "GetLanguage")]
    private static void Language(NwnxCall n) => n.Push(Pc(n) is { } pc ? Math.Max(0, pc.Client.Language) : 0);

    [NwnxFunc(P, "GetBicFileName")]
    private static void BicFileName(NwnxCall n)
    {
        Creature? pc = Pc(n);
        n.Push(pc?.VaultFile ?? "");
    }

    [NwnxFunc(P, "GetGameObject")]
    private static void GameObjectOf(NwnxCall n)
    {
        // Unlike most handlers, this accepts any creature, not only a PC. It pushes the creature
        // of its possession session, or the invalid-object id when there is none.
        Creature? pc = n.PopObject<Creature>();
        n.PushObject(pc is null || FamiliarPossession.SessionOf(pc)?.Creature is not { } c
            ? InvalidObject : c.Id);
    }

    [NwnxFunc(P, "GetAreaExplorationState")]
    private static void GetExploration(NwnxCall n)
    {
        Creature? pc = Pc(n);
        Area? area = n.PopObject<Area>();
        // A missing player, area or exploration record pushes an empty string.
        if (pc == null || area == null || !AreaSettings.Of(n.World, area).Explored.TryGetValue(pc.Id, out bool[]? explored))
        {
            n.Push("");
            return;
        }
        // Packs one bit per tile, least significant bit first, rounded up to whole bytes. For
        // example, 10 tiles take (10+7)/8 = 2 bytes, and tile 9 sets bit 1 of byte 1.
        byte[] bits = new byte[(explored.Length + 7) / 8];
        for (int i = 0; i < explored.Length; i++)
            if (explored[i]) bits[i / 8] |= (byte)(1 << i % 8);
        n.Push(Convert.ToBase64String(bits));
    }

    [NwnxFunc(P, "SetAreaExplorationState")]
    private static void SetExploration(NwnxCall n)
    {
        Creature? pc = Pc(n);
        Area? area = n.PopObject<Area>();
        string encoded = n.PopString();
        if (pc == null || area == null) return;
        byte[] bits;
        try
        {
            // Invalid Base64 leaves the existing record untouched.
            bits = Convert.FromBase64String(encoded);
        }
        catch (FormatException)
        {
            return;
        }
        AreaEnvironment env = AreaSettings.Of(n.World, area);
        // The array is always sized from the area, not from the input: missing bits read as
        // unexplored and surplus bytes are ignored. A non-positive size gives an empty array, so
        // the loops below do not run.
        bool[] explored = new bool[Math.Max(0, area.Width * area.Height)];
        for (int i = 0; i < explored.Length && i / 8 < bits.Length; i++)
            explored[i] = (bits[i / 8] & 1 << i % 8) != 0;
        env.Explored[pc.Id] = explored;
        // Every tile is resent with x = i % Width and y = i / Width; for example, index 5 in a
        // 4-wide area is tile (1, 1).
        for (int i = 0; i < explored.Length; i++)
            n.World.Output?.Notify("tile-explored", area,
                new TileExploredNotice(area.Id, i % area.Width, i / area.Width, explored[i]), pc);
    }

    [NwnxFunc(P, "PossessCreature")]
    private static void Possess(NwnxCall n)
    {
        Creature? pc = Pc(n);
        Creature? target = n.PopObject<Creature>();
        // Two integer arguments are read and discarded.
        n.PopInt();
        n.PopInt();
        PlayerSession? session = pc?.Player;
        // Pushes false without trying when the player has no session or the target is missing.
        n.Push(session != null && target != null
            && n.World.System<FamiliarPossession>().PossessCreature(session, target));
    }

    private static Dictionary<string, PersistentSpot> PersistentSpots(NwnxRegistry r)
    {
        // Held in the state of the invalid-object id, so it is shared world-wide rather than kept
        // per player. It is created on first use with case-insensitive keys.
        Dictionary<string, NwnxValue> world = r.ObjectState(InvalidObject);
        return world.TryGetValue("persistentLocations", out NwnxValue v)
            && v.Value is Dictionary<string, PersistentSpot> d ? d
            : (Dictionary<string, PersistentSpot>)(world["persistentLocations"] =
                new NwnxValue(NwnxType.Object, new Dictionary<string, PersistentSpot>(StringComparer.OrdinalIgnoreCase))).Value!;
    }

    [NwnxFunc(P, "SetPersistentLocation")]
    private static void SetPersistentLocation(NwnxCall n)
    {
        string vaultFile = n.PopString();
        string character = n.PopString();
        GameObject? obj = n.PopObject();
        bool firstConnectOnly = n.PopInt() != 0;
        if (obj?.Area is not { } area) return;
        // The key is the first string, a newline, then the second. SpawnOverride looks up the
        // session's public key or player name followed by the PC's VaultFile, so the arguments
        // must come in that order to match. The spot copies the object's area, position and facing
        // at call time.
        PersistentSpots(n.Registry)[vaultFile + "\n" + character] =
            new PersistentSpot(area.Id, obj.Position, obj.Facing, firstConnectOnly);
    }

    /// <summary>The next login of this client still overrides where the PC arrives</summary>
    [NwnxFunc(P, "SetSpawnLocation")]
    private static void SetSpawnLocation(NwnxCall n)
    {
        Creature? pc = Pc(n);
        Location loc = n.PopLocation();
        // The location is kept only when its area id resolves to an area.
        if (pc == null || n.World.Get(loc.Area) is not Area) return;
        n.State(pc)["spawn"] = new NwnxValue(NwnxType.Location, loc);
    }

    public static (Area area, Vector3 position, float facing)? SpawnOverride(World world, PlayerSession session,
        Creature pc)
    {
        NwnxRegistry registry = world.System<NwnxRegistry>();
        // A stored spawn location is removed as it is read, so it applies once. Its facing is
        // converted from degrees to radians, so 90 becomes about 1.571.
        if (registry.ObjectState(pc.Id).Remove("spawn", out NwnxValue sv) && sv.Value is Location l
            && world.Get(l.Area) is Area at)
        {
            return (at, l.Position, l.FacingDegrees * float.Pi / 180);
        }
        // Checking the key first stops PersistentSpots from creating an empty dictionary as a side
        // effect. A PC with no vault file cannot match any key.
        if (!registry.ObjectState(InvalidObject).ContainsKey("persistentLocations") || pc.VaultFile.Length == 0) return null;
        Dictionary<string, PersistentSpot> spots = PersistentSpots(registry);
        // The public key is tried before the player name. Empty identifiers and spots whose area
        // no longer resolves are skipped.
        foreach (string who in new[] { session.PublicKey, session.PlayerName })
        {
            if (who.Length == 0 || !spots.TryGetValue(who + "\n" + pc.VaultFile, out PersistentSpot? spot)
                || world.Get(spot.Area) is not Area area2) continue;
            // A first-connect-only spot is consumed on use, while others apply at every login. Its
            // facing is returned as stored, without conversion.
            if (spot.FirstConnectOnly) spots.Remove(who + "\n" + pc.VaultFile);
            return (area2, spot.Position, spot.Facing);
        }
        return null;
    }

    [NwnxFunc(P, "GetTURD", UnsupportedReason = "WelleDex keeps no TURD for players who leave")]
    private static void GetTurd(NwnxCall n)
    {
        // Pops the player argument only to consume it, and always answers with the invalid-object
        // id.
        Pc(n);
        n.PushObject(InvalidObject);
    }

    [NwnxFunc(P, "RemoveEffectFromTURD", UnsupportedReason = "WelleDex keeps no TURD for players who leave")]
    private static void RemoveEffectFromTurd(NwnxCall n)
    {
        Pc(n);
        n.PopString();
    }

    [NwnxFunc("Player", "SendDMAllCreatorLists")]
    private static void SendDMAllCreatorLists(NwnxCall n)
    {
        Creature? pc = Pc(n);
        // Only a player whose session is flagged DM receives the lists.
        if (pc?.Player is not { IsDM: true }) return;
        Palettes palettes = n.World.System<DungeonMasterSystem>().Palettes;
        // Sends one dm-palette notice per palette kind, each carrying that palette's full tree.
        foreach (PaletteKind catalogue in Palettes.Kinds)
            n.World.Output?.Notify("dm-palette", pc, new
            {
                kind = catalogue.Key, title = catalogue.Title,
                tree = palettes.Tree(catalogue).Select(Json).ToList()
            }, pc);
        return;

        // Recursive converter: blueprints become leaves with short keys for name, resref, CR and
        // faction, and other nodes carry their name and their converted children.
        static object Json(PaletteNode p) => p.IsBlueprint
            ? new { n = p.Name, r = p.ResRef, cr = p.CR, faction = p.Faction }
            : (object)new { n = p.Name, c = p.Children.Select(Json).ToList() };
    }

    // ------------------------ inventory / store / journal ------------------------

    [NwnxFunc(P, "CloseStore")]
    private static void CloseStore(NwnxCall n)
    {
        Creature? pc = Pc(n);
        if (pc != null) n.World.Inventory.CloseStore(pc);
    }

    [NwnxFunc(P, "GetOpenStore")]
    private static void GetOpenStore(NwnxCall n)
    {
        Creature? pc = Pc(n);
        // Pushes the store of the player's open store session, or the invalid-object id.
        n.PushObject(pc != null && n.World.Inventory.SessionOf(pc) is { } s ? s.Store.Id : InvalidObject);
    }

    [NwnxFunc(P, "SendPartyInvite")]
    private static void SendPartyInvite(NwnxCall n)
    {
        Creature? pc = Pc(n);
        Creature? target = n.PopObject<Creature>();
        // Two integer arguments are discarded. Only PC targets are invited, with the target passed
        // first and the inviting player second.
        n.PopInt();
        n.PopInt();
        if (pc != null && target is { IsPC: true })
            WelleDex.Game.Society.PartyService.Of(n.World).Invite(target, pc);
    }

    [NwnxFunc(P, "GetJournalEntry")]
    private static void JournalEntry(NwnxCall n)
    {
        Creature? pc = Pc(n);
        string tag = n.PopString();
        JournalService js = n.World.System<JournalService>();
        // Custom entries take precedence over module journal entries with the same tag.
        if (pc != null && js.CustomEntries(pc).TryGetValue(tag, out JournalService.CustomEntry? custom))
        {
            // Both found branches push nine values in the same field order, ending in 1, so a
            // caller sees the same shape either way. Only the not-found branch pushes a single -1.
            n.Push(custom.Text);
            n.Push(custom.Name);
            n.Push(custom.Day);
            n.Push(custom.Time);
            n.Push(custom.State);
            n.Push(custom.Priority);
            n.Push(custom.Completed);
            n.Push(custom.Displayed);
            n.Push(1);
            return;
        }
        if (pc == null || !pc.Journal.TryGetValue(tag, out JournalState qs)
            || !js.Categories.TryGetValue(tag, out JournalCategory? q))
        {
            n.Push(-1);
            return;
        }
        TalkTable talk = n.World.Resources.Talk;
        // The current state may have no entry. In that case the text is empty and completed is
        // false, while the name, day, time and priority still come through.
        q.Entries.TryGetValue(qs.State, out JournalEntry? e);
        n.Push(e?.Text.Resolve(talk, 0) ?? "");
        n.Push(q.Name.Resolve(talk, 0));
        n.Push(qs.Day);
        n.Push(qs.Time);
        n.Push(qs.State);
        n.Push(q.Priority);
        n.Push(e != null && e.End);
        n.Push(1);
        n.Push(1);
    }

    [NwnxFunc(P, "AddCustomJournalEntry")]
    private static void AddCustomJournalEntry(NwnxCall n)
    {
        Creature? pc = Pc(n);
        string name = n.PopString();
        string text = n.PopString();
        string tag = n.PopString();
        int state = n.PopInt();
        int priority = n.PopInt();
        int completed = n.PopInt();
        int displayed = n.PopInt();
        // The eighth argument is read and ignored.
        n.PopInt();
        int day = n.PopInt();
        int time = n.PopInt();
        bool silent = n.PopInt() != 0;
        // A missing player or an empty tag pushes -1 and adds nothing.
        if (pc == null || tag.Length == 0)
        {
            n.Push(-1);
            return;
        }
        JournalService js = n.World.System<JournalService>();
        // Pushes whatever AddCustom returns; the completed and displayed flags become bools from
        // non-zero integers.
        n.Push(js.AddCustom(pc, new JournalService.CustomEntry(tag, name, text, state, priority,
            completed != 0, displayed != 0, day, time), silent));
    }

    [NwnxFunc(P, "GetQuestCompleted")]
    private static void QuestCompleted(NwnxCall n)
    {
        Creature? pc = Pc(n);
        string tag = n.PopString();
        JournalService js = n.World.System<JournalService>();
        // Custom entries are checked first, as in GetJournalEntry, and answer with their own
        // Completed flag.
        if (pc != null && js.CustomEntries(pc).TryGetValue(tag, out JournalService.CustomEntry? custom))
        {
            n.Push(custom.Completed);
            return;
        }
        // -1 means there is no journal record at all. Otherwise the result is whether the entry
        // for the current state is an end entry, which is false when the category or entry is
        // missing.
        if (pc == null || !pc.Journal.TryGetValue(tag, out JournalState qs))
        {
            n.Push(-1);
            return;
        }
        n.Push(js.Categories.TryGetValue(tag, out JournalCategory? q)
            && q.Entries.TryGetValue(qs.State, out JournalEntry? e) && e.End);
    }

    /// <summary>
    /// Saved spawn point: area id, position, facing as stored, and whether it is dropped after
    /// first use.
    /// </summary>
    private sealed record PersistentSpot(uint Area, Vector3 Position, float Facing, bool FirstConnectOnly);
}
