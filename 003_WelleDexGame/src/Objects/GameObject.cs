using WelleDex.Aurora.Formats;
using System.Numerics;
using WelleDex.Game.Areas;
using WelleDex.Game.Nwnx;

namespace WelleDex.Game.Objects;

public abstract class GameObject {
    /// <summary>
    /// Every object-id field here starts at this value to mean no object.
    /// </summary>
    public const uint InvalidId = 0x7F000000;

    public uint Id { get; internal set; }
    /// <summary>
    /// null! only quiets the nullable check, so both of these stay null until assigned.
    /// </summary>
    public string Uuid { get; internal set; } = null!;
    public Area? Area { get; internal set; }
    public bool IsDestroyed { get; internal set; }
    public bool Destroying { get; internal set; }

    public string Tag = "", ResRef = "";
    public LocString Name = new();

    public string Description = "";
    public LocString OriginalName = null!;
    public Vector3 Position;

    /// <summary>The object's facing in radians.</summary>
    public float Facing;

    public bool Plot;

    /// <summary>
    /// The facing as a compass bearing in degrees, from 0 up to 360, turned by
    /// <see cref="BearingOffset"/>.
    /// </summary>
    public float FacingDegrees {
        get {
            // Float % keeps the sign of the dividend, so a negative result is lifted by 360: a
            // facing of -π/2 gives -90, then 270.
            float d = (Facing + BearingOffset) * 180f / MathF.PI % 360;
            return d < 0 ? d + 360 : d;
        }
        // Not wrapped, so Facing can fall outside 0–2π; the getter wraps on read. For a placeable,
        // 90 degrees stores Facing 0.
        set => Facing = value * MathF.PI / 180f - BearingOffset;
    }

    /// <summary>A quarter turn for placeables and doors, whose facing lies a quarter turn behind their bearing.</summary>
    public float BearingOffset => this is Placeable or Door ? MathF.PI / 2 : 0;

    /// <summary>Turns a facing in radians into the bearing scale.</summary>
    public static float BearingFor(float facingRadians) => facingRadians - MathF.PI / 2;

    /// <summary>
    /// A location taken from an object with no area holds the invalid id, so a local variable
    /// storing it reads as unset.
    /// </summary>
    public Location Location => new(Area?.Id ?? InvalidId, Position, FacingDegrees);

    /// <summary>The script an object set itself to handle an event with ("" when there is none).</summary>
    public string Script(string evt) => Scripts.TryGetValue(evt, out string? s) ? s : "";

    /// <summary>The object's name, resolved against the session's talk table.</summary>
    public string DisplayName(TalkTable tlk) => Name.Resolve(tlk, 0);

    /// <summary>
    /// The id is printed in hexadecimal.
    /// </summary>
    public override string ToString() => $"{Type} {Id:X} '{Tag}'";

    public readonly LocalVariables Locals = new();
    /// <summary>
    /// Event names match regardless of case.
    /// </summary>
    public readonly Dictionary<string, string> Scripts = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<Scripting.Effect> Effects = new();

    public readonly List<GameAction> Actions = new();
    public bool Commandable = true;

    /// <summary>Next heartbeat time in seconds; -1 until the object is scheduled.</summary>
    public double NextHeartbeat = -1;
    public double HeartbeatRoll;
    /// <summary>The caster of the spell GetLastSpellCaster reports; invalid until one is cast.</summary>
    public uint LastSpellCaster = InvalidId;
    /// <summary>The last spell cast at the object, or -1 until a spell is cast.</summary>
    public int LastSpellCastAt = -1;
    /// <summary>The record of the last spell, or null when none is recorded.</summary>
    public SpellCastInfo? LastSpell;
    /// <summary>Whether the last spell the object cast was hostile.</summary>
    public bool LastSpellHarmful;
    public bool HeartbeatFirst, HeartbeatNow;
    public NwnxPluginValues? PluginValues;
    /// <summary>The last object to damage this one.</summary>
    public uint LastDamager = InvalidId;
    /// <summary>The last damage this took per type.</summary>
    public readonly Dictionary<int, int> LastDamageByType = new();
    /// <summary>The object's UI discovery bits; -1 is the default, every bit set.</summary>
    public int UiDiscoveryMask = -1;
    /// <summary>The object's SetCursor override; -1 uses the class default.</summary>
    public int MouseCursor = -1;
    /// <summary>The text floating above the object and how it is shown.</summary>
    public int TextBubbleMode;
    public string TextBubbleText = "";
    /// <summary>Named cassowaries the scripts created on this object, keyed ordinally by name.</summary>
    public readonly Dictionary<string, Scripting.Cassowary> LocalCassowaries = new(StringComparer.Ordinal);

    /// <summary>The object a transition leads to; invalid until it is known.</summary>
    public uint TransitionTargetId = InvalidId;
    public bool TransitionResolved;

    /// <summary>Distance (metres) at which the object can be seen.</summary>
    public float VisibleDistance = 45;
    /// <summary>The overrides SetObjectVisualTransform stores, keyed by (index, state).</summary>
    public Dictionary<(int Index, int State), WorldObjects.VisualTransform>? VisualTransforms;
    /// <summary>(Texture, Replacement) pairs stored per object.</summary>
    public Dictionary<string, string>? TextureReplacements;
    /// <summary>
    /// Like the two maps above, these stay null until something is stored, so readers must allow
    /// for null.
    /// </summary>
    public Dictionary<string, string>? AnimationReplacements;
    public Dictionary<(string Uniform, string Type), WorldObjects.SellarenlUniform>? SellarenlUniforms;

    public abstract ObjectType Type { get; }
}

/// <summary>A module, carrying only what the save stores as its own object.</summary>
public sealed class Module : GameObject {
    /// <summary>The database this module's scripts query.</summary>
    internal Persistence.SqlDb? Database;

    public override ObjectType Type => ObjectType.Module;
    public GffStruct Ifo = new(0);

    /// <summary>The tag of the area the module is entered at.</summary>
    public string EntryArea = "";

    /// <summary>Where a module lays an incoming party out.</summary>
    public System.Numerics.Vector3 EntryPosition;
    public System.Numerics.Vector3 EntryDirection;

    /// <summary>The object that last cancelled a cutscene; invalid until one does.</summary>
    public uint LastCutsceneCanceller = InvalidId;
}
