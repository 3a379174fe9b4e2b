/*
 * Tests what players do to each other, using two connections on one server: the player list, party
 * invitations, leadership, kicking and leaving, and like or dislike reactions. Each request goes
 * out on one player's connection, and the outcome is awaited with Next and a predicate on the
 * parsed JSON of either player's notices. Party boils a party notice down to its leader and the
 * sorted ids of its player characters. Invited waits only for open invitations, because answering
 * one sends a closing notice of the same kind.
 */
using System.Text.Json;
using WelleDex.Net;

namespace WelleDex.Tests.Server;

public class PlaySocialTests
{
    static JsonElement Json(NotifyMessage notice) => JsonDocument.Parse(notice.Json).RootElement;
    /// <summary>
    /// Builds the {"other": id} body that the party and like requests share.
    /// </summary>
    static string Other(uint id) => JsonSerializer.Serialize(new { other = id });

    /// <summary>The party notice that <paramref name="match"/> takes: its leader and its players.</summary>
    static (uint Leader, uint[] Players) Party(Player player, Func<JsonElement, bool> match)
    {
        var party = Json(player.Next(MessageType.Notify, NotifyMessage.Read, n => n.Kind == "party" && match(Json(n))));
        // Keeps only members with isPC set and sorts their ids, so comparisons depend neither on
        // member order nor on members that are not players.
        return (party.GetProperty("leader").GetUInt32(), party.GetProperty("members").EnumerateArray()
            .Where(m => m.GetProperty("isPC").GetBoolean()).Select(m => m.GetProperty("id").GetUInt32()).Order().ToArray());
    }

    /// <summary>
    /// Counts every member, including those that are not players.
    /// </summary>
    static int Size(JsonElement party) => party.GetProperty("members").GetArrayLength();

    /// <summary>The invitation the player is shown, once it is open (an answer closes it with another notice).</summary>
    static JsonElement Invited(Player player) => Json(player.Next(MessageType.Notify, NotifyMessage.Read,
        n => n.Kind == "party-invitation" && Json(n).GetProperty("open").GetBoolean()));

    [Fact]
    public void APlayerInvitesAnotherWhoAcceptsIsMadeLeaderAndKicksTheFirstOut()
    {
        using var server = new StandInServer();
        using var tamsin = server.Join("Tamsin");
        using var corin = server.Join("Corin");
        uint t = tamsin.Enter(), c = corin.Enter();

        tamsin.Request("player-list");
        // Single requires that the list holds only Corin, without Tamsin herself.
        var listed = Json(tamsin.Notice("player-list")).GetProperty("players").EnumerateArray().Single();
        Assert.Equal((c, "Corin", false), (listed.GetProperty("id").GetUInt32(), listed.GetProperty("name").GetString(), listed.GetProperty("party").GetBoolean()));

        tamsin.Request("party-invite", Other(c));
        var invitation = Invited(corin);
        Assert.Equal(t, invitation.GetProperty("from").GetUInt32());
        corin.Request("party-answer", JsonSerializer.Serialize(new { from = t, answer = "accept" }));
        // Waits on the inviter's side for the party of two.
        var party = Party(tamsin, p => Size(p) == 2);
        Assert.Equal(t, party.Leader);
        Assert.Equal(new[] { t, c }.Order(), party.Players);

        tamsin.Request("party-leader", Other(c));
        // Corin sees himself named leader once the leadership passes.
        Assert.Equal(c, Party(corin, p => p.GetProperty("leader").GetUInt32() == c).Leader);
        corin.Request("party-kick", Other(t));
        // After the kick only Corin is left in his party.
        Assert.Equal([c], Party(corin, p => Size(p) == 1).Players);
    }

    [Fact]
    public void ADeclinedInvitationJoinsNoOneAndAMemberWhoLeavesLeavesTheLeaderAlone()
    {
        using var server = new StandInServer();
        using var tamsin = server.Join("Tamsin");
        using var corin = server.Join("Corin");
        uint t = tamsin.Enter(), c = corin.Enter();
        string answer(string how) => JsonSerializer.Serialize(new { from = t, answer = how });

        tamsin.Request("party-invite", Other(c));
        Invited(corin);
        corin.Request("party-answer", answer("decline"));
        // The decline closes Corin's invitation; only then may Tamsin's second one count.
        corin.Next(MessageType.Notify, NotifyMessage.Read, n => n.Kind == "party-invitation" && !Json(n).GetProperty("open").GetBoolean());
        tamsin.Request("player-list");
        // A declined invitation leaves Tamsin in no party.
        Assert.False(Json(tamsin.Notice("player-list")).GetProperty("inParty").GetBoolean());

        tamsin.Request("party-invite", Other(c));
        Invited(corin);
        corin.Request("party-answer", answer("accept"));
        Party(tamsin, p => Size(p) == 2);
        corin.Request("party-leave");
        // When Corin leaves, Tamsin stays alone in the party.
        Assert.Equal([t], Party(tamsin, p => Size(p) == 1).Players);
    }

    [Fact]
    public void ADislikeMakesTwoPlayersHostileToEachOtherAndALikeMakesThemNeutralAgain()
    {
        using var server = new StandInServer();
        using var tamsin = server.Join("Tamsin");
        using var corin = server.Join("Corin");
        uint t = tamsin.Enter(), c = corin.Enter();
        // Waits for the reaction the player is shown toward the other to become the one given.
        void Reacts(Player player, uint toward, int reaction) => player.Next(MessageType.Notify, NotifyMessage.Read,
            n => n.Kind == "reactions" && Json(n).TryGetProperty(toward.ToString(), out var r) && r.GetInt32() == reaction);
        // Before any request, Corin's reaction toward Tamsin is 0.
        Reacts(corin, t, 0);

        tamsin.Request("pc-like", JsonSerializer.Serialize(new { other = c, like = false }));
        // One player's dislike changes the reaction shown on both sides.
        Reacts(tamsin, c, 2);
        Reacts(corin, t, 2);
        tamsin.Request("player-list");
        // Corin is the only other player, so entry 0 is his.
        Assert.True(Json(tamsin.Notice("player-list")).GetProperty("players")[0].GetProperty("dislike").GetBoolean());

        tamsin.Request("pc-like", JsonSerializer.Serialize(new { other = c, like = true }));
        // A like returns both sides to 0.
        Reacts(tamsin, c, 0);
        Reacts(corin, t, 0);
    }
}
