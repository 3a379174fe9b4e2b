using System.Numerics;
using System.Text.Json;
using WelleDex.Net;
using WelleDex.Net.Nwn.Bridge;
using WelleDex.Net.Nwn.Wire;
using static WelleDex.Net.Nwn.Messages.GoldMessages;

namespace WelleDex.Tests.Bridge;

/// <summary>The bridge speaks the client's names: the game rules' notices reach the client camelCase, as the
/// server sends them, and the client's drop-gold request is read under the name the client writes.</summary>
public class BridgeNamesTests
{
    [Fact]
    public void TheBridgeReadsAndWritesTheClientsNames()
    {
        var emitted = new List<byte[]>();
        var rules = new NwnRules(new NwnResManData(BridgeTests.Install), emitted.Add);
        rules.Notify("levelup-result", new { Ok = false, Errors = new[] { new { Code = "feat", Message = "Pick a feat." } }, Level = 3 });
        var root = JsonDocument.Parse(NotifyMessage.Read(new MessageReader(emitted.Single())).Json).RootElement;
        Assert.Equal((false, "Pick a feat.", 3),
            (root.GetProperty("ok").GetBoolean(), root.GetProperty("errors")[0].GetProperty("message").GetString(), root.GetProperty("level").GetInt32()));

        var toServer = new List<NwnMessage>();
        var inventory = new NwnInventory(new NwnResManData(BridgeTests.Install),
            new NwnInventoryHost(toServer.Add, _ => { }, () => 7, () => new Vector3(1, 2, 0), _ => ""));
        Assert.True(inventory.FromClient("drop-gold", """{"amount":25,"area":1,"position":[4,5,0]}"""));
        var drop = Assert.IsType<GoldTransferGold>(Assert.Single(toServer));
        Assert.Equal((25, false, (4f, 5f, 0f)), (drop.Amount, drop.Barter, drop.Destination!.Value));
    }
}
