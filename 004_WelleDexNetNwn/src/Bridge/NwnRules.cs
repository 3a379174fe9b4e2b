using System.Text.Json;
using WelleDex.Aurora.Resources;
using WelleDex.Game;
using WelleDex.Game.Objects;

namespace WelleDex.Net.Nwn.Bridge;

/// <summary>
/// In-process game rules: a <see cref="World"/> over the bridge's current
/// resources, whose notifications are sent on to the client.
/// </summary>
public sealed class NwnRules(INwnBridgeData data, Action<byte[]> emit) : IWorldOutput
{
    /// <summary>The object id notifications are sent about.</summary>
    public uint Subject { get; set; } = 0x7F000000;

    /// <summary>The world, built from the data that is current - or null while there is
    /// no content to play against. A content swap rebuilds it.</summary>
    public World? World
    {
        get
        {
            // No resource manager means no world; the interface default is null.
            if (data.Resources is not { } resources) return null;
            // A different ResMan instance, as after a content swap, throws the old world and its
            // state away.
            if (_world is null || !ReferenceEquals(resources, _resources))
            {
                _world = new World(resources) { Output = this };
                _resources = resources;
            }
            return _world;
        }
    }

    private World? _world;
    private ResMan? _resources;

    /// <summary>Whether <paramref name="world"/> no longer stands for the game this bridge plays.</summary>
    public bool Stale(World world) => !ReferenceEquals(world, World);

    /// <summary>Send a message through the emitter.</summary>
    public void Emit(byte[] message) => emit(message);

    public void Notify(string kind, object payload) => emit(new NotifyMessage
    {
        Kind = kind,
        Subject = Subject,
        Json = payload as string ?? JsonSerializer.Serialize(payload, JsonSerializerOptions.Web),
    }.Write());

    /// <summary>
    /// The world's subject and player are dropped: every notice is about Subject.
    /// </summary>
    void IWorldOutput.Notify(string kind, GameObject subject, object payload, Creature? player) =>
        Notify(kind, payload);

    // Speech, animations and messages are not forwarded.
    void IWorldOutput.Speak(GameObject speaker, string text, int volume) { }
    void IWorldOutput.PlayAnimation(GameObject o, int animation, float speed, float duration) { }
    void IWorldOutput.SendMessage(Creature pc, string text) { }
    void IWorldOutput.FloatingText(Creature over, string text, bool toFaction) { }
}
