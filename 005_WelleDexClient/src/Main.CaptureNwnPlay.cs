/*
 * Scripted capture runs that drive the client the way a player would and save named screenshots
 * into a directory. Each run first waits up to about 60 s for the session to have a controlled
 * character. It then issues UI calls or server requests and polls shared state (Inventory, the
 * player list panel, the session's object table) with short waits until a change shows. At the end
 * it quits the process with exit code 0, or 1 when a required precondition fails. The inventory
 * run gathers server notifications into a list through the session event, and Notice scans only
 * the entries added after it starts.
 */
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI;
using WelleDex.Client.UI.CharGen;
using WelleDex.Client.UI.Classic.Creation;
using WelleDex.Client.UI.Classic.Sheets;
using WelleDex.Net;
using System.Text.Json;

namespace WelleDex.Client;

public partial class Main : Node3D
{
    /// NWN: exercise the inventory, a container, a merchant and examining an
    /// item, with a screenshot after each step.
    private async Task CaptureNwnInventory(string dir)
    {
        Directory.CreateDirectory(dir);
        // Polls 600 times at 0.1 s, so for up to about 60 s, and stops as soon as both the area
        // and the controlled character exist.
        for (var i = 0; i < 600 && (_session.Area == null || _session.Controlled == null); i++)
            await Wait(0.1);
        if (_session.Area == null || _session.Controlled == null)
        {
            GD.PrintErr("[nwn-inv] no area or controlled character after 60 s");
            GetTree().Quit(1);
            return;
        }
        // Both names are matched by Nearest as case-insensitive substrings of display names, so
        // "Chest" also matches "Small Chest".
        var containerName = _args.GetValueOrDefault("nwn-container", "Chest");
        var merchant = _args.GetValueOrDefault("nwn-merchant", "Barrel");
        var notices = new List<NotifyMessage>();
        // Subscribed before any request is sent so no notification is missed, and removed again
        // just before quitting.
        _session.NotifyReceived += notices.Add;

        await Wait(2.0);
        _input.ToggleInventory?.Invoke();
        // Waits up to 10 s for carried items to appear after the inventory opens, then a fixed 3 s
        // for the UI to settle.
        for (var i = 0; i < 100 && Inventory.Carried.Count == 0; i++)
            await Wait(0.1);
        await Wait(3.0);
        GD.Print($"[nwn-inv] gold {Inventory.Gold}, {Inventory.Carried.Count} carried, equipped [{string.Join(", ", Inventory.Equipped.Values.Select(e => $"{e.Slot}:{e.Name}"))}]");
        await Shot(dir, "01_inventory");

        // Equip the first weapon carried.
        var weapon = Inventory.Carried.FirstOrDefault(f =>
            f.Bag == 0 && f.Info?.Category == "weapon" && ((f.Info?.Slots ?? 0) & 16) != 0);
        // Only top-level items (Bag 0) qualify, and the Slots mask must have the bit with value 16
        // set; a missing Info makes the mask 0 and rules the item out.
        if (weapon != null)
        {
            _session.Request("equip", new { item = weapon.Id });
            // Polls for up to 5 s until the item's id shows among the equipped entries; the log
            // line then reports whether it got there.
            for (var i = 0; i < 50 && !Inventory.Equipped.Values.Any(e => e.Id == weapon.Id); i++)
                await Wait(0.1);
            await Wait(2.0);
            GD.Print($"[nwn-inv] equipped {weapon.Name}: {Inventory.Equipped.Values.Any(e => e.Id == weapon.Id)}");
            await Shot(dir, "02_equipped");
        }

        // Open the nearest container and take its first item.
        if (Nearest(containerName) is uint chest)
        {
            _session.Send(new ActionRequestMessage { Action = ActionKind.Use, Target = chest }.Write(), true);
            // Waits up to 15 s; the message itself is read back from the full list afterwards.
            await Notice(notices, "container-open", 15);
            await Wait(1.5);
            var opened = notices.LastOrDefault(n => n.Kind == "container-open");
            // Logs the JSON length, or 0 when no open notice arrived.
            GD.Print($"[nwn-inv] container {chest}: {opened?.Json.Length ?? 0} bytes");
            await Shot(dir, "03_container");
            if (opened != null)
            {
                var take = Items(opened).FirstOrDefault();
                // FirstOrDefault on an empty container yields the default tuple, whose id is 0, so
                // nothing is taken.
                if (take.id != 0)
                {
                    _session.Request("container-take", new { item = take.id });
                    // Polls up to 4 s for the taken id to appear among carried items.
                    for (var i = 0; i < 40 && !Inventory.Carried.Any(c => c.Id == take.id); i++)
                        await Wait(0.1);
                    await Wait(1.5);
                    GD.Print($"[nwn-inv] took {take.name}: {Inventory.Carried.Any(c => c.Id == take.id)}");
                    await Shot(dir, "04_taken");
                }
            }
            // Sent whether or not the open notice arrived.
            _session.Request("container-close", null);
            await Wait(1.0);
        }

        // Buy the cheapest item from the nearest merchant and sell a consumable.
        if (Nearest(merchant) is uint m)
        {
            _session.Send(new ActionRequestMessage { Action = ActionKind.Use, Target = m }.Write(), true);
            var opened = await Notice(notices, "store-open", 20);
            await Wait(2.0);
            await Shot(dir, "05_store");
            if (opened != null)
            {
                // Entries priced 0 or less are dropped and the rest are sorted by ascending price,
                // so stock[0] is the cheapest; prices 0, 12 and 5 give the order 5, 12.
                using var doc = JsonDocument.Parse(opened.Json);
                var stock = doc.RootElement.GetProperty("items").EnumerateArray()
                    .Select(e => (id: e.GetProperty("id").GetUInt32(), name: e.GetProperty("name").GetString()!, price: e.GetProperty("price").GetInt32()))
                    .Where(e => e.price > 0).OrderBy(e => e.price).ToList();
                GD.Print($"[nwn-inv] store: {stock.Count} items for sale");
                if (stock.Count > 0)
                {
                    // The loop ends on any change in gold within 5 s, not only on a drop by the
                    // listed price.
                    var gold = Inventory.Gold;
                    _session.Request("store-buy", new { item = stock[0].id });
                    for (var i = 0; i < 50 && Inventory.Gold == gold; i++)
                        await Wait(0.1);
                    await Wait(2.5);
                    GD.Print($"[nwn-inv] bought {stock[0].name} for {stock[0].price}: gold {gold} -> {Inventory.Gold}");
                    await Shot(dir, "06_bought");
                }
                // Looked up after the purchase, so an item just bought can be the one sold.
                var sell = Inventory.Carried.FirstOrDefault(l => l.Bag == 0 && l.Info?.Category == "consumable");
                if (sell != null)
                {
                    var gold = Inventory.Gold;
                    _session.Request("store-sell", new { item = sell.Id });
                    for (var i = 0; i < 50 && Inventory.Gold == gold; i++)
                        await Wait(0.1);
                    await Wait(2.5);
                    GD.Print($"[nwn-inv] sold {sell.Name}: gold {gold} -> {Inventory.Gold}");
                    await Shot(dir, "07_sold");
                }
            }
        }

        // Examine an item that carries properties.
        var magic = Inventory.Carried.FirstOrDefault(m => m.Bag == 0 && (m.Info?.Properties.Count ?? 0) > 0);
        // An item qualifies when it sits at top level and its Info lists at least one property; a
        // null Info counts as none.
        if (magic != null)
        {
            // The @ prefix lets the C# keyword object serve as the payload's property name.
            _session.Request("examine", new { @object = magic.Id });
            var examined = await Notice(notices, "examine", 5);
            await Wait(1.0);
            GD.Print($"[nwn-inv] examined {magic.Name}: {examined != null}");
            await Shot(dir, "08_examine");
        }
        _session.NotifyReceived -= notices.Add;
        GetTree().Quit(0);
    }

    /// <summary>
    /// Returns the id of the matching object nearest the controlled character's network position,
    /// or null when no display name contains the text; the controlled character must already be
    /// set, and it can match too.
    /// </summary>
    private uint? Nearest(string name)
    {
        var here = _session.Controlled!.NetPosition;
        return _session.Objects.Values
            .Where(o => o.DisplayName.Contains(name, StringComparison.OrdinalIgnoreCase))
            .OrderBy(o => o.NetPosition.DistanceTo(here))
            .Select(o => (uint?)o.ObjectId).FirstOrDefault();
    }

    /// <summary>
    /// Remembers the list length at the start so that only notices appended after the call count.
    /// It polls every 0.1 s for seconds × 10 rounds (15 s gives 150 rounds) and returns the latest
    /// matching notice, or null on timeout.
    /// </summary>
    private async Task<NotifyMessage?> Notice(List<NotifyMessage> seen, string kind, double seconds)
    {
        var from = seen.Count;
        for (var i = 0; i < seconds * 10; i++)
        {
            if (seen.Skip(from).LastOrDefault(n => n.Kind == kind) is NotifyMessage m)
                return m;
            await Wait(0.1);
        }
        return null;
    }

    /// <summary>
    /// Reads the id and name of each entry in the "items" array of the notice's JSON; a null name
    /// becomes an empty string.
    /// </summary>
    private static IEnumerable<(uint id, string name)> Items(NotifyMessage n)
    {
        using var doc = JsonDocument.Parse(n.Json);
        // Sellarenlised with ToList because the document is disposed on return; a lazy sequence
        // would read it afterwards.
        return doc.RootElement.GetProperty("items").EnumerateArray()
            .Select(e => (e.GetProperty("id").GetUInt32(), e.GetProperty("name").GetString() ?? "")).ToList();
    }

    /// NWN: open the party list, invite another player, hand over leadership,
    /// toggle Dislike, open the radial menu on them, then answer an invitation.
    private async Task CaptureNwnParty(string dir)
    {
        Directory.CreateDirectory(dir);
        // First throws if no PlayerListPanel exists anywhere under the root.
        var list = GetTree().Root.FindChildren("*", recursive: true, owned: false)
            .OfType<PlayerListPanel>().First();
        // All is true on an empty list, so this keeps waiting until the server lists some player
        // other than the controlled one, up to 60 s, asking for the list once a second.
        for (var i = 0; i < 600 && (_session.Controlled == null || list.State.Players.All(p => p.Self)); i++)
        {
            // i steps by 0.1 s, so a refresh goes out at 0 s, 1 s, 2 s and so on.
            if (i % 10 == 0) list.Refresh();
            await Wait(0.1);
        }
        await Wait(3.0);
        list.Toggle();
        // After the panel opens, waits up to 10 s for it to list anyone.
        for (var i = 0; i < 100 && list.State.Players.Count == 0; i++)
            await Wait(0.1);
        await Wait(1.0);
        await Shot(dir, "01_list");
        // Takes the first listed entry.
        var other = list.State.Players.FirstOrDefault();
        if (other == null)
        {
            GD.PrintErr("[nwn] nobody else on the list");
            GetTree().Quit(1);
            return;
        }
        GD.Print($"[nwn] inviting {other.Name} ({other.Id})");
        list.Invite(other.Id);
        await Wait(2.0);
        await Shot(dir, "02_invited");
        // Waits up to 30 s for the panel to report party membership, which needs the invited
        // player to accept.
        for (var i = 0; i < 300 && !list.State.InParty; i++)
            await Wait(0.1);
        await Wait(1.5);
        await Shot(dir, "03_joined");
        list.Transfer(other.Id);
        await Wait(2.0);
        await Shot(dir, "04_leader");
        // Dislike is set and then cleared again, so the relation ends as it started.
        list.SetLike(other.Id, false);
        await Wait(2.0);
        await Shot(dir, "05_dislike");
        list.SetLike(other.Id, true);
        await Wait(1.0);
        list.Toggle();

        // The radial menu step runs only if the other player's id is in the session's object
        // table.
        if (_session.Objects.TryGetValue(other.Id, out var view))
        {
            var camera = GetViewport().GetCamera3D();
            if (camera != null)
            {
                var ring = GetTree().Root.FindChildren("*", recursive: true, owned: false)
                    .OfType<WelleDex.Client.UI.RadialMenu>().First();
                // The ring is placed at the screen point projected from 1.1 units above the
                // object's position.
                ring.Open(view, camera.UnprojectPosition(view.GlobalPosition + Vector3.Up * 1.1f));
                await Wait(1.0);
                // The extra wait is made only when a "Party" entry was found and chosen.
                if (ring.Choose("Party"))
                    await Wait(0.6);
                await Shot(dir, "06_radial_party");
                GD.Print("[nwn] party ring: " + string.Join(", ", ring.Labels));
                ring.Close();
            }
        }

        // Waits up to 40 s for an invitation; 0 means none is open. The invitation is answered
        // either way.
        for (var i = 0; i < 400 && list.OpenInvitation == 0; i++)
            await Wait(0.1);
        await Wait(1.0);
        await Shot(dir, "07_invitation");
        list.AnswerOpenInvitation("accept");
        await Wait(2.0);
        // Reopens the list that was closed before the radial menu step.
        list.Toggle();
        await Wait(1.0);
        await Shot(dir, "08_rejoined");
        GD.Print($"[nwn] in party: {list.State.InParty}, players: {string.Join(", ", list.State.Players.Select(p => p.Name))}");
        GetTree().Quit(0);
    }

    /// NWN: play for a set time, answering conversations, clicking NUI
    /// elements and levelling up on cue, with a screenshot every ten seconds.
    private async Task CaptureNwnPlay(string dir)
    {
        // Unlike the inventory run, there is no bail-out when this wait times out.
        Directory.CreateDirectory(dir);
        for (var i = 0; i < 600 && (_session.Area == null || _session.Controlled == null); i++)
            await Wait(0.1);

        // Track the open conversation and how many lines have arrived.
        DialogMessage? step = null;
        var steps = 0;
        var answered = 0;
        var shot = 0;
        var answeredAt = 0.0;
        // step holds only the latest line that has not ended, and steps counts every dialog
        // message, including the ending one.
        _session.DialogReceived += msg => { step = msg.Ended ? null : msg; steps++; };

        // NUI clicks as window:element, conversation replies and level-up times.
        var clicks = new Queue<string>((_args.GetValueOrDefault("nui-click", "")).Split(',', StringSplitOptions.RemoveEmptyEntries));
        // Each option is split on commas with empty entries dropped, so a missing option gives an
        // empty queue. For example, nwn-replies "2,esc" answers with key 2, then Escape, and then
        // "1" from there on.
        var picks = new Queue<string>((_args.GetValueOrDefault("nwn-replies", "")).Split(',', StringSplitOptions.RemoveEmptyEntries));
        // Level-up times are in seconds since the start; double.Parse throws on an entry that is
        // not a number.
        var levelUps = new Queue<double>(_args.GetValueOrDefault("play-levelup", "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries).Select(double.Parse));
        var seconds = double.Parse(_args.GetValueOrDefault("play-seconds", "120"));
        // Time of the next periodic screenshot, raised by 10 s each time one is taken.
        var next = 10.0;
        var clickAfter = double.Parse(_args.GetValueOrDefault("nui-click-after", "0"));
        var start = Time.GetTicksMsec();
        // Elapsed seconds from the millisecond tick counter; 12500 ms gives 12.5.
        double Since() => (Time.GetTicksMsec() - start) / 1000.0;
        while (Since() < seconds)
        {
            // Times are checked in queue order, at most one per pass, so an earlier time queued
            // behind a later one waits for it.
            if (levelUps.Count > 0 && Since() >= levelUps.Peek())
            {
                levelUps.Dequeue();
                await PlayLevelUp(dir, $"{++shot:00}_levelup");
            }
            if (clicks.Count > 0 && Since() >= clickAfter)
            {
                var parts = clicks.Peek().Split(':');
                // An entry stays queued until the window it names exists; it is removed only after
                // its click is tried.
                if (parts.Length == 2 && Nui.Find(parts[0]) != null)
                {
                    await Wait(1.5);
                    await Shot(dir, $"{++shot:00}_nui_{parts[1].ToLowerInvariant()}");
                    GD.Print($"[nwn-play] click {parts[0]}:{parts[1]}: {(Nui.Click(parts[0], parts[1]) ? "ok" : "not found")}");
                    clicks.Dequeue();
                    await Wait(1.5);
                }
            }
            // Answers when a new message has arrived since the last answer, or answers the same
            // open line again once more than 4 s have passed.
            if (step is { Ended: false } open && (steps > answered || Since() - answeredAt > 4))
            {
                answered = steps;
                answeredAt = Since();
                GD.Print($"[nwn-play] {open.SpeakerName}: {open.Text} | {string.Join(" | ", open.Replies.Select(r => r.Item2))}");
                // Screenshot the line, then answer with the next reply key.
                await Wait(1.5);
                await Shot(dir, $"{++shot:00}_line");
                var pick = picks.Count > 0 ? picks.Dequeue() : "1";
                // A numeric pick maps to Key0 plus that number, so "3" presses Key3; any other
                // text than "esc" that is not a number makes int.Parse throw.
                await PressKey(pick == "esc" ? Key.Escape : Key.Key0 + int.Parse(pick));
                await Wait(0.5);
            }
            // Produces names such as "07_at_20s".
            if (Since() >= next)
            {
                next += 10;
                await Shot(dir, $"{++shot:00}_at_{(int)Since()}s");
            }
            await Wait(0.2);
        }
        GetTree().Quit(0);
    }

    /// NWN: level up through the modern window: pick the class, take the
    /// recommendations and capture each step before applying.
    private async Task ModernLevelUp(string dir, int cls, Func<string, string> name)
    {
        // Returns without doing anything if no LevelUpWindow is in the tree.
        var lvl = Find<LevelUpWindow>();
        if (lvl == null) return;
        lvl.Open();
        await Wait(2.0);
        await Shot(dir, name("1_classes"));
        lvl.SetClass(cls);
        await Wait(1.0);
        lvl.Recommend("all");
        await Wait(1.5);
        var i = 2;
        foreach (var step in new[] { LevelUpWindow.Step.Ability, LevelUpWindow.Step.Options,
            LevelUpWindow.Step.Skills, LevelUpWindow.Step.Feats, LevelUpWindow.Step.Spells,
            LevelUpWindow.Step.Confirm })
        {
            lvl.GoTo(step);
            await Wait(0.8);
            // A shot is taken only if GoTo actually reached the step, and i advances only then, so
            // the file numbers stay consecutive.
            if (lvl.Current == step) await Shot(dir, name($"{i++}_{step.ToString().ToLowerInvariant()}"));
        }
        // Applied after every step has been visited, whether or not each one was reachable.
        lvl.Apply();
    }

    /// NWN: the same through the classic window: take the recommendations
    /// and press OK on each step.
    private async Task ClassicLevelUp(string dir, Func<string, string> name)
    {
        var lvl = ClassicCreation.LevelUp;
        if (lvl == null) return;
        lvl.Open();
        await Wait(2.0);
        // At most nine rounds; the loop stops once the window is hidden or the OK press fails.
        for (var step = 1; step <= 9 && lvl.Visible; step++)
        {
            await Shot(dir, name($"{step}_step"));
            if (lvl.CanPress("RecommendButton")) lvl.Press("RecommendButton");
            await Wait(0.8);
            if (!lvl.Press("OkButton")) break;
            await Wait(1.2);
        }
    }

    private async Task PlayLevelUp(string dir, string name)
    {
        // The button lives on the sheet: open it the way a player would.
        var sheet = Find<ClassicCharacterSheet>();
        // Toggled only when hidden, so a sheet that is already open stays open.
        if (sheet != null && !sheet.Visible) sheet.Toggle();
        await Wait(1.5);
        await Shot(dir, name + "_0_sheet");
        // Uses the sheet's own delegate when a sheet exists and the delegate is set; otherwise it
        // falls back to Character.LevelUpRequested.
        var request = sheet?.LevelUpRequested;
        if (request != null) request();
        else Character.LevelUpRequested?.Invoke();
        await Wait(3.0);
        var lvl = ClassicCreation.LevelUp;
        GD.Print($"[nwn-play] level-up window {(lvl is { Visible: true } ? "open" : "not open")}, input {(PlayerInput.Blocked ? "blocked" : "free")}");
        await Shot(dir, name + "_1_window");
        // Step through the window the way a player would: take the
        // recommendations, accept, and continue until everything is chosen.
        for (var step = 2; step <= 10 && lvl is { Visible: true }; step++)
        {
            // Each step's shot is taken after OK and numbered from 2, because 0 and 1 are the
            // sheet and window shots; the loop allows at most nine rounds.
            if (lvl.CanPress("RecommendButton")) lvl.Press("RecommendButton");
            await Wait(0.8);
            if (!lvl.Press("OkButton")) break;
            await Wait(1.2);
            await Shot(dir, $"{name}_{step}_step");
        }
        await Wait(2.0);
        GD.Print($"[nwn-play] after the level-up: window {(lvl is { Visible: true } ? "open" : "closed")}, input {(PlayerInput.Blocked ? "blocked" : "free")}");
        await Shot(dir, name + "_9_after");
    }

    /// <summary>
    /// First node of type T anywhere under the root, including nodes that are not owned, or null.
    /// </summary>
    private T? Find<T>() where T : Node => GetTree().Root.FindChildren("*", recursive: true, owned: false).OfType<T>().FirstOrDefault();

    /// NWN: level the controlled character up a given number of times through
    /// the classic or modern window, capturing each step and the sheet at the end.
    private async Task CaptureNwnLevelUp(string dir)
    {
        Directory.CreateDirectory(dir);
        for (var i = 0; i < 600 && _session.Controlled == null; i++)
            await Wait(0.1);
        GD.Print($"[nwn-levelup] controlling {_session.ControlledId}");
        // Give the area time to load.
        await Wait(8.0);
        await Shot(dir, "00_ready");
        // Class 10 and one level are used when an option is missing or not an integer.
        int cls = int.TryParse(_args.GetValueOrDefault("levelup-class"), out int ci) ? ci : 10;
        int levels = int.TryParse(_args.GetValueOrDefault("levelups"), out int li) ? li : 1;
        // Shot names get an L{level} prefix, so the first modern shot of level 2 is
        // "L2_1_classes".
        for (var level = 1; level <= levels; level++)
        {
            // The interface setting is read again for each level.
            if (Settings.Current.Interface.Classic)
                await ClassicLevelUp(dir, l => $"L{level}_{l}");
            else
                await ModernLevelUp(dir, cls, l => $"L{level}_{l}");
            await Wait(2.5);
            await Shot(dir, $"L{level}_9_after");
        }
        // Open the character sheet.
        Character.Toggle();
        await Wait(1.5);
        await Shot(dir, "99_sheet");
        GetTree().Quit(0);
    }
}
