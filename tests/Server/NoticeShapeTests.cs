using System.Text.Json;
using WelleDex.Net;

namespace WelleDex.Tests.Server;

public class NoticeShapeTests
{
    /// <summary>The notice a player gets, after the request that asks for it when there is one, carries every
    /// field the client's panel reads, under the client's name and in its shape ("a.b" is a field inside a field).</summary>
    [Theory]
    [InlineData("", "hud", "self.id self.hp self.maxHp self.tempHp self.xp self.xpLevel self.xpNext self.gold self.canLevelUp self.queue self.effects party")]
    [InlineData("inventory", "inventory-open", "creature gold weight normalLoad heavyLoad grid.pageHeight bagGrid.pageHeight equipped items")]
    [InlineData("quickbar", "quickbar", "present slots authoritative")]
    [InlineData("abilities", "abilities", "feats modes skills items")]
    [InlineData("spellbook", "spellbook", "classes abilities formAbilities metamagic info")]
    [InlineData("levelup-data", "levelup-data", "level classes abilities next")]
    public void ANoticeCarriesTheFieldsTheClientReads(string request, string kind, string fields)
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        uint self = player.Enter();

        if (request.Length > 0) player.Request(request);
        var notice = player.Next(MessageType.Notify, NotifyMessage.Read, n => n.Kind == kind && n.Subject == self);

        var root = JsonDocument.Parse(notice.Json).RootElement;
        foreach (var path in fields.Split(' '))
            Assert.True(path.Split('.').Aggregate((JsonElement?)root, (e, name) => e is { ValueKind: JsonValueKind.Object } o
                && o.TryGetProperty(name, out var v) ? v : null) is not null, $"{kind} lacks {path}: {notice.Json}");
        if (kind == "hud") Assert.Equal(self, root.GetProperty("self").GetProperty("id").GetUInt32());
    }
}
