/*
 * Exercises NWNX plugin calls made from module scripts on a test server. Most tests build the
 * server through the Server helper with named script bodies, join one or more players, run a
 * script by a dev command, a chat line, an event or a dialog reply, and then assert on what the
 * script told the player, on messages the clients receive, or on the registry's own records.
 * Scripts follow the stack convention used throughout: arguments are pushed last-first, NWNXCall
 * runs the function, and results are popped afterwards. The helper switches on the SQLite 2DA
 * virtual tables by answering "1" for that one environment variable name and null for every other
 * name.
 */
using WelleDex.Aurora.Formats;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting;
using WelleDex.Net;

namespace WelleDex.Tests.Server;

public class NwnxTests
{
    /// <summary>The stand-in server with the scripts added and the 2DA tables of the SQLite extensions turned on, as the
    /// setting would.</summary>
    static StandInServer Server(params (string Name, string Body)[] scripts) => Scripted.Server("", scripts, game =>
        game.World.System<NwnxRegistry>().EnvironmentVariable = name =>
            name == "NWNX_NWSQLITEEXTENSIONS_ENABLE_2DA_VIRTUAL_TABLE_MODULE" ? "1" : null);

    /// <summary>A damage event script that halves the magical damage.</summary>
    const string Hurt = """
        NWNXCall("NWNX_Damage", "GetDamageEventData");
        NWNXPopObject();
        int i, magical;
        for (i = 0; i < 32; i++) { int value = NWNXPopInt(); if (i == 3) magical = value; }
        for (i = 31; i >= 0; i--) { if (i == 3) NWNXPushInt(magical / 2); else NWNXPushInt(-1); }
        NWNXCall("NWNX_Damage", "SetDamageEventData");
        """;

    // A script of the module, run by a player's dev command, calls one plugin group's functions as a module does
    // (the arguments pushed last first, the results popped) and tells the player what came back.
    [Theory]
    [InlineData("appearance", """
        NWNXPushInt(0); NWNXPushObject(OBJECT_SELF); NWNXPushObject(OBJECT_SELF); NWNXCall("NWNX_Appearance", "GetOverride");
        string before = IntToString(NWNXPopInt());
        NWNXPushInt(5); NWNXPushInt(0); NWNXPushObject(OBJECT_SELF); NWNXPushObject(OBJECT_SELF);
        NWNXCall("NWNX_Appearance", "SetOverride");
        NWNXPushInt(0); NWNXPushObject(OBJECT_SELF); NWNXPushObject(OBJECT_SELF); NWNXCall("NWNX_Appearance", "GetOverride");
        Tell(before + " " + IntToString(NWNXPopInt()));
        """, "-1 5")]
    [InlineData("area", """
        NWNXPushObject(GetArea(OBJECT_SELF)); NWNXCall("NWNX_Area", "GetNumberOfPlayersInArea");
        Tell(IntToString(NWNXPopInt()));
        """, "1")]
    [InlineData("core", """
        string exists = "";
        NWNXPushString("NWNX_Regex"); NWNXCall("NWNX_Core", "PluginExists"); exists += IntToString(NWNXPopInt());
        NWNXPushString("NWNX_Core"); NWNXCall("NWNX_Core", "PluginExists"); exists += IntToString(NWNXPopInt());
        NWNXPushString("NWNX_Ruby"); NWNXCall("NWNX_Core", "PluginExists"); exists += IntToString(NWNXPopInt());
        NWNXPushString("NWNX_Colour"); NWNXCall("NWNX_Core", "PluginExists"); exists += IntToString(NWNXPopInt());
        Tell(exists);
        """, "1100")]
    [InlineData("damage", """
        NWNXPushObject(OBJECT_SELF); NWNXPushString("nx_hurt"); NWNXPushString("DAMAGE"); NWNXCall("NWNX_Damage", "SetEventScript");
        int before, n;
        for (n = 0; n < 2; n++)
        {
            NWNXPushObject(OBJECT_SELF); NWNXCall("NWNX_Object", "GetCurrentHitPoints"); before = NWNXPopInt();
            NWNXPushInt(0); NWNXPushInt(-1);
            int i; for (i = 31; i >= 0; i--) { if (i == 3) NWNXPushInt(4); else NWNXPushInt(-1); }
            NWNXPushObject(OBJECT_SELF); NWNXPushObject(OBJECT_SELF); NWNXCall("NWNX_Damage", "DealDamage");
        }
        NWNXPushObject(OBJECT_SELF); NWNXCall("NWNX_Object", "GetCurrentHitPoints");
        Tell(IntToString(before - NWNXPopInt()));
        """, "2")]
    [InlineData("effect", """
        int before, n;
        for (n = 0; n < 2; n++)
        {
            NWNXPushObject(OBJECT_SELF); NWNXCall("NWNX_Object", "GetCurrentHitPoints"); before = NWNXPopInt();
            NWNXPushObject(OBJECT_SELF); NWNXPushEffect(EffectDamage(3)); NWNXCall("NWNX_Effect", "Apply");
        }
        NWNXPushObject(OBJECT_SELF); NWNXCall("NWNX_Object", "GetCurrentHitPoints");
        Tell(IntToString(before - NWNXPopInt()));
        """, "3")]
    [InlineData("encounter", """
        NWNXPushObject(GetObjectByTag("enc_rats")); NWNXCall("NWNX_Encounter", "GetNumberOfCreaturesInEncounterList");
        Tell(IntToString(NWNXPopInt()));
        """, "1")]
    [InlineData("feedback", """
        NWNXPushInt(1); NWNXPushInt(11); NWNXPushInt(1); NWNXPushObject(OBJECT_SELF); NWNXCall("NWNX_Feedback", "SetMessageHidden");
        Tell("hidden");
        NWNXPushInt(0); NWNXPushInt(11); NWNXPushInt(1); NWNXPushObject(OBJECT_SELF); NWNXCall("NWNX_Feedback", "SetMessageHidden");
        Tell("shown");
        """, "shown")]
    [InlineData("itemproperty", """
        NWNXPushString("glow"); NWNXPushObject(OBJECT_INVALID); NWNXPushInt(-1); NWNXPushInt(1); NWNXPushInt(100);
        NWNXPushInt(-1); NWNXPushInt(0); NWNXPushInt(0); NWNXPushInt(0); NWNXPushInt(0); NWNXPushInt(2); NWNXPushInt(6);
        NWNXCall("NWNX_ItemProperty", "PackIP"); NWNXCall("NWNX_ItemProperty", "UnpackIP");
        NWNXPopString(); int type = NWNXPopInt(); int subtype = NWNXPopInt();
        Tell(IntToString(type) + " " + IntToString(subtype));
        """, "6 2")]
    [InlineData("nwsqliteextensions", """
        NWNXPushString(""); NWNXPushString(""); NWNXPushString("appearance"); NWNXCall("NWNX_NWSQLiteExtensions", "CreateVirtual2DATable");
        int made = NWNXPopInt();
        sqlquery q = SqlPrepareQueryObject(GetModule(), "SELECT LABEL FROM appearance WHERE rowid = 0");
        SqlStep(q);
        Tell(IntToString(made) + " " + SqlGetString(q, 0));
        """, "1 Human")]
    [InlineData("race", """
        NWNXPushInt(-1); NWNXPushInt(-1); NWNXPushInt(0); NWNXPushInt(14); NWNXPushInt(1); NWNXCall("NWNX_Race", "SetRacialModifier");
        NWNXPushInt(1); NWNXCall("NWNX_Race", "GetParentRace");
        Tell(IntToString(NWNXPopInt()));
        """, "0")]
    [InlineData("skillranks", """
        NWNXPushInt(1); NWNXPushInt(1); NWNXPushInt(0); NWNXPushInt(0); NWNXPushInt(0); NWNXPushInt(0);
        NWNXPushFloat(0.0); NWNXPushString(""); NWNXPushInt(0); NWNXPushInt(3); NWNXPushInt(5); NWNXPushInt(2);
        NWNXCall("NWNX_SkillRanks", "SetSkillFeat");
        NWNXPushInt(2); NWNXCall("NWNX_SkillRanks", "GetSkillFeatCountForSkill");
        Tell(IntToString(NWNXPopInt()));
        """, "1")]
    [InlineData("creature", """
        NWNXPushInt(18); NWNXPushInt(0); NWNXPushObject(OBJECT_SELF); NWNXCall("NWNX_Creature", "SetRawAbilityScore");
        Tell(IntToString(GetAbilityScore(OBJECT_SELF, 0, TRUE)));
        """, "18")]
    [InlineData("data", """
        NWNXPushString("Corin"); NWNXPushString("names"); NWNXPushObject(OBJECT_SELF); NWNXPushInt(3);
        NWNXCall("NWNX_Data", "ArrayPushBack");
        NWNXPushString("names"); NWNXPushObject(OBJECT_SELF); NWNXPushInt(3); NWNXCall("NWNX_Data", "ArraySize");
        int n = NWNXPopInt();
        NWNXPushInt(0); NWNXPushString("names"); NWNXPushObject(OBJECT_SELF); NWNXPushInt(3); NWNXCall("NWNX_Data", "ArrayAt");
        Tell(IntToString(n) + " " + NWNXPopString());
        """, "1 Corin")]
    [InlineData("item", """
        string before = IntToString(GetGoldPieceValue(GetObjectByTag("torch")));
        NWNXPushInt(7); NWNXPushObject(GetObjectByTag("torch")); NWNXCall("NWNX_Item", "SetBaseGoldPieceValue");
        Tell(before + " " + IntToString(GetGoldPieceValue(GetObjectByTag("torch"))));
        """, "2 7")]
    [InlineData("object", """
        string before = IntToString(GetCurrentHitPoints(OBJECT_SELF));
        NWNXPushInt(3); NWNXPushObject(OBJECT_SELF); NWNXCall("NWNX_Object", "SetCurrentHitPoints");
        Tell(before + " " + IntToString(GetCurrentHitPoints(OBJECT_SELF)));
        """, "10 3")]
    [InlineData("regex", """
        NWNXPushString("^Tam"); NWNXPushString("Tamsin"); NWNXCall("NWNX_Regex", "Search");
        Tell(IntToString(NWNXPopInt()));
        """, "1")]
    [InlineData("rename", """
        NWNXPushObject(OBJECT_INVALID); NWNXPushInt(0); NWNXPushString(""); NWNXPushString(""); NWNXPushString("Tam");
        NWNXPushObject(OBJECT_SELF); NWNXCall("NWNX_Rename", "SetPCNameOverride");
        NWNXPushObject(OBJECT_INVALID); NWNXPushObject(OBJECT_SELF); NWNXCall("NWNX_Rename", "GetPCNameOverride");
        Tell(NWNXPopString());
        """, "Tam")]
    [InlineData("sql", """
        NWNXPushString("CREATE TABLE scores (name TEXT, score INTEGER)"); NWNXCall("NWNX_SQL", "PrepareQuery");
        NWNXCall("NWNX_SQL", "ExecutePreparedQuery");
        NWNXPushString("INSERT INTO scores VALUES (?, ?)"); NWNXCall("NWNX_SQL", "PrepareQuery");
        NWNXPushString("Tamsin"); NWNXPushInt(0); NWNXCall("NWNX_SQL", "PreparedString");
        NWNXPushInt(12); NWNXPushInt(1); NWNXCall("NWNX_SQL", "PreparedInt");
        NWNXCall("NWNX_SQL", "ExecutePreparedQuery");
        NWNXPushString("SELECT name, score FROM scores"); NWNXCall("NWNX_SQL", "PrepareQuery");
        NWNXCall("NWNX_SQL", "ExecutePreparedQuery"); NWNXCall("NWNX_SQL", "ReadNextRow");
        NWNXPushInt(0); NWNXCall("NWNX_SQL", "ReadDataInActiveRow"); string name = NWNXPopString();
        NWNXPushInt(1); NWNXCall("NWNX_SQL", "ReadDataInActiveRow");
        Tell(name + " " + NWNXPopString());
        """, "Tamsin 12")]
    [InlineData("store", """
        NWNXPushObject(GetObjectByTag("shop")); NWNXCall("NWNX_Store", "GetMarkUp");
        Tell(IntToString(NWNXPopInt()));
        """, "100")]
    [InlineData("tileset", """
        NWNXPushInt(1); NWNXPushString("tst01"); NWNXCall("NWNX_Tileset", "GetTileModel");
        Tell(NWNXPopString());
        """, "tst01_b01")]
    [InlineData("util", """
        NWNXPushInt(0); NWNXCall("NWNX_Util", "GetCurrentScriptName"); string name = NWNXPopString();
        NWNXPushString("appearance"); NWNXCall("NWNX_Util", "Get2DARowCount");
        Tell(name + " " + IntToString(NWNXPopInt()));
        """, "nx_util 1")]
    [InlineData("weapon", """
        NWNXPushInt(0); NWNXCall("NWNX_Weapon", "GetWeaponFinesseSize"); string before = IntToString(NWNXPopInt());
        NWNXPushInt(3); NWNXPushInt(0); NWNXCall("NWNX_Weapon", "SetWeaponFinesseSize");
        NWNXPushInt(0); NWNXCall("NWNX_Weapon", "GetWeaponFinesseSize");
        Tell(before + " " + IntToString(NWNXPopInt()));
        """, "-1 3")]
    public void AScriptCallsAPluginGroupThroughTheRegistry(string group, string body, string expected)
    {
        // Every case also gets nx_hurt, so the damage case can name it as its event script; other
        // cases never run it. In the damage case each DealDamage pushes 4 magical damage, nx_hurt
        // halves it, and the told difference is taken across the second deal only, so 4 / 2 gives
        // "2".
        using var server = Server(("nx_" + group, body), ("nx_hurt", Hurt));
        using var player = server.Join("Tamsin");
        // Only this one player joins, which is why the area case expects a player count of 1.
        player.Enter();

        // The script's name is "nx_" plus the group, e.g. "nx_weapon", so it matches the name it
        // was registered under above.
        Assert.Equal(expected, Scripted.Run(player, "nx_" + group));
    }

    /// <summary>
    /// Passes when the named notice arrives at the calling player's client after the script runs.
    /// </summary>
    [Theory]
    [InlineData("player", "play-sound", """
        NWNXPushObject(OBJECT_INVALID); NWNXPushString("as_bell"); NWNXPushObject(OBJECT_SELF); NWNXCall("NWNX_Player", "PlaySound");
        """)]
    [InlineData("obriza", "examine", """
        NWNXPushObject(GetObjectByTag("guard")); NWNXPushObject(OBJECT_SELF); NWNXCall("NWNX_Obriza", "ForceExamineWindow");
        """)]
    public void APluginCallReachesThePlayersClient(string group, string notice, string body)
    {
        using var server = Server(("nx_" + group, body));
        using var player = server.Join("Tamsin");
        player.Enter();

        // The script runs through the chat dev command, not through Scripted.Run, because these
        // bodies never Tell anything.
        Scripted.Say(player, "/script nx_" + group);

        // The Notice call is the assertion; its return value is not checked.
        player.Notice(notice);
    }

    [Fact]
    public void ACreatureAScriptHidesFromAPlayerLeavesThatPlayersView()
    {
        // The observer, pushed last, is the calling player and the target is the guard, so the
        // override applies only to Tamsin's view of the guard.
        using var server = Server(("nx_hide", """
            NWNXPushInt(1); NWNXPushObject(GetObjectByTag("guard")); NWNXPushObject(OBJECT_SELF);
            NWNXCall("NWNX_Visibility", "SetVisibilityOverride");
            """));
        using var player = server.Join("Tamsin");
        using var other = server.Join("Corin");
        player.Enter();
        other.Enter();
        // The guard's id is read from what Tamsin has already seen, before the script hides it.
        uint guard = player.Seen.Values.Single(s => s.Tag == "guard").ObjectId;

        Scripted.Say(player, "/script nx_hide");

        // Tamsin must receive a despawn for the guard.
        player.Next(MessageType.Despawn, DespawnMessage.Read, d => d.ObjectId == guard);
        // Corin joined and entered too, but must receive no despawn for the guard, since the
        // override named only Tamsin.
        Assert.Null(other.TryNext(MessageType.Despawn, DespawnMessage.Read, d => d.ObjectId == guard));
    }

    [Fact]
    public void ACreatureAScriptSendsToLimboLeavesThePlayersView()
    {
        using var server = Server(("nx_limbo", """
            NWNXPushObject(GetObjectByTag("guard")); NWNXCall("NWNX_Creature", "JumpToLimbo");
            """));
        using var player = server.Join("Tamsin");
        player.Enter();
        // The id is captured while the guard is still in view, so the despawn below can be matched
        // against it.
        uint guard = player.Seen.Values.Single(s => s.Tag == "guard").ObjectId;

        Scripted.Say(player, "/script nx_limbo");

        player.Next(MessageType.Despawn, DespawnMessage.Read, d => d.ObjectId == guard);
    }

    [Fact]
    public void ANameAScriptBansIsRefusedAtLogIn()
    {
        // The script bans the name "Corin" before Corin ever joins.
        using var server = Server(("nx_ban", """
            NWNXPushString("Corin"); NWNXCall("NWNX_Administration", "AddBannedPlayerName"); Tell("banned");
            """));
        using var player = server.Join("Tamsin");
        player.Enter();
        // The ban is made by a player already in the world, so the next login is the first one it
        // can affect.
        Assert.Equal("banned", Scripted.Run(player, "nx_ban"));

        using var banned = server.Join("Corin");

        // The refusal shows up as a "login-refused" notice whose JSON mentions the ban, and the
        // connection is then closed.
        Assert.Contains("banned", banned.Notice("login-refused").Json);
        Assert.True(banned.Dropped());
    }

    [Fact]
    public void AChatScriptSeesALineAndCanKeepItFromBeingHeard()
    {
        // nx_listen registers nx_chat as the chat script, and nx_chat skips only the line "psst",
        // reporting its text and channel.
        using var server = Server(("nx_listen", """
            NWNXPushString("nx_chat"); NWNXCall("NWNX_Chat", "RegisterChatScript"); Tell("listening");
            """), ("nx_chat", """
            NWNXCall("NWNX_Chat", "GetMessage"); string line = NWNXPopString();
            NWNXCall("NWNX_Chat", "GetChannel"); int channel = NWNXPopInt();
            if (line == "psst") { NWNXCall("NWNX_Chat", "SkipMessage"); Tell("kept " + line + " on " + IntToString(channel)); }
            """));
        using var speaker = server.Join("Tamsin");
        using var hearer = server.Join("Corin");
        speaker.Enter();
        hearer.Enter();
        // Registration has to finish before either line is said, or the chat script would not see
        // them.
        Assert.Equal("listening", Scripted.Run(speaker, "nx_listen"));

        Scripted.Say(speaker, "psst");
        Scripted.Say(speaker, "hello");

        // The channel number is whatever GetChannel reports for a plain spoken line from
        // Scripted.Say, here 1.
        Assert.Equal("kept psst on 1", Scripted.Told(speaker));
        hearer.Chat(c => c.Text == "hello");
        // "hello" must reach Corin, while the skipped "psst" must not arrive within 0.2 s.
        Assert.Null(hearer.TryNext(MessageType.Chat, ChatMessage.Read, c => c.Text == "psst", 0.2));
    }

    [Fact]
    public void EveryEffectAppliedToAnUltravisionedCreatureUnpacks()
    {
        // This server is built without the Server helper, so no 2DA setting is made; the setup
        // callback applies a permanent ultravision effect to the guard, found by tag, before any
        // player joins.
        using var server = Scripted.Server("", [("nx_vision", """
            object guard = GetObjectByTag("guard");
            NWNXPushObject(guard); NWNXCall("NWNX_Effect", "GetAppliedEffectCount");
            int count = NWNXPopInt(), i;
            for (i = 0; i < count; i++)
            {
                // The applied effect left on the stack is what UnpackEffect takes.
                NWNXPushInt(i); NWNXPushObject(guard); NWNXCall("NWNX_Effect", "GetAppliedEffect");
                NWNXCall("NWNX_Effect", "UnpackEffect");
            }
            Tell(IntToString(count));
            """)], game =>
        {
            var k = EffectConstants.Of(game.World);
            game.World.System<EffectSystem>().Apply(new Effect { Type = k["EFFECT_TYPE_ULTRAVISION"] }, k.Permanent, game.World.ByTag("guard")[0], 0);
        });
        using var player = server.Join("Tamsin");
        player.Enter();

        // The script must walk every applied effect, calling UnpackEffect on each, and still reach
        // its Tell; the told count is how many effects it walked.
        Assert.Equal("4", Scripted.Run(player, "nx_vision"));
    }

    [Fact]
    public void ASilentTalkLineAScriptSendsIsNotHeardAsChat()
    {
        // The message is sent on channel 13, the last argument pushed before the call.
        using var server = Server(("nx_silent", """
            NWNXPushObject(OBJECT_INVALID); NWNXPushObject(OBJECT_SELF); NWNXPushString("psst"); NWNXPushInt(13);
            NWNXCall("NWNX_Chat", "SendMessage"); Tell("sent");
            """));
        using var speaker = server.Join("Tamsin");
        using var hearer = server.Join("Corin");
        speaker.Enter();
        hearer.Enter();

        Assert.Equal("sent", Scripted.Run(speaker, "nx_silent"));
        // Run returning "sent" shows the call completed; Corin must still hear no "psst" within
        // 0.5 s.
        Assert.Null(hearer.TryNext(MessageType.Chat, ChatMessage.Read, c => c.Text == "psst", 0.5));
    }

    [Fact]
    public void AnEventScriptSubscribedByAScriptSeesTheEventsDataAndCanSkipIt()
    {
        // nx_subscribe hooks nx_examined to the before-examine event, and the handler compares the
        // examinee id with the guard's object string and then skips the event.
        using var server = Server(("nx_subscribe", """
            NWNXPushString("nx_examined"); NWNXPushString("NWNX_ON_EXAMINE_OBJECT_BEFORE"); NWNXCall("NWNX_Events", "SubscribeEvent");
            Tell("subscribed");
            """), ("nx_examined", """
            NWNXPushString("EXAMINEE_OBJECT_ID"); NWNXCall("NWNX_Events", "GetEventData"); string examinee = NWNXPopString();
            NWNXCall("NWNX_Events", "SkipEvent");
            Tell(examinee == ObjectToString(GetObjectByTag("guard")) ? "the guard" : examinee);
            """));
        using var player = server.Join("Tamsin");
        player.Enter();
        // The guard's id comes from Tamsin's own view, so the examine request below names an
        // object the client knows.
        uint guard = player.Seen.Values.Single(s => s.Tag == "guard").ObjectId;
        Assert.Equal("subscribed", Scripted.Run(player, "nx_subscribe"));

        // The $$ raw string keeps single braces literal, so a guard id of 17 sends {"object": 17}.
        player.Request("examine", $$"""{"object": {{guard}}}""");

        Assert.Equal("the guard", Scripted.Told(player));
        // Because the handler skipped the event, no examine notification may reach the player
        // within 0.2 s.
        Assert.Null(player.TryNext(MessageType.Notify, NotifyMessage.Read, n => n.Kind == "examine", 0.2));
    }

    [Fact]
    public void AConversationScriptReadsTheNodeItRunsOn()
    {
        // The guard's "Show me your wares." runs the module's sc_shop; here sc_shop is a script of the test's own.
        using var server = Server(("sc_shop", """
            NWNXCall("NWNX_Dialog", "GetCurrentNodeType"); int type = NWNXPopInt();
            NWNXPushInt(0); NWNXPushInt(0); NWNXCall("NWNX_Dialog", "GetCurrentNodeText");
            SendMessageToPC(GetPCSpeaker(), "= " + NWNXPopString() + " " + IntToString(type));
            """));
        using var player = server.Join("Tamsin");
        player.Enter();

        // Talking to the guard opens the conversation, and the first dialog message lists the
        // replies to choose from.
        player.Send(new ActionRequestMessage { Action = ActionKind.Talk, Target = player.Seen.Values.Single(s => s.Tag == "guard").ObjectId }.Write());
        var line = player.Next(MessageType.Dialog, DialogMessage.Read);
        // Choosing this reply runs sc_shop, which is replaced here by the test's own script of
        // that name.
        player.Send(new DialogReplyMessage { Choice = line.Replies.Single(r => r.Text == "Show me your wares.").Id }.Write());

        // The told line is "= " and then the node text and its type number; the comparison starts
        // after "= ", which suggests Scripted.Told drops that prefix.
        Assert.Equal("Show me your wares. 2", Scripted.Told(player));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ALegalityScriptSeesWhatIsWrongWithACharacterAndMayLetItIn(bool judged)
    {
        // Legal-character enforcement is on and character selection uses the local vault, so a
        // submitted character is checked before it can enter; the DM password here must match the
        // one the DM joins with.
        using var server = Scripted.Server("--vault Local --character-selection --dm-password master", [("nx_elc", """
            NWNXPushString("nx_judge"); NWNXCall("NWNX_ELC", "SetELCScript"); Tell("judging");
            """), ("nx_judge", """
            NWNXCall("NWNX_ELC", "GetValidationFailureType"); int type = NWNXPopInt();
            NWNXCall("NWNX_ELC", "GetValidationFailureSubType"); int subtype = NWNXPopInt();
            NWNXCall("NWNX_ELC", "SkipValidationFailure");
            Tell(IntToString(type) + " " + IntToString(subtype));
            """)], game => game.Options.EnforceLegalCharacters = true);
        // The DM runs nx_elc, so the legality script is registered before the player arrives.
        using var dm = server.Join("Gamemaster", dm: true, dmPassword: "master");
        dm.Enter();
        // Without this step no legality script exists, and the server's own refusal is expected
        // instead.
        if (judged) Assert.Equal("judging", Scripted.Run(dm, "nx_elc"));
        using var player = server.Join("Tamsin");
        // The character list has to arrive first; the choice message below is sent in reply to it.
        player.Next(MessageType.CharacterList, CharacterListMessage.Read);

        // A character without a class level.
        player.Send(new CharacterChoiceMessage { Bic = Gff.Write(new GffStruct(uint.MaxValue)
            .SetLocString("FirstName", new("Tamsin")).SetByte("Race", 0).SetList("ClassList", []), "BIC ") }.Write());

        if (judged)
        {
            // The legality script sees failure type 1 and subtype 2 for a character with an empty
            // class list, and its skip lets that character enter.
            Assert.Equal("1 2", Scripted.Told(player));
            player.Enter();
        }
        else
        {
            // Unjudged, the refusal arrives as a server-channel chat line and no area load
            // follows.
            Assert.StartsWith("That character is not legal on this server", player.Chat(c => c.Channel == ChatChannel.Server).Text);
            Assert.Null(player.TryNext(MessageType.LoadArea, LoadAreaMessage.Read));
        }
    }

    [Fact]
    public void ACallNoPluginHandlesFallsBackToStorageAndIsReported()
    {
        // Core's PluginExists reports NWNX_Colour as absent, so neither call here has a plugin
        // behind it.
        using var server = Server(("nx_unknown", """
            NWNXPushString("blue"); NWNXPushObject(OBJECT_SELF); NWNXCall("NWNX_Colour", "SetFavourite");
            NWNXPushObject(OBJECT_SELF); NWNXCall("NWNX_Colour", "GetFavourite");
            Tell(NWNXPopString());
            """));
        using var player = server.Join("Tamsin");
        player.Enter();

        // The stored value still round-trips, so "blue" set by the first call is read back by the
        // second.
        Assert.Equal("blue", Scripted.Run(player, "nx_unknown"));
        var missing = server.Game.World.System<NwnxRegistry>().MissingCalls;
        // Each unhandled call is counted once under a key with the plugin name lower-cased after
        // the prefix, e.g. NWNX_Colour with SetFavourite gives "NWNX_colour_SetFavourite".
        Assert.Equal((1, 1), (missing["NWNX_colour_SetFavourite"], missing["NWNX_colour_GetFavourite"]));
    }
}
