/*
 * Keeps the simulation's shared state: a registry mapping numeric ids to game objects with a
 * case-insensitive tag index, the loaded areas, a timer queue ordered by due time and sequence
 * number, and a list of systems found by reflection. LoadModule reads the module record, loads its
 * areas, queues creature spawns and runs the load event. Each Step then moves creatures and checks
 * triggers, drains due timers and script events, runs queued spawns, heartbeats, every system's
 * Step and finally action queues. Objects enter through Register and AddToArea and leave through
 * RemoveFromArea or Destroy, which raise the events the host listens to. GameTime, which includes
 * skipped time, is the clock that timers and heartbeats compare against.
 */
using System.Text.Json.Serialization;
using System.Diagnostics;
using System.Numerics;
using WelleDex.Aurora;
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Models;
using WelleDex.Aurora.Resources;
using WelleDex.Game.Areas;
using WelleDex.Game.Inventory;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Nwnx.Plugins;
using WelleDex.Game.Objects;
using WelleDex.Game.Players;
using WelleDex.Game.Requests;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting;
using WelleDex.Game.Society;
using WelleDex.Game.WorldObjects;

namespace WelleDex.Game;

/// <summary>World state: registered objects, areas, timers and the per-step simulation.</summary>
public sealed class World
{
    public int PauseState;
    public bool IsPaused => PauseState != 0;
    public string? PendingModule;
    public GuiEvent LastGuiEvent;
    public TargetSelection LastTarget;
    public const float HeartbeatInterval = 6f;

    public ResMan Resources { get; }
    public ModelCache Models { get; }
    public CreatureFactory Creatures { get; }
    public ItemFactory Items { get; }
    public Module Module { get; } = new();
    public readonly List<Area> Areas = [];
    public double Time { get; private set; }
    /// <summary>Time as the scripts see it. SkipTime banks an offset so timed
    /// things finish early.</summary>
    public double GameTime => Time + _skipped;
    /// <summary>
    /// Only GameTime adds this in; Time itself has a private setter and is advanced in Step.
    /// </summary>
    private double _skipped;
    /// <summary>
    /// Zero and negative values are ignored, so the offset only grows and GameTime never runs
    /// backward; for example with Time 100 and 30 skipped, GameTime is 130 and a timer due at 120
    /// becomes due at the next drain.
    /// </summary>
    public void SkipTime(double seconds) { if (seconds > 0) _skipped += seconds; }
    public ScriptHost? Scripts { get; private set; }
    public AreaLoader? Loader { get; private set; }
    public IWorldOutput? Output;
    /// <summary>Handed to the area loader; fires as each object is loaded.</summary>
    public Action<GameObject, GffStruct>? ObjectLoaded;
    /// <summary>Lets the host take over an area entry; returning true skips the normal placement.</summary>
    public Func<GameObject, Area, Vector3, float, bool, bool, bool>? DeferAreaEntry;

    public event Action<GameObject>? ObjectChanged;
    public event Action<GameObject>? ObjectRemoved;
    public event Action<GameObject>? ObjectAdded;
    public int GameDifficulty = 1;
    /// <summary>
    /// Keyed by talk-table string number; an entry here is returned by TlkStringOverridden in place
    /// of the resource text, and the number is cast to uint only for the fallback lookup.
    /// </summary>
    public readonly Dictionary<int, string> TlkOverrides = [];
    /// <summary>A talk-table string, with script overrides taking precedence.</summary>
    public string TlkStringOverridden(int strref)
        => TlkOverrides.TryGetValue(strref, out var text) ? text : Resources.TlkString((uint)strref);

    /// <summary>
    /// Scans every registered object on each enumeration and orders by id, so player order is
    /// stable between calls.
    /// </summary>
    public IEnumerable<Creature> ConnectedPCs
        => AllObjects.OfType<Creature>().Where(c => c.IsPC && !c.IsDestroyed).OrderBy(c => c.Id);

    public void NotifyAllPlayers(string kind, object data)
    {
        // ToList takes a snapshot first, so registry changes made while a notification is
        // delivered do not disturb the enumeration.
        foreach (var pc in ConnectedPCs.ToList()) Output?.Notify(kind, pc, data, pc);
    }

    /// <summary>
    /// Objects stay in this map until Destroy removes them at its very end; Get hides ones already
    /// flagged destroyed.
    /// </summary>
    private readonly Dictionary<uint, GameObject> _objects = [];
    private readonly Dictionary<string, List<GameObject>> _byTag = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts at 1 and only counts up, so id 0 means not yet registered and ids are not handed out
    /// twice within a run.
    /// </summary>
    private uint _nextId = 1;
    /// <summary>
    /// Internal access lets snapshot restore put the counter back together with the restored
    /// objects.
    /// </summary>
    internal uint NextObjectId { get => _nextId; set => _nextId = value; }
    public readonly List<IWorldSystem> Systems = [];

    public readonly GameClock Clock = new();
    [JsonInclude]
    public readonly FactionTable Factions = new();
    private readonly List<Creature> _spawnQueue = [];
    // the bool marks timers that are carried into a snapshot
    private readonly PriorityQueue<(Action Fire, bool Persist), (double Time, long Seq)> _timers = new();
    /// <summary>
    /// Internal so snapshot code can save and restore the counter alongside the persistent timers.
    /// </summary>
    internal long TimerSequence { get => _timerSeq; set => _timerSeq = value; }
    private long _timerSeq;

    /// <summary>Persistent timers in firing order.</summary>
    internal IEnumerable<(Action, double, long)> PendingTimers
        => _timers.UnorderedItems.Where(x => x.Element.Persist)
            .Select(x => (x.Element.Fire, x.Priority.Time, x.Priority.Seq))
            .OrderBy(x => x.Item2).ThenBy(x => x.Item3);

    /// <summary>
    /// Takes the same action, time and sequence triples that PendingTimers yields in firing order;
    /// timers already queued, persistent or not, are discarded, and every restored entry is marked
    /// persistent so it is kept by the next snapshot too.
    /// </summary>
    internal void ReplaceTimers(IEnumerable<(Action, double, long)> timers)
    {
        _timers.Clear();
        foreach (var (fire, time, seq) in timers) _timers.Enqueue((fire, true), (time, seq));
    }

    /// <summary>
    /// Rebuilds only the id map, keying each object by the id it already has; the id counter is
    /// left to NextObjectId.
    /// </summary>
    internal void ReplaceObjects(IEnumerable<GameObject> registered)
    {
        _objects.Clear();
        foreach (var o in registered) _objects[o.Id] = o;
    }

    /// <summary>
    /// Reference equality matters: a different instance carrying the same id counts as
    /// unregistered.
    /// </summary>
    internal bool IsRegistered(GameObject o)
        => o.Id != 0 && _objects.TryGetValue(o.Id, out var known) && ReferenceEquals(known, o);

    public World(ResMan resources)
    {
        Resources = resources;
        Models = new ModelCache(resources);
        Creatures = new CreatureFactory(this);
        Items = new ItemFactory(this);
        // Every concrete IWorldSystem in this assembly with a constructor taking a World is
        // created here, once per World; a system lacking that constructor is skipped without
        // error.
        foreach (var type in typeof(World).Assembly.GetTypes())
            if (typeof(IWorldSystem).IsAssignableFrom(type) && !type.IsAbstract && type.GetConstructor(new[] { typeof(World) }) != null)
                Systems.Add((IWorldSystem)Activator.CreateInstance(type, this)!);
        // Step runs systems in this list order; List.Sort is not stable, so systems sharing an
        // Order value have no guaranteed order between them.
        Systems.Sort((a, b) => a.Order.CompareTo(b.Order));
    }

    /// <summary>
    /// First throws when no system of that type was created.
    /// </summary>
    public T System<T>() where T : IWorldSystem => Systems.OfType<T>().First();

    /// <summary>
    /// Until this runs Scripts is null, so RunEvent returns 0 after the area entry bookkeeping,
    /// heartbeats are skipped and RunDueEvents only fires timers.
    /// </summary>
    public void EnableScripts(NssDefinitions? definitions = null)
        => Scripts = new ScriptHost(this, definitions ?? ScriptHost.LoadDefinitions(Resources));

    public void Register(GameObject o)
    {
        // Already-registered objects keep their id, so calling Register again, as AddToArea does
        // on every placement, changes nothing.
        if (o.Id != 0) return;
        o.Id = _nextId++;
        _objects[o.Id] = o;
        IndexTag(o);
    }

    private void IndexTag(GameObject o)
    {
        // Objects with an empty tag are not indexed, so ByTag never returns them.
        if (string.IsNullOrEmpty(o.Tag)) return;
        if (!_byTag.TryGetValue(o.Tag, out var list)) _byTag[o.Tag] = list = [];
        list.Add(o);
    }

    public void SetTag(GameObject o, string tag)
    {
        // The object leaves its old tag's list before the tag changes; otherwise it would be found
        // under both tags.
        if (_byTag.TryGetValue(o.Tag, out var list)) list.Remove(o);
        o.Tag = tag;
        IndexTag(o);
    }

    public GameObject? Get(uint id) => _objects.TryGetValue(id, out var o) && !o.IsDestroyed ? o : null;
    public T? Get<T>(uint id) where T : GameObject => Get(id) as T;
    public IEnumerable<GameObject> AllObjects => _objects.Values;

    /// <summary>
    /// Returns a new list each time, so callers may hold it while objects are added or destroyed.
    /// </summary>
    public IReadOnlyList<GameObject> ByTag(string tag)
        => _byTag.TryGetValue(tag, out var list) ? list.Where(o => !o.IsDestroyed).ToList() : Array.Empty<GameObject>();

    public void LoadModule()
    {
        // Loading fails outright when the module record is missing, whereas a missing area is only
        // logged below.
        var ifo = Resources.ReadGff("module", 2014) ?? throw new FileNotFoundException("module.ifo");
        Module.Ifo = ifo;
        Module.Name = ifo.GetLocString("Mod_Name");
        Module.Tag = ifo.GetString("Mod_Tag", "");
        Module.EntryArea = ifo.GetString("Mod_Entry_Area", "");
        Module.EntryPosition = new Vector3(ifo.GetFloat("Mod_Entry_X", 0), ifo.GetFloat("Mod_Entry_Y", 0), ifo.GetFloat("Mod_Entry_Z", 0));
        Module.EntryDirection = new Vector3(ifo.GetFloat("Mod_Entry_Dir_X", 0), ifo.GetFloat("Mod_Entry_Dir_Y", 0), 0);
        // Only Mod_On fields holding string values are kept as event scripts.
        foreach (var entry in ifo.Fields)
            if (entry.Label.StartsWith("Mod_On", StringComparison.Ordinal) && entry.Value is string script)
                Module.Scripts[entry.Label] = script;
        Module.Locals.LoadFrom(ifo);
        Register(Module);
        Clock.Load(ifo);
        Factions.Load(Resources);
        // The loader gets the ObjectLoaded delegate as it is at this moment; assigning
        // ObjectLoaded after LoadModule does not reach this loader.
        Loader = new AreaLoader(this) { Loaded = ObjectLoaded };
        foreach (var areaEntry in ifo.GetList("Mod_Area_list"))
        {
            var name = areaEntry.GetString("Area_Name", "");
            // Only FileNotFoundException is caught, so a missing area file is skipped while any
            // other load error aborts LoadModule.
            try
            {
                Areas.Add(Loader.Load(name));
            }
            catch (FileNotFoundException e)
            {
                Console.Error.WriteLine("[world] " + e.Message);
            }
        }
        // Each creature the loader placed gets FireSpawnAcquires, a zero-delay OnEnter for its
        // area and a queued spawn script; ToList guards against those calls changing the area's
        // object list.
        foreach (var area in Areas)
            foreach (var c in area.Objects.OfType<Creature>().ToList())
            {
                Inventory.FireSpawnAcquires(c);
                After(0, () => RunEvent(area, "OnEnter", new EventContext().Set("Entering", c.Id)));
                QueueSpawn(c);
            }
        // The first drain runs the queued OnEnter events before the module load event, the second
        // runs what the load script scheduled with zero delay, and then any spawn scripts not
        // already set off by an earlier event run.
        RunDueEvents();
        RunEvent(Module, "Mod_OnModLoad", new EventContext());
        RunDueEvents();
        RunPendingSpawns();
    }

    /// <summary>
    /// A resref match anywhere in the list wins over a tag match, and both compare without case.
    /// </summary>
    public Area? FindArea(string resrefOrTag)
        => Areas.FirstOrDefault(a => a.ResRef.Equals(resrefOrTag, StringComparison.OrdinalIgnoreCase))
            ?? Areas.FirstOrDefault(a => a.Tag.Equals(resrefOrTag, StringComparison.OrdinalIgnoreCase));

    /// <summary>Runs the object's script for an event field; returns the script's result, or 0.</summary>
    public int RunEvent(GameObject o, string field, EventContext ctx)
    {
        // Areas note the entry event even when scripts are off or no script is set.
        if (o is Area entered && !o.IsDestroyed) entered.NoteEntryEvent(field, ctx);
        if (Scripts == null || o.IsDestroyed) return 0;
        // Dead creatures ignore the events listed in DeadSkip and get 0.
        if (o is Creature { IsDead: true } && DeadSkip.Contains(field)) return 0;
        // Any other event on a creature still waiting to spawn runs its spawn script first, so the
        // spawn script runs before that event's handler; the spawn event itself is excluded so it
        // does not recurse.
        if (field != "ScriptSpawn") SpawnIfPending(o);
        var script = o.Script(field);
        var type = EventScripts.Type(o, field);
        // A hook is only started when EventScripts gives a positive type; Before returning true
        // cancels the run and returns 0 without calling After.
        var nwnx = type > 0 ? NwnxEvent.Begin(this, "NWNX_ON_RUN_EVENT_SCRIPT", o, "NWNX_ON_RUN_EVENT_SCRIPT", type) : null;
        if (nwnx != null && nwnx.Add("EVENT_TYPE", type).Add("EVENT_SCRIPT", script).Before()) return 0;
        // With no script set, the hook still gets its After call.
        if (script.Length == 0)
        {
            nwnx?.After();
            return 0;
        }
        // The script runs against a clone carrying the event type; the finally block copies its
        // payload back into the caller's context and completes the hook even if the script throws.
        var run = ctx.Clone().Set("EventScriptType", type).Set("DirectEventScriptType", type);
        try
        {
            return Scripts.Run(script, o.Id, run);
        }
        finally
        {
            ctx.CopyPayloadFrom(run);
            nwnx?.After();
        }
    }

    public void AddToArea(GameObject o, Area area, Vector3 position, float facing, bool exact = false, bool enterEvent = true)
    {
        // Registering first means a host that defers the entry already sees a valid id.
        Register(o);
        // When the host claims the entry, nothing below runs: no area change, no events.
        if (DeferAreaEntry?.Invoke(o, area, position, facing, exact, enterEvent) ?? false) return;
        var previous = o.Area;
        // Changing areas goes through RemoveFromArea, so trigger exits and a deferred OnExit for
        // the old area come before the new placement.
        if (previous != null && previous != area) RemoveFromArea(o);
        // Unless exact is set, creatures are moved by PersonalSpace.FindSpot to a spot it picks;
        // other object types keep the given position.
        if (o is Creature placing && !exact) position = PersonalSpace.FindSpot(this, area, placing, position);
        o.Area = area;
        o.Position = position;
        o.Facing = facing;
        // The Contains check keeps a re-placement within the same area from listing the object
        // twice.
        if (!area.Objects.Contains(o)) area.Objects.Add(o);
        if (o is Creature c)
        {
            area.CreatureGrid.Update(c);
            NoteAILevel(c, EffectiveAILevel(c));
        }
        // Trigger and door caches are cleared so the next lookup rebuilds them including this
        // object.
        if (o is Trigger) area.TriggerCache = null;
        if (o is Door) area.DoorCache = null;
        ObjectAdded?.Invoke(o);
        ObjectChanged?.Invoke(o);
        // OnEnter only fires for creatures that actually changed area; it waits for the next drain
        // of timers and is dropped if the creature has left the area by then.
        if (previous != area && o is Creature && enterEvent)
            After(0, () =>
            {
                if (o.Area == area) RunEvent(area, "OnEnter", new EventContext().Set("Entering", o.Id));
            });
    }

    public void QueueSpawn(Creature c)
    {
        // The flag, not the list, decides whether a spawn is still owed; SpawnIfPending clears it.
        c.SpawnPending = true;
        _spawnQueue.Add(c);
        if (!c.IsPC && NwnxTweaks.Of(this).FireEquipEventsForAllCreatures) NwnxTweaks.EquippedAtCreation(this, c);
    }

    public void SpawnIfPending(GameObject o)
    {
        // Clearing the flag before running the event means the spawn script runs once, even if it
        // sets off other events on the same creature.
        if (o is not Creature { SpawnPending: true } c) return;
        c.SpawnPending = false;
        _spawnQueue.Remove(c);
        RunEvent(c, "ScriptSpawn", new EventContext());
    }

    /// <summary>
    /// Drains in insertion order; creatures queued by spawn scripts during the drain are handled in
    /// the same call.
    /// </summary>
    private void RunPendingSpawns()
    {
        while (_spawnQueue.Count > 0) SpawnIfPending(_spawnQueue[0]);
    }

    /// <summary>
    /// Leaves the creature registered but in no area, with its exit events under way and movement
    /// stopped.
    /// </summary>
    public void SuspendForAreaLoad(Creature c)
    {
        RemoveFromArea(c);
        Movement.Stop(c);
    }

    /// <summary>
    /// Trigger exits run at once for every trigger the object was inside, before it leaves the area
    /// list.
    /// </summary>
    private void RemoveFromArea(GameObject o, bool exitEvent = true)
    {
        var area = o.Area;
        if (area == null) return;
        foreach (var t in area.Objects.OfType<Trigger>().ToList())
            if (t.Inside.Remove(o.Id)) RunEvent(t, "ScriptOnExit", new EventContext().Set("Exiting", o.Id));
        area.Objects.Remove(o);
        if (o is Creature c) area.CreatureGrid.Remove(c);
        if (o is Trigger) area.TriggerCache = null;
        if (o is Door) area.DoorCache = null;
        o.Area = null;
        // The area was captured before o.Area is cleared, so the deferred OnExit still knows its
        // area; Destroy passes false and queues its own OnExit.
        if (o is Creature && exitEvent)
            After(0, () => RunEvent(area, "OnExit", new EventContext().Set("Exiting", o.Id)));
    }

    /// <summary>
    /// Ids only go up, so this destroys everything registered from firstId onward; the ToList copy
    /// is needed because Destroy removes entries from the map.
    /// </summary>
    public void DestroyRegisteredSince(uint firstId)
    {
        foreach (var o in _objects.Values.Where(x => x.Id >= firstId).ToList()) Destroy(o);
    }

    /// <summary>
    /// Unlike LiftFromArea, the host is told the object changed rather than removed; it stays
    /// registered.
    /// </summary>
    public void ToLimbo(GameObject o)
    {
        if (o.Area == null) return;
        RemoveFromArea(o);
        ObjectChanged?.Invoke(o);
    }

    public void Jump(GameObject o, Location loc)
    {
        // The location names its area by object id; an id that is not a live area makes the jump
        // do nothing.
        if (Get(loc.Area) is not Area area) return;
        if (o is Creature { IsPC: true } pc) System<BarterService>().Interrupt(pc);
        if (o is Creature c) c.IdleStance = !c.InCombat;
        var previous = o.Area;
        var position = loc.Position;
        // Creatures are snapped to the walkmesh ground height when the given Z is more than 0.5
        // off; for example Z 3 over ground at 1 becomes 1, while Z 1.3 stays.
        if (o is Creature && area.Walkmesh.HighestGround(position.X, position.Y) is { } ground && MathF.Abs(ground - position.Z) > 0.5f)
            position.Z = ground;
        // Within the same area there are no exit or enter events, only a spot search for creatures
        // and a change notice; crossing areas goes through AddToArea, which takes the facing in
        // radians.
        if (o.Area == area)
        {
            if (o is Creature moved)
            {
                position = PersonalSpace.FindSpot(this, area, moved, position);
                moved.Position = position;
                area.CreatureGrid.Update(moved);
            }
            o.Position = position;
            o.FacingDegrees = loc.FacingDegrees;
            ObjectChanged?.Invoke(o);
        }
        else AddToArea(o, area, position, loc.FacingDegrees * MathF.PI / 180f);
        // AreaTransition fires for same-area jumps too, while CreatureLeftArea fires only when a
        // creature came from another area.
        AreaTransition?.Invoke(o, area);
        if (o is Creature left && previous != null && previous != area) CreatureLeftArea?.Invoke(left, previous);
    }

    /// <summary>Where an object is, or where a creature still loading its area is about to enter.</summary>
    public (Area? Area, Vector3 Position) Whereabouts(GameObject o)
    {
        // The pending target counts only when the player's pending entry names this very object.
        if (o.Area == null && o is Creature { Player: { IsAreaLoading: true, PendingEntry: { } entry } } && entry.Item1 == o)
            return (entry.Item2, entry.Item3);
        return (o.Area, o.Position);
    }

    public event Action<GameObject, Area>? AreaTransition;

    public void Destroy(GameObject o)
    {
        // Destroying stops re-entry, such as an item chain reaching back to an owner already being
        // destroyed.
        if (o.IsDestroyed || o.Destroying) return;
        o.Destroying = true;
        if (o is AreaOfEffect aoe) System<EffectSystem>().BeforeAreaObjectDestroyed(aoe);
        if (o is Creature c)
        {
            if (c.PolymorphForm != null) System<EffectSystem>().ForgetPolymorph(c);
            foreach (var item in c.Equipment.Values.Concat(c.Inventory).ToList()) Destroy(item);
        }
        if (o is Creature && o.Area is { } area)
        {
            // The id is copied since the closure runs after the object has left the registry.
            var id = o.Id;
            After(0, () => RunEvent(area, "OnExit", new EventContext().Set("Exiting", id)));
        }
        // The area is saved because RemoveFromArea clears o.Area and the area-effect cleanup below
        // needs it.
        var lastArea = o.Area;
        RemoveFromArea(o, false);
        o.IsDestroyed = true;
        if (o is AreaOfEffect destroyed) System<EffectSystem>().AreaObjectDestroyed(destroyed, lastArea);
        if (_byTag.TryGetValue(o.Tag, out var tagged)) tagged.Remove(o);
        ObjectRemoved?.Invoke(o);
        // The map entry goes last, after ObjectRemoved handlers have run.
        _objects.Remove(o.Id);
    }

    public void MarkChanged(GameObject o) => ObjectChanged?.Invoke(o);

    /// <summary>Sequence number for a new timer: delayed timers get negative numbers,
    /// so they sort ahead of undelayed ones due at the same time.</summary>
    public long NextEventSequence(double delay)
        => delay > 0 ? -++_timerSeq : ++_timerSeq;
    public Dictionary<string, double>? Profile;
    /// <summary>
    /// Negative delays are clamped to now, but the sequence comes from the raw delay: a delay of 0
    /// gets the next positive number and a delay of 2 the next negative one, so of two timers due
    /// at the same moment the delayed one fires first, and of two delayed ones the later-scheduled
    /// fires first.
    /// </summary>
    public void After(double seconds, Action action, bool persist = true) =>
        _timers.Enqueue((action, persist), (GameTime + Math.Max(0, seconds), NextEventSequence(seconds)));
    public readonly RuleLimits Limits = new();
    public PvpSetting Pvp = PvpSetting.Party;

    /// <summary>Runs every timer and script event that is already due.</summary>
    public void RunEventsBeforeUpdate() => RunDueEvents();

    /// <summary>Due timers and script events run in order; a script event goes
    /// first when it sorts before the next due timer.</summary>
    private void RunDueEvents()
    {
        // At most 20,000 events run per call; anything still due waits for the next drain.
        for (var guard = 0; guard < 20_000; guard++)
        {
            // A timer is due when its time is at or before GameTime, so skipped time counts.
            var hasCommand = _timers.TryPeek(out var due, out var sortKey) && sortKey.Time <= GameTime;
            // With no timer due, any due script event runs; otherwise a script event runs first
            // only when its key sorts strictly before the timer's, so ties go to the timer.
            var scriptDue = Scripts != null && Scripts.TryPeekDue(out var scriptKey)
                && (!hasCommand || scriptKey.CompareTo(sortKey) < 0);
            if (scriptDue) Scripts!.RunNext();
            else if (hasCommand)
            {
                // Dequeued before firing, so a timer that schedules more timers does not find
                // itself at the head again.
                _timers.Dequeue();
                due.Fire();
            }
            else return;
        }
    }

    /// <summary>Advances the world by <paramref name="dt"/> seconds.</summary>
    public void Step(float dt)
    {
        // Time advances first, so timers and heartbeats in this step compare against the new time.
        Time += dt;
        Clock.Advance(dt);
        foreach (var area in Areas)
        {
            area.CreatureGrid.Sync(area);
            // A copy is walked backward, so objects added or removed by trigger scripts during
            // movement do not disturb the loop; the destroyed and area checks skip creatures that
            // left meanwhile.
            var objects = area.Objects.ToArray();
            for (var i = objects.Length - 1; i >= 0; i--)
                if (objects[i] is Creature c && !c.IsDestroyed && c.Area == area)
                {
                    var before = c.Position;
                    Movement.Step(this, c, dt);
                    // Triggers are only checked when a creature actually moved this step.
                    if (c.Position != before)
                    {
                        Triggers(area, c);
                        // a trigger's script may have taken the creature across an area border
                        if (c.Area == area) CreatureMoved?.Invoke(c, before);
                    }
                }
        }
        // Timers queued during movement, such as area entry events from scripted jumps, are
        // drained before spawns, heartbeats and systems.
        RunDueEvents();
        RunPendingSpawns();
        // Profiling is on only when Profile is set; each Measure returns the new timestamp, so
        // every section is timed from the end of the one before.
        var mark = Profile is null ? 0L : Stopwatch.GetTimestamp();
        Heartbeats();
        if (Profile is not null) mark = Measure("heartbeats", mark);
        foreach (var sys in Systems)
        {
            sys.Step(dt);
            if (Profile is not null) mark = Measure(sys.GetType().Name, mark);
        }
        // Action queues run last, after every system has stepped.
        foreach (var area in Areas)
            foreach (var o in area.Objects.ToArray())
            {
                if (o.IsDestroyed) continue; // destroyed by a trap or event running earlier this step
                ActionQueues.Step(this, o, dt);
            }
        if (Profile is not null) Measure("actions+movement", mark);
    }

    /// <summary>
    /// Adds the elapsed milliseconds to the named entry; for example with a Frequency of 10,000,000
    /// ticks per second, 50,000 ticks add 5 ms.
    /// </summary>
    private long Measure(string name, long since)
    {
        var now = Stopwatch.GetTimestamp();
        Profile![name] = Profile.GetValueOrDefault(name) + (now - since) * 1000.0 / Stopwatch.Frequency;
        return now;
    }

    /// <summary>Heartbeats for the module, the areas and the objects in them.</summary>
    private void Heartbeats()
    {
        // Order is the module, then each area followed by its objects; only creatures, triggers,
        // placeables, doors and active encounters get heartbeats.
        if (Scripts == null) return;
        Beat(Module, "Mod_OnHeartbeat");
        foreach (var area in Areas)
        {
            Beat(area, "OnHeartbeat");
            foreach (var o in area.Objects.ToArray())
                switch (o)
                {
                    case Creature:
                        Beat(o, "ScriptHeartbeat");
                        break;
                    case Trigger:
                        Beat(o, "ScriptHeartbeat");
                        break;
                    case Placeable or Door:
                        Beat(o, "OnHeartbeat");
                        break;
                    case Encounter { Active: true }:
                        Beat(o, "OnHeartbeat");
                        break;
                }
        }
    }

    /// <summary>Events that do not run for dead creatures.</summary>
    private static readonly HashSet<string> DeadSkip = new(StringComparer.OrdinalIgnoreCase)
    {
        "ScriptSpellAt", "ScriptHeartbeat", "ScriptOnNotice", "ScriptAttacked",
        "ScriptDamaged", "ScriptEndRound", "ScriptOnBlocked"
    };

    private void Beat(GameObject o, string field)
    {
        if (o.IsDestroyed) return;
        if (o is Creature sc)
        {
            // A dead creature's request for an immediate heartbeat is dropped.
            if (sc.IsDead)
            {
                sc.HeartbeatNow = false;
                return;
            }
            var row = StateScripts.Row(sc);
            var hasScript = o.Script(field).Length > 0;
            // A creature with no heartbeat script, no state-script row and no request is skipped
            // without touching its timing.
            if (!hasScript && row < 0 && !sc.HeartbeatNow) return;
            if (sc.HeartbeatNow)
            {
                // a script asked for the next heartbeat now
                sc.HeartbeatNow = false;
                o.HeartbeatFirst = false;
            }
            else
            {
                // The first sighting only records a start time and a random roll; nothing runs
                // until a gap has passed.
                if (o.NextHeartbeat < 0)
                {
                    o.NextHeartbeat = GameTime;
                    o.HeartbeatRoll = Random.Shared.NextDouble();
                    o.HeartbeatFirst = true;
                    return;
                }
                var level = EffectiveAILevel(sc);
                // At AI level 0 the gap is 7.45 to 8.95 seconds, plus 0.9 before the first beat;
                // at other levels it is 6 to 7.2. For example a roll of 0.5 at level 0 on the
                // first beat gives 6 + 1.45 + 0.75 + 0.9 = 9.1.
                var gap = 6 + (level == 0 ? 1.45 + o.HeartbeatRoll * 1.5 + (o.HeartbeatFirst ? 0.9 : 0)
                    : o.HeartbeatRoll * 1.2);
                if (GameTime < o.NextHeartbeat + gap) return;
                o.HeartbeatFirst = false;
            }
            o.NextHeartbeat = GameTime;
            o.HeartbeatRoll = Random.Shared.NextDouble();
            // The script runs when there is no state-script row or when the master id does not
            // resolve to a live creature; state scripts run whenever a row exists.
            if (hasScript && (row < 0 || Get<Creature>(sc.Master) == null))
                RunEvent(o, field, new EventContext());
            if (row >= 0) StateScripts.Run(this, sc);
        }
        else
        {
            if (o.Script(field).Length == 0) return;
            // Non-creatures also skip their first sighting, then fire each time GameTime reaches
            // the next scheduled time, which is set 6 seconds past the current time.
            if (o.NextHeartbeat < 0)
            {
                o.NextHeartbeat = GameTime + HeartbeatPeriod(o);
                return;
            }
            if (GameTime < o.NextHeartbeat) return;
            o.NextHeartbeat = GameTime + HeartbeatPeriod(o);
            RunEvent(o, field, new EventContext());
        }
    }

    private double HeartbeatPeriod(GameObject o) => o is not Creature c ? 6
    : 6 + (EffectiveAILevel(c) == 0 ? 1.45 + Random.Shared.NextDouble() * 1.5 : Random.Shared.NextDouble() * 1.2);

    /// <summary>The AI level a creature runs at: its own setting if it has one,
    /// else derived from player control, combat and players nearby.</summary>
    public int EffectiveAILevel(Creature c) => EffectiveAILevel(c, c.IsPC || (c.Area?.Objects.Any(x => x is Creature { IsPC: true }) ?? false));
    /// <summary>
    /// A non-negative own setting wins; otherwise PCs get 4, creatures with a PC master 3,
    /// creatures in combat 2, and the rest 1, or 0 when there are no players and the creature has
    /// no area or its society's PlayersAtPass differs from its area's id.
    /// </summary>
    public int EffectiveAILevel(Creature c, bool players) => c.AILevel >= 0 ? c.AILevel
        : c.IsPC ? 4
        : Get<Creature>(c.Master) is { IsPC: true } ? 3
        : c.InCombat ? 2
        : !players && (c.Area == null || c.Society.PlayersAtPass != c.Area.Id) ? 0 : 1;

    /// <summary>Record when a creature last started using a different AI level.</summary>
    public void NoteAILevel(Creature c, int level)
    {
        // Only a real change bumps the join counter, so AILevelJoin orders creatures by when they
        // last switched level.
        if (c.AILevelNow == level) return;
        c.AILevelNow = level;
        c.AILevelJoin = ++_aiLevelJoins;
    }
    private long _aiLevelJoins;

    private void Triggers(Area area, Creature c)
    {
        // The trigger array is cached until AddToArea or RemoveFromArea places or removes a
        // trigger.
        var triggers = area.TriggerCache ??= area.Objects.OfType<Trigger>().ToArray();
        var traps = EventsPlugin.Listening(this, "NWNX_ON_TRAP_ENTER");
        foreach (var t in triggers)
        {
            if (t.IsDestroyed || t.Area != area) continue;
            var inside = t.Contains(c.Position);
            // With a trap-enter listener, NwnxTraps.Left is called for every trigger the creature
            // is outside of after each move.
            if (!inside && traps) NwnxTraps.Left(t, c);
            // Triggers of type 2 take the trap path; if TrapSystem.Notices says no, the creature
            // is not marked inside, so the check repeats on its next move.
            if (inside && t.TriggerType == 2 && !t.Inside.Contains(c.Id))
            {
                var trap = NwnxTraps.Entering(this, t, c);
                if (!TrapSystem.Notices(this, t, c))
                {
                    trap?.Remove("TRAP_FORCE_SET").After();
                    continue;
                }
                t.Inside.Add(c.Id);
                // A skipped trap still marks the creature inside, so it is not tried again until
                // the creature leaves.
                if (trap?.Skipped is true) { trap.Remove("TRAP_FORCE_SET").After(); continue; }
                TrapSystem.Fire(this, t, c);
                // The trap may destroy its own trigger, in which case the enter script is skipped
                // but TriggerEntered and Spent still run.
                if (!t.IsDestroyed)
                    RunEvent(t, "ScriptOnEnter", new EventContext().Set("Entering", c.Id));
                TriggerEntered?.Invoke(t, c);
                TrapSystem.Spent(this, t);
                trap?.Remove("TRAP_FORCE_SET").After();
                continue;
            }
            // HashSet.Add returns false when already inside, so enter fires once per entry and
            // exit fires only after a recorded entry.
            if (inside && t.Inside.Add(c.Id))
            {
                RunEvent(t, "ScriptOnEnter", new EventContext().Set("Entering", c.Id));
                TriggerEntered?.Invoke(t, c);
            }
            else if (!inside && t.Inside.Remove(c.Id))
                RunEvent(t, "ScriptOnExit", new EventContext().Set("Exiting", c.Id));
        }
    }

    /// <summary>A creature moved within its area during a step; carries its old position.</summary>
    public event Action<Creature, Vector3>? CreatureMoved;
    /// <summary>A creature entered a trigger or set off a trap.</summary>
    public event Action<Trigger, Creature>? TriggerEntered;
    public event Action<Creature, Area>? CreatureLeftArea;

    private InventorySystem? _inventory;
    /// <summary>
    /// Looked up once and cached.
    /// </summary>
    public InventorySystem Inventory => _inventory ??= System<InventorySystem>();
    // Lift without destroying.
    public void LiftFromArea(GameObject o)
    {
        // Raises ObjectRemoved but leaves the object registered and not destroyed.
        if (o.Area == null) return;
        RemoveFromArea(o);
        ObjectRemoved?.Invoke(o);
    }

    /// <summary>XP multiplier as a percentage: the rule limit when set, else the module's value.</summary>
    public int XPScale
    {
        // A negative limit means unset, falling back to the module's Mod_XPScale or 10; the setter
        // clamps, so 250 stores 200 and -5 stores 0, after which the module value is no longer
        // read.
        get => Limits.XPScale >= 0 ? Limits.XPScale : (int)Module.Ifo.GetInt("Mod_XPScale", 10);
        set => Limits.XPScale = Math.Clamp(value, 0, 200);
    }

    /// <summary>The PvP setting in force in an area. The area's PlayerVsPlayer
    /// value can only narrow the server setting.</summary>
    public PvpSetting AreaPvp(Area? area)
    {
        // A missing value reads as 3, outside 0 to 2, and keeps the server setting; an in-range
        // area value applies only when it is numerically lower than Pvp.
        var v = area?.Are.GetInt("PlayerVsPlayer", 3) ?? 3;
        return v is >= 0 and <= 2 && (PvpSetting)v < Pvp ? (PvpSetting)v : Pvp;
    }

    /// <summary>Whether this attacker may harm this target under the PvP rules.
    /// Creatures a player controls count as that player.</summary>
    public bool PvpAllows(Creature attacker, GameObject target)
    {
        // Non-creature targets, attackers with no controlling player and targets with none are all
        // allowed.
        if (target is not Creature t) return true;
        var a = ControllingPlayer(attacker);
        if (a is null) return true; // NPC-controlled attacker: not a PvP question
        if (ControllingPlayer(t) is not { } b) return true;
        // The target's area decides the setting, falling back to the attacker's when the target
        // has none.
        var setting = AreaPvp(t.Area ?? attacker.Area);
        // Within one player's group harm is allowed on oneself, under Full, or when the attacker
        // is a non-PC with no Player; between different players None forbids, Party allows only
        // across different parties, and other settings allow.
        if (a == b)
            return attacker == target || setting == PvpSetting.Full
                || !attacker.IsPC && attacker.Player == null;
        return setting switch
        {
            PvpSetting.None => false,
            PvpSetting.Party => System<PartyService>().Ensure(a) != System<PartyService>().Ensure(b),
            _ => true,
        };
    }

    /// <summary>True when the PvP rules refuse the action; a player's master is told why.</summary>
    public bool RefusesPvp(Creature actor, GameObject target)
    {
        if (PvpAllows(actor, target)) return false;
        // Feedback goes only to a master found for PCs or creatures with a Player; the refusal
        // stands either way.
        var master = actor.IsPC || actor.Player != null ? AssociateService.PlayerMaster(this, actor) : null;
        if (master is not null) Output?.SendFeedback(master, Resources.TlkString(66245), 11, 187);
        return true;
    }

    /// <summary>A creature's controlling player: itself if a player, else its
    /// master's, followed up the chain for up to four levels. Null for other NPCs.</summary>
    public Creature? ControllingPlayer(Creature c)
    {
        // Example: a PC's henchman's summon reaches the PC on the third pass; chains needing more
        // hops, or broken by a master id that does not resolve, give null.
        for (var i = 0; i < 4; i++)
        {
            if (c.IsPC) return c;
            var m = Get<Creature>(c.Master);
            if (m == null) return null;
            c = m;
        }
        return null;
    }

    public bool OneParty, PlayerPartyControl;
    /// <summary>
    /// When on, CanEquipByLevel checks PCs only, counting a total level below 1 as 1 against the
    /// item's minimum equip level.
    /// </summary>
    public bool ItemLevelRestrictions;

    /// <summary>The player who gives this creature its orders: its commanding player
    /// when party control is on and one is set, else its controlling player.</summary>
    public Creature? CommandingPlayer(Creature c)
    {
        // Any commanding id other than 0x7F000000 is looked up and must be a live PC; otherwise
        // the result is null, with no fallback to the controlling player.
        if (PlayerPartyControl && c.CommandingPlayer != 0x7F000000)
            return Get<Creature>(c.CommandingPlayer) is { IsPC: true, IsDestroyed: false } p ? p : null;
        return ControllingPlayer(c);
    }

    /// <summary>Whether a player is high enough level to equip the item, when level restrictions are on.</summary>
    public bool CanEquipByLevel(Creature c, Item item)
        => !ItemLevelRestrictions || !c.IsPC || Math.Max(1, c.TotalLevel) >= ItemPlugin.MinEquipLevel(this, item);
    /// <summary>Members a snapshot deliberately leaves out.</summary>
    internal static readonly HashSet<string> SnapshotExcludedFields =
    [
        "_objects", "Systems",
        "_timers", "_timerSeq",
        "_inventory", "Output",
        "_spawnQueue"
    ];
}
