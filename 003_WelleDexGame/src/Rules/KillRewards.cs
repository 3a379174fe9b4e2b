using System.Numerics;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Objects;
using WelleDex.Game.Society;

namespace WelleDex.Game.Rules;

/// <summary>
/// Grants the XP players earn for a kill and posts the kill message to the combat log.
///
///  - who shares: the party of the killer's player master — every member and, in turn, their
///    associates — alive and within <see cref="ShareRange"/> of the victim (the killer always).
///    Only players receive XP; associates only thin the shares.
///  - how much: the xptable entry for the party's average level at the victim's rounded challenge
///    rating, scaled by the world's XP scale / 10 and divided among the players plus a quarter per
///    associate.
///  - killing a party member, a player or an associate earns nothing; a player who dies gets the
///    line all the same.
/// </summary>
public sealed class KillRewards : IWorldSystem
{
    /// <summary>The distance from the victim within which a party member shares the kill.</summary>
    public const float ShareRange = 40f;
    private const int KilledStrref = 10474;   // <CUSTOM0> killed <CUSTOM1>

    private readonly World _world;
    private readonly Dictionary<uint, Award> _pending = new();

    public KillRewards(World world) => _world = world;
    public void Step(float dt) { }

    public void Died(Creature victim, uint killerId)
    {
        Award award = Compute(victim, killerId);
        if (award is null) return;
        // A second death of the same victim before the flush replaces the pending award rather
        // than adding to it.
        _pending[victim.Id] = award;
        // The award waits in _pending so that Flush settles it exactly once, whether this deferred
        // call or an earlier direct Flush gets there first.
        _world.After(0, () => Flush(victim), true);
    }

    /// <summary>Make a settled kill settle: the log line and the XP. Only once.</summary>
    public void Flush(GameObject victim)
    {
        // Remove both fetches and claims the award, so a repeated Flush for the same victim does
        // nothing.
        if (!_pending.Remove(victim.Id, out Award award)) return;
        foreach ((Creature pc, int amount) in award.Players)
        {
            // Players who earn 0 still get the log line below.
            if (amount > 0) CreatureRules.GiveXP(_world, pc, amount, quest: true);
            _world.Output?.SendFeedback(pc, award.Line, FeedbackKind.Message);
        }
    }

    private Award? Compute(Creature victim, uint killerId)
    {
        Creature? killer = _world.Get<Creature>(killerId);
        if (killer is null)
        {
            // With no killer, only a player's death is reported.
            if (!IsPlayer(victim)) return null;
            string line = Tlk(KilledStrref, "<CUSTOM0> killed <CUSTOM1>")
                .Replace("<CUSTOM0>", "Someone").Replace("<CUSTOM1>", Name(victim));
            return new Award(line, new List<(Creature, int)> { (victim, 0) });
        }

        string text = Tlk(KilledStrref, "<CUSTOM0> killed <CUSTOM1>")
            .Replace("<CUSTOM0>", Name(killer)).Replace("<CUSTOM1>", Name(victim));
        List<(Creature Pc, int Amount)> awards = new();

        Creature? master = AssociateService.PlayerMaster(_world, killer);
        if (master is not null)
        {
            PartyService party = PartyService.Of(_world);
            List<Creature> group = new();
            // DefaultIfEmpty makes a master with no party a group of one.
            foreach (Creature m in party.Members(party.Ensure(master)).DefaultIfEmpty(master))
            {
                group.Add(m);
                AddAssociates(m, group);
            }
            List<Creature> everybody = group
                .Where(m => m != victim && !m.IsDead && !m.IsDestroyed && m.CurrentHitPoints > 0 && (m == killer || InRange(m, victim)))
                .ToList();
            List<Creature> players = everybody.Where(IsPlayer).ToList();
            int associates = everybody.Count - players.Count;
            // Killing one of the party, a player or an associate earns nothing.
            bool everyone = group.Contains(victim) || victim.IsPC || victim.AssociateType is >= 2 and <= 4;
            // The party it's divided between.
            int partyLevel = PartyLevel(_world, players);
            foreach (Creature pc in players)
                awards.Add((pc, everyone ? 0 : Amount(_world, partyLevel, victim.ChallengeRating, _world.XPScale, players.Count, associates)));
        }

        // A player victim always gets the line, even when outside the killer's group or when there
        // is no player master.
        if (IsPlayer(victim) && !awards.Any(a => a.Pc == victim)) awards.Add((victim, 0));
        // Null when nobody is told, e.g. a killer with no player master killing a non-player.
        return awards.Count > 0 ? new Award(text, awards) : null;
    }

    /// <summary>
    /// A PC with a FamiliarMaster set is not counted as a player.
    /// </summary>
    private static bool IsPlayer(Creature c) => c.IsPC && c.Player?.FamiliarMaster is null;

    /// <summary>
    /// The party's level: the average over the players of the higher of their class levels and the
    /// level their XP is worth, kept between 1 and the maximum level; 1 when there are no players.
    /// </summary>
    public static int PartyLevel(World w, IReadOnlyList<Creature> players)
    {
        if (players.Count == 0) return 1;
        // Integer average, e.g. levels 5 and 8 give (5 + 8) / 2 = 6.
        int total = players.Sum(p => Math.Max(p.TotalLevel, CreatureRules.LevelForXP(w, p.Experience)));
        return Math.Clamp(total / players.Count, 1, CreatureRules.MaxLevel);
    }

    /// <summary>
    /// The XP each of <paramref name="players"/> players gets: the xptable entry for
    /// <paramref name="partyLevel"/> at the rounded challenge rating, times <paramref name="scale"/>/10,
    /// divided among the players and a quarter share per associate (<paramref name="associates"/>).
    /// </summary>
    public static int Amount(World w, int partyLevel, float challengeRating, int scale, int players, int associates)
    {
        if (scale <= 0 || players <= 0) return 0;
        TwoDA table = w.Resources.TwoDA("xptable");
        if (table.RowCount == 0) return 0;
        // Row 0 holds level 1; levels past the table use its last row.
        int row = Math.Clamp(partyLevel - 1, 0, table.RowCount - 1);
        // Adding 0.49 and truncating rounds, e.g. CR 2.5 gives column C2 and 2.51 gives C3.
        // Columns run C0 to C40.
        int cr = Math.Clamp((int)(challengeRating + 0.49f), 0, 40);
        // A missing or non-numeric cell gives 0 XP.
        if (!float.TryParse(table.Get(row, "C" + cr), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float divisor)) return 0;
        // E.g. an entry of 300 at scale 10, shared by 2 players and 2 associates: 300 / 2.5 = 120
        // each.
        float share = divisor * (scale / 10f);
        float parts = players + associates * 0.25f;
        if (parts >= 1) share /= parts;
        // Capped before the cast so a huge share can't overflow int.
        return (int)Math.Min(int.MaxValue, share);
    }

    /// <summary>The same, measured at <paramref name="pc"/>'s own level.</summary>
    public static int Amount(World w, Creature pc, float challengeRating, int scale, int players, int associates)
        => Amount(w, PartyLevel(w, new[] { pc }), challengeRating, scale, players, associates);

    private void AddAssociates(Creature master, List<Creature> into)
    {
        foreach (Creature a in AssociateService.AllAssociates(_world, master))
        {
            // Skips associates already listed, so a chain that loops back, or one reached twice,
            // adds nothing more.
            if (into.Contains(a)) continue;
            into.Add(a);
            AddAssociates(a, into);
        }
    }

    /// <summary>
    /// Creatures in no area, or in different areas, are never in range.
    /// </summary>
    private static bool InRange(Creature member, Creature victim)
        => member.Area is not null && member.Area == victim.Area
           && Vector3.Distance(member.Position, victim.Position) <= ShareRange;

    private string Name(GameObject o)
    {
        string n = o.DisplayName(_world.Resources.Talk);
        // Falls back to the tag when there is no display name.
        return string.IsNullOrEmpty(n) ? o.Tag : n;
    }

    private string Tlk(int strref, string fallback)
    {
        string? text = _world.TlkStringOverridden(strref);
        return string.IsNullOrEmpty(text) ? fallback : text;
    }

    private sealed record Award(string Line, List<(Creature Pc, int Amount)> Players);
}
