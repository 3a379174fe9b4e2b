/*
 * Converts engine effects to and from a flat, field-by-field form that scripts push and pop, and
 * registers the effect operations scripts call by name. Unpack turns a plain, linked or internal
 * effect into an Unpacked record, reading plain effects through their native serialized struct.
 * Pack reverses this: it rebuilds a native struct in Single and links the left, middle and right
 * parts. TrueEffects rebuilds the indexed row list on every call, and the count, get and
 * replace-by-index functions all share it. IdOf supplies the id that replace and remove use to
 * find every member of a link.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Objects;
using WelleDex.Game.Persistence;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Nwnx.Plugins;

/// <summary>
/// nwnx_effect — EffectSystem pass-throughs. The true/applied lists are a projection that adds icon,
/// vision and race rows to the stored effects, ordered by native type and then by unique id.
/// </summary>
internal static class EffectPlugin
{
    /// <summary>
    /// Prefix under which every function in this class is registered.
    /// </summary>
    private const string P = "Effect";

    /// <summary>
    /// Native type numbers that serve both as row types and as sort keys in TrueEffects.
    /// InternalType marks the race and vision effects built by EntryEffect, and Unpack recognises
    /// them by that type.
    /// </summary>
    private const int NativeLink = 40;
    private const int NativeIcon = 67;
    private const int NativeRace = 68;
    private const int InternalType = -68;
    private const int UltravisionVisual = 244;
    private const int NativeVisual = 30;
    private const int NativeVision = 69;

    private static EffectSystem Effects(World w) => w.System<EffectSystem>();

    // An effect's number: an unapplied effect uses its script id, a linked one the lowest unique id
    // among the members of its link on the target.
    private static long IdOf(World w, Effect e)
    {
        // An effect never applied has no unique id, so its script id is the only number it has.
        if (e.UniqueId == 0) return e.ScriptId;
        if (e.LinkId.Length != 0 && w.Get(e.Target) is { } o)
        {
            // The effect itself is among the target's effects when applied, so head starts at its
            // own id. A lower id from another member with the same link id then replaces it. For
            // example, members 12 and 9 both report 9.
            var head = e.UniqueId;
            foreach (var l in o.Effects) if (l.LinkId == e.LinkId && l.UniqueId < head) head = l.UniqueId;
            return head;
        }
        return e.UniqueId;
    }

    /// <summary>Effect → its unpacked twin.</summary>
    private static Unpacked Unpack(World w, Effect e)
    {
        var u = new Unpacked();
        // An empty, unlinked effect yields the default record: type 0 and invalid creator, with
        // spell id and caster level at -1.
        if (e.Type == 0 && !e.IsLinked) return u;

        if (e.Type == InternalType)
        {
            // A vision row made by EntryEffect carries NativeVision in Ints[7]. It is rebuilt as
            // an icon-style row from a visual header so its header fields survive. Any other
            // internal effect is a race row with the race in Ints[0].
            if (e.Ints[7] == NativeVision)
            {
                var header = e.Copy(false);
                header.Type = EffectConstants.Of(w).VisualEffect;
                var vision = UnpackIcon(w, header, 0);
                vision.Type = NativeVision;
                vision.Ints[0] = e.Ints[0];
                vision.ShowIcon = 0;
                return vision;
            }
            return UnpackRace(e.Creator, e.Ints[0]);
        }

        var k = EffectConstants.Of(w);
        if (e.IsLinked)
        {
            u.Id = IdOf(w, e).ToString(CultureInfo.InvariantCulture);
            u.Type = NativeLink;
            // The duration type goes into the low three bits of SubType. For example, SubType 8
            // with DurationType 2 gives (8 & ~7) | 2 = 10.
            u.SubType = (e.SubType & ~7) | (e.DurationType & 7);
            u.Duration = e.Duration;
            u.Creator = e.Creator;
            u.SpellId = e.SpellId;
            // A caster level of zero or below is reported as -1.
            u.CasterLevel = e.CasterLevel > 0 ? e.CasterLevel : -1;
            u.Tag = e.Tag;
            var leaves = e.Leaves;
            u.Left = leaves[0].Copy(false);
            // With exactly two leaves, each side is one leaf. With more, Right becomes a fresh
            // link of every leaf after the first. For example, A,B,C gives Left=A and
            // Right=link(B,C), which carries a new link id on each unpack.
            u.Right = leaves.Count == 2 ? leaves[1].Copy(false) : Link(w, e, leaves.Skip(1));
            u.LeftValid = u.RightValid = true;
            return u;
        }

        // Plain effects go through the native serialized form, so every field below is read back
        // with a default when the struct lacks it.
        var s = NativeEffects.Write(w, e, unpacked: true);
        u.Id = IdOf(w, e).ToString(CultureInfo.InvariantCulture);
        u.Type = (int)s.GetInt("Type", 0);
        u.SubType = (int)s.GetInt("SubType", 0);
        u.Duration = e.Duration;
        u.Day = (int)s.GetInt("ExpireDay", 0);
        u.Time = (int)s.GetInt("ExpireTime", 0);
        u.Creator = (uint)s.GetInt("CreatorId", GameObject.InvalidId);
        // A missing spell id or caster level defaults to uint.MaxValue, which the double cast
        // turns into -1.
        u.SpellId = (int)(uint)s.GetInt("SpellId", uint.MaxValue);
        u.CasterLevel = (int)(uint)s.GetInt("CasterLevel", uint.MaxValue);
        u.Expose = (int)s.GetInt("IsExposed", 0);
        u.ShowIcon = (int)s.GetInt("IsIconShown", 0);
        u.Tag = s.GetString("CustomTag", "");
        // Damage reports 39 integers, but only the first eight slots are ever filled or pushed.
        u.NumIntegers = e.Type == k.Damage ? 39 : 8;
        var ints = s.GetList("IntList");
        // Each list is copied only up to the fixed array length, so extra entries are dropped and
        // missing ones keep the record's defaults.
        for (var i = 0; i < 8 && i < ints.Count; i++) u.Ints[i] = (int)ints[i].GetInt("Value", 0);
        // Unapplied run-script and regenerate effects report slots 2 and 3 as zero whatever the
        // native write put there.
        if (e.Target == GameObject.InvalidId && (e.Type == k.RunScript || e.Type == k.Regenerate)) { u.Ints[2] = u.Ints[3] = 0; }
        // An innate effect is reported as innate in the duration bits, exposed and without icon;
        // a hidden applied effect is reported with no duration bits, exposed and with icon.
        if (e.Innate) { u.SubType = (u.SubType & ~7) | 4; u.Expose = 1; u.ShowIcon = 0; }
        else if (e.Hidden && !(e.Target == GameObject.InvalidId)) { u.SubType &= ~7; u.ShowIcon = u.Expose = 1; }
        // Floats, strings, objects and vectors follow the same bounded copy with their own
        // lengths: 4, 6, 4 and 2.
        var floats = s.GetList("FloatList");
        for (var i = 0; i < 4 && i < floats.Count; i++) u.Floats[i] = floats[i].GetFloat("Value", 0);
        var strs = s.GetList("StringList");
        for (var i = 0; i < 6 && i < strs.Count; i++) u.Strings[i] = strs[i].GetString("Value", "");
        var objs = s.GetList("ObjectList");
        for (var i = 0; i < 4 && i < objs.Count; i++) u.Objects[i] = (uint)objs[i].GetInt("Value", GameObject.InvalidId);
        var vecs = s.GetList("VectorList");
        for (var i = 0; i < 2 && i < vecs.Count; i++)
            u.Vectors[i] = new(vecs[i].GetFloat("ValueX", 0), vecs[i].GetFloat("ValueY", 0), vecs[i].GetFloat("ValueZ", 0));
        return u;
    }

    /// <summary>The icon row for an effect: its header with the icon in the first int and every other field cleared.</summary>
    private static Unpacked UnpackIcon(World w, Effect e, int icon)
    {
        // The header fields come from a full unpack of a copy. These include id, subtype,
        // duration, expiry, creator, spell and caster level. Everything below is then overwritten.
        // The caller passes a non-linked, non-internal effect, so this recursion ends in the plain
        // path.
        var data = Unpack(w, e.Copy(false));
        data.Type = NativeIcon;
        data.Tag = "";
        data.Expose = 0;
        data.ShowIcon = 1;
        data.NumIntegers = 8;
        data.Ints = [icon, 0, 0, 0, 0, 0, 0, 0];
        data.Floats = [0, 0, 0, 0];
        data.Strings = ["", "", "", "", "", ""];
        data.Objects = [GameObject.InvalidId, GameObject.InvalidId, GameObject.InvalidId, GameObject.InvalidId];
        data.Vectors = new Vector3[2];
        return data;
    }

    private static Unpacked UnpackRace(uint creature, int race)
    {
        // SubType 4 puts the same duration bits in the low bits that Unpack reports for innate
        // effects.
        var u = new Unpacked { Type = NativeRace, SubType = 4, Creator = creature, CasterLevel = 0 };
        u.Ints[0] = race;
        return u;
    }

    private static void PushUnpacked(NwnxCall n, Unpacked u, bool links)
    {
        // The order here is the contract with the script side. PopUnpacked reads the same fields
        // in exactly the reverse order.
        n.Push(u.Id);
        n.Push(u.Type);
        n.Push(u.SubType);
        n.Push(u.Duration);
        n.Push(u.Day);
        n.Push(u.Time);
        n.PushObject(u.Creator);
        n.Push(u.SpellId);
        n.Push(u.Expose);
        n.Push(u.ShowIcon);
        n.Push(u.CasterLevel);
        // The link pair is sent only for UnpackEffect. Row queries send the shorter form.
        if (links)
        {
            // A missing side is sent as an empty effect, so the script always receives an effect
            // value.
            n.Push(new NwnxValue(NwnxType.Effect, u.Left ?? new Effect()));
            n.Push(u.LeftValid);
            n.Push(new NwnxValue(NwnxType.Effect, u.Right ?? new Effect()));
            n.Push(u.RightValid);
        }
        n.Push(u.NumIntegers);
        // Array lengths are fixed by Unpacked (8, 4, 6, 4, 2), so the count of pushed values never
        // varies.
        foreach (var i in u.Ints) n.Push(i);
        foreach (var f in u.Floats) n.Push(f);
        foreach (var s in u.Strings) n.Push(s);
        foreach (var o in u.Objects) n.PushObject(o);
        foreach (var v in u.Vectors) n.Push(new NwnxValue(NwnxType.Vector, v));
        n.Push(u.Tag);
        n.Push(u.ItemProp);
    }

    private static Unpacked PopUnpacked(NwnxCall n, bool full)
    {
        var u = new Unpacked();
        // Pops start from the last value PushUnpacked writes. Id is never popped, so a packed
        // effect's id comes only from the default or the caller.
        u.ItemProp = n.PopString();
        u.Tag = n.PopString();
        // Each array is filled from its highest index down, undoing the ascending push.
        for (var i = 1; i >= 0; i--) u.Vectors[i] = n.PopVector();
        for (var i = 3; i >= 0; i--) u.Objects[i] = n.PopObjectId();
        for (var i = 5; i >= 0; i--) u.Strings[i] = n.PopString();
        for (var i = 3; i >= 0; i--) u.Floats[i] = n.PopFloat();
        for (var i = 7; i >= 0; i--) u.Ints[i] = n.PopInt();
        u.NumIntegers = n.PopInt();
        // Without full, neither the link pair nor Type is popped. The record then keeps Type 0,
        // and ReplaceByIndex takes the native type from the stored effect instead.
        if (full)
        {
            u.RightValid = n.PopInt() != 0;
            u.Right = n.PopEffect();
            u.LeftValid = n.PopInt() != 0;
            u.Left = n.PopEffect();
        }
        u.CasterLevel = n.PopInt();
        u.ShowIcon = n.PopInt();
        u.Expose = n.PopInt();
        u.SpellId = n.PopInt();
        u.Creator = n.PopObjectId();
        u.Time = n.PopInt();
        u.Day = n.PopInt();
        u.Duration = n.PopFloat();
        u.SubType = n.PopInt();
        if (full) u.Type = n.PopInt();
        return u;
    }

    /// <summary>An unpacked twin → an authored effect, through the native read.</summary>
    private static Effect? Single(World w, Unpacked u, int native, out float remaining)
    {
        // The struct mirrors what NativeEffects.Write produces, so NativeEffects.Read can parse
        // it. An id that does not parse as an integer is stored as 0.
        var s = new GffStruct(2)
            .Set("Id", GffType.DWord64, ulong.TryParse(u.Id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var q) ? (ulong)q : 0)
            .SetWord("Type", native)
            .SetWord("SubType", u.SubType)
            .SetFloat("Duration", u.Duration)
            .SetDWord("ExpireDay", (uint)u.Day)
            .SetDWord("ExpireTime", (uint)u.Time)
            .SetDWord("CreatorId", u.Creator)
            .SetDWord("SpellId", (uint)u.SpellId)
            .SetDWord("CasterLevel", (uint)u.CasterLevel)
            .SetString("CustomTag", u.Tag);
        // Every array slot is written as a list entry, so the native read always sees 8 ints, 4
        // floats, 6 strings, 4 objects and 2 vectors.
        s.SetList("IntList", u.Ints.Select(v => new GffStruct(3).SetInt("Value", v)).ToList());
        s.SetList("FloatList", u.Floats.Select(v => new GffStruct(4).SetFloat("Value", v)).ToList());
        s.SetList("StringList", u.Strings.Select(v => new GffStruct(5).SetString("Value", v)).ToList());
        s.SetList("ObjectList", u.Objects.Select(v => new GffStruct(6).SetDWord("Value", v)).ToList());
        s.SetList("VectorList", u.Vectors.Select(v => new GffStruct(7).SetFloat("ValueX", v.X).SetFloat("ValueY", v.Y).SetFloat("ValueZ", v.Z)).ToList());
        // remaining receives whatever time the native read derives from the expiry fields.
        // ReplaceByIndex uses it to set a temporary's expiry.
        var e = NativeEffects.Read(w, s, out remaining);
        if (e is null) return null;
        // The result is detached from any object, so IdOf treats it as unapplied until it is
        // applied.
        e.Target = GameObject.InvalidId;
        return e;
    }

    private static Effect Pack(World w, Unpacked u)
    {
        var reg = Effects(w);
        // A link record has no body of its own, only its sides, so no single effect is built for
        // it.
        var single = u.Type == NativeLink ? null : Single(w, u, u.Type, out var one);
        var leaves = new List<Effect>();
        // A side counts only if its flag is set and it is a valid or linked effect. A flagged but
        // empty side is dropped.
        if (u.LeftValid && u.Left is { } l && (l.IsValid || l.IsLinked)) leaves.Add(l);
        if (single is not null) leaves.Add(single);
        if (u.RightValid && u.Right is { } r && (r.IsValid || r.IsLinked)) leaves.Add(r);
        // Nothing usable gives an empty effect rather than a link with no members.
        if (leaves.Count == 0) return new Effect();

        // A lone middle effect is returned as is. Anything else is flattened into leaves and
        // linked under the middle effect, or under the last leaf when there is none. For example,
        // Left=link(A,B) with Right=C gives a link of A, B and C.
        Effect result = leaves.Count == 1 && single is not null ? single : Link(w, single ?? leaves[^1], leaves.SelectMany(e => e.Leaves));
        if (u.Type == NativeLink)
        {
            var k = EffectConstants.Of(w);
            // For a link record, the header fields are taken from the record. The low three bits
            // of SubType become the duration type, reversing Unpack.
            result = result.With(link =>
            {
                link.SubType = u.SubType & ~7;
                link.DurationType = u.SubType & 7;
                link.Duration = u.Duration;
                link.Creator = u.Creator;
                link.SpellId = u.SpellId;
                // A caster level outside 1..65534 clears to 0.
                link.CasterLevel = u.CasterLevel is > 0 and < 65535 ? u.CasterLevel : 0;
                link.Tag = u.Tag;
                // Only a temporary link keeps its duration.
                if (link.DurationType != k.Temporary) link.Duration = 0;
            });
        }
        // A packed effect is freshly authored and gets a new script id.
        result.ScriptId = reg.NextId();
        return result;
    }

    /// <summary>Links the leaves under a copy of the head, with a fresh link id from the system.</summary>
    private static Effect Link(World w, Effect head, IEnumerable<Effect> leaves)
    {
        var reg = Effects(w);
        // The head's own member list is cleared so that the leaves passed in replace it rather
        // than add to it.
        var c = head.Copy(false);
        c.Linked.Clear();
        foreach (var l in leaves) c.Linked.Add(l.Copy(false));
        // Every member receives the new link id. IdOf relies on this when it groups members once
        // they are applied.
        c.LinkId = reg.NewLinkId();
        foreach (var l in c.Linked) l.LinkId = c.LinkId;
        return c;
    }

    /// <summary>
    /// The stored effects plus the icon, vision and race rows the native lists with them, ordered by
    /// native type and then by unique id.
    /// </summary>
    private static List<TrueEntry> TrueEffects(World w, GameObject? o)
    {
        // A missing object has no rows, so every count call returns 0 and every get call returns
        // an empty result.
        if (o is null) return [];
        var k = EffectConstants.Of(w);
        var reg = Effects(w);
        var raw = new List<(TrueEntry E, int Order, long Uid)>();
        var ultra = k["EFFECT_TYPE_ULTRAVISION"];
        foreach (var e in o.Effects)
        {
            // Each stored effect is sorted by its native type. The unique id breaks ties between
            // effects of that type.
            raw.Add((new(e, 0), NativeOf(k, e), e.UniqueId));
            // An icon row is added only for a visible effect that is not itself an icon and has a
            // positive icon number. It sorts among icon rows by its effect's id.
            if (!e.Hidden && e.Type != k.Icon && reg.IconFor(e) is > 0 and var icon)
                raw.Add((new(e, icon), NativeIcon, e.UniqueId));
            if (e.Type == ultra)
            {
                // Ultravision also lists a visual row and a vision row.
                raw.Add((new(e, 0, -1, 1), NativeVisual, e.UniqueId));
                raw.Add((new(e, 0, -1, 2), NativeVision, e.UniqueId));
            }
        }
        // A creature also lists its birth race.
        if (o is Creature c)
            raw.Add((new(new(), 0, BirthRace(w, c)), NativeRace, long.MaxValue));
        // OrderBy is stable, so rows with equal type and id keep the order they were added in. An
        // ultravision effect's own row stays ahead of its visual and vision rows only when their
        // types differ.
        return raw.OrderBy(x => x.Order).ThenBy(x => x.Uid).Select(x => x.E).ToList();
    }

    /// <summary>
    /// Only the first element of the native type pair is used: the type number Unpack would report.
    /// </summary>
    private static int NativeOf(EffectConstants k, Effect e) => NativeEffects.NativeType(k, e, unpacked: true).Item1;

    private static int BirthRace(World w, Creature c)
    {
        var reg = NwnxRegistry.Of(w);
        // Without a registry, the creature's current race stands in for the birth race.
        return reg is not null ? reg.BirthRace(c) : c.Race;
    }

    private static Unpacked UnpackEntry(World w, GameObject o, TrueEntry t) =>
        t.Race >= 0 ? UnpackRace(o.Id, t.Race) : t.Vision > 0 ? UnpackVision(w, t.Effect, t.Vision) : t.Icon > 0 ? UnpackIcon(w, t.Effect, t.Icon) : Unpack(w, t.Effect);

    /// <summary>Vision row 1 is a visual with the ultravision art and Floats[0]=1; row 2 is a vision of 3.</summary>
    private static Unpacked UnpackVision(World w, Effect e, int vision)
    {
        // Starts from an icon row so the header fields come from the ultravision effect and the
        // other slots are cleared.
        var u = UnpackIcon(w, e, 0);
        u.Type = vision == 1 ? NativeVisual : NativeVision;
        u.Ints[0] = vision == 1 ? UltravisionVisual : 3;
        if (vision == 1) u.Floats[0] = 1;
        u.ShowIcon = 0;
        return u;
    }

    /// <summary>The effect handed back for a true-effects entry: the race row and vision row as internal effects, a visual or icon as a hidden instant copy.</summary>
    private static Effect EntryEffect(World w, GameObject o, TrueEntry t)
    {
        if (t.Race >= 0)
        {
            // Unpack reads this back as a race row, because Ints[7] is 0 here rather than
            // NativeVision.
            var race = new Effect { Type = InternalType, Creator = o.Id };
            race.Ints[0] = t.Race;
            return race;
        }
        if (t.Vision > 0)
        {
            var k = EffectConstants.Of(w);
            var vision = t.Effect.Copy(false);
            // Row 2 becomes an internal effect tagged with NativeVision in Ints[7], which Unpack
            // turns back into a vision row. Row 1 is an ordinary visual effect.
            vision.Type = t.Vision == 1 ? k.VisualEffect : InternalType;
            // A fresh array keeps the stored effect's own integers from being changed, since the
            // copy is shallow or not.
            vision.Ints = new int[8];
            vision.Ints[0] = t.Vision == 1 ? UltravisionVisual : 3;
            vision.Ints[7] = NativeVision;
            vision.Tag = "";
            vision.DurationType = k.Instant;
            // Vision and icon copies are instant and hidden. Hidden also keeps TrueEffects from
            // adding a second icon row if one of them is applied.
            vision.Hidden = true;
            return vision;
        }
        // A plain row returns the stored effect itself. AppliedEffect copies it before handing it
        // out.
        if (t.Icon == 0) return t.Effect;
        var ik = EffectConstants.Of(w);
        var iconEffect = t.Effect.Copy(false);
        iconEffect.Type = ik.Icon;
        iconEffect.Ints = new int[8];
        iconEffect.Ints[0] = t.Icon;
        iconEffect.Tag = "";
        iconEffect.DurationType = ik.Instant;
        iconEffect.Hidden = true;
        return iconEffect;
    }

    [NwnxFunc(P, "UnpackEffect")]
    private static void UnpackEffect(NwnxCall n) => PushUnpacked(n, Unpack(n.World, n.PopEffect() ?? new Effect()), true);

    [NwnxFunc(P, "PackEffect")]
    private static void PackEffect(NwnxCall n) => n.Push(new NwnxValue(NwnxType.Effect, Pack(n.World, PopUnpacked(n, true))));

    [NwnxFunc(P, "GetTrueEffectCount")]
    private static void TrueCount(NwnxCall n) => n.Push(TrueEffects(n.World, n.PopObject()).Count);

    [NwnxFunc(P, "GetAppliedEffectCount")]
    private static void AppliedCount(NwnxCall n) => n.Push(TrueEffects(n.World, n.PopObject()).Count);

    [NwnxFunc(P, "GetTrueEffect")]
    private static void TrueEffect(NwnxCall n)
    {
        var o = n.PopObject();
        var l = TrueEffects(n.World, o);
        // The object is popped before the index. An index outside the list pushes a default record
        // rather than failing.
        var i = n.PopInt();
        PushUnpacked(n, i >= 0 && i < l.Count ? UnpackEntry(n.World, o, l[i]) : new(), false);
    }

    [NwnxFunc(P, "GetAppliedEffect")]
    private static void AppliedEffect(NwnxCall n)
    {
        var o = n.PopObject();
        var l = TrueEffects(n.World, o);
        var i = n.PopInt();
        // The entry is copied with Copy(true), so the stored effect itself never leaves.
        n.Push(new NwnxValue(NwnxType.Effect, i >= 0 && i < l.Count ? EntryEffect(n.World, o, l[i]).Copy(true) : new Effect()));
    }

    [NwnxFunc(P, "GetIsEffectValid")]
    private static void IsValid(NwnxCall n) { var e = n.PopEffect(); n.Push(e is not null && (e.Type != 0 || e.IsLinked)); }

    /// <summary>Sets the effect's creator and hands the effect back.</summary>
    [NwnxFunc(P, "SetEffectCreator")]
    private static void SetCreator(NwnxCall n)
    {
        // Pops the effect first, then the creator id. A missing effect still yields an effect with
        // that creator.
        var e = n.PopEffect() ?? new Effect();
        var creator = n.PopObjectId();
        n.Push(new NwnxValue(NwnxType.Effect, e.With(x => x.Creator = creator)));
    }

    /// <summary>Applies the effect to the target with its own duration type and duration; without both nothing happens.</summary>
    [NwnxFunc(P, "Apply")]
    private static void Apply(NwnxCall n)
    {
        var e = n.PopEffect();
        var target = n.PopObject();
        if (e is null || target is null) return;
        // The duration type and duration come from the effect itself, since no separate values are
        // popped.
        Effects(n.World).Apply(e, e.DurationType, target, e.Duration);
    }

    /// <summary>
    /// Retimes and retags every effect on the target that shares the given effect's id and type; pushes how
    /// many rows changed, an effect with a shown icon counting twice.
    /// </summary>
    [NwnxFunc(P, "ReplaceEffect")]
    private static void ReplaceEffect(NwnxCall n)
    {
        var target = n.PopObject();
        var e = n.PopEffect();
        var replacement = n.PopEffect();
        // Only an applied effect (non-zero unique id) can be matched, and the replacement must
        // have the same type. Otherwise 0 is pushed and nothing changes.
        if (target is null || e is null || replacement is null || e.UniqueId == 0 || e.Type != replacement.Type) { n.Push(0); return; }
        var reg = Effects(n.World);
        var id = IdOf(n.World, e);
        var done = 0;
        // Matching by IdOf means every member of the same link with that type is changed together.
        // The list is materialised first, so changes made during the loop cannot affect which
        // effects match.
        foreach (var x in target.Effects.Where(x => x.Type == replacement.Type && IdOf(n.World, x) == id).ToList())
        {
            // A visible effect with an icon also has an icon row in TrueEffects, so it adds 2. For
            // example, one such effect plus a hidden one gives 3.
            done += reg.IconFor(x) > 0 && !x.Hidden ? 2 : 1;
            Retime(n.World, x, replacement.SubType, replacement.DurationType, replacement.Duration);
            x.Tag = replacement.Tag;
            x.SpellId = replacement.SpellId;
            x.CasterLevel = replacement.CasterLevel;
        }
        // The object is marked changed only when some effect matched.
        if (done > 0) n.World.MarkChanged(target);
        n.Push(done);
    }

    /// <summary>
    /// Retimes an effect in place: a changed duration type also sets whether it is hidden (instants are), and
    /// a temporary's expiry is counted from when it was applied.
    /// </summary>
    private static void Retime(World w, Effect e, int subType, int durationType, float duration)
    {
        var k = EffectConstants.Of(w);
        e.SubType = subType;
        if (e.DurationType != durationType)
        {
            e.DurationType = durationType;
            // Hidden changes only when the duration type changes. Retiming with the same type
            // leaves a hidden temporary hidden.
            e.Hidden = durationType == k.Instant;
        }
        e.Duration = duration;
        // The expiry is measured from AppliedAt, not from now. Non-temporary effects carry no
        // expiry.
        e.ExpiresAt = durationType == k.Temporary ? e.AppliedAt + duration : 0;
    }

    /// <summary>
    /// Overwrites the stored effect at a true-effects index with the unpacked fields; icon, vision and
    /// race rows cannot be replaced.
    /// </summary>
    [NwnxFunc(P, "ReplaceEffectByIndex")]
    private static void ReplaceByIndex(NwnxCall n)
    {
        var o = n.PopObject();
        var index = n.PopInt();
        var u = PopUnpacked(n, false);
        var t = TrueEffects(n.World, o);
        // Icon, vision and race rows have no stored effect of their own to overwrite.
        if (o is null || index < 0 || index >= t.Count || t[index].Icon > 0 || t[index].Race >= 0 || t[index].Vision > 0) return;
        var target = t[index].Effect;
        var k = EffectConstants.Of(n.World);
        // The record's id is forced to the stored effect's id, since PopUnpacked never pops an id.
        u.Id = IdOf(n.World, target).ToString(CultureInfo.InvariantCulture);
        // The native type comes from the stored effect, because the short popped record has no
        // Type. A struct the native read rejects leaves the effect untouched.
        var single = Single(n.World, u, NativeOf(k, target), out var remaining);
        if (single is null) return;
        var hidden = target.Hidden;
        Retime(n.World, target, single.SubType, single.DurationType, single.Duration);
        // This overrides the AppliedAt-based expiry Retime just set, so a replaced temporary runs
        // for the remaining time counted from now.
        if (single.DurationType == k.Temporary) target.ExpiresAt = n.World.Time + remaining;
        // An effect that was hidden stays hidden even if it is retimed to a non-instant type.
        target.Hidden = hidden || single.DurationType == k.Instant;
        target.Creator = single.Creator;
        target.SpellId = single.SpellId;
        target.CasterLevel = single.CasterLevel;
        target.Tag = single.Tag;
        // The arrays from the freshly read effect replace the stored ones rather than being copied
        // into them.
        target.Ints = single.Ints;
        target.Floats = single.Floats;
        target.Strings = single.Strings;
        target.Objects = single.Objects;
        target.Vectors = single.Vectors;
        target.VersusRace = single.VersusRace;
        target.VersusLawChaos = single.VersusLawChaos;
        target.VersusGoodEvil = single.VersusGoodEvil;
        n.World.MarkChanged(o);
    }

    [NwnxFunc(P, "RemoveEffectById")]
    private static void RemoveById(NwnxCall n)
    {
        var o = n.PopObject();
        var s = n.PopString();
        // An unparsable string or id 0 pushes 0. Id 0 would otherwise match nothing meaningful,
        // since applied ids are non-zero.
        if (o is null || !long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) || id == 0) { n.Push(0); return; }
        var reg = Effects(n.World);
        // Matching by IdOf removes every member of a link when given the link's lowest id.
        var hit = o.Effects.Where(e => IdOf(n.World, e) == id).ToList();
        foreach (var e in hit) reg.RemoveOnly(o, e);
        // Pushes whether anything matched, not how many effects were removed.
        n.Push(hit.Count > 0);
    }

    private sealed class Unpacked
    {
        public string Id = "";
        public int Type;
        public int SubType;
        public float Duration;
        public int Day;
        public int Time;
        /// <summary>
        /// Defaults are what an empty or out-of-range row reports: invalid creator, spell id and
        /// caster level of -1, and exposed with the icon shown.
        /// </summary>
        public uint Creator = GameObject.InvalidId;
        public int SpellId = -1;
        public int CasterLevel = -1;
        public int Expose = 1;
        public int ShowIcon = 1;
        public int NumIntegers = 8;
        public int[] Ints = new int[8];
        public float[] Floats = new float[4];
        public string[] Strings = ["", "", "", "", "", ""];
        public uint[] Objects = [GameObject.InvalidId, GameObject.InvalidId, GameObject.InvalidId, GameObject.InvalidId];
        public Vector3[] Vectors = new Vector3[2];
        public string Tag = "";
        /// <summary>
        /// ItemProp is never set from an effect, so it is always sent as "0" unless a popped record
        /// supplies one.
        /// </summary>
        public string ItemProp = "0";
        /// <summary>
        /// Left and Right are used only for link records and only in the full push/pop form.
        /// </summary>
        public Effect? Left, Right;
        public bool LeftValid, RightValid;
    }

    // Icon, Race and Vision mark the rows the native lists beside the stored effects; a plain stored
    // effect carries none of them.
    private readonly record struct TrueEntry(Effect Effect, int Icon, int Race = -1, int Vision = 0);
}
