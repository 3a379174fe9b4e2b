/*
 * Implements the rest of the NWNX_Creature functions: feats, abilities, skills, saves, the
 * levelled history, level changes, appearance distances, special abilities, spell books and slots,
 * movement and item casting. Each handler pops its arguments in a fixed order, checks the
 * creature, then writes fields on the Creature, its template GFF, its level-history entries, its
 * CreatureOverrides or its per-object NWNX state. Rule calculations are delegated to
 * CreatureRules, ProgressionRules, PackageBuilder and the combat and spell systems. Edits that can
 * move maximum hit points go through SyncHitPoints, which recomputes and then marks the creature
 * changed. History getters share Entry, which pushes -1 for a missing creature or entry before the
 * caller would push anything.
 */
namespace WelleDex.Game.Nwnx.Plugins;

using WelleDex.Aurora.Formats;
using WelleDex.Game.Society;
using WelleDex.Game.Combat;
using WelleDex.Game.Inventory;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using WelleDex.Net;
using WelleDex.Game.Requests;
using WelleDex.Game.Areas;
using WelleDex.Game.Progression;
using WelleDex.Game.Scripting;
using WelleDex.Game.Spells;

// NWNX_Creature plugin functions.
internal static partial class CreaturePlugin
{
    /// <summary>
    /// Plugin name shared by every NwnxFunc attribute in this part of the class.
    /// </summary>
    private const string P = "Creature";

    [NwnxFunc(P, "AddFeat")]
    private static void AddFeat(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int feat = n.PopInt();
        // The containment test keeps the feat list free of duplicates added through this function.
        if (c != null && !c.Feats.Contains(feat)) c.Feats.Add(feat);
    }

    [NwnxFunc(P, "RemoveFeat")]
    private static void RemoveFeat(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int feat = n.PopInt();
        // Removing a feat the creature lacks changes nothing.
        if (c is not null) c.Feats.Remove(feat);
    }

    [NwnxFunc(P, "GetKnowsFeat")]
    private static void KnowsFeat(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int feat = n.PopInt();
        n.Push(c is not null && c.Feats.Contains(feat));
    }

    /// <summary>
    /// A missing creature reports 0 feats.
    /// </summary>
    [NwnxFunc(P, "GetFeatCount")]
    private static void FeatCount(NwnxCall n) => n.Push(n.PopObject<Creature>()?.Feats.Count ?? 0);

    [NwnxFunc(P, "GetFeatByIndex")]
    private static void FeatByIndex(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int i = n.PopInt();
        // Indexes follow the order of the Feats list; an index outside 0..Count-1 or a missing
        // creature pushes -1.
        n.Push(c is not null && i >= 0 && i < c.Feats.Count ? c.Feats[i] : -1);
    }

    // Follows the feat's SUCCESSOR chain and reports the highest tier the creature has.
    [NwnxFunc(P, "GetHighestLevelOfFeat")]
    private static void HighestLevelOfFeat(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int feat = n.PopInt();
        if (c is null) { n.Push(-1); return; }
        var feat2da = n.World.Resources.TwoDA("feat");
        // The starting feat counts only if the creature owns it; otherwise the result starts at
        // -1.
        int best = c.Feats.Contains(feat) ? feat : -1;
        int id = feat;
        // The 64-step cap ends the walk even if the SUCCESSOR column loops back on itself.
        for (int steps = 0; steps < 64; steps++)
        {
            // The walk keeps going past tiers the creature lacks. With a chain A to B to C and
            // only A and C owned, the result is C; with only B owned, it is B.
            int next = feat2da.GetInt(id, "SUCCESSOR", -1);
            if (next < 0) break;
            if (c.Feats.Contains(next)) best = next;
            id = next;
        }
        n.Push(best);
    }

    /// <summary>
    /// Unowned feats report 0, and a negative maximum, meaning no limit, is reported as 100.
    /// </summary>
    private static int TotalUses(NwnxCall n, Creature c, int feat)
    {
        if (!c.Feats.Contains(feat)) return 0;
        int max = CreatureRules.MaxFeatUses(n.World, c, feat);
        return max < 0 ? 100 : max;
    }

    [NwnxFunc(P, "GetFeatRemainingUses")]
    private static void FeatRemainingUses(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int feat = n.PopInt();
        if (c is null || !c.Feats.Contains(feat)) { n.Push(0); return; }
        int remaining = CreatureRules.RemainingFeatUses(n.World, c, feat);
        // An int.MaxValue result from the rules is treated as unlimited and reported as 100,
        // matching TotalUses.
        n.Push(remaining == int.MaxValue ? 100 : remaining);
    }

    [NwnxFunc(P, "GetFeatTotalUses")]
    private static void FeatTotalUses(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int feat = n.PopInt();
        n.Push(c is not null ? TotalUses(n, c, feat) : 0);
    }

    // Unlimited feats are left alone.
    [NwnxFunc(P, "SetFeatRemainingUses")]
    private static void SetFeatRemainingUses(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int feat = n.PopInt();
        int remaining = n.PopInt();
        if (c is null || !c.Feats.Contains(feat)) return;
        int max = CreatureRules.MaxFeatUses(n.World, c, feat);
        // A negative maximum marks an unlimited feat, so there is no use count to set.
        if (max < 0) return;
        // EnsureInit runs before FeatUses is written so the entry lands in initialised rule state.
        CreatureRules.EnsureInit(n.World, c);
        // For example, with a maximum of 3, a request of 9 stores 3 and a request of -2 stores 0.
        c.FeatUses[feat] = Math.Clamp(remaining, 0, max);
    }

    [NwnxFunc(P, "RestoreFeats")]
    private static void RestoreFeats(NwnxCall n)
    {
        if (n.PopObject<Creature>() is { } c) CreatureRules.RestoreFeatUses(n.World, c);
    }

    [NwnxFunc(P, "GetMeetsFeatRequirements")]
    private static void MeetsFeatRequirements(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int feat = n.PopInt();
        if (c is null) { n.Push(0); return; }
        CreatureRules.EnsureInit(n.World, c);
        // Prerequisites are checked against the full set from AllFeats; the result is true only
        // when the error list is empty.
        var owned = CreatureRules.AllFeats(n.World, c).ToHashSet();
        n.Push(ProgressionRules.FeatPrerequisiteErrors(n.World, c, feat, owned).Count == 0);
    }

    [NwnxFunc(P, "SetRawAbilityScore")]
    private static void SetAbility(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int ability = n.PopInt();
        int value = n.PopInt();
        // Ability indexes 0 to 5 are accepted and values are clamped to 3..255, so 1 becomes 3.
        // Hit points are then resynced and the creature is marked changed.
        if (c != null && ability is >= 0 and < 6) { c.Abilities[ability] = Math.Clamp(value, 3, 255); SyncHitPoints(n, c); }
    }

    [NwnxFunc(P, "GetRawAbilityScore")]
    private static void GetAbility(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int ability = n.PopInt();
        // Pushes -1 for a missing creature or an index outside 0..5.
        n.Push(c is not null && ability is >= 0 and < 6 ? c.Abilities[ability] : -1);
    }

    // Only while polymorphed, and only for the first three abilities; otherwise 0.
    [NwnxFunc(P, "GetPrePolymorphAbilityScore")]
    private static void GetPrePolyAbility(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int ability = n.PopInt();
        // Reads the same raw Abilities array as GetRawAbilityScore, gated on PolymorphForm being
        // set.
        n.Push(c?.PolymorphForm is not null && ability is >= 0 and <= 2 ? c.Abilities[ability] : 0);
    }

    [NwnxFunc(P, "ModifyRawAbilityScore")]
    private static void ModifyAbility(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int ability = n.PopInt();
        int delta = n.PopInt();
        // The delta is applied and then clamped, so 16 with a delta of -20 stores 3 and not -4.
        if (c != null && ability is >= 0 and < 6) { c.Abilities[ability] = Math.Clamp(c.Abilities[ability] + delta, 3, 255); SyncHitPoints(n, c); }
    }

    /// <summary>
    /// Recomputes hit points first, then marks the creature changed so the new values are picked
    /// up.
    /// </summary>
    private static void SyncHitPoints(NwnxCall n, Creature c)
    {
        CreatureRules.SyncHitPoints(n.World, c);
        Changed(n, c);
    }

    [NwnxFunc(P, "SetSkillRank")]
    private static void SetSkillRank(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int skill = n.PopInt();
        int value = n.PopInt();
        // A skill outside 0..255 or a rank outside -127..128 makes the whole call a no-op; nothing
        // is clamped.
        if (c is null || skill < 0 || skill > 255 || value is < -127 or > 128) return;
        // The skill array grows to fit the index. For example, length 28 and skill 30 resize it to
        // 31, and the new entries start at 0.
        if (skill >= c.Skills.Length) Array.Resize(ref c.Skills, skill + 1);
        c.Skills[skill] = value;
    }

    // Save types: 1 fortitude, 2 reflex, 3 will.
    [NwnxFunc(P, "SetBaseSavingThrow")]
    private static void SetBaseSave(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int save = n.PopInt();
        int bonus = n.PopInt();
        if (c is null) return;
        // Save values other than 1, 2 and 3 do nothing.
        switch (save)
        {
            case 1: c.FortBonus = bonus; break;
            case 2: c.RefBonus = bonus; break;
            case 3: c.WillBonus = bonus; break;
        }
    }

    [NwnxFunc(P, "GetBaseSavingThrow")]
    private static void GetBaseSave(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int save = n.PopInt();
        // Pushes 0 for a missing creature or an unknown save type.
        n.Push(c is null ? 0 : save switch
        {
            1 => c.FortBonus,
            2 => c.RefBonus,
            3 => c.WillBonus,
            _ => 0,
        });
    }

    [NwnxFunc(P, "SetBaseAC")]
    private static void SetBaseAC(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int value = n.PopInt();
        if (c is not null) c.NaturalAC = value;
    }

    /// <summary>
    /// A missing creature pushes -1 rather than 0.
    /// </summary>
    [NwnxFunc(P, "GetBaseAC")]
    private static void GetBaseAC(NwnxCall n) => n.Push(n.PopObject<Creature>()?.NaturalAC ?? -1);

    [NwnxFunc(P, "GetWalkAnimation")]
    private static void GetWalkAnimation(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        // The walk animation lives in per-object NWNX state, so an unset value reads 0 through
        // StateInt's fallback.
        n.Push(c is null ? -1 : StateInt(n, c, "walkAnimation"));
    }

    [NwnxFunc(P, "SetWalkAnimation")]
    private static void SetWalkAnimation(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int anim = n.PopInt();
        if (c is null) return;
        // Stored as NWNX state under walkAnimation, the key GetWalkAnimation reads, then announced
        // to the output when one is attached.
        n.State(c)["walkAnimation"] = NwnxValue.Int(anim);
        n.World.Output?.Notify("creature-override", c, new { WalkAnimation = anim });
    }

    // Per object only; never persisted.
    [NwnxFunc(P, "OverrideDamageLevel")]
    private static void OverrideDamageLevel(NwnxCall n)
    {
        var obj = n.PopObject<Creature>();
        int level = n.PopInt();
        if (obj == null) return;
        n.State(obj)["damageLevel"] = NwnxValue.Int(level);
        n.World.Output?.Notify("creature-override", obj, new { DamageLevel = level });
    }

    [NwnxFunc(P, "SetGender")]
    private static void SetGender(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int gender = n.PopInt();
        if (c is null) return;
        // The cast to byte keeps only the low 8 bits, so 256 stores 0.
        c.Gender = (byte)gender;
        Changed(n, c);
    }

    [NwnxFunc(P, "SetSize")]
    private static void SetSize(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int size = n.PopInt();
        if (c is not null) c.Size = size;
    }

    [NwnxFunc(P, "SetRacialType")]
    private static void SetRace(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int race = n.PopInt();
        // Also truncated to a byte, so 300 stores 44.
        if (c is not null) c.Race = (byte)race;
    }

    [NwnxFunc(P, "SetGold")]
    private static void SetGold(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int gold = n.PopInt();
        // Negative gold is stored as 0.
        if (c is not null) c.Gold = Math.Max(0, gold);
    }

    [NwnxFunc(P, "SetCorpseDecayTime")]
    private static void SetDecay(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int ms = n.PopInt();
        if (c is not null) c.DecayTime = ms;
    }

    [NwnxFunc(P, "SetChallengeRating")]
    private static void SetCR(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        float cr = n.PopFloat();
        if (c is not null) c.ChallengeRating = cr;
    }

    // The alignment axes are clamped to 0..100.
    [NwnxFunc(P, "SetAlignmentGoodEvil")]
    private static void SetGoodEvil(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int align = n.PopInt();
        if (c is not null) c.GoodEvil = Math.Clamp(align, 0, 100);
    }

    [NwnxFunc(P, "SetAlignmentLawChaos")]
    private static void SetLawChaos(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int law = n.PopInt();
        if (c is not null) c.LawfulChaotic = Math.Clamp(law, 0, 100);
    }

    /// <summary>
    /// A missing creature pushes -1.
    /// </summary>
    [NwnxFunc(P, "GetSoundset")]
    private static void GetSoundset(NwnxCall n) => n.Push(n.PopObject<Creature>()?.SoundSet ?? -1);

    [NwnxFunc(P, "SetSoundset")]
    private static void SetSoundset(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int soundset = n.PopInt();
        if (c is not null) c.SoundSet = soundset;
    }

    [NwnxFunc(P, "GetDisarmable")]
    private static void GetDisarmable(NwnxCall n) => n.Push(n.PopObject<Creature>()?.Disarmable ?? false);

    [NwnxFunc(P, "SetDisarmable")]
    private static void SetDisarmable(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        bool disarmable = n.PopInt() != 0;
        if (c is not null) c.Disarmable = disarmable;
    }

    [NwnxFunc(P, "GetNoPermanentDeath")]
    private static void GetNoPermDeath(NwnxCall n) => n.Push(n.PopObject<Creature>()?.NoPermDeath ?? false);

    [NwnxFunc(P, "SetNoPermanentDeath")]
    private static void SetNoPermDeath(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        bool value = n.PopInt() != 0;
        if (c is not null) c.NoPermDeath = value;
    }

    [NwnxFunc(P, "SetFaction")]
    private static void SetFaction(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int faction = n.PopInt();
        if (c is not null) c.Faction = faction;
    }

    /// <summary>
    /// A missing creature pushes -1.
    /// </summary>
    [NwnxFunc(P, "GetFaction")]
    private static void GetFaction(NwnxCall n) => n.Push(n.PopObject<Creature>()?.Faction ?? -1);

    [NwnxFunc(P, "SetOriginalName")]
    private static void SetOriginalName(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        string name = n.PopString();
        bool last = n.PopInt() != 0;
        // The name is stored in per-object state under origLast or origFirst, the same keys
        // GetOriginalName checks first.
        if (c is not null) n.State(c)[last ? "origLast" : "origFirst"] = NwnxValue.String(name);
    }

    // Falls back to the template's own localized name when nothing was remembered.
    [NwnxFunc(P, "GetOriginalName")]
    private static void GetOriginalName(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        bool last = n.PopInt() != 0;
        if (c is null) { n.Push(""); return; }
        // A remembered name from SetOriginalName wins over the template.
        if (n.State(c).TryGetValue(last ? "origLast" : "origFirst", out var v) && v.Value is string s) { n.Push(s); return; }
        // Otherwise the template's LastName or FirstName localized string is resolved against the
        // world's talk table.
        n.Push(c.Template.GetLocString(last ? "LastName" : "FirstName").Resolve(n.World.Resources.Talk, 0));
    }

    [NwnxFunc(P, "AddAssociate")]
    private static void AddAssociate(NwnxCall n)
    {
        var owner = n.PopObject<Creature>();
        var associate = n.PopObject<Creature>();
        int type = n.PopInt();
        // Only a non-PC associate with a positive associate type is added.
        if (owner is not null && associate is { IsPC: false } && type > 0)
            AssociateService.Add(n.World, owner, associate, type);
    }

    [NwnxFunc(P, "JumpToLimbo")]
    private static void JumpToLimbo(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        // Player characters and creatures not in an area are left alone.
        if (c is not { IsPC: false } || c.Area is null) return;
        // Queued actions and movement are stopped before the creature is moved to limbo.
        c.Actions.Clear();
        Movement.Stop(c);
        n.World.ToLimbo(c);
    }

    [NwnxFunc(P, "ComputeSafeLocation")]
    private static void SafeLocation(NwnxCall n)
    {
        var obj = n.PopObject<Creature>();
        var p = n.PopVector();
        float z = n.PopFloat();
        n.PopInt(); // nClearAllCreatures
        // A missing creature pushes the zero vector.
        if (obj is null) { n.Push(new NwnxValue(NwnxType.Vector, System.Numerics.Vector3.Zero)); return; }
        // Only Z is changed, to the walkmesh's highest ground at the given X and Y when the area
        // returns one; otherwise the vector is pushed as given.
        float? rest = obj.Area?.Walkmesh.HighestGround(p.X, p.Y);
        if (rest is {} ground) p.Z = ground;
        n.Push(new NwnxValue(NwnxType.Vector, p));
    }

    [NwnxFunc(P, "SerializeQuickbar")]
    private static void SerializeQuickbar(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        // A missing creature pushes an empty string; the encoding is done in PlayerPlugin.
        n.Push(c is not null ? PlayerPlugin.SerializeQuickbar(n, c) : "");
    }

    [NwnxFunc(P, "DeserializeQuickbar")]
    private static void DeserializeQuickbar(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        string token = n.PopString();
        // Pushes false for a missing creature; otherwise the result of PlayerPlugin's
        // deserializer.
        n.Push(c is not null && PlayerPlugin.DeserializeQuickbar(n, c, token));
    }

    // --- Levelled history. A missing creature or history entry pushes -1; a level below 1 pushes nothing.
    private static Aurora.Formats.GffStruct? Entry(NwnxCall n, Creature? c, int level)
    {
        // Pushing -1 here and returning null keeps the caller from pushing a second value.
        if (c == null) { n.Push(-1); return null; }
        // A level below 1 returns null without pushing, so the caller leaves nothing on the stack.
        if (level < 1) return null;
        var e = CreatureRules.LevelEntry(n.World, c, level);
        // A level with no history entry pushes -1 here, so callers push only when an entry came
        // back.
        if (e == null) n.Push(-1);
        return e;
    }

    [NwnxFunc(P, "GetClassByLevel")]
    private static void ClassByLevel(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int level = n.PopInt();
        // Pushes the class id recorded in the entry's LvlStatClass field.
        if (Entry(n, c, level) is { } e) n.Push((int)e.GetInt("LvlStatClass"));
    }

    [NwnxFunc(P, "GetFeatCountByLevel")]
    private static void FeatCountByLevel(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int level = n.PopInt();
        if (Entry(n, c, level) is { } e) n.Push(CreatureRules.LevelFeats(e).Count);
    }

    [NwnxFunc(P, "GetFeatByLevel")]
    private static void FeatByLevel(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int level = n.PopInt();
        int index = n.PopInt();
        if (Entry(n, c, level) is not { } e) return;
        var feats = CreatureRules.LevelFeats(e);
        // An index outside the level's feat list pushes -1.
        n.Push(index >= 0 && index < feats.Count ? (int)feats[index].GetInt("Feat") : -1);
    }

    [NwnxFunc(P, "GetFeatGrantLevel")]
    private static void FeatGrantLevel(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int feat = n.PopInt();
        // Pushes 0 when the creature is missing or does not own the feat.
        n.Push(c is not null && c.Feats.Contains(feat) ? CreatureRules.FeatGrantLevel(n.World, c, feat) : 0);
    }

    [NwnxFunc(P, "AddFeatByLevel")]
    private static void AddFeatByLevel(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int feat = n.PopInt();
        int level = n.PopInt();
        if (c is null) return;
        // The feat joins the creature's list even when no history entry exists for the level.
        if (!c.Feats.Contains(feat)) c.Feats.Add(feat);
        if (CreatureRules.LevelEntry(n.World, c, level) is not { } e) return;
        var feats = CreatureRules.LevelFeats(e);
        // A new GffStruct with just the Feat word is appended only if the level does not already
        // record that feat.
        if (!feats.Any(f => f.GetInt("Feat") == feat))
            feats.Add(new Aurora.Formats.GffStruct().SetWord("Feat", feat));
    }

    [NwnxFunc(P, "RemoveFeatByLevel")]
    private static void RemoveFeatByLevel(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int feat = n.PopInt();
        int level = n.PopInt();
        if (c is not null && CreatureRules.LevelEntry(n.World, c, level) is { } e)
            CreatureRules.LevelFeats(e).RemoveAll(f => f.GetInt("Feat") == feat);
    }

    [NwnxFunc(P, "GetSkillRankByLevel")]
    private static void SkillRankByLevel(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int skill = n.PopInt();
        int level = n.PopInt();
        if (Entry(n, c, level) is not { } e) return;
        var skills = CreatureRules.LevelSkills(e);
        // The stored byte is read as signed, so a stored 255 pushes -1; a skill outside the
        // level's list also pushes -1.
        n.Push(skill >= 0 && skill < skills.Count ? (sbyte)skills[skill].GetInt("Rank") : -1);
    }

    [NwnxFunc(P, "SetSkillRankByLevel")]
    private static void SetSkillRankByLevel(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int skill = n.PopInt();
        int rank = n.PopInt();
        int level = n.PopInt();
        // Skills outside 0..255 are ignored.
        if (c is null || skill is < 0 or > 255) return;
        if (CreatureRules.LevelEntry(n.World, c, level) is not { } e) return;
        // The rank is clamped to -128..127 and stored as its byte pattern: -1 is stored as 255 and
        // read back as -1 by the getter.
        CreatureRules.LevelSkills(e, skill)[skill].SetByte("Rank", (byte)(sbyte)Math.Clamp(rank, -128, 127));
    }

    [NwnxFunc(P, "GetMaxHitPointsByLevel")]
    private static void GetHpByLevel(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int level = n.PopInt();
        // Pushes the LvlStatHitDie value recorded for that level.
        if (Entry(n, c, level) is { } e) n.Push((int)e.GetInt("LvlStatHitDie"));
    }

    [NwnxFunc(P, "SetMaxHitPointsByLevel")]
    private static void SetHpByLevel(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int level = n.PopInt();
        int hp = n.PopInt();
        if (c is not null && CreatureRules.LevelEntry(n.World, c, level) is { } e)
            e.SetByte("LvlStatHitDie", Math.Clamp(hp, 0, 255));
    }

    [NwnxFunc(P, "GetAbilityIncreaseByLevel")]
    private static void AbilityIncreaseByLevel(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int level = n.PopInt();
        // A level with no LvlStatAbility field pushes 6, the same no-choice value the setter uses.
        if (Entry(n, c, level) is { } e) n.Push(e.Has("LvlStatAbility") ? (int)e.GetInt("LvlStatAbility") : 6);
    }

    // Moves the level's ability point from the old choice to the new one; 6 means none.
    [NwnxFunc(P, "SetAbilityIncreaseByLevel")]
    private static void SetAbilityIncreaseByLevel(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int level = n.PopInt();
        int ability = n.PopInt();
        // Abilities 0 to 6 are accepted, where 6 means no increase; a missing entry for the level
        // makes the call a no-op.
        if (c is null || ability is < 0 or > 6 || CreatureRules.LevelEntry(n.World, c, level) is not { } e) return;
        var current = e.Has("LvlStatAbility") ? (int)e.GetInt("LvlStatAbility") : 6;
        // Setting the same choice again returns early so the ability is not shifted twice.
        if (current == ability) return;
        // The old choice loses its point, floored at 3. With the old choice 2 and the new choice
        // 4, ability 2 drops by one, ability 4 rises by one and the field becomes 4.
        if (current is >= 0 and < 6) c.Abilities[current] = Math.Max(3, c.Abilities[current] - 1);
        // Choosing 6 removes the field instead of storing it.
        if (ability is < 6) { c.Abilities[ability]++; e.SetByte("LvlStatAbility", ability); }
        else e.Remove("LvlStatAbility");
        // Hit points are resynced after the scores move.
        SyncHitPoints(n, c);
    }

    [NwnxFunc(P, "GetSkillPointsRemaining")]
    private static void SkillPointsRemaining(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        // Reads the template's SkillPoints field, not a level entry.
        n.Push(c is not null ? (int)c.Template.GetInt("SkillPoints") : 0);
    }

    [NwnxFunc(P, "SetSkillPointsRemaining")]
    private static void SetSkillPointsRemaining(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int value = n.PopInt();
        // Clamped to 0..65535 because the field is written as a word.
        if (c is not null) c.Template.SetWord("SkillPoints", Math.Clamp(value, 0, 65535));
    }

    [NwnxFunc(P, "GetSkillPointsRemainingByLevel")]
    private static void SkillPointsRemainingByLevel(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int level = n.PopInt();
        if (Entry(n, c, level) is { } e) n.Push((int)e.GetInt("SkillPoints"));
    }

    [NwnxFunc(P, "SetSkillPointsRemainingByLevel")]
    private static void SetSkillPointsRemainingByLevel(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int level = n.PopInt();
        int value = n.PopInt();
        // Same word clamp, written to the level's entry; a missing entry makes the call a no-op.
        if (c is not null && CreatureRules.LevelEntry(n.World, c, level) is { } e) e.SetWord("SkillPoints", Math.Clamp(value, 0, 65535));
    }

    [NwnxFunc(P, "SetClassByPosition")]
    private static void SetClassByPosition(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int position = n.PopInt();
        int cls = n.PopInt();
        bool updateHistory = n.PopInt() != 0;
        // The position must index an existing class and the class id must fit a byte; otherwise
        // nothing changes.
        if (c is null || position < 0 || position >= c.Classes.Count || cls is < 0 or > 255) return;
        int old = c.Classes[position].Class;
        c.Classes[position].Class = cls;
        // With the update flag set, every history entry recorded under the old class id is
        // rewritten to the new one before hit points are resynced.
        if (updateHistory)
            foreach (var e in CreatureRules.LevelHistory(n.World, c)) if (e.GetInt("LvlStatClass") == old) e.SetByte("LvlStatClass", cls);
        SyncHitPoints(n, c);
    }

    [NwnxFunc(P, "SetLevelByPosition")]
    private static void SetLevelByPosition(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int position = n.PopInt();
        int level = n.PopInt();
        // Levels from 1 to CreatureRules.MaxLevel at an existing class position are accepted.
        if (c is null || position < 0 || position >= c.Classes.Count || level < 1 || level > CreatureRules.MaxLevel) return;
        CreatureRules.EnsureInit(n.World, c);
        // Current hit points are saved before the level changes and restored after the resync,
        // capped at the new maximum. Saved 40 with a new maximum of 30 gives 30; saved 20 stays
        // 20.
        int hp = c.CurrentHitPoints;
        c.Classes[position].Level = level;
        CreatureRules.SyncHitPoints(n.World, c);
        c.CurrentHitPoints = Math.Min(hp, c.MaxHitPoints);
        Changed(n, c);
    }

    [NwnxFunc(P, "LevelUp")]
    private static void LevelUp(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int cls = n.PopInt();
        int levels = n.PopInt();
        int package = n.PopInt();
        // Only non-PC creatures can be levelled through this call.
        if (c is not { IsPC: false }) return;

        var world = n.World;
        CreatureRules.EnsureInit(world, c);
        var feats = world.Resources.TwoDA("feat");
        // Each pass adds one level, stopping at the requested count or at MaxLevel.
        for (int l = 0; l < levels && c.TotalLevel < CreatureRules.MaxLevel; l++)
        {
            // Stop when the levelled history is not in step with the class levels.
            if (CreatureRules.LevelHistory(world, c).Count is var taken && taken != c.TotalLevel) break;
            // A new class needs a free class slot.
            if (c.Classes.All(k => k.Class != cls) && c.Classes.Count >= 3) break;
            // Remaining spontaneous slots are captured before the level is applied and written
            // back afterwards, so applying the level leaves them as they were.
            var spent = SpontaneousSlotsLeft(world, c);
            // The attack bonus is read before the level is applied, so the MINATTACKBONUS filter
            // uses the pre-level value.
            int bab = CreatureRules.BaseAttackBonus(world, c);

            // Feats whose minimum attack bonus is out of reach are dropped for this level.
            var choice = new LevelChoice { Class = cls, Package = package == 255 ? -1 : package };
            // A package of 255 was mapped to -1 in the choice above.
            var built = PackageBuilder.Complete(world, c, choice, false, true, true, true);
            // A feat is dropped only when its MINATTACKBONUS cell is filled and exceeds the attack
            // bonus: with 5, a feat needing 6 is removed and one needing 5 is kept.
            built.Feats.RemoveAll(f => !feats.IsEmpty(f, "MINATTACKBONUS") && feats.GetInt(f, "MINATTACKBONUS") > bab);
            var plan = ProgressionRules.Plan(world, c, built, false, -1, true);
            // The level is applied with the plan and the hit die of the chosen class.
            LevelApplier.Apply(world, c, built, plan, ProgressionRules.HitDie(world, cls));
            foreach (var (key, slots) in spent) c.SpellSlotsLeft[key] = slots;

            // Spontaneous casters get an empty slot row for every spell level they lack.
            for (int i = 0; i < c.Classes.Count; i++)
                if (CreatureRules.IsSpellCaster(world, c.Classes[i].Class) && !CreatureRules.MemorizesSpells(world, c.Classes[i].Class))
                    for (int l2 = 0; l2 < 10; l2++) c.SpellSlotsLeft.TryAdd((i, l2), 0);
        }
        // The creature is marked changed even when the loop took no level.
        Changed(n, c);
    }

    // Remaining slots per spell level for every spontaneous caster class.
    private static Dictionary<(int Class, int Level), int> SpontaneousSlotsLeft(World w, Creature c)
    {
        // Keys are (class position, spell level) for levels 0 to 9, despite the tuple's Class
        // label.
        var left = new Dictionary<(int Class, int Level), int>();
        for (int i = 0; i < c.Classes.Count; i++)
        {
            // Classes that do not cast, or that memorize spells, are skipped.
            if (!CreatureRules.IsSpellCaster(w, c.Classes[i].Class) || CreatureRules.MemorizesSpells(w, c.Classes[i].Class)) continue;
            for (int l = 0; l < 10; l++) left[(i, l)] = CreatureRules.SlotsLeft(w, c, i, l);
        }
        return left;
    }

    [NwnxFunc(P, "LevelDown")]
    private static void LevelDown(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int levels = n.PopInt();
        // Only non-PC creatures can be levelled down through this call.
        if (c is not { IsPC: false }) return;

        var world = n.World;
        CreatureRules.EnsureInit(world, c);
        bool reverted = false;

        // A creature is never taken below total level 1.
        for (int l = 0; l < levels && c.TotalLevel > 1; l++)
        {
            // One history entry per level selects the recorded revert; any mismatch takes the raw
            // class-level path.
            if (CreatureRules.LevelHistory(world, c).Count == c.TotalLevel)
            {
                // The history has one entry per level, so the recorded level is reverted.
                if (!CreatureRules.LevelDown(world, c)) break;
                // Hit points are resynced after each reverted level.
                CreatureRules.SyncHitPoints(world, c);
            }
            else
            {
                // Without a matching history the last class level is dropped and the hit points resynced.
                using (new NwnxEvent.AfterScope(CreatureRules.LevelDownBefore(world, c)))
                {
                    // Current hit points are saved so the resync cannot raise them; they are
                    // restored below, capped at the new maximum.
                    int paid = c.CurrentHitPoints;
                    // Only the last class loses a level. For example, a Wizard 1 in last place is
                    // removed outright, while Wizard 3 becomes Wizard 2.
                    var last = c.Classes[^1];
                    if (--last.Level <= 0) c.Classes.RemoveAt(c.Classes.Count - 1);
                    CreatureRules.SyncHitPoints(world, c);
                    // Current hit points are put back to their pre-change value after the resync,
                    // capped to the new maximum.
                    c.CurrentHitPoints = Math.Min(paid, c.MaxHitPoints);
                }
            }
            // Set after either path so the creature is marked changed once, after the loop.
            reverted = true;
        }

        if (reverted) Changed(n, c);
    }

    // --- appearance overrides --------------------------------------------------------------------------

    private static float Appearance(NwnxCall n, Creature c, string column) => n.World.Resources.TwoDA("appearance").GetFloat(c.AppearanceType, column);

    /// <summary>
    /// Pushes 0 for a missing creature; the radius comes from PersonalSpace.Radius.
    /// </summary>
    [NwnxFunc(P, "GetPersonalSpace")]
    private static void GetPersonalSpace(NwnxCall n)
        => n.Push(n.PopObject<Creature>() is { } c ? PersonalSpace.Radius(n.World, c) : 0f);

    [NwnxFunc(P, "SetPersonalSpace")]
    private static void SetPersonalSpace(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        float perspace = n.PopFloat();
        // Only stored in the overrides layer.
        if (c != null) O(c).PersonalSpace = perspace;
    }

    [NwnxFunc(P, "GetCreaturePersonalSpace")]
    private static void GetCreaturePersonalSpace(NwnxCall n)
        => n.Push(n.PopObject<Creature>() is { } c ? PersonalSpace.CreatureSpace(n.World, c) : 0f);

    [NwnxFunc(P, "SetCreaturePersonalSpace")]
    private static void SetCreaturePersonalSpace(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        float perspace = n.PopFloat();
        if (c != null) O(c).CreaturePersonalSpace = perspace;
    }

    /// <summary>
    /// A stored override height wins; otherwise the HEIGHT column of the creature's appearance.2da
    /// row.
    /// </summary>
    [NwnxFunc(P, "GetHeight")]
    private static void GetHeight(NwnxCall n)
        => n.Push(n.PopObject<Creature>() is { } c ? c.Overrides?.Height ?? Appearance(n, c, "HEIGHT") : 0f);

    [NwnxFunc(P, "SetHeight")]
    private static void SetHeight(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        float height = n.PopFloat();
        if (c != null) O(c).Height = height;
    }

    /// <summary>
    /// The distance comes from the combat system; a missing creature pushes 0.
    /// </summary>
    [NwnxFunc(P, "GetHitDistance")]
    private static void GetHitDistance(NwnxCall n)
        => n.Push(n.PopObject<Creature>() is { } c ? Combat(n).HitDistance(c) : 0f);

    [NwnxFunc(P, "SetHitDistance")]
    private static void SetHitDistance(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        float distance = n.PopFloat();
        if (c != null) O(c).HitDistance = distance;
    }

    [NwnxFunc(P, "GetPreferredAttackDistance")]
    private static void GetPreferredAttackDistance(NwnxCall n)
        => n.Push(n.PopObject<Creature>() is { } c ? Combat(n).PreferredAttackDistance(c) : 0f);

    [NwnxFunc(P, "SetPreferredAttackDistance")]
    private static void SetPreferredAttackDistance(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        float distance = n.PopFloat();
        if (c != null) O(c).PreferredAttackDistance = distance;
    }

    // --- special abilities -----------------------------------------------------------------------------

    private static List<SpellAbility> Abilities(NwnxCall n, Creature c)
    {
        // Initialises the creature's rule state first and returns the live list, so callers edit
        // the creature's abilities in place.
        CreatureRules.EnsureInit(n.World, c);
        return c.SpellAbilities;
    }

    [NwnxFunc(P, "GetSpecialAbilityCount")]
    private static void SpecialAbilityCount(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        // Entries whose Spell is -1 are left out. A list of three with the middle one removed
        // counts 2, yet index 2 still reaches the last entry.
        n.Push(c is null ? 0 : Abilities(n, c).Count(a => a.Spell >= 0));
    }

    [NwnxFunc(P, "GetSpecialAbility")]
    private static void SpecialAbility(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int index = n.PopInt();
        var list = c is null ? [] : Abilities(n, c);
        // Pushes three values, spell, ready as 1 or 0, and caster level; an index out of range
        // pushes three -1s.
        if (index >= 0 && index < list.Count) { n.Push(list[index].Spell); n.Push(list[index].Ready ? 1 : 0); n.Push(list[index].CasterLevel); }
        else { n.Push(-1); n.Push(-1); n.Push(-1); }
    }

    [NwnxFunc(P, "AddSpecialAbility")]
    private static void AddSpecialAbility(NwnxCall n)
    {
        // Arguments are popped caster level first and spell id last.
        var c = n.PopObject<Creature>();
        int casterLevel = n.PopInt();
        int ready = n.PopInt();
        int spellId = n.PopInt();
        if (c is not null) Abilities(n, c).Add(new SpellAbility { Spell = spellId, Ready = ready != 0, CasterLevel = casterLevel });
    }

    // Unset rather than dropped, so the indices stay stable.
    [NwnxFunc(P, "RemoveSpecialAbility")]
    private static void RemoveSpecialAbility(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int index = n.PopInt();
        // Only the spell is cleared to -1, so later entries keep their indexes.
        if (c is not null && index >= 0) { var list = Abilities(n, c); if (index < list.Count) list[index].Spell = -1; }
    }

    [NwnxFunc(P, "SetSpecialAbility")]
    private static void SetSpecialAbility(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int index = n.PopInt();
        int casterLevel = n.PopInt();
        int ready = n.PopInt();
        int spellId = n.PopInt();
        // Abilities never returns null here; the pattern only binds the list for the bounds check.
        if (c is null || Abilities(n, c) is not { } list || index < 0 || index >= list.Count) return;
        list[index].Spell = spellId;
        list[index].Ready = ready != 0;
        list[index].CasterLevel = casterLevel;
    }

    [NwnxFunc(P, "RestoreSpecialAbilities")]
    private static void RestoreSpecialAbilities(NwnxCall n)
    {
        // Marks every entry ready, removed ones included.
        if (n.PopObject<Creature>() is { } c) foreach (var a in Abilities(n, c)) a.Ready = true;
    }

    // Refills the daily uses of every carried and equipped item's properties.
    [NwnxFunc(P, "RestoreItems")]
    private static void RestoreItems(NwnxCall n)
    {
        if (n.PopObject<Creature>() is not { } c) return;
        var inventory = n.World.Inventory;
        // Inventory and equipped items are merged and de-duplicated so no item is refilled twice.
        foreach (var it in inventory.Items(c).Concat(c.Equipment.Values).Distinct())
        {
            bool changed = false;
            foreach (var p in it.Properties)
            {
                int max = InventorySystem.MaxUsesPerDay(p);
                // Properties with no daily maximum, or already full, are skipped.
                if (max <= 0 || p.UsesPerDay == max) continue;
                p.UsesPerDay = max; changed = true;
            }
            // Only items whose properties changed are marked changed.
            if (changed) n.World.MarkChanged(it);
        }
    }

    [NwnxFunc(P, "SetAnimalCompanionCreatureType")]
    private static void SetCompanionType(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int type = n.PopInt();
        if (c == null) return;
        // Both the live field and the template's CompanionType are written, after initialising
        // rule state.
        CreatureRules.EnsureInit(n.World, c);
        c.CompanionType = type;
        c.Template.SetInt("CompanionType", type);
    }

    [NwnxFunc(P, "SetFamiliarCreatureType")]
    private static void SetFamiliarType(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int type = n.PopInt();
        if (c == null) return;
        // Like the companion type, the value is written to the live field and to the template.
        CreatureRules.EnsureInit(n.World, c);
        c.FamiliarType = type;
        c.Template.SetInt("FamiliarType", type);
    }

    [NwnxFunc(P, "SetAnimalCompanionName")]
    private static void SetCompanionName(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        string name = n.PopString();
        if (c == null) return;
        // The name is written to the live field and to the template's CompanionName.
        CreatureRules.EnsureInit(n.World, c);
        c.CompanionName = name;
        c.Template.SetString("CompanionName", name);
    }

    [NwnxFunc(P, "SetFamiliarName")]
    private static void SetFamiliarName(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        string name = n.PopString();
        if (c == null) return;
        // The name is written to the live field and to the template's FamiliarName.
        CreatureRules.EnsureInit(n.World, c);
        c.FamiliarName = name;
        c.Template.SetString("FamiliarName", name);
    }

    // The encounter that spawned this creature, or OBJECT_INVALID.
    [NwnxFunc(P, "GetEncounter")]
    private static void GetEncounter(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        // The recorded id is returned only if it still resolves to an Encounter.
        n.PushObject(c is not null && n.World.Get(c.SpawnedByEncounter) is Encounter e ? e.Id : GameObject.InvalidId);
    }

    [NwnxFunc(P, "SetEncounter")]
    private static void SetEncounter(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        var spawner = n.PopObject();
        // A spawner that is not an Encounter, or no spawner at all, stores OBJECT_INVALID.
        if (c is not null) c.SpawnedByEncounter = spawner is Encounter ? spawner.Id : GameObject.InvalidId;
    }

    // OBJECT_INVALID unless the recorded loot bag is a live placeable.
    [NwnxFunc(P, "GetBodyBag")]
    private static void GetBodyBag(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        // The bag id is read from the creature's ELY_CORPSE_LOOT local object; unset reads
        // OBJECT_INVALID.
        uint bag = c is not null ? c.Locals.Objects.GetValueOrDefault("ELY_CORPSE_LOOT", GameObject.InvalidId) : GameObject.InvalidId;
        n.PushObject(n.World.Get(bag) is Placeable ? bag : GameObject.InvalidId);
    }

    // --- bartering --------------------------------------------------------------------------------

    [NwnxFunc(P, "GetIsBartering")]
    private static void GetIsBartering(NwnxCall n)
    {
        var obj = n.PopObject<Creature>();
        // Non-PCs always read false; a PC reads true only while the barter service has a session
        // for it.
        n.Push(obj is { IsPC: true } && n.World.System<BarterService>().SessionOf(obj) != null);
    }

    [NwnxFunc(P, "DoPerceptionUpdateOnCreature")]
    private static void DoPerceptionUpdate(NwnxCall n)
    {
        var from = n.PopObject<Creature>();
        // The target is used only for the shared-area check; the perception update runs for the
        // source creature.
        var target = n.PopObject<Creature>();
        // Only when both creatures share an area.
        if (from is not null && target is not null && from.Area is not null && ReferenceEquals(from.Area, target.Area))
            n.World.System<PerceptionSystem>().Update(from);
    }

    [NwnxFunc(P, "GetLockOrientationToObject")]
    private static void GetLockOrientation(NwnxCall n)
    {
        var obj = n.PopObject<Creature>();
        uint obj_id = obj?.Overrides?.LockOrientationTo ?? GameObject.InvalidId;
        // The stored id is returned only while the world still resolves it.
        n.PushObject(n.World.Get(obj_id) is not null ? obj_id : GameObject.InvalidId);
    }

    [NwnxFunc(P, "SetLockOrientationToObject")]
    private static void SetLockOrientation(NwnxCall n)
    {
        var obj = n.PopObject<Creature>();
        uint obj_id = n.PopObjectId();
        if (obj is null) return;
        // An id that does not resolve clears a stored lock, if any; otherwise the id is stored.
        if (n.World.Get(obj_id) is null) obj.Overrides?.LockOrientationTo = GameObject.InvalidId;
        else O(obj).LockOrientationTo = obj_id;
    }

    // -2 means no override for that store.
    [NwnxFunc(P, "GetMaxSellToStorePriceOverride")]
    private static void GetMaxSellPrice(NwnxCall n)
    {
        var obj = n.PopObject<Creature>();
        uint store_id = n.PopObjectId();
        // The lookup is keyed by the raw store id, so a destroyed store still reads back a stored
        // value.
        n.Push(obj?.Overrides is { } c && c.MaxSellToStorePrice.TryGetValue(store_id, out var v) ? v : -2);
    }

    [NwnxFunc(P, "SetMaxSellToStorePriceOverride")]
    private static void SetMaxSellPrice(NwnxCall n)
    {
        var obj = n.PopObject<Creature>();
        var store = n.PopObject<Store>();
        int value = n.PopInt();
        if (obj is null || store is null) return;
        // Values below -1 remove the store's entry. For example, -5 removes it, while -1 and above
        // are stored.
        if (value is < -1) obj.Overrides?.MaxSellToStorePrice.Remove(store.Id);
        else O(obj).MaxSellToStorePrice[store.Id] = Math.Max(-1, value);
    }

    [NwnxFunc(P, "GetMulticlassLimit")]
    private static void GetMulticlassLimit(NwnxCall n)
    {
        var obj = n.PopObject<Creature>();
        // Non-PCs read 0, and so does a PC with no overrides.
        n.Push(obj is { IsPC: true } ? obj.Overrides?.MulticlassLimit ?? 0 : 0);
    }

    // The limit is not kept in the character file, so a persist request is reported as unsupported.
    [NwnxFunc(P, "SetMulticlassLimit")]
    private static void SetMulticlassLimit(NwnxCall n)
    {
        var obj = n.PopObject<Creature>();
        int value = n.PopInt();
        bool persist = n.PopInt() != 0;

        if (obj is not { IsPC: true }) return;
        // Negative limits are stored as 0, and only for PCs.
        O(obj).MulticlassLimit = Math.Max(0, value);
        if (persist) n.ReportUnsupported("bPersist: the multiclass limit is not kept in the character file", "persist");
    }

    [NwnxFunc(P, "SetLastKiller")]
    private static void SetLastKiller(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        uint killer = n.PopObjectId();
        if (c != null) c.LastKiller = killer;
    }

    [NwnxFunc(P, "SetBypassEffectImmunity")]
    private static void SetBypassImmunity(NwnxCall n)
    {
        var obj = n.PopObject<Creature>();
        int type = n.PopInt();
        int value = n.PopInt();
        bool persist = n.PopInt() != 0;
        if (obj is null) return;
        // Clamped to -100..100, so 150 becomes 100; a result of 0 removes the entry and persists
        // null.
        value = Math.Clamp(value, -100, 100);
        if (value == 0) obj.Overrides?.BypassImmunity.Remove(type);
        else O(obj).BypassImmunity[type] = value;
        Persist(obj, CreatureOverridesPersistence.BypassKey(type), persist && value != 0 ? value : null);
    }

    [NwnxFunc(P, "GetBypassEffectImmunity")]
    private static void GetBypassImmunity(NwnxCall n)
    {
        var obj = n.PopObject<Creature>();
        int type = n.PopInt();
        // Unset types and missing creatures read 0.
        n.Push(obj?.Overrides?.BypassImmunity.GetValueOrDefault(type) ?? 0);
    }

    [NwnxFunc(P, "RunEquip")]
    private static void RunEquip(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        var item = n.PopObject<Item>();
        int slot = n.PopInt();
        // A missing item pushes nothing; a missing creature pushes false.
        if (item is null) return;
        n.Push(c is not null && n.World.Inventory.Equip(c, item, slot));
    }

    [NwnxFunc(P, "RunUnequip")]
    private static void RunUnequip(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        var item = n.PopObject<Item>();
        // Pushes 0 whenever the item exists, whatever the unequip did; a missing item pushes
        // nothing.
        if (item is not null) { if (c is not null) n.World.Inventory.Unequip(c, item); n.Push(0); }
    }

    // Rate 7 takes the appearance's MOVERATE row in creaturespeed.2da, falling back to row 4.
    [NwnxFunc(P, "SetMovementRate")]
    private static void SetMovementRate(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int rate = n.PopInt();
        if (c is null) return;
        var speed = n.World.Resources.TwoDA("creaturespeed");
        if (rate == 7)
        {
            int row = speed.Find("2DAName", n.World.Resources.TwoDA("appearance").Get(c.AppearanceType, "MOVERATE"));
            rate = row >= 0 ? row : 4;
        }
        // A rate outside the table's rows, including a negative one, is ignored.
        if (rate >= 0 && rate < speed.RowCount)
        {
            c.MovementRateIndex = rate;
            // Empty WALKRATE or RUNRATE cells keep the creature's current rates.
            c.WalkRate = speed.GetFloat(rate, "WALKRATE", c.WalkRate);
            c.RunRate = speed.GetFloat(rate, "RUNRATE", c.RunRate);

            // A row without a run rate stops the creature altogether.
            if (c.RunRate <= 0f) { c.WalkRate = 0f; c.RunRate = 0f; }
            // The creature is marked changed only when a rate row was applied.
            Changed(n, c);
        }
    }

    [NwnxFunc(P, "GetMovementRateFactor")]
    private static void GetMoveFactor(NwnxCall n)
        => n.Push(n.PopObject<Creature>() is { } c ? CreatureRules.MovementRateFactor(n.World, c) : 0f);

    // Clamped between the ruleset's movement penalty cap and CreatureRules.MovementRateFactorCap.
    [NwnxFunc(P, "SetMovementRateFactor")]
    private static void SetMoveFactor(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        float f = n.PopFloat();
        if (c is null) return;
        var o = O(c);
        // The floor comes from the ruleset's MOVEMENT_SPEED_PENALTY_CAP, with 0.125 as the
        // default, so a request of 0 stores 0.125.
        float floor = Ruleset.Float(n.World, "MOVEMENT_SPEED_PENALTY_CAP", 0.125f);
        // The upper bound is raised to the floor if the cap is lower, which keeps Math.Clamp's
        // minimum no greater than its maximum; Math.Clamp would throw otherwise.
        o.MovementFactor = Math.Clamp(f, floor, Math.Max(floor, CreatureRules.MovementRateFactorCap(n.World, c)));
        // The stored factor is stamped onto the creature before it is marked changed.
        o.StampMovementFactor(c);
        Changed(n, c);
    }

    /// <summary>
    /// A missing creature, or one with no overrides, pushes 0.
    /// </summary>
    [NwnxFunc(P, "GetMovementRateFactorCap")]
    private static void GetMoveFactorCap(NwnxCall n) => n.Push(n.PopObject<Creature>()?.Overrides?.MovementFactorCap ?? 0f);

    // The current factor is pinned as the override before the new cap takes effect.
    [NwnxFunc(P, "SetMovementRateFactorCap")]
    private static void SetMoveFactorCap(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        float cap = n.PopFloat();
        if (c is null) return;
        var o = O(c);
        // The factor is read before the cap changes so the pinned value reflects the old cap.
        float factor = CreatureRules.MovementRateFactor(n.World, c);
        // Negative caps are stored as 0.
        o.MovementFactorCap = Math.Max(0f, cap);
        o.MovementFactor = factor;
        o.StampMovementFactor(c);
    }

    [NwnxFunc(P, "GetMovementType")]
    private static void MovementType(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        // Walking modes push 1, running 2, strafing 3 and backward 4; a missing creature or any
        // other mode pushes 0.
        n.Push(c?.Mode switch
        {
            MovementMode.Walk or MovementMode.WalkForwardLeft or MovementMode.WalkForwardRight or MovementMode.MouseWalk => 1,
            MovementMode.Run or MovementMode.RunForwardLeft or MovementMode.RunForwardRight or MovementMode.MouseRun => 2,
            MovementMode.StrafeLeft or MovementMode.StrafeRight => 3,
            MovementMode.Backward => 4,
            _ => 0,
        });
    }

    // Negative clears the cap; otherwise it is stored divided by 1000.
    [NwnxFunc(P, "SetWalkRateCap")]
    private static void SetWalkRateCap(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        float cap = n.PopFloat();
        if (c is null) return;
        var o = O(c);
        // For example, 2000 is stored as 2.
        o.WalkRateCap = cap < 0f ? null : cap / 1000f;
        Changed(n, c);
    }

    // --- class spell books ------------------------------------------------------------------------

    [NwnxFunc(P, "GetMemorisedSpell")]
    private static void GetMemorised(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int cls = n.PopInt();
        int level = n.PopInt();
        int slot = n.PopInt();
        // The class must be held, the level 0..9 and the slot inside that level's list.
        if (ClassOf(c, cls) is { } k && level is >= 0 and < 10 && slot >= 0 && slot < k.Memorized[level].Count)
        {
            var (spellId, metamagic, ready) = k.Memorized[level][slot];
            // Pushes four values: spell, ready, metamagic and a trailing 0. A bad lookup pushes -1
            // and three zeros.
            n.Push(spellId); n.Push(ready); n.Push(metamagic); n.Push(0);
        }
        else { n.Push(-1); n.Push(0); n.Push(0); n.Push(0); }
    }

    [NwnxFunc(P, "SetMemorisedSpell")]
    private static void SetMemorised(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int cls = n.PopInt();
        int level = n.PopInt();
        int slot = n.PopInt();
        // This argument is popped and discarded.
        n.PopInt();
        int metamagic = n.PopInt();
        bool ready = n.PopInt() != 0;
        int spellId = n.PopInt();
        if (ClassOf(c, cls) is not { } k || level is < 0 or > 9 || slot < 0) return;
        // The level's list is padded with empty slots up to the index. A list of 2 with slot 4
        // gains three entries before slot 4 is written.
        var list = k.Memorized[level];
        while (list.Count <= slot) list.Add((-1, 0, false));
        list[slot] = (spellId, metamagic, ready);
    }

    [NwnxFunc(P, "ClearMemorisedSpell")]
    private static void ClearMemorised(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int cls = n.PopInt();
        int level = n.PopInt();
        int slot = n.PopInt();
        // Clearing writes the empty tuple in place, so the slot count does not shrink.
        if (ClassOf(c, cls) is { } k && level is >= 0 and < 10 && slot >= 0 && slot < k.Memorized[level].Count)
            k.Memorized[level][slot] = (-1, 0, false);
    }

    [NwnxFunc(P, "GetMemorisedSpellCountByLevel")]
    private static void MemorisedCount(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int cls = n.PopInt();
        int level = n.PopInt();
        // Pushes 0 for a missing creature, a class it lacks or a level outside 0..9.
        n.Push(ClassOf(c, cls) is { } k && level is >= 0 and < 10 ? k.Memorized[level].Count : 0);
    }

    [NwnxFunc(P, "GetKnownSpell")]
    private static void KnownSpell(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int cls = n.PopInt();
        int level = n.PopInt();
        int index = n.PopInt();
        // Pushes -1 when the class, level or index is out of range.
        n.Push(ClassOf(c, cls) is { } k && level is >= 0 and < 10 && index >= 0 && index < k.KnownSpells[level].Count
            ? k.KnownSpells[level][index] : -1);
    }

    [NwnxFunc(P, "GetKnownSpellCount")]
    private static void KnownSpellCount(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int cls = n.PopInt();
        int level = n.PopInt();
        n.Push(ClassOf(c, cls) is { } k && level is >= 0 and < 10 ? k.KnownSpells[level].Count : 0);
    }

    [NwnxFunc(P, "AddKnownSpell")]
    private static void AddKnownSpell(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int cls = n.PopInt();
        int level = n.PopInt();
        int spellId = n.PopInt();
        // A spell already known at that level is not added again.
        if (ClassOf(c, cls) is { } k && level is >= 0 and < 10 && !k.KnownSpells[level].Contains(spellId))
            k.KnownSpells[level].Add(spellId);
    }

    [NwnxFunc(P, "RemoveKnownSpell")]
    private static void RemoveKnownSpell(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int cls = n.PopInt();
        int level = n.PopInt();
        int spellId = n.PopInt();
        // Removing a spell that is not listed changes nothing.
        if (ClassOf(c, cls) is { } k && level is >= 0 and < 10) k.KnownSpells[level].Remove(spellId);
    }

    // An unseeded slot of a spontaneous caster is computed; any other unseeded slot reads 0.
    private static bool Slot(NwnxCall n, Creature? c, int cls, int level, out int position, out int left)
    {
        // Returns false for a missing creature, a level outside 0..9 or a class the creature
        // lacks; position is the class's index, not its id.
        position = -1; left = 0;
        if (c is null || level is < 0 or > 9) return false;
        CreatureRules.EnsureInit(n.World, c);
        position = CreatureRules.ClassIndex(c, cls);
        if (position < 0) return false;
        // A stored count wins; otherwise only a casting class that does not memorize spells
        // computes its count, and any other class reads 0.
        if (!c.SpellSlotsLeft.TryGetValue((position, level), out left))
            left = !CreatureRules.MemorizesSpells(n.World, cls) && CreatureRules.IsSpellCaster(n.World, cls)
                ? CreatureRules.SlotsLeft(n.World, c, position, level) : 0;
        return true;
    }

    [NwnxFunc(P, "GetRemainingSpellSlots")]
    private static void GetSlots(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int cls = n.PopInt();
        int level = n.PopInt();
        // Pushes 0 when the slot lookup fails.
        n.Push(Slot(n, c, cls, level, out _, out var left) ? left : 0);
    }

    [NwnxFunc(P, "SetRemainingSpellSlots")]
    private static void SetSlots(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int cls = n.PopInt();
        int level = n.PopInt();
        int value = n.PopInt();
        // Masked to a byte: 300 stores 44 and -1 stores 255.
        if (Slot(n, c, cls, level, out int k, out _)) c!.SpellSlotsLeft[(k, level)] = value & 0xFF;
    }

    [NwnxFunc(P, "DecrementRemainingSpellSlots")]
    private static void DecrementSlots(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int cls = n.PopInt();
        int level = n.PopInt();
        // The same mask makes a decrement from 0 store 255.
        if (Slot(n, c, cls, level, out int k, out int left)) c!.SpellSlotsLeft[(k, level)] = (left - 1) & 0xFF;
    }

    [NwnxFunc(P, "IncrementRemainingSpellSlots")]
    private static void IncrementSlots(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int cls = n.PopInt();
        int level = n.PopInt();
        // An increment from 255 wraps to 0.
        if (Slot(n, c, cls, level, out int k, out int left)) c!.SpellSlotsLeft[(k, level)] = (left + 1) & 0xFF;
    }

    [NwnxFunc(P, "GetMaxSpellSlots")]
    private static void MaxSlots(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int cls = n.PopInt();
        int level = n.PopInt();
        // Pushes -1 for a missing creature or a class it lacks, and 0 for a level outside 0..9.
        n.Push(c is null || CreatureRules.ClassIndex(c, cls) < 0 ? -1
            : level is >= 0 and < 10 ? CreatureRules.SpellSlots(n.World, c, cls, level) : 0);
    }

    [NwnxFunc(P, "GetNumberOfBonusSpells")]
    private static void NumberOfBonusSpells(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int cls = n.PopInt();
        int level = n.PopInt();
        // A missing creature or an unset entry reads 0.
        n.Push(c?.Overrides?.BonusSpells.GetValueOrDefault((cls, level)) ?? 0);
    }

    [NwnxFunc(P, "ModifyNumberBonusSpells")]
    private static void ModifyNumberBonusSpells(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int position = n.PopInt();
        int level = n.PopInt();
        int delta = n.PopInt();
        // The position must index an existing class and the level must be 0..9.
        if (c is null || position < 0 || position >= c.Classes.Count || level is < 0 or > 9) return;
        var bonus = O(c).BonusSpells;
        // The running total is clamped to 0..255, so a stored 2 with a delta of -5 becomes 0.
        bonus[(position, level)] = Math.Clamp(bonus.GetValueOrDefault((position, level)) + delta, 0, 255);
    }

    // --- domains, specialization, caster level caps -----------------------------------------------

    [NwnxFunc(P, "SetDomain")]
    private static void SetDomain(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int cls = n.PopInt();
        int domain = n.PopInt();
        int value = n.PopInt();
        if (ClassOf(c, cls) is not { } k) return;
        // Only domains 1 and 2 are settable; other values are ignored.
        if (domain == 1) k.Domain1 = value; else if (domain == 2) k.Domain2 = value;
    }

    [NwnxFunc(P, "SetSpecialization")]
    private static void SetSpecialization(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int cls = n.PopInt();
        int specialization = n.PopInt();
        // Only a class the creature holds is changed.
        if (ClassOf(c, cls) is { } k) k.School = specialization;
    }

    [NwnxFunc(P, "SetCasterLevelModifier")]
    private static void SetCasterLevelModifier(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int cls = n.PopInt();
        int mod = n.PopInt();
        bool persist = n.PopInt() != 0;
        if (c is null) return;
        // A modifier of 0 removes the entry; the persist key has the class id appended.
        if (mod == 0) c.Overrides?.CasterLevelModifier.Remove(cls);
        else O(c).CasterLevelModifier[cls] = mod;
        Persist(c, $"CASTERLEVEL_MODIFIER{cls}", persist && mod != 0 ? mod : null);
    }

    [NwnxFunc(P, "GetCasterLevelModifier")]
    private static void GetCasterLevelModifier(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int cls = n.PopInt();
        // Unset classes read 0.
        n.Push(c?.Overrides?.CasterLevelModifier.GetValueOrDefault(cls) ?? 0);
    }

    [NwnxFunc(P, "SetCasterLevelOverride")]
    private static void SetCasterLevelOverride(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int cls = n.PopInt();
        int cap = n.PopInt();
        bool persist = n.PopInt() != 0;
        if (c is null) return;
        // A negative cap removes the override and persists null.
        if (cap < 0) c.Overrides?.CasterLevelOverride.Remove(cls);
        else O(c).CasterLevelOverride[cls] = cap;
        Persist(c, $"CASTERLEVEL_OVERRIDE{cls}", persist && cap >= 0 ? cap : null);
    }

    [NwnxFunc(P, "GetCasterLevelOverride")]
    private static void GetCasterLevelOverride(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int cls = n.PopInt();
        // Unset classes read -1.
        n.Push(c?.Overrides?.CasterLevelOverride.TryGetValue(cls, out var cap) == true ? cap : -1);
    }

    // A last spell cast from an item takes the new caster level too.
    [NwnxFunc(P, "SetLastItemCasterLevel")]
    private static void SetLastItemCasterLevel(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int level = n.PopInt();
        if (c is null) return;
        c.LastItemCasterLevel = level;
        // Only a last spell that was cast from an item also takes the new level.
        if (c.LastSpell is { CastItem: not GameObject.InvalidId } last) last.CasterLevel = level;
    }

    /// <summary>
    /// A missing creature pushes -1.
    /// </summary>
    [NwnxFunc(P, "GetLastItemCasterLevel")]
    private static void GetLastItemCasterLevel(NwnxCall n) => n.Push(n.PopObject<Creature>()?.LastItemCasterLevel ?? -1);

    [NwnxFunc(P, "SetSpellResistance")]
    private static void SetSpellResistance(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int value = n.PopInt();
        if (c is null) return;
        var o = O(c);
        // Negative resistance is stored as 0, and the current resistance effects are stamped with
        // it.
        o.SpellResistance = Math.Max(0, value);

        // Stamp the current spell resistance effects alongside the override.
        o.SpellResistanceEffects = CreatureOverrides.EffectStamp(c, CreatureOverrides.IsSpellResistanceEffect);
    }

    // Runs the spell's impact on the target after the delay, as if cast from the item.
    [NwnxFunc(P, "DoItemCastSpell")]
    private static void DoItemCastSpell(NwnxCall n)
    {
        var target = n.PopObject<Creature>();
        // The second argument may be any object; when present, its id and location become the
        // spell's target.
        var obj = n.PopObject();
        var loc = n.PopLocation();
        int spell = n.PopInt();
        int casterLevel = n.PopInt();
        float delay = n.PopFloat();
        n.PopInt(); // nProjectilePathType
        n.PopInt(); // nDomainLevel
        var item = n.PopObject<Item>();
        string customScript = n.PopString();
        // Nothing is scheduled for a missing target or a negative spell id.
        if (target == null || spell < 0) return;

        var world = n.World;
        var spells = world.System<SpellSystem>();
        // The save DC is 10 plus the innate level plus half of it, rounded down: innate 3 gives 10
        // + 3 + 1 = 14.
        int innateLevel = SpellTable.Innate(world, spell);
        var info = new SpellCastInfo
        {
            SpellId = spell, CasterLevel = casterLevel, MetaMagic = 255, ClassType = 255,
            SaveDC = 10 + innateLevel + innateLevel / 2, SpellLevel = innateLevel,
            CastItem = item?.Id ?? GameObject.InvalidId, Target = obj?.Id ?? GameObject.InvalidId,
            TargetLocation = obj is not null ? spells.TargetLocationOf(obj) : loc,
        };

        // A negative delay runs on the next schedule.
        world.After(Math.Max(0f, delay), () =>
        {
            // The callback checks the target again because it may have been destroyed during the
            // delay.
            if (target.IsDestroyed) return;
            // The caster level is recorded on the target before the impact runs.
            target.LastItemCasterLevel = casterLevel;
            spells.RunImpact(target, info, item, customScript);
        }, false);
    }

    // Multiclass 255 casts without a class or slot; 254 uses class 255.
    [NwnxFunc(P, "AddCastSpellActions")]
    private static void AddCastSpellActions(NwnxCall n)
    {
        var world = n.World;
        var caster = n.PopObject<Creature>();
        var target = n.PopObject();
        var targetLocation = n.PopVector();
        int spell = n.PopInt();
        // Multiclass is a class position, or 254 or 255 for the special cases.
        int multiclass = n.PopInt();
        int metaMagic = n.PopInt();
        int domainLevel = n.PopInt();
        int projectilePathType = n.PopInt();
        bool instant = n.PopInt() != 0;
        bool clearActions = n.PopInt() != 0;
        bool addToFront = n.PopInt() != 0;
        // Pushes 0 and queues nothing for a missing caster or target or a negative spell.
        if (caster is null || target is null || spell < 0) { n.Push(0); return; }

        int casterClass;
        bool cheat = false;
        // The casting class is taken from the caster's class list at that position; any other
        // value pushes 0.
        if (multiclass == 255) { casterClass = -1; cheat = true; }
        else if (multiclass == 254) casterClass = 255;
        else if (multiclass >= 0 && multiclass < caster.Classes.Count) casterClass = caster.Classes[multiclass].Class;
        else { n.Push(0); return; }

        // A spell the caster has no slot for is refused.
        if (!cheat && SpellSlots.Find(world, caster, spell, metaMagic, casterClass, domainLevel, false, false) is null)
        {
            // Pushes 0 and queues nothing when no slot is found.
            n.Push(0);
            return;
        }

        var action = new CastSpellAction
        {
            Spell = spell, MetaMagic = metaMagic, Cheat = cheat, DomainLevel = domainLevel,
            ProjectilePathType = projectilePathType, Instant = instant, Class = casterClass,
        };
        // An area target turns the vector into a location in that area; any other target is stored
        // by id.
        if (target is Area area) action.TargetLocation = new Location(area.Id, targetLocation, 0f);
        else action.Target = target.Id;

        // Clearing runs before the insert so that the new action survives it.
        if (clearActions) ActionQueues.Clear(world, caster);
        if (addToFront) caster.Actions.Insert(0, action);
        else caster.Actions.Add(action);
        // Pushes 1 once the action is queued.
        n.Push(1);
    }
}
