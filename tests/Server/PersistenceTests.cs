/*
 * Checks what persists beyond a running script or session: campaign database values and objects
 * set and read by scripts, and characters exported to the server or local vault. Scripted.Server
 * builds a server with named scripts, and Scripted.Run runs one for the player and returns what it
 * told. The campaign tests look at the database files under user/database, one per campaign name.
 * The vault tests read the Experience field from the character's .bic file, polling because the
 * export happens some time after the triggering event.
 */
using System.Diagnostics;
using WelleDex.Aurora.Formats;
using WelleDex.Net;

namespace WelleDex.Tests.Server;

public class PersistenceTests
{
    [Fact]
    public void ACampaignValueSetByAScriptIsReadBackFromTheCampaignDatabase()
    {
        // Setting and reading happen in separate scripts, so the 7 read back comes from the
        // database rather than from the setting script.
        using var server = Scripted.Server("", [
            ("sc_set", "SetCampaignInt(\"standin\", \"visits\", 7, OBJECT_SELF); Tell(\"set\");"),
            ("sc_get", "Tell(IntToString(GetCampaignInt(\"standin\", \"visits\", OBJECT_SELF)));")]);
        using var player = server.Join("Tamsin");
        player.Enter();

        Assert.Equal("set", Scripted.Run(player, "sc_set"));

        Assert.Equal("7", Scripted.Run(player, "sc_get"));
        Assert.True(File.Exists(Path.Combine(server.Root, "user", "database", "standin.sqlite3")));
    }

    [Theory]
    // a value is kept for the player it was set for, and of the type it was set as
    [InlineData("SetCampaignString(\"standin\", \"motto\", \"Onward\", OBJECT_SELF);", "GetCampaignString(\"standin\", \"motto\", OBJECT_SELF)", "Onward")]
    [InlineData("SetCampaignInt(\"standin\", \"visits\", 7, OBJECT_SELF);", "IntToString(GetCampaignInt(\"standin\", \"visits\", OBJECT_INVALID))", "0")]
    [InlineData("SetCampaignInt(\"standin\", \"visits\", 7, OBJECT_SELF);", "GetCampaignString(\"standin\", \"visits\", OBJECT_SELF)", "")]
    // a campaign never written reads as nothing and is not made by reading it
    [InlineData("", "IntToString(GetCampaignInt(\"unwritten\", \"visits\", OBJECT_SELF))", "0")]
    public void ACampaignValueIsReadBackOnlyUnderItsPlayerAndType(string set, string get, string read)
    {
        // Each row's setting call and its reading call run in one script, in that order.
        using var server = Scripted.Server("", [("sc_campaign", set + " Tell(" + get + ");")]);
        using var player = server.Join("Tamsin");
        player.Enter();

        Assert.Equal(read, Scripted.Run(player, "sc_campaign"));
        // No row may create unwritten.sqlite3; only the last row reads that campaign, and reading
        // alone must not make the file.
        Assert.False(File.Exists(Path.Combine(server.Root, "user", "database", "unwritten.sqlite3")));
    }

    [Fact]
    public void AnObjectStoredInTheCampaignDatabaseIsRetrievedIntoAnInventory()
    {
        // The torch is destroyed after storing, so the one retrieved is a new object made from the
        // stored copy, placed in OBJECT_SELF's inventory.
        using var server = Scripted.Server("", [
            ("sc_store", "object o = GetObjectByTag(\"torch\", 0); Tell(IntToString(StoreCampaignObject(\"standin\", \"torch\", o))); DestroyObject(o);"),
            ("sc_fetch", "object o = RetrieveCampaignObject(\"standin\", \"torch\", GetLocation(OBJECT_SELF), OBJECT_SELF); Tell(GetTag(o) + \" \" + GetName(o) + \" held by \" + GetName(GetItemPossessor(o)));")]);
        using var player = server.Join("Tamsin");
        player.Enter();

        // StoreCampaignObject tells 1 when the store succeeds.
        Assert.Equal("1", Scripted.Run(player, "sc_store"));

        Assert.Equal("torch Torch held by Tamsin", Scripted.Run(player, "sc_fetch"));
    }

    [Theory]
    [InlineData("IntToString(StoreCampaignObject(\"standin\", \"area\", GetArea(OBJECT_SELF)))", "0")]
    [InlineData("GetTag(RetrieveCampaignObject(\"standin\", \"never\", GetLocation(OBJECT_SELF), OBJECT_SELF))", "")]
    public void WhatCannotBeStoredOrWasNeverStoredGivesNothing(string call, string told)
    {
        // Storing an area gives 0, and retrieving a name never stored gives an object with an
        // empty tag.
        using var server = Scripted.Server("", [("sc_object", "Tell(" + call + ");")]);
        using var player = server.Join("Tamsin");
        player.Enter();

        Assert.Equal(told, Scripted.Run(player, "sc_object"));
    }

    /// <summary>The experience written in the player's one character file in the server vault, once it is there.</summary>
    static long VaultExperience(StandInServer server, long expected)
    {
        // Reads the single .bic in Tamsin's folder every 20 ms for up to 10 seconds and stops once
        // its Experience matches. It returns the last value read even without a match, so the
        // caller's assertion shows the actual figure.
        string dir = Path.Combine(server.Root, "user", "servervault", "Tamsin");
        var clock = Stopwatch.StartNew();
        long xp;
        do
        {
            xp = Gff.Read(File.ReadAllBytes(Directory.GetFiles(dir, "*.bic").Single())).GetInt("Experience");
            if (xp == expected) break;
            Thread.Sleep(20);
        } while (clock.Elapsed.TotalSeconds < 10);
        return xp;
    }

    /// <summary>Creates Ada in the server vault and plays her.</summary>
    static Player PlayAda(StandInServer server)
    {
        var player = server.Join("Tamsin");
        // Under character selection the character list comes first; the creation request follows
        // it, and Enter plays the new character.
        player.Next(MessageType.CharacterList, CharacterListMessage.Read);
        player.Request("chargen-create", CharacterTests.Ada);
        player.Enter();
        return player;
    }

    [Fact]
    public void TheCharacterIsExportedToTheServerVaultWhenThePlayerLeaves()
    {
        using var server = Scripted.Server("--vault Server --character-selection", []);
        using (var player = PlayAda(server))
        {
            Scripted.Say(player, "/xp 50");
            player.Notice("xp-changed");
            // While the player is still in, the vault copy still holds 0 experience.
            Assert.Equal(0, VaultExperience(server, 0));
        }

        // Disposing the player leaves the server, which triggers the export that writes the 50.
        Assert.Equal(50, VaultExperience(server, 50));
    }

    [Fact]
    public void AnUnreadableFileUnderTheCharactersNameInTheServerVaultLeavesItAnotherName()
    {
        using var server = Scripted.Server("--vault Server --character-selection", []);
        string dir = Path.Combine(server.Root, "user", "servervault", "Tamsin"), taken = Path.Combine(dir, "adavale.bic");
        Directory.CreateDirectory(dir);
        // A file of 64 0xFF bytes holds the name adavale.bic before Ada is created.
        File.WriteAllBytes(taken, Enumerable.Repeat((byte)0xFF, 64).ToArray());
        using var player = PlayAda(server);

        var clock = Stopwatch.StartNew();
        while (Directory.GetFiles(dir, "*.bic").Length < 2 && clock.Elapsed.TotalSeconds < 10) Thread.Sleep(20);

        string saved = Assert.Single(Directory.GetFiles(dir, "*.bic"), f => f != taken);
        Assert.Equal("Ada", Gff.Read(File.ReadAllBytes(saved)).GetString("FirstName"));
    }

    [Fact]
    public void TheCharactersAreExportedToTheServerVaultPeriodically()
    {
        // An export interval of 0.2 lets the export run while the player stays in, so the 50 can
        // only come from the periodic export.
        using var server = Scripted.Server("--vault Server --character-selection", [], game => game.Options.ExportInterval = 0.2f);
        using var player = PlayAda(server);

        Scripted.Say(player, "/xp 50");
        // Entering is sent before the first export, so the file is there once a later request is answered.
        player.Notice("xp-changed");

        Assert.Equal(50, VaultExperience(server, 50));
    }

    [Fact]
    public void ACharacterCreatedInTheLocalVaultIsChosenFromTheClientsCopy()
    {
        using var server = new StandInServer("--vault Local --character-selection");
        using (var first = server.Join("Tamsin"))
        {
            Assert.Equal(VaultMode.Local, first.Next(MessageType.CharacterList, CharacterListMessage.Read).Mode);
            first.Request("chargen-create", CharacterTests.Ada);
            first.Enter();
        }
        // The character made by the first session is written to the local vault under the server
        // root.
        string bic = Assert.Single(Directory.GetFiles(Path.Combine(server.Root, "user", "localvault"), "*.bic"));

        using var again = server.Join("Tamsin");
        // On rejoining, the server lists no characters, so the client sends the .bic bytes it
        // holds and plays "Ada Vale" from them.
        Assert.Empty(again.Next(MessageType.CharacterList, CharacterListMessage.Read).Characters);
        again.Send(new CharacterChoiceMessage { Bic = File.ReadAllBytes(bic) }.Write());

        Assert.Equal("Ada Vale", again.Seen[again.Enter()].Name);
    }
}
