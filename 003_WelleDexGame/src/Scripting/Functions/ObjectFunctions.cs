using System.Numerics;
using WelleDex.Aurora.Resources;
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;
using WelleDex.Game.WorldObjects;

namespace WelleDex.Game.Scripting.Functions;

/// <summary>
/// Object inspection, locations, and the type-filtered searches.
/// </summary>
internal static class ObjectFunctions
{
    /// <summary>`OBJECT_TYPE_ALL` - a wildcard a script can hand every type-filtered search.</summary>
    public const int TypeAll = 32767;

    /// <summary>`OBJECT_INVALID`.</summary>
    private const uint Invalid = 0x7F000000;

    /// <summary>A game object's type code, or 0 for no object or a type outside the script range.</summary>
    public static int NwType(GameObject o) => o == null ? 0 : ((int)o.Type < 4096 ? (int)o.Type : 0);

    // ---- Inspection ----

    [NwFunc("GetIsObjectValid")] static object Valid(Call c) => c.Obj(0) == null ? 0 : 1;
    /// <summary>
    /// A sound reports the wildcard rather than a type code.
    /// </summary>
    [NwFunc("GetObjectType")] static object Type(Call c) =>
        c.Obj(0) is Sound ? TypeAll : NwType(c.Obj(0));
    [NwFunc("GetTag")] static object Tag(Call c) => c.Obj(0)?.Tag ?? "";

    /// <summary>
    /// Cleans the tag and caps it at 63 characters; the module keeps its own.
    /// </summary>
    [NwFunc("SetTag")] static object SetTag(Call c)
    {
        var o = c.Obj(0);
        if (o == null || o is Module _) return null;
        // Cleaning happens before the cap, so the 63 limit applies to the cleaned length. A
        // 70-character tag with 10 illegal characters keeps all 60 that remain.
        var tag = CleanTag(c.S(1));
        c.World.SetTag(o, tag.Length > 63 ? tag[..63] : tag);
        return null;
    }

    /// <summary>
    /// Strips a tag down to `[A-Za-z0-9_]`; a tag that is already clean is returned as is.
    /// </summary>
    public static string CleanTag(string tag)
    {
        // The first pass only scans, so a new string is built only when an illegal character turns
        // up.
        for (int i = 0; i < tag.Length; i++)
        {
            char ch = tag[i];
            if (!char.IsAsciiLetterOrDigit(ch) && ch != '_')
                return string.Concat(tag.Where(x => char.IsAsciiLetterOrDigit(x) || x == '_'));
        }
        return tag;
    }

    [NwFunc("GetResRef")] static object ResRef(Call c) =>
        c.Obj(0) is Sound ? "" : c.Obj(0)?.ResRef.ToLowerInvariant() ?? "";

    [NwFunc("GetName")] static object Name(Call c)
    {
        if (c.Obj(0) is Sound) return "";
        var o = c.Obj(0);
        if (o == null) return "";
        // A nonzero second argument asks for the original name. An object that was never renamed
        // falls back to its current name.
        var original = c.I(1, 0) != 0 ? o.OriginalName ?? o.Name : o.Name;
        return original.Resolve(c.World.Resources.Talk);
    }

    /// <summary>
    /// Remembers the original name the first time, so an empty name restores it, and flags
    /// the object changed.
    /// </summary>
    [NwFunc("SetName")] static object SetName(Call c)
    {
        var o = c.Obj(0);
        if (o == null || o is Waypoint || o is Module _) return null;
        // The original is recorded only on the first rename, so later renames keep it intact.
        o.OriginalName ??= o.Name;
        o.Name = c.S(1).Length == 0 ? o.OriginalName : new WelleDex.Aurora.Formats.LocString(c.S(1));
        c.World.MarkChanged(o);
        return null;
    }
    [NwFunc("GetDescription")] static object Description(Call c) =>
        c.Obj(0)?.Description ?? "";

    [NwFunc("SetDescription")] static object SetDescription(Call c)
    {
        var o = c.Obj(0);
        if (o != null) o.Description = c.S(1);
        return null;
    }

    // ---- Positional ----

    [NwFunc("GetPlotFlag")] static object Plot(Call c) => c.Obj(0)?.Plot ?? false ? 1 : 0;
    [NwFunc("SetPlotFlag")] static object SetPlot(Call c)
    {
        var o = c.Obj(0);
        if (o != null) o.Plot = c.I(1, 0) != 0;
        return null;
    }

    [NwFunc("GetModule")] static object Module(Call c) => c.World.Module.Id;

    /// <summary>
    /// Null-safe: an area answers itself, an object without an area answers invalid.
    /// </summary>
    [NwFunc("GetArea")] static object Area(Call c) =>
        (c.Obj(0) as Area)?.Id ?? c.Obj(0)?.Area?.Id ?? Invalid;

    [NwFunc("GetPosition")] static object Position(Call c) =>
        c.Obj(0)?.Position ?? Vector3.Zero;

    /// <summary>
    /// Compass degrees in 0-360, including the object's bearing offset, rounded to the
    /// nearest whole degree.
    /// </summary>
    [NwFunc("GetFacing")] static object Facing(Call c)
    {
        var o = c.Obj(0);
        if (o == null) return 0f;
        // Atan2 of the cosine and sine folds any heading, however many turns, into -180 to 180
        // degrees. Adding 360 when the sine is negative maps that to 0-360, so a heading of -π/2
        // radians reads 270.
        var heading = o.Facing + o.BearingOffset;
        var c2 = MathF.Cos(heading);
        var s = MathF.Sin(heading);
        double a = Math.Atan2(s, c2) * (180 / Math.PI);
        // Rounding is away from zero, so 89.5 reads 90. A heading just below a full turn can round
        // up to 360.
        return MathF.Round((float)(s < 0f ? a + 360 : a), MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Degrees in, less the object's bearing offset; a no-op for areas and the module.
    /// </summary>
    [NwFunc("SetFacing")] static object SetFacing(Call c)
    {
        var o = c.ObjOrSelf(1);
        if (o == null || o is Area _ || o is Module _) return null;
        // The bearing offset is subtracted here because GetFacing adds it back. With an offset of
        // π/2, setting 90 stores 0, and GetFacing then reads 90 again.
        o.Facing = c.F(0, 0f) * (MathF.PI / 180f) - o.BearingOffset;
        c.World.MarkChanged(o);
        return null;
    }

    /// <summary>
    /// Turns toward a point; a point straight above or below leaves the facing unchanged.
    /// </summary>
    [NwFunc("SetFacingPoint")] static object SetFacingPoint(Call c)
    {
        var o = c.ObjOrSelf(1);
        if (o == null || o is Area _ || o is Module _) return null;
        var delta = c.V(0) - o.Position;
        // Only X and Y are tested, so a point straight above or below has no direction to turn
        // toward. A delta of (0, 1) would give 90.
        if (delta.X == 0f && delta.Y == 0f) return null;
        o.FacingDegrees = MathF.Atan2(delta.Y, delta.X) * 180f / MathF.PI;
        c.World.MarkChanged(o);
        return null;
    }

    // ---- Locations ----

    [NwFunc("GetLocation")] static object GetLocation(Call c) =>
        c.Obj(0)?.Location ?? Location.Invalid;
    [NwFunc("Location")] static object MakeLocation(Call c) =>
        new Location(c.O(0), c.V(1), CoreFunctions.NormalizeFacing(c.F(2, 0f)));
    [NwFunc("GetPositionFromLocation")] static object PosFromLoc(Call c) =>
        c.L(0).Position;
    /// <summary>
    /// An id that does not resolve to an area in the world gives invalid.
    /// </summary>
    [NwFunc("GetAreaFromLocation")] static object AreaFromLoc(Call c) =>
        (c.World.Get(c.L(0).Area) as Area)?.Id ?? Invalid;
    [NwFunc("GetFacingFromLocation")] static object FacingFromLoc(Call c) => c.L(0).FacingDegrees;

    // ---- Distance ----

    [NwFunc("GetDistanceBetween")] static object Distance(Call c)
    {
        var a = c.Obj(0); var b = c.Obj(1);
        // A missing object gives 0 here, while the other distance calls give -1.
        return a == null || b == null ? 0f : Vector3.Distance(a.Position, b.Position);
    }

    [NwFunc("GetDistanceToObject")] static object DistanceTo(Call c)
    {
        var a = c.Obj(0);
        if (a == null) return -1f;
        var area = a.Area;
        if (area == null) return -1f;   // in an inventory
        var b = c.ObjOrSelf(1);
        // A missing second object also lands here, because its area reads null.
        if (b?.Area != area) return -1f;
        return Vector3.Distance(a.Position, b.Position);
    }

    [NwFunc("GetDistanceBetweenLocations")] static object DistanceLoc(Call c)
    {
        var l1 = c.L(0); var l2 = c.L(1);
        return l1.Area != l2.Area ? -1f : Vector3.Distance(l1.Position, l2.Position);
    }

    [NwFunc("GetDistanceToObject2D")] static object DistanceTo2D(Call c)
    {
        var a = c.Obj(0);
        // This always measures to the caller, and Z is ignored.
        var b = c.Self;
        if (a == null || b == null || a.Area != b.Area) return -1f;
        return Vector2.Distance(new Vector2(a.Position.X, a.Position.Y),
                                new Vector2(b.Position.X, b.Position.Y));
    }

    // ---- Find by tag ----

    // Exact-tag matches, the module excluded, newest id first.
    private static IEnumerable<GameObject> TagLookup(Call c, string tag) =>
        c.World.ByTag(tag)
            .Where(o => o.Tag == tag && o is not Objects.Module)
            .OrderByDescending(o => o.Id);

    [NwFunc("GetObjectByTag")] static object ByTag(Call c)
    {
        // Here n is a zero-based index in newest-first order, so 0 is the highest id.
        int n = c.I(1, 0);
        if (n < 0) return Invalid;
        var o = TagLookup(c, c.S(0)).ElementAtOrDefault(n);
        return o?.Id ?? Invalid;
    }
    [NwFunc("GetWaypointByTag")] static object WaypointByTag(Call c) =>
        TagLookup(c, c.S(0)).OfType<Waypoint>().FirstOrDefault()?.Id ?? Invalid;

    /// <summary>
    /// The n-th object with the tag in the caller's own area.
    /// </summary>
    [NwFunc("GetObjectByTagInArea")] static object ByTagInArea(Call c)
    {
        var area = c.Self?.Area;
        // This keeps ByTag's own order and does not apply TagLookup's tag and module filters.
        var list = c.World.ByTag(c.S(0)).Where(o => o.Area == area).ToList();
        int n = c.I(1, 0);
        return n < 0 || n >= list.Count ? Invalid : list[n].Id;
    }

    // ---- Nearest ----

    private static bool Matches(GameObject o, int filter) =>
        o is Sound ? (filter & TypeAll) == TypeAll : (NwType(o) & filter) != 0;

    /// <summary>
    /// The area's live objects by X ascending, then id descending; destroyed objects are skipped.
    /// </summary>
    public static List<GameObject> AreaOrder(Area area) =>
        area.Objects
           .Where(o => !o.IsDestroyed)
           .OrderBy(o => o.Position.X)
           .ThenByDescending(o => o.Id)
           .ToList();

    /// <summary>
    /// Here nth is 1-based and values below 1 count as 1. Equal distances go to the higher id
    /// first. The object searched from is excluded from its own search.
    /// </summary>
    private static uint Nearest(Area area, Vector3 from, GameObject exclude, int nth,
                                Func<GameObject, bool> filter)
    {
        if (area == null) return Invalid;
        var o = area.Objects
           .Where(o => o != exclude && !o.IsDestroyed && filter(o))
           .OrderBy(o => Vector3.DistanceSquared(o.Position, from))
           .ThenByDescending(o => o.Id)
           .Skip(Math.Max(nth, 1) - 1).FirstOrDefault();
        return o?.Id ?? Invalid;
    }

    [NwFunc("GetNearestObject")] static object NearestObject(Call c)
    {
        var o = c.ObjOrSelf(1);
        int filter = c.I(0, TypeAll);
        return Nearest(o?.Area, o?.Position ?? Vector3.Zero, o, c.I(2, 1),
                       x => Matches(x, filter));
    }

    [NwFunc("GetNearestObjectByTag")] static object NearestByTag(Call c)
    {
        var o = c.ObjOrSelf(1);
        var tag = c.S(0);
        return Nearest(o?.Area, o?.Position ?? Vector3.Zero, o, c.I(2, 1),
                       x => x.Tag == tag);
    }

    [NwFunc("GetNearestObjectToLocation")] static object NearestToLocation(Call c)
    {
        var loc = c.L(1);
        int filter = c.I(0, TypeAll);
        // No object is excluded, because a location is not an object.
        return Nearest(c.World.Get(loc.Area) as Area, loc.Position, null, c.I(2, 1),
                       o => Matches(o, filter));
    }

    // ---- Iteration by area ----

    // Keyed by host and area, so two scripts each walking an area keep their own position.
    private static readonly Dictionary<(ScriptHost, uint), (List<GameObject>, int)> _areaCursors = new();

    private static object AreaStep(Call c, bool first)
    {
        var area = (c.Obj(0) as Area) ?? c.Self?.Area;
        if (area == null) return Invalid;
        // The filter is read only when a second argument is passed.
        int filter = c.Args.Length > 1 ? c.I(1, TypeAll) : TypeAll;

        List<GameObject> list;
        int i;
        if (first)
        {
            // Objects that enter the area after the first call are not seen by the walk.
            list = AreaOrder(area);
            i = 0;
        }
        else
        {
            // A next call with no earlier first call for this host and area gives invalid.
            if (!_areaCursors.TryGetValue((c.Host, area.Id), out var st)) return Invalid;
            (list, i) = (st.Item1, st.Item2 + 1);
        }
        while (i < list.Count && (list[i].IsDestroyed || list[i] is Sound || !Matches(list[i], filter))) i++;
        // The cursor is stored even past the end, so further next calls keep returning invalid.
        _areaCursors[(c.Host, area.Id)] = (list, i);
        return i < list.Count ? list[i].Id : Invalid;
    }

    [NwFunc("GetFirstObjectInArea")] static object FirstInArea(Call c) => AreaStep(c, true);
    [NwFunc("GetNextObjectInArea")] static object NextInArea(Call c) => AreaStep(c, false);

    // ---- Iteration by shape ----

    // The candidates are collected once, at the first call, in area order.
    private static readonly Dictionary<ScriptThread, (List<uint>, int)> _shapeCursors = new();

    [NwFunc("GetFirstObjectInShape")] static object FirstInShape(Call c)
    {
        int shape = c.I(0, 0);   // 0 spell cylinder, 1 cone, 2 cube, 3 spell cone, otherwise sphere
        float size = c.F(1, 0f);
        var target = c.L(2);
        var area = c.World.Get(target.Area) as Area;
        // The filter defaults to 1, the code Spawn uses for creatures.
        int filter = c.I(4, 1);
        var test = ShapeTest(shape, size, target.Position, c.V(5), c.Self);

        var ids = new List<uint>();
        // An unknown area or a shape that cannot be built leaves the list empty. The cursor is
        // still reset, so a later next call returns invalid.
        if (area != null && test != null)
            foreach (var o in AreaOrder(area))
                if (Matches(o, filter) && test(o.Position)) ids.Add(o.Id);
        // This cursor is keyed by thread, while the area cursors are keyed by host.
        _shapeCursors[c.Thread] = (ids, 0);
        return ids.Count > 0 ? ids[0] : Invalid;
    }

    private static Func<Vector3, bool> ShapeTest(int shape, float size, Vector3 target, Vector3 origin, GameObject self)
    {
        switch (shape)
        {
            case 0:   // SHAPE_SPELLCYLINDER
                // A line from the origin toward the target, up to size long and 1.5 to either side.
                {
                    var axis = target - origin;
                    // A zero axis falls back to +X, so the cylinder still has a direction.
                    axis = axis == Vector3.Zero ? Vector3.UnitX : Vector3.Normalize(axis);
                    return p =>
                    {
                        var d = p - origin;
                        var along = Vector3.Dot(d, axis);
                        // The size limit is the straight-line distance from the origin, not the
                        // length along the axis. A point 1 along and 1.5 off is about 1.8 away.
                        return along >= 0 && d.Length() <= size && (d - along * axis).Length() <= 1.5f;
                    };
                }
            case 1:   // SHAPE_CONE
                // Apex at the origin, opening toward the target, bounded in X by the two ends.
                {
                    var axis = target - origin;
                    float len = axis.Length();
                    // When the origin equals the target, no cone can be built and the search finds
                    // nothing.
                    if (len == 0) return null;
                    axis /= len;
                    // The half-angle is atan(size / len). With size 5 and len 10 that is about
                    // 26.6 degrees, a cosine of about 0.894.
                    float cos = MathF.Cos(MathF.Atan(size / len));
                    // The X bounds are the two ends padded by size on either side.
                    float minX = MathF.Min(origin.X, target.X) - size;
                    float maxX = MathF.Max(origin.X, target.X) + size;
                    return p =>
                    {
                        var d = p - origin;
                        var a = d.Length();
                        // A point exactly at the apex always passes.
                        return p.X >= minX && p.X <= maxX && (a == 0 || Vector3.Dot(d, axis) > 0 && Vector3.Dot(d, axis) >= a * cos);
                    };
                }
            case 2:   // SHAPE_CUBE
                // An axis-aligned box of half-extent size around the target.
                {
                    // Size is a half-extent, so size 2 gives a box 4 units wide on each axis.
                    var min = target - new Vector3(size);
                    var max = target + new Vector3(size);
                    return p => p.X >= min.X && p.X <= max.X
                             && p.Y >= min.Y && p.Y <= max.Y
                             && p.Z >= min.Z && p.Z <= max.Z;
                }
            case 3:   // SHAPE_SPELLCONE
                // Apex at the caster, 30 degrees either side of the line to the target.
                {
                     // A caster that is missing or outside any area gives no shape.
                     if (self?.Area == null) return null;
                     var apex = self.Position;
                     var axis = target - apex;
                     if (axis == Vector3.Zero) return null;
                     axis = Vector3.Normalize(axis);
                     float cos30 = MathF.Cos(MathF.PI / 6);
                     return p =>
                     {
                         var d = p - apex;
                         var a = Vector3.Dot(d, axis);
                         // Size bounds the projection onto the axis, not the distance from the
                         // apex.
                         return a > 0 && a <= size && a >= d.Length() * cos30;
                     };
                }
            default:
                // The default is a sphere around the target, and a size of 0 or less matches
                // nothing.
                return size <= 0f ? null : p => Vector3.Distance(p, target) <= size;
        }
    }

    [NwFunc("GetNextObjectInShape")] static object NextInShape(Call c)
    {
        // A next call on a thread that never made a first call gives invalid.
        if (!_shapeCursors.TryGetValue(c.Thread, out var st)) return Invalid;
        int i = st.Item2 + 1;
        _shapeCursors[c.Thread] = (st.Item1, i);
        return i < st.Item1.Count ? st.Item1[i] : Invalid;
    }

    // ---- Players ----
    static List<Creature> Pcs(Call c)
    {
        // The list is rebuilt on every call, so a player joining or leaving between calls shifts
        // the positions.
        return Players.FamiliarPossession.Players(c.World).ToList<Creature>();
    }
    // Per host, so each script keeps its own place in the player list.
    private static readonly Dictionary<ScriptHost, int> _pcCursor = new();
    [NwFunc("GetFirstPC")] static object FirstPC(Call c)
    {
        var pcs = Pcs(c);
        _pcCursor[c.Host] = 0;
        return pcs.Count > 0 ? pcs[0].Id : Invalid;
    }
    [NwFunc("GetNextPC")] static object NextPC(Call c)
    {
        var pcs = Pcs(c);
        // With no first call, the cursor starts from 0, so the first next call returns the second
        // player.
        int i = _pcCursor.GetValueOrDefault(c.Host) + 1;
        _pcCursor[c.Host] = i;
        return i < pcs.Count ? pcs[i].Id : Invalid;
    }
    [NwFunc("GetIsPC")] static object IsPC(Call c) => c.Obj<Creature>(0)?.IsPC ?? false ? 1 : 0;

    [NwFunc("GetIsDM")] static object IsDM(Call c) => c.Obj<Creature>(0)?.IsDMAvatar ?? false ? 1 : 0;
    [NwFunc("GetIsDMPossessed")] static object IsDMPossessed(Call c) =>
        c.Obj<Creature>(0)?.IsDMPossessed ?? false ? 1 : 0;
    [NwFunc("GetIsPossessedFamiliar")] static object IsPossessedFamiliar(Call c) =>
        c.Obj<Creature>(0)?.Player?.FamiliarMaster != null ? 1 : 0;
    [NwFunc("GetPCPlayerName")] static object PlayerName(Call c) => Session(c)?.PlayerName ?? "";
    [NwFunc("GetPCPublicCDKey")] static object CdKey(Call c) => Session(c)?.PublicKey ?? "";
    [NwFunc("GetPCIPAddress")] static object Ip(Call c) => Session(c)?.Address ?? "";
    static PlayerSession Session(Call c) => c.Obj<Creature>(0) is { } cr
        ? Players.FamiliarPossession.SessionOf(cr) : null;

    // ---- Create / Destroy ----

    /// <summary>
    /// Destroys the object after the delay. A creature that is not destroyable, a possessed
    /// familiar, and a door its service keeps are left standing; items leave through the
    /// inventory.
    /// </summary>
    [NwFunc("DestroyObject")] static object Destroy(Call c)
    {
        var o = c.Obj(0);
        if (o == null || o is Area _ || o is Module _) return null;
        // The checks run when the delay ends, not at the time of the call. A creature made
        // undestroyable during the delay is left standing.
        c.World.After(c.F(1, 0f), () =>
        {
            // A possessed familiar is recognised by its player having a familiar master.
            if (o is Creature cr && (!cr.IsDestroyable || cr.Player?.FamiliarMaster != null)) return;
            if (o is Door d && DoorService.KeepOnDestroy(c.World, d)) return;
            if (o is Item item) c.World.Inventory.DestroyItem(item);
            else c.World.Destroy(o);
        });
        return null;
    }

    /// <summary>
    /// Spawns a blueprint at a location, optionally under a new tag - cleaned, except for
    /// waypoints, which keep the tag as given.
    /// </summary>
    [NwFunc("CreateObject")] static object Create(Call c)
    {
        int type = c.I(0, 0);
        var loc = c.L(2);
        // The location's area must resolve to an area object, or nothing is created.
        if (c.World.Get(loc.Area) is not Area area) return Invalid;
        var o = Spawn(c.World, type, c.S(1), area, loc.Position, loc.FacingDegrees * MathF.PI / 180f);
        if (o == null) return Invalid;
        if (c.S(4).Length > 0)
        {
            // Waypoints keep the tag exactly as given.
            if (o is Waypoint) c.World.SetTag(o, c.S(4));
            else c.World.SetTag(o, CleanTag(c.S(4)));
        }
        return o.Id;
    }

    /// <summary>
    /// OBJECT_TYPE_CREATURE / ITEM / PLACEABLE / STORE and WAYPOINT, built from the blueprint
    /// and placed in the area. Shared with other spawning code.
    /// </summary>
    public static GameObject Spawn(World world, int type, string resref, Area area, Vector3 pos, float facing)
    {
        GameObject o = null;
        switch (type)
        {
            case 1:
                var cre = world.Creatures.FromBlueprint(resref);
                if (cre == null) return null;
                cre.IdleStance = false;
                // Settle onto the nearest walkmesh surface under the point, if there is one.
                if (area.Walkmesh.GroundHeight(pos.X, pos.Y, pos.Z, 2f, false, false, false) is { } z) pos.Z = z;
                // Acquire events are fired before the creature is placed in the area.
                world.Inventory.FireSpawnAcquires(cre);
                world.AddToArea(cre, area, pos, facing);
                world.QueueSpawn(cre);
                return cre;
            case 64:   // OBJECT_TYPE_PLACEABLE
                var pos_gff = world.Resources.ReadGff(resref, ResType.Utp);
                if (pos_gff == null || world.Loader == null) return null;
                var placeable = world.Loader.CreatePlaceable(area, pos_gff, pos, GameObject.BearingFor(facing));
                placeable.ResRef = resref;
                world.AddToArea(placeable, area, pos, GameObject.BearingFor(facing));
                return placeable;

            case 2:   // OBJECT_TYPE_ITEM
                var item = world.Items.FromBlueprint(resref);
                if (item == null) return null;
                world.AddToArea(item, area, pos, facing);
                return item;

            case 32:   // OBJECT_TYPE_WAYPOINT
                var wp_gff = world.Resources.ReadGff(resref, ResType.Utw);
                // A missing blueprint still yields a waypoint, tagged with the resref and with an
                // empty name.
                o = new Waypoint
                {
                    ResRef = resref,
                    Tag = wp_gff?.GetString("Tag", "") ?? resref,
                    Name = wp_gff?.GetLocString("LocalizedName") ?? new(),
                };
                break;
            case 128:   // OBJECT_TYPE_STORE
                var store = world.Resources.ReadGff(resref, ResType.Utm);
                if (store == null) return null;
                o = new Store
                {
                    ResRef = resref,
                    Tag = store.GetString("Tag", ""),
                    Name = store.GetLocString("LocName"),
                    Template = store,
                };
                break;
            default:
                return null;
        }
        // Only waypoints and stores reach this point; the other types have already returned.
        world.AddToArea(o, area, pos, facing);
        return o;
    }

}
