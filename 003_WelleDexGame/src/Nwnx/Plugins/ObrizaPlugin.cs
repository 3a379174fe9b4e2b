using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

using WelleDex.Game.Areas;
using WelleDex.Game.Combat;
using WelleDex.Game.Inventory;
using WelleDex.Game.Objects;
using WelleDex.Game.Requests;
using WelleDex.Game.Rules;
using WelleDex.Game.Society;
using WelleDex.Game.Spells;
using WelleDex.Game.Scripting;

using JsonValue = System.Text.Json.Nodes.JsonValue;

namespace WelleDex.Game.Nwnx.Plugins;

/// <summary>Functions of the NWNX_Obriza plugin.</summary>
public static class ObrizaPlugin
{
    private const string P = "Obriza";
    private const int HeadPart = 20;

    /// <summary>Plugin state, one per registry.</summary>
    private static readonly ConditionalWeakTable<NwnxRegistry, State> States = [];

    private sealed class State
    {
        /// <summary>Set by PrepareAfterimage.</summary>
        public byte[]? Snapshot;
        public bool ShelterHooked;
        /// <summary>The body of the request RunRpc is handling; null at other times.</summary>
        public string? RpcRequest;
        /// <summary>What SetRpcResponse gave back for the current request</summary>
        public string? RpcResponse;
        /// <summary>Per-player object update message limit.</summary>
        public int MessageLimit = 400;
        /// <summary>
        /// CreateAfterimage uses the kept copy only while this equals the creature's id.
        /// </summary>
        public uint SnapshotOf = 2130706432u;
        /// <summary>viewer -&gt; (owner, that owner's items hidden from the viewer).</summary>
        public readonly Dictionary<uint, (uint Holder, HashSet<uint> Items)> Concealed = [];
        /// <summary>Placeable appearances that are shelters.</summary>
        public HashSet<int> ShelterRows = [];
        /// <summary>Placed shelters and the areas they were placed in.</summary>
        public readonly Dictionary<uint, Area> ShelterPlaced = [];
        /// <summary>Objects TrimAILists has counted.</summary>
        public readonly HashSet<uint> Trimmed = [];
    }

    /// <summary>
    /// One State per registry, kept only as long as that registry is alive; Get(World) reaches the
    /// same State through the world's registry.
    /// </summary>
    private static State Get(NwnxCall n) => States.GetValue(
        n.Registry,
        _ => new State());
    private static State Get(World w) => States.GetValue(
        w.System<NwnxRegistry>(),
        _ => new State());

    /// <summary>
    /// Anything that is not a player creature becomes null.
    /// </summary>
    private static Creature? Pc(GameObject? o) => o is Creature c && c.IsPC ? c : null;

    // Dislikes are kept on the creature that holds them.
    private static void Dag(Creature x, Creature y, ref bool like)
    {
        if (like) x.Dislikes.Remove(y.Id);
        else x.Dislikes.Add(y.Id);
    }

    /// <summary>Sets whether one PC likes another, optionally both ways.</summary>
    [NwnxFunc(P, "SetPCLikeStatus")]
    private static void SetPCLikeStatus(NwnxCall n)
    {
        var target = Pc(n.PopObject());
        var other = Pc(n.PopObject());
        bool like = n.PopInt() != 0;
        bool mutual = n.PopInt() != 0;
        // Calls where either object is not a PC, or both name the same PC, change nothing.
        if (target is null || other is null || ReferenceEquals(target, other)) return;
        // like true removes the dislike, false adds it; with mutual the same choice is applied the
        // other way.
        Dag(target, other, ref like);
        if (mutual) Dag(other, target, ref like);

        PartyService.Of(n.World).PlayerListChanged();
    }

    /// <summary>Alters what an armour rule contributes; the MAGE_ARMOR rule is not documented, so only the recalculation</summary>
    [NwnxFunc(P, "ForceUpdateMageArmorStats",
        UnsupportedReason = "the plugin's MAGE_ARMOR armour rule is not documented; the creature's stats are only recomputed")]
    private static void ForceUpdateMageArmorStats(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        if (c is not null) n.World.MarkChanged(c);
    }

    /// <summary>Marks the creature changed so its appearance is sent again.</summary>
    [NwnxFunc(P, "ForceAppearanceUpdate")]
    private static void ForceAppearanceUpdate(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        // The second argument is popped and ignored to keep the argument stack in step.
        n.PopInt();
        if (c is not null) n.World.MarkChanged(c);
    }

    /// <summary>Marks the creature changed so its body parts are sent again.</summary>
    [NwnxFunc(P, "RefreshBodyParts")]
    private static void RefreshBodyParts(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        if (c is not null) n.World.MarkChanged(c);
    }

    /// <summary>Accepted for compatibility; has no effect.</summary>
    [NwnxFunc(P, "FlushObjectUpdates")]
    private static void FlushObjectUpdates(NwnxCall n)
    {
        n.PopObject();
    }

    /// <summary>Sets the per-player object update message limit and returns the previous one; a limit of 0 or less leaves it unchanged</summary>
    [NwnxFunc(P, "SetObjectUpdateMessageLimit")]
    private static void SetObjectUpdateMessageLimit(NwnxCall n)
    {
        int limit = n.PopInt();
        var st = Get(n);
        // The previous limit is pushed before the update, so it is returned even when the new one
        // is ignored.
        n.Push(st.MessageLimit);
        if (limit > 0) st.MessageLimit = limit;
    }

    /// <summary>Tells a PC's client to load one resource in place of another</summary>
    [NwnxFunc(P, "SetResourceOverride")]
    private static void SetResourceOverride(NwnxCall n)
    {
        var pc = Pc(n.PopObject());
        int type = n.PopInt();
        string oldRes = n.PopString();
        string newRes = n.PopString();
        // All arguments are popped before the check, so a non-PC still leaves the stack balanced.
        if (pc is null) { n.Push(0); return; }
        n.World.Output?.Notify("resource-override", pc, new { type, oldRes, newRes }, pc);
        n.Push(1);
    }

    /// <summary>Opens the examine window of a target for a PC</summary>
    [NwnxFunc(P, "ForceExamineWindow")]
    private static void ForceExamineWindow(NwnxCall n)
    {
        var pc = Pc(n.PopObject());
        var target = n.PopObject();
        if (pc is not null && target is not null) Examine.Send(n.World, pc, target);
    }

    /// <summary>Opens the level-up window on a PC's client</summary>
    [NwnxFunc(P, "StartLevelUp")]
    private static void StartLevelUp(NwnxCall n)
    {
        if (Pc(n.PopObject()) is Creature c)
            n.World.Output?.Notify("levelup-open", c, new { }, c);
    }

    /// <summary>Tells party rosters that the player list changed</summary>
    [NwnxFunc(P, "RefreshPlayerListEntry")]
    private static void RefreshPlayerListEntry(NwnxCall n)
    {
        n.PopObject();
        PartyService.Of(n.World).PlayerListChanged();
    }

    /// <summary>The existing object stored as a PC's other inventory, or an invalid object</summary>
    [NwnxFunc(P, "GetOtherInventoryOwner")]
    private static void GetOtherInventoryOwner(NwnxCall n)
    {
        var pc = Pc(n.PopObject());
        // A stored id is returned only while an object with that id still exists.
        n.PushObject(pc is not null
            && n.State(pc).TryGetValue("otherInventory", out var ov)
            && ov.Value is uint id
            && n.World.Get(id) is not null
            ? id : GameObject.InvalidId);
    }

    /// <summary>Hides an owner's item from a viewer</summary>
    [NwnxFunc(P, "ConcealItemFromViewer")]
    private static void ConcealItemFromViewer(NwnxCall n)
    {
        uint other = n.PopObjectId();
        uint owner = n.PopObjectId();
        uint item = n.PopObjectId();
        var st = Get(n);
        // A viewer tracks one owner at a time: concealing an item of a different owner replaces
        // the whole set, so the items hidden from that viewer for the earlier owner are forgotten.
        if (!st.Concealed.TryGetValue(other, out var v) || v.Holder != owner)
            st.Concealed[other] = v = (owner, []);
        v.Items.Add(item);
    }

    /// <summary>Forgets the items hidden from a viewer</summary>
    [NwnxFunc(P, "ClearConcealedItems")]
    private static void ClearConcealedItems(NwnxCall n) => Get(n).Concealed.Remove(n.PopObjectId());

    /// <summary>Whether an item is hidden from a viewer</summary>
    [NwnxFunc(P, "GetIsItemConcealedFrom")]
    private static void GetIsItemConcealedFrom(NwnxCall n)
    {
        uint other = n.PopObjectId();
        uint item = n.PopObjectId();
        // This check ignores the owner, while IsConcealed also requires the stored owner to match.
        n.Push(Get(n).Concealed.TryGetValue(other, out var v) && v.Items.Contains(item));
    }

    /// <summary>Whether an owner's item is hidden from a viewer</summary>
    public static bool IsConcealed(World w, uint viewer, uint owner, uint item)
        => Get(w).Concealed.TryGetValue(viewer, out var v) && v.Holder == owner && v.Items.Contains(item);

    /// <summary>Whether a creature is a DM's avatar that is not hidden</summary>
    [NwnxFunc(P, "GetIsDMManifested")]
    private static void GetIsDMManifested(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        n.Push(c is { DMOwner: not null, DMHidden: false });
    }

    // Animation names compare on their first sixteen characters, the ResRef limit.
    private static string Cut16(string s) => s.Length > 16 ? s[..16] : s;

    /// <summary>The replacement for an animation on an object, or empty</summary>
    [NwnxFunc(P, "GetAnimationReplace")]
    private static void GetAnimationReplace(NwnxCall n)
    {
        var o = n.PopObject();
        string old = Cut16(n.PopString());
        // With no match FirstOrDefault yields a default pair whose Key is null, which the next
        // line tests; with no replacements at all the pair itself is null.
        var pair = o?.AnimationReplacements?.FirstOrDefault(kv => Cut16(kv.Key) == old);
        n.Push(pair is { Key: not null } ? Cut16(pair.Value.Value) : "");
    }

    /// <summary>Sets a creature's phenotype, 0 to 255; 1 on success</summary>
    [NwnxFunc(P, "SetPhenoType")]
    private static void SetPhenoType(NwnxCall n)
    {
        var o = n.PopObject<Creature>();
        int phenotype = n.PopInt();
        if (o is { } c && phenotype is >= 0 and <= 255)
        {
            c.Phenotype = (byte)phenotype;
            n.World.MarkChanged(c);
            n.Push(1);
        }
        else n.Push(0);
    }

    // The head shown in place of the real one, with the real head it was set against.
    private static (int Display, int Actual)? DisplayedHead(NwnxCall n, Creature c)
        => n.State(c).TryGetValue("obriza:head", out var v) && v.Value is ValueTuple<int, int> t
            ? t : null;

    /// <summary>
    /// Creatures with fewer than 21 body parts report head 0.
    /// </summary>
    private static int RealHead(Creature c) => c.BodyParts.Length > HeadPart ? c.BodyParts[HeadPart] : 0;

    /// <summary>Shows another head on a creature; 0 shows the real one again</summary>
    [NwnxFunc(P, "SetDisplayedHead")]
    private static void SetDisplayedHead(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        int head = n.PopInt();
        if (c is null || head is < 0 or > ushort.MaxValue) { n.Push(0); return; }
        if (head == 0) n.State(c).Remove("obriza:head");
        else n.State(c)["obriza:head"] = new(NwnxType.Int, (head, RealHead(c)));

        // Clearing sends the real head, so clients drop the shown one.
        n.World.Output?.Notify("creature-override", c, new { head = head == 0 ? RealHead(c) : head }, null);
        n.World.MarkChanged(c);
        n.Push(1);
    }

    /// <summary>The shown head while the real head is unchanged, the real head otherwise; -1 for no creature</summary>
    [NwnxFunc(P, "GetDisplayedHead")]
    private static void GetDisplayedHead(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        n.Push(c is null ? -1
            : DisplayedHead(n, c) is { } head && head.Actual == RealHead(c) ? head.Display : RealHead(c));
    }

    /// <summary>Shifts a damage level from 0 to 4 by the creature's damage level base, if one is set</summary>
    public static int ShiftDamageLevel(World w, Creature c, int level)
    {
        // Example: base 5 turns level 3 into 8; levels outside 0 to 4, and creatures with no
        // state, are returned unchanged.
        if (level is < 0 or > 4 || !NwnxRegistry.Of(w).TryGetObjectState(c.Id, out var st))
            return level;
        return st.TryGetValue("obriza:damageLevelBase", out var v) && v.Value is int base_ && base_ > 0
            ? base_ + level : level;
    }

    /// <summary>Sets an object's damage level base, at most 251; 0 or less clears it</summary>
    [NwnxFunc(P, "SetDamageLevelBase")]
    private static void SetDamageLevelBase(NwnxCall n)
    {
        var o = n.PopObject();
        int levels = n.PopInt();
        if (o is null) return;
        if (levels <= 0) n.State(o).Remove("obriza:damageLevelBase");
        else n.State(o)["obriza:damageLevelBase"] = NwnxValue.Int(Math.Min(levels, 251));
        n.World.MarkChanged(o);
    }

    /// <summary>Runs a program with up to six arguments and returns its output, waiting at most the configured timeout of up to 30 seconds</summary>
    [NwnxFunc(P, "ExecuteCommand")]
    private static void ExecuteCommand(NwnxCall n)
    {
        string cmd = n.PopString();
        var args = new List<string>();
        // All six arguments are popped before any early return, so the script's argument stack
        // stays balanced whether or not the program runs.
        for (int i = 0; i < 6; i++) args.Add(n.PopString());

        // A program run by a module can reach anything the server can, so the operator has to allow it.
        if (!n.Registry.OutsideEnabled("NWNX_OBRIZA_ALLOW_EXECUTE_COMMAND")) { n.ReportUnsupported("running programs is off: it needs a dedicated server with NWNX_OBRIZA_ALLOW_EXECUTE_COMMAND set"); n.Push(""); return; }
        // An empty command returns an empty string without starting anything.
        if (cmd.Length == 0) { n.Push(""); return; }

        // No shell: the script's own argument list is the whole truth about what gets run.
        var psi = new System.Diagnostics.ProcessStartInfo(cmd)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // Arguments stop at the first empty one: ("a", "", "b") passes only "a".
        foreach (string a in args.TakeWhile(a => a.Length > 0)) psi.ArgumentList.Add(a);

        var reg = n.Registry;
        var task = Task.Run(() =>
        {
            using var p = System.Diagnostics.Process.Start(psi)
                ?? throw new InvalidOperationException("the program did not start");
            p.ErrorDataReceived += (_, _) => { }; // consumed, or a full stderr pipe blocks the child
            p.BeginErrorReadLine();
            // Standard output is read to the end before waiting, or a full stdout pipe would keep
            // the child from exiting.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        });

        // The default is 2000 ms; a value of 50000 becomes 30000, and 0 returns at once unless the
        // task has already finished.
        int timeoutMs = Math.Clamp(reg.EnvInt("NWNX_OBRIZA_EXECUTE_COMMAND_TIMEOUT", 2000), 0, 30000);
        try
        {
            // Wait throws AggregateException when the task fails within the timeout, for example
            // when the program cannot be started.
            if (task.Wait(timeoutMs)) { n.Push(task.Result); return; }
        }
        catch (AggregateException ex) { reg.Log($"[nwnx] Obriza: cannot run {cmd}: " + ex.InnerException?.Message); n.Push(""); return; }

        // On timeout the script gets an empty string while the program keeps running; its outcome
        // is only logged later.
        n.Push("");
        // The log line is handed to reg.Post instead of being written from the task's thread.
        task.ContinueWith(t => reg.Post(() =>
            reg.Log(t.IsFaulted ? $"[nwnx] Obriza: {cmd} failed: " + t.Exception?.InnerException?.Message
                : $"[nwnx] Obriza: {cmd} finished after the script stopped waiting")),
            TaskScheduler.Default);
    }

    /// <summary>Whether a shutdown file exists in the user folder; a found file is deleted</summary>
    [NwnxFunc(P, "CheckForShutdownFile")]
    private static void CheckForShutdownFile(NwnxCall n)
    {
        string path = Path.Combine(n.World.System<Persistence.PersistenceSystem>().UserRoot, "shutdown");
        bool found = File.Exists(path);
        if (found)
        {
            try { File.Delete(path); }
            // A file that cannot be deleted stays and is logged.
            catch (IOException ex) { n.Registry.Log($"[nwnx] Obriza: cannot delete {path}: " + ex.Message); }
        }
        // True is returned even when the delete failed, so the same file is reported again on the
        // next call.
        n.Push(found);
    }

    /// <summary>Records idle objects as trimmed, as the environment settings allow, and returns how many were newly trimmed</summary>
    [NwnxFunc(P, "TrimAILists")]
    private static void TrimAILists(NwnxCall n)
    {
        var reg = n.Registry;
        bool placeables = reg.EnvBool("NWNX_OBRIZA_TRIM_AI_STATIC_PLACEABLES", false);
        bool idlingPlaceables = reg.EnvBool("NWNX_OBRIZA_TRIM_AI_IDLE_PLACEABLES", false);
        bool items = reg.EnvBool("NWNX_OBRIZA_TRIM_AI_ITEMS", false);
        bool doors = reg.EnvBool("NWNX_OBRIZA_TRIM_AI_IDLE_DOORS", false);
        bool triggers = reg.EnvBool("NWNX_OBRIZA_TRIM_AI_IDLE_TRIGGERS", false);

        var st = Get(n);
        int trimmed = 0;
        foreach (var o in n.World.AllObjects.ToList())
        {
            // An object recorded once is not counted again by later calls, and objects with queued
            // actions are passed over this time.
            if (o.IsDestroyed || st.Trimmed.Contains(o.Id) || o.Actions.Count > 0) continue;

            string hb = o.Scripts.TryGetValue("OnHeartbeat", out var s) ? s : "";

            // Static placeables, and placeables, items, doors and triggers with nothing to do.
            bool go = o switch
            {
                Placeable { Static: true } p => placeables && p.Effects.Count == 0,
                Placeable p => idlingPlaceables && hb.Length == 0 && !p.HasInventory && p.Effects.Count == 0,
                Item i => items && i.Effects.Count == 0,
                Door d => doors && hb.Length == 0 && d.Effects.Count == 0,
                Trigger => triggers && hb.Length == 0,
                _ => false,
            };
            // Add returns false for an id already present, so a duplicate never raises the count.
            if (go && st.Trimmed.Add(o.Id)) trimmed++;
        }
        n.Push(trimmed);
    }

    /// <summary>Inside a RunRpc handler: the body of the request. Empty elsewhere</summary>
    [NwnxFunc(P, "GetRpcRequest")]
    private static void GetRpcRequest(NwnxCall n) => n.Push(Get(n).RpcRequest ?? "");

    /// <summary>The script calls this from inside a RunRpc handler; what it sets is what that script's RunRpc gets back</summary>
    [NwnxFunc(P, "SetRpcResponse")]
    private static void SetRpcResponse(NwnxCall n)
    {
        string body = n.PopString();
        var st = Get(n);
        // Outside RunRpc the body is dropped.
        if (st.RpcRequest is not null) st.RpcResponse = body;
    }

    /// <summary>Runs a script as the handler of a request and returns the response it set</summary>
    public static string? RunRpc(World w, string script, string body)
    {
        // One request at a time per registry: a RunRpc started from inside a handler overwrites
        // the outer request, and its finally clears both fields, so the outer handler then reads
        // an empty request and its response is dropped.
        var st = Get(w);
        st.RpcRequest = body;
        st.RpcResponse = null;
        try
        {
            // With no script runner the response stays null and RunRpc returns null.
            w.Scripts?.Run(script, w.Module.Id);
            return st.RpcResponse;
        }
        finally { st.RpcRequest = null; st.RpcResponse = null; }
    }

    // An empty tag matches every effect.
    private static bool TagMatches(Effect e, string tag) => tag.Length == 0 || e.Tag == tag;

    /// <summary>Whether an object has an effect with the tag</summary>
    [NwnxFunc(P, "GetHasEffectByTag")]
    private static void GetHasEffectByTag(NwnxCall n)
    {
        var o = n.PopObject();
        string tag = n.PopString();
        n.Push(o is not null && o.Effects.Any(e => TagMatches(e, tag)));
    }

    /// <summary>Whether an object has a visible effect whose string parameter at an index from 0 to 5 equals the value</summary>
    [NwnxFunc(P, "GetHasEffectWithStringParam")]
    private static void GetHasEffectWithStringParam(NwnxCall n)
    {
        var o = n.PopObject();
        int index = n.PopInt();
        string value = n.PopString();
        // An index past an effect's string list compares as "", so an empty value matches effects
        // with fewer strings; hidden effects never match.
        n.Push(o is not null && index is >= 0 and <= 5 && o.Effects.Any(e => !e.Hidden
            && (index < e.Strings.Length ? e.Strings[index] : "") == value));
    }

    /// <summary>Removes the effects with a tag and returns how many, linked effects counting once</summary>
    [NwnxFunc(P, "RemoveEffectsByTag")]
    private static void RemoveEffectsByTag(NwnxCall n)
    {
        var target = n.PopObject();
        string tag = n.PopString();
        if (target is null) { n.Push(0); return; }
        // An empty tag matches every effect, so this then removes all of them.
        var mine = target.Effects.Where(e => TagMatches(e, tag)).ToList();

        // Linked effects count once.
        int n_ = mine.Select(e => e.LinkId.Length is > 0 ? e.LinkId : "#" + e.UniqueId.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    .Distinct().Count();
        // Example: two effects sharing LinkId "L" and one unlinked effect count as 2; unlinked
        // effects are keyed by "#" and their unique id.
        n.World.System<EffectSystem>().RemoveWhere(target, mine.Contains);
        n.Push(n_);
    }

    /// <summary>Accepted for compatibility; has no effect</summary>
    [NwnxFunc(P, "FixItemDestroySkipUseableState")]
    private static void FixItemDestroySkipUseableState(NwnxCall n) => n.PopObject();

    private static bool Dormant(Item item) => item.Locals.Ints.GetValueOrDefault("LOADOUT_DORMANT") != 0;

    /// <summary>Marks a creature changed when it wears the item and the item is not dormant; 1 if so</summary>
    [NwnxFunc(P, "ApplyItemProperties")]
    private static void ApplyItemProperties(NwnxCall n)
    {
        var arg = n.PopObject<Creature>();
        var item = n.PopObject<Item>();
        bool worn = arg is not null && item is not null && arg.Equipment.ContainsValue(item);
        // worn is true only when both the creature and the item are non-null.
        if (!worn || Dormant(item!)) { n.Push(0); return; }

        n.World.MarkChanged(arg!);
        n.Push(1);
    }

    /// <summary>Uses an item's cast-spell property on a target at once; 0 when that is not possible</summary>
    [NwnxFunc(P, "UseItemInstant")]
    private static void UseItemInstant(NwnxCall n)
    {
        var user = n.PopObject<Creature>();
        var item = n.PopObject<Item>();
        var target = n.PopObject();
        var inv = n.World.Inventory;
        // Only the first property matching these three values is used.
        var prop = item?.Properties.FirstOrDefault(p => p.Type == 15 && p.CostTable == 3 && p.CostTableValue == 1);

        // A creature already casting or using an item cannot.
        bool busy = user is not null && user.Actions.Count > 0 && user.Actions[0] is CastSpellAction or Inventory.UseItemAction;
        if (user is null || item is null || target is null || prop is null
            || inv.Owner(item) != user
            // The target must be in the user's area.
            || target.Area != user.Area
            || busy || user.Equipment.ContainsValue(item) && Dormant(item)
            || !inv.CanUseItemProperty(item, prop)
            || !n.World.System<Skills.SkillSystem>().CanUseItem(user, item, out _)) { n.Push(0); return; }

        n.Push(inv.UseItemProperty(user, item, prop!, target.Id, target.Location, decrement: true));
    }

    /// <summary>Sets a store's markup</summary>
    [NwnxFunc(P, "SetStoreMarkUp")]
    private static void SetStoreMarkUp(NwnxCall n)
    {
        var store = n.PopObject<Store>();
        int markup = n.PopInt();
        // Only markups from 1 to 30 000 are taken.
        if (store is not null && markup is >= 1 and <= 30_000) store.MarkUp = markup;
    }

    /// <summary>Makes an attacker take an attack of opportunity on a target</summary>
    [NwnxFunc(P, "AddAttackOfOpportunity")]
    private static void AddAttackOfOpportunity(NwnxCall n)
    {
        var attacker = n.PopObject<Creature>();
        var target = n.PopObject<Creature>();
        if (attacker is not null && target is not null && !ReferenceEquals(attacker, target)
            && !attacker.IsDead && !target.IsDead)
            n.World.System<CombatSystem>().AttackOfOpportunity(attacker, target);
    }

    /// <summary>Sets the damage bonus limit</summary>
    [NwnxFunc(P, "SetDamageBonusLimit")]
    private static void SetDamageBonusLimit(NwnxCall n)
    {
        // A negative limit is ignored.
        int limit = n.PopInt();
        if (limit >= 0) n.World.Limits.DamageBonus = limit;
    }

    /// <summary>Turns scripted cleave on or off</summary>
    [NwnxFunc(P, "SetScriptedCleave")]
    private static void SetScriptedCleave(NwnxCall n)
        => n.World.System<CombatSystem>().ScriptedCleave = n.PopInt() != 0;

    /// <summary>Queues a cleave attack from an attacker on a target</summary>
    [NwnxFunc(P, "DoCleaveAttack")]
    private static void DoCleaveAttack(NwnxCall n)
    {
        var attacker = n.PopObject<Creature>();
        var target = n.PopObject();

        // The target may be null or any object; QueueCleave decides what it accepts.
        n.Push(attacker is not null && n.World.System<CombatSystem>().QueueCleave(attacker, target));
    }

    /// <summary>Accepted for compatibility: pops its three arguments and does nothing else.</summary>
    [NwnxFunc(P, "RemoveAttackImmunityFeedback",
        UnsupportedReason = "not yet tied to the NWNX_Damage attack event; immunity is reported with the hit")]
    private static void RemoveAttackImmunityFeedback(NwnxCall n) { n.PopObject(); n.PopInt(); n.PopInt(); }

    /// <summary>Stores whether a creature always walks and tells a player's client</summary>
    [NwnxFunc(P, "SetAlwaysWalk")]
    private static void SetAlwaysWalk(NwnxCall n)
    {
        var pc = n.PopObject<Creature>();
        bool walk = n.PopInt() != 0;
        if (pc is null) return;
        // The setting is stored for any creature; only a PC's client is told.
        n.State(pc)["alwaysWalk"] = NwnxValue.Int(walk ? 1 : 0);

        if (pc.IsPC)
            n.World.Output?.Notify("nwnx-player", pc, new { kind = "always-walk", walk }, pc);
    }

    /// <summary>Sets the placeable appearances that are shelters, as a comma-separated list, and tracks the areas they are placed in</summary>
    [NwnxFunc(P, "SetShelterAppearances")]
    private static void SetShelterAppearances(NwnxCall n)
    {
        string list = n.PopString();
        var st = Get(n);
        // "3, x, -2, 7" gives {3, 7}: entries that do not parse or are negative are dropped, and
        // an empty string clears the set.
        st.ShelterRows = list.Split(',')
            .Select(r => int.TryParse(r.Trim(), out int v) ? v : -1)
            .Where(v => v >= 0).ToHashSet();

        // Placed row changes dirty only the area they touch.
        if (st.ShelterHooked) return;
        // The handlers are attached once per registry; later calls only replace the set, which the
        // handlers read when an event fires. Shelters already placed are not re-checked against a
        // new list.
        st.ShelterHooked = true;
        var w = n.World;
        w.ObjectAdded += o =>
        {
            if (o is not Placeable p || !st.ShelterRows.Contains(p.Appearance)
                || p.Area is not { } area) return;
            // Adding again in the same area does not mark the area dirty a second time.
            if (st.ShelterPlaced.TryGetValue(p.Id, out var ra) && ReferenceEquals(ra, area)) return;
            st.ShelterPlaced[p.Id] = area;
            area.Locals.Ints["SHELTER_LIVE_DIRTY"] = 1;
        };
        w.ObjectRemoved += o =>
        {
            // Only a tracked shelter marks its area, and not while that area is destroyed or being
            // destroyed.
            if (o is not Placeable p
                || !st.ShelterPlaced.Remove(p.Id, out var area)
                || area.IsDestroyed || area.Destroying) return;
            area.Locals.Ints["SHELTER_LIVE_DIRTY"] = 1;
        };
    }

    /// <summary>Keeps a serialised copy of a creature for CreateAfterimage and returns its size</summary>
    [NwnxFunc(P, "PrepareAfterimage")]
    private static void PrepareAfterimage(NwnxCall n)
    {
        var orig = n.PopObject<Creature>();
        var st = Get(n);
        st.Snapshot = orig is null
            ? null : Persistence.ObjectSerializer.ToBytes(n.World, orig);
        // With no copy the id is reset as well, so CreateAfterimage cannot match a stale entry.
        st.SnapshotOf = st.Snapshot is null ? GameObject.InvalidId : orig!.Id;

        n.Push(st.Snapshot?.Length ?? 0);
    }

    /// <summary>Drops the kept copy</summary>
    [NwnxFunc(P, "ReleaseAfterimage")]
    private static void ReleaseAfterimage(NwnxCall n)
    {
        var st = Get(n);
        st.Snapshot = null;
        st.SnapshotOf = GameObject.InvalidId;
    }

    /// <summary>Creates a lifeless, invisible copy of a creature at a location and returns it</summary>
    [NwnxFunc(P, "CreateAfterimage")]
    private static void CreateAfterimage(NwnxCall n)
    {
        var orig = n.PopObject<Creature>();
        var area = n.PopObject<Area>();
        float x = n.PopFloat(), y = n.PopFloat(), z = n.PopFloat(), orient = n.PopFloat();
        int faction = n.PopInt();
        float animSpeed = n.PopFloat();

        // The copy PrepareAfterimage kept...
        var st = Get(n); var w = n.World;
        // Every argument is popped before this check.
        if (orig is null || area is null) { n.PushObject(GameObject.InvalidId); return; }

        // ...or one taken now.
        var bytes = st.SnapshotOf == orig.Id && st.Snapshot is { } cached
            ? cached : Persistence.ObjectSerializer.ToBytes(w, orig);
        var loc = new Location(area.Id, new(x, y, z), orient);
        if (bytes is null || Persistence.ObjectSerializer.FromBytes(w, bytes, loc, owner: null) is not Creature c)
        { n.PushObject(GameObject.InvalidId); return; }

        // The copy carries no items and no locals of its own.
        foreach (var old in c.Inventory.ToList()) w.Destroy(old);
        c.Inventory.Clear();
        c.Locals.Ints.Clear(); c.Locals.Floats.Clear(); c.Locals.Strings.Clear();
        c.Locals.Objects.Clear(); c.Locals.Locations.Clear();
        foreach (var k in c.Locals.Jsons.Keys.ToList()) c.Locals.Jsons.Remove(k);
        c.Locals.Ints["IS_SET_PIECE"] = 1;
        c.Locals.Ints["IS_VFX"] = 1;
        c.Plot = true;
        c.Lootable = false;
        w.Inventory.UseableOverrides[c.Id] = false;
        c.CurrentHitPoints = c.MaxHitPoints;

        // Factions 1 to 4 name the standard factions.
        int fac = faction is >= 1 and <= 4 ? w.Factions.StandardFaction(faction - 1) : faction;
        if (w.Factions.IsValidFaction(fac)) c.Faction = fac;

        // The location keeps the orientation in degrees, while AddToArea takes radians: 90 becomes
        // π/2, about 1.571.
        w.AddToArea(c, area, loc.Position, orient * MathF.PI / 180);

        // Invisible, always missed and passable.
        var ec = EffectConstants.Of(w);
        var fx = w.System<EffectSystem>();
        var inv = new Effect { Type = ec.VisualEffect, SubType = ec.Magical, Creator = c.Id };
        inv.Ints[0] = ec["VFX_DUR_INVISIBILITY"];
        inv.Floats[0] = 1;
        fx.Apply(inv, ec.Permanent, c, 0f);
        var miss = new Effect { Type = ec["EFFECT_TYPE_MISS_CHANCE"], SubType = ec.Extraordinary, Creator = c.Id };
        miss.Ints[0] = 100;
        fx.Apply(miss, ec.Permanent, c, 0f);
        fx.Apply(new Effect { Type = ec["EFFECT_TYPE_CUTSCENEGHOST"], SubType = ec.Extraordinary, Creator = c.Id }, ec.Permanent, c, 0f);

        // A speed of 1 leaves the copy's animations as they are and sends nothing.
        if (animSpeed != 1)
        {
            // Plays the copy's animations at the given speed.
            c.VisualTransforms ??= [];
            int scale = ec["OBJECT_VISUAL_TRANSFORM_ANIMATION_SPEED"];
            // The key's scope 0 matches the scope sent to clients.
            c.VisualTransforms[(0, scale)] = new() { From = animSpeed, To = animSpeed, StartTime = w.Time, PauseWithGame = true };
            w.Output?.Notify("visual-transform", c, new
            {
                transform = scale, scope = 0, from = animSpeed, value = animSpeed,
                lerp = 0, duration = 0f, pauseWithGame = true, behavior = 0, repeats = 0,
            });
        }
        w.MarkChanged(c);
        n.PushObject(c.Id);
    }

    /// <summary>Ten spell lists, one per spell level, from a level entry</summary>
    private static JsonArray SpellLists(Aurora.Formats.GffStruct entry, string prefix)
    {
        var outer = new JsonArray();
        // Lists are read as prefix plus 0 to 9, for example "KnownList0".
        for (int i = 0; i < 10; i++)
            outer.Add(new JsonArray(entry.GetList(prefix + i)
                .Select(s => (JsonNode?)(int)s.GetInt("Spell")).ToArray()));
        return outer;
    }

    /// <summary>A creature's advancement the way GetLevelHistory says it: class, ability, feats, skills and spells per level, plus the classes themselves</summary>
    public static JsonObject LevelHistory(World w, Creature c)
    {
        CreatureRules.EnsureInit(w, c);
        int skillCount = w.Resources.TwoDA("skills").RowCount;
        var levels = new JsonArray();

        // Levels come from the stat list, with a rank for every skill.
        var stats = c.Template.GetList("LvlStatList");
        if (stats.Count > 0)
            foreach (var e in stats)
            {
                var ranks = e.GetList("SkillList").Select(s => (int)s.GetInt("Rank")).ToList();
                while (ranks.Count < skillCount) ranks.Add(0);
                levels.Add(new JsonObject
                {
                    ["ability"] = (int)e.GetInt("LvlStatAbility", 6),
                    ["class"] = (int)e.GetInt("LvlStatClass"),
                    ["epic"] = (int)e.GetInt("EpicLevel"),
                    ["feats"] = new JsonArray(e.GetList("FeatList").Select(f => (JsonNode?)(int)f.GetInt("Feat")).ToArray()),
                    ["hitdie"] = (int)e.GetInt("LvlStatHitDie"),
                    ["known"] = SpellLists(e, "KnownList"),
                    ["skillpoints"] = (int)e.GetInt("SkillPoints"),
                    ["skills"] = new JsonArray(ranks.Select(r => (JsonNode?)r).ToArray()),
                    ["unknown"] = SpellLists(e, "KnownRemoveList"),
                });
            }

        // Without a stat list, one level of the first class.
        else if (c.Classes.Count > 0)
        {
            var empty = new Aurora.Formats.GffStruct(0u);
            levels.Add(new JsonObject
            {
                ["ability"] = 6, ["class"] = c.Classes[0].Class, ["epic"] = 0, ["feats"] = new JsonArray(),
                ["hitdie"] = 0, ["known"] = SpellLists(empty, "KnownList"), ["skillpoints"] = 0,
                ["skills"] = new JsonArray(Enumerable.Repeat((JsonNode?)0, skillCount).ToArray()),
                ["unknown"] = SpellLists(empty, "KnownList"),
            });
        }

        var classes = new JsonArray(c.Classes.Select(cc => (JsonNode?)new JsonObject
        {
            ["class"] = cc.Class,
            ["domain1"] = Math.Max(0, cc.Domain1),
            ["domain2"] = cc.Domain2 >= 0 ? cc.Domain2 : 1,
            ["school"] = Math.Max(0, cc.School),
        }).ToArray());
        return new JsonObject { ["classes"] = classes, ["levels"] = levels };
    }

    /// <summary>A creature's level history as JSON; empty lists for no creature</summary>
    [NwnxFunc(P, "GetLevelHistory")]
    private static void GetLevelHistory(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        n.Push(new Scripting.JsonValue(c is null ? new JsonObject { ["classes"] = new JsonArray(), ["levels"] = new JsonArray() }
            : LevelHistory(n.World, c)));
    }

    /// <summary>
    /// A missing key, a non-integer value or a node that is not an object all give the fallback.
    /// </summary>
    private static int Int(JsonNode? node, string key, int fallback = -1)
        => node is JsonObject o && o[key] is JsonValue v && v.TryGetValue<int>(out var r) ? r : fallback;

    /// <summary>Replays the levels of a history that the creature lacks, while the given xp allows; returns how many, or -1 if the creature's levels are not a prefix of the history</summary>
    [NwnxFunc(P, "RestoreLevelHistory")]
    private static void RestoreLevelHistory(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        var history = n.PopJson();
        int xp = n.PopInt();

        // The history needs levels and classes, none with a class below 0.
        if (c is null
            || history.Node is not JsonObject obj
            || obj["levels"] is not JsonArray levels
            || obj["classes"] is not JsonArray classes
            || levels.Any(l => Int(l, "class", -1) < 0)
            || classes.Any(cl => Int(cl, "class", -1) < 0)) { n.Push(-1); return; }

        // The creature's levels must be a prefix of the history.
        var w = n.World;
        // Only the class of each held level is compared; feats, skills and spells of held levels
        // are not checked.
        var have = LevelHistory(w, c)["levels"]!.AsArray();
        if (have.Count > levels.Count)
        {
            n.Push(-1);
            return;
        }
        for (int i = 0; i < have.Count; i++)
            if (Int(have[i], "class", -1) != Int(levels[i], "class", -1))
            {
                n.Push(-1);
                return;
            }

        // The missing levels go through the normal level-up rules.
        int restored = 0;
        // Levels are replayed in order and the loop stops at the first one the xp cannot reach:
        // with 2 levels held, 5 recorded and xp enough for level 4, levels 3 and 4 are restored
        // and 2 is returned.
        for (int i = have.Count; i < levels.Count; i++)
        {
            // Index i holds level i + 1.
            int at = i + 1;
            if (at > CreatureRules.MaxLevel || xp < CreatureRules.XPForLevel(w, at)) break;

            var l = levels[i]!.AsObject();
            var choice = new Progression.LevelChoice
            {
                Class = Int(l, "class"),
                Ability = Int(l, "ability") is >= 0 and <= 5 ? Int(l, "ability") : -1,
            };
            if (l["skills"] is JsonArray skills)
                for (int j = 0; j < skills.Count; j++)
                    if (skills[j] is JsonValue v && v.TryGetValue<int>(out int r) && r > 0)
                        choice.Skills[j] = r;
            if (l["feats"] is JsonArray feats)
                choice.Feats.AddRange(feats.OfType<JsonValue>().Select(f => f.TryGetValue<int>(out int r) ? r : -1).Where(f => f >= 0));
            if (l["known"] is JsonArray known)
                for (int j = 0; j < known.Count; j++)
                    if (known[j] is JsonArray spells && spells.Count > 0)
                        choice.Spells[j] = spells.OfType<JsonValue>().Select(s => s.TryGetValue<int>(out int r) ? r : -1).Where(s => s >= 0).ToList();
            // Domains and school come from the first class entry for that class.
            if (classes.FirstOrDefault(cl => Int(cl, "class") == choice.Class) is JsonObject cl)
            {
                choice.Domain1 = Int(cl, "domain1");
                choice.Domain2 = Int(cl, "domain2");
                choice.School = Int(cl, "school");
            }

            var plan = Progression.ProgressionRules.Plan(w, c, choice);

            // A recorded hit die is used instead of a new roll.
            int hp = Int(l, "hitdie");
            // A hit die of 0 or less, as written for creatures without a stat list, leaves the
            // roll to the applier.
            Progression.LevelApplier.Apply(w, c, choice, plan, hitDie: hp <= 0 ? null : hp);
            restored++;
        }

        // The given xp is set last.
        c.Experience = Math.Max(0, xp);
        w.MarkChanged(c);
        n.Push(restored);
    }
}
