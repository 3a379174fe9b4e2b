/*
 * Edits the action bar on all three pages, asks the server for its stored quickbar, and fails
 * unless the two serialize to identical JSON. A local handler captures the slots from a quickbar
 * notification about the controlled entity. It is attached before any edits and detached in
 * finally. On success the run writes the server slots and one screenshot per page, then quits with
 * 0. Any exception is logged and quits with 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Content;
using WelleDex.Net;

namespace WelleDex.Client.UI;

/// <summary>Checks the edited client quickbar against the server's stored quickbar.</summary>
public static class QuickbarCapture
{
    /// <summary>Edits slots on all three pages, compares them with the server's quickbar record, and saves a screenshot of each page.</summary>
    public static async Task Run(string dir, ClientSession session, ActionBar bar, Func<string, string, Task> shot, Func<double, Task> wait, Action<int> quit)
    {
        Directory.CreateDirectory(dir);
        QuickbarSlot[]? received = null;
        // Only quickbar notifications about the controlled entity are used; the payload's "slots"
        // property is deserialized into the captured array.
        void Received(NotifyMessage message)
        {
            if (message.Kind != "quickbar" || message.Subject != session.ControlledId) return;
            using var document = JsonDocument.Parse(message.Json);
            received = JsonSerializer.Deserialize<QuickbarSlot[]>(document.RootElement.GetProperty("slots"));
        }

        session.NotifyReceived += Received;
        try
        {
            await wait(4);
            await shot(dir, "00_imported");
            var item = bar.Get(0, 5);
            // Slot 5 of page 0 must already hold an item, because it is copied into slot 0 below.
            if (item is not { Kind: "item" })
                throw new InvalidOperationException("Capture requires Aluvian's original quickbar and fresh client data.");
            bar.Set(0, 0, item);
            bar.Set(0, 5, new BarSlot { Kind = "command", Arg = "rest" });
            bar.Set(0, 1, null);
            bar.Set(1, 3, new BarSlot { Kind = "spell", Id = 102, Class = 10, Meta = 1 });
            bar.Set(2, 11, new BarSlot { Kind = "emote", Arg = "greeting", Name = "Wave" });
            await wait(0.5);
            // Cleared after the edits so that a notification which arrived earlier cannot end the
            // wait below.
            received = null;
            session.Request("quickbar");
            // Polls up to 50 times at 0.1 s, about 5 seconds; on timeout received stays null and
            // the comparison below fails.
            for (int i = 0; received == null && i < 50; i++) await wait(0.1);
            // Flattens 3 pages of 12 slots, so index 13 reads page 1, slot 1. The comparison is on
            // JSON text, so null slots and field values must match exactly.
            var actual = Enumerable.Range(0, 36).Select<int, QuickbarSlot>(i => bar.Get(i / 12, i % 12)).ToArray();
            if (JsonSerializer.Serialize(actual) != JsonSerializer.Serialize(received))
                throw new InvalidOperationException("Client/server quickbar differs after editing all three pages.");
            File.WriteAllText(Path.Combine(dir, "server-slots.json"), JsonSerializer.Serialize(received));
            for (int i = 0; i < 3; i++)
            {
                bar.SetBasePage(i);
                await wait(0.2);
                await shot(dir, $"0{i + 1}_edited_page{i + 1}");
            }
            GD.Print("[capture] PASS: all 36 server slots match the edited client quickbar");
            quit(0);
        }
        catch (Exception e)
        {
            GD.PushError($"[capture] quickbar: {e}");
            quit(1);
        }
        finally
        {
            session.NotifyReceived -= Received;
        }
    }
}
