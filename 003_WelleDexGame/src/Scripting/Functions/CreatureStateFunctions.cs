/*
 * Exposes script functions that read and change creature state (AI level, action modes, death and
 * loot flags, associates), area fog and light colours, and tile lights. Each function resolves its
 * target from the call's arguments and returns a neutral value when the target is missing. Most
 * readers first run CreatureRules.EnsureInit, so lazily filled fields are set before they are
 * read. Colour setters keep the 24-bit value with red and blue swapped and then push the unswapped
 * value to World.Output so clients can follow.
 */
using System.Numerics;
using WelleDex.Game.Areas;
using WelleDex.Game.Combat;
using WelleDex.Game.Objects;
using WelleDex.Game.Players;
using WelleDex.Game.Requests;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting;
using WelleDex.Game.Skills;

namespace WelleDex.Game.Scripting.Functions;

internal static class CreatureStateFunctions
{
    /// <summary>
    /// Mode numbers as scripts pass them; any other number is stored in Creature.ActionModes.
    /// </summary>
    private const int ModeDetect = 0, ModeStealth = 1, ModeDefensiveCast = 10;
    private const int AssocCompanion = 2, AssocFamiliar = 3;
    private static Creature? Cr(Call c, int i) => c.Obj<Creature>(i);

    [NwFunc("GetAILevel")]
    private static object? AILevel(Call c) {
        var cr = Cr(c, 0);
        // For a non-creature, 0 means the object lies in an area and -1 means it does not.
        if (cr == null) return c.Obj(0) is { Area: not null } ? 0 : -1;
        // A negative stored level means no level was forced, so the world's effective level is
        // returned; otherwise the value is capped at 3.
        return cr.AILevel < 0 ? c.World.EffectiveAILevel(cr) : Math.Min(cr.AILevel, 3);
    }

    [NwFunc("SetAILevel")]
    private static object? SetAILevel(Call c) {
        var cr = Cr(c, 0);
        if (cr != null && !cr.IsPC) {
            // Values below -1 become 0, -1 is kept, and anything above 3 is capped at 3. Player
            // characters are never changed.
            cr.AILevel = c.I(1) < -1 ? 0 : Math.Min(c.I(1), 3);
            // Reported with the effective level, which differs from the stored one when -1 was
            // set.
            c.World.NoteAILevel(cr, c.World.EffectiveAILevel(cr));
        }
        return null;
    }

    [NwFunc("GetIsInCombat")]
    private static object? InCombat(Call c) => Cr(c, 0)?.InCombat == true ? 1 : 0;

    [NwFunc("GetIsResting")]
    private static object? Resting(Call c) => Cr(c, 0)?.IsResting == true ? 1 : 0;

    [NwFunc("GetActionMode")]
    private static object? GetMode(Call c) {
        var cr = Cr(c, 0);
        if (cr == null) return 0;
        CreatureRules.EnsureInit(c.World, cr);
        int m = c.I(1);
        // Stealth reads a flag and detect asks SkillSystem, so neither mode is ever read from
        // ActionModes.
        return (m == ModeStealth ? cr.StealthMode
                : m == ModeDetect ? SkillSystem.ActiveDetect(c.World, cr)
                : cr.ActionModes.Contains(m)) ? 1 : 0;
    }

    [NwFunc("SetActionMode")]  // NWN: SetActionMode(object, ACTION_MODE_*, bool)
    private static object? SetMode(Call c) {
        var cr = Cr(c, 0);
        if (cr == null) return null;
        CreatureRules.EnsureInit(c.World, cr);
        int m = c.I(1); bool on = c.I(2) != 0;
        // Negative modes are ignored, so modes 0 and 1 are the only ones routed to SkillSystem.
        if (m < 0) return null;
        if (m <= ModeStealth) { c.World.System<SkillSystem>().SetActionMode(cr, m, on); return null; }
        // Mode 6 can only be switched on when CreatureRules.ClassLevel(cr, 5) is non-zero;
        // switching it off is never blocked.
        if (on && m == 6 && CreatureRules.ClassLevel(cr, 5) == 0) return null;
        // If the combat system refuses defensive casting, ApplyCombatMode is skipped and the mode
        // is left as it was.
        if (m == ModeDefensiveCast && !c.World.System<CombatSystem>().SetDefensiveCasting(cr, on)) return null;
        AbilityRequests.ApplyCombatMode(c.World, cr, m, on);
        return null;
    }

    [NwFunc("GetStealthMode")]
    private static object? StealthMode(Call c) => Cr(c, 0)?.StealthMode == true ? 1 : 0;

    [NwFunc("GetDetectMode")]
    private static object? DetectMode(Call c) => Cr(c, 0) is { } cr ? SkillSystem.DetectModeValue(c.World, cr) : 0;

    [NwFunc("GetDefensiveCastingMode")]
    private static object? DefensiveCasting(Call c) { var cr = Cr(c, 0); if (cr == null) return 0; CreatureRules.EnsureInit(c.World, cr); return cr.ActionModes.Contains(ModeDefensiveCast) ? 1 : 0; }

    [NwFunc("SetIsDestroyable")]
    private static object? SetDestroyable(Call c) {
        // The target is argument 3, falling back to the calling object, while arguments 0, 1 and 2
        // carry the destroyable, raiseable and selectable flags.
        var t = (c.World.Get(c.O(3)) ?? c.Self) as Creature;
        // MarkChanged follows the writes so the changed flags are picked up by the world.
        if (t != null) { CreatureRules.EnsureInit(c.World, t); t.IsDestroyable = c.I(0) != 0; t.IsRaiseable = c.I(1) != 0; t.SelectableWhenDead = c.I(2) != 0; c.World.MarkChanged(t); }
        return null;
    }
    [NwFunc("GetIsDestroyable")]
    private static object? Destroyable(Call c) => Cr(c, 0)?.IsDestroyable == true ? 1 : 0;
    [NwFunc("GetIsRaiseable")]
    private static object? Raiseable(Call c) => Cr(c, 0)?.IsRaiseable == true ? 1 : 0;
    [NwFunc("GetIsSelectableWhenDead")]
    private static object? SelectableWhenDead(Call c) { var cr = Cr(c, 0); if (cr == null) return 0; CreatureRules.EnsureInit(c.World, cr); return cr.SelectableWhenDead ? 1 : 0; }

    [NwFunc("SetLootable")]
    private static object? SetLootable(Call c) {
        // Player characters and creatures that are already dead keep their current loot flag.
        var cr = Cr(c, 0); if (cr != null && !cr.IsPC && !cr.IsDead) cr.Lootable = c.I(1) != 0; return null;
    }
    [NwFunc("GetLootable")]
    private static object? Lootable(Call c) => Cr(c, 0)?.Lootable == true ? 1 : 0;

    [NwFunc("SetImmortal")]
    private static object? SetImmortal(Call c) { var cr = Cr(c, 0); if (cr != null) cr.IsImmortal = c.I(1) != 0; return null; }
    [NwFunc("GetImmortal")]
    private static object? Immortal(Call c) => Cr(c, 0)?.IsImmortal == true ? 1 : 0;

    [NwFunc("GetBodyBag")]
    private static object? BodyBag(Call c) => c.Obj(0) switch { Creature cr => cr.BodyBag, Placeable p => (int)p.Template.GetInt("BodyBag"), _ => -1 };
    [NwFunc("SetBodyBag")]
    private static object? SetBodyBag(Call c) { var o = c.Obj(0); if (o is Creature cr) cr.BodyBag = c.I(1); else if (o is Placeable p) p.Template.SetByte("BodyBag", c.I(1)); return null; }

    [NwFunc("GetIsCreatureDisarmable")]
    private static object? Disarmable(Call c) => Cr(c, 0) is { Disarmable: true } cr && cr.Equipment.TryGetValue(EquipSlot.RightHand, out var w) && w.Droppable && !w.Plot ? 1 : 0;

    /// <summary>
    /// 255 is returned when the argument is not a creature.
    /// </summary>
    [NwFunc("GetCreatureStartingPackage")]
    private static object? StartingPackage(Call c) { var cr = Cr(c, 0); if (cr == null) return 255; CreatureRules.EnsureInit(c.World, cr); return cr.StartingPackage; }

    [NwFunc("GetFamiliarCreatureType")]
    private static object? FamiliarType(Call c) => Cr(c, 0) is { } cr ? Chosen(c, cr, AssocFamiliar) : 255;
    [NwFunc("GetAnimalCompanionCreatureType")]
    private static object? CompanionType(Call c) => Cr(c, 0) is { } cr ? Chosen(c, cr, AssocCompanion) : 255;
    private static int Chosen(Call c, Creature cr, int associate)
    {
        CreatureRules.EnsureInit(c.World, cr);
        int t = associate == AssocFamiliar ? cr.FamiliarType : cr.CompanionType;
        // A stored 255 means no type was chosen; then 255 comes back if the creature has the
        // associate ability, and 0 if it does not.
        return t != 255 ? t : (CreatureRules.HasAssociateAbility(c.World, cr, associate) ? 255 : 0);
    }
    [NwFunc("GetFamiliarName")]
    private static object? FamiliarName(Call c) { var f = Cr(c, 0); if (f == null) return ""; CreatureRules.EnsureInit(c.World, f); return f.FamiliarName; }
    [NwFunc("GetAnimalCompanionName")]
    private static object? CompanionName(Call c) { var a = Cr(c, 0); if (a == null) return ""; CreatureRules.EnsureInit(c.World, a); return a.CompanionName; }
    [NwFunc("SummonAnimalCompanion")]
    private static object? SummonCompanion(Call c) { var cr = (c.World.Get(c.O(0)) ?? c.Self) as Creature; if (cr != null) CreatureRules.SummonAssociate(c.World, cr, AssocCompanion); return null; }
    [NwFunc("SummonFamiliar")]
    private static object? SummonFamiliar(Call c) { var cr = (c.World.Get(c.O(0)) ?? c.Self) as Creature; if (cr != null) CreatureRules.SummonAssociate(c.World, cr, AssocFamiliar); return null; }

    [NwFunc("UnpossessFamiliar")]
    private static object? Unpossess(Call c) { var f = c.Obj<Creature>(0); if (f != null) c.World.System<FamiliarPossession>().Unpossess(f); return null; }

    // The named object's area, or the object itself when it is an area.
    private static Area? AreaOf(Call c, int i) { var o = c.World.Get(c.O(i)) ?? c.Self; return o as Area ?? o?.Area; }

    /// <summary>
    /// Swaps the low and high bytes of a 24-bit colour, so 0x112233 becomes 0x332211; any bits
    /// above 24 are dropped.
    /// </summary>
    private static uint SwapRedBlue(uint c) => (c & 0xff) << 16 | c & 0xff00 | c >> 16 & 0xff;

    [NwFunc("GetFogColor")]
    private static object? FogColor(Call c) { var a = AreaOf(c, 1); if (a == null) return 0;
        // Type 1 reads sun fog and type 2 moon fog; other types, or a missing area, give 0.
        return c.I(0) switch { 1 => (int)SwapRedBlue((uint)a.Are.GetInt("SunFogColor", 0)),
            2 => (int)SwapRedBlue((uint)a.Are.GetInt("MoonFogColor", 0)),
            _ => 0 }; }

    [NwFunc("SetFogColor")]
    private static object? SetFogColor(Call c) { var a = AreaOf(c, 2); if (a == null) return null;
        // Only the low 24 bits are kept before the colour is stored.
        uint col = (uint)(c.I(1) & 0xffffff);
        // Type 0 writes sun and moon fog both.
        if (c.I(0) is 0 or 1) a.Are.SetDWord("SunFogColor", SwapRedBlue(col));
        if (c.I(0) is 0 or 2) a.Are.SetDWord("MoonFogColor", SwapRedBlue(col));
        // The notification carries the colour as passed in, before the swap, and the fade time is
        // only forwarded.
        c.World.Output?.Notify("fog-color", a, new { fogType = c.I(0), color = col, fadeTime = c.F(3) }); return null; }

    [NwFunc("GetAreaLightColor")]
    private static object? AreaLight(Call c) { int n = c.I(0); var a = AreaOf(c, 1);
        // The colour type indexes AreaLightFields, so only 0 to 3 are valid and any other type
        // returns 0.
        return a != null && n is >= 0 and <= 3 ? (int)SwapRedBlue((uint)a.Are.GetInt(AreaLightFields[n], 0)) : 0; }

    [NwFunc("SetAreaLightColor")]
    private static object? SetAreaLight(Call c) { int n = c.I(0); var a = AreaOf(c, 2);
        if (a == null || n is < 0 or > 3) return null; uint col = (uint)(c.I(1) & 0xffffff);
        a.Are.SetDWord(AreaLightFields[n], SwapRedBlue(col));
        c.World.Output?.Notify("area-light-color", a, new { colorType = n, color = col, fadeTime = c.F(3) }); return null; }

    /// <summary>
    /// Maps a location to a row-major tile index: x 3 and y 2 in an area 8 tiles wide gives 2 * 8 +
    /// 3 = 19.
    /// </summary>
    private static (Area, int, int, int)? Tile(Call c, int i) { var l = c.L(i); var a = c.World.Get(l.Area) as Area;
        // Coordinates are truncated toward zero, so 2.9 selects tile column 2.
        if (a == null) return null; int x = (int)l.Position.X, y = (int)l.Position.Y;
        if (x < 0 || y < 0 || x >= a.Width || y >= a.Height) return null;
        // Null is returned when the index lies past Tiles, which keeps the array read below in
        // range.
        int index = y * a.Width + x; return index < a.Tiles.Length ? (a, index, x, y) : null; }

    private static void NotifyTile(Call c, Area a, int index, int x, int y)
    {
        var t = a.Tiles[index];
        // All four light values of the tile are sent together, so a client gets the full state
        // whichever pair was changed.
        c.World.Output?.Notify("tile-light", a, new { x, y, mainLight1 = t.MainLight1, mainLight2 = t.MainLight2, sourceLight1 = t.SourceLight1, sourceLight2 = t.SourceLight2 });
    }

    [NwFunc("SetTileMainLightColor")]
    private static object? SetTileMain(Call c) { if (Tile(c, 0) is not var (a, index, x, y)) return null;
        // Each value is clamped to 0 to 255 before the byte cast, so 300 becomes 255 instead of
        // wrapping to 44.
        a.Tiles[index].MainLight1 = (byte)Math.Clamp(c.I(1), 0, 255); a.Tiles[index].MainLight2 = (byte)Math.Clamp(c.I(2), 0, 255);
        NotifyTile(c, a, index, x, y); return null; }

    [NwFunc("SetTileSourceLightColor")]
    private static object? SetTileSource(Call c) { if (Tile(c, 0) is not var (a, index, x, y)) return null;
        a.Tiles[index].SourceLight1 = (byte)Math.Clamp(c.I(1), 0, 255); a.Tiles[index].SourceLight2 = (byte)Math.Clamp(c.I(2), 0, 255);
        NotifyTile(c, a, index, x, y); return null; }

    [NwFunc("GetTileMainLight1Color")] private static object? TileMain1(Call c) => -1;
    [NwFunc("GetTileMainLight2Color")] private static object? TileMain2(Call c) => -1;
    [NwFunc("GetTileSourceLight1Color")] private static object? TileSource1(Call c) => -1;
    [NwFunc("GetTileSourceLight2Color")] private static object? TileSource2(Call c) => -1;

    /// <summary>
    /// Order matches the colour types 0 to 3 that AreaLight and SetAreaLight take.
    /// </summary>
    private static readonly string[] AreaLightFields = ["MoonAmbientColor", "MoonDiffuseColor", "SunAmbientColor", "SunDiffuseColor"];
}
