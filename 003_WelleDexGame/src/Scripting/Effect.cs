/*
 * Holds an effect as a mutable record with type, duration, origin, targeting fields and fixed-size
 * value slots, plus an optional list of linked effects. It also resolves the numbers for effect
 * types, duration types and subtypes from the loaded nwscript definitions. Copy deep-copies the
 * value arrays and one level of links. Clone duplicates the value arrays but keeps the same link
 * list. With applies one change to a copy and to each of its links. EffectConstants are cached per
 * definitions object, so all comparisons against one definitions load see the same numbers.
 */
namespace WelleDex.Game.Scripting;

using System.Numerics;
using System.Runtime.CompilerServices;
using WelleDex.Game.Objects;

public sealed class Effect
{
    /// <summary>
    /// This is the "no object" id for every object slot, and it is the same number ScriptHost
    /// returns for an invalid object.
    /// </summary>
    private const uint ObjectInvalid = 0x7F000000;

    /// <summary>
    /// Only a positive Type counts as valid, so the default effect that ScriptHost hands out with
    /// Type -1 is invalid.
    /// </summary>
    public bool IsValid => Type > 0;
    public int Type;
    public int SubType;
    public int DurationType;
    /// <summary>
    /// This reads the Linked list, not LinkId, so an effect with a LinkId but an empty list reports
    /// false.
    /// </summary>
    public bool IsLinked => Linked.Count > 0;
    public string LinkId = "";
    public int VersusRace = -1;
    public int VersusLawChaos, VersusGoodEvil;
    public bool VersusTraps;
    public float Duration;
    public uint Creator = ObjectInvalid;
    public int SpellId = -1;
    public int CasterLevel;
    public string Tag = "";
    public double AppliedAt;
    public double NextTick;
    public bool FromInstant;
    public bool IgnoreImmunity;
    public double ExpiresAt;
    public long UniqueId;
    public long ScriptId;
    public uint Target = ObjectInvalid;
    public uint AreaObject = ObjectInvalid;
    public uint SummonedObject = ObjectInvalid;
    public bool Hidden;
    public int CurseBlockedAbilities;
    public bool Innate;
    /// <summary>
    /// The slot arrays hold eight ints and four each of floats, strings and objects, plus two
    /// vectors. Copy and Clone replace each array with a same-length copy, so slot edits never show
    /// through to the other effect.
    /// </summary>
    public int[] Ints = new int[8];
    public float[] Floats = new float[4];
    public string[] Strings = ["", "", "", ""];
    public uint[] Objects = [ObjectInvalid, ObjectInvalid, ObjectInvalid, ObjectInvalid];
    public Vector3[] Vectors = new Vector3[2];

    /// <summary>
    /// Only the reference is readonly: the list contents can change, and Clone shares this list
    /// with the original.
    /// </summary>
    public readonly List<Effect> Linked = [];

    /// <summary>
    /// The linked effects, or this effect alone when it has no links.
    /// </summary>
    public IReadOnlyList<Effect> Leaves => Linked.Count > 0 ? Linked : new Effect[] { this };

    public const int ItemPropertyType = 100_000;

    public ItemProperty Property;

    /// <summary>
    /// Every field is carried over, but Property is assigned rather than copied. With withLinks
    /// each link is copied with withLinks false, so a link's own links are dropped.
    /// </summary>
    public Effect Copy(bool withLinks = true)
    {
        var e = new Effect
        {
            Type = Type, SubType = SubType, DurationType = DurationType, Duration = Duration,
            Creator = Creator, SpellId = SpellId, CasterLevel = CasterLevel, Tag = Tag,
            Ints = (int[])Ints.Clone(), Floats = (float[])Floats.Clone(),
            Strings = (string[])Strings.Clone(), Objects = (uint[])Objects.Clone(),
            Vectors = (Vector3[])Vectors.Clone(), IgnoreImmunity = IgnoreImmunity, ExpiresAt = ExpiresAt,
            UniqueId = UniqueId, LinkId = LinkId, VersusRace = VersusRace,
            VersusLawChaos = VersusLawChaos, VersusGoodEvil = VersusGoodEvil, VersusTraps = VersusTraps,
            Target = Target, AppliedAt = AppliedAt, NextTick = NextTick,
            AreaObject = AreaObject, SummonedObject = SummonedObject, FromInstant = FromInstant, ScriptId = ScriptId, Hidden = Hidden,
            CurseBlockedAbilities = CurseBlockedAbilities, Innate = Innate, Property = Property
        };

        if (withLinks)
        {
            foreach (var link in Linked)
                e.Linked.Add(link.Copy(false));
        }

        return e;
    }

    /// <summary>
    /// A shallow copy that shares the link list but owns its value arrays.
    /// </summary>
    public Effect Clone()
    {
        // MemberwiseClone also copies the Linked reference, so adding a link to the clone adds it
        // to the original. The arrays are then replaced so slot values stay separate.
        var e = (Effect)MemberwiseClone();
        e.Ints = (int[])Ints.Clone();
        e.Floats = (float[])Floats.Clone();
        e.Strings = (string[])Strings.Clone();
        e.Objects = (uint[])Objects.Clone();
        e.Vectors = (Vector3[])Vectors.Clone();
        return e;
    }

    /// <summary>
    /// The original is untouched. For example, With(e =&gt; e.Duration = 6) on an effect with two
    /// links sets Duration to 6 on three new effects.
    /// </summary>
    public Effect With(Action<Effect> change)
    {
        var e = Copy();
        change(e);
        foreach (var link in e.Linked)
            change(link);
        return e;
    }

    public override string ToString() =>
        $"Effect type={Type} dur={DurationType} id={UniqueId}{(LinkId.Length > 0 ? " link=" + LinkId : "")}";
}

/// <summary>
/// Effect, duration, subtype and related constants, read by name from the
/// loaded nwscript definitions.
/// </summary>
public sealed class EffectConstants
{
    /// <summary>
    /// The ConditionalWeakTable keeps one instance per definitions object for as long as that
    /// object lives, and builds it only on the first lookup.
    /// </summary>
    public static EffectConstants Of(NssDefinitions defs) => _byDefs.GetValue(defs, d => new EffectConstants(d));

    public static EffectConstants Of(World world)
    {
        // The script host's definitions are used when one exists. Otherwise nwscript is parsed
        // from the world's resources once per world, and LoadDefinitions throws
        // FileNotFoundException if it is absent.
        var defs = world.Scripts?.Definitions ?? _fallback.GetValue(world, w => ScriptHost.LoadDefinitions(w.Resources));
        return Of(defs);
    }

    private readonly NssDefinitions _defs;
    private readonly Dictionary<string, int> _cache = new(StringComparer.Ordinal);

    public int this[string name]
    {
        // The first read of a name stores its value, so later reads skip _defs.Int. Names compare
        // ordinally, so case matters.
        get => _cache.TryGetValue(name, out int v) ? v : _cache[name] = _defs.Int(name);
    }

    public readonly int
        Heal,
        Damage,
        Death,
        Resurrection,
        VisualEffect,
        Beam,
        AreaOfEffect,
        RunScript,
        Regenerate,
        TemporaryHitpoints,
        Immunity,
        DamageImmunityIncrease,
        DamageImmunityDecrease,
        DamageResistance,
        DamageReduction,
        DispelAll,
        DispelBest,
        SummonCreature,
        HitPointChangeWhenDying,
        Disappear,
        Appear,
        DisappearAppear,
        Icon,
        Knockdown,
        FirstHidden,
        Instant,
        Temporary,
        Permanent,
        Magical,
        Supernatural,
        Extraordinary,
        Unyielding,
        DamageMagical,
        RacialInvalid;

    private static readonly ConditionalWeakTable<NssDefinitions, EffectConstants> _byDefs = new();
    private static readonly ConditionalWeakTable<World, NssDefinitions> _fallback = new();

    private EffectConstants(NssDefinitions defs)
    {
        // Adds the prefix, so "HEAL" is read as "EFFECT_TYPE_HEAL".
        int effectType(string n) => defs.Int("EFFECT_TYPE_" + n);

        _defs = defs;
        Heal = effectType("HEAL"); Damage = effectType("DAMAGE"); Death = effectType("DEATH"); Resurrection = effectType("RESURRECTION"); VisualEffect = effectType("VISUALEFFECT"); Beam = effectType("BEAM"); AreaOfEffect = effectType("AREA_OF_EFFECT"); RunScript = effectType("RUNSCRIPT"); Regenerate = effectType("REGENERATE"); TemporaryHitpoints = effectType("TEMPORARY_HITPOINTS"); Immunity = effectType("IMMUNITY"); DamageImmunityIncrease = effectType("DAMAGE_IMMUNITY_INCREASE"); DamageImmunityDecrease = effectType("DAMAGE_IMMUNITY_DECREASE"); DamageResistance = effectType("DAMAGE_RESISTANCE"); DamageReduction = effectType("DAMAGE_REDUCTION"); DispelAll = effectType("DISPELMAGICALL"); DispelBest = effectType("DISPELMAGICBEST"); SummonCreature = effectType("SUMMON_CREATURE"); HitPointChangeWhenDying = effectType("HITPOINTCHANGEWHENDYING"); Disappear = effectType("DISAPPEAR"); Appear = effectType("APPEAR"); DisappearAppear = effectType("DISAPPEARAPPEAR"); Icon = effectType("ICON"); Knockdown = effectType("KNOCKDOWN"); FirstHidden = effectType("APPEAR");
        // Duration types, subtypes and the remaining constants are read by their full names with
        // no prefix.
        Instant = defs.Int("DURATION_TYPE_INSTANT"); Temporary = defs.Int("DURATION_TYPE_TEMPORARY"); Permanent = defs.Int("DURATION_TYPE_PERMANENT"); Magical = defs.Int("SUBTYPE_MAGICAL"); Supernatural = defs.Int("SUBTYPE_SUPERNATURAL"); Extraordinary = defs.Int("SUBTYPE_EXTRAORDINARY"); Unyielding = defs.Int("SUBTYPE_UNYIELDING"); DamageMagical = defs.Int("DAMAGE_TYPE_MAGICAL"); RacialInvalid = defs.Int("RACIAL_TYPE_INVALID");
    }
}
