using System.Text.Json;
using WelleDex.Net;

namespace WelleDex.Tests.Server;

public class PlayProgressionTests
{
    static JsonElement Json(NotifyMessage notice) => JsonDocument.Parse(notice.Json).RootElement;

    /// <summary>Joins and creates <paramref name="character"/> in the creation wizard.</summary>
    internal static Player Create(StandInServer server, string name, string character)
    {
        var player = server.Join(name);
        player.Next(MessageType.CharacterList, CharacterListMessage.Read);
        player.Request("chargen-create", character);
        var result = Json(player.Notice("chargen-result"));
        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        return player;
    }

    [Fact]
    public void ALevelIsRefusedWithoutTheExperienceAndAppliedOnceTheQuestHasEarnedIt()
    {
        using var server = new StandInServer("--vault Server --character-selection");
        using var player = Create(server, "Tamsin", CharacterTests.Ada);
        player.Enter();
        const string apply = """{"choice":{"class":0}}""";

        player.Request("levelup-apply", apply);
        var refused = Json(player.Notice("levelup-result"));
        Assert.False(refused.GetProperty("ok").GetBoolean());
        Assert.Equal("xp", refused.GetProperty("errors")[0].GetProperty("code").GetString());

        EarnLevelTwo(player);
        player.Request("levelup-data");
        var data = Json(player.Notice("levelup-data"));
        Assert.Equal((1000, 0), (data.GetProperty("xp").GetInt32(), data.GetProperty("classes")[0].GetProperty("cls").GetInt32()));
        player.Request("levelup-apply", apply);
        var applied = Json(player.Notice("levelup-result"));
        Assert.True(applied.GetProperty("ok").GetBoolean(), applied.ToString());
        Assert.Equal(2, applied.GetProperty("level").GetInt32());
    }

    /// <summary>Takes the player down to the cellar, whose script gives the experience for level 2.</summary>
    static void EarnLevelTwo(Player player)
    {
        player.Send(new ActionRequestMessage { Action = ActionKind.Use, Target = player.Seen.Values.Single(s => s.Tag == "to_cellar").ObjectId }.Write());
        player.Notice("xp-changed");
    }

    [Theory]
    [InlineData("""{"class":7}""", "class")]
    public void AnIllegalLevelIsRefusedWithWhatItBreaksAndTheCharacterStaysAsItWas(string choice, string code)
    {
        using var server = new StandInServer("--vault Server --character-selection");
        using var player = Create(server, "Tamsin", CharacterTests.Ada);
        player.Enter();
        EarnLevelTwo(player);

        player.Request("levelup-apply", $$"""{"choice":{{choice}}}""");

        var result = Json(player.Notice("levelup-result"));
        Assert.Equal((false, 1), (result.GetProperty("ok").GetBoolean(), result.GetProperty("level").GetInt32()));
        Assert.True(result.GetProperty("errors").EnumerateArray().Any(e => e.GetProperty("code").GetString() == code), result.ToString());
    }
}
