using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using WelleDex.Game.Persistence;
using WelleDex.Game.Rules;

namespace WelleDex.Game.Objects;

/// <summary>
/// Builds a Creature from a UTC template (a .utc file blueprint or a live creature's saved struct).
/// Item-list entries reference live Item objects the same way area.lst entries do.
/// </summary>
public sealed class CreatureFactory
{
    private readonly World _world;
    public CreatureFactory(World world) => _world = world;

    public Creature FromTemplate(GffStruct s, bool validateStartingEquipment = false)
    {
        var c = new Creature
        {
            Template = s,
            Tag = s.GetString("Tag", ""),
            ResRef = s.GetString("TemplateResRef", ""),
            AppearanceType = (int)s.GetInt("Appearance_Type"),
            Gender = (byte)s.GetInt("Gender"),
            Phenotype = (byte)s.GetInt("Phenotype"),
            Race = (byte)s.GetInt("Race"),
            Portrait = s.GetString("Portrait", ""),
            PortraitId = (int)s.GetInt("PortraitId"),
            Conversation = s.GetString("Conversation", ""),
            Faction = (int)s.GetInt("FactionID"),
            CurrentHitPoints = (int)s.GetInt("CurrentHitPoints", 1),
            MaxHitPoints = (int)s.GetInt("MaxHitPoints", 1),
            Plot = s.GetInt("Plot") != 0,
            IsImmortal = s.GetInt("IsImmortal") != 0,
            // CEP decorative tails and wings: prefer *_New (item model number).
            Tail = (int)s.GetInt("Tail_New", s.GetInt("Tail")),
            Wings = (int)s.GetInt("Wings_New", s.GetInt("Wings")),
        };
        // Unlocalized blueprint names are "First Last".
        var first = s.GetLocString("FirstName"); var last = s.GetLocString("LastName");
        // Empty parts are dropped so there is no stray space. "Ann" plus an empty last name gives
        // "Ann", and two empty parts give an empty name.
        c.Name = new LocString(string.Join(" ",
            new[] { first.Resolve(_world.Resources.Talk), last.Resolve(_world.Resources.Talk) }.Where(x => x.Length > 0)));
        c.Description = s.GetLocString("Description").FirstString;

        // geometry (an "x"-prefixed field wins over the plain one)
        foreach (var part in BodyPartFields)
            c.BodyParts[Array.IndexOf(BodyPartFields, part)] = (ushort)Wide(s, part);
        // Without a right foot body part, fall back to the armor part.
        if (!s.Has("BodyPart_RFoot") && s.Has("ArmorPart_RFoot"))
            c.BodyParts[Array.IndexOf(BodyPartFields, "BodyPart_RFoot")] = (ushort)Wide(s, "ArmorPart_RFoot");

        // Equip_ItemList entries carry the equipment slot as their struct type.
        foreach (var e in s.GetList("Equip_ItemList"))
        {
            var item = _world.Items.FromListEntry(e);
            if (item == null) continue;
            // Each item is registered before it is linked to the creature.
            _world.Register(item);
            item.Possessor = c.Id;
            // A repeated slot keeps the last item listed.
            c.Equipment[(int)e.StructType] = item;
        }
        foreach (var e in s.GetList("ItemList"))
        {
            var item = _world.Items.FromListEntry(e);
            if (item == null) continue;
            _world.Register(item);
            c.Inventory.Add(item);
        }

        c.Colors = new[] { (byte)s.GetInt("Color_Skin"), (byte)s.GetInt("Color_Hair"),
                           (byte)s.GetInt("Color_Tattoo1"), (byte)s.GetInt("Color_Tattoo2") };
        foreach (var name in CreatureScripts)
            c.Scripts[name] = s.GetString(name, "");
        c.Locals.LoadFrom(s);
        // Scripts and locals come first. LoadStats then fills rules fields, including a
        // MovementRateIndex that is replaced below.
        c.LoadStats(s, _world.Resources.TwoDA("classes"));
        CreatureOverridesPersistence.Load(c);
        if (validateStartingEquipment) _world.System<Inventory.InventorySystem>().ValidateStartingEquipment(c);

        // movement rates straight off creaturespeed.2da; a PC always uses row 0.
        var speeds = _world.Resources.TwoDA("creaturespeed");
        // With no WalkRate field, row 4 is used. IsPC forces row 0 whatever the field says.
        int rate = (int)s.GetInt("WalkRate", 4);
        if (s.GetInt("IsPC") != 0) rate = 0;
        if (rate == 7)   // MOVEMENTSPEED_FROM_APPEARANCE_INDEX: creaturespeed row = appearance.2da MOVERATE
        {
            var moverate = _world.Resources.TwoDA("appearance").Get(c.AppearanceType, "MOVERATE");
            int row = speeds.Find("2DAName", moverate);
            rate = row >= 0 ? row : 4;   // "****" / "" -> 4 default
        }
        c.MovementRateIndex = rate;
        // These fallbacks apply when the row has no readable cell.
        c.WalkRate = speeds.GetFloat(rate, "WALKRATE", 1.75f);
        c.RunRate = speeds.GetFloat(rate, "RUNRATE", 3.5f);
        // A zero or negative run rate also zeroes the walk rate, so the creature stays put.
        if (c.RunRate <= 0f) { c.WalkRate = 0f; c.RunRate = 0f; }  // no run rate = can't move

        // Quickbar items are bound last, once equipment and inventory exist.
        QuickbarPersistence.BindItems(c);
        return c;
    }

    /// <summary>Reads the "x"-prefixed field when present, else the plain one.</summary>
    public static long Wide(GffStruct s, string field, long fallback = 0)
        => s.Has("x" + field) ? s.GetInt("x" + field) : s.GetInt(field, fallback);

    public Creature FromBlueprint(string resref)
    {
        var s = _world.Resources.ReadGff(resref, ResType.Utc);
        if (s == null) return null;
        // Only blueprints get starting equipment validated.
        var c = FromTemplate(s, true);
        // The requested resref replaces TemplateResRef, which may differ or be empty.
        c.ResRef = resref;
        return c;
    }

    /// <summary>UTC body part fields, in BodyParts order.</summary>
    public static readonly string[] BodyPartFields =
    {
        "Appearance_Head", "BodyPart_Neck", "BodyPart_Torso", "BodyPart_Pelvis", "BodyPart_Belt",
        "BodyPart_RShoul", "BodyPart_LShoul", "BodyPart_RBicep", "BodyPart_LBicep",
        "BodyPart_RFArm", "BodyPart_LFArm", "BodyPart_RHand", "BodyPart_LHand",
        "BodyPart_RThigh", "BodyPart_LThigh", "BodyPart_RShin", "BodyPart_LShin",
        "BodyPart_RFoot", "BodyPart_LFoot",
    };

    /// <summary>UTC creature script fields.</summary>
    private static readonly string[] CreatureScripts =
    {
        "ScriptAttacked", "ScriptDamaged", "ScriptDeath", "ScriptDialogue", "ScriptDisturbed",
        "ScriptEndRound", "ScriptHeartbeat", "ScriptOnBlocked", "ScriptOnNotice", "ScriptRested",
        "ScriptSpawn", "ScriptSpellAt", "ScriptUserDefine",
    };
}
