/*
 * Turns three client requests into queued player actions: casting a spell, counterspelling and
 * resting. Each handler checks its input, the world and the player's area and action queue, and
 * silently drops any request that fails a check.
 */
using WelleDex.Game.Objects;
using WelleDex.Game.Spells;

namespace WelleDex.Game.Requests
{
    internal static class SpellRequests
    {
        [ClientRequest("cast-spell")]
        private static void CastSpell(Request r)
        {
            int spell = r.Int("spell", -1);
            // The spell id must be in the spell table. The caster must also be in an area, because
            // a position target later reads r.Player.Area.Id.
            if (!SpellTable.Exists(r.World, spell) || r.Player.Area == null) return;
            var order = new CastSpellAction
            {
                Spell = spell,
                MetaMagic = r.Int("meta", 0xFF),
                Class = r.Int("class", -1),
                DomainLevel = r.Int("domain", 0),
                Spontaneous = r.Bool("spontaneous"),
                FromPlayer = true,
                FormAbility = r.Bool("form"),
            };
            // a cast that doesn't name its domain level gets it inferred, unless it's spontaneous
            if (!r.Element("domain").HasValue && !order.Spontaneous)
                order.DomainLevel = WelleDex.Game.Spells.SpellSlots.InferDomainLevel(r.World, r.Player, spell, order.MetaMagic, order.Class, true);
            // The target is chosen in a fixed order: an explicit object id first, then a "pos"
            // location, and otherwise the caster itself.
            var target = r.World.Get(r.Id("target"));
            if (target != null)
            {
                // an item is a target in the caster's own inventory or in the caster's area
                if (target is Item it && (it.Area == null ? !r.Owns(it) : it.Area != r.Player.Area)) return;
                // A target that isn't an item must share the caster's area.
                if (!(target is Item) && target.Area != r.Player.Area) return;
                order.Target = target.Id;
            }
            else if (r.Element("pos").HasValue) order.TargetLocation = new Location(r.Player.Area.Id, r.Vec("pos"), 0);
            else order.Target = r.Player.Id;
            // The order is enqueued only when Queued accepts it for this world and player;
            // otherwise the request does nothing.
            if (order.Queued(r.World, r.Player)) ActionQueues.EnqueuePlayerTask(r.World, r.Player, order);
        }

        [ClientRequest("counterspell")]
        private static void Counterspell(Request r)
        {
            // When the queue refuses new actions, the target stays null, so the request ends the
            // same way as an unknown or out-of-area target.
            var target = ActionQueues.Accepts(r.Player) ? r.World.Get<Creature>(r.Id("target")) : null;
            if (target == null || target.Area != r.Player.Area) return;
            // the counter replaces whatever was queued
            ActionQueues.Clear(r.World, r.Player);
            r.Player.Actions.Add(new CounterSpellAction { Target = target.Id });
        }

        [ClientRequest("rest")]
        private static void Rest(Request r)
        {
            // Resting needs an accepting queue and a player who isn't dying. Clearing the queue
            // first makes the rest the only pending action.
            if (!ActionQueues.Accepts(r.Player) || r.Player.IsDying) return;
            ActionQueues.Clear(r.World, r.Player);
            r.Player.Actions.Add(new RestAction());
        }
    }
}
