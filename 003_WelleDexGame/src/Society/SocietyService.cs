/*
 * Applies a world's social rules: chair seating, faction membership, hostile credit, the objects
 * inside triggers, encounters and areas of effect, and who hears speech. Speech goes from OnChat
 * or OnSpeech to Listeners, which picks creatures by volume and distance, and then to Hear, which
 * matches each listener's patterns and queues its dialogue event. A chair-to-sitter map is the
 * per-world state. SetSitting writes it, SittingOn prunes stale entries, and the ObjectRemoved
 * handler registered in the constructor cleans it up. An area of effect's creator and members come
 * first from static hooks, then from its reflected public members.
 */
using System.Numerics;
using System.Reflection;
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting;
using WelleDex.Game.Scripting.Functions;

namespace WelleDex.Game.Society;

/// <summary>
/// Society rules: factions, henchmen, chairs, speech.
/// </summary>
public sealed class SocietyService : IWorldSystem
{
    /// <summary><c>EVENT_SCRIPT_CREATURE_ON_NOTICE</c>, the <c>OnNotice</c> handle.</summary>
    public const int EventScriptCreatureOnNotice = 5001;

    /// <summary><c>EVENT_SCRIPT_CREATURE_ON_DIALOGUE</c>, the <c>OnConversation</c> handle.</summary>
    public const int EventScriptCreatureOnDialogue = 5007;

    /// <summary><c>EVENT_SCRIPT_PLACEABLE_ON_DIALOGUE</c>.</summary>
    public const int EventScriptPlaceableOnDialogue = 9014;

    // chat.2da volume ids; constants in chat.nss.
    public const int VolumeTalk = 0;
    public const int VolumeWhisper = 1;
    public const int VolumeShout = 2;
    public const int VolumeSilentTalk = 3;
    public const int VolumeSilentShout = 4;
    public const int VolumePartyChat = 5;
    public const int VolumeTell = 6;

    // chat.2da HearingNear: Talk 20m, Whisper 3m.
    public const float TalkRange = 20.0f;
    public const float WhisperRange = 3.0f;

    /// <summary>
    /// Returned by AreaOfEffectCreator when no creator can be found.
    /// </summary>
    private const uint NoObject = 0x7F000000;

    private readonly World _world;
    private int? _maxHenchmen;

    /// <summary>
    /// These hooks are static, so one setting serves every world. When set, each is consulted
    /// before the reflection lookups.
    /// </summary>
    public static Func<GameObject, uint?>? AreaOfEffectCreatorHook;
    public static Func<GameObject, IEnumerable<uint>>? PersistentResidentsHook;

    internal readonly Dictionary<int, (List<uint>, int)> FactionCursors = new();
    internal readonly Dictionary<uint, (List<uint>, int)> PersistentCursors = new();

    /// <summary>
    /// Maps a chair's id to its sitter's id. SetSitting keeps each sitter on at most one chair.
    /// </summary>
    private readonly Dictionary<uint, uint> _sitting = new();

    /// <summary>
    /// Wires the faction table back to the world and registers cleanup for removed objects. The
    /// removed object's own chair entry goes, and so does every entry where it was the sitter. The
    /// matches are copied with ToList first, because removing from a Dictionary while enumerating
    /// it throws.
    /// </summary>
    public SocietyService(World world)
    {
        _world = world;

        world.Factions.World = world;
        world.ObjectRemoved += o =>
        {
            world.Factions.Forget(o.Id);
            _sitting.Remove(o.Id);

            foreach (var kv in _sitting.Where(kv => kv.Value == o.Id).ToList())
            {
                _sitting.Remove(kv.Key);
            }
        };
    }

    /// <summary>
    /// Nothing happens per tick; state changes only through explicit calls and the removal handler.
    /// </summary>
    public void Step(float dt)
    {
    }

    public static SocietyService Of(World world) => world.System<SocietyService>();

    public int MaxHenchmen
    {
        // The module's Mod_MaxHenchmen value is read once and cached, with a default of 1 when the
        // key is absent. The setter replaces the cache and clamps negatives, so setting -3 stores
        // 0.
        get => _maxHenchmen ??= _world.Module.Ifo.Has("Mod_MaxHenchmen")
            ? (int)_world.Module.Ifo.GetInt("Mod_MaxHenchmen") : 1;
        set => _maxHenchmen = Math.Max(0, value);
    }

    /// <summary>
    /// PCs count as dead at <c>-10</c> hit points or below, everyone else at <c>0</c>.
    /// </summary>
    public static bool IsDead(Creature c) =>
        c.IsDead || (c.IsPC ? c.CurrentHitPoints <= -10 : c.CurrentHitPoints <= 0);

    /// <summary>
    /// The aggressor-credit rule: the source must resolve to a live creature and the
    /// victim must be a non-plot creature. AoE sources credit their spell's caster.
    /// </summary>
    public static void SetLastHostileActor(World world, GameObject victim, GameObject? actor)
    {
        if (victim is not Creature target || target.Plot || actor is null) return;
        if (actor.Type == ObjectType.AreaOfEffect)
        {
            // The creator's id is looked up as an object. Whatever comes back must still pass the
            // live-creature check below, or nobody is credited.
            actor = world.Get(AreaOfEffectCreator(actor));
        }

        if (actor is not Creature hostile || IsDead(hostile)) return;
        target.Society.LastHostileActor = hostile.Id;
    }

    public void SetSitting(GameObject chair, Creature? sitter)
    {
        // This clears every chair the sitter currently holds, so moving to a new chair frees the
        // old one. With a null sitter the predicate matches nothing.
        foreach (var kv in _sitting.Where(kv => sitter is not null && kv.Value == sitter.Id)
                     .ToList())
        {
            _sitting.Remove(kv.Key);
        }

        if (sitter is null)
        {
            _sitting.Remove(chair.Id);
        }
        else
        {
            _sitting[chair.Id] = sitter.Id;
        }
    }

    public Creature? SittingOn(GameObject chair)
    {
        if (_sitting.TryGetValue(chair.Id, out var id))
        {
            // A recorded sitter counts only while it is alive, in the chair's area and under 2.5 m
            // away. A sitter 3 m off fails the check and its entry is dropped below.
            var sitter = _world.Get<Creature>(id);
            if (sitter is not null && sitter.Area == chair.Area && !IsDead(sitter)
                && Vector3.Distance(sitter.Position, chair.Position) < 2.5f)
            {
                return sitter;
            }
        }

        _sitting.Remove(chair.Id);
        if (chair.Area is null)
        {
            return null;
        }

        // The fallback scans the chair's area for a creature whose first queued action is sitting,
        // within 1 m. The result is returned without being recorded in the map.
        foreach (var go in chair.Area.Objects)
        {
            if (go is Creature { Actions.Count: > 0 } c
                && c.Actions[0].ActionType == 37 /* SitOnObject */
                && Vector3.Distance(c.Position, chair.Position) < 1.0f)
            {
                return c;
            }
        }

        return null;
    }

    public List<Creature> FactionMembers(int faction, bool pcOnly)
    {
        var seeded = new List<Creature>();
        // A party faction seeds the list with the party's members. With pcOnly set, that party
        // list is returned as is, without scanning.
        if (FactionTable.IsPartyFaction(faction))
        {
            seeded.AddRange(PartyService.Of(_world).Members(faction));
            if (pcOnly)
            {
                return seeded;
            }
        }

        // This is the same list as seeded, so the Contains check below keeps party members from
        // being added twice.
        var all = seeded;
        foreach (var go in _world.AllObjects)
        {
            // A PC matches on its raw faction, while an NPC's faction goes through NpcFaction
            // first. Destroyed creatures never match.
            bool isMember = go is Creature c && !c.IsDestroyed &&
                            (c.IsPC ? c.Faction : _world.Factions.NpcFaction(c.Faction))
                            == faction;

            if (isMember && go is Creature member && !all.Contains(member)
                && (!pcOnly || member.IsPC))
            {
                all.Add(member);
            }
        }

        // A party faction keeps party order followed by scan order. Any other faction is sorted:
        // join orders 2, 1, 1 with ids 9, 7, 4 give ids 4, 7, 9.
        if (!FactionTable.IsPartyFaction(faction))
        {
            // join order, ties broken by id
            all.Sort((a, b) => a.FactionJoinOrder != b.FactionJoinOrder
                ? a.FactionJoinOrder.CompareTo(b.FactionJoinOrder) : a.Id.CompareTo(b.Id));
        }

        return all;
    }

    /// <summary>
    /// The caster of an AreaOfEffect, which is how its damage and effects are
    /// attributed. The invalid object id when it carries none.
    /// </summary>
    public static uint AreaOfEffectCreator(GameObject aoe)
    {
        if (aoe.Type != ObjectType.AreaOfEffect)
        {
            return NoObject;
        }

        // Hook first, then the object's Creator member.
        if (AreaOfEffectCreatorHook?.Invoke(aoe) is { } caster)
        {
            return caster;
        }

        return Member(aoe, "Creator") is uint u ? u : NoObject;
    }

    /// <summary>
    /// The objects inside a trigger, encounter or AoE, filtered by type and ordered by
    /// distance. AoE membership comes from the hook, an Inside/Objects member, or the
    /// objects within its Radius.
    /// </summary>
    public List<uint> PersistentResidents(GameObject persistent, int typeFilter)
    {
        var area = persistent.Area;
        if (area is null)
        {
            return [];
        }

        var pool = new List<GameObject>();
        IEnumerable<uint>? resolved = null;
        switch (persistent)
        {
            // Triggers and encounters test each other object's X/Y position against their boundary
            // polygon, excluding themselves.
            case Trigger trigger:
                foreach (var o in area.Objects)
                {
                    if (!ReferenceEquals(o, trigger) && Inside(trigger.Geometry, o.Position))
                    {
                        pool.Add(o);
                    }
                }
                break;
            case Encounter encounter:
                foreach (var o in area.Objects)
                {
                    if (!ReferenceEquals(o, encounter) && Inside(encounter.Geometry, o.Position))
                    {
                        pool.Add(o);
                    }
                }
                break;
            default:
                // Any object that is not a trigger, an encounter or an area of effect has no
                // residents.
                if (persistent.Type != ObjectType.AreaOfEffect)
                {
                    return [];
                }
                // The sources are tried in order: the hook, then an Inside member, then an Objects
                // member, each only if it is a uint sequence. A positive Radius on the X/Y plane
                // is used only when all three are null. Otherwise the result is empty.
                resolved = PersistentResidentsHook?.Invoke(persistent)
                    ?? Member(persistent, "Inside") as IEnumerable<uint>
                    ?? Member(persistent, "Objects") as IEnumerable<uint>;
                if (resolved is null && Member(persistent, "Radius") is float radius and > 0)
                {
                    var centre = new Vector2(persistent.Position.X, persistent.Position.Y);
                    foreach (var o in area.Objects)
                    {
                        if (!ReferenceEquals(o, persistent)
                            && Vector2.Distance(new Vector2(o.Position.X, o.Position.Y),
                                centre) <= radius)
                        {
                            pool.Add(o);
                        }
                    }
                }
                break;
        }

        if (resolved is not null)
        {
            // Ids that resolve to no object are skipped. Duplicate ids are not removed.
            foreach (var id in resolved)
            {
                if (_world.Get(id) is { } member)
                {
                    pool.Add(member);
                }
            }
        }

        // An object passes when its NwType bits overlap typeFilter, so a filter of 0 returns
        // nothing. The order is nearest first by full 3D distance, even though Radius membership
        // ignores height.
        return pool.Where(o => !o.IsDestroyed && WelleDex.Game.Scripting.Functions
                .ObjectFunctions.NwType(o) is var t && (t & typeFilter) != 0)
            .OrderBy(o => Vector3.DistanceSquared(o.Position, persistent.Position))
            .Select(o => o.Id).ToList();
    }

    /// <summary>Ray-cast point-in-polygon over a trigger/encounter boundary (X/Y plane).</summary>
    private static bool Inside(List<Vector3> poly, Vector3 p)
    {
        // Uses the even-odd rule. For the square (0,0),(10,0),(10,10),(0,10) and the point (5,5),
        // only the vertical edges cross y=5. The point lies left of x=10 but not left of x=0, so
        // inside toggles once and is true. An empty polygon gives false.
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            var a = poly[i];
            var b = poly[j];
            if ((a.Y > p.Y) != (b.Y > p.Y)
                && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y + 1e-12f) + a.X)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>
    /// Looks for a public instance field first, then a non-indexed property, with names matched
    /// ignoring case. Null is returned when neither exists, so any type with such a member works.
    /// </summary>
    private static object? Member(object o, string name)
    {
        var type = o.GetType();
        if (type.GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) is { } f)
        {
            return f.GetValue(o);
        }

        return type.GetProperty(name,
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) is { } p && p.GetIndexParameters().Length == 0
            ? p.GetValue(o) : null;
    }

    /// <summary>
    /// Armour class as faction queries see it: the total less the dodge part, and less
    /// a positive Dexterity part unless the creature has feat 195 or 949.
    /// </summary>
    public static int FactionArmorClass(World world, Creature c)
    {
        var parts = CreatureRules.ArmorClass(world, c, null, 0, true);
        // With Total 18, Dodge 2 and Dex 3, and neither feat, the result is 18 - 2 - 3 = 13. A
        // negative Dexterity part is never subtracted, so it stays in the total.
        int ac = parts.Total - parts.Dodge;
        if (parts.Dex > 0 && !CreatureRules.HasFeat(world, c, 195, true)
            && !CreatureRules.HasFeat(world, c, 949, true))
        {
            ac -= parts.Dex;
        }

        return ac;
    }

    /// <summary>
    /// A creature speaking in chat takes exactly the same path as any other speaker.
    /// </summary>
    public static void OnChat(World world, Creature speaker, string text, int volume)
        => OnSpeech(world, speaker, text, volume);

    public static void OnSpeech(World world, GameObject speaker, string text, int volume)
    {
        // Party chat reaches its members regardless of area; every other
        // volume needs the speaker to be in an area.
        if (speaker.Area is null && volume != VolumePartyChat)
        {
            return;
        }

        // A Tell yields no listeners here, so it never triggers listen patterns.
        foreach (var listener in Listeners(world, speaker, volume))
        {
            Hear(world, speaker, listener, text);
        }
    }

    /// <summary>
    /// Matches the spoken text against a listening creature's patterns and queues its
    /// dialogue event for the first match.
    /// </summary>
    public static void Hear(World world, GameObject speaker, Creature listener, string text)
    {
        var society = listener.Society;
        // Nothing is heard by a listener that is not listening, is dead by IsDead's rule, or for
        // which PerceptionSystem.Has reports 13.
        if (!society.Listening || IsDead(listener) || PerceptionSystem.Has(listener, 13))
        {
            return;
        }

        // Patterns are tried in list order, and only the first match fires.
        foreach (var pattern in society.ListenPatterns)
        {
            var matched = ListenPatterns.Match(pattern.Pattern, text);
            if (matched is null)
            {
                continue;
            }

            var ctx = new EventContext()
                .Set("Speaker", speaker.Id)
                .Set("ListenPatternNumber", pattern.Number)
                .Set("MatchedSubstrings", matched)
                .Set("EventScriptType", EventScriptCreatureOnDialogue);
            // The dialogue script is handed to World.After with a zero delay rather than being run
            // directly from this loop.
            world.After(0, () => world.RunEvent(listener, "ScriptDialogue", ctx), true);
            break;
        }
    }

    private static IEnumerable<Creature> Listeners(World world, GameObject speaker, int volume)
    {
        if (volume == VolumeTell)
        {
            yield break;
        }

        if (volume == VolumePartyChat)
        {
            // Party chat reaches every non-destroyed creature in the speaker's faction in any
            // area, excluding the speaker, in world order.
            var party = world.Factions.FactionOf(speaker);
            if (party is null)
            {
                yield break;
            }

            foreach (var o in world.AllObjects)
            {
                if (o is Creature c && !ReferenceEquals(c, speaker) && !c.IsDestroyed
                    && c.Faction == party)
                {
                    yield return c;
                }
            }

            yield break;
        }

        // OnSpeech has already returned for area-less speakers on every volume except party chat.
        // Silent talk and any unknown volume fall to the 20 m talk range.
        var area = speaker.Area!;
        // Shouts reach the whole area.
        float range = volume switch
        {
            VolumeWhisper => WhisperRange,
            VolumeShout or VolumeSilentShout => float.MaxValue,
            _ => TalkRange,
        };

        // NPC speakers are heard only by creatures that hear them; non-creature
        // speakers only within the listener's hearing range.
        var creature = speaker as Creature;
        // PC speakers are filtered by distance alone. An NPC speaker also needs its id in the
        // listener's Heard set. A non-creature speaker must also be inside the listener's hearing
        // range: a placeable talking at 15 m reaches a listener with 10 m hearing only if it moves
        // within 10 m.
        bool needsHearing = creature is { IsPC: false };
        bool listenRange = speaker is not Creature;
        var perception = world.System<PerceptionSystem>();

        var found = new List<Creature>();
        foreach (var o in area.Objects)
        {
            if (o is not Creature c || ReferenceEquals(c, speaker) || c.IsDestroyed)
            {
                continue;
            }

            var dd = Vector3.Distance(c.Position, speaker.Position);
            if (dd > range || (needsHearing && !c.Society.Heard.Contains(speaker.Id)))
            {
                continue;
            }

            if (listenRange)
            {
                perception.Ranges(c, out _, out float hearing);
                if (dd > hearing)
                {
                    continue;
                }
            }

            found.Add(c);
        }

        // Listeners are yielded in order of their X position.
        foreach (var c in found.OrderBy(c => c.Position.X))
        {
            yield return c;
        }
    }
}
