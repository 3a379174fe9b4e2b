using System.Runtime.CompilerServices;
using System.Text.Json;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.Classic;
using WelleDex.Net;

namespace WelleDex.Client.UI;

/// <summary>Keeps an open character sheet fresh.</summary>
///
/// The server sends a "character-sheet" notice with the controlled creature's
/// id as its subject and a version. While the sheet is visible the client asks
/// for the character again every half second, telling the server which version
/// it already has. The sheet closes when the controlled creature changes.
public static class CharacterSheetRefresh
{
    /// <summary>
    /// One Refresh per session, created on first Attach and shared by every sheet window attached
    /// to that session. It keeps the last version and subscribes to NotifyReceived only once.
    /// </summary>
    static readonly ConditionalWeakTable<ClientSession, Refresh> Sessions = new();

    public static void Attach(Control window, ClientSession session)
    {
        var refresh = Sessions.GetValue(session, s => new Refresh(s));
        var timer = new Godot.Timer { WaitTime = 0.5f, Autostart = true };
        timer.Timeout += () =>
        {
            // The timer keeps firing while the window is hidden, but it only polls while the
            // window is shown.
            if (window.IsVisibleInTree()) refresh.Poll();
        };
        window.AddChild(timer);
        void closed(uint _)
        {
            if (window is ClassicWindow classic) classic.Close();
            else if (window is UiTheme.Window themed) themed.Close();
        }
        session.ControlledChanged += closed;
        // Unsubscribe when the window leaves the tree so the session no longer holds it or tries
        // to close it.
        window.TreeExiting += () => session.ControlledChanged -= closed;
    }

    sealed class Refresh
    {
        readonly ClientSession _session;
        string? _version;
        ulong _nextPoll;
        uint _creature = uint.MaxValue;

        public Refresh(ClientSession session)
        {
            _session = session;
            session.NotifyReceived += Received;
        }

        void Received(NotifyMessage note)
        {
            // Notices about any creature other than the one now controlled are ignored.
            if (note.Kind != "character-sheet" || note.Subject != _session.ControlledId) return;
            using var doc = JsonDocument.Parse(note.Json);
            // A missing version clears the stored one, so the next poll sends no known version.
            _version = doc.RootElement.TryGetProperty("version", out var v) ? v.GetString() : null;
            _creature = note.Subject;
        }

        public void Poll()
        {
            var now = Time.GetTicksMsec();
            // Shared across windows: several open sheets still send at most one request per 500 ms
            // per session.
            if (now < _nextPoll) return;
            _nextPoll = now + 500;
            // The known version is sent only if it was recorded for the creature now controlled.
            // Before any notice it is always null, so the server sends everything.
            _session.Request("character",
                new { version = _creature == _session.ControlledId ? _version : null });
        }
    }
}
