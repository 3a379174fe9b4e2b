/*
 * Shows the player's save games as a thumbnail grid with Save and Load tabs, and sends save, load
 * and quick save requests to the server through the session. Opening the window first takes a
 * screenshot with every piece of interface hidden, then shows the window, picks a mode and asks
 * the server for the save list. Replies come back as notifications: "saves-list" refills _saves
 * and requests one thumbnail per save, "save-screenshot" fills the _thumbs cache, and
 * "save-result" reports the outcome. Rebuild builds the grid again from _saves and _thumbs
 * whenever the mode or the list changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Preferences;
using WelleDex.Client.UI.FrontEnd;
using WelleDex.Client.UI.Kit;
using WelleDex.Net;
using static WelleDex.Client.UI.Kit.Ui;

namespace WelleDex.Client.UI;

/// <summary>The save/load browser: a hero grid of screenshot thumbnails (like the new-game page),
/// Save / Load tabs in the header, quick save and quick load.</summary>
public partial class SaveLoadPanel : UiTheme.Window
{
    /// <summary>
    /// Save mode lists manual saves, a new-save card and the name row; Load mode lists every save
    /// and selects the first one.
    /// </summary>
    public enum Mode { Save, Load }

    /// <summary>
    /// Create assigns this before the node enters the tree, and _Ready subscribes to its
    /// NotifyReceived, so it has to be set by then.
    /// </summary>
    public ClientSession Session = null!;
    /// <summary>
    /// Optional; while the name box has focus its Scripted value is held at zero movement, and it
    /// is cleared again on focus loss.
    /// </summary>
    public PlayerInput? Input_;
    /// <summary>
    /// Receives the message text of each save-result notification, as well as the status label.
    /// </summary>
    public Action<string>? Feedback;

    private SaveGrid _grid = null!;
    private LineEdit _name = null!;
    private Label _status = null!;
    private Button? _action;
    private Button _saveTab = null!;
    private Button _loadTab = null!;
    private Control _nameRow = null!;
    private Mode _mode;
    /// <summary>
    /// TGA bytes of the last clean screenshot; they become the new-save card picture and are sent
    /// with every manual save.
    /// </summary>
    private byte[]? _shot;
    /// <summary>
    /// Null in Load mode, so the selection handlers check for it before restyling.
    /// </summary>
    private PanelContainer? _newCard;
    private readonly List<SaveEntry> _saves = new();
    /// <summary>
    /// Thumbnails keyed by save folder, kept across Rebuild calls; a null value means the picture
    /// was fetched but was empty or could not be decoded.
    /// </summary>
    private readonly Dictionary<string, Texture2D?> _thumbs = new();

    public static SaveLoadPanel Create(ClientSession session)
    {
        var p = UiTheme.Window.Create<SaveLoadPanel>("Save / Load Game", new Vector2(1100, 700), "save");
        p.Theme = GameTheme.Theme;
        p.Session = session;
        // Centre anchors with offsets of half the size (550 and 350) keep the 1100×700 window
        // centred at any resolution.
        p.AnchorLeft = p.AnchorRight = p.AnchorTop = p.AnchorBottom = 0.5f;
        p.OffsetLeft = -550; p.OffsetRight = 550; p.OffsetTop = -350; p.OffsetBottom = 350;
        return p;
    }

    public override void _Ready()
    {
        // Save / Load tabs in the header.
        var group = new ButtonGroup();
        // Both tabs share one ButtonGroup, and SetMode syncs their pressed state with
        // SetPressedNoSignal so the sync does not press them again.
        _saveTab = Tab("Save", group, () => SetMode(Mode.Save));
        _loadTab = Tab("Load", group, () => SetMode(Mode.Load));
        HeaderExtras.AddChild(_saveTab);
        HeaderExtras.AddChild(_loadTab);
        HeaderExtras.AddChild(new Control { CustomMinimumSize = new Vector2(12, 0) });

        // The hero grid.
        _grid = new SaveGrid();
        Body.AddChild(_grid);
        _grid.SelectionChanged = OnSelection;
        // In Save mode, activating a card copies its name and saves; Save matches that name to the
        // card's folder, so this overwrites the card.
        _grid.Activated = s =>
        {
            if (_mode == Mode.Load) Load(s);
            else { _name.Text = s.Name; Save(); }
        };

        Body.AddChild(new Divider { Color = Palette.LineStrong, Fade = Divider.FadeMode.None, CustomMinimumSize = new Vector2(0, 1) });

        // Name + the main action + a hint line.
        var row = HBox(12);
        Body.AddChild(row);
        // The "+" of combinations such as Ctrl+S becomes a space for the hint text.
        var hints = FrontEndUi.KeyHints(new[]
        {
            (InputBindings.KeyText("quicksave").Replace("+", " "), "Quick save"),
            (InputBindings.KeyText("quickload").Replace("+", " "), "Quick load"),
        });
        row.AddChild(hints);
        _status = Text("", TextStyle.Caption, Palette.TextSecondary);
        _status.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _status.HorizontalAlignment = HorizontalAlignment.Right;
        _status.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(_status);

        _nameRow = HBox(8);
        _name = new LineEdit { PlaceholderText = "Name this save", CustomMinimumSize = new Vector2(280, 42), MaxLength = 40 };
        _name.TextSubmitted += _ => Save();
        _name.TextChanged += _ => UpdateAction();
        // Typing should drive the game, not the hidden camera.
        _name.FocusEntered += () => { if (Input_ != null) Input_.Scripted = (Vector2.Zero, false); };
        _name.FocusExited += () => { if (Input_ != null) Input_.Scripted = null; };
        _nameRow.AddChild(_name);
        row.AddChild(_nameRow);

        // A single button: in Save mode it saves under the typed name; in Load mode it loads the
        // selected card, and does nothing when there is no selection.
        _action = Primary("Save", () =>
        {
            if (_mode == Mode.Save) Save();
            else if (_grid.Selected != null) Load(_grid.Selected);
        });
        _action.CustomMinimumSize = new Vector2(150, 42);
        _action.AddThemeFontSizeOverride("font_size", 17);
        row.AddChild(_action);

        // Releasing focus on close fires FocusExited, which hands movement back to the player
        // input.
        Closed += () => _name.ReleaseFocus();
        Session.NotifyReceived += OnNotify;
        // The scripted CaptureDemo runs only when "--capture-saves" is followed by a directory
        // argument; its task is not awaited.
        var args = OS.GetCmdlineUserArgs();
        var i = Array.IndexOf(args, "--capture-saves");
        if (i >= 0 && i + 1 < args.Length) _ = CaptureDemo(args[i + 1]);
    }

    private static Button Tab(string text, ButtonGroup group, Action pressed)
    {
        var b = new Button
        {
            Text = text, ToggleMode = true, ButtonGroup = group, FocusMode = Control.FocusModeEnum.None,
            CustomMinimumSize = new Vector2(90, 32),
        };
        var off = Styles.Box(Colors.Transparent, 6, Palette.Line, 1, 12, 4);
        var on = Styles.Box(Palette.Accent with { A = 0.16f }, 6, Palette.Accent, 1, 12, 4);
        b.AddThemeStyleboxOverride("normal", off);
        b.AddThemeStyleboxOverride("hover", Styles.Box(new Color(1, 1, 1, 0.05f), 6, Palette.LineStrong, 1, 12, 4));
        b.AddThemeStyleboxOverride("pressed", on);
        b.AddThemeStyleboxOverride("hover_pressed", on);
        b.AddThemeColorOverride("font_pressed_color", Palette.AccentBright);
        b.Pressed += pressed;
        return b;
    }

    /// <summary>Capture the backdrop BEFORE the frame exists, so nothing covers the panel.</summary>
    public async Task TakeScreenshot() => _shot = await CleanScreenshot();

    /// <summary>
    /// Not awaited: the window only becomes visible once the screenshot has been taken.
    /// </summary>
    public void Open(Mode mode, bool keepScreenshot = false) { _ = OpenAsync(mode, keepScreenshot); }

    private async Task OpenAsync(Mode mode, bool keepScreenshot)
    {
        // keepScreenshot reuses a shot taken earlier by TakeScreenshot, and only when one exists.
        if (!keepScreenshot || _shot == null)
            _shot = await CleanScreenshot();
        Visible = true;
        SetMode(mode);
        _status.Text = "";
        // SetMode has already built the grid from the cached list; the reply to this request
        // rebuilds it again with fresh entries.
        Session.Request("list-saves");
    }

    public void Toggle()
    {
        // Reopens in the last mode used, always with a fresh screenshot.
        if (Visible) Close();
        else Open(_mode, keepScreenshot: false);
    }

    private void SetMode(Mode mode)
    {
        _mode = mode;
        (mode == Mode.Save ? _saveTab : _loadTab).SetPressedNoSignal(true);
        (mode == Mode.Save ? _loadTab : _saveTab).SetPressedNoSignal(false);
        TitleLabel.Text = mode == Mode.Save ? "Save Game" : "Load Game";
        _nameRow.Visible = mode == Mode.Save;
        Rebuild();
    }

    private void Rebuild()
    {
        // Save mode lists only manual saves; Load mode lists autosaves too.
        var shown = _mode == Mode.Save ? _saves.Where(s => s.Kind == "manual") : _saves;
        _newCard = _mode == Mode.Save ? NewSaveCard() : null;
        _grid.EmptyText = "No saved games yet.";
        _grid.Set(shown, _newCard);
        // Reapplies cached thumbnails to the new cards, so pictures that were already fetched
        // appear without new requests.
        foreach (var (folder, tex) in _thumbs)
            _grid.SetThumbnail(folder, tex);
        // Save mode starts on the new-save card rather than on an old save.
        if (_mode == Mode.Load) _grid.SelectFirst();
        else SelectNew();
        UpdateAction();
    }

    /// <summary>The "new save" hero card — a picture of the current game, and the default pick.</summary>
    private PanelContainer NewSaveCard()
    {
        var card = new PanelContainer { CustomMinimumSize = new Vector2(252, 0), MouseDefaultCursorShape = Control.CursorShape.PointingHand };
        // The card starts with the selected style because it is the default pick; all three styles
        // are also stored as metadata on the card.
        var (idle, hover, selected) = FrontEndUi.CardStyles(10);
        card.AddThemeStyleboxOverride("panel", selected);

        var col = VBox(8);
        col.MouseFilter = Control.MouseFilterEnum.Ignore;
        var thumb = new PanelContainer { CustomMinimumSize = new Vector2(232, 145), ClipContents = true, MouseFilter = Control.MouseFilterEnum.Ignore };
        thumb.AddThemeStyleboxOverride("panel", Styles.Box(Palette.Bg0, 6, Palette.Accent with { A = 0.4f }));
        // Tga may give null, in which case only the glyph shows; the picture is dimmed to 55%
        // under the save icon.
        if (_shot != null && FrontEndContent.Tga(_shot) is { } img)
        {
            var tr = new TextureRect { Texture = img, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered, MouseFilter = Control.MouseFilterEnum.Ignore, Modulate = new Color(1, 1, 1, 0.55f) };
            thumb.AddChild(tr);
        }
        var glyph = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        glyph.AddChild(Icons.Rect("save", 40, Palette.AccentBright));
        thumb.AddChild(glyph);
        col.AddChild(thumb);
        col.AddChild(Text("New save", TextStyle.Strong, Palette.AccentBright, 16));
        // Uses the area name with formatting stripped, or "Current game" when there is no area or
        // its name is empty.
        col.AddChild(Text(Session.Area?.Info.Name is { Length: > 0 } n ? NwnText.Strip(n) : "Current game", TextStyle.Small));
        card.AddChild(col);

        card.GuiInput += e =>
        {
            if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true })
                SelectNew();
        };
        card.SetMeta("styles", new Godot.Collections.Array { idle, hover, selected });
        return card;
    }

    /// <summary>New-save pick: nothing old selected, name box holds the proposed name.</summary>
    private void SelectNew()
    {
        _grid.Select(null);
        if (_newCard is { } newCard) newCard.AddThemeStyleboxOverride("panel", FrontEndUi.CardStyles(10).Item3);
        // A name the player typed is kept unless it is empty or exactly matches an existing save,
        // so picking card "Docks" and then the new card does not leave "Docks" proposed.
        if (_name.Text.Length == 0 || _saves.Any(s => s.Name == _name.Text)) _name.Text = DefaultName();
        UpdateAction();
    }

    private string DefaultName()
    {
        // With no current area this gives "" and falls back to "Saved game".
        var place = NwnText.Strip(Session.Area?.Info.Name ?? "");
        return place.Length > 0 ? place : "Saved game";
    }

    private void OnSelection(SaveEntry? s)
    {
        // Picking an old save removes the highlight from the new-save card.
        if (s != null && _newCard is { } newCard)
            newCard.AddThemeStyleboxOverride("panel", FrontEndUi.CardStyles(10).Item1);
        if (_mode == Mode.Save && s != null) _name.Text = s.Name;
        UpdateAction();
        // "f" formats the save time as a full date with a short time.
        if (s != null) _status.Text = $"{s.Module}  ·  saved {s.SavedAt:f}";
    }

    private void UpdateAction()
    {
        if (_action == null) return;
        if (_mode == Mode.Load)
        {
            _action.Text = "Load";
            _action.Disabled = _grid.Selected == null;
        }
        else
        {
            // The label reads Overwrite when the trimmed name matches any manual save, ignoring
            // case: typing " docks " while "Docks" exists gives Overwrite. Autosave names never
            // count.
            var overwrite = _grid.Selected is { Kind: "manual" } sel && sel.Name.Equals(_name.Text.Trim(), StringComparison.OrdinalIgnoreCase)
                            || _saves.Any(x => x.Kind == "manual" && x.Name.Equals(_name.Text.Trim(), StringComparison.OrdinalIgnoreCase));
            _action.Text = overwrite ? "Overwrite" : "Save";
            // The button is only disabled for an empty trimmed name, not for an overwrite.
            _action.Disabled = _name.Text.Trim().Length == 0;
        }
    }

    // ---- Keys --------------------------------------------------------------

    public override void _Input(InputEvent e)
    {
        // Only key events count, and none while a text field has focus, so a letter bound to quick
        // save can still be typed into the name box.
        if (e is not InputEventKey || GetViewport().GuiGetFocusOwner() is LineEdit or TextEdit)
            return;
        if (InputBindings.Pressed(e, "quicksave"))
        {
            GetViewport().SetInputAsHandled();
            _ = QuickSave();
        }
        else if (InputBindings.Pressed(e, "quickload"))
        {
            // Quick load needs no screenshot, so it goes straight to the server.
            Session.Request("quickload");
            GetViewport().SetInputAsHandled();
        }
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Runs as unhandled input, so controls that use the key first take priority; it is skipped
        // while PlayerInput.Blocked is set.
        if (!PlayerInput.Blocked && InputBindings.Pressed(e, "save_load"))
        {
            Toggle();
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>Quick save: the same clean screenshot, a fixed name, and it
    /// overwrites the previous quick save.</summary>
    private async Task QuickSave()
    {
        // Takes its own screenshot and leaves _shot untouched; a failed capture is sent as an
        // empty string.
        var shot = await CleanScreenshot();
        Session.Request("quicksave", new { screenshot = shot == null ? "" : Convert.ToBase64String(shot) });
    }

    /// <summary>Render a frame with every piece of interface hidden, and return the picture.</summary>
    private async Task<byte[]?> CleanScreenshot()
    {
        // Outside the tree there is no viewport to capture, so the result is null.
        if (!IsInsideTree()) return null;
        var root = GetTree().Root;
        // CanvasLayers (hover detail, hints, the hand of tiles) …
        var hidden = root.FindChildren("*", "CanvasLayer", true, false)
            .OfType<CanvasLayer>().Where(l => l.Visible).ToList();
        // … and the Control roots hanging straight off the viewport (the stickers panel,
        // hover previews, drag ghosts). Anything parked somewhere else is presumed meant to be there.
        var topLevel = root.GetChildren(false).OfType<Control>().Where(c => c.Visible).ToList();
        // Only layers and roots that were visible are recorded, so the finally block restores
        // exactly those.
        foreach (var l in hidden) l.Visible = false;
        foreach (var c in topLevel) c.Visible = false;
        try
        {
            // Two post-draw waits ensure the captured frame was rendered after the hiding; the
            // first frame may already have been in progress.
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            return Screenshot();
        }
        finally
        {
            // Runs even if the capture throws; IsInstanceValid skips nodes freed during the frame
            // waits.
            foreach (var l in hidden)
                if (GodotObject.IsInstanceValid(l)) l.Visible = true;
            foreach (var c in topLevel)
                if (GodotObject.IsInstanceValid(c)) c.Visible = true;
        }
    }

    // ---- Save / load -------------------------------------------------------

    public void SaveAs(string name)
    {
        // Used by CaptureDemo; the name goes through the same path as typing it into the box.
        _name.Text = name;
        Save();
    }

    private void Save()
    {
        var name = _name.Text.Trim();
        if (name.Length == 0) { _status.Text = "Enter a name for the save."; return; }
        var sel = _grid.Selected;
        // Prefers the selected card when its name matches; otherwise it takes the first manual
        // save with that name, ignoring case. No match sends an empty folder, which requests a new
        // save.
        var existing = sel is { Kind: "manual" } && sel.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
            ? sel
            : _saves.FirstOrDefault(s => s.Kind == "manual" && s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        Session.Request("save-game", new
        {
            name,
            folder = existing?.Folder ?? "",
            screenshot = _shot == null ? "" : Convert.ToBase64String(_shot),
        });
        // The server's save-result reply later replaces this text.
        _status.Text = "Saving…";
        // Stay open: the player may want to keep going, and the result message plus the
        // updated grid are the confirmation.
    }

    private void Load(SaveEntry s)
    {
        Session.Request("load-game", new { folder = s.Folder });
        _status.Text = "Loading…";
        // The window closes at once; the load's outcome arrives by notification.
        Close();
    }

    private void OnNotify(NotifyMessage m)
    {
        // Notifications about anything other than the controlled entity are ignored.
        if (m.Subject != Session.ControlledId) return;
        if (m.Kind == "save-result")
        {
            using var doc = JsonDocument.Parse(m.Json);
            var text = doc.RootElement.GetProperty("message").GetString() ?? "";
            // Success requires a literal JSON true; a missing or other "ok" value colours the
            // message as a failure.
            var ok = doc.RootElement.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
            _status.Text = text;
            _status.AddThemeColorOverride("font_color", ok ? Palette.Success : Palette.Danger);
            Feedback?.Invoke(text);
        }
        else if (m.Kind == "save-screenshot")
        {
            using var doc = JsonDocument.Parse(m.Json);
            var folder = Str(doc.RootElement, "folder");
            var tga = Str(doc.RootElement, "tga");
            Texture2D? img = null;
            // Empty or malformed base64 leaves img null, and that null is cached so the card stays
            // without a picture.
            if (tga.Length > 0)
                try { img = FrontEndContent.Tga(Convert.FromBase64String(tga)); }
                catch (FormatException) { }
            _thumbs[folder] = img;
            _grid.SetThumbnail(folder, img);
        }
        else if (m.Kind == "saves-list")
        {
            using var doc = JsonDocument.Parse(m.Json);
            _saves.Clear();
            foreach (var s in doc.RootElement.GetProperty("saves").EnumerateArray())
            {
                // A date that fails to parse leaves the default DateTime value.
                DateTime.TryParse(Str(s, "savedAt"), out var when);
                double played = s.TryGetProperty("played", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetDouble() : 0;
                var hasShot = s.TryGetProperty("screenshot", out var sh) && sh.ValueKind == JsonValueKind.True;
                _saves.Add(new SaveEntry(Str(s, "folder"), Str(s, "name"), Str(s, "kind"), when,
                    NwnText.Strip(Str(s, "area")), NwnText.Strip(Str(s, "player")), played, NwnText.Strip(Str(s, "module")), hasShot, ""));
            }
            // For each save that reports a screenshot, the cached thumbnail is dropped and fetched
            // again; each request is answered by its own save-screenshot notification.
            foreach (var s in _saves.Where(s => s.HasScreen))
            {
                _thumbs.Remove(s.Folder);
                Session.Request("save-screenshot", new { folder = s.Folder });
            }
            // A hidden panel is not rebuilt; the next Open rebuilds it through SetMode.
            if (Visible) Rebuild();
        }
    }

    /// <summary>Walk forward, save as "Capture demo", walk on, then load it back and show the
    /// room exactly as it was at the moment of saving.</summary>
    private async Task CaptureDemo(string dir)
    {
        // The fixed waits give the server time to answer each step before its screenshot is
        // written.
        Directory.CreateDirectory(dir);
        await Wait(5.0);
        Open(Mode.Save);
        await Wait(1.0);
        await Shot(dir, "30_save_window");

        SaveAs("Capture demo");
        await Wait(2.5);
        await Shot(dir, "31_saved");
        Close();

        // Walk away from the saved spot, so a load that fails visibly fails.
        var start = Session.Controlled?.Position;
        // Moves along (0, 1, 0) for 2.5 seconds and then sends a zero direction to stop.
        Session.Send(new MoveInputMessage { Direction = new System.Numerics.Vector3(0, 1, 0) }.Write(), true);
        await Wait(2.5);
        Session.Send(new MoveInputMessage { Direction = System.Numerics.Vector3.Zero }.Write(), true);
        await Wait(0.5);
        GD.Print($"[capture] walked from {start} to {Session.Controlled?.Position}");
        await Shot(dir, "32_walked");

        Open(Mode.Load);
        await Wait(1.5);
        await Shot(dir, "32b_load_window");
        // If the save list has not arrived yet, no entry is found and the load is skipped.
        var entry = _saves.FirstOrDefault(x => x.Name == "Capture demo");
        if (entry != null) Load(entry);
        await Wait(5.0);
        GD.Print($"[capture] after load at {Session.Controlled?.Position}");
        await Shot(dir, "33_loaded");

        // Exercise quicksave/quickload too.
        Session.Request("quicksave");
        await Wait(2.0);
        Session.Request("quickload");
        await Wait(5.0);
        await Shot(dir, "34_quickloaded");
        // Ends the program once the last capture is written.
        GetTree().Quit();
    }

    private async Task Wait(double seconds) =>
        await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);

    private async Task Shot(string dir, string name)
    {
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        // Unlike CleanScreenshot, this captures the whole viewport, panel included, as a PNG.
        var img = GetViewport().GetTexture().GetImage();
        img.SavePng(Path.Combine(dir, name + ".png"));
        GD.Print("[capture] " + name + ": " + _status.Text);
    }

    /// <summary>
    /// Gives "" for a missing property or a non-string value, so the callers need no null checks.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    // ---- Screenshot --------------------------------------------------------

    /// <summary>Capture the current frame: 16:9, downscaled to 320×180, as an uncompressed TGA —
    /// the same format NWN saves use.</summary>
    private byte[]? Screenshot()
    {
        var img = GetViewport()?.GetTexture()?.GetImage();
        if (img == null || img.GetWidth() == 0) return null;
        int w = img.GetWidth(), h = img.GetHeight();
        // Takes the largest centred 16:9 region: for 1920×1200 that is 1920×1080 at y 60; for
        // 2560×1080 it is 1920×1080 at x 320.
        int cw = Math.Min(w, h * 16 / 9), ch = Math.Min(h, w * 9 / 16);
        img = img.GetRegion(new Rect2I((w - cw) / 2, (h - ch) / 2, cw, ch));
        img.Resize(320, 180, Image.Interpolation.Lanczos);
        // Rgb8 stores three bytes per pixel, row by row from the top, which is what the index
        // below relies on.
        img.Convert(Image.Format.Rgb8);
        var px = img.GetData();

        // TGA: uncompressed true-colour, stored bottom-up.
        var tga = new byte[18 + 320 * 180 * 3];
        tga[2] = 2;                              // image type: uncompressed RGB
        // Width and height are stored little-endian: 320 is 0x140, giving bytes 0x40 and 0x01.
        tga[12] = 320 & 0xff; tga[13] = 320 >> 8;
        tga[14] = 180 & 0xff; tga[15] = 180 >> 8;
        tga[16] = 24;                            // bits per pixel
        tga[17] = 0x00;                          // bottom-up, no alpha
        int o = 18;
        // Rows go in from the bottom up, because descriptor 0 places the origin at the bottom left
        // and the image rows run from the top.
        for (int y = 179; y >= 0; y--)
            for (int x = 0; x < 320; x++)
            {
                int s = (y * 320 + x) * 3;
                // TGA stores blue, green, red, so each RGB pixel is written in reverse order.
                tga[o++] = px[s + 2]; tga[o++] = px[s + 1]; tga[o++] = px[s]; // BGR
            }
        return tga;
    }
}
