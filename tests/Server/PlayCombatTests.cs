/*
 * Checks combat and its rules. It covers attacking the rat until it dies and the kill gives
 * experience, and the damage each kind of effect on the guard takes off a blow. It also covers
 * immunities that refuse effects, death with the respawn panel, and resting that waits for no
 * hostile to be near. Json, Field, Tagged and Ask come from PlayInventoryTests through the static
 * using. The effect and damage cases run straight against the loaded world in the server's setUp
 * callback. The others go through a joined player and, for kills, a Dungeon Master.
 */
using System.Text.Json;
using WelleDex.Game;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting;
using WelleDex.Net;
using static WelleDex.Tests.Server.PlayInventoryTests;

namespace WelleDex.Tests.Server;

public class PlayCombatTests
{
    /// <summary>The next HUD of the player's own creature that <paramref name="match"/> takes.</summary>
    static JsonElement Hud(Player player, Func<JsonElement, bool> match) => Json(player.Next(MessageType.Notify,
        NotifyMessage.Read, n => n.Kind == "hud" && match(Json(n).Field("self")))).Field("self");

    [Theory]
    [InlineData("the radial menu's Attack")]
    [InlineData("a click on the hostile rat")]
    public void AttackingTheRatFightsRoundsUntilItDiesAndTheKillGivesExperience(string how)
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        uint self = player.Enter();
        uint rat = Tagged(player, "rat");

        if (how.StartsWith("a click")) player.Send(new ActionRequestMessage { Action = ActionKind.Use, Target = rat }.Write());
        else Ask(player, "attack", new { target = rat });

        // Swings land round after round until one kills the rat.
        var blows = new List<JsonElement>();
        // On the first pass the list is empty, so at least one blow is read; the loop keeps only
        // this player's finished attacks and stops at the first one that killed.
        while (blows.Count == 0 || !blows[^1].Field("killed").GetBoolean())
            blows.Add(Json(player.Next(MessageType.Notify, NotifyMessage.Read, n => n.Kind is "attack" or "attack-impact"
                && Json(n) is var a && a.Field("attacker").GetUInt32() == self && !a.Field("pending").GetBoolean())));
        Assert.All(blows, b => Assert.Equal(rat, b.Field("target").GetUInt32()));
        // The killing blow must be a hit with damage above 0; the kill is then worth 300
        // experience and a chat line.
        Assert.True(blows[^1].Field("hit").GetBoolean() && blows[^1].Field("damage").GetInt32() > 0);
        Assert.Equal(300, Json(player.Notice("xp-changed")).Field("xp").GetInt32());
        player.Chat(c => c.Text == "Tamsin killed Rat");
    }

    /// <summary>Runs <paramref name="check"/> on the stand-in's world as loaded, before any player joins.</summary>
    static void OnTheStandIn(Action<World, Creature> check)
    {
        // The check runs inside setUp, on the world as loaded before anyone joins, and the server
        // is disposed as soon as it returns.
        using var server = new StandInServer(setUp: game => check(game.World,
            game.World.AllObjects.OfType<Creature>().Single(c => c.Tag == "guard")));
    }

    static Effect NewEffect(World world, string type, params int[] ints)
    {
        // The type is looked up by name with the "EFFECT_TYPE_" prefix, every effect is given the
        // Magical subtype, and the integer arguments are copied into Ints from index 0.
        var effect = new Effect { Type = EffectConstants.Of(world)["EFFECT_TYPE_" + type], SubType = EffectConstants.Of(world).Magical };
        ints.CopyTo(effect.Ints, 0);
        return effect;
    }

    /// <summary>
    /// Serves both as the damage-type key in the blow below and as the first integer of the
    /// immunity and resistance effects.
    /// </summary>
    const int Bludgeoning = 1;

    /// <summary>
    /// Every row sends a blow of 8 bludgeoning. With no effect all 8 land; 50 percent immunity
    /// leaves 4; resistance of 3 leaves 5; reduction with 5 and 1 leaves 3 at power 0; at power 1
    /// the full 8 land.
    /// </summary>
    [Theory]
    [InlineData("", 0, 0, 0, 8)]
    [InlineData("DAMAGE_IMMUNITY_INCREASE", Bludgeoning, 50, 0, 4)]
    [InlineData("DAMAGE_RESISTANCE", Bludgeoning, 3, 0, 5)]
    [InlineData("DAMAGE_REDUCTION", 5, 1, 0, 3)]
    [InlineData("DAMAGE_REDUCTION", 5, 1, 1, 8)]
    public void AnEffectOnTheGuardTakesItsShareOfABlow(string type, int first, int second, int power, int dealt)
    {
        OnTheStandIn((world, guard) =>
        {
            if (type.Length > 0)
                world.System<EffectSystem>().Apply(NewEffect(world, type, first, second), EffectConstants.Of(world).Permanent, guard, 0);
            // Consume is false, and the returned damage by type is summed to compare with the
            // row's figure.
            var taken = HitPoints.Defend(world, guard, GameObject.InvalidId, new Dictionary<int, int> { [Bludgeoning] = 8 }, power,
                ignoreReductions: false, ranged: false, unresisted: null, breakdown: null, consume: false);
            Assert.Equal(dealt, taken.Values.Sum());
        });
    }

    [Theory]
    [InlineData("ENTANGLE", "ENTANGLE", false)]
    [InlineData("MIND_SPELLS", "SLEEP", false)]
    [InlineData("POISON", "ENTANGLE", true)]
    public void AnImmunityOnTheGuardRefusesTheEffectsItCovers(string immunity, string effect, bool lands)
    {
        // The first row refuses entangle outright, the second refuses sleep through mind spells,
        // and the third shows that poison immunity lets entangle land.
        OnTheStandIn((world, guard) =>
        {
            var k = EffectConstants.Of(world);
            var effects = world.System<EffectSystem>();
            effects.Apply(NewEffect(world, "IMMUNITY", k["IMMUNITY_TYPE_" + immunity]), k.Permanent, guard, 0);

            effects.Apply(NewEffect(world, effect), k.Temporary, guard, 30);

            Assert.Equal(lands, guard.Effects.Any(e => e.Type == k["EFFECT_TYPE_" + effect]));
        });
    }

    /// <summary>A Dungeon Master kills the player, who respawns from the death panel with 1 hit point.</summary>
    static void DieAndRespawn(Player dm, Player player, uint self)
    {
        // A Dungeon Master kill brings up the death panel with respawn offered, and a HUD marked
        // dead follows. The respawn request then brings a HUD that is no longer dead, at 1 hit
        // point.
        Ask(dm, "dm-action", new { action = "kill", target = self });
        Assert.True(Json(player.Notice("gui-death")).Field("respawn").GetBoolean());
        Hud(player, h => h.Field("dead").GetBoolean());
        player.Request("respawn");
        Assert.Equal(1, Hud(player, h => !h.Field("dead").GetBoolean()).Field("hp").GetInt32());
    }

    [Fact]
    public void APlayerKilledIsOfferedTheDeathPanelAndRespawnsWithOneHitPoint()
    {
        using var server = new StandInServer("--dm-password master");
        using var dm = server.Join("Gamemaster", dm: true, dmPassword: "master");
        using var player = server.Join("Tamsin");
        dm.Enter();
        uint self = player.Enter();

        DieAndRespawn(dm, player, self);

        // The panel is gone, and with it the respawn: a second one changes nothing.
        player.Request("respawn");
        Assert.Null(player.TryNext(MessageType.Notify, NotifyMessage.Read, n => n.Kind == "hud" && Json(n).Field("self").Field("hp").GetInt32() != 1));
    }

    /// <summary>Waits for the priest's spellbook to show Spark in her first level-0 slot, <paramref name="ready"/> or not.</summary>
    static void Spark(Player priest, bool ready)
    {
        priest.Request("spellbook");
        // Looks in the first class's first level for its first slot, which must hold spell 0 in
        // the wanted ready state.
        priest.Next(MessageType.Notify, NotifyMessage.Read, n => n.Kind == "spellbook"
            && Json(n).Field("classes")[0].Field("levels")[0].Field("slots")[0] is var slot
            && slot.Field("spell").GetInt32() == 0 && slot.Field("ready").GetBoolean() == ready);
    }

    [Fact]
    public void RestIsRefusedWithTheRatNearAndOnceItIsDeadRestoresTheHitPointsAndTheSpells()
    {
        using var server = new StandInServer("--vault Server --character-selection --dm-password master");
        using var dm = server.Join("Gamemaster", dm: true, dmPassword: "master");
        using var priest = PlayProgressionTests.Create(server, "Tamsin", PlayProgressionTests.Bea);
        dm.Enter();
        uint self = priest.Enter();
        // Memorizes spell 0 into class 10's first level-0 slot; it shows as not ready until a
        // rest.
        Ask(priest, "spell-memorize", new { @class = 10, level = 0, slot = 0, spell = 0 });
        Spark(priest, ready: false);
        // The respawn leaves the priest at 1 hit point, so the rest has something to restore.
        DieAndRespawn(dm, priest, self);

        priest.Request("rest");
        // While the rat lives, a rest request gets no "rest" notice at all.
        Assert.Null(priest.TryNext(MessageType.Notify, NotifyMessage.Read, n => n.Kind == "rest"));

        uint rat = Tagged(priest, "rat");
        Ask(dm, "dm-action", new { action = "kill", target = rat });
        // Waits until the priest sees the rat flagged dead before asking to rest again.
        priest.Next(MessageType.Update, UpdateMessage.Read, u => u.ObjectId == rat && u.Flags.HasFlag(ObjectFlags.Dead));
        priest.Request("rest");
        Assert.Equal("started", Json(priest.Notice("rest")).Field("state").GetString());
        Assert.Equal("finished", Json(priest.Notice("rest")).Field("state").GetString());
        // The rest sends "started" and then "finished"; afterwards hit points equal the maximum
        // and the slot is ready.
        var rested = Hud(priest, h => h.Field("hp").GetInt32() > 1);
        Assert.Equal(rested.Field("maxHp").GetInt32(), rested.Field("hp").GetInt32());
        Spark(priest, ready: true);
    }
}
