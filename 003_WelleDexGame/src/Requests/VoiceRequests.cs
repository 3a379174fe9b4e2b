using WelleDex.Content;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Society;
using WelleDex.Game.WorldObjects;

namespace WelleDex.Game.Requests;

/// <summary>
/// Quick-chat: play a voice set chosen by the client.
/// NWNX_ON_QUICKCHAT fires first; skipping it cancels playback and associate commands.
/// </summary>
internal static class VoiceRequests
{
    [ClientRequest("voice-chat")]
    private static void Play(Request r)
    {
        var id = r.Int("id", -1);
        // A missing id becomes -1 and is left for IsSelectable to judge.
        if (!QuickChat.IsSelectable(id) || r.Player.IsDead || r.Player.Area == null) return;

        // Id 1 plays a random one of ids 1..3.
        if (id == 1) id += Random.Shared.Next(3);

        var nwnx = NwnxEvent.Begin(r.World, "NWNX_ON_QUICKCHAT", r.Player)
                            ?.Add("QUICKCHAT_COMMAND", id);
        // When the handler skips, After still runs and nothing plays.
        if (nwnx?.Before() == true) { nwnx.After(); return; }
        // Disposal at method end covers every later exit.
        using var after = new NwnxEvent.AfterScope(nwnx);

        VoiceService.Play(r.World, r.Player, id, true);

        // Quick chat barks order associates.
        var command = QuickChat.AssociateCommand(id);
        // Zero means the line carries no command. The associate list is copied before commands are
        // issued.
        if (command != 0)
            foreach (var associate in AssociateService.AllAssociates(r.World, r.Player).ToArray())
                AssociateService.IssueCommand(r.World, r.Player, associate, command);
    }
}
