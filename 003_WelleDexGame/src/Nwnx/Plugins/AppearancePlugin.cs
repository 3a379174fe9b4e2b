using System.Runtime.CompilerServices;
using WelleDex.Game.Objects;
using OverrideKey = System.ValueTuple<uint, uint>;

namespace WelleDex.Game.Nwnx.Plugins;

/// <summary>nwnx_appearance.</summary>
/// <remarks>The ordinals are NWNX's own 'AppOption' enumeration.</remarks>
public static class AppearancePlugin
{
    private const string P = "Appearance";
    /// <summary>
    /// Each override row has one cell per option, numbered 0..11.
    /// </summary>
    private const int Count = 12;
    private const int Appearance = 0, Gender = 1, HitPoints = 2, HairColor = 3, SkinColor = 4,
        Phenotype = 5, Head = 6, SoundSet = 7, Tail = 8, Wings = 9, Footstep = 10, Portrait = 11;

    /// <summary>
    /// There is one override map per registry, and it lives only as long as that registry.
    /// </summary>
    private static readonly ConditionalWeakTable<NwnxRegistry, Dictionary<OverrideKey, int[]>> _overrides = new();
    private static Dictionary<OverrideKey, int[]> Overrides(NwnxRegistry r) =>
        _overrides.GetValue(r, _ => []);

    public static void Attach(World world, NwnxRegistry registry)
        => world.ObjectRemoved += o =>
        {
            // Only a destroyed object drops its rows. Removal without destruction keeps them.
            if (!o.IsDestroyed || !_overrides.TryGetValue(registry, out Dictionary<OverrideKey, int[]>? map) || map.Count == 0) return;
            // A row goes when the object is either its subject or its viewer.
            foreach (OverrideKey key in map.Keys.Where(k => k.Item1 == o.Id || k.Item2 == o.Id).ToList()) map.Remove(key);
        };

    [NwnxFunc(P, "SetOverride")]
    private static void SetOverride(NwnxCall n)
    {
        Creature? viewer = n.PopObject<Creature>();
        Creature? subject = n.PopObject<Creature>();
        int option = n.PopInt();
        int value = n.PopInt();
        // The viewer must be a player character. Option numbers at or past Count are ignored, and
        // a negative option clears the whole pair.
        if (viewer is not { IsPC: true } || subject == null || option >= Count) return;
        Dictionary<OverrideKey, int[]> map = Overrides(n.Registry);
        OverrideKey key = new(viewer.Id, subject.Id);
        if (option < 0)
        {
            map.Remove(key);
            return;
        }
        if (!map.TryGetValue(key, out int[]? row))
        {
            if (value < 0) return; // clearing a cell that was never set is a no-op
            // A new row starts all -1, which means no override for that cell.
            map[key] = row = [..Enumerable.Repeat(-1, Count)];
        }
        // Any negative value is stored as -1, the unset marker.
        row[option] = value < 0 ? -1 : value;
        if (row.All(v => v < 0)) map.Remove(key); // every cell cleared → the row goes
    }

    [NwnxFunc(P, "GetOverride")]
    private static void GetOverride(NwnxCall n)
    {
        Creature? viewer = n.PopObject<Creature>();
        Creature? subject = n.PopObject<Creature>();
        int option = n.PopInt();
        // -1 is returned for bad arguments as well as for a missing override.
        n.Push(viewer != null && subject != null && option >= 0 && option < Count &&
            _overrides.TryGetValue(n.Registry, out Dictionary<OverrideKey, int[]>? map) &&
            map.TryGetValue(new(viewer.Id, subject.Id), out int[]? row) ? row[option] : -1);
    }

    /// <summary>Layers a viewer's override row onto an appearance block. Null when the viewer has
    /// none for this subject — the common case, and the one that keeps the cost at a hash lookup.</summary>
    /// <param name="portrait">Out: the portrait the override names, when it names one — a portrait
    /// choice has no slot in the body-part indices.</param>
    public static Net.Appearance? ForViewer(World world, Creature? viewer, GameObject subject,
        Net.Appearance look, ref string portrait)
    {
        if (viewer == null || subject is not Creature || NwnxRegistry.Of(world) is not { } registry
            || !_overrides.TryGetValue(registry, out Dictionary<OverrideKey, int[]>? map)
            || map.Count == 0 || !map.TryGetValue(new OverrideKey(viewer.Id, subject.Id), out int[]? row)) return null;
        // BodyParts and Colors are cloned, so the writes below leave the caller's block unchanged.
        Net.Appearance result = new()
        {
            Type = look.Type, GenericDoorType = look.GenericDoorType, Gender = look.Gender,
            Phenotype = look.Phenotype, BodyParts = (ushort[])look.BodyParts.Clone(),
            Colors = (byte[])look.Colors.Clone(), Tail = look.Tail, Wings = look.Wings,
            Scale = look.Scale, Equipment = look.Equipment,
        };
        if (row[Appearance] >= 0) result.Type = row[Appearance];
        if (row[Gender] >= 0) result.Gender = (byte)row[Gender];
        if (row[Phenotype] >= 0) result.Phenotype = (byte)row[Phenotype];
        // Colors index 0 holds skin and index 1 holds hair. Shorter arrays skip the write.
        if (row[SkinColor] >= 0 && result.Colors.Length > 0) result.Colors[0] = (byte)row[SkinColor];
        if (row[HairColor] >= 0 && result.Colors.Length > 1) result.Colors[1] = (byte)row[HairColor];
        if (row[Head] >= 0 && result.BodyParts.Length > 0) result.BodyParts[0] = (ushort)row[Head];
        if (row[Tail] >= 0) result.Tail = row[Tail];
        if (row[Wings] >= 0) result.Wings = row[Wings];
        // A missing or empty BaseResRef leaves the passed-in portrait as it was.
        if (row[Portrait] >= 0 && world.Resources.TwoDA("portraits").Get(row[Portrait], "BaseResRef") is { Length: > 0 } port)
            portrait = "po_" + port;
        return result;
    }
}
