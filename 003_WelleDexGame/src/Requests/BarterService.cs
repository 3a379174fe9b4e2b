/*
 * Runs PC-to-PC trading as server-held state. Ask records a pending prompt in _asked, and an
 * accepted Answer turns it into a Session stored under both players' ids. Offer, Withdraw and
 * SetGold edit one side and clear both accepts. Lock freezes a side, and Accept completes the
 * trade once both sides have locked and accepted. Complete re-checks every offered item and the
 * gold, then End closes the session before goods and coin move both ways. Step, run each tick,
 * lapses stale prompts, cancels broken sessions and prunes items that can no longer be offered,
 * and every state change is pushed to both clients through Publish.
 */
using System.Numerics;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Inventory;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Objects;

namespace WelleDex.Game.Requests;

/// <summary>
/// PC-to-PC barter: the server holds BOTH sides' offers. Offered goods stay with their
/// owners until both sides have locked and accepted; NWNX_ON_BARTER_START,
/// NWNX_ON_BARTER_ADD_ITEM and NWNX_ON_BARTER_END bracket the session, and completion
/// transfers through InventorySystem, so item events fire like any other handoff.
/// </summary>
public sealed class BarterService : IWorldSystem
{
    /// <summary>
    /// One player's half of a session. Items keeps offer order, which End uses to number the event
    /// fields, and Stacks records each stack size at offer time so Offerable can notice a later
    /// split or use.
    /// </summary>
    public sealed class Side
    {
        public required Creature Player;
        public readonly List<uint> Items = [];
        public readonly Dictionary<uint, int> Stacks = []; // stack size offered, for partial withdrawals
        public int Gold;
        public bool Offered;
        public bool Accepted;
        /// <summary>
        /// Position seen on the previous Step. It starts as the zero vector, so on the first Step a
        /// player not at the origin counts as moved and the distance check runs.
        /// </summary>
        public Vector3 LastPosition;
    }

    /// <summary>
    /// A is the player who asked and B the one who answered; the same instance sits in _sessions
    /// under both ids.
    /// </summary>
    public sealed class Session
    {
        public required Side A;
        public required Side B;
        /// <summary>
        /// Both compare by reference against A only, so any creature that is not A resolves to B;
        /// callers pass a player already found through SessionOf.
        /// </summary>
        public Side Of(Creature c) => ReferenceEquals(A.Player, c) ? A : B;
        public Side Other(Creature c) => ReferenceEquals(A.Player, c) ? B : A;
    }

    /// <summary>
    /// Enforced only on a Step in which either player moved.
    /// </summary>
    public const float MaxDistance = 10;

    private readonly World _world;
    /// <summary>
    /// Keyed by each participant's id, so every session appears twice; Step uses Distinct to visit
    /// each once.
    /// </summary>
    private readonly Dictionary<uint, Session> _sessions = [];
    /// <summary>Who asked whom (target id -> initiator id) until answered or cancelled.</summary>
    private readonly Dictionary<uint, uint> _asked = [];

    public BarterService(World world)
    {
        _world = world;
    }

    public Session? SessionOf(Creature pc) => _sessions.GetValueOrDefault(pc.Id);

    private string Tlk(uint strref) => _world.Resources.TlkString(strref);
    private string Name(Creature c) => c.DisplayName(_world.Resources.Talk);

    private void Say(Creature pc, string text)
    {
        _world.Output?.SendMessage(pc, text);
    }

    /// <summary>
    /// A player is busy with an open session, a prompt either sent or received, a conversation, or
    /// an inventory session.
    /// </summary>
    private bool Busy(Creature pc) =>
        _sessions.ContainsKey(pc.Id) || _asked.ContainsKey(pc.Id) || _asked.ContainsValue(pc.Id)
        || _world.System<Conversations.ConversationService>().SessionOf(pc) != null
        || _world.Inventory.SessionOf(pc) != null; // a banking screen is open on it

    /// <summary>
    /// Checks run in order and each refusal messages only the asker. A null target or asking
    /// oneself fails silently.
    /// </summary>
    public bool Ask(Creature from, Creature? to)
    {
        var tlk = _world.Resources.TlkString;
        if (from.FamiliarController != null) { Say(from, tlk(63821)); return false; }
        if (to is not { IsPC: true, IsDead: false, IsDestroyed: false } || ReferenceEquals(to, from) || to.Area != from.Area)
        {
            if (to != null && !ReferenceEquals(to, from)) Say(from, tlk(6794).Replace("<FirstName>", Name(to)));
            return false;
        }
        if (Busy(from)) { Say(from, tlk(6796)); return false; }
        if (Busy(to)) { Say(from, tlk(6795).Replace("<FirstName>", Name(to))); return false; }

        // Keyed by the target so Answer and Cancel can find the prompt from the answering player.
        // Busy(to) has already ruled out an existing entry, so nothing is overwritten.
        _asked[to.Id] = from.Id;
        _world.Output?.Notify("barter-prompt", from, new
        {
            from = from.Id,
            fromName = Name(from),
            text = tlk(6836).Replace("<FullName>", Name(from)), // "%s would like to trade."
        }, to);
        return true;
    }

    public void Answer(Creature to, uint fromId, bool accept)
    {
        // An answer naming anyone but the pending initiator is ignored. A matching answer consumes
        // the prompt even if the initiator has since gone.
        if (!_asked.TryGetValue(to.Id, out var who) || who != fromId) return;
        _asked.Remove(to.Id);
        var from = _world.Get<Creature>(fromId);
        if (from is not { IsDestroyed: false } || from.Area != to.Area || _sessions.ContainsKey(from.Id)) return;
        if (!accept)
        {
            Say(from, Tlk(6797).Replace("<FirstName>", Name(to))); // "%s rejects your barter request."
            return;
        }
        // START halts before the screen opens.
        var start = NwnxEvent.Begin(_world, "NWNX_ON_BARTER_START", from)?.Add("BARTER_TARGET", to);
        // A halted START still gets its After call, and no session is created.
        if (start?.Before() == true) { start.After(); return; }
        // Disposed when Answer returns, after the session is registered and published.
        using var end = new NwnxEvent.AfterScope(start);
        var session = new Session { A = new Side { Player = from }, B = new Side { Player = to } };
        _sessions[from.Id] = session;
        _sessions[to.Id] = session;
        Publish(session);
    }

    public bool Offer(Creature pc, Item item)
    {
        var session = SessionOf(pc);
        var side = session?.Of(pc);
        // Refused once the side has locked, for untradeable items, and for an item already
        // offered.
        if (session == null || side is not { Offered: false } || !Tradeable(pc, item) || side.Items.Contains(item.Id)) return false;
        // ADD_ITEM halts before the item joins the offer.
        var add = NwnxEvent.Begin(_world, "NWNX_ON_BARTER_ADD_ITEM", pc)?
            .Add("ITEM", item).Add("BARTER_TARGET", session.Other(pc).Player);
        if (add?.Before() == true) { add.After(); return false; }
        using var addScope = new NwnxEvent.AfterScope(add);
        side.Items.Add(item.Id);
        // If the stack later changes size, Offerable fails and Step drops the item.
        side.Stacks[item.Id] = item.StackSize;
        Changed(session);
        return true;
    }

    public bool Withdraw(Creature pc, uint item)
    {
        var session = SessionOf(pc);
        var side = session?.Of(pc);
        // Takes an id rather than an object, so an item that no longer exists can still be
        // withdrawn.
        if (session == null || side is not { Offered: false } || !side.Items.Remove(item)) return false;
        side.Stacks.Remove(item);
        Changed(session);
        return true;
    }

    public bool SetGold(Creature pc, int gold)
    {
        var session = SessionOf(pc);
        var side = session?.Of(pc);
        if (session == null || side is not { Offered: false }) return false;
        // Clamped to 0 through current gold. For example, 500 requested with 120 held offers 120.
        // Complete checks again because gold can fall afterwards.
        side.Gold = Math.Clamp(gold, 0, pc.Gold);
        Changed(session);
        return true;
    }

    public void Lock(Creature pc)
    {
        var session = SessionOf(pc);
        // Locking is one-way here; only a shortfall in Complete clears Offered. It publishes
        // rather than calling Changed, so existing accepts stay.
        if (session == null || session.Of(pc).Offered) return;
        session.Of(pc).Offered = true;
        Publish(session);
    }

    public void Accept(Creature pc)
    {
        var session = SessionOf(pc);
        if (session == null || !session.A.Offered || !session.B.Offered) return; // whole-offer gate
        session.Of(pc).Accepted = true;
        // The second accept runs Complete; the first only publishes.
        if (session.A.Accepted && session.B.Accepted) Complete(session);
        else Publish(session);
    }

    /// <summary>Drag-away, death, unmount: cancels the open session, if any.</summary>
    public void Interrupt(Creature pc)
    {
        var session = SessionOf(pc);
        if (session != null) End(session, true);
    }

    public void Cancel(Creature pc)
    {
        // A target with a pending prompt declines it silently. Otherwise the player's outgoing
        // prompts are dropped and any session ends as cancelled.
        if (_asked.Remove(pc.Id)) return; // declining a prompt
        foreach (var p in _asked.Where(p => p.Value == pc.Id).Select(p => p.Key).ToList()) _asked.Remove(p);
        var session = SessionOf(pc);
        if (session != null) End(session, true);
    }

    /// <summary>
    /// The item must be owned and held by the player, not in an equipment slot, not cursed, and
    /// droppable.
    /// </summary>
    private bool Tradeable(Creature pc, Item item) => !item.IsDestroyed
        && ReferenceEquals(_world.Inventory.Owner(item), pc)
        && ReferenceEquals(_world.Inventory.Holder(item), pc)
        && InventorySystem.SlotOf(pc, item) < 0 // not worn or wielded: take it off first
        && !item.Cursed && item.Droppable;

    /// <summary>Still exists, still with its owner, still entirely there — a stack
    /// split or consumed line withdraws itself at gate time.</summary>
    private bool Offerable(Side side, uint id)
    {
        var item = _world.Get<Item>(id);
        // For example, 20 arrows offered and 5 then used leaves 15, which differs from the
        // recorded 20, so the line drops out.
        return item != null && Tradeable(side.Player, item) && side.Stacks.GetValueOrDefault(id) == item.StackSize;
    }

    /// <summary>A changed offer withdraws both accepts: each side proves the deal they
    /// see is still the deal.</summary>
    private void Changed(Session s)
    {
        s.A.Accepted = s.B.Accepted = false;
        Publish(s);
    }

    private void Complete(Session s)
    {
        // Every side is checked before anything moves. The first side found short unlocks both
        // sides and clears accepts, so both must lock and accept again.
        foreach (var side in new[] { s.A, s.B }) // gate for coin and goods: a side gone short withdraws the offer
        {
            var short_ = side.Gold > side.Player.Gold;
            foreach (var id in side.Items.ToList())
                if (!Offerable(side, id)) { side.Items.Remove(id); short_ = true; }
            if (short_) { s.A.Offered = s.B.Offered = false; Changed(s); return; }
        }
        // End runs first, so the END event reports the agreed item lists and both screens close
        // before ownership changes.
        End(s, false);
        foreach (var (from, to) in new[] { (s.A, s.B), (s.B, s.A) })
        {
            // MoveTo returning null means the move failed; unless the item was refused, it is
            // dropped at the recipient's position instead.
            foreach (var id in from.Items)
                if (_world.Get<Item>(id) is { } item
                    && _world.Inventory.MoveTo(item, to.Player, from.Player, true,
                            from.Player) == null
                    && !_world.Inventory.Refused(item)) // no room: the goods still change hands
                    _world.Inventory.Drop(item, new Location(to.Player.Area!.Id, to.Player.Position, to.Player.Facing));
            if (from.Gold > 0)
            {
                // Debit first, then credit, each side messaged with the amount.
                _world.Inventory.AddGold(from.Player, -from.Gold);
                _world.Inventory.AddGold(to.Player, from.Gold);
                Say(from.Player, _world.TlkStringOverridden(62490).Replace("<CUSTOM0>", from.Gold.ToString()));
                Say(to.Player, _world.TlkStringOverridden(62489).Replace("<CUSTOM0>", from.Gold.ToString()));
            }
        }
    }

    private void End(Session s, bool cancelled)
    {
        // Initiator is A and target is B. The complete flag is the inverse of cancelled.
        var end = NwnxEvent.Begin(_world, "NWNX_ON_BARTER_END", s.A.Player)?
            .Add("BARTER_TARGET", s.B.Player)
            .Add("BARTER_COMPLETE", !cancelled);
        if (end != null)
        {
            // Counts and per-item ids exist on the event only while Before runs, and are removed
            // once it returns.
            end.Add("BARTER_INITIATOR_ITEM_COUNT", s.A.Items.Count).Add("BARTER_TARGET_ITEM_COUNT", s.B.Items.Count);
            for (var i = 0; i < s.A.Items.Count; i++) end.AddObject($"BARTER_INITIATOR_ITEM_{i}", s.A.Items[i]);
            for (var i = 0; i < s.B.Items.Count; i++) end.AddObject($"BARTER_TARGET_ITEM_{i}", s.B.Items[i]);
            end.Before();
            end.Remove("BARTER_INITIATOR_ITEM_COUNT").Remove("BARTER_TARGET_ITEM_COUNT");
            for (var i = 0; i < s.A.Items.Count; i++) end.Remove($"BARTER_INITIATOR_ITEM_{i}");
            for (var i = 0; i < s.B.Items.Count; i++) end.Remove($"BARTER_TARGET_ITEM_{i}");
        }
        // Disposed at method exit, after sessions are removed and the close notices sent.
        using var scope = new NwnxEvent.AfterScope(end);
        _sessions.Remove(s.A.Player.Id);
        _sessions.Remove(s.B.Player.Id);
        foreach (var pc in new[] { s.A.Player, s.B.Player })
        {
            // Destroyed players get no close notice or message.
            if (pc.IsDestroyed) continue;
            _world.Output?.Notify("barter-close", pc, new { cancelled }, pc);
            if (cancelled) Say(pc, Tlk(66221)); // "Barter cancelled."
        }
    }

    private void Publish(Session s)
    {
        // Each player gets a view built for themselves.
        foreach (var pc in new[] { s.A.Player, s.B.Player })
            if (!pc.IsDestroyed) _world.Output?.Notify("barter-state", pc, View(s, pc), pc);
    }

    /// <summary>
    /// Builds mine and theirs relative to the viewer and passes the viewer to Icon and ItemInfo.
    /// Items that no longer exist are skipped.
    /// </summary>
    private object View(Session s, Creature pc)
    {
        var inv = _world.Inventory;
        TalkTable talk = _world.Resources.Talk;

        /// One person's offer: name, portrait, gold, state and the items as the viewer sees them.
        object Describe(Side side) => new
        {
            player = side.Player.Id,
            name = Name(side.Player),
            portrait = Portraits.ResRef(_world, side.Player),
            gold = side.Gold,
            offered = side.Offered,
            accepted = side.Accepted,
            items = side.Items.Select(id => _world.Get<Item>(id)).Where(i => i != null).Select(i => new
            {
                id = i!.Id,
                name = i.Name.Resolve(talk),
                baseItem = i.BaseItem,
                stack = i.StackSize,
                icon = inv.Icon(i, pc),
                identified = i.Identified,
                info = inv.ItemInfo(i, pc),
            }).ToArray(),
        };

        return new
        {
            mine = Describe(s.Of(pc)),
            theirs = Describe(s.Other(pc)),
        };
    }

    public void Step(float dt)
    {
        // Each key is the target id and each value the initiator. A prompt lapses when either
        // party is destroyed or their areas differ.
        foreach (var (from, to) in _asked.ToList()) // a prompt whose parties are gone or apart lapses
        {
            var a = _world.Get<Creature>(from);
            var b = _world.Get<Creature>(to);
            if (a is not { IsDestroyed: false } || b is not { IsDestroyed: false } || a.Area != b.Area) _asked.Remove(from);
        }
        // Distinct because each session is stored under two ids; ToList because End removes
        // entries.
        foreach (var s in _sessions.Values.Distinct().ToList())
        {
            var a = s.A.Player;
            var b = s.B.Player;
            var moved = a.Position != s.A.LastPosition || b.Position != s.B.LastPosition;
            s.A.LastPosition = a.Position;
            s.B.LastPosition = b.Position;
            // Death, destruction, a missing area or different areas cancel at once. Distance
            // cancels only after movement beyond MaxDistance.
            if (a.IsDestroyed || b.IsDestroyed || a.IsDead || b.IsDead || a.Area == null || a.Area != b.Area
                || (moved && Vector3.Distance(a.Position, b.Position) > MaxDistance))
            {
                End(s, true);
                continue;
            }
            var changed = false;
            // Any removal clears both accepts through Changed, but leaves Offered set.
            foreach (var side in new[] { s.A, s.B }) // later stack splits or consumed items drop out of the offer
                changed |= side.Items.RemoveAll(id => !Offerable(side, id)) > 0;
            if (changed) Changed(s);
        }
    }

    /// <summary>
    /// Each handler below acts for the requesting player and delegates to the single BarterService.
    /// </summary>
    [ClientRequest("barter-request")]
    private static void Request(Request r) => r.World.System<BarterService>().Ask(r.Player, r.Obj<Creature>("target"));

    /// <summary>
    /// from is the initiator's id and must match the pending prompt.
    /// </summary>
    [ClientRequest("barter-answer")]
    private static void AnswerRequest(Request r) => r.World.System<BarterService>().Answer(r.Player, r.Id("from"), r.Bool("accept"));

    [ClientRequest("barter-offer")]
    private static void OfferRequest(Request r)
    {
        var item = r.Obj<Item>("item");
        // An unknown or missing item is ignored.
        if (item != null) r.World.System<BarterService>().Offer(r.Player, item);
    }

    [ClientRequest("barter-withdraw")]
    private static void WithdrawRequest(Request r) => r.World.System<BarterService>().Withdraw(r.Player, r.Id("item"));

    [ClientRequest("barter-gold")]
    private static void GoldRequest(Request r) => r.World.System<BarterService>().SetGold(r.Player, r.Int("amount", 0));

    [ClientRequest("barter-lock")]
    private static void LockRequest(Request r) => r.World.System<BarterService>().Lock(r.Player);

    [ClientRequest("barter-accept")]
    private static void AcceptRequest(Request r) => r.World.System<BarterService>().Accept(r.Player);

    [ClientRequest("barter-cancel")]
    private static void CancelRequest(Request r) => r.World.System<BarterService>().Cancel(r.Player);
}
