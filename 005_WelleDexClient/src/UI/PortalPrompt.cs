/*
 * Turns a "portal" notification from the session into either an immediate join or a confirmation
 * dialog backed by a one-off server-info query. OnNotify parses the notification into a
 * PortalRequest and hands it to Activate, which opens or reuses the view and starts a ServerCheck.
 * _Process polls that check each frame until it yields a result, and then enables Join. JoinNow
 * and Close both tear down the shared view, request and check state, and the portalling flag
 * decides whether a status line goes to Feedback.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Net;

namespace WelleDex.Client.UI;

/// <summary>Takes a "portal" NOTIFY and either joins directly (seamless travel) or opens the dialog
/// and runs a server-info check first.</summary>
public partial class PortalPrompt : Node
{
    /// <summary>
    /// Must be set before the node enters the tree, because _Ready, _ExitTree and Text dereference
    /// it without a null check.
    /// </summary>
    public ClientSession? Session;
    /// <summary>
    /// When true, Activate ignores every request.
    /// </summary>
    public bool SinglePlayer;

    /// <summary>Parent handed to PortalDialog.Create when the dialog is built.</summary>
    public Control? ModernHost;

    /// <summary>Receives the portalling status lines.</summary>
    public Action<string>? Feedback;

    /// <summary>Finishes the travel once the player presses Join, with the password from the dialog.</summary>
    public Action<PortalRequest>? Join;

    /// <summary>Optional view factory; when null, PortalDialog.Create builds the view.</summary>
    public static Func<IPortalView>? ClassicView;

    IPortalView? _view;
    PortalRequest? _request;
    ServerCheck? _check;
    /// <summary>
    /// _canJoin gates the Join button until a server answer has been shown; _portalling tracks the
    /// state last reported through Feedback.
    /// </summary>
    bool _canJoin, _portalling;
    public IPortalView? View => _view;
    public bool Open => _view != null;

    public override void _Ready() => Session!.NotifyReceived += OnNotify;
    public override void _ExitTree()
    {
        Session!.NotifyReceived -= OnNotify;
        _check?.Dispose();
    }

    void OnNotify(NotifyMessage m)
    {
        if (m.Kind != "portal") return;
        using var doc = JsonDocument.Parse(m.Json);
        var e = doc.RootElement;
        // Missing or null string fields become "", and seamless counts only when the property is
        // present and true.
        Activate(new PortalRequest(Str("address"), Str("password"),
            Str("waypoint"),
            e.TryGetProperty("seamless", out var sl) && sl.GetBoolean()));

        string Str(string k) =>
            e.TryGetProperty(k, out var v) ? v.GetString() ?? "" : "";
    }

    /// <summary>The portal/travel entry point: a non-blank seamless address joins immediately;
    /// everything else opens the dialog and asks.</summary>
    public void Activate(PortalRequest request)
    {
        if (SinglePlayer) return;
        // Seamless travel skips the dialog and the portalling status, so no Feedback line is sent.
        if (request.Seamless && request.Address.Trim().Length > 0)
        {
            Join?.Invoke(request);
            return;
        }
        SetPortalling(true);
        // A blank address stops here, after the portalling state is set but before any dialog
        // opens.
        if (request.Address.Trim().Length == 0) return;
        _request = request;
        // The view is built once and reused by later activations, so its event handlers are
        // attached only once.
        if (_view == null)
        {
            _view = ClassicView?.Invoke() ?? PortalDialog.Create(ModernHost);
            _view.Cancelled += Close;
            _view.JoinPressed += () => { if (_canJoin) JoinNow(); };
        }
        _view.Show(request);
        // Join stays disabled until this request's check answers, even if an earlier answer had
        // enabled it.
        _canJoin = false;
        _view.SetStatus([Text(8131, "Checking For Server"), request.Host], false);
        // Disposing the previous check first means only the latest request's answer can reach the
        // dialog.
        _check?.Dispose();
        _check = new ServerCheck(request.Host, request.Port);
    }

    void SetPortalling(bool on)
    {
        // Repeated calls with the same state send no duplicate Feedback line.
        if (_portalling == on) return;
        _portalling = on;
        Feedback?.Invoke(on
            ? Text(53292, "You are portalling, you can't do anything right now.")
            : Text(53293, "You are no longer portalling, you can do things again."));
    }

    public override void _Process(double delta)
    {
        if (_check == null || _view == null || _request == null) return;
        var answer = _check.Poll();
        // A null answer means the connection is still waiting, so polling continues on the next
        // frame.
        if (answer == null) return;
        _check.Dispose();
        _check = null;
        if (answer.Answered)
        {
            _canJoin = true;
            _view.SetStatus(InfoLines(answer), true);
            return;
        }
        // An unanswered check ends the portalling state, but the dialog stays open and Join stays
        // disabled.
        SetPortalling(false);
    }

    /// <summary>Applies one ServerCheck answer to the open dialog and enables Join.</summary>
    public void ShowAnswer(ServerCheck.Result answer)
    {
        if (_view == null) return;
        _check?.Dispose();
        _check = null;
        _canJoin = true;
        _view.SetStatus(InfoLines(answer), true);
    }

    List<string> InfoLines(ServerCheck.Result r) =>
    [
        Text(8134, "Server Name") + ": " + r.Name,
        Text(8135, "Module Name") + ": " + r.Module,
        $"{Text(8136, "Players")}: ({r.Players}/{r.MaxPlayers}) {Text(8137, "Levels")}: {r.MinLevel} - {r.MaxLevel}",
        Text(8138, "Password Required") + ": " + Bool(r.Password),
        Text(57998, "Local Characters Allowed") + ": " + Bool(r.LocalCharacters),
    ];

    /// <summary>
    /// Yields the localized True or False text, falling back to English.
    /// </summary>
    string Bool(bool b) => Text(b ? 8141u : 8142u, b ? "True" : "False");

    /// <summary>
    /// Only "cancel" and "join" are acted on, and "join" does nothing until an answer has arrived.
    /// </summary>
    public void Press(string button)
    {
        if (button == "cancel")
        {
            Close();
            return;
        }
        if (button == "join" && _canJoin) JoinNow();
    }

    /// <summary>One connection attempt that asks for server info: the first server-info NOTIFY wins,
    /// and a failed connection resolves to an unanswered result.</summary>
    public sealed class ServerCheck : IDisposable
    {
        readonly NetClientConnection? _connection;

        public ServerCheck(string host, int port)
        {
            try
            {
                // If any of the three caught exception types is thrown, _connection stays null and
                // Poll resolves at once to an unanswered Result.
                _connection = new NetClientConnection(host, port);
                _connection.Send(new ClientRequestMessage { Kind = "server-info" }.Write());
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.Net.Sockets.SocketException or ArgumentException)
            {
                GD.PrintErr("[portal] " + ex.Message);
            }
        }

        public Result? Poll()
        {
            if (_connection == null) return new Result(false);
            byte[]? datagram = null;
            // Drains queued datagrams and skips anything that is not a server-info NOTIFY. The
            // first match returns, and any datagrams after it stay unread.
            while (_connection.TryReceive(out datagram))
            {
                var r = new MessageReader(datagram);
                if (r.Type != MessageType.Notify) continue;
                var n = NotifyMessage.Read(r);
                if (n.Kind != "server-info") continue;
                using var doc = JsonDocument.Parse(n.Json);
                var e = doc.RootElement;
                // Absent or non-integer levels fall back to 1 and 40, which match the record
                // defaults.
                return new Result(true, Str("name"), Str("module"), Int("players"),
                    Int("maxPlayers"), Int("minLevel", 1), Int("maxLevel", 40),
                    Bool("password"), Bool("localCharacters"));

                string Str(string k) =>
                    e.TryGetProperty(k, out var v) ? v.GetString() ?? "" : "";

                int Int(string k, int fallback = 0) =>
                    e.TryGetProperty(k, out var v) && v.TryGetInt32(out var i) ? i : fallback;

                // Only a JSON literal true counts; a string such as "true" reads as false.
                bool Bool(string k) =>
                    e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
            }
            // With no answer yet, a set FailureReason ends the check as unanswered, and otherwise
            // null keeps it pending.
            return _connection.FailureReason != null ? new Result(false) : null;
        }

        public void Dispose() => _connection?.Dispose();

        public sealed record Result(bool Answered, string Name = "", string Module = "", int Players = 0,
            int MaxPlayers = 0, int MinLevel = 1, int MaxLevel = 40, bool Password = false,
            bool LocalCharacters = false);
    }

    void JoinNow()
    {
        if (_request == null || _view == null) return;
        var request = _request with { Password = _view.Password };
        // Clearing the flag first makes the SetPortalling(false) in Close a no-op, so joining
        // sends no "no longer portalling" line.
        _portalling = false;
        Close();
        Join?.Invoke(request);
    }

    void Close()
    {
        if (_view == null) return;
        var v = _view;
        // _view is cleared before v.Close, so if closing the view raises Cancelled, the re-entrant
        // Close returns at the null guard.
        _view = null;
        _request = null;
        _check?.Dispose();
        _check = null;
        v.Close();
        SetPortalling(false);
    }

    string Text(uint strref, string fallback)
    {
        // Falls back to the English text when no content is loaded or the string entry is empty.
        var t = Session!.Content?.Resources.TlkString(strref);
        return t != null && t.Length > 0 ? t : fallback;
    }
}
