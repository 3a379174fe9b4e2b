/*
 * Folds server messages about one area into a per-object mirror and turns the result into spawn,
 * appearance, update and notice messages for the client through the emit callback. Every handler
 * reaches objects through Get, which creates them on first sight and marks them touched. Flush
 * then sends touched objects that are complete: unspawned bodies get a full spawn, spawned ones
 * only what was marked dirty. Area resets all object and map state and despawns spawned bodies.
 * Tick and Predict move spawned objects between server updates and emit at once, and the driving
 * history lets a delayed server echo of a predicted move be ignored.
 */
using System.Numerics;
using static WelleDex.Net.Nwn.Messages.AreaMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateAddMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateAppearanceMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateDeleteMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateUpdateMessages;
using static WelleDex.Net.Nwn.Messages.InputMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdatePlayerinfoMessages;
using static WelleDex.Net.Nwn.Messages.MapPinMessages;
using static WelleDex.Net.Nwn.Messages.ModuleMessages;
using static WelleDex.Net.Nwn.Messages.NwnExternalTypes;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Bridge;

/// <summary>What the server says about the world, folded into the object
/// list the client tracks. Positions arrive as packed floats; facing as a
/// vector or a bearing depending on the message type.</summary>
public sealed class NwnWorldMirror
{
    /// <summary>
    /// Per-object record. Spawned and HasAppearance decide whether Flush spawns the object;
    /// AppearanceChanged and StateChanged are dirty marks that Flush sends and then clears.
    /// </summary>
    private sealed class Mirror(uint id, ObjectKind kind)
    {
        public readonly uint Id = id;
        public ObjectKind Kind = kind;
        public bool Spawned;           // ever sent to the client as a spawn
        public bool HasAppearance;     // server state seen; else bodies stay hidden
        public Vector3 Position;
        public float Facing;
        public string Name = "";
        public string Portrait = "";
        public Appearance Appearance = new();
        public readonly Dictionary<int, ItemVisual> Equipment = [];
        public ObjectFlags Flags;
        /// <summary>
        /// Defaults in use until CreatureUpdate brings a positive rate.
        /// </summary>
        public float WalkRate = 2.0f, RunRate = 4.0f;
        /// <summary>
        /// Set while a creature follows server waypoints. Tick advances it, and a server position,
        /// a prediction or reaching the end clears it.
        /// </summary>
        public NwnMover? Mover;
        public MovementMode Mode;
        public bool InCombat;
        public bool AppearanceChanged, StateChanged;
    }

    /// <summary>
    /// Server animation types read in CreatureUpdate; any other value means standing.
    /// </summary>
    private const ushort AnimWalk = 2;
    private const ushort AnimRun = 4;
    /// <summary>
    /// Door animation values, also used as the requested animation in DoorRequest.
    /// </summary>
    public const ushort DoorClosed = 22;
    public const ushort DoorOpen = 21;
    /// <summary>
    /// Item property name that DoorRequest does not use; Visual looks for it to give an item a
    /// light.
    /// </summary>
    private const int PropertyLight = 44;

    /// <summary>
    /// Keyed by server object id and emptied on every Area.
    /// </summary>
    private readonly Dictionary<uint, Mirror> _objects = [];
    /// <summary>
    /// Objects reached through Get since the last Flush; Flush looks at no other objects.
    /// </summary>
    private readonly HashSet<Mirror> _touched = [];   // saw messages this cycle
    /// <summary>
    /// Set by Control when the object has not spawned yet; Flush retries it once that object
    /// spawns.
    /// </summary>
    private uint? _pendingControl;                    // wanted before its spawn arrived
    /// <summary>
    /// Sent with every TimeMessage; ModuleInfo keeps it at least 1.
    /// </summary>
    private int _minutesPerHour = 2;

    private readonly INwnBridgeData _data;
    /// <summary>
    /// emit receives each outgoing message already serialized to bytes.
    /// </summary>
    public NwnWorldMirror(INwnBridgeData data, Action<byte[]> emit) { _data = data; _emit = emit; }

    public uint AreaId { get; private set; }
    /// <summary>
    /// Set by Control at once, even while the ControlObjectMessage is still pending.
    /// </summary>
    public uint Controlled { get; private set; }

    /// <summary>Synchronous engine movement can disagree with the delayed
    /// server echo. Recent predicted points are kept so their delayed
    /// reflection is treated as self-induced instead of as a conflicting
    /// server pose.</summary>
    public const float DriveTolerance = 0.6f;
    /// <summary>
    /// How many pre-prediction positions are kept for comparison with delayed server poses.
    /// </summary>
    private const int DrivenKept = 4;
    private bool _driving;
    private readonly Queue<Vector3> _driven = new();
    public bool Driving
    {
        get => _driving;
        // Any change of Driving clears the history, so points from an earlier drive cannot excuse
        // a later server pose.
        set { _driving = value; _driven.Clear(); }
    }
    /// <summary>
    /// Increased once per Area and sent in both LoadAreaMessage and the snapshot-ready notice, so
    /// the two can be matched.
    /// </summary>
    public uint LoadToken { get; private set; }
    /// <summary>The area's entry point.</summary>
    public Vector3 AreaStart { get; private set; }

    private readonly Action<byte[]> _emit;

    public void ModuleInfo(ModuleInfo info)
      => _minutesPerHour = Math.Max(1, (int)info.MinutesPerHour);

    public void Area(AreaClientArea a)
    {
        // Spawned bodies are despawned before the dictionary is cleared. Objects never spawned
        // were never announced, so they need no despawn.
        foreach (Mirror m in _objects.Values.Where(m => m.Spawned))
            _emit(new DespawnMessage { ObjectId = m.Id }.Write());
        _objects.Clear();
        _touched.Clear();
        AreaId = a.ObjectId;
        int width = a.Width, height = a.Height;
        _areaWidth = width; _areaHeight = height;
        _notes.Clear();
        foreach (MapNote note in a.MapNotes)
            _notes.Add((note.ObjectId, new AreaMapPin(note.ObjectId.ToString(), Text(note.Note), note.Position.X, note.Position.Y, false), note.Enabled));
        // One '0' per tile, row by row; an 8 by 6 area gives 48 characters.
        _explored = new string('0', a.Width * a.Height).ToCharArray();
        AreaStart = new Vector3(a.Location.X, a.Location.Y, a.Location.Z);
        // Pre-increment, so the first area loaded gets token 1.
        uint loadToken = ++LoadToken;
        AmbientSound sound = a.AmbientSound;
        // The name uses DisplayName when IsDisplayName is set, else the localized name. AnimLoops
        // packs the three tile loop flags into bits 0 to 2, so loops 1 and 3 give 1|4 = 5. Shadow
        // opacity is clamped to 0..100.
        _emit(new LoadAreaMessage
        {
            AreaId = a.ObjectId, LoadToken = loadToken, ResRef = a.Resref, Name = a.IsDisplayName ? a.DisplayName : Text(a.Name),
            Tileset = a.Tileset, Width = a.Width, Height = a.Height,
            Tiles = [.. a.Tiles.Select(t => new TileInfo
            {
                Id = t.Id, Orientation = (byte)t.Orientation, Height = (sbyte)t.Height,
                MainLight1 = t.MainLight1, MainLight2 = t.MainLight2,
                SourceLight1 = t.SourceLight1, SourceLight2 = t.SourceLight2,
                AnimLoops = (byte)((t.AnimLoop1 != 0 ? 1 : 0) | (t.AnimLoop2 != 0 ? 2 : 0) | (t.AnimLoop3 != 0 ? 4 : 0)),
            })],
            IsNight = a.IsNight, IsInterior = (a.Flags & AreaFlag.Interior) != 0,
            IsUnderground = (a.Flags & AreaFlag.Underground) != 0,
            IsNatural = (a.Flags & AreaFlag.Natural) != 0,
            SunAmbient = a.SunAmbientColor, SunDiffuse = a.SunDiffuseColor,
            SunFogColor = a.SunFogColor, MoonAmbient = a.MoonAmbientColor,
            MoonDiffuse = a.MoonDiffuseColor, MoonFogColor = a.MoonFogColor,
            SunFogAmount = a.SunFogAmount, MoonFogAmount = a.MoonFogAmount,
            SunShadows = a.SunShadows, MoonShadows = a.MoonShadows,
            FogClipDistance = a.FogClipDistance,
            SkyBox = a.Skybox.ToString(),
            MusicDay = sound.MusicDayTrack, MusicNight = sound.MusicNightTrack,
            MusicBattle = sound.BattleTrack,
            AmbientDay = sound.SoundDayTrack, AmbientNight = sound.SoundNightTrack,
            AmbientDayVolume = sound.DayVolume, AmbientNightVolume = sound.NightVolume,
            MusicDelay = sound.MusicDelay,
            DayNightCycle = a.UseDaynightCycle,
            ShadowOpacity = (byte)Math.Clamp((int)a.ShadowOpacity, 0, 100),
        }.Write());
        // Sends the area's hour with its dawn and dusk; Time later sends only the hour.
        _emit(new TimeMessage
        {
            Hour = a.Hour, MinutesPerHour = _minutesPerHour,
            DawnHour = a.Dawn, DuskHour = a.Dusk,
        }.Write());
        // Static placeables get an appearance at once, so the Flush below spawns them.
        foreach (var p in a.StaticPlaceables)
        {
            // Static placeables take only a type, pose and the Static flag, with no name.
            Mirror m = Get(p.ObjectId, ObjectKind.Placeable);
            m.Appearance = new Appearance { Type = p.Appearance };
            m.Position = V(p.Position);
            m.Facing = Facing(p.Orientation);
            m.Flags = ObjectFlags.Static;
            m.HasAppearance = true;
        }
        // Flushing here makes the static placeables' spawns go out before the snapshot-ready
        // notice.
        Flush();
        _emit(new NotifyMessage
        {
            Kind = "area-snapshot-ready", Subject = a.ObjectId,
            Json = System.Text.Json.JsonSerializer.Serialize(new AreaSnapshotReadyNotice(loadToken)),
        }.Write());
    }

    public void Time(ModuleTime t)
    {
        // Sent only when the message carries an hour.
        if (t.Hour is { } hour) _emit(new TimeMessage { Hour = hour, MinutesPerHour = _minutesPerHour }.Write());
    }

    /// <summary>
    /// One Flush follows all entries. An object that is added and given its appearance in the same
    /// list therefore goes out as a single spawn holding both.
    /// </summary>
    public void ObjectList(GameObjUpdateObjList list)
    {
        foreach (var entry in list.Entries)
            switch (entry)
            {
            // A creature add brings a pose but no appearance. HasAppearance stays false, so the
            // creature is not spawned until an appearance entry arrives.
            case GameObjUpdateObjListAddCreature c:
            {
                Mirror m = Get(c.ObjectId, ObjectKind.Creature);
                m.Position = V(c.Position);
                m.Facing = Facing(c.Orientation);
                m.Mode = MovementMode.Stand;
                m.StateChanged = true;
                break;
            }
            case GameObjUpdateObjListAddPlaceable p:
            {
                Mirror m = Get(p.ObjectId, ObjectKind.Placeable);
                // With OriginalName the localized string is used, otherwise StrName, or "" when
                // that is null.
                m.Name = p.OriginalName ? Text(p.LocName) : p.StrName ?? "";
                m.Appearance = new Appearance { Type = p.Appearance };
                // Useable placeables are also made Selectable; the light state maps to Activated.
                m.Flags = (p.Useable ? ObjectFlags.Useable | ObjectFlags.Selectable : 0)
                    | (p.Locked ? ObjectFlags.Locked : 0) | (p.Plot ? ObjectFlags.Plot : 0)
                    | (p.LightIsOn ? ObjectFlags.Activated : 0);
                // Runs after the flags are set, so the animation's bits are applied on top of
                // them.
                PlaceableAnim(m, p.Animation);
                m.HasAppearance = true;
                break;
            }
            case GameObjUpdateObjListAddDoor d:
            {
                Mirror m = Get(d.ObjectId, ObjectKind.Door);
                m.Name = d.OriginalName ? Text(d.LocName) : d.StrName ?? "";
                m.Appearance = new Appearance
                {
                    Type = (int)d.AppearanceType,
                    GenericDoorType = (int?)d.GenericType ?? 0,
                };
                // Doors are always Selectable; a clickable door is marked as a transition.
                m.Flags = ObjectFlags.Selectable | (d.Locked ? ObjectFlags.Locked : 0)
                    | (d.Plot ? ObjectFlags.Plot : 0) | (d.Clickable ? ObjectFlags.Transition : 0);
                DoorAnim(m, d.Anim);
                m.HasAppearance = true;
                break;
            }
            // An item on the ground shows as one equipment visual in slot 0, with its base item as
            // the type.
            case GameObjUpdateObjListAddItem it:
            {
                Mirror m = Get(it.ObjectId, ObjectKind.Item);
                m.Name = ItemName(it.Item);
                m.Appearance = new Appearance
                {
                    Type = (int)it.Item.BaseItemId,
                    Equipment = { Visual(0, it.Item) },
                };
                m.Flags = ObjectFlags.Selectable;
                m.HasAppearance = true;
                break;
            }
            case GameObjUpdateObjListAppearanceCreature a:
                CreatureAppearance(a);
                break;
            case GameObjUpdateObjListUpdateCreature u:
                CreatureUpdate(u);
                break;
            case GameObjUpdateObjListUpdateGeneric g:
                GenericUpdate(g);
                break;
            // Only player info that carries an automap update is used; any other player info is
            // skipped.
            case GameObjUpdateObjListPlayerInfo { Automap: { } map }:
                Explored(map);
                break;
            case ObjListDeleteGeneric or ObjListDeleteCreature or ObjListDeleteDoor or
                 ObjListDeletePlaceable or ObjListDeleteItem or ObjListDeleteTrigger or ObjListDeleteAOE:
                Delete(DeletedId(entry));
                break;
            }
        Flush();
    }

    private static uint DeletedId(object entry) => entry switch
    {
        ObjListDeleteGeneric d => d.ObjectId,
        ObjListDeleteCreature d => d.ObjectId,
        ObjListDeleteDoor d => d.ObjectId,
        ObjListDeletePlaceable d => d.ObjectId,
        ObjListDeleteItem d => d.ObjectId,
        ObjListDeleteTrigger d => d.ObjectId,
        ObjListDeleteAOE d => d.ObjectId,
        _ => 0,
    };

    /// <summary>
    /// Applies only the fields whose flags are set and leaves the rest as they were. The body part
    /// and colour arrays are replaced with zeroed arrays of 19 and 4 when their lengths differ.
    /// </summary>
    private void CreatureAppearance(GameObjUpdateObjListAppearanceCreature a)
    {
        Mirror m = Get(a.ObjectId, ObjectKind.Creature);
        var f = a.Flags;
        // True only when every bit of the given flag is set.
        bool Has(UpdateCreatureAppearanceFlags flag) => (f & flag) == flag;
        Appearance exercises = m.Appearance;
        if (exercises.BodyParts.Length != 19) exercises.BodyParts = new ushort[19];
        if (exercises.Colors.Length != 4) exercises.Colors = new byte[4];
        // First and last names are joined and trimmed, so a missing last name leaves just the
        // first. An unknown name type keeps the old name.
        if (Has(UpdateCreatureAppearanceFlags.Name) && a.Name?.Value is { } name)
            m.Name = name switch
            {
                OriginalCreatureName o => $"{Text(o.First)} {Text(o.Last)}".Trim(),
                DisplayCreatureName d => d.Name,
                _ => m.Name,
            };
        if (Has(UpdateCreatureAppearanceFlags.Race)) exercises.Type = a.Race;
        if (Has(UpdateCreatureAppearanceFlags.Phenotype)) exercises.Phenotype = a.Phenotype;
        if (Has(UpdateCreatureAppearanceFlags.Gender)) exercises.Gender = a.Gender;
        // Slot 0 holds the head; slots 1 to 18 come from part info through BodyPartFromNwn.
        if (Has(UpdateCreatureAppearanceFlags.HeadVariation)) exercises.BodyParts[0] = a.HeadVariation;
        if (Has(UpdateCreatureAppearanceFlags.TailVariation)) exercises.Tail = (int)a.TailVariation;
        if (Has(UpdateCreatureAppearanceFlags.WingVariation)) exercises.Wings = (int)a.WingVariation;
        if (Has(UpdateCreatureAppearanceFlags.SkinColor)) exercises.Colors[0] = a.SkinColor;
        if (Has(UpdateCreatureAppearanceFlags.HairColor)) exercises.Colors[1] = a.HairColor;
        if (Has(UpdateCreatureAppearanceFlags.Tattoo1)) exercises.Colors[2] = a.Tattoo1;
        if (Has(UpdateCreatureAppearanceFlags.Tattoo2)) exercises.Colors[3] = a.Tattoo2;
        // BodyParts[i + 1] takes server part BodyPartFromNwn[i], so BodyParts[1] comes from server
        // part 9 and BodyParts[18] from part 1.
        if (Has(UpdateCreatureAppearanceFlags.PartInfo) && a.PartInfo is { } parts)
            for (int i = 0; i < BodyPartFromNwn.Length; i++) exercises.BodyParts[i + 1] = parts.Parts[BodyPartFromNwn[i]];
        // Equipment changes are keyed by slot: an add replaces whatever the slot held and a delete
        // empties it.
        if (Has(UpdateCreatureAppearanceFlags.ItemInfo) && a.EquippedItems is { } items)
            foreach (var change in items)
                switch (change.Value)
                {
                case EquippedItemAdd add:
                    m.Equipment[(int)add.Slot] = Visual((int)add.Slot, add.Item);
                    break;
                case EquippedItemDelete del:
                    m.Equipment.Remove((int)del.Slot);
                    break;
                }
        // The visual list is rebuilt from every slot in slot order on each call, even without item
        // changes.
        exercises.Equipment = [.. m.Equipment.OrderBy(kv => kv.Key).Select(kv => kv.Value)];
        m.HasAppearance = true;
        m.AppearanceChanged = true;
    }

    /// <summary>
    /// Rates, pose, movement and combat for a creature. The controlled body is treated differently
    /// while driving, because the client moves it itself.
    /// </summary>
    private void CreatureUpdate(GameObjUpdateObjListUpdateCreature u)
    {
        Mirror m = Get(u.ObjectId, ObjectKind.Creature);
        // Rates come in thousandths, so 2500 becomes 2.5; a null or zero rate leaves the current
        // one.
        if (u.WalkRate is > 0) m.WalkRate = u.WalkRate.Value / 1000f;
        if (u.RunRate is > 0) m.RunRate = u.RunRate.Value / 1000f;
        // The server pose counts as our own echo when there is no position, or when it is within
        // DriveTolerance in X and Y of the current pose or a kept driven point. A driven point at
        // (10, 10) with the server at (10.3, 10.2) is 0.36 away, under 0.6, so it is ignored.
        if (Driving && u.ObjectId == Controlled && m.Spawned &&
            (u.Position is not { } replayed || _driven.Append(m.Position).Any(p =>
                Vector2.Distance(new Vector2(p.X, p.Y), new Vector2(replayed.X, replayed.Y))
                < DriveTolerance)))
        {
            // The only field the server can still authoritatively change is
            // who we are fighting. Never reinterpret its stale pose as
            // movement and never reset the Mover.
            if (u.InCombat is { } combat && combat != m.InCombat)
            { m.InCombat = combat; m.StateChanged = true; }
        }
        else
        {
        // A server position is authoritative and cancels any interpolation that is running.
        if (u.Position is { } p) { m.Position = V(p); m.Mover = null; }
        if (u.Orientation is { } o) m.Facing = Facing(o);
        if (u.AnimTypeData is { } anim)
        {
            // Any other animation type means standing.
            m.Mode = anim.AnimType switch { AnimWalk => MovementMode.Walk, AnimRun => MovementMode.Run, _ => MovementMode.Stand };
            // The mover starts from the current position, just replaced if the update had one, and
            // uses the run or walk rate that fits the mode.
            if (u.Waypoints is { NumWaypoints: > 0 } w && m.Mode != MovementMode.Stand)
            {
                float speed = m.Mode == MovementMode.Run ? m.RunRate : m.WalkRate;
                m.Mover = new NwnMover(m.Position,
                    [.. w.Waypoints.Select(wp => new Vector2(wp.Item1, wp.Item2))], speed);
            }
            else if (m.Mode == MovementMode.Stand) m.Mover = null;
        }
        if (u.InCombat is { } combat2) m.InCombat = combat2;
        if (u.PortraitId is { } pid) SetPortrait(m, PortraitResRef(pid, u.CustomPortrait));
        // Set whenever the update is applied, even with no field present.
        m.StateChanged = true;
        }
    }

    /// <summary>
    /// The message's object type picks the kind only when the object is new, because Get never
    /// changes an existing kind.
    /// </summary>
    private void GenericUpdate(GameObjUpdateObjListUpdateGeneric g)
    {
        Mirror m = Get(g.ObjectId, g.ObjectType switch
        {
            ObjectType.Item => ObjectKind.Item,
            ObjectType.Trigger => ObjectKind.Trigger,
            ObjectType.Placeable => ObjectKind.Placeable,
            ObjectType.Door => ObjectKind.Door,
            _ => ObjectKind.Other,
        });
        if (g.Position is { } p) m.Position = V(p);
        if (g.Orientation is { } o) m.Facing = Facing(o);
        // The name can be a localized string or plain text; any other value leaves the name as it
        // was.
        if (g.Name is NwnLocString loc) m.Name = Text(loc);
        else if (g.Name is string name) m.Name = name;
        if (g.Locked is { } locked) m.Flags = locked ? m.Flags | ObjectFlags.Locked : m.Flags & ~ObjectFlags.Locked;
        // Turning Useable off also clears Selectable, but only on placeables; doors stay
        // selectable.
        if (g.Useable is { } useable) m.Flags = useable ? m.Flags | ObjectFlags.Useable | ObjectFlags.Selectable
            : m.Flags & ~(ObjectFlags.Useable | (m.Kind == ObjectKind.Placeable ? ObjectFlags.Selectable : 0));
        // Animations affect only doors and placeables, each with its own mapping.
        if (g.Animation is { } anim && m.Kind == ObjectKind.Door) DoorAnim(m, anim);
        else if (g.Animation is { } anim2 && m.Kind == ObjectKind.Placeable) PlaceableAnim(m, anim2);
        if (g.PortraitId is { } pid) SetPortrait(m, PortraitResRef(pid, g.CustomPortrait));
        m.StateChanged = true;   // a door's new animation must reach the client
    }

    /// <summary>A door's animation sets its open state: the closed
    /// animation clears it, 72 marks it destroyed, anything else opens it.</summary>
    private static void DoorAnim(Mirror m, ushort anim)
      => m.Flags = anim switch
      {
          DoorClosed => m.Flags & ~ObjectFlags.Open,
          72 => m.Flags | ObjectFlags.Destroyed,
          _ => m.Flags | ObjectFlags.Open,
      };

    /// <summary>Placeable animations flip bits on the object: 73/74 set/clear
    /// Activated (the light), 75/76 open/closed, 72 the destroyed flag.</summary>
    private static void PlaceableAnim(Mirror m, ushort anim)
      => m.Flags = anim switch
      {
          73 => m.Flags | ObjectFlags.Activated,
          74 => m.Flags & ~ObjectFlags.Activated,
          75 => m.Flags | ObjectFlags.Open,
          76 => m.Flags & ~ObjectFlags.Open,
          72 => m.Flags | ObjectFlags.Destroyed,
          _ => m.Flags,
      };

    /// <summary>The door state change to ask the server for: close an open
    /// door, open a closed one. Null for anything that isn't a door we've
    /// seen, and for a plain use of an open clickable door.</summary>
    public InputChangeDoorState? DoorRequest(uint id, bool use = false)
        => _objects.TryGetValue(id, out Mirror? m) && m.Kind == ObjectKind.Door
            && !(use && (m.Flags & (ObjectFlags.Transition | ObjectFlags.Open)) == (ObjectFlags.Transition | ObjectFlags.Open))
            ? new() { Door = id, Animation = (m.Flags & ObjectFlags.Open) != 0 ? DoorClosed : DoorOpen }
            : null;

    /// <summary>The explored tiles of the current area, one character per
    /// tile.</summary>
    private char[] _explored = [];
    /// <summary>
    /// Used by Explored to turn tile coordinates into positions in _explored.
    /// </summary>
    private int _areaWidth, _areaHeight;
    private readonly List<(uint Id, AreaMapPin Pin, bool Enabled)> _notes = [];
    /// <summary>
    /// Built fresh on each read from the notes that are enabled.
    /// </summary>
    private AreaMapPin[] Pins => [.. _notes.Where(n => n.Enabled).Select(n => n.Pin)];

    /// <summary>
    /// Handles the three automap forms: a full bitstream, explore-all without tiles, or a list of
    /// single tiles.
    /// </summary>
    private void Explored(AutoMapUpdate map)
    {
        // Tile i is bit i % 8 of byte i / 8, lowest bit first, so tile 10 is bit 2 of byte 1.
        // Tiles past the end of the bytes count as unexplored. Nothing happens before an area is
        // loaded.
        if (map.Bitstream && map.RawBytes is { } bits && _explored.Length > 0)
        {
            // A bit per tile, set means seen.
            for (int i = 0; i < _explored.Length; i++)
                _explored[i] = (i / 8 < bits.Length && ((bits[i / 8] >> (i % 8)) & 1) != 0) ? '1' : '0';
            // The whole string is sent together with the enabled pins.
            Notify("area-map", new AreaMapNotice(AreaId, new string(_explored), Pins));
        }
        else if (map.ExploreAll && map.TileCoords.Count == 0)
        {
            // Every tile is marked explored, and a single notice stands for the whole area.
            Array.Fill(_explored, '1');
            Notify("map-explored", new MapExploredNotice(AreaId, true));
        }
        else
        {
            // With ExploreAll each tuple is (x, y) and the tile is always explored; otherwise it
            // is (flag, x, y) and the flag says explored or not.
            foreach (System.Runtime.CompilerServices.ITuple t in map.TileCoords)   // (shouldIncrement, tileX, tileY)
            {
                TileExploredNotice notice = map.ExploreAll
                    ? new TileExploredNotice(AreaId, (byte)t[0], (byte)t[1], true)
                    : new TileExploredNotice(AreaId, (byte)t[1], (byte)t[2], (bool)t[0]);
                // keep the whole-area string current
                int i = notice.Y * _areaWidth + notice.X;
                // Checking X against the width keeps an overlong X from landing in the next row.
                // With width 8, tile (3, 2) is index 19.
                if (notice.X < _areaWidth && i < _explored.Length)
                    _explored[i] = notice.Explored ? '1' : '0';
                // The notice is sent even when the tile falls outside the stored string.
                Notify("tile-explored", notice);
            }
        }
    }

    /// <summary>Re-sends the map whenever a pin actually changes.</summary>
    public void MapPin(MapPinPinEnabled m)
    {
        int pinAt = _notes.FindIndex(n => n.Id == m.MapPin);
        // Unknown pins, and pins already in the requested state, cause no resend.
        if (pinAt < 0 || _notes[pinAt].Enabled == m.Enabled) return;
        // The tuple is copied with the new state and written back in place of the old element.
        _notes[pinAt] = _notes[pinAt] with { Enabled = m.Enabled };
        SendMap();
    }

    /// <summary>Sends the explored tiles together with the enabled pins.</summary>
    public void SendMap() => _emit(new NotifyMessage
    { Kind = "area-map", Subject = AreaId,
      Json = System.Text.Json.JsonSerializer.Serialize(new AreaMapNotice(AreaId, new string(_explored), Pins)) }.Write());
    private void Delete(uint id)
    {
        // Unknown ids, including the 0 from DeletedId, end here.
        if (!_objects.Remove(id, out Mirror? m)) return;
        // Taken out of the touched set so the next Flush cannot spawn or update an object that was
        // deleted.
        _touched.Remove(m);
        // A destroyed object's despawn is marked as a decaying corpse.
        if (m.Spawned)
            _emit(new DespawnMessage { ObjectId = id, DecayingCorpse = (m.Flags & ObjectFlags.Destroyed) != 0 }.Write());
    }

    /// <summary>Rewire the embodiment: emit if it's already here, else
    /// ride along with the next flush that spawns it.</summary>
    public void Control(uint objectId)
    {
        Controlled = objectId;
        // Only a spawned body can be controlled now; otherwise the request waits for Flush.
        if (_objects.TryGetValue(objectId, out Mirror? m) && m.Spawned)
        { _emit(new ControlObjectMessage { ObjectId = objectId }.Write()); _pendingControl = null; }
        else _pendingControl = objectId;
    }

    /// <summary>The object's display name as the server has it.</summary>
    public string NameOf(uint id) => _objects.TryGetValue(id, out Mirror? m) ? m.Name : "";

    /// <summary>Announce a portrait change for bodies already spawned.</summary>
    private void SetPortrait(Mirror m, string portrait)
    {
        // An unchanged portrait sends nothing.
        if (m.Portrait == portrait) return;
        m.Portrait = portrait;
        // Bodies not yet spawned get the portrait inside their SpawnMessage instead.
        if (m.Spawned) _emit(new NotifyMessage { Kind = "object-portrait", Subject = m.Id,
            Json = System.Text.Json.JsonSerializer.Serialize(new { portrait }) }.Write());
    }

    /// <summary>Ids below 65534 make "po_" + the lowercased BaseResRef from
    /// the portraits table; higher ids use the custom portrait.</summary>
    private string PortraitResRef(ushort id, string? custom)
        => PortraitResRef(_data, id, custom);

    /// <summary>The same lookup, free-standing so callers outside the
    /// mirror render the same ids the wire carries.</summary>
    public static string PortraitResRef(INwnBridgeData data, ushort id, string? custom)
      => id switch
      {
          < 65534 => data.TwoDA("portraits", id, "BaseResRef") is { Length: > 0 } baseResRef
              ? "po_" + baseResRef.ToLowerInvariant() : "",
          _ => custom ?? "",
      };

    /// <summary>A mirrored body's appearance, once the server has sent it.</summary>
    public Appearance? AppearanceOf(uint id)
      => _objects.TryGetValue(id, out Mirror? m) && m.HasAppearance ? m.Appearance : null;

    /// <summary>Current replicated flags for an object, 0 when the mirror
    /// doesn't know it.</summary>
    public ObjectFlags FlagsOf(uint id)
      => _objects.TryGetValue(id, out Mirror? m) ? m.Flags : 0;

    /// <summary>Set flags under a mask and mark the object state-dirty so
    /// the next flush re-announces it.</summary>
    public void SetFlags(uint id, ObjectFlags value, ObjectFlags mask)
    {
        // An unknown id becomes a new creature entry without an appearance. The change goes out at
        // the next Flush, which only Area and ObjectList run.
        Mirror m = Get(id, ObjectKind.Creature);
        // & binds tighter than |, so bits outside the mask come from the old flags and bits inside
        // it from value. Old 0b0110, mask 0b0011 and value 0b0001 give 0b0101.
        ObjectFlags f = m.Flags & ~mask | (value & mask);
        if (f == m.Flags) return;
        m.Flags = f;
        m.StateChanged = true;
    }

    /// <summary>What kind of object the mirror has for an id, if any.</summary>
    public ObjectKind? KindOf(uint id) => _objects.TryGetValue(id, out Mirror? m) ? m.Kind : null;

    /// <summary>Where the mirror currently thinks a spawned object is and
    /// how fast it moves.</summary>
    public bool TryPose(uint id, out Vector3 position, out float facing, out float walkRate, out float runRate)
    {
        // Unspawned objects report no pose, because the client has no body for them.
        if (_objects.TryGetValue(id, out Mirror? m) && m.Spawned)
        { position = m.Position; facing = m.Facing; walkRate = m.WalkRate; runRate = m.RunRate; return true; }
        position = default; facing = 0; walkRate = 0; runRate = 0;
        return false;
    }

    /// <summary>Take a movement the client already carried out as the
    /// mirror's pose: the server's own update for it arrives late, so the
    /// pose is set and the Mover dropped.</summary>
    public void Predict(uint id, Vector3 position, float facing, MovementMode mode)
    {
        // Only spawned objects are predicted.
        if (!_objects.TryGetValue(id, out Mirror? m) || !m.Spawned) return;
        if (Driving && id == Controlled)
        {
            // The pose from before the prediction is stored, since the server may still echo it
            // later; only the last DrivenKept points are kept.
            _driven.Enqueue(m.Position);
            while (_driven.Count > DrivenKept) _driven.Dequeue();
        }
        // The update goes out right away instead of waiting for Flush.
        m.Position = position; m.Facing = facing; m.Mode = mode; m.Mover = null;
        _emit(UpdateFor(m).Write());
    }

    /// <summary>Ease every mover along its path; the update for this step
    /// goes out now.</summary>
    public void Tick(float seconds)
    {
        // Only spawned objects with a mover move, and each step is emitted as it happens.
        foreach (Mirror m in _objects.Values)
            if (m.Mover is { } mv && m.Spawned)
            {
                mv.Advance(seconds);
                m.Position = mv.Position;
                if (mv.Facing is { } f) m.Facing = f;
                // A finished path drops back to standing, so the update sent next carries speed 0.
                if (mv.Done) { m.Mover = null; m.Mode = MovementMode.Stand; }
                _emit(UpdateFor(m).Write());
            }
    }

    /// <summary>Emit what changed this transaction; unspawned objects
    /// wait until we've seen both them and their appearance.</summary>
    private void Flush()
    {
        // Newly complete objects are spawned; spawned ones send only the parts marked dirty.
        foreach (Mirror m in _touched)
        {
            if (!m.Spawned)
            {
                // Triggers and other kinds never spawn, and neither does any object still lacking
                // an appearance.
                if (!m.HasAppearance || m.Kind is ObjectKind.Trigger or ObjectKind.Other) continue;
                _emit(new SpawnMessage
                {
                    ObjectId = m.Id, Kind = m.Kind, Name = m.Name,
                    Position = m.Position, Facing = m.Facing,
                    Flags = m.Flags | (m.Kind == ObjectKind.Creature ? ObjectFlags.Selectable : 0),
                    Appearance = m.Appearance, WalkSpeed = m.WalkRate, RunSpeed = m.RunRate,
                    Portrait = m.Portrait,
                }.Write());
                m.Spawned = true;
                // A spawn already carries the full appearance and state, so both dirty marks are
                // cleared.
                m.StateChanged = m.AppearanceChanged = false;
                // A control request that was waiting for this body is sent now that it exists.
                if (_pendingControl == m.Id) Control(m.Id);
                continue;
            }
            if (m.AppearanceChanged) _emit(new AppearanceMessage { ObjectId = m.Id, Appearance = m.Appearance }.Write());
            if (m.StateChanged) _emit(UpdateFor(m).Write());
            m.StateChanged = m.AppearanceChanged = false;
        }
        // Objects held back here are touched again by their next message and tried again then.
        _touched.Clear();
    }

    /// <summary>
    /// Speed is the run rate, the walk rate or 0 according to the mode; creatures get Selectable as
    /// in the spawn.
    /// </summary>
    private UpdateMessage UpdateFor(Mirror m) => new()
    {
        ObjectId = m.Id, Position = m.Position, Facing = m.Facing,
        Speed = m.Mode == MovementMode.Run ? m.RunRate : m.Mode == MovementMode.Walk ? m.WalkRate : 0,
        Mode = m.Mode,
        Flags = m.Flags | (m.Kind == ObjectKind.Creature ? ObjectFlags.Selectable : 0),
        InCombat = m.InCombat,
    };

    /// <summary>
    /// The kind is used only when the object is created. Every call marks the object touched for
    /// the next Flush.
    /// </summary>
    private Mirror Get(uint id, ObjectKind kind)
    {
        if (!_objects.TryGetValue(id, out Mirror? m)) _objects[id] = m = new(id, kind);
        _touched.Add(m);
        return m;
    }

    private static Vector3 V((float X, float Y, float Z) v) => new(v.X, v.Y, v.Z);
    // atan2(Y, X): yaw, counterclockwise from the X axis.
    private static float Facing((float X, float Y, float Z) v) => MathF.Atan2(v.Y, v.X);

    /// <summary>
    /// The angle is folded into -π..π. A bearing of 270 degrees plus the quarter turn is 360
    /// degrees, which becomes 0.
    /// </summary>
    private static float Wrap(float radians) => MathF.IEEERemainder(radians, MathF.Tau);

    // A full orientation is a direction vector; otherwise a bearing in
    // degrees, turned a quarter so it matches the vector convention.
    private static float Facing(OrientationUpdate o) => o.Full
        ? MathF.Atan2(o.Oy ?? 0f, o.Ox ?? 1f)
        : Wrap(((o.Bearing ?? 0f) + 90f) * MathF.PI / 180f);

    /// <summary>
    /// Index of the robe in the server's part list; it is stored in ArmorParts[19].
    /// </summary>
    private const int NwnRobe = 18;

    private ItemVisual Visual(int slot, ItemAppearanceAndProps item)
    {
        // Defaults of 3 model parts, 6 colours and 20 armor parts cover item models that carry
        // only some of them.
        var v = new ItemVisual { Slot = slot, BaseItem = (int)item.BaseItemId, ModelParts = new ushort[3], Colors = new byte[6], ArmorParts = new ushort[20] };
        switch (item.ModelData?.Value)
        {
        case SimpleModel s: v.ModelParts[0] = s.Part1; break;
        // Only the first six palette entries are kept.
        case LayeredModel l: v.ModelParts[0] = l.Part1; v.Colors = [.. l.Palette.Take(6)]; break;
        case CompositeModel c: v.ModelParts = [c.Part1, c.Part2, c.Part3]; break;
        case ArmorModel a:
            v.Colors = [.. a.Palette.Take(6)];
            // Armor parts use the same mapping as body parts, so ArmorParts[1..18] match
            // BodyParts[1..18].
            for (int i = 0; i < BodyPartFromNwn.Length; i++) v.ArmorParts[i + 1] = a.Parts[BodyPartFromNwn[i]];
            v.ArmorParts[19] = a.Parts[NwnRobe];
            break;
        }
        // the light property gives the item a colored light
        ItemPropertyEntry? light = item.Properties.FirstOrDefault(p => p.Name == PropertyLight && p.Param1 < 255);
        // Only the first light property whose Param1 is under 255 counts; its level is clamped to
        // 0..254.
        if (light is { } lp)
        { v.LightColor = lp.Param1; v.LightLevel = (byte)Math.Clamp((int)lp.CostTableValue, 0, 254); }
        return v;
    }

    /// <summary>
    /// An unknown name type, or none at all, gives an empty name.
    /// </summary>
    private string ItemName(ItemAppearanceAndProps item) => item.Name?.Value switch
    {
        OriginalItemName o => Text(o.Name),
        DisplayItemName d => d.Name,
        _ => "",
    };

    /// <summary>
    /// A string reference is looked up with its gender through the bridge data; otherwise the
    /// inline text is used.
    /// </summary>
    private string Text(NwnLocString? s) => s is null ? "" : s.Value.IsStrRef ? _data.Text(s.Value.StrRef, s.Value.Gender) : s.Value.Text!;

    /// <summary>
    /// Map notices use the current area as their subject.
    /// </summary>
    private void Notify(string kind, object payload) => _emit(new NotifyMessage { Kind = kind, Subject = AreaId,
        Json = System.Text.Json.JsonSerializer.Serialize(payload) }.Write());

    /// <summary>Where each of our body parts 1-18 is found in the server's
    /// part list.</summary>
    private static readonly int[] BodyPartFromNwn =
        [9, 7, 6, 8, 14, 15, 12, 13, 10, 11, 16, 17, 5, 4, 2, 3, 0, 1];
}
