/*
 * Hosts server-driven windows on a full-screen control: notifies whose kind starts with "nui-"
 * open, close, rebind or relayout windows keyed by an integer token, and user actions go back as
 * "nui-event" and "nui-bind" requests. A window definition comes inline in the notify or is loaded
 * by resref, from JuiDirectory first and then from the session's resources. Child order doubles as
 * z-order, with the last child top-most, and both Focus and hit-testing rely on that. Session must
 * be assigned before _Ready subscribes to its notifies.
 */
using System.Text.Json.Nodes;

namespace WelleDex.Client.UI.Nui;

using System.Text.Json;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Net;

/// <summary>
/// NUI host: subscribes to nui-* notifies, holds windows, proxies events
/// and bind reads back to the server.
/// </summary>
public partial class NuiManager : Control
{
    /// <summary>
    /// Resource type passed to Resources.Read when no .jui file is found in JuiDirectory.
    /// </summary>
    private const ushort JuiResType = 2083;

    public ClientSession Session;
    public string? JuiDirectory;          // optional .jui override dir for tests/modders
    private NuiSkin? _skin;
    /// <summary>
    /// Created lazily on first access, so Session must already be set.
    /// </summary>
    public NuiSkin Skin => _skin ??= new NuiSkin(Session.Content);
    private readonly Dictionary<int, NuiWindowView> _windows = [];
    public IReadOnlyDictionary<int, NuiWindowView> Windows => _windows;
    private NuiWindowView? _focused;
    private NuiWindowView? _resizing;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Ignore lets clicks that miss every window pass to controls beneath; window picking
        // happens in _Input instead.
        MouseFilter = MouseFilterEnum.Ignore;
        Session.NotifyReceived += OnNotify;
    }

    private void OnNotify(NotifyMessage m)
    {
        if (!m.Kind.StartsWith("nui-")) return;
        JsonObject? payload;
        // JSON that is null or not an object becomes an empty object, so the lookups below yield
        // defaults; unparsable text is logged and the notify dropped.
        try { payload = JsonNode.Parse(m.Json!) as JsonObject ?? []; }
        catch (Exception e) { GD.PrintErr($"[nui] bad {m.Kind}: {e.Message}"); return; }
        // A missing or non-integer token falls back to 0.
        int token = payload["token"] is JsonValue tv && tv.TryGetValue(out int t) ? t : 0;
        switch (m.Kind)
        {
            case "nui-open":
                Open(token, Str(payload["id"]), Str(payload["resref"]), payload["window"] as JsonObject);
                break;
            case "nui-close":
                Remove(token);
                break;
            case "nui-bind":
                if (_windows.TryGetValue(token, out var wb))
                    wb.Binds.Set(Str(payload["bind"]), payload["value"]?.DeepClone());
                break;
            case "nui-group":
                if (_windows.TryGetValue(token, out var wg))
                    wg.SetGroupLayout(Str(payload["element"]), payload["layout"]?.DeepClone());
                break;
        }
    }

    /// <summary>
    /// Missing or non-string nodes yield an empty string.
    /// </summary>
    private static string Str(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : "";

    private void Open(int token, string id, string resref, JsonObject? window)
    {
        // An inline definition takes precedence over the resref.
        if (window == null && resref.Length > 0) window = LoadJui(resref);
        if (window == null)
        {
            GD.PrintErr($"[nui] window {token} ({id}): no definition" + (resref.Length > 0 ? $" for {resref}.jui" : ""));
            return;
        }
        // Windows sharing a non-empty id are replaced, e.g. reopening "inv" under token 7 removes
        // the copy under token 3; the next line handles reuse of the same token.
        foreach (var old in _windows.Values.Where(w => id.Length > 0 && w.WindowId == id).ToList())
            Remove(old.Token);
        Remove(token);
        var view = new NuiWindowView();
        view.Init(this, token, id, (JsonObject)window.DeepClone());
        _windows[token] = view;
        AddChild(view);
        // Open is sent before Focus, so the server sees open, then blur of the previous window,
        // then focus.
        SendEvent(token, "open", "_window_", -1, null);
        Focus(view);
    }

    private JsonObject? LoadJui(string resref)
    {
        byte[]? bytes = null;
        if (JuiDirectory != null)
        {
            string p = Path.Combine(JuiDirectory, resref + ".jui");
            if (File.Exists(p)) bytes = File.ReadAllBytes(p);
        }
        // A file in JuiDirectory wins; with no Content the result stays null and the window is not
        // opened.
        bytes ??= Session.Content?.Resources.Read(resref, JuiResType);
        if (bytes == null) return null;
        try { return JsonNode.Parse(bytes) as JsonObject; }
        catch (Exception e) { GD.PrintErr($"[nui] {resref}.jui: {e.Message}"); return null; }
    }

    private void Remove(int token)
    {
        if (!_windows.Remove(token, out var w)) return;
        // References are cleared so later focus or resize handling never targets a freed view.
        if (_focused == w) _focused = null;
        if (_resizing == w) _resizing = null;
        w.QueueFree();
    }

    /// <summary>Title-bar X: notify server, drop locally.</summary>
    public void CloseByUser(NuiWindowView w)
    {
        SendEvent(w.Token, "close", "_window_", -1, null);
        Remove(w.Token);
    }

    public void Focus(NuiWindowView? w)
    {
        // The window is raised to the top even when it already has focus.
        if (w != null && GodotObject.IsInstanceValid(w) && w.GetParent() == this)
            MoveChild(w, GetChildCount() - 1);
        if (_focused == w) return;
        // Blur goes only to a previous window that is still valid and registered.
        if (_focused != null && GodotObject.IsInstanceValid(_focused) && _windows.ContainsKey(_focused.Token))
            SendEvent(_focused.Token, "blur", "_window_", -1, null);
        _focused = w;
        if (w != null)
            SendEvent(w.Token, "focus", "_window_", -1, null);
    }

    public void SendEvent(int token, string type, string element, int index, JsonNode? payload)
        => Session.Request("nui-event", new JsonObject
        {
            ["token"] = token, ["type"] = type, ["element"] = element, ["index"] = index,
            ["payload"] = payload?.DeepClone(),
        });

    public void SendBind(int token, string bind, JsonNode? value, int index = -1)
        => Session.Request("nui-bind", new JsonObject
        {
            ["token"] = token, ["bind"] = bind, ["value"] = value?.DeepClone(), ["index"] = index,
        });

    private NuiWindowView? WindowAt(Vector2 p)
    {
        for (int i = GetChildCount() - 1; i >= 0; i--)   // top-most first
            if (GetChild(i) is NuiWindowView w && w.Visible && w.AcceptsInput && w.GetGlobalRect().HasPoint(p))
                return w;
        return null;
    }

    public override void _Input(InputEvent e)
    {
        switch (e)
        {
            // A left press focuses the window under the cursor and starts a resize only when the
            // point is on a resize area.
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } mb when mb.Pressed:
                var w = WindowAt(mb.Position);
                Focus(w);
                if (w != null && w.CanResizeAt(mb.Position))
                {
                    _resizing = w;
                    w.BeginResize(mb.Position);
                    GetViewport().SetInputAsHandled();
                }
                break;
            // Any left release while resizing ends it; releases with no resize in progress fall
            // through unhandled.
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } mb when _resizing != null:
                _resizing.EndResize();
                _resizing = null;
                GetViewport().SetInputAsHandled();
                break;
            case InputEventMouseMotion mm when _resizing != null:
                _resizing.ResizeTo(mm.Position);
                GetViewport().SetInputAsHandled();
                break;
        }
    }

    /// <summary>Test hooks.</summary>
    public NuiWindowView? Find(string id) => _windows.Values.FirstOrDefault(w => w.WindowId == id);
    /// <summary>Click an element's button, or - for "_collapse_" - a window's title-bar collapse button.</summary>
    public bool Click(string windowId, string element, int row = -1)
    {
        // For an unknown window, "_collapse_" falls through to the ordinary button lookup.
        if (element == "_collapse_")
        {
            var w = Find(windowId);
            if (w != null) { w.ToggleCollapsed(); return true; }
        }
        if (Find(windowId)?.FindElement(element, row) is NuiButtonView b) { b.Click(); return true; }
        return false;
    }
    /// <summary>
    /// The keys are copied because Remove changes the dictionary during the loop.
    /// </summary>
    public void CloseAll() { foreach (int t in _windows.Keys.ToList()) Remove(t); }
}
