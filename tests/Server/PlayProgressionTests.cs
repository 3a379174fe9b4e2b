/*
 * Tests level-up, spell preparation and casting, counterspelling and the abilities panel, using
 * characters built through the creation wizard on a server started with character selection.
 * Create joins, waits for the character list, sends the character JSON and asserts success,
 * returning a player that still has to Enter. EarnLevelTwo and GoDown both use the cellar
 * transition: one waits for the experience its script grants, the other for the barrel in the new
 * area. FirstSlot reads the wizard's first spell slot from a "spellbook" notice, and Bea is the
 * character that prepares Spark.
 */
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
        // Creation is sent only after the character list arrives.
        player.Next(MessageType.CharacterList, CharacterListMessage.Read);
        player.Request("chargen-create", character);
        var result = Json(player.Notice("chargen-result"));
        // On failure the whole result JSON becomes the assertion message.
        Assert.True(result.GetProperty("ok").GetBoolean(), result.ToString());
        return player;
    }

    [Fact]
    public void ALevelIsRefusedWithoutTheExperienceAndAppliedOnceTheQuestHasEarnedIt()
    {
        using var server = new StandInServer("--vault Server --character-selection");
        using var player = Create(server, "Tamsin", CharacterTests.Ada);
        player.Enter();
        const string apply = """{"choice":{"class":4}}""";

        player.Request("levelup-apply", apply);
        var refused = Json(player.Notice("levelup-result"));
        Assert.False(refused.GetProperty("ok").GetBoolean());
        // The refusal lists its errors, and the first one has code "xp".
        Assert.Equal("xp", refused.GetProperty("errors")[0].GetProperty("code").GetString());

        EarnLevelTwo(player);
        player.Request("levelup-data");
        var data = Json(player.Notice("levelup-data"));
        // After the cellar, the data shows 1000 experience, and class 4 is the first class
        // offered.
        Assert.Equal((1000, 4), (data.GetProperty("xp").GetInt32(), data.GetProperty("classes")[0].GetProperty("id").GetInt32()));
        player.Request("levelup-apply", apply);
        var applied = Json(player.Notice("levelup-result"));
        Assert.True(applied.GetProperty("ok").GetBoolean(), applied.ToString());
        Assert.Equal(2, applied.GetProperty("level").GetInt32());
    }

    /// <summary>Takes the player down to the cellar, whose script gives the experience for level 2.</summary>
    internal static void EarnLevelTwo(Player player)
    {
        player.Send(new ActionRequestMessage { Action = ActionKind.Use, Target = player.Seen.Values.Single(s => s.Tag == "to_cellar").ObjectId }.Write());
        // Returns once the cellar's script has reported the experience change.
        player.Notice("xp-changed");
    }

    [Theory]
    [InlineData("""{"class":7}""", "class")]
    [InlineData("""{"class":4,"skills":{"4":99}}""", "skills")]
    [InlineData("""{"class":4,"feats":[999]}""", "feats")]
    public void AnIllegalLevelIsRefusedWithWhatItBreaksAndTheCharacterStaysAsItWas(string choice, string code)
    {
        using var server = new StandInServer("--vault Server --character-selection");
        using var player = Create(server, "Tamsin", CharacterTests.Ada);
        player.Enter();
        EarnLevelTwo(player);

        // With $$ only double braces interpolate, so {{choice}} inserts the case's JSON and the
        // single braces stay literal, for example {"choice":{"class":7}}.
        player.Request("levelup-apply", $$"""{"choice":{{choice}}}""");

        var result = Json(player.Notice("levelup-result"));
        // A refused level leaves the character at level 1.
        Assert.Equal((false, 1), (result.GetProperty("ok").GetBoolean(), result.GetProperty("level").GetInt32()));
        Assert.True(result.GetProperty("errors").EnumerateArray().Any(e => e.GetProperty("code").GetString() == code), result.ToString());
    }

    /// <summary>A first-level wizard, who prepares the spell Spark.</summary>
    internal const string Bea =
        """{"character":{"firstName":"Bea","lastName":"Vale","race":0,"gender":1,"portraitId":0,"abilities":[10,10,14,16,10,10],"level":{"class":10}}}""";

    static string J(object o) => JsonSerializer.Serialize(o);

    /// <summary>Takes the player down to the cellar and waits for the barrel there.</summary>
    static uint GoDown(Player player)
    {
        player.Send(new ActionRequestMessage { Action = ActionKind.Use, Target = player.Seen.Values.Single(s => s.Tag == "to_cellar").ObjectId }.Write());
        // Waits for the new area to load before waiting for the barrel's spawn in it.
        player.Next(MessageType.LoadArea, LoadAreaMessage.Read);
        return player.Next(MessageType.Spawn, SpawnMessage.Read, s => s.Tag == "barrel").ObjectId;
    }

    /// <summary>The spellbook's level-0 slot 0 of the wizard: its spell and whether it is ready.</summary>
    static (int Spell, bool Ready) FirstSlot(JsonElement book)
    {
        // The first class, its level-0 list and that list's slot 0.
        var slot = book.GetProperty("classes")[0].GetProperty("levels")[0].GetProperty("slots")[0];
        return (slot.GetProperty("spell").GetInt32(), slot.GetProperty("ready").GetBoolean());
    }

    [Fact]
    public void APriestMemorizesSparkRestsAndCastsItAtTheBarrel()
    {
        using var server = new StandInServer("--vault Server --character-selection");
        using var player = Create(server, "Tamsin", Bea);
        player.Enter();

        player.Request("spell-memorize", J(new { @class = 10, level = 0, slot = 0, spell = 0 }));
        // The slot holds spell 0 at once but is not ready until the player rests.
        Assert.Equal((0, false), FirstSlot(Json(player.Notice("spellbook"))));
        uint barrel = GoDown(player);
        player.Request("rest");
        // Rest notices report several states; only "finished" means the slots have been readied.
        player.Next(MessageType.Notify, NotifyMessage.Read, n => n.Kind == "rest" && Json(n).GetProperty("state").GetString() == "finished");
        Assert.Equal((0, true), FirstSlot(Json(player.Notice("spellbook"))));

        player.Request("cast-spell", J(new { spell = 0, target = barrel, @class = 10 }));

        Assert.Equal(barrel, Json(player.Notice("spell-cast")).GetProperty("target").GetUInt32());
        // The spell's hit reaches the barrel as an "hp-change" of -1.
        Assert.Equal(-1, Json(player.Next(MessageType.Notify, NotifyMessage.Read, n => n.Kind == "hp-change" && n.Subject == barrel)).GetProperty("amount").GetInt32());
    }

    [Theory]
    [InlineData(4, 0, 0, 0, "That class doesn't prepare spells.")]
    [InlineData(10, 0, 9, 0, "There is no such spell slot.")]
    [InlineData(10, 0, 0, 5, "Unknown spell.")]
    [InlineData(10, 1, 0, 0, "You can't prepare that spell in this slot.")]
    public void AMemorizationIsRefusedForAClassThatDoesNotPrepareASlotOrSpellThatIsNotThereOrASpellOfAnotherLevel(
        int cls, int level, int slot, int spell, string refusal)
    {
        using var server = new StandInServer("--vault Server --character-selection");
        using var player = Create(server, "Tamsin", Bea);
        player.Enter();

        player.Request("spell-memorize", J(new { @class = cls, level, slot, spell }));

        Assert.Equal(refusal, Json(player.Notice("spellbook-error")).GetProperty("message").GetString());
        // A refusal leaves the first slot as a fresh character has it: spell -1, not ready.
        Assert.Equal((-1, false), FirstSlot(Json(player.Notice("spellbook"))));
    }

    [Fact]
    public void ACounterspellWithoutASpellPreparedLetsTheSpellThrough()
    {
        using var server = new StandInServer("--vault Server --character-selection");
        using var bea = Create(server, "Tamsin", Bea);
        // A second wizard like Bea, with only the first name changed.
        using var cas = Create(server, "Corin", Bea.Replace("\"Bea\"", "\"Cas\""));
        uint caster = bea.Enter();
        cas.Enter();
        // Only Bea prepares a spell, so Cas counterspells with nothing prepared.
        bea.Request("spell-memorize", J(new { @class = 10, level = 0, slot = 0, spell = 0 }));
        uint barrel = GoDown(bea);
        // Cas goes down too, so the later wait for the barrel's "hp-change" runs on a player who
        // is in the cellar.
        GoDown(cas);
        bea.Request("rest");
        bea.Next(MessageType.Notify, NotifyMessage.Read, n => n.Kind == "rest" && Json(n).GetProperty("state").GetString() == "finished");

        cas.Request("counterspell", J(new { target = caster }));
        // The counterspell sends nothing back, but Cas's requests are handled in order: the spellbook asked for next
        // comes once the counterspell is in place, and only then does Bea cast.
        cas.Request("spellbook");
        cas.Notice("spellbook");
        bea.Request("cast-spell", J(new { spell = 0, target = barrel, @class = 10 }));

        // A countered spell would never reach the barrel.
        cas.Next(MessageType.Notify, NotifyMessage.Read, n => n.Kind == "hp-change" && n.Subject == barrel);
    }

    [Fact]
    public void TheAbilitiesPanelOffersTheWarriorsFeatAndSkillsAndUsesThemAndAnItemsSpell()
    {
        using var server = new StandInServer("--vault Server --character-selection");
        using var player = Create(server, "Tamsin", CharacterTests.Ada);
        player.Enter();
        uint rat = player.Seen.Values.Single(s => s.Tag == "rat").ObjectId, stone = player.Seen.Values.Single(s => s.Tag == "it_spark").ObjectId;
        // Reads the mode number and whether it is now on from an "action-mode" notice.
        static (int Mode, bool On) Mode(NotifyMessage n) => (Json(n).GetProperty("mode").GetInt32(), Json(n).GetProperty("on").GetBoolean());

        player.Request("abilities");
        var offered = Json(player.Notice("abilities"));
        Assert.Contains(offered.GetProperty("modes").EnumerateArray(), m => m.GetProperty("feat").GetInt32() == 28);
        Assert.Contains(offered.GetProperty("skills").EnumerateArray(), s => s.GetProperty("skill").GetInt32() == 4);

        player.Request("use-feat", J(new { feat = 28 }));
        // Feat 28 turns mode 3 on.
        Assert.Equal((3, true), Mode(player.Notice("action-mode")));
        player.Request("use-skill", J(new { skill = 5 }));
        // Skill 5 turns mode 1 on.
        Assert.Equal((1, true), Mode(player.Notice("action-mode")));
        player.Send(new ActionRequestMessage { Action = ActionKind.Use, Target = stone }.Write());
        player.Notice("item-acquired");
        // Casts through the stone's property 0 at the rat; the stone has to be held first, which
        // the "item-acquired" wait above ensures.
        player.Request("use-item", J(new { item = stone, prop = 0, target = rat }));
        var cast = Json(player.Notice("spell-cast"));
        // The cast reports spell 0 and names the stone as the item it came from.
        Assert.Equal((0, stone), (cast.GetProperty("spell").GetInt32(), cast.GetProperty("item").GetUInt32()));
        player.Next(MessageType.Notify, NotifyMessage.Read, n => n.Kind == "hp-change" && n.Subject == rat);
    }

    [Fact]
    public void AFeatTheCharacterLacksIsNotUsedAndHealingSomeoneUnhurtIsRefused()
    {
        using var server = new StandInServer("--vault Server --character-selection");
        using var player = Create(server, "Tamsin", Bea);
        uint self = player.Enter();

        player.Request("use-feat", J(new { feat = 28 }));
        // Bea lacks feat 28, so no "action-mode" notice may arrive.
        Assert.Null(player.TryNext(MessageType.Notify, NotifyMessage.Read, n => n.Kind == "action-mode"));
        player.Request("use-skill", J(new { skill = 4, target = self }));

        // Healing Bea herself while unhurt is refused by this chat line.
        player.Chat(c => c.Text == "Invalid Target. Valid targets for Heal are any creature that is diseased, poisoned, or injured.");
    }
}
