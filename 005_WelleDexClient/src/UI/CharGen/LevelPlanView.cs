/*
 * Turns one level-up plan object from the server into plain fields and lists. Parse reads most
 * properties with GetProperty and GetInt32 or GetBoolean, so a missing or mistyped field throws;
 * only stats and auto may be absent. The feat and spell id arrays become integer lists, and each
 * class's per-level spell maps are keyed by spell level. Panels then use HasSpells and HasOptions
 * to decide which picks to show, and ErrorsFor to pull the server's messages for particular codes.
 */
using System.Text.Json;

namespace WelleDex.Client.UI.CharGen;

/// <summary>The server's level-up plan for one new level, parsed read-only: the errors it
/// reports and the skill, feat and spell choices the level offers.</summary>
public sealed class LevelPlanView
{
    public bool Ok;
    public List<(string Code, string Message)> Errors = [];
    /// <summary>
    /// Class stays -1 only on a view built outside Parse, because Parse always overwrites it.
    /// </summary>
    public int Class = -1, NewLevel, NewClassLevel, HitDie;
    public bool AbilityIncrease, PickDomains, PickSchool, PickFamiliar, PickCompanion;

    public int SkillAvailable, SkillCarried, SkillGained, SkillSpent, SkillLeft;
    public List<(int Id, int Cost, int Max, int Current, bool ClassSkill)> Skills = [];

    public int GeneralSlots, BonusSlots;
    public List<int> Granted = [], GeneralChoices = [], BonusChoices = [];

    public sealed class SpellPickView
    {
        public int Class, AnyLevel, MaxLevel;
        public Dictionary<int, int> PerLevel = [];
        public Dictionary<int, List<int>> Choices = [], Granted = [];

        /// <summary>
        /// A class needs spell picks when it has any-level picks or at least one level with picks
        /// left; for example, AnyLevel 0 and PerLevel {1: 2} gives true, while {1: 0, 2: 0} gives
        /// false.
        /// </summary>
        public bool Needed => AnyLevel > 0 || PerLevel.Values.Any(v => v > 0);
    }

    public List<SpellPickView> Spells = [];

    public int[] Abilities = [];
    public int Bab, Fortitude, Reflex, Will;

    /// <summary>The server's <c>auto</c> object, when it sent one.</summary>
    public JsonElement? Auto;

    public bool HasSpells => Spells.Any(s => s.Needed);
    public bool HasOptions => PickDomains || PickSchool || PickFamiliar || PickCompanion;

    /// <summary>
    /// Matches codes exactly and keeps the server's order; called with no codes, it yields nothing.
    /// </summary>
    public IEnumerable<string> ErrorsFor(params string[] codes)
        => Errors.Where(e => codes.Contains(e.Code)).Select(e => e.Message);

    public static LevelPlanView Parse(JsonElement p)
    {
        var v = new LevelPlanView
        {
            Ok = p.GetProperty("ok").GetBoolean(),
            Class = p.GetProperty("class").GetInt32(),
            NewLevel = p.GetProperty("newLevel").GetInt32(),
            NewClassLevel = p.GetProperty("newClassLevel").GetInt32(),
            HitDie = p.GetProperty("hitDie").GetInt32(),
            AbilityIncrease = p.GetProperty("abilityIncrease").GetBoolean(),
            PickDomains = p.GetProperty("pickDomains").GetBoolean(),
            PickSchool = p.GetProperty("pickSchool").GetBoolean(),
            PickFamiliar = p.GetProperty("pickFamiliar").GetBoolean(),
            PickCompanion = p.GetProperty("pickCompanion").GetBoolean(),
        };

        // The errors array is required even when it is empty, and a null code or message becomes
        // an empty string.
        foreach (var e in p.GetProperty("errors").EnumerateArray())
            v.Errors.Add((e.GetProperty("code").GetString() ?? "", e.GetProperty("message").GetString() ?? ""));

        var sp = p.GetProperty("skillPoints");
        v.SkillAvailable = sp.GetProperty("available").GetInt32();
        v.SkillCarried = sp.GetProperty("carried").GetInt32();
        v.SkillGained = sp.GetProperty("gained").GetInt32();
        v.SkillSpent = sp.GetProperty("spent").GetInt32();
        v.SkillLeft = sp.GetProperty("left").GetInt32();
        foreach (var s in p.GetProperty("skills").EnumerateArray())
            v.Skills.Add((s.GetProperty("id").GetInt32(), s.GetProperty("cost").GetInt32(),
                s.GetProperty("max").GetInt32(), s.GetProperty("current").GetInt32(),
                s.GetProperty("classSkill").GetBoolean()));

        var feats = p.GetProperty("feats");
        v.GeneralSlots = feats.GetProperty("general").GetInt32();
        v.BonusSlots = feats.GetProperty("bonus").GetInt32();
        v.Granted = Ints(feats.GetProperty("granted"));
        v.GeneralChoices = Ints(feats.GetProperty("generalChoices"));
        v.BonusChoices = Ints(feats.GetProperty("bonusChoices"));

        foreach (var sp2 in p.GetProperty("spells").EnumerateArray())
        {
            var sv = new SpellPickView
            {
                Class = sp2.GetProperty("class").GetInt32(),
                AnyLevel = sp2.GetProperty("anyLevel").GetInt32(),
                MaxLevel = sp2.GetProperty("maxLevel").GetInt32(),
            };
            // Object property names are spell levels written as text; int.Parse throws if a name
            // is not a number.
            foreach (var kv in sp2.GetProperty("perLevel").EnumerateObject())
                sv.PerLevel[int.Parse(kv.Name)] = kv.Value.GetInt32();
            foreach (var kv in sp2.GetProperty("choices").EnumerateObject())
                sv.Choices[int.Parse(kv.Name)] = Ints(kv.Value);
            foreach (var kv in sp2.GetProperty("granted").EnumerateObject())
                sv.Granted[int.Parse(kv.Name)] = Ints(kv.Value);
            v.Spells.Add(sv);
        }

        // When stats is absent or not an object, Abilities stays empty and the attack and save
        // values stay 0. When it is present, all five of its members must be there.
        if (p.TryGetProperty("stats", out var stats) && stats.ValueKind == JsonValueKind.Object)
        {
            v.Abilities = Ints(stats.GetProperty("abilities")).ToArray();
            v.Bab = stats.GetProperty("bab").GetInt32();
            v.Fortitude = stats.GetProperty("fortitude").GetInt32();
            v.Reflex = stats.GetProperty("reflex").GetInt32();
            v.Will = stats.GetProperty("will").GetInt32();
        }

        // Clone copies auto so it stays readable after the JsonDocument that holds p is disposed.
        if (p.TryGetProperty("auto", out var a) && a.ValueKind == JsonValueKind.Object) v.Auto = a.Clone();
        return v;
    }

    /// <summary>
    /// GetInt32 throws on any element that is not an integer number, so a bad array fails the whole
    /// parse.
    /// </summary>
    private static List<int> Ints(JsonElement a) => a.EnumerateArray().Select(x => x.GetInt32()).ToList();
}
