/*
 * Finds the nth closest creature in an area that passes a list of (type, value) criteria. Find
 * filters the area's objects, tests each criterion through Matches and records squared distances.
 * It then sorts the matches and returns one by index. Matches hands reputation and perception
 * checks to two private helpers that read the perspective object's faction standing and its
 * seen/heard records.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Society;

/// <summary>
/// Criteria search behind the 'GetNearestCreature' family: the nth creature, closest first, in an
/// area that satisfies every (type, value) criterion. Dead creatures are excluded unless the search
/// asks for them (CREATURE_IS_ALIVE = FALSE); destroyed creatures are never candidates.
/// </summary>
public static class NearestCreature
{
    /// <summary>
    /// Criterion type codes read by Matches; any other code fails to match, and Find skips negative
    /// codes.
    /// </summary>
    public const int RacialType = 0;
    public const int PlayerChar = 1;
    public const int Class = 2;
    public const int Reputation = 3;
    public const int IsAlive = 4;
    public const int HasSpellEffect = 5;
    public const int DoesNotHaveSpellEffect = 6;
    public const int Perception = 7;

    /// <summary>Racial type value that matches every race.</summary>
    public const int RacialTypeAll = 28;

    /// <summary>Reputation values: the perspective's standing towards the creature.</summary>
    public const int RepFriend = 0;
    public const int RepEnemy = 1;
    public const int RepNeutral = 2;

    /// <summary>Perception values: whether the perspective has seen and/or heard the creature.</summary>
    public const int SeenAndHeard = 0;
    public const int NotSeenAndNotHeard = 1;
    public const int HeardAndNotSeen = 2;
    public const int SeenAndNotHeard = 3;
    public const int NotHeard = 4;
    public const int Heard = 5;
    public const int NotSeen = 6;
    public const int Seen = 7;

    /// <summary>
    /// A nth below 1 is treated as 1. Returns null when the area is null or fewer than nth
    /// creatures pass.
    /// </summary>
    public static Creature? Find(World world, Area? area, Vector3 from,
        GameObject? exclude, GameObject? perspective, int nth, params (int Type, int Value)[] criteria)
    {
        if (area == null) return null;
        nth = System.Math.Max(nth, 1);
        // A criterion of (IsAlive, 0) lets dead creatures past the pre-filter below. Matches still
        // checks it, so with that criterion only dead creatures survive.
        bool includeDead = criteria.Any(x => x.Type == IsAlive && x.Value == 0);

        var matches = new List<(Creature Creature, float DistSq)>();
        foreach (GameObject go in area.Objects)
        {
            if (go is not Creature creature || creature == exclude || creature.IsDestroyed)
            {
                continue;
            }
            if (!includeDead && SocietyService.IsDead(creature))
            {
                continue;
            }

            bool ok = true;
            for (int i = 0; i < criteria.Length; i++)
            {
                (int type, int value) = criteria[i];
                // A Class criterion counts only in the first slot. Given (RacialType, x), (Class,
                // y), the class test is skipped.
                if (type < 0 || (type == Class && i > 0))
                {
                    continue;
                }
                if (!Matches(world, creature, perspective, type, value))
                {
                    ok = false;
                    break;
                }
            }

            if (ok)
            {
                // Squared distance keeps the same order as true distance without a square root.
                matches.Add((creature, Vector3.DistanceSquared(creature.Position, from)));
            }
        }

        if (matches.Count < nth)
        {
            return null;
        }

        // Example: squared distances 4 (id 3), 4 (id 7) and 9. With nth 1 this returns id 7, and
        // with nth 3 the creature at 9.
        matches.Sort((a, b) => a.DistSq != b.DistSq
            ? a.DistSq.CompareTo(b.DistSq)
            : b.Creature.Id.CompareTo(a.Creature.Id)); // ties: the higher id first
        return matches[nth - 1].Creature;
    }

    public static bool Matches(World world, Creature c, GameObject? perspective, int type, int value)
    {
        // For IsAlive, a nonzero value requires a living creature and zero requires a dead one. A
        // Class entry needs a class with level above 0.
        return type switch
        {
            RacialType => value == RacialTypeAll || c.Race == value,
            PlayerChar => c.IsPC == (value != 0),
            Class => c.Classes.Any(k => k.Class == value && k.Level > 0),
            Reputation => Reputation_(world, c, perspective, value),
            IsAlive => SocietyService.IsDead(c) != (value != 0),
            HasSpellEffect => PerceptionSystem.Effects(c).Any(e => e.SpellId == value),
            DoesNotHaveSpellEffect => !PerceptionSystem.Effects(c).Any(e => e.SpellId == value),
            Perception => Perceived(c, perspective, value),
            _ => false,
        };
    }

    /// <summary>
    /// Without a perspective, no reputation value matches.
    /// </summary>
    private static bool Reputation_(World world, Creature c, GameObject? perspective, int value)
    {
        if (perspective == null) return false;
        int rep = world.Factions.ReputationOf(perspective, c);
        if (rep < 0) return false; // no reputation stored
        // Integer bands: 90 and up is friend, 10 and below is enemy, and 11 through 89 is neutral.
        // A standing of 50 matches only RepNeutral.
        return value switch
        {
            RepFriend => rep >= 90,
            RepEnemy => rep <= 10,
            RepNeutral => rep > 10 && rep < 90,
            _ => false,
        };
    }

    private static bool Perceived(Creature c, GameObject? perspective, int value)
    {
        // The perspective creature's seen/heard records of the target.
        bool seen = perspective is Creature p && p.Society.Seen.Contains(c.Id);
        bool heard = perspective is Creature q && q.Society.Heard.Contains(c.Id);
        return value switch
        {
            SeenAndHeard => seen && heard,
            NotSeenAndNotHeard => !seen && !heard,
            HeardAndNotSeen => heard && !seen,
            SeenAndNotHeard => seen && !heard,
            NotHeard => !heard,
            Heard => heard,
            NotSeen => !seen,
            Seen => seen,
            _ => false,
        };
    }
}
