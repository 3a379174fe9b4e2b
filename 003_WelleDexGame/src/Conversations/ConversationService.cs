/*
 * Runs branching dialogs between a player character and an object, keeping one session per PC id.
 * Start loads and caches the dialog file, picks the first start link whose condition passes, and
 * either speaks that line once or shows it with its passing replies. Choose then runs the picked
 * reply and moves to the next entry until End runs the end or abort script and sends a closing
 * view. Step, called each tick, stops sessions whose partners part and keeps the turned facings
 * that ShownFacing reports and that End commits. Condition and action scripts read the current
 * node through the keys NodeContext sets.
 */
using System.Numerics;
using WelleDex.Content;
using WelleDex.Game.Nwnx.Plugins;
using WelleDex.Game.Objects;
using WelleDex.Aurora.Resources;
using WelleDex.Game.Scripting;
using WelleDex.Game.Players;
using WelleDex.Game.Requests;
using WelleDex.Game.Society;
using WelleDex.Aurora.Formats;

namespace WelleDex.Game.Conversations;

public sealed class ConversationService : IWorldSystem
{
    /// <summary>
    /// Source of objects, scripts, resources, output and change marking for every method below.
    /// </summary>
    private readonly World _world;
    // a looping line animation plays until the next line or the end of the conversation stops it
    private const float Hold = 1e6f;
    /// <summary>
    /// Step stops a session once owner and PC are this far apart or more; an owner talking to
    /// itself is exempt.
    /// </summary>
    public const float MaxDistance = 10.0f;
    /// <summary>
    /// Talk table reference that Refuses sends to a PC asker when the target is in combat.
    /// </summary>
    public const uint BusyMessage = 6625;
    /// <summary>
    /// Talk table reference that Refuses sends to a PC target when a non-PC asker is refused.
    /// </summary>
    public const uint TooExcitedMessage = 63229;
    /// <summary>
    /// Live sessions keyed by the PC's id, so a PC is in at most one conversation; Start stops the
    /// old one first.
    /// </summary>
    private readonly Dictionary<uint, ConversationSession> _byPc = new();
    /// <summary>
    /// Sessions whose end or abort script is running; they are already out of _byPc, and this list
    /// keeps IsInConversation true for them.
    /// </summary>
    private readonly List<ConversationSession> _ending = [];
    // objects turned toward their partner: the bearing shown, and the facing and position they had
    // when turned -- once they turn or walk off on their own the turn is dropped
    private readonly Dictionary<uint, (float Bearing, float Facing, Vector3 Position)> _turned = new();
    /// <summary>
    /// Makes a turn real: the shown bearing becomes the object's actual Facing, and the entry is
    /// dropped so ShownFacing no longer reports it.
    /// </summary>
    private void Commit(GameObject o)
    {
        if (!_turned.Remove(o.Id, out var turn)) return;
        o.Facing = turn.Bearing;
        _world.MarkChanged(o);
    }
    /// <summary>
    /// Ends the conversation the object owns, or the one it takes part in as PC, as aborted.
    /// </summary>
    public void Abort(GameObject o)
    {
        var s = SessionWith(o);
        if (s != null) End(s.Pc, aborted: true);
    }
    public void Step(float dt)
    {
        // The list copy is needed because End and Stop remove from _byPc during the loop. A
        // destroyed owner ends without any script; a gone, distant or elsewhere PC goes through
        // Stop, which counts as a normal end at the last line.
        foreach (var s in _byPc.Values.ToList())
        {
            if (s.Owner.IsDestroyed) End(s.Pc, aborted: true, runScript: false);
            else if (s.Pc.IsDestroyed || s.Owner.Area != s.Pc.Area
                || s.Owner != s.Pc && Vector3.Distance(s.Owner.Position, s.Pc.Position) >= MaxDistance)
                Stop(s.Pc);
        }
        if (_turned.Count > 0)
        {
            foreach (var (id, turn) in _turned.ToList())
            {
                var o = _world.Get(id);
                if (o == null || o.IsDestroyed)
                {
                    _turned.Remove(id);
                    continue;
                }
                // The turn is dropped when the object changed its facing, or moved more than 0.1
                // units (0.01 squared) unless it is a creature PersonalSpace reports idle, which
                // keeps its turn.
                if (o.Facing != turn.Facing
                    || Vector3.DistanceSquared(o.Position, turn.Position) > 0.01f && (o is not Creature c || !PersonalSpace.IsIdle(c)))
                {
                    _turned.Remove(id);
                    _world.MarkChanged(o);
                }
            }
        }
        // owners still turned keep facing their partner, once per owner
        HashSet<uint>? seen = null;
        // An owner talking with several PCs is turned only toward the PC of the first of its
        // sessions met here, and only while its turn has not been dropped.
        foreach (var s in _byPc.Values)
        {
            if (s.Owner is Creature owner && !owner.IsDead && s.Owner != s.Pc && _turned.ContainsKey(s.Owner.Id)
                && (seen ??= new()).Add(s.Owner.Id))
                Turn(s.Owner, s.Pc);
        }
    }
    /// <summary>
    /// Bearing to display in place of the object's own facing while it is turned, or null.
    /// </summary>
    public float? ShownFacing(GameObject o)
        => _turned.Count > 0 && _turned.TryGetValue(o.Id, out var turn) ? turn.Bearing : null;
    /// <summary>
    /// Records a display-only turn toward a partner without changing Facing. Partners closer than
    /// 0.001 units in the plane are skipped, as the angle would be meaningless, and a bearing
    /// within 0.001 radians of the stored one is skipped to avoid needless change marks.
    /// </summary>
    private void Turn(GameObject o, GameObject toward)
    {
        var d = toward.Position - o.Position;
        if (d.X * d.X + d.Y * d.Y < 1e-6f) return;
        var bearing = MathF.Atan2(d.Y, d.X) - o.BearingOffset;
        if (_turned.TryGetValue(o.Id, out var turn) && Math.Abs(turn.Bearing - bearing) < 0.001f) return;
        // Stores the current facing and position as the baseline Step compares against to see
        // whether the object moved on its own.
        _turned[o.Id] = (bearing, o.Facing, o.Position);
        _world.MarkChanged(o);
    }
    /// <summary>
    /// A negative animation from Animations.ConversationLine stops a looping animation this object
    /// was playing; a looping one is held with Hold and remembered so End can stop it.
    /// </summary>
    private void LineAnimation(ConversationSession s, GameObject who, int value)
    {
        var (animation, loops) = Animations.ConversationLine(value);
        if (animation < 0)
        {
            if (s.Looping.Remove(who.Id)) _world.Output?.PlayAnimation(who, 0, 1f, 0f);
        }
        else
        {
            _world.Output?.PlayAnimation(who, animation, 1f, loops ? Hold : 0f);
            if (loops) s.Looping.Add(who.Id);
        }
    }
    /// <summary>
    /// Dead creatures refuse silently; creatures in combat refuse and one side is told why;
    /// anything that is not a creature never refuses.
    /// </summary>
    public bool Refuses(GameObject asker, GameObject target)
    {
        if (target is not Creature c) return false;
        if (SocietyService.IsDead(c)) return true;
        if (!c.InCombat) return false;
        if (asker is Creature a && a.IsPC) _world.Output?.SendMessage(a, _world.Resources.TlkString(BusyMessage));
        else if (c.IsPC) _world.Output?.SendMessage(c, _world.Resources.TlkString(TooExcitedMessage));
        return true;
    }
    /// <summary>
    /// Ends every session where the creature is PC or owner; the list copy is needed because Stop
    /// removes from _byPc.
    /// </summary>
    public void Fights(Creature c)
    {
        if (_byPc.Count == 0) return;
        foreach (var f in _byPc.Values.Where(s => s.Pc == c || s.Owner == c).ToList()) Stop(f.Pc);
    }
    /// <summary>
    /// The _ending check keeps the object counted as talking while its end or abort script runs.
    /// </summary>
    public bool IsInConversation(GameObject o)
        => _byPc.ContainsKey(o.Id) || _byPc.Values.Any(s => s.Owner == o)
            || _ending.Count > 0 && _ending.Any(s => s.Pc == o || s.Owner == o);
    // Runs a door's or placeable's OnDialog event. Returns whether the event carried a script; a
    // false lets the caller run its own fallback.
    public bool RunObjectDialog(GameObject owner, Creature pc, string resref = "")
    {
        // Only doors and placeables with a non-empty OnDialog script take this path.
        if (owner is not (Door or Placeable) || owner.Script("OnDialog").Length == 0) return false;
        _world.RunEvent(owner, "OnDialog", new EventContext().Set("DialogInitiator", pc.Id).Set("DialogResRef", resref));
        return true;
    }
    // starts the conversation on owner's file: returns false when there is none or no start line passes
    public bool Start(GameObject owner, Creature pc, string resref, bool? isPrivate = null)
    {
        // An empty resref falls back to the owner's own conversation; only PCs can start one.
        if (string.IsNullOrEmpty(resref)) resref = DefaultConversation(owner);
        if (string.IsNullOrEmpty(resref) || !pc.IsPC) return false;
        var dialog = Load(resref);
        if (dialog == null) return false;
        // A PC already talking has that session stopped first, which may run its end or abort
        // script.
        if (_byPc.ContainsKey(pc.Id)) Stop(pc);
        var s = new ConversationSession { Pc = pc, Owner = owner, Dialog = dialog, ResRef = resref };
        s.Private = isPrivate ?? ObjectPlugin.ConversationPrivate(_world, owner);
        // The session is registered before conditions run so the PC counts as in conversation
        // during them; it is removed again if no start line passes.
        _byPc[pc.Id] = s;
        var start = FirstPassing(s, dialog.Starts, 0);
        if (start < 0)
        {
            _byPc.Remove(pc.Id);
            return false;
        }
        _world.System<BarterService>().Interrupt(pc);
        // a first line with no reply to offer is only spoken
        if (dialog.Entries[start].Links.Select((l, i) => (l, i))
            .All(x => x.l.Index < 0 || x.l.Index >= dialog.Replies.Count || !Passes(s, x.l, 2, x.i)))
        {
            SpeakFirstLine(s, start);
            return true;
        }
        // Facing is turned only between different objects in the same area, and the owner only if
        // it is a living creature.
        if (owner != pc && owner.Area == pc.Area)
        {
            Turn(pc, owner);
            if (owner is Creature c && !c.IsDead) Turn(owner, pc);
        }
        _world.MarkChanged(pc);
        _world.MarkChanged(owner);
        ShowEntry(s, start);
        return true;
    }
    /// <summary>
    /// Speaks a start line that offers no replies: its action runs with only its parameters and the
    /// node keys, then the session is dropped without End, so no closing view is sent, and the end
    /// script runs.
    /// </summary>
    private void SpeakFirstLine(ConversationSession s, int start)
    {
        var line = s.Dialog.Entries[start];
        s.NoSpeaker = s.InEntryAction = true;
        // The third node value is the line's position among the start links, 0 if not found.
        s.Node = (0, start, LinkPosition(s.Dialog.Starts, start));
        // The event carries the line's parameters but no PCSpeaker, so NoSpeaker decides the speaker.
        var ctx = new EventContext();
        foreach (var (key, value) in line.ActionParams) ctx.Set("param:" + key, value);
        if (line.Script.Length > 0) _world.Scripts?.Run(line.Script, s.Owner.Id, NodeContext(ctx, s, 2));
        s.NoSpeaker = s.InEntryAction = false;
        // The action script may have ended or replaced the session; then it is not spoken and no
        // end script runs here.
        if (_byPc.GetValueOrDefault(s.Pc.Id) != s) return;
        _byPc.Remove(s.Pc.Id);
        // Speech uses plain text (no markup) in tokens.
        WorldSpeech.Speak(_world, s.Owner, Tokens(NodeText(s, 1, start, line), s.Pc, s.Owner, false), 0);
        if (s.Dialog.EndScript.Length > 0) _world.Scripts?.Run(s.Dialog.EndScript, s.Owner.Id, Context(s));
    }
    /// <summary>
    /// Speaks the first passing start line without registering a session, so Choose, Step and
    /// IsInConversation never see it. Without a tokenTarget a freshly constructed Creature fills
    /// Pc, and tokens and PCSpeaker resolve against it.
    /// </summary>
    public void OneLiner(GameObject owner, string resref, Creature? tokenTarget)
    {
        if (string.IsNullOrEmpty(resref)) resref = DefaultConversation(owner);
        var dialog = Load(resref);
        if (dialog == null) return;
        var s = new ConversationSession { Pc = tokenTarget ?? new Creature(), Owner = owner, Dialog = dialog, ResRef = resref };
        var start = FirstPassing(s, dialog.Starts, 0);
        if (start < 0) return;
        var line = dialog.Entries[start];
        s.Node = (0, start, LinkPosition(dialog.Starts, start));
        RunAction(s, line);
        WorldSpeech.Speak(_world, owner, Tokens(NodeText(s, 1, start, line), s.Pc, owner, false), 0);
    }
    /// <summary>
    /// Creatures use their Conversation field, doors and placeables their template's, other objects
    /// a script slot named Conversation.
    /// </summary>
    private static string DefaultConversation(GameObject owner) => owner switch
    {
        Creature c => c.Conversation,
        Placeable p => p.Template.GetString("Conversation", ""),
        Door d => d.Template.GetString("Conversation", ""),
        _ => owner.Script("Conversation"),
    };
    public void Choose(Creature pc, int choice)
    {
        // Input is ignored while the session is paused.
        if (!_byPc.TryGetValue(pc.Id, out var s) || s.Paused) return;
        // An out-of-range choice, such as the -1 of the "[End Dialog]" option, ends the
        // conversation normally.
        if (s.Offered.Count == 0 || choice < 0 || choice >= s.Offered.Count)
        {
            End(pc, aborted: false);
            return;
        }
        var index = s.Offered[choice];
        var reply = s.Dialog.Replies[index];
        LineAnimation(s, pc, reply.Animation);
        var text = Tokens(NodeText(s, 2, index, reply), s.Pc, s.Owner, false);
        // The reply is reported with the PC as both listener and speaker.
        if (text.Length > 0) Line?.Invoke(pc, pc, text);
        // InReply makes StoreOpened ignore stores opened by the reply's action.
        s.InReply = true;
        s.Node = (2, index, s.Entry >= 0 ? LinkPosition(s.Dialog.Entries[s.Entry].Links, index) : 0);
        RunAction(s, reply);
        s.InReply = false;
        UpdateJournal(s, reply);
        // The reply's action may have ended the conversation.
        if (!_byPc.ContainsKey(pc.Id)) return;
        // Entry links are tested as type 1; no passing link ends the conversation normally.
        var next = FirstPassing(s, reply.Links, 1);
        if (next < 0) End(pc, aborted: false);
        else ShowEntry(s, next);
    }
    /// <summary>
    /// True when the shown entry leaves nothing to say: no replies offered, or a single reply with
    /// no links, which would end the conversation.
    /// </summary>
    private static bool AtLastLine(ConversationSession s)
        => s.Entry >= 0 && (s.Offered.Count == 0 || s.Offered.Count == 1 && s.Dialog.Replies[s.Offered[0]].Links.Count == 0);
    public void Stop(Creature pc)
    {
        // Stopping at the last line runs the end script; anywhere else runs the abort script.
        if (_byPc.TryGetValue(pc.Id, out var s)) End(pc, !AtLastLine(s));
    }
    public void Dismiss(Creature pc)
    {
        if (!_byPc.TryGetValue(pc.Id, out var s)) return;
        // A single terminal reply is chosen rather than skipped, so its action and journal entry
        // still take effect; otherwise the session ends, aborted when replies are still offered or
        // no entry was shown yet.
        if (s.Entry >= 0 && s.Offered.Count == 1 && s.Dialog.Replies[s.Offered[0]].Links.Count == 0 && !s.Paused) Choose(pc, 0);
        else End(pc, s.Entry < 0 || s.Offered.Count != 0);
    }
    /// <summary>
    /// A store opened during an entry action closes the dialog only after that entry is processed;
    /// one opened during a reply action is ignored.
    /// </summary>
    public void StoreOpened(Creature pc)
    {
        if (!_byPc.TryGetValue(pc.Id, out var s) || s.InReply) return;
        if (s.InEntryAction) s.CloseWhenShown = true;
        else Dismiss(pc);
    }
    public void End(Creature pc, bool aborted, bool runScript = true)
    {
        // Removing first makes a second End for the same PC a no-op, including one issued from the
        // end script.
        if (!_byPc.Remove(pc.Id, out var s)) return;
        foreach (var id in s.Looping)
        {
            var o = _world.Get(id);
            if (o != null && !o.IsDestroyed) _world.Output?.PlayAnimation(o, 0, 1f, 0f);
        }
        s.Looping.Clear();
        Commit(pc);
        // An owner still in another PC's session keeps its turn.
        if (!IsInConversation(s.Owner)) Commit(s.Owner);
        _world.MarkChanged(pc);
        _world.MarkChanged(s.Owner);
        var script = aborted ? s.Dialog.AbortScript : s.Dialog.EndScript;
        if (runScript && script.Length > 0)
        {
            _ending.Add(s);
            // The finally removes the session from _ending even when the script throws.
            try
            {
                _world.Scripts?.Run(script, s.Owner.Id, Context(s));
            }
            finally
            {
                _ending.Remove(s);
            }
        }
        // The closing view has empty texts, no replies and the close flag set.
        Show?.Invoke(pc, new DialogView(s.Owner.Id, s.Owner.Id, "", "", Array.Empty<(int, string)>(), true, ""));
    }
    public void Pause(Creature pc, bool paused)
    {
        if (_byPc.TryGetValue(pc.Id, out var s)) s.Paused = paused;
    }
    private EventContext Context(ConversationSession s, Dictionary<string, string>? parameters = null)
    {
        // Both PCSpeaker and Speaker are the PC; condition parameters are exposed with a "param:"
        // prefix.
        var ctx = new EventContext().Set("PCSpeaker", s.Pc.Id).Set("Speaker", s.Pc.Id);
        if (parameters != null)
            foreach (var (key, value) in parameters) ctx.Set("param:" + key, value);
        return ctx;
    }
    /// <summary>
    /// Node type is 0 for a start, 1 for an entry and 2 for a reply; script type is 1 for
    /// conditions and 2 for actions.
    /// </summary>
    private static EventContext NodeContext(EventContext ctx, ConversationSession s, int scriptType)
        => ctx.Set(NodeSessionKey, s).Set(NodeTypeKey, s.Node.type).Set(ScriptTypeKey, scriptType)
            .Set(NodeIdKey, s.Node.idx).Set(NodeIndexKey, s.Node.Item3);
    /// <summary>
    /// Position of the link that points at index, or 0 when no link does, because Max lifts
    /// FindIndex's -1.
    /// </summary>
    private static int LinkPosition(List<DialogLink> links, int index)
        => Math.Max(0, links.FindIndex(l => l.Index == index));
    private int FirstPassing(ConversationSession s, List<DialogLink> links, int type)
    {
        for (var i = 0; i < links.Count; i++)
            if (Passes(s, links[i], type, i)) return links[i].Index;
        return -1;
    }
    /// <summary>
    /// Links without a condition, or a world without scripts, always pass. Otherwise the node is
    /// set to the link under test so the script reads it, a non-zero result passes, and the finally
    /// restores the previous node.
    /// </summary>
    private bool Passes(ConversationSession s, DialogLink l, int type, int position)
    {
        if (l.Active.Length == 0 || _world.Scripts == null) return true;
        var node = s.Node;
        s.Node = (type, l.Index, position);
        try
        {
            return _world.Scripts.Run(l.Active, s.Owner.Id, NodeContext(Context(s, l.ConditionParams), s, 1)) != 0;
        }
        finally
        {
            s.Node = node;
        }
    }
    private void RunAction(ConversationSession s, DialogNode n)
    {
        if (n.Script.Length > 0) _world.Scripts?.Run(n.Script, s.Owner.Id, NodeContext(Context(s, n.ActionParams), s, 2));
    }
    private void UpdateJournal(ConversationSession s, DialogNode n)
    {
        if (n.Quest.Length > 0 && n.QuestEntry >= 0 && s.Pc.IsPC)
            _world.System<JournalService>().Add(n.Quest, n.QuestEntry, s.Pc, true, false, false);
    }
    private void ShowEntry(ConversationSession s, int index)
    {
        if (index < 0 || index >= s.Dialog.Entries.Count)
        {
            End(s.Pc, aborted: false);
            return;
        }
        // Type 0 until an entry has been shown, after which entries are type 1.
        var type = s.Entry < 0 ? 0 : 1;
        // Read before Entry is overwritten: after a reply the entry's position is taken from that
        // reply's links, otherwise from the start links.
        var links = s.Entry >= 0 && s.Node.type == 2 && s.Node.idx >= 0 && s.Node.idx < s.Dialog.Replies.Count
            ? s.Dialog.Replies[s.Node.idx].Links : s.Dialog.Starts;
        s.Entry = index;
        var line = s.Dialog.Entries[index];
        GameObject speaker = s.Owner;
        // A tagged speaker must be in the owner's area; otherwise the owner speaks.
        if (line.Speaker.Length > 0 && _world.ByTag(line.Speaker).FirstOrDefault(o => o.Area == s.Owner.Area) is { } tagged)
            speaker = tagged;
        s.InEntryAction = true;
        s.Node = (type, index, LinkPosition(links, index));
        RunAction(s, line);
        s.InEntryAction = false;
        UpdateJournal(s, line);
        // The entry's action may have ended the conversation.
        if (!_byPc.ContainsKey(s.Pc.Id)) return;
        LineAnimation(s, speaker, line.Animation);
        s.Offered.Clear();
        var replies = new List<(int, string)>();
        for (var i = 0; i < line.Links.Count; i++)
        {
            var l = line.Links[i];
            // Conditions run for every link, including ones pointing outside the replies, which
            // are then skipped.
            if (!Passes(s, l, 2, i) || l.Index < 0 || l.Index >= s.Dialog.Replies.Count) continue;
            s.Offered.Add(l.Index);
            var text = NodeText(s, 2, l.Index, s.Dialog.Replies[l.Index]);
            // Each option is numbered by its place in Offered, the number Choose receives. For
            // example, if the second of three links fails, the third link's reply is option 1.
            replies.Add((s.Offered.Count - 1, text.Length == 0 ? "[Continue]" : Tokens(text, s.Pc, s.Owner, true)));
        }
        // With no replies the only option is -1, which Choose treats as a normal end.
        if (replies.Count == 0) replies.Add((-1, "[End Dialog]"));
        // The view shows the text with markup; listeners of Line get it without.
        var shown = Tokens(NodeText(s, 1, index, line), s.Pc, s.Owner, true);
        var spoken = Tokens(NodeText(s, 1, index, line), s.Pc, s.Owner, false);
        if (spoken.Length > 0) Line?.Invoke(s.Pc, speaker, spoken);
        // A store opened during the entry's action ends the session instead of showing it.
        if (s.CloseWhenShown)
        {
            s.CloseWhenShown = false;
            End(s.Pc, !AtLastLine(s));
        }
        else Show?.Invoke(s.Pc, new DialogView(s.Owner.Id, speaker.Id, speaker.Name.Resolve(_world.Resources.Talk, 0), shown, replies, false, Voice(line)));
    }
    /// <summary>
    /// Rebuilds the current view from the stored offers without running conditions or actions or
    /// raising Line; false when no entry is shown.
    /// </summary>
    public bool Reshow(Creature pc)
    {
        var s = _byPc.GetValueOrDefault(pc.Id);
        if (s == null || s.Entry < 0 || s.Entry >= s.Dialog.Entries.Count) return false;
        var line = s.Dialog.Entries[s.Entry];
        GameObject speaker = s.Owner;
        if (line.Speaker.Length > 0 && _world.ByTag(line.Speaker).FirstOrDefault(o => o.Area == s.Owner.Area) is { } tagged)
            speaker = tagged;
        var replies = new List<(int, string)>();
        for (var i = 0; i < s.Offered.Count; i++)
        {
            var index = s.Offered[i];
            if (index < 0 || index >= s.Dialog.Replies.Count) continue;
            var text = NodeText(s, 2, index, s.Dialog.Replies[index]);
            replies.Add((i, text.Length == 0 ? "[Continue]" : Tokens(text, s.Pc, s.Owner, true)));
        }
        if (replies.Count == 0) replies.Add((-1, "[End Dialog]"));
        var shown = Tokens(NodeText(s, 1, s.Entry, line), s.Pc, s.Owner, true);
        Show?.Invoke(s.Pc, new DialogView(s.Owner.Id, speaker.Id, speaker.Name.Resolve(_world.Resources.Talk, 0), shown, replies, false, Voice(line)));
        return true;
    }
    /// <summary>
    /// A node's own sound wins; otherwise the talk table's sound for the text's reference, or none.
    /// </summary>
    private string Voice(DialogNode line)
        => line.Sound.Length > 0 ? line.Sound
            : line.Text.StrRef >= 0 ? _world.Resources.Talk.Sound((uint)line.Text.StrRef) : "";
    /// <summary>
    /// Text without '&lt;' has no tokens and is returned as is.
    /// </summary>
    public string Tokens(string text, Creature pc, GameObject owner, bool markup = true)
        => text.IndexOf('<') < 0 ? text : TextTokens.Replace(text, new PcTokens(this, pc), markup);
    /// <summary>
    /// Answers the token engine's questions from the given PC, the world clock and the service's
    /// custom tokens.
    /// </summary>
    private sealed class PcTokens(ConversationService service, Creature pc) : ITokenSubject
    {
        private ResMan Rm => service._world.Resources;
        public string FirstName => pc.Template.GetLocString("FirstName").Resolve(Rm.Talk, 0);
        public string LastName => pc.Template.GetLocString("LastName").Resolve(Rm.Talk, 0);
        public string FullName => pc.Name.Resolve(Rm.Talk, 0);
        public string PlayerName => pc.Player?.PlayerName ?? "";
        /// <summary>
        /// The first class's column in the classes table names a talk table string; with no class
        /// the name is empty.
        /// </summary>
        public string ClassName(string column)
            => pc.Classes.Count > 0 ? Rm.TlkString((uint)Rm.TwoDA("classes").GetInt(pc.Classes[0].Class, column, 0)) : "";
        public string RaceName(string column)
            => Rm.TlkString((uint)Rm.TwoDA("racialtypes").GetInt((int)pc.Race, column, 0));
        public string Subrace => pc.Subrace;
        public string Deity => pc.Deity;
        public int Level => pc.TotalLevel;
        public bool Female => pc.Gender == 1;
        public int GoodEvil => pc.GoodEvil;
        public int LawChaos => pc.LawfulChaotic;
        public bool IsDay => service._world.Clock.IsDay;
        public int Hour => service._world.Clock.Hour;
        public int Minute => service._world.Clock.Minute;
        public int Year => service._world.Clock.Year;
        public int Month => service._world.Clock.Month;
        /// <summary>
        /// A per-player value for the number wins over the global one; a number set nowhere gives
        /// "".
        /// </summary>
        public string Custom(int number)
            => service.PlayerTokens.Count > 0 && service.PlayerTokens.TryGetValue((pc.Id, number), out var text)
                ? text : service.CustomTokens.GetValueOrDefault(number, "");
    }
    public const string NodeSessionKey = "nwnx:dialog:session", NodeTypeKey = "nwnx:dialog:nodeType",
        ScriptTypeKey = "nwnx:dialog:scriptType", NodeIdKey = "nwnx:dialog:nodeId",
        NodeIndexKey = "nwnx:dialog:nodeIndex";
    /// <summary>
    /// Case-insensitive; a missing or unreadable file is cached as null, so it is not read again.
    /// </summary>
    private readonly Dictionary<string, Dialog?> _dialogs = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<int, string> CustomTokens = new();
    public readonly Dictionary<(uint pc, int number), string> PlayerTokens = new();
    /// <summary>
    /// Setting a global token drops all per-player values for that number, so the new value reaches
    /// everyone.
    /// </summary>
    public void SetCustomToken(int token, string value)
    {
        CustomTokens[token] = value;
        if (PlayerTokens.Count > 0) foreach (var key in PlayerTokens.Keys.Where(k => k.number == token).ToList()) PlayerTokens.Remove(key);
    }
    public ConversationService(World world)
    {
        _world = world;
        // Per-player token values of a removed object are dropped.
        world.ObjectRemoved += o =>
        {
            if (PlayerTokens.Count > 0) foreach (var key in PlayerTokens.Keys.Where(k => k.pc == o.Id).ToList()) PlayerTokens.Remove(key);
        };
    }
    /// <summary>
    /// Overrides store starts as entries (type 0 counted as 1); nodes without one resolve their
    /// text from the talk table.
    /// </summary>
    private string NodeText(ConversationSession s, int type, int id, DialogNode n)
        => s.TextOverrides.Count > 0 && s.TextOverrides.TryGetValue((type == 0 ? 1 : type, id), out var text)
            ? text : n.Text.Resolve(_world.Resources.Talk);
    /// <summary>
    /// Overrides the text of the node a script is currently running for; nothing happens before a
    /// node is set.
    /// </summary>
    public static void SetNodeText(ConversationSession s, string text)
    {
        if (s.Node.idx >= 0)
            s.TextOverrides[(s.Node.type == 0 ? 1 : s.Node.type, s.Node.idx)] = text;
    }
    public string CurrentNodeText(ConversationSession s, int language, int gender)
    {
        if (s.Node.idx < 0) return "";
        var nodes = s.Node.type == 2 ? s.Dialog.Replies : s.Dialog.Entries;
        if (s.Node.idx >= nodes.Count) return "";
        if (s.TextOverrides.TryGetValue((s.Node.type == 0 ? 1 : s.Node.type, s.Node.idx), out var text)) return text;
        var loc = nodes[s.Node.idx].Text;
        // Strings are keyed by language times two plus gender: language 1 with gender 1 looks up
        // key 3. A missing or empty string falls back to resolving in that language.
        return loc.Strings.TryGetValue(language * 2 + gender, out var built) && built.Length > 0
            ? built : loc.Resolve(_world.Resources.Talk, language);
    }
    public event Action<Creature, DialogView>? Show;
    public event Action<Creature, GameObject, string>? Line;
    public ConversationSession? SessionOf(Creature pc) => _byPc.GetValueOrDefault(pc.Id);
    /// <summary>
    /// Matches an owner first, then the object as PC.
    /// </summary>
    public ConversationSession? SessionWith(GameObject o) => _byPc.Values.FirstOrDefault(s => s.Owner == o)
        ?? _byPc.GetValueOrDefault(o.Id);
    private Dialog? Load(string resref)
    {
        if (_dialogs.TryGetValue(resref, out var cached)) return cached;
        var gff = _world.Resources.ReadGff(resref, ResType.Dlg);
        var dlg = gff == null ? null : Dialog.Load(gff);
        _dialogs[resref] = dlg;
        return dlg;
    }
}
