/*
 * Script-callable functions read and change how creatures, placeables and doors look and sound.
 * Each tagged method reads its arguments from the Call by position and fetches the target object.
 * It checks the object's type and the value's range, writes the field, and usually calls Changed
 * so the world marks the object as modified. Checks that depend on a creature's look read its row
 * in the "appearance" 2DA. Portraits keep an id and a resref side by side, and setting either one
 * rewrites or resets the other.
 */
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;

namespace WelleDex.Game.Scripting.Functions;
/// <summary>Appearance presentation. appearance MODELTYPE P = part-based (phenotype + bodyparts).</summary>
internal static class CreatureAppearanceFunctions
{
    const int PortraitInvalid = 65535, FootstepDefault = 65535;
    static Creature Cr(Call c, int i) => c.Obj<Creature>(i);
    /// <summary>
    /// Maps a script body-part constant to a slot in BodyParts. Any value not listed, such as 18,
    /// 19 or a negative number, gives -1, which the getter and setter treat as invalid.
    /// </summary>
    static int PartIndex(int part) => part switch
    {
        0 => 17, 1 => 18, 2 => 15, 3 => 16,
        4 => 14, 5 => 13, 6 => 3, 7 => 2,
        8 => 4, 9 => 1, 10 => 9, 11 => 10,
        12 => 7, 13 => 8, 14 => 5, 15 => 6,
        16 => 11, 17 => 12, 20 => 0,
        _ => -1 };
    /// <summary>
    /// Upper-casing lets a lower-case "p" in the 2DA still count as part-based.
    /// </summary>
    static string ModelType(Call c, Creature cr) => c.World.Resources.TwoDA("appearance").Get(cr.AppearanceType, "MODELTYPE").ToUpperInvariant();
    static bool PartBased(Call c, Creature cr) => ModelType(c, cr) == "P";
    static void Changed(Call c, GameObject o) => c.World.MarkChanged(o);

    [NwFunc("GetAppearanceType")]
    static object? Appearance(Call c) => c.Obj(0) switch { Creature cr => cr.AppearanceType, Placeable p => p.Appearance, _ => -1 };
    [NwFunc("SetCreatureAppearanceType")]
    static object? SetAppearance(Call c)
    {
        // A negative appearance type is ignored, and the size is not touched.
        var cr = Cr(c, 0); if (cr == null || c.I(1) < 0) return null;
        CreatureRules.EnsureInit(c.World, cr);
        cr.AppearanceType = c.I(1);
        cr.Size = CreatureRules.AppearanceSize(c.World, cr.AppearanceType);   // SetCreatureAppearanceType also reloads the size
        Changed(c, cr);
        return null;
    }
    [NwFunc("GetPhenoType")]
    static object? Pheno(Call c) { var cr = Cr(c, 0); return cr == null ? 0 : (int)cr.Phenotype; }
    /// <summary>
    /// The value comes first and the creature second. It only applies to part-based creatures, and
    /// it must fit a byte (0-255); otherwise nothing happens.
    /// </summary>
    [NwFunc("SetPhenoType")]
    static object? SetPheno(Call c) { var cr = Cr(c, 1); if (cr != null && PartBased(c, cr) && c.I(0) >= 0 && c.I(0) < 256) { cr.Phenotype = (byte)c.I(0); Changed(c, cr); } return null; }
    [NwFunc("GetCreatureBodyPart")]
    static object? BodyPart(Call c) { int p = PartIndex(c.I(0)); var cr = Cr(c, 1); return (cr == null || p < 0 || !PartBased(c, cr)) ? -1 : cr.BodyParts[p]; }
    [NwFunc("SetCreatureBodyPart")]
    static object? SetBodyPart(Call c) { int p = PartIndex(c.I(0)); var cr = Cr(c, 2); if (cr != null && p >= 0 && PartBased(c, cr) && c.I(1) >= 0 && c.I(1) <= PortraitInvalid) { cr.BodyParts[p] = (ushort)c.I(1); Changed(c, cr); } return null; }
    [NwFunc("GetCreatureWingType")]
    static object? Wings(Call c) => Cr(c, 0)?.Wings ?? 0;
    [NwFunc("GetCreatureTailType")]
    static object? Tail(Call c) => Cr(c, 0)?.Tail ?? 0;
    [NwFunc("SetCreatureWingType")]
    static object? SetWings(Call c) { var cr = Cr(c, 1); if (cr != null && ModelType(c, cr) is "P" or "W" && c.I(0) >= 0) { cr.Wings = c.I(0); Changed(c, cr); } return null; }
    [NwFunc("SetCreatureTailType")]
    static object? SetTail(Call c) { var cr = Cr(c, 1); if (cr != null && ModelType(c, cr) is "P" or "T" && c.I(0) >= 0) { cr.Tail = c.I(0); Changed(c, cr); } return null; }

    [NwFunc("GetColor")]
    static object? GetColor(Call c) { int ch = c.I(1); var cr = Cr(c, 0); return (cr == null || ch < 0 || ch >= cr.Colors.Length) ? -1 : cr.Colors[ch]; }
    /// <summary>
    /// Values over 255, such as 300, are ignored rather than truncated by the byte cast.
    /// </summary>
    [NwFunc("SetColor")]
    static object? SetColor(Call c) { int ch = c.I(1), v = c.I(2); var cr = Cr(c, 0); if (cr != null && ch >= 0 && ch < cr.Colors.Length && v >= 0 && v <= 255) { cr.Colors[ch] = (byte)v; Changed(c, cr); } return null; }

    /// <summary>
    /// An empty BaseResRef gives "" instead of a bare "po_" prefix.
    /// </summary>
    static string PortraitFromId(Call c, int id) { string r = c.World.Resources.TwoDA("portraits").Get(id, "BaseResRef"); return r.Length == 0 ? "" : "po_" + r; }
    /// <summary>
    /// PCs always report PortraitInvalid. Other creatures report their id only when it is neither 0
    /// nor PortraitInvalid. Placeables and doors read their template, falling back to
    /// PortraitInvalid.
    /// </summary>
    [NwFunc("GetPortraitId")]
    static object? PortraitId(Call c) => c.Obj(0) switch
    {
        Creature { IsPC: true } => PortraitInvalid,
        Creature cr => (cr.PortraitId > 0 && cr.PortraitId != PortraitInvalid ? cr.PortraitId : PortraitInvalid),
        Placeable p => (int)p.Template.GetInt("PortraitId", PortraitInvalid),
        Door d => (int)d.Template.GetInt("PortraitId", PortraitInvalid),
        _ => PortraitInvalid,
    };
    [NwFunc("SetPortraitId")]
    static object? SetPortraitId(Call c)
    {
        int id = c.I(1);
        switch (c.Obj(0))
        {
            // The id is not range-checked. The resref is rebuilt from the portraits 2DA so the two
            // stay in step. The placeable and door cases write only to the template and do not
            // call Changed.
            case Creature cr: cr.PortraitId = id; cr.Portrait = PortraitFromId(c, id); Changed(c, cr); break;
            case Placeable pl: pl.Template.SetWord("PortraitId", id); pl.Template.SetResRef("Portrait", PortraitFromId(c, id)); break;
            case Door d: d.Template.SetWord("PortraitId", id); d.Template.SetResRef("Portrait", PortraitFromId(c, id)); break;
        }
        return null;
    }
    [NwFunc("GetPortraitResRef")]
    static object? PortraitResRef(Call c) => c.Obj(0) switch
    {
        Creature cr => cr.Portrait.Length > 0 ? cr.Portrait : (cr.PortraitId > 0 && cr.PortraitId != PortraitInvalid ? PortraitFromId(c, cr.PortraitId) : ""),
        Placeable p => p.Template.GetString("Portrait", "") is { Length: > 0 } pr ? pr : PortraitFromId(c, (int)p.Template.GetInt("PortraitId", PortraitInvalid)),
        Door d => Portraits.ResRef(c.World, d),
        _ => "",
    };
    [NwFunc("SetPortraitResRef")]
    static object? SetPortraitResRef(Call c)
    {
        string r = c.S(1);
        switch (c.Obj(0))
        {
            // Resetting the id to PortraitInvalid makes later reads return the stored string
            // rather than a 2DA lookup.
            case Creature cr: cr.Portrait = r; cr.PortraitId = PortraitInvalid; Changed(c, cr); break;
            case Placeable p: p.Template.SetResRef("Portrait", r); p.Template.SetWord("PortraitId", PortraitInvalid); break;
            case Door d: d.Template.SetResRef("Portrait", r); d.Template.SetWord("PortraitId", PortraitInvalid); break;
        }
        return null;
    }

    [NwFunc("GetSoundset")]
    static object? Soundset(Call c) => Cr(c, 0)?.SoundSet ?? -1;
    [NwFunc("SetSoundset")]
    static object? SetSoundset(Call c) { var cr = Cr(c, 0); if (cr != null && c.I(1) >= 0) { cr.SoundSet = c.I(1); Changed(c, cr); } return null; }
    [NwFunc("GetFootstepType")]
    static object? Footstep(Call c)
    {
        var cr = Cr(c, 0); if (cr == null) return -1;
        CreatureRules.EnsureInit(c.World, cr);
        // An override of -1 means none, so the appearance 2DA's FOOTSTEPTYPE is used, with -1 if
        // it is absent.
        return cr.FootstepOverride >= 0 ? cr.FootstepOverride : c.World.Resources.TwoDA("appearance").GetInt(cr.AppearanceType, "FOOTSTEPTYPE", -1);
    }
    [NwFunc("SetFootstepType")]
    static object? SetFootstep(Call c) { var cr = Cr(c, 1); if (cr == null) return null; CreatureRules.EnsureInit(c.World, cr); cr.FootstepOverride = c.I(0) == FootstepDefault ? -1 : c.I(0); Changed(c, cr); return null; }

    [NwFunc("GetGender")]
    static object? Gender(Call c) => Cr(c, 0)?.Gender ?? 0;
    /// <summary>
    /// Only genders 0 through 4 are accepted.
    /// </summary>
    [NwFunc("SetGender")]
    static object? SetGender(Call c) { var cr = Cr(c, 0); if (cr != null && c.I(1) >= 0 && c.I(1) <= 4) { cr.Gender = (byte)c.I(1); Changed(c, cr); } return null; }
    [NwFunc("GetAge")]
    static object? Age(Call c) => Cr(c, 0)?.Age ?? 0;
    /// <summary>
    /// These Age, Deity and SubRace setters skip Changed, and age has no range check.
    /// </summary>
    [NwFunc("SetAge")]
    static object? SetAge(Call c) { var cr = Cr(c, 0); if (cr != null) cr.Age = c.I(1); return null; }
    [NwFunc("GetDeity")]
    static object? Deity(Call c) => Cr(c, 0)?.Deity ?? "";
    [NwFunc("SetDeity")]
    static object? SetDeity(Call c) { var cr = Cr(c, 0); if (cr != null) cr.Deity = c.S(1); return null; }
    [NwFunc("GetSubRace")]
    static object? SubRace(Call c) => Cr(c, 0)?.Subrace ?? "";
    [NwFunc("SetSubRace")]
    static object? SetSubRace(Call c) { var cr = Cr(c, 0); if (cr != null) cr.Subrace = c.S(1); return null; }
    [NwFunc("SetObjectHiliteColor")]
    static object? Hilite(Call c)
    {
        // Only creatures keep the colour, but the notification goes out for any object whenever
        // Output is set.
        var o = c.Obj(0); if (o == null) return null;
        if (o is Creature cr) cr.HiliteColor = c.I(1);
        c.World.Output?.Notify("hilite-color", o, new { color = c.I(1) }, null);
        return null;
    }
}
