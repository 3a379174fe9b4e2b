/*
 * Serves the scripting "Object" plugin calls, each bound by an NwnxFunc attribute to a handler
 * that pops its arguments from the NwnxCall in a fixed order, reads or changes world objects, and
 * pushes any result back. Script variables and projectile overrides are stored through
 * NwnxPersistence under prefixed keys on the object itself. The private-conversation flag lives in
 * the registry's per-object state instead. Serialize and Deserialize round-trip an object as
 * base64 text of a GFF structure. A few helpers, such as Bytes, Acquire, ProjectilePathOverride
 * and ConversationPrivate, are reachable from outside the NWNX call path.
 */
using WelleDex.Game.Inventory;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;
using WelleDex.Game.WorldObjects;

using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;

using WelleDex.Game.Persistence;

using WelleDex.Game.Rules;

using WelleDex.Game.Areas;

using WelleDex.Game.Spells;
using WelleDex.Aurora.Formats;
using WelleDex.Net;

namespace WelleDex.Game.Nwnx.Plugins;

/// <summary>NWNX_Object: object local variables, deep serialization, exports,
/// raw placeable hit points, trigger geometry, the appearance and static
/// flags of placeables, addressing objects by UUID, and the mutators a
/// plugin needs on a live object — position, area membership, hit points,
/// facing, dialog and inventory.
/// Local variables live inside the object's own persisted state, so they
/// come back with it.</summary>
internal static class ObjectPlugin
{
    /// <summary>
    /// P is the plugin name every handler here registers under.
    /// </summary>
    private const string P = "Object";
    /// <summary>
    /// VarKey splices the kind tag into the stored key, so an int and a string with the same name
    /// are separate entries. For example, SetInt on "hp" stores under "NWNX_Object!PERINT!hp".
    /// </summary>
    private const string IntKind = "INT", StringKind = "STR", FloatKind = "FLT";
    /// <summary>
    /// These are the codes GetCurrentAnimation pushes when no playing animation is found in
    /// EngineAnimations.
    /// </summary>
    private const int AnimationReady = 1;
    private const int AnimationPause = 0;
    private const int AnimationWalk = 2;
    private const int AnimationRun = 4;
    private const int AnimationDead = 8;
    /// <summary>
    /// Deserialize pushes this id when it fails, and SetTrapCreator stores it when the creator is
    /// not a creature.
    /// </summary>
    private const uint InvalidObject = 0x7F000000;

    /// <summary>
    /// The list is ordered newest first, so GetLocalVariable's index 0 is the most recently added
    /// local.
    /// </summary>
    private static List<(string Name, int Value)> Locals(GameObject o) => o.Locals.NewestFirst();

    [NwnxFunc(P, "GetLocalVariableCount")]
    private static void LocalCount(NwnxCall n) { var o = n.PopObject(); n.Push(o != null ? Locals(o).Count : -1); }

    [NwnxFunc(P, "GetLocalVariable")]
    private static void LocalVariable(NwnxCall n)
    {
        // Arguments arrive as the object first, then the index.
        var o = n.PopObject();
        var index = n.PopInt();
        var list = o != null ? Locals(o) : [];
        // A negative index, an index at or past the count, or a missing object yields ("", -1).
        // For example, with 2 locals, index 2 gives an empty name and -1.
        var (name, value) = index >= 0 && index < list.Count ? list[index] : ("", -1);
        // The value is pushed before the name; swapping the two pushes would change the layout of
        // the returned result.
        n.Push(value);
        n.Push(name);
    }

    // ---- positions ---------------------------------------------------------

    private static Vector3 PopPosition(NwnxCall n, bool zyx)
    {
        // When the next argument is already a Vector3, it is taken whole. Otherwise three separate
        // floats are popped.
        if (n.Args.Peek() is { Value: Vector3 v })
        {
            n.Args.Pop();
            return v;
        }

        var a = n.PopFloat();
        var b = n.PopFloat();
        var c = n.PopFloat();
        // With zyx set, the floats arrive as z, y, x. Popping 3, 2, 1 then gives (1, 2, 3).
        // SetPosition uses this order; AddToArea and InTrigger use x, y, z.
        return zyx ? new Vector3(c, b, a) : new Vector3(a, b, c);
    }

    [NwnxFunc(P, "SetPosition")]
    private static void SetPosition(NwnxCall n)
    {
        var o = n.PopObject();
        var position = PopPosition(n, true);
        // A trailing integer is popped and ignored, so every argument of the call is consumed.
        n.PopInt();
        if (o == null) return;
        // Only the position is changed here, with no area move or walkmesh rebuild as in
        // AddToArea.
        o.Position = position;
        n.World.MarkChanged(o);
    }

    [NwnxFunc(P, "AddToArea")]
    private static void AddToArea(NwnxCall n)
    {
        var o = n.PopObject();
        var area = n.PopObject<Area>();
        var position = PopPosition(n, false);
        if (o == null || area == null) return;

        // The old area is captured before the move, because it is needed afterwards to rebuild the
        // source walkmesh.
        var previous = o.Area;
        // The object's current facing is passed through, so the move keeps its orientation.
        n.World.AddToArea(o, area, position, o.Facing, true, true);

        // Anything carrying geometry alters a walkmesh; both the source and
        // the destination are rebuilt.
        if (o is Placeable or Door)
            foreach (var a in new[] { previous, area }.OfType<Area>().Distinct())
            {
                // OfType drops a null previous area, and Distinct stops the same area from being
                // rebuilt twice when the object stays in it. The walkmesh is rebuilt before the
                // pathfinder reset and the door sync run.
                WalkmeshBuilder.Rebuild(n.World, a);
                a.ResetPathfinder();
                DoorService.SyncWalkmesh(a);
            }
    }

    // ---- hit points, raw ---------------------------------------------------

    [NwnxFunc(P, "GetCurrentHitPoints")]
    private static void GetHp(NwnxCall n)
    {
        // Any other object, and a missing one, reports 0 hit points.
        n.Push(n.PopObject() switch
        {
            Creature c => c.CurrentHitPoints,
            Placeable p => p.CurrentHitPoints,
            Door d => d.CurrentHitPoints,
            _ => 0,
        });
    }

    [NwnxFunc(P, "SetCurrentHitPoints")]
    private static void SetHp(NwnxCall n)
    {
        var o = n.PopObject();
        var value = n.PopInt();
        // Other types return early, so MarkChanged below is reached only for the three matched
        // kinds, where o is never null.
        switch (o)
        {
            case Creature c: c.CurrentHitPoints = value; break;
            case Placeable p: p.CurrentHitPoints = value; break;
            case Door d: d.CurrentHitPoints = value; break;
            default: return;
        }
        n.World.MarkChanged(o!);
    }

    /// <summary>A creature's maximum is its own number; a placeable's and a
    /// door's are the one there is.</summary>
    [NwnxFunc(P, "SetMaxHitPoints")]
    private static void SetMaxHp(NwnxCall n)
    {
        var o = n.PopObject();
        var value = n.PopInt();
        // Placeables and doors have no separate maximum here, so their HitPoints field takes the
        // value.
        switch (o)
        {
            case Creature c: c.MaxHitPoints = value; break;
            case Placeable p: p.HitPoints = value; break;
            case Door d: d.HitPoints = value; break;
        }
    }

    // ---- dialog, placeables, facing ----------------------------------------

    [NwnxFunc(P, "GetDialogResref")]
    private static void GetDialog(NwnxCall n)
    {
        var o = n.PopObject();
        // A creature's dialog is its own field. For placeables and doors it is read from the
        // template's "Conversation" field, with "" as the default.
        n.Push(o switch
        {
            Creature c => c.Conversation,
            Placeable p => p.Template.GetString("Conversation", ""),
            Door d => d.Template.GetString("Conversation", ""),
            _ => "",
        });
    }

    [NwnxFunc(P, "SetDialogResref")]
    private static void SetDialog(NwnxCall n)
    {
        var o = n.PopObject();
        var resref = n.PopString();
        switch (o)
        {
            case Creature c: c.Conversation = resref; break;
            // Placeables and doors write the dialog into their template as a resref field.
            case Placeable p: p.Template.SetResRef("Conversation", resref); break;
            case Door d: d.Template.SetResRef("Conversation", resref); break;
        }
    }

    [NwnxFunc(P, "GetAppearance")]
    private static void GetAppearance(NwnxCall n) { n.Push(n.PopObject() is Placeable p ? p.Appearance : 0); }

    [NwnxFunc(P, "SetAppearance")]
    private static void SetAppearance(NwnxCall n)
    {
        var p = n.PopObject<Placeable>();
        var value = n.PopInt();
        // The value is popped before the null check, so the arguments are consumed even when
        // nothing changes.
        if (p == null) return;
        p.Appearance = value;
        n.World.MarkChanged(p);
    }

    [NwnxFunc(P, "GetPlaceableIsStatic")]
    private static void GetStatic(NwnxCall n) => n.Push(n.PopObject<Placeable>()?.Static ?? false);

    [NwnxFunc(P, "SetPlaceableIsStatic")]
    private static void SetStatic(NwnxCall n)
    {
        var p = n.PopObject<Placeable>();
        // Any nonzero integer counts as true.
        var value = n.PopInt() != 0;
        if (p != null)
        {
            p.Static = value;
            n.World.MarkChanged(p);
        }
    }

    [NwnxFunc(P, "SetHasInventory")]
    private static void SetHasInventory(NwnxCall n)
    {
        var p = n.PopObject<Placeable>();
        var value = n.PopInt() != 0;
        if (p != null) p.HasInventory = value;
    }

    [NwnxFunc(P, "SetFacing")]
    private static void SetFacing(NwnxCall n)
    {
        var o = n.PopObject();
        var value = n.PopFloat();
        if (o == null) return;
        // The incoming value is taken as degrees through FacingDegrees.
        o.FacingDegrees = value;
        n.World.MarkChanged(o);
    }

    /// <summary>Only a creature carries the flag; any other object counts as destroyable.</summary>
    [NwnxFunc(P, "GetIsDestroyable")]
    private static void GetIsDestroyable(NwnxCall n) =>
        n.Push(n.PopObject() switch {
            Creature c => c.IsDestroyable,
            null => false,
            _ => true
        });

    [NwnxFunc(P, "GetAILevel")]
    private static void GetAILevel(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        // This reports EffectiveAILevel rather than the stored AILevel field that SetAILevel
        // writes, and -1 for a non-creature.
        n.Push(c != null ? n.World.EffectiveAILevel(c) : -1);
    }

    [NwnxFunc(P, "SetAILevel")]
    private static void SetAILevel(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        var v = n.PopInt();
        // Without a creature, the popped value is discarded.
        if (c != null) c.AILevel = v;
    }

    [NwnxFunc(P, "GetPositionIsInTrigger")]
    private static void InTrigger(NwnxCall n)
    {
        var t = n.PopObject<Trigger>();
        var p = PopPosition(n, false);
        // A missing trigger reports false for any position.
        n.Push(t != null && t.Contains(p));
    }

    [NwnxFunc(P, "GetTriggerGeometry")]
    private static void GetGeometry(NwnxCall n)
    {
        var t = n.PopObject<Trigger>();
        var sb = new StringBuilder();
        if (t != null)
            foreach (var p in t.Geometry)
                sb.Append('{').Append(Coordinate(p.X)).Append(", ").Append(Coordinate(p.Y)).Append(", ").Append(Coordinate(p.Z)).Append('}');
        n.Push(sb.ToString());
    }

    [NwnxFunc(P, "SetTriggerGeometry")]
    private static void SetGeometry(NwnxCall n)
    {
        var t = n.PopObject<Trigger>();
        var geometry = n.PopString();
        if (t == null) return;

        // The format is "{x, y, z}{x, y, z}{...}" for as many vertices as needed.
        var points = new List<Vector3>();
        // Each brace pair yields one vertex; the pattern stops at the first closing brace, so
        // braces cannot nest.
        foreach (Match m in Regex.Matches(geometry, @"\{([^}]*)\}"))
        {
            // A part that fails to parse becomes 0, because TryParse leaves f at 0 on failure. The
            // invariant culture fixes '.' as the decimal mark.
            var parts = m.Groups[1].Value.Split(',').Select(s => { _ = float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var f); return f; }).ToArray();
            // A vertex needs at least two numbers, and z defaults to 0. For example, "{1.5, 2}"
            // gives (1.5, 2, 0), while "{7}" is dropped.
            if (parts.Length >= 2) points.Add(new Vector3(parts[0], parts[1], parts.Length > 2 ? parts[2] : 0));
        }

        // Fewer than three parsed vertices leave the existing geometry untouched, since a polygon
        // needs at least three points.
        if (points.Count >= 3) t.Geometry = points;
    }

    // ---- waypoint map notes ------------------------------------------------

    [NwnxFunc(P, "GetMapNote")]
    private static void GetMapNote(NwnxCall n)
    {
        var w = n.PopObject<Waypoint>();
        // The two integer arguments are popped and not used.
        n.PopInt();
        n.PopInt();
        // A missing waypoint or an empty note yields "".
        n.Push(w?.MapNote.FirstString ?? "");
    }

    [NwnxFunc(P, "SetMapNote")]
    private static void SetMapNote(NwnxCall n)
    {
        var w = n.PopObject<Waypoint>();
        var note = n.PopString();
        if (w == null) return;
        // The note replaces any previous one as a new LocString, and the waypoint is flagged as
        // having a note.
        w.MapNote = new LocString(note);
        w.HasMapNote = true;
    }

    // ---- UUIDs -------------------------------------------------------------

    [NwnxFunc(P, "PeekUUID")]
    private static void PeekUUID(NwnxCall n)
    {
        var o = n.PopObject();
        var uuid = o?.Uuid;
        // The UUID is reported only when the persistence system maps it back to this very object.
        // An object whose UUID points elsewhere, or that has none, yields "".
        n.Push(uuid != null && n.World.System<PersistenceSystem>().ByUuid(uuid) == o ? uuid : "");
    }

    // ---- local variables ---------------------------------------------------

    /// <summary>Variables live in the object's state under a prefixed name,
    /// so they survive everything the state does.</summary>
    private static string VarKey(string kind, string name) => "NWNX_Object!PER" + kind + "!" + name;

    /// <summary>
    /// A missing object yields null, which the getters turn into their default value.
    /// </summary>
    private static NwnxValue? GetVar(NwnxCall n, GameObject? o, string kind, string name) => o != null ? NwnxPersistence.Get(o, VarKey(kind, name)) : null;

    [NwnxFunc(P, "GetInt")]
    private static void GetInt(NwnxCall n)  { var o = n.PopObject(); var k = n.PopString(); n.Push(GetVar(n, o, IntKind, k) is { Value: int v }   ? v : 0); }
    [NwnxFunc(P, "SetInt")]
    private static void SetInt(NwnxCall n)  { var o = n.PopObject(); var k = n.PopString(); var v = n.PopInt();    var p = n.PopInt() != 0; if (o != null) NwnxPersistence.Set(o, VarKey(IntKind, k), NwnxValue.Int(v), p); }
    [NwnxFunc(P, "DeleteInt")]
    private static void DeleteInt(NwnxCall n) { var o = n.PopObject(); var k = n.PopString(); if (o != null) NwnxPersistence.Delete(o, VarKey(IntKind, k)); }

    [NwnxFunc(P, "GetString")]
    private static void GetString(NwnxCall n) { var o = n.PopObject(); var k = n.PopString(); n.Push(GetVar(n, o, StringKind, k) is { Value: string v } ? v : ""); }
    [NwnxFunc(P, "SetString")]
    private static void SetString(NwnxCall n) { var o = n.PopObject(); var k = n.PopString(); var v = n.PopString(); var p = n.PopInt() != 0; if (o != null) NwnxPersistence.Set(o, VarKey(StringKind, k), NwnxValue.String(v), p); }
    [NwnxFunc(P, "DeleteString")]
    private static void DeleteString(NwnxCall n) { var o = n.PopObject(); var k = n.PopString(); if (o != null) NwnxPersistence.Delete(o, VarKey(StringKind, k)); }

    [NwnxFunc(P, "GetFloat")]
    private static void GetFloat(NwnxCall n) { var o = n.PopObject(); var k = n.PopString(); n.Push(GetVar(n, o, FloatKind, k) is { Value: float v } ? v : 0f); }
    [NwnxFunc(P, "SetFloat")]
    private static void SetFloat(NwnxCall n) { var o = n.PopObject(); var k = n.PopString(); var v = n.PopFloat(); var p = n.PopInt() != 0; if (o != null) NwnxPersistence.Set(o, VarKey(FloatKind, k), NwnxValue.Float(v), p); }
    [NwnxFunc(P, "DeleteFloat")]
    private static void DeleteFloat(NwnxCall n) { var o = n.PopObject(); var k = n.PopString(); if (o != null) NwnxPersistence.Delete(o, VarKey(FloatKind, k)); }

    /// <summary>Deletes every variable of any kind whose name matches the expression.</summary>
    [NwnxFunc(P, "DeleteVarRegex")]
    private static void DeleteVarRegex(NwnxCall n)
    {
        var o = n.PopObject();
        var pattern = n.PopString();
        if (o == null) return;

        Regex re;
        // The pattern is anchored so it must match the whole name. For example, "foo.*" matches
        // "foobar", but "oo" does not match "foo".
        try { re = new Regex("^(?:" + pattern + ")$"); }
        catch (ArgumentException) { return; }

        foreach (var key in NwnxPersistence.Keys(o))
            foreach (var kind in new[] { IntKind, StringKind, FloatKind })
            {
                // VarKey with an empty name yields the bare prefix for that kind, such as
                // "NWNX_Object!PERINT!".
                var prefix = VarKey(kind, "");
                if (!key.StartsWith(prefix, StringComparison.Ordinal)) continue;
                // Only the name after the prefix is tested, so the pattern never sees the kind
                // tag.
                if (re.IsMatch(key[prefix.Length..]))
                {
                    NwnxPersistence.Delete(o, key);
                    // A key carries one kind prefix, so the search of the other kinds stops once
                    // it is deleted.
                    break;
                }
            }
    }

    // ---- internal object types ---------------------------------------------

    [NwnxFunc(P, "GetInternalObjectType")]
    private static void InternalType(NwnxCall n) => n.Push(n.PopObject() switch
    {
        null => -1,
        Module => 3,
        Area => 4,
        Creature => 5,
        Item => 6,
        Trigger => 7,
        Placeable => 9,
        Door => 10,
        Waypoint => 12,
        Encounter => 13,
        Store => 14,
        Sound => 16,
        { Type: ObjectType.AreaOfEffect } => 11,
        _ => 0,
    });

    // ---- locks and traps ---------------------------------------------------

    [NwnxFunc(P, "GetAutoRemoveKey")]
    private static void GetAutoRemoveKey(NwnxCall n)
    {
        var o = n.PopObject();
        // Only doors and placeables report 1 or 0; anything else, or a missing object, reports -1.
        n.Push(o is ILockable l and (Door or Placeable) ? (l.Lock.AutoRemoveKey ? 1 : 0) : -1);
    }

    [NwnxFunc(P, "SetAutoRemoveKey")]
    private static void SetAutoRemoveKey(NwnxCall n)
    {
        var o = n.PopObject();
        var value = n.PopInt() != 0;
        // Other object kinds ignore the call.
        if (o is ILockable l and (Door or Placeable)) l.Lock.AutoRemoveKey = value;
    }

    [NwnxFunc(P, "SetLastTriggered")]
    private static void SetLastTriggered(NwnxCall n)
    {
        var o = n.PopObject();
        var id = n.PopObjectId();
        // Only doors and placeables take the id; the id is stored as popped.
        if (o is ITrappable t and (Door or Placeable)) t.Trap.LastTriggeredBy = id;
    }

    [NwnxFunc(P, "SetTrapCreator")]
    private static void SetTrapCreator(NwnxCall n)
    {
        var o = n.PopObject();
        var creator = n.PopObject();
        // Unlike SetLastTriggered, any trappable object is accepted here.
        if (o is not ITrappable trap) return;
        if (creator is Creature c)
        {
            trap.Trap.Creator = c.Id;
            // A creature creator also lends the trap its faction. For a non-creature, the creator
            // becomes InvalidObject and the faction is left as it was.
            trap.Trap.Faction = c.Faction;
        }
        else trap.Trap.Creator = InvalidObject;

        // An armed trap is published again with its new creator.
        if (trap.IsTrapped) TrapSystem.Publish(n.World, o);
    }

    // ---- damage immunity item properties ----------------------------------

    [NwnxFunc(P, "GetDamageImmunity")]
    private static void GetDamageImmunity(NwnxCall n)
    {
        var o = n.PopObject();
        var type = n.PopInt();
        // A missing object reports -1, which is outside the clamped range of real results.
        if (o == null) { n.Push(-1); return; }

        var constants = EffectConstants.Of(n.World);
        var total = 0;
        foreach (var e in EffectQueries.Active(o, constants.DamageImmunityIncrease, null, false))
            if ((e.Ints[0] & type) != 0) total += e.Ints[1];
        foreach (var e in EffectQueries.Active(o, constants.DamageImmunityDecrease, null, false))
            if ((e.Ints[0] & type) != 0) total -= e.Ints[1];

        // Immunity worn as an item property counts as well.
        total += ItemPropertyRules.ItemDamageImmunity(n.World, o, type);
        // Increases minus decreases plus item immunity are clamped to ±100. For example, 50 plus
        // 30 from an item minus 10 gives 70, while 80 plus 40 gives 120, which clamps to 100.
        n.Push(Math.Clamp(total, -100, 100));
    }

    [NwnxFunc(P, "GetHasVisualEffect")]
    private static void GetHasVisualEffect(NwnxCall n)
    {
        var o = n.PopObject();
        var vfx = n.PopInt();
        var constants = EffectConstants.Of(n.World);
        // Both visual effects and beams count when their first integer equals the requested
        // number.
        n.Push(o != null && o.Effects.Any(e => (e.Type == constants.VisualEffect || e.Type == constants.Beam) && e.Ints[0] == vfx));
    }

    [NwnxFunc(P, "GetInventoryItemCount")]
    private static void GetInventoryItemCount(NwnxCall n)
    {
        var o = n.PopObject();
        // A missing object reports -1, while an object without an inventory list reports 0.
        if (o == null) { n.Push(-1); return; }

        if (InventorySystem.InventoryList(o) == null) { n.Push(0); return; }
        // The inventory is loaded before counting; the count includes items nested inside carried
        // items.
        n.World.Inventory.Load(o);
        n.Push(InventoryCount(InventorySystem.InventoryList(o)!));
    }

    // ---- door model visibility ---------------------------------------------

    [NwnxFunc(P, "GetDoorHasVisibleModel")]
    private static void GetDoorHasVisibleModel(NwnxCall n)
    {
        if (n.PopObject() is not Door d) { n.Push(0); return; }
        // The door's appearance selects the row of the "doortypes" table. A missing VisibleModel
        // entry defaults to 1, meaning visible, and any non-door reports 0.
        n.Push(n.World.Resources.TwoDA("doortypes").GetInt(d.Appearance, "VisibleModel", 1) != 0);
    }

    // ---- current animation -------------------------------------------------

    /// <summary>Script animation constants mapped to the engine's own
    /// animation numbers.</summary>
    private static readonly Dictionary<int, int> EngineAnimations = new()
    {
        [0] = 0, [1] = 52, [2] = 30, [3] = 32, [4] = 33, [5] = 48,
        [6] = 36, [7] = 47, [8] = 38, [9] = 39, [10] = 40, [11] = 41,
        [12] = 59, [13] = 60, [14] = 57, [15] = 58, [16] = 6, [17] = 8,
        [18] = 15, [19] = 16, [20] = 93, [100] = 53, [103] = 56, [105] = 35, [107] = 29,
        [108] = 28, [109] = 44, [112] = 71, [113] = 70,
    };

    /// <summary>Dead is reported of a corpse regardless of what the body
    /// was last told to do; otherwise a moving creature walks or runs by its
    /// mode, and a still one pauses or stands ready by its AI level.</summary>
    [NwnxFunc(P, "GetCurrentAnimation")]
    private static void GetCurrentAnimation(NwnxCall n)
    {
        var o = n.PopObject();
        if (o == null) { n.Push(-1); return; }

        // A non-creature that exists reports 0, while a missing object reports -1.
        if (o is not Creature c) { n.Push(0); return; }
        // Death is checked first, so a corpse reports dead even with an animation queued.
        if (c.IsDead) { n.Push(AnimationDead); return; }

        // A running animation is what is reported before anything else: it
        // overrides the creature's movement.
        if (c.Actions.FirstOrDefault() is AnimationAction animated &&
            EngineAnimations.TryGetValue(animated.Animation, out var playing))
        { n.Push(playing); return; }

        // A queued animation whose number is not in the table falls through to this movement
        // check.
        if (c.Speed > 0)
            n.Push(c.Mode is MovementMode.Run or MovementMode.MouseRun ? AnimationRun : AnimationWalk);
        else
            n.Push(n.World.EffectiveAILevel(c) > 0 ? AnimationPause : AnimationReady);
    }

    // ---- area-of-effect creatures ------------------------------------------

    [NwnxFunc(P, "GetAoEObjectDurationRemaining")]
    private static void GetAoEDuration(NwnxCall n)
    {
        // An expiry of 0 or less reports 0, and remaining time never goes below 0. For example, an
        // expiry of 100 at time 94 gives 6.
        n.Push(n.PopObject() is AreaOfEffect a && a.ExpiresAt > 0
            ? (float)Math.Max(0, a.ExpiresAt - n.World.Time)
            : 0f);
    }

    [NwnxFunc(P, "GetAoEObjectRadius")]
    private static void GetAoERadius(NwnxCall n) { n.Push(n.PopObject() is AreaOfEffect a && a.Shape == 'C' ? a.Radius : 0f); }

    /// <summary>Only a circular area of effect has a radius, so the call does
    /// nothing for any other shape — as it does for a negative or zero
    /// figure, or a target that is not an AoE.</summary>
    [NwnxFunc(P, "SetAoEObjectRadius")]
    private static void SetAoERadius(NwnxCall n)
    {
        var o = n.PopObject();
        var radius = n.PopFloat();
        if (o is AreaOfEffect a && a.Shape == 'C' && radius > 0)
        {
            a.Radius = radius;
            // The change is marked only when a radius was actually set.
            n.World.MarkChanged(a);
        }
    }

    // ---- damage and spell immunity, absorption -----------------------------

    /// <summary>A negative spell resorts to the caster's own record; with
    /// nothing recorded, the call says there is nothing to test.</summary>
    private static int SpellFor(GameObject? caster, int spell) => spell >= 0 ? spell : caster?.LastSpell?.SpellId ?? -1;

    [NwnxFunc(P, "DoSpellImmunity")]
    private static void DoSpellImmunity(NwnxCall n)
    {
        // Arguments arrive as target, caster, then spell. A negative spell falls back to the
        // caster's last cast through SpellFor.
        var vs = n.PopObject();
        var cre = n.PopObject();
        var spell = SpellFor(cre, n.PopInt());
        // A missing target, or no spell to resolve, reports -1.
        if (vs == null || spell < 0) { n.Push(-1); return; }

        // School and level come from the spell table and the caster's last spell record. The
        // result is 2 when the target is immune and -1 otherwise.
        n.Push(SpellDefense.Immune(n.World, vs, cre, spell, SpellTable.School(n.World, spell), SpellDefense.LevelOf(n.World, cre?.LastSpell, spell), true) ? 2 : -1);
    }

    [NwnxFunc(P, "DoSpellLevelAbsorption")]
    private static void DoSpellLevelAbsorption(NwnxCall n)
    {
        var vs = n.PopObject();
        var cre = n.PopObject();
        var spell = SpellFor(cre, n.PopInt());
        var level = n.PopInt();
        var school = n.PopInt();
        // The level and school are popped before the early return, so every argument is consumed.
        if (vs == null || spell < 0) { n.Push(-1); return; }

        // A negative level or school names the spell's own.
        if (school < 0) school = SpellTable.School(n.World, spell);
        if (level < 0) level = SpellDefense.LevelOf(n.World, cre?.LastSpell, spell);

        // The result reports which part of the protection took hold.
        if (SpellDefense.Absorb(n.World, vs, cre, spell, school, level, false, false, true)) n.Push(2);
        else if (SpellDefense.Absorb(n.World, vs, cre, spell, school, level, true, true, true)) n.Push(3);
        else n.Push(-1);
    }

    /// <summary>Removes every effect the caster created from every object
    /// that carries effects.</summary>
    [NwnxFunc(P, "ClearSpellEffectsOnOthers")]
    private static void ClearSpellEffectsOnOthers(NwnxCall n)
    {
        var caster = n.PopObject();
        // A missing caster leaves all effects in place.
        if (caster == null) return;
        var effects = n.World.System<EffectSystem>();
        // The matching objects are collected into a list first, so removals do not alter the
        // sequence being walked. Destroyed objects and objects without effects are skipped.
        foreach (var o in n.World.AllObjects.Where(x => !x.IsDestroyed && x.Effects.Count > 0).ToList())
            effects.RemoveWhere(o, e => e.Creator == caster.Id, false);
    }

    // ---- last spell cast ---------------------------------------------------

    /// <summary>65535 marks a cast made with no feat at all.</summary>
    [NwnxFunc(P, "GetLastSpellCastFeat")]
    private static void LastSpellFeat(NwnxCall n)
    {
        var o = n.PopObject();
        // A missing object reports -1. No recorded cast, or a negative feat, reports 0xFFFF.
        var id = o == null ? -1 : o.LastSpell is { FeatId: >= 0 } s ? s.FeatId : unchecked((int)0xFFFF);
        n.Push(id);
    }

    /// <summary>
    /// Only a creature whose last cast was spontaneous reports true.
    /// </summary>
    [NwnxFunc(P, "GetLastSpellCastSpontaneous")]
    private static void LastSpellSpontaneous(NwnxCall n) => n.Push(n.PopObject() is Creature { LastSpell.Spontaneous: true });

    /// <summary>
    /// A non-creature, or a creature with no recorded cast, reports 0.
    /// </summary>
    [NwnxFunc(P, "GetLastSpellCastDomainLevel")]
    private static void LastSpellDomainLevel(NwnxCall n) => n.Push(n.PopObject() is Creature { LastSpell: { } s } ? s.DomainLevel : 0);

    /// <summary>The subject is the object running the calling script.</summary>
    [NwnxFunc(P, "GetLastSpellInstant")]
    private static void LastSpellInstant(NwnxCall n) => n.Push(n.Thread != null && n.World.Get(n.Thread.Self) is { LastSpell.Instant: true });

    // ---- spell projectile overrides ----------------------------------------

    /// <summary>The projectile override of a caster lives on its persisted
    /// state under names a player could not have chosen.</summary>
    private const string ProjectileType = "NWNX_Object!OSPVFX_TYPE";
    private const string ProjectilePath = "NWNX_Object!OSPVFX_PATH";
    private const string ProjectileSpell = "NWNX_Object!OSPVFX_SPELLID";

    [NwnxFunc(P, "OverrideSpellProjectileVFX")]
    private static void OverrideProjectile(NwnxCall n)
    {
        var o = n.PopObject();
        var projectileType = n.PopInt();
        var spellPathType = n.PopInt();
        var spellId = n.PopInt();
        var persistent = n.PopInt() != 0;
        // All five arguments are popped before the type check; non-creatures are ignored.
        if (o is not Creature) return;

        // A negative projectile type clears all three keys, removing the override.
        if (projectileType < 0)
            foreach (var key in new[] { ProjectileType, ProjectilePath, ProjectileSpell })
                NwnxPersistence.Delete(o, key);
        else
        {
            // All three values share the same persistence flag, so they are kept or dropped
            // together.
            NwnxPersistence.Set(o, ProjectileType, NwnxValue.Int(projectileType), persistent);
            NwnxPersistence.Set(o, ProjectilePath, NwnxValue.Int(spellPathType), persistent);
            NwnxPersistence.Set(o, ProjectileSpell, NwnxValue.Int(spellId), persistent);
        }
    }

    /// <summary>The spell path set for this caster, or -1 when no override
    /// applies to the spell.</summary>
    public static int ProjectilePathOverride(World world, GameObject caster, int spell)
    {
        // When the caster has no plugin values and no template carrying "NWNX_POS", -1 is returned
        // without reading the persistence keys.
        if (caster.PluginValues == null && (TemplateAccess.TemplateOf(caster) is not { } t || !t.Has("NWNX_POS"))) return -1;

        // Only a stored type of exactly 7 yields an override; any other type, or none, reports -1.
        if (NwnxPersistence.Get(caster, ProjectileType) is not { Value: int type } || type != 7) return -1;
        var onlyFor = NwnxPersistence.Get(caster, ProjectileSpell) is { Value: int s } ? s : -1;
        var path = NwnxPersistence.Get(caster, ProjectilePath) is { Value: int p } ? p : -1;
        // A stored spell id limits the override to that spell. For example, a stored 5 with spell
        // 6 gives -1, while a stored -1 applies the path to every spell.
        return onlyFor >= 0 && onlyFor != spell ? -1 : path;
    }

    // ---- conversations ------------------------------------------------------

    private const string ConversationPrivateKey = "object:conversationPrivate";

    /// <summary>Marks or clears the object's conversations as private.</summary>
    [NwnxFunc(P, "SetConversationPrivate")]
    private static void SetConversationPrivate(NwnxCall n)
    {
        var o = n.PopObject();
        var value = n.PopInt() != 0;
        if (o == null) return;
        // Only the key's presence matters to ConversationPrivate; clearing the flag removes the
        // key rather than storing 0.
        if (value) n.State(o)[ConversationPrivateKey] = NwnxValue.Int(1);
        else n.State(o).Remove(ConversationPrivateKey);
    }

    /// <summary>Whether the object's conversations were marked private.</summary>
    public static bool ConversationPrivate(World world, GameObject owner) =>
        NwnxRegistry.Of(world).TryGetObjectState(owner.Id, out var s) && s.ContainsKey(ConversationPrivateKey);

    // ---- UUIDs --------------------------------------------------------------

    /// <summary>Forces the given UUID onto the object; any other object
    /// holding it has its own refreshed first.</summary>
    [NwnxFunc(P, "ForceAssignUUID")]
    private static void ForceAssignUUID(NwnxCall n)
    {
        var o = n.PopObject();
        var uuid = n.PopString();
        // An empty UUID, a missing object, or an object type that cannot carry a UUID ends the
        // call unchanged.
        if (o is null || uuid.Length == 0 || !PersistenceSystem.CanCarryUuid(o)) return;

        var store = n.World.System<PersistenceSystem>();
        // Any other holder gets a fresh UUID first, freeing this one before TryClaim. TryClaim's
        // result is not reported.
        if (store.ByUuid(uuid) is { } taken && taken != o) store.RefreshUuid(taken);
        store.TryClaim(o, uuid);
    }

    // ---- exports ------------------------------------------------------------

    [NwnxFunc(P, "Export")]
    private static void Export(NwnxCall n)
    {
        var o = n.PopObject();
        var resref = n.PopString();
        var directory = n.PopString();
        // Only these seven object kinds are exported; others are ignored silently.
        if (o is not (Creature or Item or Placeable or Waypoint or Door or Store or Trigger)) return;
        // A resref must be 1 to 16 characters of ASCII letters, digits or underscore, so it cannot
        // hold path separators or dots.
        if (resref.Length is < 1 or > 16 || !resref.All(ch => ch is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or >= 'A' and <= 'Z')) return;
        // The directory must be empty or "NWNX" in any case; either way the file lands under the
        // user root's "nwnx" folder.
        if (directory.Length > 0 && !directory.Equals("NWNX", StringComparison.OrdinalIgnoreCase)) return;

        var bytes = ObjectSerializer.ToBytes(n.World, o, false);
        if (bytes == null) return;

        var userRoot = Path.GetFullPath(Path.Combine(n.World.System<PersistenceSystem>().UserRoot, "nwnx"));
        var type = ObjectSerializer.FileType(o).Trim().ToLowerInvariant();
        // Player-character files are written with the creature extension.
        if (type == "bic") type = "utc";

        try
        {
            Directory.CreateDirectory(userRoot);
            var path = Path.GetFullPath(Path.Combine(userRoot, resref.ToLowerInvariant() + "." + type));
            // The resolved path must stay inside the export folder; anything that resolves
            // elsewhere is not written.
            if (!path.StartsWith(userRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return;
            // IO and access errors are logged through the registry, and any other exception
            // propagates.
            File.WriteAllBytes(path, bytes);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { n.Registry.Log("[nwnx] Object.Export: " + e.Message); }
    }

    [NwnxFunc(P, "Serialize")]
    private static void Serialize(NwnxCall n)
    {
        var o = n.PopObject();
        // Objects that cannot be stored or serialized yield an empty string.
        n.Push(o != null && Bytes(n.World, o) is { } b ? Convert.ToBase64String(b) : "");
    }

    internal static byte[]? Bytes(World world, GameObject o)
    {
        if (!ObjectSerializer.CanStore(o)) return null;
        if (ObjectSerializer.Serialize(world, o, saveObjectState: true) is not { } s) return null;
        // Plugin variables are written into the serialized structure, so they travel with the
        // object.
        NwnxPersistence.WriteField(o, s, always: true);
        // Creatures always get the "BIC " header; every other type uses its own file type.
        return Gff.Write(s, o is Creature ? "BIC " : ObjectSerializer.FileType(o));
    }

    [NwnxFunc(P, "Deserialize")]
    private static void Deserialize(NwnxCall n)
    {
        var text = n.PopString();
        // A failed decode pushes InvalidObject rather than a null reference.
        n.PushObject(FromText(n, text)?.Id ?? InvalidObject);
    }

    private static GameObject? FromText(NwnxCall n, string text)
    {
        if (text.Length == 0) return null;
        byte[] bytes;
        try { bytes = Convert.FromBase64String(text); } catch (FormatException) { return null; }
        // Empty text, invalid base64, or data shorter than 56 bytes yields null before any parse
        // is attempted.
        if (bytes.Length < 56) return null;

        GffStruct gff;
        string type;
        try { gff = Gff.Read(bytes, out type); }
        catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException or InvalidDataException or EndOfStreamException) { return null; }
        // The object is created at an invalid location, so it belongs to no area at first.
        var o = ObjectSerializer.Deserialize(n.World, gff, type, Location.Invalid, null, true, true);
        // An object left without an area is registered with TrackLimbo.
        if (o != null && o.Area == null) n.Registry.TrackLimbo(o);
        return o;
    }

    // ---- inventory ---------------------------------------------------------

    [NwnxFunc(P, "AcquireItem")]
    private static void AcquireItem(NwnxCall n)
    {
        var recipient = n.PopObject();
        var item = n.PopObject<Item>();
        // A missing recipient or a missing item reports false.
        n.Push(recipient != null && item != null && Acquire(n.World, recipient, item));
    }

    internal static bool Acquire(World world, GameObject owner, Item item)
    {
        // An item cannot be given to itself, and an item that already has an owner is refused.
        if (owner == (GameObject)item || world.Inventory.Owner(item) != null) return false;
        // The owner must be a creature, a store, an item, or a placeable with an inventory.
        if (owner is Placeable { HasInventory: false } or not (Creature or Placeable or Store or Item)) return false;

        // An item lying in an area is lifted from it before it is handed over.
        world.LiftFromArea(item);
        if (!ObjectSerializer.GiveItem(world, owner, item)) return false;
        // The acquisition is recorded only after GiveItem succeeds.
        world.Inventory.Acquired(owner, item);
        return true;
    }

    /// <summary>Carried objects, including those carried inside other carried objects.</summary>
    internal static int InventoryCount(List<Item> items) =>
        items.Where(i => !i.IsDestroyed).Sum(i => 1 + InventoryCount(i.Inventory));
    /// <summary>
    /// Six fixed decimals in the invariant culture; for example, 1.5f becomes "1.500000".
    /// </summary>
    internal static string Coordinate(float f) => f.ToString("0.000000", CultureInfo.InvariantCulture);
}
