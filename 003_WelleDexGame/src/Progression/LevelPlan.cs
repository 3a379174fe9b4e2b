using WelleDex.Game.Objects;
using WelleDex.Game.Rules;

namespace WelleDex.Game.Progression;

public sealed record SkillOption(
    int Skill,
    int Cost,
    int MaxRanks,
    int Current,
    bool ClassSkill);

public sealed class SpellPick
{
    public int Class;
    public int AnyLevel;
    public readonly Dictionary<int, int> PerLevel = [];
    public int MaxLevel = -1;   // highest level this class may cast; -1 unknown
    public readonly Dictionary<int, List<int>> Choices = [];
    public readonly Dictionary<int, List<int>> Granted = [];
}

public sealed class LevelPlan
{
    public int Class = -1;
    public int NewCharacterLevel;
    public int NewClassLevel;
    public int HitDie;
    public bool AbilityIncrease;

    // -- skill points --
    /// <summary>Unspent points rolled over from earlier levels.</summary>
    public int SkillPointsCarried;
    /// <summary>This level's allowance, INT modifier included, never below one.</summary>
    public int SkillPointsGained;
    public int SkillPointsSpent;

    /// <summary>
    /// Carried 2 plus gained 4 gives 6 available.
    /// </summary>
    public int SkillPointsAvailable => SkillPointsCarried + SkillPointsGained;
    /// <summary>
    /// Goes negative when more is spent than is available, and nothing here clamps it. With 6
    /// available and 5 spent, 1 is left.
    /// </summary>
    public int SkillPointsLeft => SkillPointsAvailable - SkillPointsSpent;

    /// <summary>
    /// The list fields cannot be reassigned, but their contents can still change.
    /// </summary>
    public readonly List<SkillOption> Skills = [];

    /// <summary>Bonus feats this class grants at this level, from the class's Bonus-Feat
    /// schedule.</summary>
    public readonly List<int> GrantedFeats = [];

    /// <summary>The same grants run through the engine's feat aliases: an umbrella's
    /// pick can grant a different concrete feat for each weapon (Martial Weapon
    /// Proficiency).</summary>
    public readonly List<int> AllGrantedFeats = [];

    /// <summary>Genuine feat picks owed at this level: class-given slots the class's
    /// Bonus-Feat schedule did not already grant. A dirty level owes none, a clean one
    /// owes one when the character level is a General Feat level.</summary>
    public int GeneralFeatSlots;
    public readonly List<int> GeneralFeatChoices = [];

    /// <summary>The Bonus Feat by Class list: feats whose owning class's
    /// HasBonusFeatListEntry is set. A class with a Bonus-Feat schedule also folds these
    /// into LevelPlanFirstPass's schedule, so its own loop would grant a duplicate.</summary>
    public int BonusFeatSlots;
    public readonly List<int> BonusFeatChoices = [];

    public bool PickDomains;
    public bool PickSchool;
    public bool PickFamiliar;
    public bool PickCompanion;

    public readonly List<SpellPick> Spells = [];
    public readonly List<RuleError> Errors = [];
    /// <summary>
    /// Ok looks only at Errors. Unspent points and unfilled feat or spell choices leave it true
    /// unless a rule error was added for them.
    /// </summary>
    public bool Ok => Errors.Count == 0;

    /// <summary>The character as it stands after this level is applied.</summary>
    public Creature After = new Creature();
}
