using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;

namespace WelleDex.Game.Objects;

/// <summary>Portrait resolution shared with the client: <see cref="ResRef"/> names the
/// portrait asset; <see cref="Display"/> additionally falls back to the unknown
/// portrait when no texture for the resolved one exists.</summary>
public static class Portraits
{
    public const string UnknownMale = "po_hu_m_99_";
    public const string UnknownFemale = "po_hu_f_99_";

    /// <summary>
    /// An explicit Portrait wins. Otherwise a positive PortraitId uses its row's BaseResRef with
    /// "po_" prepended. Id 0 or an empty row gives "".
    /// </summary>
    public static string ResRef(World world, Creature c)
        => c.Portrait.Length > 0 ? c.Portrait
            : c.PortraitId > 0 ? world.Resources.TwoDA("portraits").Get(c.PortraitId, "BaseResRef") is { Length: > 0 } b ? "po_" + b : ""
            : "";

    /// <summary>Placeable/door portrait: the template's Portrait, else its PortraitId row in
    /// portraits.2da; a door with id 0 gets the generic door portrait. Creatures resolve as
    /// above.</summary>
    public static string ResRef(World world, GameObject target) => target switch
    {
        Creature c => ResRef(world, c),
        Placeable p => Resolve(world, p.Template, false),
        Door d => Resolve(world, d.Template, true),
        _ => "",
    };

    private static string Resolve(World world, GffStruct? s, bool door)
    {
        if (s == null) return "";
        string portrait = s.GetString("Portrait");
        if (portrait.Length > 0) return portrait;
        // A missing PortraitId reads as 0xFFFF. Unlike creatures, a placeable with id 0 still
        // looks up row 0.
        int id = (int)s.GetInt("PortraitId", 0xFFFF);
        if (door && id == 0) return "po_door01_";
        string b = world.Resources.TwoDA("portraits").Get(id, "BaseResRef");
        return b.Length == 0 ? "" : "po_" + b;
    }

    /// <summary>Portrait to display: the resolved one when a texture of some size exists,
    /// else the unknown portrait of the creature's gender.</summary>
    public static string Display(World world, Creature c)
    {
        string p = ResRef(world, c);
        // Non-PCs without a portrait get ""; PCs always get some portrait name.
        if (p.Length == 0 && !c.IsPC) return ""; // generic creature with no head: no portrait name at all
        if (p.Length > 0 && Exists(world, p)) return p;
        // Gender 1 selects the female unknown portrait; any other value selects the male one.
        return c.Gender == 1 ? UnknownFemale : UnknownMale;
    }

    private static bool Exists(World world, string baseRef)
    {
        ResMan res = world.Resources;
        // A texture at any one of the four size suffixes, in TGA or DDS, is enough.
        foreach (string t in new[] { "m", "l", "h", "s" })
            if (res.Contains(baseRef + t, ResType.Tga) || res.Contains(baseRef + t, ResType.Dds)) return true;
        return false;
    }
}
