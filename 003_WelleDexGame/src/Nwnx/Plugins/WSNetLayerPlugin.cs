namespace WelleDex.Game.Nwnx.Plugins;

/// <summary>
/// The WebSocket transport plugin. There is no such transport here, so the answer to
/// whether a player's connection is a WebSocket is always that it is not.
/// </summary>
static class WSNetLayerPlugin
{
    [NwnxFunc("WSNetLayer", "IsWSClient")]
    static void IsWSClient(NwnxCall n)
    {
        // The player argument is popped so the call stays balanced; the answer is always 0.
        n.PopObject();
        n.Push(0);
    }
}
