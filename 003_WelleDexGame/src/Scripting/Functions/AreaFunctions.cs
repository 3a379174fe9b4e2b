/*
 * Maps script-callable functions, each tagged with NwFunc and taking a Call, onto area and object
 * state in the world. Each function reads its arguments through the Call accessors and resolves
 * its target through AreaArg, Obj or ObjOrSelf. It then changes the Area, its AreaEnvironment from
 * AreaSettings.Of, or the GameObject, and most push a named notice through World.Output so clients
 * follow. Output is used null-conditionally, so state changes still apply when no output is
 * attached. The only state kept in this class is the per-host cursor that GetNextArea reads and
 * GetFirstArea resets, so GetFirstArea must come first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json.Nodes;
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;
using WelleDex.Game.WorldObjects;
using WelleDex.Net;

namespace WelleDex.Game.Scripting.Functions;

using JsonValue = System.Text.Json.Nodes.JsonValue;

// Area script functions: instancing, transitions, encounters, weather, fog, skybox,
// lighting, wind, tiles, grass, map pins/exploration, day/night, the camera, per-object
// transforms/visibility/replacements, sellarenl uniforms, shader uniforms.
internal static class AreaFunctions
{
    /// <summary>
    /// Turns a Vector3 into the float-array form used in notice payloads, delegating to
    /// SoundService.Vec.
    /// </summary>
    private static float[] Vec(Vector3 v) => SoundService.Vec(v);

    // Area argument: an object id that resolves to the area itself or something anchored
    // in one, or the area argument explicitly omitted (0x7F000000).
    private static Area? AreaArg(Call c, int i)
    {
        // If the slot holds an id that resolves to nothing and is not InvalidId, the result is
        // null. Otherwise the object, which may be null, goes to AreaSettings.Resolve together
        // with the caller.
        var o = c.Obj(i);
        return o is null && c.O(i) != GameObject.InvalidId ? null : AreaSettings.Resolve(o, c.Self);
    }

    /// <summary>
    /// Every setter below writes into this per-area environment and every getter reads from it, so
    /// a value set by one script is what the next script reads.
    /// </summary>
    private static AreaEnvironment Env(Call c, Area a) => AreaSettings.Of(c.World, a);

    // ---- Areas: reading them and their flags -------------------------------------------

    [NwFunc("GetIsAreaInterior")]
    private static object IsInterior(Call c) => AreaArg(c, 0) is { } a && (a.IsInterior || a.IsUnderground) ? 1 : 0;

    /// <summary>
    /// Unlike the AreaArg-based functions, this one needs a real Area in slot 0, and anything else
    /// gives -1 rather than 0.
    /// </summary>
    [NwFunc("GetIsAreaNatural")]
    private static object IsNatural(Call c) => c.Obj(0) is Area a ? a.IsNatural ? 1 : 0 : -1;

    /// <summary>
    /// Only the underground flag counts here, so an interior that is not underground still reports
    /// 1.
    /// </summary>
    [NwFunc("GetIsAreaAboveGround")]
    private static object IsAboveGround(Call c) => c.Obj(0) is Area a ? a.IsUnderground ? 0 : 1 : -1;

    [NwFunc("GetTilesetResRef")]
    private static object Tileset(Call c) => c.Obj(0) is Area a ? a.Tileset : "";

    /// <summary>
    /// The area is in slot 1. Selector 0 returns Height and 1 returns Width, while any other
    /// selector, or no area, gives 0.
    /// </summary>
    [NwFunc("GetAreaSize")]
    private static object AreaSize(Call c) => AreaArg(c, 1) is { } a ? c.I(0, 0) == 0 ? a.Height : c.I(0, 0) == 1 ? a.Width : 0 : 0;

    [NwFunc("GetAreaNoRestFlag")]
    private static object NoRest(Call c) => AreaArg(c, 0) is { } a && Env(c, a).NoRest ? 1 : 0;

    [NwFunc("SetAreaNoRestFlag")]
    private static object SetNoRest(Call c)
    {
        // The value is in slot 0 and the area in slot 1, and any nonzero int turns the flag on.
        if (AreaArg(c, 1) is { } a) Env(c, a).NoRest = c.I(0, 0) != 0;
        return null;
    }

    // Where new characters spawn: the module's entry point, its facing turned east-normalised
    // for a Location.Orientation.
    [NwFunc("GetStartingLocation")]
    private static object StartingLocation(Call c)
    {
        // Reads the module's entry area, position and direction, which the new Location is built
        // from.
        var m = c.World.Module;
        // An entry area the world cannot find yields Location.Invalid instead of a location in no
        // area.
        if (c.World.FindArea(m.EntryArea) is not { } area) return Location.Invalid;
        // Atan2(Y, X) gives the heading in degrees from the +X axis, in -180..180. For example,
        // direction (0, -1) gives -90, which the next line turns into 270.
        var degrees = MathF.Atan2(m.EntryDirection.Y, m.EntryDirection.X) * 180f / MathF.PI;
        return new Location(area.Id, m.EntryPosition, degrees < 0 ? degrees + 360f : degrees);
    }

    // ---- Surfaces -----------------------------------------------------------------------

    [NwFunc("GetSurfaceSellarenl")]
    private static object SurfaceSellarenl(Call c)
    {
        var loc = c.L(0);
        // A location whose area does not resolve reports surface 0.
        return c.World.Get(loc.Area) is Area a ? a.Walkmesh.SurfaceAt(loc.Position) : 0;
    }

    [NwFunc("GetGroundHeight")]
    private static object GroundHeight(Call c)
    {
        var loc = c.L(0);
        // An unknown area gives the same -6f as a point with no ground under it.
        if (c.World.Get(loc.Area) is not Area a) return -6f;
        var p = loc.Position;
        // Tries the ground at the exact point first, then the highest ground in that X,Y column,
        // and falls back to -6f only when both return null.
        return a.Walkmesh.GroundHeight(p.X, p.Y, p.Z) ?? a.Walkmesh.HighestGround(p.X, p.Y) ?? -6f;
    }

    // ---- Area instancing ----------------------------------------------------------------

    // Iteration cursor for GetFirstArea/GetNextArea, kept per script host.
    private static readonly Dictionary<ScriptHost, int> _areaCursor = new();

    [NwFunc("GetFirstArea")]
    private static object FirstArea(Call c)
    {
        // Resets the cursor even when there are no areas, so a following GetNextArea returns
        // InvalidId instead of resuming an older walk.
        _areaCursor[c.Host] = 0;
        return c.World.Areas.Count > 0 ? c.World.Areas[0].Id : GameObject.InvalidId;
    }

    [NwFunc("GetNextArea")]
    private static object NextArea(Call c)
    {
        // With three areas, GetFirstArea returns index 0 and two GetNextArea calls return 1 and 2.
        // The third stores 3 and returns InvalidId, and later calls stop here without moving. A
        // host that never called GetFirstArea gets InvalidId, and areas added or removed mid-walk
        // shift the indices.
        if (!_areaCursor.TryGetValue(c.Host, out var i) || i >= c.World.Areas.Count) return GameObject.InvalidId;
        _areaCursor[c.Host] = ++i;
        return i < c.World.Areas.Count ? c.World.Areas[i].Id : GameObject.InvalidId;
    }

    /// <summary>
    /// The tag goes through ObjectFunctions.CleanTag first, and a null result from
    /// AreaInstancing.Create becomes InvalidId.
    /// </summary>
    [NwFunc("CreateArea")]
    private static object CreateArea(Call c) =>
        AreaInstancing.Create(c.World, c.S(0), ObjectFunctions.CleanTag(c.S(1)), c.S(2))?.Id ?? GameObject.InvalidId;

    /// <summary>
    /// The source must be an Area object; any other id, or a failed copy, returns InvalidId.
    /// </summary>
    [NwFunc("CopyArea")]
    private static object CopyArea(Call c) =>
        c.Obj(0) is Area source && AreaInstancing.Copy(c.World, source, ObjectFunctions.CleanTag(c.S(1)), c.S(2)) is { } copy
            ? copy.Id : GameObject.InvalidId;

    // Destruction is deferred: a running script may still be using the area.
    [NwFunc("DestroyArea")]
    private static object DestroyArea(Call c)
    {
        // The code from CanDestroy is returned to the script unchanged. Only 1 schedules the
        // destruction, through World.After with zero delay.
        var state = AreaInstancing.CanDestroy(c.World, c.Obj(0));
        if (state == 1 && c.Obj(0) is Area area)
            c.World.After(0d, () => AreaInstancing.Destroy(c.World, area));
        return state;
    }

    // ---- Transitions --------------------------------------------------------------------

    [NwFunc("GetTransitionTarget")]
    private static object TransitionTarget(Call c) =>
        c.Obj(0) is { } o && TransitionService.ResolveTarget(c.World, o) is { } target
            ? target.Id : GameObject.InvalidId;

    [NwFunc("SetTransitionTarget")]
    private static object SetTransitionTarget(Call c)
    {
        // Areas themselves cannot carry a transition target, and neither can an unresolved id.
        if (c.Obj(0) is not { } o || o is Area) return null;
        var to = c.Obj(1);
        // A target that is not placed in an area, or no target at all, stores InvalidId.
        o.TransitionTargetId = to is { Area: not null } ? to.Id : GameObject.InvalidId;
        o.TransitionResolved = true;                   // the explicit target wins over the tags
        // Flags the object as changed only after both transition fields are written.
        c.World.MarkChanged(o);
        return null;
    }

    [NwFunc("SetAreaTransitionBMP")]
    private static object TransitionBmp(Call c)
    {
        // Only a player-character caller gets the notice, addressed to that player alone, and any
        // other caller has no effect.
        if (c.Self is Creature pc && pc.IsPC)
            c.World.Output?.Notify("area-transition-bmp", pc, new { predefined = c.I(0, 0), custom = c.S(1) }, pc);
        return null;
    }

    // ---- Encounters ---------------------------------------------------------------------

    private static Encounter? Enc(Call c, int i) => c.ObjOrSelf(i) as Encounter;

    [NwFunc("GetEncounterActive")]
    private static object EncActive(Call c) => Enc(c, 0)?.ActiveValue ?? 0;
    [NwFunc("SetEncounterActive")]
    private static object SetEncActive(Call c)
    {
        // The encounter setters take the new value in slot 0 and the encounter in slot 1.
        if (Enc(c, 1) is { } e) e.ActiveValue = c.I(0, 0);
        return null;
    }

    /// <summary>
    /// Reads the spawn limit held in the encounter's State.
    /// </summary>
    [NwFunc("GetEncounterSpawnsMax")]
    private static object EncMax(Call c) => Enc(c, 0)?.State.SpawnsMax ?? 0;
    [NwFunc("SetEncounterSpawnsMax")]
    private static object SetEncMax(Call c)
    {
        if (Enc(c, 1) is { } e) e.State.SpawnsMax = c.I(0, 0);
        return null;
    }

    /// <summary>
    /// Reads the spawn count held in the encounter's State.
    /// </summary>
    [NwFunc("GetEncounterSpawnsCurrent")]
    private static object EncCurrent(Call c) => Enc(c, 0)?.State.SpawnsCurrent ?? 0;
    [NwFunc("SetEncounterSpawnsCurrent")]
    private static object SetEncCurrent(Call c)
    {
        if (Enc(c, 1) is { } e) e.State.SpawnsCurrent = c.I(0, 0);
        return null;
    }

    /// <summary>
    /// The stored index is mapped to a difficulty value through EncounterSystem.DifficultyValue,
    /// not returned as is.
    /// </summary>
    [NwFunc("GetEncounterDifficulty")]
    private static object EncDifficulty(Call c) =>
        Enc(c, 0) is { } e ? EncounterSystem.DifficultyValue(c.World, e.State.DifficultyIndex) : 0;

    [NwFunc("SetEncounterDifficulty")]
    private static object SetEncDifficulty(Call c)
    {
        // An index outside 0..4 is ignored and the old index stays.
        if (Enc(c, 1) is { } e && c.I(0, 0) is >= 0 and <= 4) e.State.DifficultyIndex = c.I(0, 0);
        return null;
    }

    // A creature counts as an encounter creature when it records the encounter that spawned it.
    [NwFunc("GetIsEncounterCreature")]
    private static object IsEncCreature(Call c) =>
        c.ObjOrSelf(0) is Creature { SpawnedByEncounter: not 0x7F000000u } ? 1 : 0;

    // Triggers and encounters answer from their Inside sets; an area of effect only
    // answers about creatures.
    [NwFunc("GetIsInSubArea")]
    private static object InSubArea(Call c)
    {
        // The id in slot 0 is looked up in the Inside set of the object in slot 1, or of the
        // caller when slot 1 is omitted.
        var subarea = c.O(0);
        return c.ObjOrSelf(1) switch
        {
            Trigger t => t.Inside.Contains(subarea) ? 1 : 0,
            Encounter e => e.State.Inside.Contains(subarea) ? 1 : 0,
            AreaOfEffect a => c.Obj(0) is Creature && a.Inside.Contains(subarea) ? 1 : 0,
            _ => 0,
        };
    }

    // ---- Waypoints ⇄ map pins -------------------------------------------------------------

    // Broadcasts the pin's flag, its note text and its position.
    [NwFunc("SetMapPinEnabled")]
    private static object MapPin(Call c)
    {
        // Anything but a waypoint is ignored without a notice.
        if (c.Obj(0) is Waypoint w)
        {
            w.MapNoteEnabled = c.I(1, 0) != 0;
            // The note text is resolved through the world's talk resources at send time, so
            // clients get text rather than a reference.
            c.World.Output?.Notify("map-pin", w, new { enabled = w.MapNoteEnabled, note = w.MapNote.Resolve(c.World.Resources.Talk), position = Vec(w.Position) });
        }
        return null;
    }

    // ---- Map exploration ------------------------------------------------------------------

    // One flag per map tile (width * height) and player, created on demand.
    private static bool[]? Explored(Call c, Area a, Creature pc, bool create) =>
        Env(c, a).Explored.TryGetValue(pc.Id, out var m) ? m : create ? Env(c, a).Explored[pc.Id] = new bool[Math.Max(0, a.Width * a.Height)] : null;

    [NwFunc("ExploreAreaForPlayer")]
    private static object ExploreArea(Call c)
    {
        // Needs both a real Area and a player-character creature, and otherwise does nothing.
        if (c.Obj(0) is not Area a || c.Obj<Creature>(1) is not { IsPC: true } pc) return null;
        // The value defaults to 1, which explores everything, while 0 hides the whole map.
        var value = c.I(2, 1) != 0;
        // Creates the map if it is missing, sized Math.Max(0, Width * Height), and sets every tile
        // to the same value.
        Array.Fill(Explored(c, a, pc, true)!, value);
        c.World.Output?.Notify("map-explored", a, new MapExploredNotice(a.Id, value), pc);
        // Clearing the map of the player's current area asks the sight tracker to reveal
        // the player's surroundings again right away.
        if (!value && pc.Area == a) c.World.System<MapExploration>().RevealNow(pc);
        return null;
    }

    [NwFunc("SetTileExplored")]
    private static object SetTileExplored(Call c)
    {
        // Returns -1 for a missing player, a missing area or coordinates outside the grid.
        if (c.Obj<Creature>(0) is not { IsPC: true } pc || c.Obj(1) is not Area a) return -1;
        var x = c.I(2, 0); var y = c.I(3, 0);
        if (x < 0 || y < 0 || x >= a.Width || y >= a.Height) return -1;
        var m = Explored(c, a, pc, true)!;
        // The map is stored row by row. With Width 8, tile (3, 2) is at index 2 * 8 + 3 = 19.
        var i = y * a.Width + x;
        var prev = m[i];
        m[i] = c.I(4, 0) != 0;
        // Clients are told only when the flag really changed.
        if (prev != m[i]) c.World.Output?.Notify("tile-explored", a, new TileExploredNotice(a.Id, x, y, m[i]), pc);
        // Returns the state before the write, not the new one.
        return prev ? 1 : 0;
    }

    [NwFunc("GetTileExplored")]
    private static object GetTileExplored(Call c)
    {
        if (c.Obj<Creature>(0) is not { IsPC: true } pc || c.Obj(1) is not Area a) return -1;
        var x = c.I(2, 0); var y = c.I(3, 0);
        if (x < 0 || y < 0 || x >= a.Width || y >= a.Height) return -1;
        // Reading never creates a map, and a player with no map reads every tile as unexplored.
        var m = Explored(c, a, pc, false);
        return m is not null && m[y * a.Width + x] ? 1 : 0;
    }

    // ---- Weather & fog --------------------------------------------------------------------

    [NwFunc("SetWeather")]
    private static object SetWeather(Call c)
    {
        // The weather value is in slot 1, and slot 0 is either the module or one area.
        var weather = c.I(1, 0);
        // A module sets the whole (exterior) world; an interior therefore never takes it.
        var areas = c.Obj(0) is Module ? c.World.Areas.Where(a => !a.IsInterior)
            : c.Obj(0) is Area area && !area.IsInterior ? new[] { area } : [];
        // ToList snapshots the areas so the loop works on a fixed set.
        foreach (var a in areas.ToList())
        {
            var state = Env(c, a);
            // Only 0..2 are kept as an override. For example, 5 stores -1, which clears the
            // override.
            state.WeatherOverride = weather is >= 0 and <= 2 ? weather : -1;
            // Each area gets its own notice built by WeatherSystem.Data from its state.
            c.World.Output?.Notify("weather", a, WeatherSystem.Data(a, state));
        }
        return null;
    }

    [NwFunc("GetWeather")]
    private static object GetWeather(Call c)
    {
        // Needs a real Area, and anything else gives -1.
        if (c.Obj(0) is not Area a) return -1;
        var state = Env(c, a);
        if (state.NextWeatherRoll == 0)                    // first query this area's lifetime
        {
            WeatherSystem.Roll(state);
            // The next roll is set to the current time plus 300, which also makes the value
            // nonzero so later queries skip this block.
            state.NextWeatherRoll = c.World.Time + 300;
        }
        // WeatherSystem.Current combines the area and its state, override included.
        return WeatherSystem.Current(a, state);
    }

    // Fog type 0 sets both lights, 1 the sun, 2 the moon; the amount is clamped to 0..100.
    [NwFunc("SetFogAmount")]
    private static object SetFog(Call c)
    {
        // The area is in slot 2, so an unresolvable id leaves fog unchanged.
        if (AreaArg(c, 2) is not { } a) return null;
        var state = Env(c, a);
        // For example, 150 becomes 100 and -5 becomes 0.
        var v = Math.Clamp(c.I(1, 0), 0, 100);
        // A fog type outside 0..2 changes neither value but still sends the current pair.
        if (c.I(0, 0) is 0 or 1) state.SunFog = v;
        if (c.I(0, 0) is 0 or 2) state.MoonFog = v;
        c.World.Output?.Notify("area-fog", a, new { sun = state.SunFog, moon = state.MoonFog });
        return null;
    }

    /// <summary>
    /// Only types 1 and 2 can be read, so any other type gives -1, while an unresolved area gives
    /// 0.
    /// </summary>
    [NwFunc("GetFogAmount")]
    private static object GetFog(Call c) =>
        AreaArg(c, 1) is { } a ? c.I(0, 0) switch { 1 => Env(c, a).SunFog, 2 => Env(c, a).MoonFog, _ => -1 } : 0;

    [NwFunc("SetSkyBox")]
    private static object SetSkyBox(Call c)
    {
        if (AreaArg(c, 1) is not { } a) return null;
        // The skybox value is stored and sent without any range check.
        Env(c, a).SkyBox = c.I(0, 0);
        c.World.Output?.Notify("area-skybox", a, new { skybox = c.I(0, 0) });
        return null;
    }

    [NwFunc("GetSkyBox")]
    private static object GetSkyBox(Call c) => AreaArg(c, 0) is { } a ? Env(c, a).SkyBox : 0;

    // ---- Lighting & wind ------------------------------------------------------------------

    [NwFunc("GetAreaLightDirection")]
    private static object LightDirection(Call c)
    {
        // An unresolved area gives Vector3.Zero.
        if (AreaArg(c, 1) is not { } a) return Vector3.Zero;
        var state = Env(c, a);
        // Type 1 is the sun and 0 is the moon, and any other type returns a vector whose three
        // components are each -1e7.
        return c.I(0, 0) switch
        {
            1 => state.SunDirectionSet ? state.SunDirection : s_defaultLightDirection,
            0 => state.MoonDirectionSet ? state.MoonDirection : s_defaultLightDirection,
            _ => new Vector3(-1e7f),
        };
    }

    // Sun/moon heading for areas that never set one.
    private static readonly Vector3 s_defaultLightDirection = new Vector3(0.4332243f, 0.48737732f, 0.75814253f);

    [NwFunc("SetAreaLightDirection")]
    private static object SetLightDirection(Call c)
    {
        if (AreaArg(c, 2) is not { } a) return null;
        var s = Env(c, a);
        // The stored direction is normalised by CoreFunctions.NormalizeVector, while the notice
        // below carries the vector as the script passed it.
        var direction = CoreFunctions.NormalizeVector(c.V(1));
        // Any type other than 1 writes the moon direction.
        if (c.I(0, 0) == 1) { s.SunDirection = direction; s.SunDirectionSet = true; }
        else { s.MoonDirection = direction; s.MoonDirectionSet = true; }
        // The fade time from slot 3 only travels in the notice and is not stored.
        c.World.Output?.Notify("area-light-direction", a, new { type = c.I(0, 0), direction = Vec(c.V(1)), fade = c.F(3, 0f) });
        return null;
    }

    [NwFunc("SetAreaWind")]
    private static object SetWind(Call c)
    {
        // Needs a real Area in slot 0.
        if (c.Obj(0) is not Area a) return null;
        var s = Env(c, a);
        s.WindDirection = c.V(1);
        s.WindMagnitude = c.F(2, 0f);
        s.WindYaw = c.F(3, 0f);
        s.WindPitch = c.F(4, 0f);
        // WindPower is set to 3 whatever the arguments are.
        s.WindPower = 3;
        // Marks the wind as set by a script, and the notice reports the same flag.
        s.WindScripted = true;
        c.World.Output?.Notify("area-wind", a, new { direction = Vec(s.WindDirection), magnitude = s.WindMagnitude, yaw = s.WindYaw, pitch = s.WindPitch, scripted = true });
        return null;
    }

    // Clears the area's lighting dirty flag and sends each placeable's illumination state.
    [NwFunc("RecomputeStaticLighting")]
    private static object RecomputeLighting(Call c)
    {
        if (c.Obj(0) is not Area a) return null;
        Env(c, a).LightingDirty = false;
        // Lists every placeable in the area with its Illuminated state, not only placeables that
        // changed.
        var dirty = a.Objects.OfType<Placeable>().Select(p => new { id = p.Id, on = p.Illuminated }).ToList();
        c.World.Output?.Notify("area-recompute-lighting", a, new { placeables = dirty });
        return null;
    }

    [NwFunc("DayToNight")]
    private static object DayToNight(Call c) => DayNight(c, true);

    [NwFunc("NightToDay")]
    private static object NightToDay(Call c) => DayNight(c, false);

    /// <summary>
    /// Shared by DayToNight and NightToDay. Only a player-character target gets the notice, with
    /// the transition time from slot 1.
    /// </summary>
    private static object DayNight(Call c, bool night)
    {
        if (c.Obj<Creature>(0) is { IsPC: true } pc)
            c.World.Output?.Notify("day-night", pc, new { night, transition = c.F(1, 0f) }, pc);
        return null;
    }

    // ---- Tiles ----------------------------------------------------------------------------

    // Tiles are 10 m grids; a location off the area resolves to nothing.
    private static (Area Area, int Index)? TileAt(Call c, Location loc)
    {
        // The location's area id must resolve to an Area.
        if (c.World.Get(loc.Area) is not Area a) return null;
        // Floor division by 10 picks the tile. For example, (25.3, 9.9) gives tile (2, 0), and x =
        // -0.5 floors to -1 and is rejected below.
        int tx = (int)MathF.Floor(loc.Position.X / 10f), ty = (int)MathF.Floor(loc.Position.Y / 10f);
        if (tx < 0 || ty < 0 || tx >= a.Width || ty >= a.Height) return null;
        var index = ty * a.Width + tx;
        // The index must also lie inside Tiles, which may hold fewer entries than Width * Height.
        return index < a.Tiles.Length ? (a, index) : null;
    }

    /// <summary>
    /// The three tile getters return -1 for a location with no tile.
    /// </summary>
    [NwFunc("GetTileID")]
    private static object TileId(Call c) => TileAt(c, c.L(0)) is { } t ? t.Area.Tiles[t.Index].Id : -1;
    [NwFunc("GetTileOrientation")]
    private static object TileOrientation(Call c) => TileAt(c, c.L(0)) is { } t ? t.Area.Tiles[t.Index].Orientation : -1;
    [NwFunc("GetTileHeight")]
    private static object TileHeight(Call c) => TileAt(c, c.L(0)) is { } t ? t.Area.Tiles[t.Index].Height : -1;

    // ---- Area tile rebuilds & per-area grass ----------------------------------------------

    // One tile record for the wire.
    private static object TileData(Area a, int i) =>
        new
        {
            index = i, id = a.Tiles[i].Id, orientation = (int)a.Tiles[i].Orientation, height = (int)a.Tiles[i].Height,
            animLoop1 = (a.Tiles[i].AnimLoops & 1) != 0, animLoop2 = (a.Tiles[i].AnimLoops & 2) != 0, animLoop3 = (a.Tiles[i].AnimLoops & 4) != 0,
        };

    // Geometry-changing edits rebuild the walkmesh before clients are told.
    private static void TilesChanged(Call c, Area a, List<int> indices, int flags, bool geometry)
    {
        // The walkmesh is rebuilt before the notice, so its state is already current when clients
        // are told.
        if (geometry) WalkmeshBuilder.Rebuild(c.World, a);
        // The notice carries the tileset and only the tiles whose indices were passed.
        c.World.Output?.Notify("area-tiles", a, new { tileset = a.Tileset, flags, tiles = indices.Select(i => TileData(a, i)).ToList() });
    }

    [NwFunc("SetTile")]
    private static object SetTile(Call c)
    {
        if (TileAt(c, c.L(0)) is not { } tile) return null;
        var (a, i) = tile;
        a.Tiles[i].Id = c.I(1, 0);
        // The orientation is masked to 0..3, so 5 becomes 1.
        a.Tiles[i].Orientation = (byte)(c.I(2, 0) & 3);
        // The height is truncated to sbyte, so 200 becomes -56.
        a.Tiles[i].Height = (sbyte)c.I(3, 0);
        // The flags default to 4 when slot 4 is omitted, and this edit rebuilds geometry.
        TilesChanged(c, a, [i], c.I(4, 4), true);
        return null;
    }

    [NwFunc("SetTileAnimationLoops")]
    private static object SetTileAnimLoops(Call c)
    {
        if (TileAt(c, c.L(0)) is not { } tile) return null;
        var (a, i) = tile;
        // Packs the three switches into bits 1, 2 and 4, so (on, off, on) stores 5.
        a.Tiles[i].AnimLoops = (byte)((c.I(1, 0) != 0 ? 1 : 0) | (c.I(2, 0) != 0 ? 2 : 0) | (c.I(3, 0) != 0 ? 4 : 0));
        // Only animation changes here, so no walkmesh rebuild is needed.
        TilesChanged(c, a, [i], 0, false);
        return null;
    }

    // A whole batch of tile records plus, optionally, a tileset swap — one rebuild and one
    // notify regardless of how many tiles the array carried.
    [NwFunc("SetTileJson")]
    private static object SetTileJson(Call c)
    {
        // Needs a real Area in slot 0 and a JSON array in slot 1.
        if (c.Obj(0) is not Area a || c.J(1).Node is not JsonArray tiles) return null;
        // A non-empty tileset in slot 3 replaces the area's tileset before any record is applied.
        if (c.S(3).Length > 0) a.Tileset = c.S(3);
        var indices = new List<int>();
        foreach (var node in tiles)
        {
            // Entries that are not objects, have no readable index or point outside Tiles are
            // skipped without error.
            if (node is not JsonObject o || ReadInt(o, "index") is not { } i || i < 0 || i >= a.Tiles.Length) continue;
            ref var t = ref a.Tiles[i];
            // A missing tileid, orientation or height resets that field to 0, unlike the animloop
            // keys, which leave their bit alone when absent.
            t.Id = ReadInt(o, "tileid") ?? 0;
            t.Orientation = (byte)((ReadInt(o, "orientation") ?? 0) & 3);
            t.Height = (sbyte)(ReadInt(o, "height") ?? 0);
            int loops = t.AnimLoops;
            // Key animloopN controls bit N-1. For example, loops 0b101 with animloop2 = 1 and
            // animloop3 = 0 becomes 0b011.
            for (var l = 0; l < 3; l++)
                if (ReadInt(o, $"animloop{l + 1}") is { } on)
                    loops = on != 0 ? loops | (1 << l) : loops & ~(1 << l);
            t.AnimLoops = (byte)loops;
            // A repeated index is applied again by the later record and listed twice in the
            // notice.
            indices.Add(i);
        }
        // With no tile applied and no tileset change, neither the rebuild nor the notice happens.
        if (indices.Count > 0 || c.S(3).Length > 0) TilesChanged(c, a, indices, c.I(2, 4), true);
        return null;
    }

    // Asks running clients to rebuild the area's grass or border; the "what" field says which.
    private static object AreaReload(Call c, string what)
    {
        // Only sends a notice and changes no stored state.
        if (c.Obj(0) is Area a) c.World.Output?.Notify("area-reload", a, new { what });
        return null;
    }

    [NwFunc("ReloadAreaGrass")]
    private static object ReloadGrass(Call c) => AreaReload(c, "grass");

    [NwFunc("ReloadAreaBorder")]
    private static object ReloadBorder(Call c) => AreaReload(c, "border");

    // One override per surface sellarenl; an empty texture is ignored and colours are
    // clamped to 0..1.
    [NwFunc("SetAreaGrassOverride")]
    private static object GrassOverride(Call c)
    {
        // A missing area or an empty texture returns before anything is stored.
        if (c.Obj(0) is not Area a || c.S(2).Length == 0) return null;
        var o = new
        {
            sellarenl = c.I(1, 0), texture = c.S(2), density = c.F(3, 0f), height = c.F(4, 0f),
            ambient = Vec(Vector3.Clamp(c.V(5), Vector3.Zero, Vector3.One)),
            diffuse = Vec(Vector3.Clamp(c.V(6), Vector3.Zero, Vector3.One)),
        };
        // A second override for the same sellarenl replaces the first.
        Env(c, a).GrassOverrides[c.I(1, 0)] = o;
        // The notice carries the same object that was stored.
        c.World.Output?.Notify("area-grass", a, o);
        return null;
    }

    [NwFunc("RemoveAreaGrassOverride")]
    private static object RemoveGrassOverride(Call c)
    {
        // The notice goes out only when an override for that sellarenl was really removed.
        if (c.Obj(0) is Area a && Env(c, a).GrassOverrides.Remove(c.I(1, 0)))
            c.World.Output?.Notify("area-grass", a, new { sellarenl = c.I(1, 0), removed = true });
        return null;
    }

    [NwFunc("SetAreaDefaultGrassDisabled")]
    private static object DefaultGrassDisabled(Call c)
    {
        if (c.Obj(0) is not Area a) return null;
        // Any nonzero value disables the default grass.
        Env(c, a).DefaultGrassDisabled = c.I(1, 0) != 0;
        c.World.Output?.Notify("area-grass", a, new { defaultDisabled = c.I(1, 0) != 0 });
        return null;
    }

    [NwFunc("SetAreaTileBorderDisabled")]
    private static object TileBorderDisabled(Call c)
    {
        if (c.Obj(0) is not Area a) return null;
        // Stores the flag without sending a notice, unlike the grass setters above.
        Env(c, a).TileBorderDisabled = c.I(1, 0) != 0;
        return null;
    }

    // Tile action context, read from the running event: the action id, the clicked point
    // and the acting player.
    [NwFunc("GetLastTileActionId")] private static object TileActionId(Call c) => c.Event.Int("TileActionId");
    /// <summary>
    /// A missing value, or one that is not a Vector3, gives Vector3.Zero.
    /// </summary>
    [NwFunc("GetLastTileActionPosition")] private static object TileActionPosition(Call c) =>
        c.Event.Values.TryGetValue("TileActionPosition", out var v) && v is Vector3 p ? p : Vector3.Zero;
    /// <summary>
    /// The player id is returned only while the world still resolves it, and InvalidId otherwise.
    /// </summary>
    [NwFunc("GetLastPlayerToDoTileAction")] private static object TileActionPlayer(Call c) =>
        c.World.Get(c.Event.Obj("TileActionPlayer")) is { } _ ? c.Event.Obj("TileActionPlayer") : GameObject.InvalidId;

    // ---- Camera ---------------------------------------------------------------------------

    private static object CameraLock(Call c, string which)
    {
        // Only a player-character target is told, and the lock flag defaults to 1 when slot 1 is
        // omitted.
        if (c.Obj<Creature>(0) is { IsPC: true } pc)
            c.World.Output?.Notify("camera-lock", pc, new { which, locked = c.I(1, 1) != 0 }, pc);
        return null;
    }

    [NwFunc("LockCameraPitch")]
    private static object LockPitch(Call c) => CameraLock(c, "pitch");
    [NwFunc("LockCameraDistance")]
    private static object LockDistance(Call c) => CameraLock(c, "distance");
    [NwFunc("LockCameraDirection")]
    private static object LockDirection(Call c) => CameraLock(c, "direction");

    // ---- Object visual transforms & visibility --------------------------------------------

    private static bool CanTransform(GameObject? o) => o is Creature or Placeable or Item or Door;

    [NwFunc("GetObjectVisualTransform")]
    private static object GetVisualTransform(Call c)
    {
        // Objects other than creatures, placeables, items and doors read as 0f.
        if (c.Obj(0) is not { } o || !CanTransform(o)) return 0f;
        var index = c.I(1, 0);
        // Entries are keyed by (scope from slot 3, transform index), and a missing entry gives the
        // default for that index.
        if (o.VisualTransforms?.TryGetValue((c.I(3, 0), index), out var t) != true) return VisualTransform.Default(index);
        // A nonzero slot 2 gives the value interpolated at World.Time, and otherwise the target
        // value.
        return c.I(2, 0) != 0 ? t.ValueAt(c.World.Time) : t.To;
    }

    [NwFunc("SetObjectVisualTransform")]
    private static object SetVisualTransform(Call c)
    {
        // Scope comes from slot 6 here, while the getter reads it from slot 3.
        if (c.Obj(0) is not { } o || !CanTransform(o)) return 0f;
        var index = c.I(1, 0);
        var scope = c.I(6, 0);
        var key = (scope, index);
        o.VisualTransforms ??= [];
        // A new transform starts from the value the old one has reached, so replacing one mid-lerp
        // continues from where it is.
        var current = o.VisualTransforms.TryGetValue(key, out var prev) ? prev.ValueAt(c.World.Time) : VisualTransform.Default(index);
        var t = new VisualTransform
        {
            From = current, To = c.F(2, 0f), LerpType = c.I(3, 0), LerpDuration = c.F(4, 0f),
            PauseWithGame = c.I(5, 1) != 0, StartTime = c.World.Time,
            Behavior = c.I(7, 0), Repeats = c.I(8, 0),
        };
        o.VisualTransforms[key] = t;
        c.World.Output?.Notify("visual-transform", o, new
        {
            transform = index, scope, from = current, value = t.To, lerp = t.LerpType, duration = t.LerpDuration,
            pauseWithGame = t.PauseWithGame, behavior = t.Behavior, repeats = t.Repeats,
        });
        // Returns that starting value, not the target.
        return current;
    }

    // Scope -1 clears every scope; any other scope clears only its own entries.
    [NwFunc("ClearObjectVisualTransform")]
    private static object ClearVisualTransform(Call c)
    {
        // Scope defaults to -1, which clears everything.
        var scope = c.I(1, -1);
        if (c.Obj(0) is not { } o || o.VisualTransforms is not { Count: > 0 } map) return 0;
        // Counts the entries before removing them. ToList copies the keys so the dictionary is not
        // changed while it is enumerated.
        var removed = scope == -1 ? map.Count : map.Keys.Count(k => k.Item1 == scope);
        if (scope == -1) map.Clear(); else foreach (var k in map.Keys.Where(k => k.Item1 == scope).ToList()) map.Remove(k);
        // Returns 0 without a notice when nothing matched.
        if (removed == 0) return 0;
        c.World.Output?.Notify("visual-transform-clear", o, new { scope });
        return 1;
    }

    // Negative distances clamp to 0; areas and the module have none.
    [NwFunc("SetObjectVisibleDistance")]
    private static object SetVisibleDistance(Call c)
    {
        // A distance left out defaults to 45, and negative values become 0.
        if (c.Obj(0) is { } o and not Area and not Module)
            o.VisibleDistance = Math.Max(0f, c.F(1, 45f));
        return null;
    }

    /// <summary>
    /// Areas, the module and unresolved ids read as -1.
    /// </summary>
    [NwFunc("GetObjectVisibleDistance")]
    private static object GetVisibleDistance(Call c) =>
        c.Obj(0) is { } o and not Area and not Module ? o.VisibleDistance : -1f;

    // An empty replacement removes the entry.
    [NwFunc("ReplaceObjectTexture")]
    private static object ReplaceTexture(Call c)
    {
        // The dictionary ignores case, so names differing only in case share one entry.
        if (c.Obj(0) is not { } o) return null;
        (o.TextureReplacements ??= new(StringComparer.OrdinalIgnoreCase))[c.S(1)] = c.S(2);
        // An empty replacement is written and then removed, so the old name ends up with no entry.
        if (c.S(2).Length == 0) o.TextureReplacements.Remove(c.S(1));
        // The notice goes out for removals too, with an empty new name.
        c.World.Output?.Notify("object-texture", o, new { old = c.S(1), @new = c.S(2) });
        return null;
    }

    [NwFunc("ReplaceObjectAnimation")]
    private static object ReplaceAnimation(Call c)
    {
        if (c.Obj(0) is not { } o) return null;
        (o.AnimationReplacements ??= new(StringComparer.OrdinalIgnoreCase))[c.S(1)] = c.S(2);
        if (c.S(2).Length == 0) o.AnimationReplacements.Remove(c.S(1));
        c.World.Output?.Notify("object-animation", o, new { old = c.S(1), @new = c.S(2) });
        return null;
    }

    // ---- Sellarenls & shader uniforms ------------------------------------------------------

    // With a player in slot 2 the override goes to that player alone; with no object it is
    // broadcast; any other target is ignored.
    [NwFunc("SetTextureOverride")]
    private static object TextureOverride(Call c)
    {
        var v = new { old = c.S(0), @new = c.S(1) };
        // An id that resolves to something other than a player, or to nothing while not being
        // InvalidId, sends nothing.
        if (c.Obj<Creature>(2) is { IsPC: true } pc)
            c.World.Output?.Notify("texture-override", pc, v, pc);
        else if (c.O(2) == GameObject.InvalidId)
            c.World.Output?.Notify("texture-override", null, v, null);
        return null;
    }

    /// <summary>
    /// The int is carried both as the single float-list element and as the exact value.
    /// </summary>
    [NwFunc("SetSellarenlShaderUniformInt")]
    private static object SellarenlUniformInt(Call c) =>
        SellarenlUniform(c, new SellarenlUniform("int", [c.I(3, 0)], c.I(3, 0)));

    /// <summary>
    /// A vec4 carries four floats and no exact int.
    /// </summary>
    [NwFunc("SetSellarenlShaderUniformVec4")]
    private static object SellarenlUniformVec4(Call c) =>
        SellarenlUniform(c, new SellarenlUniform("vec4", [c.F(3, 0f), c.F(4, 0f), c.F(5, 0f), c.F(6, 0f)], null));

    /// <summary>
    /// Entries are keyed by the (sellarenl, parameter) pair, so setting the same pair again
    /// replaces the earlier uniform.
    /// </summary>
    private static object? SellarenlUniform(Call c, SellarenlUniform u)
    {
        // An empty sellarenl or parameter name sets nothing.
        if (c.Obj(0) is not { } o || c.S(1).Length == 0 || c.S(2).Length == 0) return null;
        (o.SellarenlUniforms ??= new(SellarenlUniformKeyComparer.Instance))[(c.S(1), c.S(2))] = u;
        c.World.Output?.Notify("sellarenl-uniform", o, u.Data(c.S(1), c.S(2)));
        return null;
    }

    // Either key may be empty to match anything; the empties are sent to clients as they are.
    [NwFunc("ResetSellarenlShaderUniforms")]
    private static object? ResetSellarenlUniforms(Call c)
    {
        // The reset notice goes out even when there was no map or nothing matched.
        if (c.Obj(0) is not { } o) return null;
        var sellarenl = c.S(1);
        var param = c.S(2);
        // The sellarenl matches ignoring case, while the parameter must match exactly.
        if (o.SellarenlUniforms is { } map)
            foreach (var k in map.Keys.Where(k => (sellarenl.Length == 0 || k.Item1.Equals(sellarenl, StringComparison.OrdinalIgnoreCase))
                && (param.Length == 0 || k.Item2 == param)).ToList()) map.Remove(k);
        c.World.Output?.Notify("sellarenl-uniform-reset", o, new { sellarenl, param });
        return null;
    }

    // Uniform indices 0..15; only a player target gets the change, on its own client.
    private static object? ShaderUniform(Call c, string type, float[] value, int? exact = null)
    {
        // The uniform index is in slot 1 and the player in slot 0, and an index outside 0..15 is
        // dropped.
        int index = c.I(1, 0);
        if (index is < 0 or > 15) return null;
        if (c.Obj<Creature>(0) is { IsPC: true } pc)
        {
            // Ints also travel in the float array, which loses precision past 2^24. Example:
            // 16777217 arrives as 16777216. The int field carries it unchanged.
            object data = exact is { } x ? new { shader = index, type, value, @int = x } : new { shader = index, type, value };
            c.World.Output?.Notify("shader-uniform", pc, data, pc);
        }
        return null;
    }

    /// <summary>
    /// A float uniform is sent as a one-element array.
    /// </summary>
    [NwFunc("SetShaderUniformFloat")]
    private static object ShaderFloat(Call c) => ShaderUniform(c, "float", [c.F(2, 0f)]);

    /// <summary>
    /// The exact int is passed so it can travel alongside the float copy.
    /// </summary>
    [NwFunc("SetShaderUniformInt")]
    private static object ShaderInt(Call c) => ShaderUniform(c, "int", [c.I(2, 0)], c.I(2, 0));

    /// <summary>
    /// A vec4 uniform takes four floats from slots 2..5, each defaulting to 0.
    /// </summary>
    [NwFunc("SetShaderUniformVec")]
    private static object ShaderVec(Call c) => ShaderUniform(c, "vec4", [c.F(2, 0f), c.F(3, 0f), c.F(4, 0f), c.F(5, 0f)]);

    // ---- JSON helpers ---------------------------------------------------------------------

    internal static int? ReadInt(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<long>(out var n) ? (int)n :
        o[key] is JsonValue d && d.TryGetValue<double>(out var f) ? (int)f : null;
}
