using WelleDex.Aurora.Formats;
using WelleDex.Content;
using WelleDex.Game.Players;
using WelleDex.Net;

namespace WelleDex.Game.Objects;

public sealed class Creature : GameObject
{
    /// <summary>Non-null for a DM avatar - the player's own creature, flagged rather than subclassed
    /// so the same creature path runs.</summary>
    public PlayerSession DMOwner;
    /// <summary>Set-invisible state the DM can toggle on an avatar.</summary>
    public bool DMHidden, DMAIOff;
    /// <summary>
    /// &amp;&amp; binds tighter than ||. This is DMOwner set, or a DM player's creature that is not
    /// possessing anything.
    /// </summary>
    public bool IsDMAvatar => DMOwner != null || Player?.IsDM == true && DMPossessor == InvalidId;
    public uint DMPossessor = InvalidId;
    public bool IsDMPossessed => DMPossessor != InvalidId;
    /// <summary>
    /// Only a DM avatar can be undetectable. DMHidden has no effect on any other creature.
    /// </summary>
    public bool IsDMUndetectable => DMOwner != null && DMHidden;
    public bool IsPlayerDM;
    public override ObjectType Type => ObjectType.Creature;
    public int FootstepOverride = -1;
    public int StartingPackage = 255, FamiliarType = 255, CompanionType = 255;
    public string FamiliarName = "", CompanionName = "";
    public bool RulesInitialised;          // spell slots + hit points initialised once
    public int BaseHitPoints, HitPointOffset;
    public bool IsResting;
    public readonly HashSet<int> ActionModes = new();   // raging, stealthy, parrying...
    public bool SelectableWhenDead;
    /// <summary>Assigned form from the polymorph spells.</summary>
    public Rules.PolymorphState PolymorphForm;
    public readonly List<SpellAbility> SpellAbilities = new();
    /// <summary>Class column the last spell cast charged - read back so a refund restores the right pool.</summary>
    public int LastCommittedCastClass = -1;
    /// <summary>(class, spell level) to slots left.</summary>
    public readonly Dictionary<(int, int), int> SpellSlotsLeft = new();
    /// <summary>(class, level, spell): memorised domain/school slots spent this rest.</summary>
    public readonly HashSet<(int, int, int)> DomainSlots = new();
    public Rules.CreatureOverrides Overrides;
    public int HiliteColor = -1;
    public int LastItemCasterLevel = -1;
    public uint LastKiller = InvalidId;

    /// <summary>
    /// These defaults apply until LoadStats overwrites them. The six entries are always indexed in
    /// the order shown.
    /// </summary>
    public readonly int[] Abilities = { 10, 10, 10, 10, 10, 10 };   // str dex con int wis cha
    public readonly List<CreatureClass> Classes = new();
    public int TotalLevel => Classes.Sum(c => c.Level);
    /// <summary>
    /// LoadStats replaces this array, so a reference held from before a reload goes stale.
    /// </summary>
    public int[] Skills = new int[32];
    public readonly List<int> Feats = new();
    /// <summary>Remaining uses of each limited-use feat.</summary>
    public readonly Dictionary<int, int> FeatUses = new();
    public int LawfulChaotic = 50, GoodEvil = 50;
    public int Gold;
    public int Experience;
    public int NaturalAC;
    public int FortBonus, RefBonus, WillBonus;
    public int Age;
    public string Subrace = "";
    public string Deity = "";
    public int SoundSet;
    /// <summary>Creature size (3 = Medium).</summary>
    public int Size = 3;
    public float ChallengeRating;
    public bool Disarmable = true, Lootable, IsDestroyable = true;
    public bool IsRaiseable = true;  // defaults to false for a lootable creature.
    public bool NoPermDeath, Interruptable = true, SpectacularDeath;
    public int DecayTime = 5000;
    public int BodyBag;
    public int PerceptionRange = 11;
    public int MovementRateIndex;
    public int BaseAttackOverride = -1;
    public long AILevelJoin;
    /// <summary>AI level; AILevelNow -2 = not yet applied.</summary>
    public int AILevel = -1;
    public int AILevelNow = -2;
    public int AssociateType;

    public uint Master = InvalidId;
    public bool IdleStance = true;
    public readonly Dictionary<int, QuickbarSlot> QuickbarEdits = new();
    public readonly Dictionary<int, Item> QuickbarItems = new();
    public readonly Dictionary<int, Item> QuickbarSecondaryItems = new();
    public string VaultFile = "";

    public bool StealthMode, DetectMode, DetectAlert, DetectAlertPending;
    internal Persistence.SqlDb Database;
    internal bool DatabaseUnreadable;
    public int AppearanceType;
    public byte Gender, Phenotype, Race;
    public int Tail, Wings;
    public ushort[] BodyParts = new ushort[19];
    public byte[] Colors = new byte[4];
    public string Portrait = "";
    public int PortraitId;
    public string Conversation = "";
    public int CurrentHitPoints = 1, MaxHitPoints = 1;

    private int _faction;
    private static long s_factionJoins;
    /// <summary>A change of faction (or the first assignment) takes a fresh join order.</summary>
    public int Faction
    {
        get => _faction;
        set
        {
            // Re-assigning the same faction keeps the old order. The first assignment always takes
            // a number, even when the faction is 0. Interlocked keeps the numbers unique across
            // threads, and the first one issued is 1.
            if (value != _faction || FactionJoinOrder == 0)
                FactionJoinOrder = System.Threading.Interlocked.Increment(ref s_factionJoins);
            _faction = value;
        }
    }
    public long FactionJoinOrder { get; private set; }

    /// <summary>The source UTC struct.</summary>
    public GffStruct Template = new(0);
    public readonly SortedDictionary<int, Item> Equipment = new();   // slot -> item (or null if empty)
    public readonly List<Item> Inventory = new();

    public uint PossessedFamiliar = InvalidId;
    public bool IsImmortal;
    public bool IsDead;
    public float WalkRate = 2f, RunRate = 4f;

    public PlayerSession Player;
    /// <summary>Set when this creature is a PC's familiar summon; the player pilots it locally.</summary>
    public PlayerSession FamiliarController;
    /// <summary>Direction of a continuous move (stick or held key); zero = not driving.</summary>
    public System.Numerics.Vector3 MoveDirection;
    public bool IsPC => Player != null;
    /// <summary>
    /// Only a PC can be dying. A non-PC at 0 or fewer hit points is never reported as dying.
    /// </summary>
    public bool IsDying => IsPC && !IsDead && CurrentHitPoints <= 0;

    /// <summary>Last keys accepted from this player, with the game-clock deadline.</summary>
    public DriveInputMessage DriveInput;
    public double DriveExpires;
    public float DriveTurnRemaining, DriveHeldTime, DriveStepRemaining;
    public bool DriveReleased;

    // Walk state
    public System.Numerics.Vector3? MoveGoal;
    public bool MoveArrive;          // stop on arrival rather than run through
    public bool MoveBackward;        // walk direction, for the character script
    public bool WalkRequested;
    public float Speed;              // 0 walk / 1 run now, set from the mode at walk start
    public MovementMode Mode;
    public int LoadStage;
    public bool InCombat;
    public bool SpawnPending;
    internal float SpaceRadius, SpaceCreature;

    public bool MovePassClosedDoors, MoveReplan;
    public bool AlwaysWalk, InCutscene;
    public bool CutsceneLeftClick;
    public bool PlotBeforeCutscene;
    public int CameraMode, CameraFlags;
    public float CameraHeight, CutsceneCameraMoveRate = 1f;
    public uint CameraAttachedTo = InvalidId;
    public (float X, float Y, float Heading)? StoredCamera;
    public WelleDex.Game.Players.SpellTargetingData PendingTargetingData;
    public bool AwaitingTarget;

    public readonly ClientInfo Client = new();
    public int LoadState = -1;
    internal int SpaceAppearance = -1;
    /// <summary>Door in the way of the last move command.</summary>
    public uint MoveBlockedBy = InvalidId;
    /// <summary>Clock of the last blocked path poll.</summary>
    public double LastBlockedAt = -1;
    public uint LastBlockingDoor = InvalidId;
    public readonly Dictionary<string, JournalState> Journal = new(StringComparer.Ordinal);
    public readonly Dictionary<int, uint> DisabledGuiPanels = new();
    public bool ExploresMinimap = true;
    public readonly HashSet<uint> Dislikes = new();
    public uint CommandingPlayer = InvalidId;

    public readonly Society.CreatureSociety Society = new();

    /// <summary>What the last sit or sleep sat down on; InvalidId: the ground.</summary>
    public uint SittingOn = InvalidId;

    /// <summary>The encounter that spawned this creature; InvalidId for ordinary placed creatures.</summary>
    public uint SpawnedByEncounter = InvalidId;
    /// <summary>The trap the PC last detected.</summary>
    public uint LastTrapDetected = InvalidId;

    /// <summary>Abilities, classes with their spell lists, skills, feats, alignment and the other
    /// rule fields of a UTC struct.</summary>
    public void LoadStats(GffStruct s, TwoDA classes)
    {
        string[] abilityFields = { "Str", "Dex", "Con", "Int", "Wis", "Cha" };
        for (int i = 0; i < abilityFields.Length; i++)
            Abilities[i] = (int)s.GetInt(abilityFields[i], 10);

        // Classes and Feats are cleared first, so loading again does not duplicate entries.
        Classes.Clear();
        foreach (var e in s.GetList("ClassList"))
        {
            var cls = new CreatureClass { Class = (int)e.GetInt("Class"), Level = (int)e.GetInt("ClassLevel") };
            // Domains are read only for classes whose PickDomains column is 1. Domain2 defaults to
            // 1 when absent.
            if (classes.GetInt(cls.Class, "PickDomains", 0) == 1)
            {
                cls.Domain1 = (int)e.GetInt("Domain1");
                cls.Domain2 = (int)e.GetInt("Domain2", 1);
            }
            cls.School = (int)e.GetInt("School", -1);
            // Spell levels run 0 to 9, read from KnownList0..KnownList9 and MemorizedList0..9.
            // KnownSpells and Memorized must have ten entries each.
            for (int level = 0; level < 10; level++)
            {
                foreach (var k in e.GetList($"KnownList{level}"))
                    cls.KnownSpells[level].Add((int)k.GetInt("Spell"));
                foreach (var m in e.GetList($"MemorizedList{level}"))
                    cls.Memorized[level].Add(((int)m.GetInt("Spell"), (int)m.GetInt("SpellMetaMagic"), m.GetInt("Ready", 1) != 0));
            }
            Classes.Add(cls);
        }

        var skillList = s.GetList("SkillList");
        // The array is at least 32 long. Slots past the list stay 0. The cast through sbyte makes
        // a stored 255 read as -1.
        Skills = new int[Math.Max(32, skillList.Count)];
        for (int i = 0; i < skillList.Count; i++)
            Skills[i] = (sbyte)skillList[i].GetInt("Rank");

        // Feats must be loaded before the metamagic pass below, which checks them.
        Feats.Clear();
        foreach (var f in s.GetList("FeatList"))
            Feats.Add((int)f.GetInt("Feat"));

        // A memorised metamagic spell whose feat the creature lacks becomes an empty slot.
        foreach (var cls in Classes)
            foreach (var slots in cls.Memorized)
                for (int i = 0; i < slots.Count; i++)
                {
                    var (spell, meta, _) = slots[i];
                    // Empty slots (spell < 0) and spells without metamagic are left alone.
                    if (meta == 0 || spell < 0) continue;
                    int feat = WelleDex.Game.Spells.SpellSlots.MetaFeat(meta);
                    // A negative MetaFeat result also clears the slot, so a slot with unknown
                    // metamagic becomes empty.
                    if (feat < 0 || !Feats.Contains(feat))
                        slots[i] = (-1, 0, false);
                }

        LawfulChaotic = (int)s.GetInt("LawfulChaotic", 50);
        GoodEvil = (int)s.GetInt("GoodEvil", 50);
        Gold = (int)s.GetInt("Gold");
        Experience = (int)s.GetInt("Experience");
        NaturalAC = (int)s.GetInt("NaturalAC");
        // The lower-case field wins. The capitalised one is the fallback, then 0.
        FortBonus = (int)s.GetInt("fortbonus", s.GetInt("FortBonus"));
        RefBonus = (int)s.GetInt("refbonus", s.GetInt("RefBonus"));
        WillBonus = (int)s.GetInt("willbonus", s.GetInt("WillBonus"));
        Age = (int)s.GetInt("Age");
        Subrace = s.GetString("Subrace", "");
        Deity = s.GetString("Deity", "");
        SoundSet = (int)s.GetInt("SoundSetFile");
        Size = (int)s.GetInt("CreatureSize", 3);
        ChallengeRating = s.GetFloat("ChallengeRating", 0f);
        Disarmable = s.GetInt("Disarmable", 1) != 0;
        Lootable = s.GetInt("Lootable") != 0;
        IsDestroyable = s.GetInt("IsDestroyable", 1) != 0;
        // The default depends on Lootable, so Lootable must be read first. A lootable creature
        // with no field is not raiseable.
        IsRaiseable = s.GetInt("IsRaiseable", Lootable ? 0 : 1) != 0;
        NoPermDeath = s.GetInt("NoPermDeath") != 0;
        Interruptable = s.GetInt("Interruptable", 1) != 0;
        DecayTime = (int)s.GetInt("DecayTime", 5000);
        BodyBag = (int)s.GetInt("BodyBag");
        PerceptionRange = (int)s.GetInt("PerceptionRange", 11);
        // WalkRate falls back to MovementRate. CreatureFactory.FromTemplate overwrites this index
        // after LoadStats.
        MovementRateIndex = (int)s.GetInt("WalkRate", s.GetInt("MovementRate"));
        // Set only when OverrideBAB is non-zero. Otherwise the existing value is kept.
        if (s.GetInt("OverrideBAB") != 0) BaseAttackOverride = (int)s.GetInt("BaseAttackBonus");
        StealthMode = s.GetInt("StealthMode") != 0;
        DetectMode = s.GetInt("DetectMode") != 0;
    }
}
