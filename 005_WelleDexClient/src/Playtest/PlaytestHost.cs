using System;
using WelleDex.Client.Gameplay;

namespace WelleDex.Client.Playtest;

/// <summary>
/// The pieces of the running game that a playtest drives and reads.
/// </summary>
public sealed class PlaytestHost
{
    /// <summary>
    /// A Func, so each read returns whichever server is current.
    /// </summary>
    public required Func<WelleDex.Game.GameServer> Server;
    public required ClientSession Session;
    public required OrbitCamera Camera;
    public required Interaction Interaction;
    /// <summary>
    /// Polled; true while the game is loading.
    /// </summary>
    public required Func<bool> Loading;
    public required WelleDex.Client.UI.DialogPanel Dialog;
    public required WelleDex.Client.UI.ContainerPanel Loot;
    public required Action Quit;
}
