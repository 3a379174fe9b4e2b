/*
 * Each test starts a StandInServer with its own switches, joins a player and drives it with
 * requests, then waits for a notice or chat line by kind or text. Player.Next uses up every
 * message up to its match, so the waits follow the order in which the server sends replies.
 */
using System.Text.Json;
using WelleDex.Net;

namespace WelleDex.Tests.Server;

/// <summary>The jobs that read the stand-in's data: the names and lines of its base talk table, its skills, its
/// class rows, its script constants and its encounter blueprint.</summary>
public class StandInDataTests
{
    /// <summary>
    /// Notify messages carry their payload as a JSON string; this parses it and returns the root
    /// for property lookups.
    /// </summary>
    static JsonElement Json(NotifyMessage notice) => JsonDocument.Parse(notice.Json).RootElement;

    [Fact]
    public void TheCreationScreensOfferHumanAndACharacterIsMadeOfIt()
    {
        using var server = new StandInServer("--vault Server --character-selection");
        using var player = server.Join("Tamsin");
        // The join with --character-selection is answered with a character list; waiting for it
        // clears it from the inbox before the chargen requests go out.
        player.Next(MessageType.CharacterList, CharacterListMessage.Read);

        player.Request("chargen-data");
        var data = Json(player.Notice("chargen-data"));
        // Assert.Single fails unless exactly one race is offered.
        var race = Assert.Single(data.GetProperty("races").EnumerateArray());
        var fighter = data.GetProperty("classes").EnumerateArray().Single(c => c.GetProperty("name").GetString() == "Fighter");
        Assert.Equal("Human", race.GetProperty("name").GetString());
        // CharacterTests.Ada holds "race":0 and "class":4; these replacements put in the ids the
        // server reported, and Replace leaves the text unchanged if a substring is absent.
        player.Request("chargen-create", CharacterTests.Ada.Replace("\"race\":0", $"\"race\":{race.GetProperty("id")}")
            .Replace("\"class\":4", $"\"class\":{fighter.GetProperty("id")}"));

        var result = Json(player.Notice("chargen-result"));
        // Passing the result text as the message shows the server's whole reply when the check
        // fails.
        Assert.True(result.GetProperty("ok").GetBoolean(), result.ToString());
    }

    [Fact]
    public void ALevelUpBuysARankOfHeal()
    {
        using var server = new StandInServer("--vault Server --character-selection");
        using var player = PlayProgressionTests.Create(server, "Tamsin", CharacterTests.Ada);
        player.Enter();
        PlayProgressionTests.EarnLevelTwo(player);

        // Chooses class id 4 and one rank in the skill keyed "4", the key being the id as a
        // string.
        player.Request("levelup-apply", """{"choice":{"class":4,"skills":{"4":1}}}""");

        var result = Json(player.Notice("levelup-result"));
        Assert.True(result.GetProperty("ok").GetBoolean(), result.ToString());
    }

    [Fact]
    public void TheJoinLineTheFallbackCharactersClassAndTheRestRefusalReadAsText()
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        player.Enter();
        // The join line goes out on the server channel after entry, so Enter must come first.
        player.Chat(c => c.Channel == ChatChannel.Server && c.Text == "Tamsin has joined as a player.");

        player.Request("character");
        Assert.Equal("Fighter", Json(player.Notice("character-sheet")).GetProperty("classes")[0].GetProperty("name").GetString());
        player.Request("rest");
        player.Chat(c => c.Text == "You cannot rest with enemies nearby.");
    }

    [Fact]
    public void AScriptCountsTheEffectsThroughTheEffectPlugin()
    {
        // The script reads the effect count, applies one permanent effect, reads it again and
        // tells the difference, so "1" means exactly one effect was added.
        using var server = Scripted.Server("", [("nx_count", """
            NWNXPushObject(OBJECT_SELF); NWNXCall("NWNX_Effect", "GetTrueEffectCount");
            int before = NWNXPopInt();
            ApplyEffectToObject(DURATION_TYPE_PERMANENT, EffectTemporaryHitpoints(2), OBJECT_SELF);
            NWNXPushObject(OBJECT_SELF); NWNXCall("NWNX_Effect", "GetTrueEffectCount");
            Tell(IntToString(NWNXPopInt() - before));
            """)]);
        using var player = server.Join("Tamsin");
        player.Enter();

        Assert.Equal("1", Scripted.Run(player, "nx_count"));
    }

    [Fact]
    public void ADungeonMasterSpawnsTheEncounter()
    {
        using var server = new StandInServer("--dm-password master");
        using var dm = server.Join("Gamemaster", dm: true, dmPassword: "master");
        dm.Enter();

        dm.Request("dm-spawn", JsonSerializer.Serialize(new { kind = "encounter", resref = "enc_rats", pos = new[] { 6f, 8f, 0f } }));

        // Matching "Could not" as well means a refusal fails the assertion showing its text,
        // rather than timing out.
        Assert.Equal("Created Rats (enc_rats).", dm.Chat(c => c.Text.StartsWith("Created") || c.Text.StartsWith("Could not")).Text);
    }
}
