using System;
using System.IO;
using System.Threading.Tasks;
using Godot;
using WelleDex.Net;

namespace WelleDex.Client.UI.Classic.Sheets;

/// Visual proof for the sheets batch: HUD, character sheet (one tab per shot, level-up
/// on the last), spellbook, journal quest page, world log and map - plus the examine panel
public static class SheetsCapture
{
    public static async Task Run(string dir, Func<string, string, Task> shot,
        Func<double, Task> wait, Action quit)
    {
        Directory.CreateDirectory(dir);
        // Gives the interface time to settle before the first shot.
        await wait(2);

        var sheet = ClassicSheets.Character;
        // Without the classic sheets there is nothing to capture. Quitting here keeps the run from
        // hanging.
        if (sheet == null) { GD.PrintErr("[classic-sheets] not attached (run with --ui classic)"); quit(); return; }

        // HUD
        await wait(1);
        await shot(dir, "a_hud");

        sheet.Open();
        await wait(1.2);
        await shot(dir, "c_character");
        sheet.ShowTab(1);
        await wait(0.6);
        await shot(dir, "c_character_skills");
        sheet.ShowTab(2);
        await wait(0.6);
        await shot(dir, "c_character_feats");
        // Resets to the first tab so the level-up shot shows the main page.
        sheet.ShowTab(0);

        // level-up: a /xp chat command pushes the character past the threshold
        var context = ClassicGame.Current;
        // The level-up and examine shots need a live game context. Without one they are skipped.
        if (context != null)
        {
            // The 1.5 s wait gives the server reply time to arrive before the level-up shot.
            context.Session.Send(new ChatSendMessage { Text = "/xp 1000" }.Write(), true);
            await wait(1.5);
            await shot(dir, "c_character_levelup");
        }
        sheet.Close();

        // spellbook: the first page, then level 1 with its first spell selected
        var book = ClassicSheets.Spellbook;
        book.Open();
        await wait(1.5);
        await shot(dir, "d_spellbook");
        book.PickLevel(1);
        await wait(0.3);
        book.ClickSpell(0);
        await wait(1);
        await shot(dir, "d_spellbook_level1");
        book.Close();

        // journal: the quest list, the first quest unfolded, then the World tab with sample entries
        var journal = ClassicSheets.Journal;
        journal.Open();
        await wait(1);
        await shot(dir, "e_journal");
        journal.UnfoldFirst();
        await wait(0.5);
        await shot(dir, "e_journal_quest");
        // These entries are injected locally for the shot, not received from the server.
        journal.SetWorldEntries(new ClassicJournal.WorldEntry[]
        {
            new("The Harvest Fair", "The fair opens at dawn in the square. Bring your best produce.", 461134, 8 * 3600000, 0),
            new("Wolves on the Coast Road", "Travellers report wolves along the coast road after dark.",
                461136, 20 * 3600000, 1)
        });
        journal.ShowTab(3);
        await wait(0.5);
        await shot(dir, "e_journal_world");
        // Returns to the quest tab so the journal reopens there.
        journal.ShowTab(0);
        journal.Close();

        // map: the whole-world picture, then the enlarged current area
        ClassicSheets.ToggleMap();
        await wait(1);
        await shot(dir, "f_map");
        // If Enlarge is unset, f_map_area shows the same view as f_map.
        ClassicSheets.MiniMap.Enlarge?.Invoke();
        await wait(1);
        await shot(dir, "f_map_area");
        // The second toggle closes the map opened above.
        ClassicSheets.ToggleMap();

        // examine: request the examine panel for the controlled creature
        var current = ClassicGame.Current;
        if (current != null)
        {
            current.Session.Request("examine", new { @object = current.Session.ControlledId });
            await wait(1.2);
            await shot(dir, "g_examine");
            // Examine may be null if the panel never opened.
            ClassicSheets.Examine?.Close();
        }
        quit();
    }
}
