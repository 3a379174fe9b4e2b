using WelleDex.Game.Nwnx;
using WelleDex.Game.Objects;
using WelleDex.Game.Players;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting;
using Scripting = WelleDex.Game.Scripting;

namespace WelleDex.Game.Society;

/// <summary>Associates: creatures with a master attached.</summary>
public static class AssociateService
{
    public const int None = 0, Henchman = 1, AnimalCompanion = 2, Familiar = 3, Summoned = 4, Dominated = 5;

    //  Associate command numbers.
    public const int CommandStandGround = -2, CommandAttackNearest = -3, CommandHealMaster = -4,
        CommandFollowMaster = -5, CommandGuardMaster = -7, CommandUnsummonFamiliar = -8,
        CommandUnsummonCompanion = -9, CommandUnsummonSummoned = -10, CommandReleaseDomination = -12,
        CommandLeaveParty = -17, CommandPickLock = -18, CommandInventory = -19,
        CommandDisarmTrap = -20, CommandToggleCasting = -21, CommandToggleStealth = -22,
        CommandToggleSearch = -23;

    /// <summary>Attaches an associate to a master, detaching it from a previous master first.
    /// A henchman or dominated creature remembers its own faction for release and takes the
    /// master's faction.</summary>
    public static void Add(World world, Creature master, Creature associate, int type)
    {
        // A creature is never listed as its own associate.
        if (ReferenceEquals(associate, master)) return;
        // Leaving the old master first restores the creature's own faction. AddNow then remembers
        // that faction, not the old master's.
        if (world.Get<Creature>(associate.Master) is { } previous && !ReferenceEquals(previous, master))
            Remove(world, previous, associate);
        // Begin may give null. In that case no before/after hooks run and the change still
        // happens.
        var ev = NwnxEvent.Begin(world, "NWNX_ON_ADD_ASSOCIATE", master)
            ?.Add("ASSOCIATE_OBJECT_ID", associate);
        ev?.Before();
        AddNow(world, master, associate, type);
        ev?.After();
    }

    private static void AddNow(World world, Creature master, Creature associate, int type)
    {
        if (type == Henchman || type == Dominated)
        {
            var society = associate.Society;
            // ??= keeps a faction already remembered, so re-adding never overwrites it with a
            // borrowed master faction. Familiars, companions and summons remember nothing and go
            // to Commoner on release.
            society.OriginalFaction ??= associate.Faction;
        }
        associate.Master = master.Id;
        associate.AssociateType = type;
        // Removing before adding keeps the id listed once and moves it to the end. That list order
        // is the order Get counts in.
        master.Society.Associates.Remove(associate.Id);
        master.Society.Associates.Add(associate.Id);
        int faction = world.Factions.FactionOf(master) ?? master.Faction;
        // MoveFaction also carries the associate's own associates into the faction.
        MoveFaction(world, associate, faction);
        PartyService.Of(world).Refresh(master);
    }

    /// <summary>Counterpart. False when the creature has no master, or another master's.</summary>
    public static bool Remove(World world, Creature master, Creature associate)
    {
        if (associate.Master != master.Id) return false;
        var ev = NwnxEvent.Begin(world, "NWNX_ON_REMOVE_ASSOCIATE", master)
            ?.Add("ASSOCIATE_OBJECT_ID", associate);
        ev?.Before();
        RemoveNow(world, master, associate);
        ev?.After();
        return true;
    }
    private static void RemoveNow(World world, Creature master, Creature associate)
    {
        //  A possessed associate body is released when it leaves the association.
        world.System<FamiliarPossession>().Unpossess(associate);
        master.Society.Associates.Remove(associate.Id);
        associate.Master = GameObject.InvalidId;
        associate.AssociateType = AssociateService.None;
        // An associate with no remembered faction lands in the standard Commoner faction.
        int faction = associate.Society.OriginalFaction
            ?? world.Factions.StandardFaction(FactionTable.Commoner);
        // Cleared so that a later Add remembers the faction again.
        associate.Society.OriginalFaction = null;
        MoveFaction(world, associate, faction);
        PartyService.Of(world).Refresh(master);
    }

    private static void MoveFaction(World world, Creature c, int faction)
    {
        MoveFaction(world, c, faction, new HashSet<Creature>(ReferenceEqualityComparer.Instance));
    }

    private static void MoveFaction(World world, Creature c, int faction, HashSet<Creature> visited)
    {
        if (!visited.Add(c)) return;
        c.Faction = faction;
        foreach (var associate in AllAssociates(world, c))
            MoveFaction(world, associate, faction, visited);
    }

    /// <summary>Both ownership worlds of the reverse index: the master's own list and every
    /// spawned creature whose reverse Master reference points at him.</summary>
    public static List<Creature> AllAssociates(World world, Creature master)
    {
        var result = new List<Creature>();
        var listed = master.Society.Associates;
        // Walking backwards keeps RemoveAt from skipping entries. Ids that no longer resolve, or
        // that now point at another master, are pruned from the master's own list.
        for (int i = listed.Count - 1; i >= 0; i--)
        {
            var c = world.Get<Creature>(listed[i]);
            if (c is null || c.Master != master.Id) listed.RemoveAt(i);
        }
        foreach (uint id in listed)
            result.Add(world.Get<Creature>(id)!);
        // This is a full scan of all world objects on every call. Unlisted creatures come after
        // the listed ones.
        foreach (var o in world.AllObjects)
            if (o is Creature c && c.Master == master.Id && !c.IsDestroyed && !listed.Contains(c.Id)
                && !ReferenceEquals(c, master))
                result.Add(c);
        return result;
    }

    /// <summary>A familiar's own master, or the controlling player master of any
    /// creature: followers and summons belong to the player side.</summary>
    public static Creature? PlayerMaster(World world, Creature creature)
    {
        var c = creature;
        // Eight hops bound a looping Master chain. A longer or looping chain with no player gives
        // null.
        for (int hops = 0; hops < 8 && c is not null; hops++)
        {
            // The familiar owner is checked before IsPC, so a creature carrying FamiliarMaster
            // reports that owner instead of itself.
            if (c.Player?.FamiliarMaster is { } owner) return owner;
            if (c.IsPC) return c;
            c = world.Get<Creature>(c.Master);
        }
        return null;
    }

    /// <summary>Players owning an attacker, target or assisting associate; distant bystanders
    /// do not receive damage feedback merely because an AI opened the attack.</summary>
    public static List<Creature> FeedbackPlayers(World world, GameObject target, params Creature?[] involved)
    {
        var result = new List<Creature>();
        foreach (var candidate in involved)
        {
            if (candidate is not { } raw) continue;
            // Owners are deduplicated, so one player gets one entry however many of its creatures
            // are involved.
            if (PlayerMaster(world, raw) is not { } owner || result.Contains(owner)) continue;
            // && binds tighter than ||, so the area and 40 m tests go together. They only matter
            // when the candidate is neither the owner nor player-controlled.
            if (ReferenceEquals(raw, owner) || raw.Player is not null
                || owner.Area is not null && ReferenceEquals(owner.Area, target.Area)
                && System.Numerics.Vector3.Distance(owner.Position, target.Position) <= 40f)
                result.Add(owner);
        }
        return result;
    }

    /// <summary>Attacker, defender and assisting owners of either side.</summary>
    public static List<Creature> AttackFeedbackPlayers(World world, Creature attacker, GameObject target) =>
        FeedbackPlayers(world, target, attacker, target as Creature);

    /// <summary>
    /// nth is 1-based and counts only associates of the given type, in AllAssociates order.
    /// </summary>
    public static Creature? Get(World world, Creature master, int type, int nth)
    {
        if (nth < 1) return null;
        foreach (var a in AllAssociates(world, master))
            if (a.AssociateType == type && --nth == 0) return a;
        return null;
    }

    public static int Count(World world, Creature master, int type) =>
        AllAssociates(world, master).Count(a => a.AssociateType == type);

    /// <summary>
    /// Unsummon and release match one associate type each. The party commands are henchman-only,
    /// and unknown commands are never offered.
    /// </summary>
    public static bool Offers(int type, int command) => command switch
    {
        CommandHealMaster or CommandFollowMaster or CommandGuardMaster or CommandStandGround
            or CommandAttackNearest => type != None,
        CommandUnsummonFamiliar => type == Familiar,
        CommandUnsummonCompanion => type == AnimalCompanion,
        CommandUnsummonSummoned => type == Summoned,
        CommandReleaseDomination => type == Dominated,
        CommandLeaveParty or CommandPickLock or CommandInventory or CommandDisarmTrap
            or CommandToggleCasting or CommandToggleStealth or CommandToggleSearch => type == Henchman,
        _ => false,
    };

    /// <summary>
    /// Under player party control with a commanding player set, command rights follow that player
    /// instead of the master.
    /// </summary>
    public static bool CommandableBy(World world, Creature player, Creature associate) =>
        world.PlayerPartyControl && associate.CommandingPlayer != GameObject.InvalidId
            ? ReferenceEquals(world.CommandingPlayer(associate), player)
            : associate.Master == player.Id;

    /// <summary>The command dispatch: unsummon and release commands act at once; every other
    /// offered command is issued to the associate.</summary>
    public static bool Command(World world, Creature master, Creature associate, int command)
    {
        if (ReferenceEquals(associate, master) || associate.IsDestroyed || !CommandableBy(world, master, associate)
            || master.IsDead) return false;
        // An associate whose recorded master no longer resolves takes no commands.
        if (world.Get<Creature>(associate.Master) is null || !Offers(associate.AssociateType, command)) return false;
        switch (command)
        {
            case CommandUnsummonFamiliar or CommandUnsummonCompanion or CommandUnsummonSummoned:
                // The command is recorded before Unsummon, which destroys the associate.
                associate.Society.LastAssociateCommand = command;
                Unsummon(world, master, associate);
                return true;
            case CommandReleaseDomination:
                associate.Society.LastAssociateCommand = command;
                ReleaseDomination(world, master, associate);
                return true;
        }
        IssueCommand(world, master, associate, command);
        return true;
    }

    /// <summary>Removes the master's summon effect for this associate; if the associate
    /// survives that, plays the unsummon visual, detaches it and destroys it.</summary>
    public static void Unsummon(World world, Creature master, Creature associate)
    {
        var effects = world.System<EffectSystem>();
        var constants = EffectConstants.Of(world);
        // Removing the master's summon effect may itself destroy the associate. In that case no
        // visual or second destroy follows.
        if (master.Effects.FirstOrDefault(e => e.Type == constants.SummonCreature
                && e.SummonedObject == associate.Id) is { } summon)
        {
            effects.Remove(master, summon);
            if (associate.IsDestroyed) return;
        }
        world.Output?.Notify("vfx", associate, new
        {
            Vfx = constants["VFX_IMP_UNSUMMON"], Miss = false, Scale = 1f,
            Translate = new float[3], Rotate = new float[3], Delay = 0f, Duration = 0L
        }, null);
        // Remove returns false when the associate is already detached. It is destroyed either way.
        Remove(world, master, associate);
        world.Destroy(associate);
    }

    /// <summary>Removes the domination effects and then the association.</summary>
    public static void ReleaseDomination(World world, Creature master, Creature associate)
    {
        var constants = EffectConstants.Of(world);
        int dominated = constants["EFFECT_TYPE_DOMINATED"],
            cutscene = constants["EFFECT_TYPE_CUTSCENE_DOMINATED"];
        world.System<EffectSystem>().RemoveWhere(associate, e => e.Type == dominated || e.Type == cutscene, false);
        // Removing the effects can already end the association, so only a still-attached associate
        // is ended here.
        if (associate.Master == master.Id) EndDomination(world, master, associate);
    }

    /// <summary>Effect removal on the associate side of a domination: Remove when the
    /// ownership cascade has not already removed the ownership set.</summary>
    public static void EndDomination(World world, Creature master, Creature associate)
    {
        // A false Remove means the association already ended, so the master gets the message only
        // once.
        if (!Remove(world, master, associate)) return;
        if (master.IsPC)
        {
            string monster = associate.Name.Resolve(world.Resources.Talk, 0);
            world.Output?.SendMessage(master,
                world.Resources.TlkString(61909u).Replace("<CUSTOM0>", monster));
        }
    }

    /// <summary>A chosen command: remembered on the associate and, when the associate listens
    /// for associate patterns, delivered to its dialogue script with the master as speaker.</summary>
    public static void IssueCommand(World world, Creature master, Creature associate, int command)
    {
        // Recorded even when the associate does not listen for associate patterns.
        associate.Society.LastAssociateCommand = command;
        if (!associate.Society.AssociatePatterns) return;
        var ctx = new EventContext().Set("Speaker", master.Id)
            .Set("ListenPatternNumber", command).Set("EventScriptType", 5007);
        // Queued with a zero delay instead of run inline, so the dialogue script runs after the
        // command returns.
        world.After(0, () => world.RunEvent(associate, "ScriptDialogue", ctx), true);
    }
}
