/*
 * Scripted capture runs for the client. Each method creates its output directory, waits in 0.1 s
 * steps for the session to be ready (the controlled character, and in most runs the area, NUI
 * windows or a chat cue), then drives the game through a fixed script of wire requests, simulated
 * input and UI calls. Between steps it saves screenshots with Shot into that directory and logs
 * what it saw. The methods share _session, _args, _input, _camera and the UI panels. They end by
 * quitting the scene tree with exit code 0, or with 1 when a required wait times out.
 */
namespace WelleDex.Client;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Preferences;
using WelleDex.Client.UI;
using WelleDex.Client.UI.Nui;
using WelleDex.Client.Views;
using WelleDex.Game;
using WelleDex.Net;

public partial class Main : Node3D
{
    /// <summary>
    /// The movement capture: wait for the area and the controlled character,
    /// walk to a nearby point, drive forward, use the nearest door, photograph each step.
    /// </summary>
    private async Task CaptureNwn(string dir)
    {
        Directory.CreateDirectory(dir);
        // Polls at most 600 times at 0.1 s, about 60 s, and stops early once both the area and the
        // controlled character exist; awaiting Wait keeps frames running while it polls.
        for (int i = 0; i < 600 && (_session.Area == null || _session.Controlled == null); i++)
        {
            await Wait(0.1);
        }
        // Checked again because the loop also ends on timeout; exit code 1 marks the failed run.
        if (_session.Area == null || _session.Controlled == null)
        {
            GD.PrintErr("[nwn] no area or controlled character after 60 s");
            GetTree().Quit(1);
            return;
        }
        GD.Print($"[nwn] in {_session.Area.Info.ResRef} with {_session.Objects.Count} objects; controlling {_session.ControlledId}");
        await Wait(2.0);
        await Shot(dir, "01_arrived");

        // Walk: a move order to a point beside the start.
        Godot.Vector3 start = _session.Controlled.NetPosition;
        // The target is 3 units along X and Y from the start with Z kept, e.g. start (10, 20, 0)
        // gives (13, 23, 0); the Godot vector is copied by hand into the System.Numerics vector
        // the message carries, and Run = false asks for a walk.
        _session.Send(new ActionRequestMessage { Action = ActionKind.MoveTo, Position = new System.Numerics.Vector3(start.X + 3, start.Y + 3, start.Z), Run = false }.Write());
        await Wait(1.0);
        // One shot 1 s into the move, the next 3 s later, once the move should be done.
        await Shot(dir, "02_walking");
        await Wait(3.0);
        await Shot(dir, "03_arrived_at_target");
        GD.Print($"[nwn] moved from {start} to {_session.Controlled.NetPosition}");

        // Drive: hold forward and let it run for a while.
        Godot.Vector3 before = _session.Controlled.NetPosition;
        // Simulates holding the move_forward action; the shot below is taken while it is still
        // held, and the release afterwards ends the drive.
        Input.ActionPress("move_forward");
        await Wait(1.5);
        await Shot(dir, "04_driving");
        Input.ActionRelease("move_forward");
        await Wait(1.0);
        GD.Print($"[nwn] drove from {before} to {_session.Controlled.NetPosition}");

        // Use a door if there is one.
        Godot.Vector3 here = _session.Controlled.NetPosition;
        // The nearest door to where the drive ended; FirstOrDefault yields null when the area has
        // no door, which skips the whole door step.
        ObjectView door = _session.Objects.Values
            .Where(o => o.Kind == ObjectKind.Door)
            .OrderBy(o => o.NetPosition.DistanceTo(here))
            .FirstOrDefault();
        if (door != null)
        {
            // The Open bit is recorded before the interact request so the loop below can see it
            // change.
            bool open = (door.Flags & ObjectFlags.Open) != 0;
            _session.Send(new ActionRequestMessage { Action = ActionKind.Interact, Target = door.ObjectId }.Write());
            // Waits up to 100 × 0.1 s = 10 s for the Open bit to differ from the recorded one; if
            // it never changes the run still goes on, and the log shows both states.
            for (int i = 0; i < 100 && ((door.Flags & ObjectFlags.Open) != 0) == open; i++)
            {
                await Wait(0.1);
            }
            await Wait(1.5);
            await Shot(dir, "05_door");
            GD.Print($"[nwn] door {door.ObjectId} was {(open ? "open" : "closed")}, now {((door.Flags & ObjectFlags.Open) != 0 ? "open" : "closed")}");
        }
        GetTree().Quit(0);
    }

    /// <summary>
    /// The action capture: the quickbar, the character sheet, the spellbook,
    /// a mode, a spell, a feat and rest, each photographed.
    /// </summary>
    private async Task CaptureNwnActions(string dir)
    {
        Directory.CreateDirectory(dir);
        // Only the controlled character is awaited here; the area is not checked.
        for (int i = 0; i < 600 && _session.Controlled == null; i++)
        {
            await Wait(0.1);
        }
        if (_session.Controlled == null)
        {
            GD.PrintErr("[nwn] no controlled character after 60 s");
            GetTree().Quit(1);
            return;
        }
        await Wait(4.0);
        await Shot(dir, "01_quickbar");

        // The character sheet: abilities, then feats.
        Character.Toggle();
        await Wait(2.0);
        await Shot(dir, "02_sheet");
        // Tab 1 is photographed as the feats tab; tab 0 is shown again before closing.
        Character.ShowTab(1);
        await Wait(0.8);
        await Shot(dir, "03_sheet_feats");
        Character.ShowTab(0);
        Character.Close();

        // The spellbook.
        Spellbook.Toggle();
        await Wait(1.5);
        await Shot(dir, "04_spellbook");
        Spellbook.Close();

        AbilityBook book = ActionBar.Book;
        GD.Print($"[nwn] {book.Spells.Count} spells, {book.Feats.Count} feats, {book.Modes.Count} modes, {book.Skills.Count} skills, {book.Items.Count} items");

        // Mode 0 is toggled only if the ability book lists it, switched on for the shot and off
        // again afterwards.
        if (book.Modes.Any(m => m.Mode == 0))
        {
            _session.Request("action-mode", new { mode = 0, on = true });
            await Wait(1.5);
            await Shot(dir, "05_detect_mode");
            _session.Request("action-mode", new { mode = 0, on = false });
            await Wait(1.0);
        }

        // A spell with casts left.
        BookSpell spell = book.Spells.FirstOrDefault(s => s.Ready > 0 && s.Class != 255);
        if (spell != null)
        {
            GD.Print($"[nwn] casting {spell.Spell} ({spell.Class}, level {spell.Level})");
            _session.Request("cast-spell", new { spell = spell.Spell, @class = spell.Class, meta = spell.Meta, target = _session.ControlledId });
            await Wait(0.7);
            await Shot(dir, "06_casting");
            await Wait(2.5);
            await Shot(dir, "07_cast");
        }

        // A feat with uses left.
        FeatAbility feat = book.Feats.FirstOrDefault(f => f.Uses > 0);
        if (feat != null)
        {
            GD.Print($"[nwn] using feat {feat.Feat} ({feat.Uses} left)");
            _session.Request("use-feat", new { feat = feat.Feat, sub = 0 });
            await Wait(3.5);
            await Shot(dir, "08_feat_used");
        }

        // Rest is requested whatever the earlier steps found.
        _session.Request("rest");
        await Wait(3.0);
        await Shot(dir, "09_resting");
        GetTree().Quit(0);
    }

    /// <summary>
    /// The fight capture: waits for each stage the module announces — melee,
    /// saves, a caster, a dying creature, a lethal trap — photographs it, and
    /// respawns after the death.
    /// </summary>
    private async Task CaptureNwnCombat(string dir)
    {
        Directory.CreateDirectory(dir);
        // Holds the text after the "BC " prefix of each chat line, e.g. "BC goblins spawned"
        // stores "goblins spawned"; both the chat handler and WaitFor lock it.
        var marks = new List<string>();
        void OnChat(ChatMessage chat)
        {
            if (chat.Text.StartsWith("BC ", System.StringComparison.Ordinal))
                lock (marks)
                    marks.Add(chat.Text[3..]);
        }
        // Polls seconds × 10 times at 0.1 s, so 30 gives 300 tries; marks are never removed and
        // matched by prefix, so a stage announced before its wait began still counts. On timeout
        // it logs and returns false, and the caller skips only that stage.
        async Task<bool> WaitFor(string step, double seconds)
        {
            for (int i = 0; i < seconds * 10; ++i)
            {
                lock (marks)
                    if (marks.Any(m => m.StartsWith(step, System.StringComparison.Ordinal)))
                        return true;
                await Wait(.1);
            }
            GD.PrintErr($"[nwn-combat] no \"BC {step}\" after {seconds} s");
            return false;
        }
        // Subscribed before waiting for the area, so announcements sent during loading are kept.
        _session.ChatReceived += OnChat;
        for (int i = 0; i < 600 && (_session.Area == null || _session.Controlled == null); i++)
        {
            await Wait(0.1);
        }
        if (_session.Area == null || _session.Controlled == null)
        {
            GD.PrintErr("[nwn-combat] no area or controlled character after 60 s");
            GetTree().Quit(1);
            return;
        }
        await Wait(1.0);
        await Shot(dir, "01_arrived");

        // Nearest creature, measured from the controlled character's position at call time, whose
        // display name contains the text case-insensitively; a null name counts as no match.
        ObjectView Foe(string name)
        {
            Godot.Vector3 here = _session.Controlled.NetPosition;
            return _session.Objects.Values
                .Where(o => o.Kind == ObjectKind.Creature && (o.DisplayName?.Contains(name, StringComparison.OrdinalIgnoreCase) ?? false))
                .OrderBy(o => o.NetPosition.DistanceTo(here))
                .FirstOrDefault();
        }

        // Melee: click the nearest goblin and attack it.
        if (await WaitFor("goblins", 30))
        {
            // The pause after the marker gives the creatures time to appear in _session.Objects
            // before the search.
            await Wait(0.6);
            ObjectView foe = Foe("Goblin");
            if (foe != null)
            {
                GD.Print($"[nwn-combat] clicking {foe.DisplayName} {foe.ObjectId}");
                // Selecting in the HUD stands in for the click; the attack order is sent on its
                // own, and both are skipped when no goblin is found.
                _input.HudState?.Select(foe.ObjectId);
                _session.Send(new ActionRequestMessage { Action = ActionKind.Attack, Target = foe.ObjectId }.Write());
            }
            await Wait(1.6);
            await Shot(dir, "02_fight");
            await Wait(1.2);
            await Shot(dir, "03_fight_later");
        }

        // The effect icons and the saving throws.
        if (await WaitFor("saves", 30))
        {
            await Wait(0.8);
            await Shot(dir, "04_effects_and_saves");
        }

        // A caster's missiles, then a dying creature.
        if (await WaitFor("caster", 20))
        {
            // Each later stage waits for its own marker with its own timeout; a missing marker
            // skips only its shots.
            await Wait(5.8);
            await Shot(dir, "05_missiles");
        }
        if (await WaitFor("dying", 40))
        {
            await Wait(1.5);
            await Shot(dir, "06_dying");
        }

        // The module's lethal trap: the death panel, then a respawn.
        if (await WaitFor("lethal", 30))
        {
            await Wait(3.5);
            await Shot(dir, "07_death_panel");
            // The Dead flag is logged before and after the respawn request, so the log shows
            // whether the respawn cleared it.
            GD.Print($"[nwn-combat] dead: {(_session.Controlled.Flags & ObjectFlags.Dead) != 0}");
            _session.Request("respawn");
            await Wait(2.5);
            await Shot(dir, "08_respawned");
            GD.Print($"[nwn-combat] dead after respawn: {(_session.Controlled.Flags & ObjectFlags.Dead) != 0}");
        }
        GetTree().Quit(0);
    }

    /// <summary>
    /// The conversation capture: talk to the nearest creature (<c>--talk-to</c>
    /// narrows it by name), log and photograph each step, pick replies from
    /// <c>--nwn-replies</c> (digits, or <c>esc</c>; 1 once they run out), then
    /// open and close the journal.
    /// </summary>
    private async Task CaptureNwnDialog(string dir)
    {
        Directory.CreateDirectory(dir);
        for (int i = 0; i < 600 && (_session.Area == null || _session.Controlled == null); i++)
        {
            await Wait(0.1);
        }
        // Only the controlled character is rechecked; a missing area does not stop this run.
        ObjectView me = _session.Controlled;
        if (me == null)
        {
            GD.PrintErr("[nwn-dialog] no controlled character after 60 s");
            GetTree().Quit(1);
            return;
        }
        await Wait(2.0);
        // An empty talk-to accepts any creature other than the controlled one; otherwise the name
        // must contain the text case-insensitively.
        string name = _args.GetValueOrDefault("talk-to", "");
        ObjectView npc = _session.Objects.Values
            .Where(o => o.Kind == ObjectKind.Creature && o != me && (name.Length == 0 || o.DisplayName.Contains(name, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(o => o.NetPosition.DistanceTo(me.NetPosition))
            .FirstOrDefault();
        if (npc == null)
        {
            GD.PrintErr($"[nwn-dialog] no creature to talk to ({name})");
            GetTree().Quit(1);
            return;
        }
        DialogMessage last = null;
        int steps = 0;
        // Every dialog message replaces last and bumps steps; the loop compares steps with a
        // snapshot, so a new message is seen even when its content repeats the previous one.
        _session.DialogReceived += m =>
        {
            last = m;
            steps++;
        };
        GD.Print($"[nwn-dialog] talking to {npc.ObjectId} {npc.DisplayName}");
        _session.Send(new ActionRequestMessage { Action = ActionKind.Use, Target = npc.ObjectId, Argument = "talk" }.Write());
        // Reply picks from the comma list with empty entries dropped, e.g. "2,,esc" gives "2" then
        // "esc".
        Queue<string> picks = new(_args.GetValueOrDefault("nwn-replies", "").Split(',', StringSplitOptions.RemoveEmptyEntries));
        // At most 30 conversation steps.
        for (int step = 1; step <= 30; step++)
        {
            // Wait for the next wire step.
            int seen = steps;
            // Up to 300 × 0.1 s = 30 s for a new message; without one the conversation loop stops.
            for (int i = 0; i < 300 && steps == seen; i++)
            {
                await Wait(0.1);
            }
            DialogMessage m;
            if (steps != seen && last != null)
            {
                m = last;
            }
            else
            {
                GD.PrintErr("[nwn-dialog] no conversation step");
                break;
            }
            // A message marked Ended stops the loop without a shot.
            if (m.Ended)
            {
                GD.Print("[nwn-dialog] the conversation closed");
                break;
            }
            GD.Print($"[nwn-dialog] {step}: {m.SpeakerName}: {m.Text} | {string.Join(" | ", m.Replies.Select(r => r.Text))}");
            await Wait(2.0);
            // The step number is padded to two digits, e.g. step 3 gives "03_line".
            await Shot(dir, $"{step:00}_line");
            string pick = picks.Count > 0 ? picks.Dequeue() : "1";
            // "esc" presses Escape; a digit d presses Key0 + d, e.g. "2" gives Key2; once the
            // queue is empty, "1" is used.
            await PressKey(pick == "esc" ? Key.Escape : (Key)((int)Key.Key0 + int.Parse(pick)));
        }
        await Wait(1.5);
        await Shot(dir, "90_after");

        // The journal: opened with its bound key, photographed, closed again.
        KeyBind journal = Settings.Bindings.Get("journal", 0);
        if (journal != null && InputBindings.ToEvent(journal) is InputEventKey key)
        {
            await PressKey(key.PhysicalKeycode != Key.None ? key.PhysicalKeycode : key.Keycode);
            await Wait(2.0);
            await Shot(dir, "91_journal");
            await PressKey(key.PhysicalKeycode != Key.None ? key.PhysicalKeycode : key.Keycode);
            await Wait(1.0);
        }
        GetTree().Quit(0);
    }

    /// <summary>
    /// The engine-effects capture: once the chat announces the scene, photograph
    /// each <c>name@seconds</c> of <c>--fx-shots</c> at its time from the start,
    /// from a fixed camera.
    /// </summary>
    private async Task CaptureNwnFx(string dir)
    {
        Directory.CreateDirectory(dir);
        // Set to seconds since engine start when a chat line contains "scene begins"; null means
        // the cue has not arrived.
        double? begun = null;
        void Listen(ChatMessage m)
        {
            if (m.Text.Contains("scene begins", StringComparison.OrdinalIgnoreCase))
            {
                begun = Time.GetTicksMsec() / 1000.0;
            }
        }
        _session.ChatReceived += Listen;
        for (int i = 0; i < 600 && !begun.HasValue; i++)
        {
            await Wait(0.1);
        }
        // The handler is removed once the wait ends, so later chat lines cannot move the start
        // time.
        _session.ChatReceived -= Listen;
        if (!begun.HasValue || _session.Controlled == null)
        {
            GD.PrintErr("[nwn-fx] the scene didn't start within 60 s");
            GetTree().Quit(1);
            return;
        }
        double start = begun.Value;
        GD.Print($"[nwn-fx] in {_session.Area?.Info.ResRef} with {_session.Objects.Count} objects");
        // A fixed camera for every shot: distance 15, pitch −48°, no height offset, then Snap.
        _camera.Distance = 15f;
        _camera.Pitch = Mathf.DegToRad(-48f);
        _camera.HeightOffset = 0f;
        _camera.Snap();
        // Each entry is name@seconds, the seconds counted from the scene cue.
        string spec = _args.GetValueOrDefault("fx-shots", "01_knockdown@8.0,02_pause2_chest_open@9.6,03_worship_lever_on@16.6,04_sit_brazier_off@22.0,05_talk_door_open@26.8,06_fireball_at_place@62.6,07_glow_red@67.0,08_protection@73.0,09_beam@80.0,10_acid_fog@88.5,11_scaled@97.5,12_rotated@101.0,13_hilite@106.5,14_conjure@110.9,15_cast_missile@112.1,16_conjure_fireball@124.8,17_fireball_flight@126.1,18_bless@139.9,19_light@153.5");
        foreach (string part in spec.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] pair = part.Split('@');
            // Skipped when the entry has no single '@', a blank name or an unreadable number;
            // InvariantCulture makes '.' the decimal mark on any locale.
            if (pair.Length != 2 || pair[0].Trim().Length == 0 || !double.TryParse(pair[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double atom))
            {
                GD.PrintErr($"[nwn-fx] skipping \"{part}\": expected name@seconds");
                continue;
            }
            // Remaining time until the entry's moment, e.g. start 100.0, at 8.0, now 105.5 gives
            // 2.5 s; a late or out-of-order entry is shot at once, since entries run in listed
            // order.
            double wait = start + atom - Time.GetTicksMsec() / 1000.0;
            if (wait > 0)
            {
                await Wait(wait);
            }
            await Shot(dir, pair[0].Trim());
        }
        GetTree().Quit(0);
    }

    /// <summary>
    /// The GUI capture: module GUI commands (disable, popup, flip, examine)
    /// played over the inventory, the character sheet, the spellbook, the
    /// journal and the examine view, each step photographed.
    /// </summary>
    private async Task CaptureNwnGui(string dir)
    {
        Directory.CreateDirectory(dir);
        for (int i = 0; i < 600 && (_session.Area == null || _session.Controlled == null); i++)
        {
            await Wait(0.1);
        }
        // Only the controlled character is rechecked after the wait.
        if (_session.Controlled == null)
        {
            GD.PrintErr("[nwn] no controlled character after 60 s");
            GetTree().Quit(1);
            return;
        }

        await Wait(4.0);
        await Shot(dir, "01_arrived");
        // Builds the wire text as the module would send it, parses it for the controlled character
        // and feeds the result to the session locally; a command that does not parse is only
        // logged.
        void Gui(string cmd)
        {
            GD.Print($"[nwn-gui] {GuiWireMessage.Tag} {cmd}");
            if (GuiWireMessage.Parse(GuiWireMessage.Tag + " " + cmd, _session.ControlledId) is { } notice)
                _session.Receive(notice);
        }
        ObjectView Npc(string name)
        {
            Godot.Vector3 here = _session.Controlled.NetPosition;
            return _session.Objects.Values
                .Where(o => o.Kind == ObjectKind.Creature && o != _session.Controlled && (o.DisplayName?.Contains(name, StringComparison.OrdinalIgnoreCase) ?? false))
                .OrderBy(o => o.NetPosition.DistanceTo(here))
                .FirstOrDefault();
        }
        // A short settle before each shot.
        async Task Frames(string name)
        {
            await Wait(0.4);
            await Shot(dir, name);
        }

        // Disable, then flip: the inventory, the sheet and the spellbook.
        Gui("dis 4");
        await Wait(1.0);
        _input.ToggleInventory?.Invoke();
        await Frames("02_inventory_disabled");
        Gui("dis 8 pc");
        await Wait(1.0);
        _input.ToggleCharacter?.Invoke();
        await Frames("03_sheet_disabled");
        // The spellbook is toggled three times in this block, around the flip command, so it ends
        // in the opposite state from before the block.
        _input.ToggleSpellbook?.Invoke();
        await Frames("04_book_open");
        Gui("flip 7");
        await Frames("05_book_flipped");
        _input.ToggleSpellbook?.Invoke();
        await Frames("06_book_reopened");
        _input.ToggleSpellbook?.Invoke();

        // The journal, disabled, then forced open.
        _input.ToggleJournal?.Invoke();
        await Frames("07_journal_open");
        Gui("dis 6");
        await Frames("08_journal_disabled");
        Gui("pop 6");
        await Frames("09_journal_forced");
        _input.ToggleJournal?.Invoke();
        await Frames("10_journal_closed");

        // The examine view, for a disabled resref and for another creature.
        Gui("dis 12 BG_NPC");
        await Wait(1.0);
        // Npc excludes the controlled character and picks the nearest matching creature.
        Examine.Examine(Npc("Npc One").ObjectId);
        await Frames("11_examine_disabled");
        Examine.Examine(Npc("Npc Two").ObjectId);
        await Frames("12_examine_other");

        // Closed, then opened again by the module.
        WindowStack.CloseTop();
        Gui("exam BG_NPC");
        await Frames("13_examine_forced");
        GetTree().Quit(0);
    }

    /// <summary>
    /// The NUI capture: wait for the module's windows, then click each
    /// <c>window:element</c> of <c>--nui-click</c> in turn, photographing after each.
    /// </summary>
    private async Task CaptureNwnNui(string dir)
    {
        Directory.CreateDirectory(dir);
        // Waits for the controlled character and at least one NUI window; on timeout it carries on
        // without quitting.
        for (int i = 0; i < 600 && (_session.Controlled == null || Nui.Windows.Count == 0); i++)
        {
            await Wait(0.1);
        }
        GD.Print($"[nwn] controlling {_session.ControlledId}; windows: {string.Join(", ", Nui.Windows.Values.Select(w => w.WindowId))}");
        await Wait(3.0);
        await Shot(dir, "01_windows");
        // Shot numbers start at 02 after the first windows shot.
        int n = 2;
        foreach (string step in _args.GetValueOrDefault("nui-click", "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            // Click is tried only when the step has exactly one ':'; the file is named after the
            // last part in lowercase, e.g. "main:OK_Button" gives "02_after_ok_button".
            string[] part = step.Split(':');
            GD.Print($"[nwn] click {step}: {(part.Length == 2 && Nui.Click(part[0], part[1]) ? "ok" : "not found")}");
            await Wait(2.0);
            await Shot(dir, $"{n++:00}_after_{part[^1].ToLowerInvariant()}");
        }
        GD.Print($"[nwn] windows: {string.Join(", ", Nui.Windows.Values.Select(w => w.WindowId))}");
        GetTree().Quit(0);
    }
}
