using WelleDex.Game.Scripting;
using WelleDex.Game.Scripting.Compiler;
using WelleDex.Net;

namespace WelleDex.Tests.Server;

public class NwnxTests
{
    /// <summary>The stand-in server with <paramref name="scripts"/> added to its module, compiled by the project's
    /// compiler against the module's declarations, and the dev commands on so that a player runs one with
    /// <c>/script name</c>. A script tells its results to the player with <c>Tell</c>.</summary>
    static StandInServer Server(params (string Name, string Source)[] scripts) => new("", game =>
    {
        game.Options.DevCommands = true;
        foreach (var (name, source) in scripts)
            game.World.Scripts!.Register(name, new NcsProgram(name,
                NssCompiler.Compile(Tell + source, name + ".nss", game.World.Scripts.Definitions, null, out var error)
                ?? throw new InvalidDataException(error)));
    });

    const string Tell = "void Tell(string s) { SendMessageToPC(OBJECT_SELF, \"= \" + s); }\n";

    /// <summary>Runs <paramref name="script"/> on the player's creature and returns what it told the player.</summary>
    static string Run(Player player, string script)
    {
        player.Send(new ChatSendMessage { Channel = ChatChannel.Talk, Text = "/script " + script }.Write());
        return Told(player);
    }

    /// <summary>The next thing a script told the player.</summary>
    static string Told(Player player) => player.Chat(c => c.Text.StartsWith("= ")).Text[2..];

    [Theory]
    [InlineData("administration", """
        NWNXPushString("Corin"); NWNXCall("NWNX_Administration", "AddBannedPlayerName");
        NWNXCall("NWNX_Administration", "GetBannedList"); Tell(NWNXPopString());
        """, "")]
    [InlineData("appearance", """
        NWNXPushInt(5); NWNXPushInt(0); NWNXPushObject(OBJECT_SELF); NWNXPushObject(OBJECT_SELF);
        NWNXCall("NWNX_Appearance", "SetOverride");
        NWNXPushInt(0); NWNXPushObject(OBJECT_SELF); NWNXPushObject(OBJECT_SELF); NWNXCall("NWNX_Appearance", "GetOverride");
        Tell(IntToString(NWNXPopInt()));
        """, "5")]
    [InlineData("area", """
        NWNXPushObject(GetArea(OBJECT_SELF)); NWNXCall("NWNX_Area", "GetNumberOfPlayersInArea");
        Tell(IntToString(NWNXPopInt()));
        """, "1")]
    [InlineData("creature", """
        NWNXPushInt(18); NWNXPushInt(0); NWNXPushObject(OBJECT_SELF); NWNXCall("NWNX_Creature", "SetRawAbilityScore");
        NWNXPushInt(0); NWNXPushObject(OBJECT_SELF); NWNXCall("NWNX_Creature", "GetRawAbilityScore");
        Tell(IntToString(NWNXPopInt()));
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
        NWNXPushInt(7); NWNXPushObject(GetObjectByTag("torch")); NWNXCall("NWNX_Item", "SetBaseGoldPieceValue");
        NWNXPushObject(GetObjectByTag("torch")); NWNXCall("NWNX_Item", "GetBaseGoldPieceValue");
        Tell(IntToString(NWNXPopInt()));
        """, "7")]
    [InlineData("object", """
        NWNXPushInt(3); NWNXPushObject(OBJECT_SELF); NWNXCall("NWNX_Object", "SetCurrentHitPoints");
        NWNXPushObject(OBJECT_SELF); NWNXCall("NWNX_Object", "GetCurrentHitPoints");
        Tell(IntToString(NWNXPopInt()));
        """, "3")]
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
    [InlineData("store", """
        NWNXPushObject(GetObjectByTag("shop")); NWNXCall("NWNX_Store", "GetMarkUp");
        Tell(IntToString(NWNXPopInt()));
        """, "100")]
    [InlineData("tileset", """
        NWNXPushString("tst01"); NWNXCall("NWNX_Tileset", "GetTilesetData");
        Tell(IntToString(NWNXPopInt()));
        """, "2")]
    [InlineData("util", """
        NWNXPushInt(0); NWNXCall("NWNX_Util", "GetCurrentScriptName"); string name = NWNXPopString();
        NWNXPushString("appearance"); NWNXCall("NWNX_Util", "Get2DARowCount");
        Tell(name + " " + IntToString(NWNXPopInt()));
        """, "nx_util 1")]
    [InlineData("weapon", """
        NWNXPushInt(3); NWNXPushInt(0); NWNXCall("NWNX_Weapon", "SetWeaponFinesseSize");
        NWNXPushInt(0); NWNXCall("NWNX_Weapon", "GetWeaponFinesseSize");
        Tell(IntToString(NWNXPopInt()));
        """, "3")]
    public void AScriptCallsAPluginGroupThroughTheRegistry(string group, string body, string expected)
    {
        using var server = Server(("nx_" + group, "void main()\n{\n" + body + "\n}\n"));
        using var player = server.Join("Tamsin");
        player.Enter();

        Assert.Equal(expected, Run(player, "nx_" + group));
    }
}
