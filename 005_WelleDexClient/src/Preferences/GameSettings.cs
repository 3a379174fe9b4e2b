/*
 * Holds all settings sections and converts them to and from indented JSON. Blank input, malformed
 * JSON and unsupported types make FromJson fall back to defaults instead of throwing. FromJson
 * then calls Normalize, which replaces null sections and lets each section repair its own values.
 * Clone reuses that round trip, so the copy also comes back normalized.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelleDex.Client.Preferences;

/// <summary>Complete game settings. Normalized after load.</summary>
public sealed class GameSettings {
  public const int CurrentVersion = 1;

  public int Version {
    get; set;
  } = CurrentVersion;

  public GraphicsSettings Graphics {
    get; set;
  } = new();

  public AudioSettings Audio {
    get; set;
  } = new();

  public ControlSettings Controls {
    get; set;
  } = new();

  public InterfaceSettings Interface {
    get; set;
  } = new();

  public GameplaySettings Gameplay {
    get; set;
  } = new();

  public ProfileSettings Profile {
    get; set;
  } = new();

  static readonly JsonSerializerOptions Json = new() {
    WriteIndented = true,
    PropertyNameCaseInsensitive = true,
    Converters = { new JsonStringEnumConverter() },
    ReadCommentHandling = JsonCommentHandling.Skip,
    AllowTrailingCommas = true,
  };

  public string ToJson() => JsonSerializer.Serialize(this, Json);

  /// <summary>Empty input or broken JSON result in defaults, not a crash.</summary>
  public static GameSettings FromJson(string? json) {
    GameSettings s;
    try {
      // A literal JSON null deserializes to null, which also falls back to a fresh instance.
      s = string.IsNullOrWhiteSpace(json) ? new() : JsonSerializer.Deserialize<GameSettings>(json, Json) ?? new();
    } catch (JsonException) {
      s = new();
    } catch (NotSupportedException) {
      s = new();
    }
    s.Normalize();
    return s;
  }

  public GameSettings Clone() => FromJson(ToJson());

  public void Normalize() {
    // Version is overwritten unconditionally, so any stored value is dropped after loading.
    Version = CurrentVersion;
    Graphics ??= new();
    Audio ??= new();
    Controls ??= new();
    Interface ??= new();
    Gameplay ??= new();
    Profile ??= new();
    Graphics.Normalize();
    Audio.Normalize();
    Controls.Normalize();
    Interface.Normalize();
    Gameplay.Normalize();
    Profile.Normalize();
  }

  /// <summary>
  /// Math.Clamp passes NaN through, so NaN is mapped to min explicitly: Clamp(NaN, 0, 1) returns 0,
  /// and Clamp(2, 0, 1) returns 1.
  /// </summary>
  internal static float Clamp(float v, float min, float max) => float.IsNaN(v) ? min : Math.Clamp(v, min, max);
}
