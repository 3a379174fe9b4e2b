/*
 * Tests characters kept in the server vault when the server runs with --vault Server and
 * --character-selection. A joining player gets a CharacterList, creates a character with a
 * chargen-create request, and on the next login finds it listed and can choose it. Illegal
 * characters are refused with the field they break named in the errors. A last test checks how
 * NewCharacter.FromJson reads JSON nulls.
 */
using System.Text.Json;
using WelleDex.Game.Progression;
using WelleDex.Net;

namespace WelleDex.Tests.Server;

public class CharacterTests
{
    /// <summary>A legal first-level character of the stand-in's one class, as the creation wizard sends it.</summary>
    internal const string Ada =
        """{"character":{"firstName":"Ada","lastName":"Vale","race":0,"gender":1,"portraitId":0,"abilities":[14,14,14,10,10,10],"level":{"class":4}}}""";

    [Fact]
    public void ANewCharacterIsSavedToTheVaultListedAtTheNextLogInAndChosen()
    {
        using var server = new StandInServer("--vault Server --character-selection");
        // The first connection is disposed before the second join, so the second login is a new
        // session that must find the saved character.
        using (var first = server.Join("Tamsin"))
        {
            var list = first.Next(MessageType.CharacterList, CharacterListMessage.Read);
            Assert.True(list.AllowNew);
            Assert.Empty(list.Characters);
            first.Request("chargen-create", Ada);
            var result = first.Notice("chargen-result").Json;
            // The raw result is passed as the assertion message, so a failure shows the server's
            // errors.
            Assert.True(JsonDocument.Parse(result).RootElement.GetProperty("ok").GetBoolean(), result);
            first.Enter();
        }

        using var again = server.Join("Tamsin");
        var entry = Assert.Single(again.Next(MessageType.CharacterList, CharacterListMessage.Read).Characters);
        // The saved file lives under user/servervault, in a folder named after the player, with
        // the .bic extension.
        Assert.True(File.Exists(Path.Combine(server.Root, "user", "servervault", "Tamsin", entry.File + ".bic")));
        Assert.Equal(("Ada Vale", 1), (entry.Name, entry.Level));
        again.Send(new CharacterChoiceMessage { File = entry.File }.Write());
        // The spawn seen for the chosen character must carry the first and last names joined by a
        // space.
        Assert.Equal("Ada Vale", again.Seen[again.Enter()].Name);
    }

    public static TheoryData<string, string> Rejections => new()
    {
        // the character sent, the field the error names
        { Ada.Replace("\"Ada\"", "\"\""), "name" },
        { Ada.Replace("\"race\":0", "\"race\":7"), "race" },
        { Ada.Replace("[14,14,14,10,10,10]", "[18,18,18,18,18,18]"), "abilities" },
    };

    [Theory]
    [MemberData(nameof(Rejections))]
    public void AnIllegalCharacterIsRefusedWithTheFieldItBreaks(string character, string field)
    {
        using var server = new StandInServer("--vault Server --character-selection");
        using var player = server.Join("Tamsin");
        player.Next(MessageType.CharacterList, CharacterListMessage.Read);

        player.Request("chargen-create", character);
        var result = JsonDocument.Parse(player.Notice("chargen-result").Json).RootElement;
        Assert.False(result.GetProperty("ok").GetBoolean());
        // Only membership is checked, so other errors may appear next to the named field.
        Assert.Contains(result.GetProperty("errors").EnumerateArray(), e => e.GetProperty("field").GetString() == field);
    }

    [Fact]
    public void ANullInThePostedCharacterReadsAsZeroOrTheFieldsDefault()
    {
        var posted = NewCharacter.FromJson(JsonDocument.Parse(
            """{"abilities":[14,null,14,10,10,10],"level":{"class":null,"feats":[null]}}""").RootElement);

        Assert.Equal([14, 0, 14, 10, 10, 10], posted.Abilities);
        // A null ability reads as 0, a null class reads as -1, and a null feat entry is dropped,
        // leaving no feats.
        Assert.Equal((-1, 0), (posted.Level.Class, posted.Level.Feats.Count));
    }
}
