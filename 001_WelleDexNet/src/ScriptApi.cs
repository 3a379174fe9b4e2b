using System.Text.Json.Serialization;

namespace WelleDex.Net;

/// <summary>
/// The area snapshot identified by <see cref="Token"/> is ready.
/// </summary>
public sealed record AreaSnapshotReadyNotice([property: JsonPropertyName("token")] uint Token);

/// <summary>Whether the player has explored an area.</summary>
public sealed record MapExploredNotice(
    [property: JsonPropertyName("area")] uint Area,
    [property: JsonPropertyName("explored")] bool Explored);

/// <summary>Whether the player has explored one tile of an area.</summary>
public sealed record TileExploredNotice(
    [property: JsonPropertyName("area")] uint Area,
    [property: JsonPropertyName("x")] int X,
    [property: JsonPropertyName("y")] int Y,
    [property: JsonPropertyName("explored")] bool Explored);
