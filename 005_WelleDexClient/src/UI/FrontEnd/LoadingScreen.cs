using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using WelleDex.Aurora.Resources;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.Views;
using WelleDex.Net;

namespace WelleDex.Client.UI.FrontEnd;

/// The screen between two places: the module's name, the area's pictures behind it, a progress bar
/// and a hint. Shown while a module downloads and while every area loads. Presentation, not state:
/// the session says what is happening, this says it.
public partial class LoadingScreen : CanvasLayer
{
    Control _root = null!;
    TextureRect _art = null!;
    Control _frame = null!;
    TextureRect[] _shots = null!;
    int _picture;
    double _pictureTimer;
    List<Texture2D> _pictures = [];
    Atmosphere _atmosphere = null!;
    Label _kicker = null!, _title = null!, _status = null!, _hint = null!, _hintHead = null!;
    Control _hintBox = null!;
    ProgressLine _progress = null!;
    Tween? _push, _fadeTween;
    double _shownAt;
    bool _finishing;
    Button _abort = null!;
    /// Seconds after the screen comes up before the way back to the menu appears and the status
    /// gains a wry note.
    public double AbortAfter = 25;
    public Action? Abort;
    Tween? _crossfade;
    /// The shortest an area's screen stays up once the area is in.
    public const double AreaMinimum = 0.3;
    /// Five and a half seconds a picture: long enough to look at.
    const double PictureInterval = 5.5;

    /// <summary>
    /// Showing stays true through the fade-out until the callback hides the root.
    /// </summary>
    public bool Showing => _root.Visible;
    public string Kicker => _kicker.Text;
    public string Title => _title.Text;
    public string Status => _status.Text;
    public string Hint => _hintBox.Visible ? _hint.Text : "";
    /// <summary>
    /// Progress reads full for the whole fade, whatever the bar's last value.
    /// </summary>
    public float Progress => _finishing ? 1 : _progress.Value;
    public ClientContent? ArtContent { get; private set; }
    public string ArtResRef { get; private set; } = "";

    public override void _Ready()
    {
        // Above the menu a transition might leave closing, behind dialogs and the lights.
        Layer = 64;
        // Stop swallows clicks and hovers, so nothing underneath reacts while the screen is up.
        _root = new Control { MouseFilter = Control.MouseFilterEnum.Stop, Visible = false, Theme = GameTheme.Theme };
        _root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        AddChild(_root);
        _root.AddChild(new ColorRect { Color = new Color("06070a"), AnchorRight = 1, AnchorBottom = 1, MouseFilter = Control.MouseFilterEnum.Ignore });
        _art = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            // The whole screen covered, blurred and dimmed behind everything else.
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
            AnchorRight = 1, AnchorBottom = 1, MouseFilter = Control.MouseFilterEnum.Ignore,
            Sellarenl = new ShaderSellarenl
            {
                Shader = new Shader { Code = "shader_type canvas_item; "
                    + "void fragment() { "
                    + "vec3 c = textureLod(TEXTURE, UV, 3.5).rgb; "
                    + "float l = dot(c, vec3(0.3, 0.59, 0.11)); "
                    + "COLOR = vec4(mix(vec3(l), c, 0.7) * 0.42, 1.0); "
                    + "}" },
            },
        };
        _root.AddChild(_art);
        _atmosphere = new Atmosphere { Smoke = 1, LeftShade = 0.45f, Vignette = 0.9f, Embers = 0.7f };
        _root.AddChild(_atmosphere);
        // The frame is a wide window in the upper half of the screen, hung from the top; the text
        // sits below it.
        var aspect = new AspectRatioContainer
        {
            Ratio = 1.92f,
            StretchMode = AspectRatioContainer.StretchModeEnum.Fit,
            AlignmentVertical = AspectRatioContainer.AlignmentMode.Begin,
            AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 0.1f, AnchorBottom = 0.6f,
            OffsetLeft = -420, OffsetRight = 420, MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _root.AddChild(aspect);
        var frame = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore, ClipContents = true };
        frame.AddThemeStyleboxOverride("panel", Styles.Box(Colors.Black, 4, Palette.Accent with { A = .55f }, 1, 0, -1, 40, 0.7f));
        aspect.AddChild(frame);
        _frame = frame;
        _shots = new TextureRect[2];
        for (int i = 0; i < 2; i++)
        {
            _shots[i] = new TextureRect
            {
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                // Covers the frame whole, cropping whatever overflows it.
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            frame.AddChild(_shots[i]);
        }
        // A dark ring toward the frame's edges, heavier at top and bottom.
        PanelContainer pool = frame;
        pool.AddChild(new ColorRect { MouseFilter = Control.MouseFilterEnum.Ignore, Sellarenl = new ShaderSellarenl
        {
            Shader = new Shader { Code = "shader_type canvas_item; "
                + "void fragment() { "
                + "vec2 d = UV - 0.5; "
                + "COLOR = vec4(0.0, 0.0, 0.0, smoothstep(0.3, 0.75, length(d * vec2(1.0, 1.6))) * 0.6); "
                + "}" },
        } });
        // The thin accent edge over the pictures.
        var edge = new Panel { MouseFilter = Control.MouseFilterEnum.Ignore };
        edge.AddThemeStyleboxOverride("panel", Styles.Box(Colors.Transparent, 4, Palette.Accent with { A = .6f },
            1, 0, -1, 0, 0.45f));
        frame.AddChild(edge);
        _root.AddChild(new ColorRect { AnchorRight = 1, AnchorBottom = 1, MouseFilter = Control.MouseFilterEnum.Ignore, Sellarenl = new ShaderSellarenl
        {
            Shader = new Shader { Code = "shader_type canvas_item; "
                + "void fragment() { "
                + "COLOR = vec4(0.02, 0.022, 0.03, smoothstep(0.5, 1.0, UV.y) * 0.85); "
                + "}" },
        } });
        // The type sits under the picture, at the foot of the screen, where the shade above
        // darkens the wall enough to read it.
        var text = Ui.VBox(8);
        text.AnchorTop = text.AnchorBottom = 1;
        text.AnchorRight = 1;
        text.OffsetLeft = 88; text.OffsetRight = -88; text.OffsetTop = -230; text.OffsetBottom = -56;
        text.Alignment = BoxContainer.AlignmentMode.End; text.MouseFilter = Control.MouseFilterEnum.Ignore;
        _root.AddChild(text);
        var line = Ui.HBox(32); line.MouseFilter = Control.MouseFilterEnum.Ignore; text.AddChild(line);
        var column = Ui.VBox(2); column.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill; column.Alignment = BoxContainer.AlignmentMode.End;
        column.MouseFilter = Control.MouseFilterEnum.Ignore;
        line.AddChild(column);
        _kicker = Ui.Text("", Ui.TextStyle.Caption, Palette.Accent, 13);
        _kicker.AddThemeFontOverride("font", new FontVariation { BaseFont = Fonts.UiBold, SpacingGlyph = 3 });
        column.AddChild(_kicker);
        _title = Ui.Text("", Ui.TextStyle.Display, new Color("f4dca6"), 50);
        // Warm gold, with a soft shadow to lift it off the wall.
        _title.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, .75f));
        _title.AddThemeConstantOverride("shadow_outline_size", 10);
        _title.AddThemeConstantOverride("shadow_offset_y", 2);
        // A long name is cut off rather than widening the column and pushing the hint aside.
        _title.ClipText = true;
        column.AddChild(_title);
        // The hint on its own dark card, with an accent rule down the left.
        _hintBox = new PanelContainer { CustomMinimumSize = new Vector2(460, 0), SizeFlagsVertical = Control.SizeFlags.ShrinkEnd, MouseFilter = Control.MouseFilterEnum.Ignore };
        var box = Styles.Box(new Color(0.04f, 0.045f, 0.06f, .72f), 10, Palette.LineStrong, 1,
            18, 14, 0, .45f);
        box.BorderColor = Palette.Accent with { A = .5f };
        box.BorderWidthLeft = 3;
        _hintBox.AddThemeStyleboxOverride("panel", box);
        var hint = Ui.VBox(4);
        hint.MouseFilter = Control.MouseFilterEnum.Ignore;
        _hintHead = Ui.Text("HINT", Ui.TextStyle.Caption, Palette.Accent);
        _hintHead.AddThemeFontOverride("font", new FontVariation { BaseFont = Fonts.UiBold, SpacingGlyph = 2 });
        hint.AddChild(_hintHead);
        _hint = Ui.Text("", Ui.TextStyle.Reading, Palette.Text, 18);
        _hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _hint.CustomMinimumSize = new Vector2(420, 0);
        hint.AddChild(_hint);
        _hintBox.AddChild(hint);
        line.AddChild(_hintBox);
        text.AddChild(new Control { CustomMinimumSize = new Vector2(0, 10) });
        _progress = new ProgressLine { CustomMinimumSize = new Vector2(0, 3) };
        text.AddChild(_progress);
        var statusLine = Ui.HBox(8);
        statusLine.MouseFilter = Control.MouseFilterEnum.Ignore;
        // The turning mark: a small ring sweeping around while the screen is up.
        statusLine.AddChild(new Spinner { CustomMinimumSize = new Vector2(16, 16), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter });
        _status = Ui.Text("", Ui.TextStyle.Caption, Palette.TextSecondary);
        _status.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        statusLine.AddChild(_status);
        // Abort is read at click time, so a handler set after _Ready still runs.
        _abort = Ui.Ghost("Back to the main menu", () => Abort?.Invoke());
        _abort.Icon = Icons.Get("exit", 28);
        _abort.Visible = false;
        statusLine.AddChild(_abort);
        text.AddChild(statusLine);
    }

    /// Raised with the hint the screen shows when an area starts loading.
    public event Action<string>? AreaHint;

    /// A new screen over whatever is up: the module's name, then the area's.
    public void Present(string kicker, string title, ClientContent? content, int loadScreen = 0, string tileset = "",
        bool campaign = false, string status = "Loading…")
    {
        _finishing = false;
        _fadeTween?.Kill();
        // A screen already up but fading away comes back to full.
        if (_root.Visible) _root.Modulate = Colors.White;
        _kicker.Text = NwnText.Strip(kicker).ToUpperInvariant();
        _title.Text = NwnText.Strip(title);
        _status.Text = status;
        _progress.Value = -1;
        // The picture is chosen from the area's load screen and tileset, seeded by the names.
        string art = content is null ? "" : FrontEndContent.LoadScreen(content.Resources, loadScreen, tileset, (title + tileset).GetHashCode() & 0x7fffffff);
        var shots = content is null ? [] : FrontEndContent.LoadScreenShots(content, art);
        // What the screen shows is remembered; the old one is kept only while the screen is up
        // and there is nothing new.
        if (content is not null && art.Length > 0) { ArtContent = content; ArtResRef = art; }
        else if (!_root.Visible) { ArtContent = null; ArtResRef = ""; }
        var picture = shots.FirstOrDefault();
        // A hint that arrives on a screen already up, with no fresh picture, is still shown.
        var libraryRoot = content?.Resources ?? FrontEndContent.Base?.Resources;
        // With hints turned off in settings, or no library to draw from, the hint is empty and its
        // card is hidden.
        string hint = Settings.Current.Gameplay.LoadingHints && libraryRoot is not null ? FrontEndContent.Hint(libraryRoot, campaign) : "";
        // An already showing hint is only replaced when there is a new one, a new picture, or a
        // screen coming up fresh. A repeat Present with neither keeps the old hint.
        if (hint.Length > 0 || !_root.Visible || picture is not null)
        { _hint.Text = hint; _hintBox.Visible = hint.Length > 0; }
        // The pictures are only reset for a fresh screen or a new picture. Otherwise the running
        // rotation and push carry on untouched.
        if (picture is not null || !_root.Visible)
        {
            // The area's pictures fill the frame; the first one also lies blurred behind everything.
            _crossfade?.Kill();
            _art.Texture = picture;
            _pictures = shots;
            _picture = 0; _pictureTimer = 0;
            _frame.Visible = picture is not null;
            // The second rect starts transparent and is the one faded in first. A missing picture
            // leaves its rect empty.
            for (int i = 0; i < 2; i++) { _shots[i].Texture = i < shots.Count ? shots[i] : null; _shots[i].Modulate = i == 0 ? Colors.White : Colors.Transparent; }
            // Smoke is drawn only when there is no picture to show.
            _atmosphere.Smoke = picture is null ? 1 : 0;
            _atmosphere.Refresh();
            // The push: every shot grows slowly in its frame, so the picture is never quite still.
            _push?.Kill();
            _push = _frame.CreateTween().SetParallel();
            foreach (var shot in _shots)
            {
                shot.Scale = Vector2.One;
                // Twenty seconds to 108 %, easing out. After that a shot stays at full size until
                // the next Present.
                _push.TweenProperty(shot, "scale", new Vector2(1.08f, 1.08f), 20).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
            }
        }
        if (!_root.Visible)
        {
            _root.Visible = true;
            _root.Modulate = Colors.White;
            // The clock starts only when the screen first comes up, so repeated Presents over a
            // showing screen don't postpone the way back.
            _shownAt = Time.GetTicksMsec() / 1000d;
            _abort.Visible = false;
        }
        PlayerInput.Blocked = true;
    }

    public override void _Process(double delta)
    {
        // The send is out and nothing has answered for a while: the way out becomes available,
        // and the status stops promising a resolution. It never runs away by itself.
        if (_root.Visible && !_abort.Visible && !_finishing && Abort is not null
            && Time.GetTicksMsec() / 1000d - _shownAt > AbortAfter)
        {
            _abort.Visible = true;
            // Only a status ending in an ellipsis gets the note. "Building the area…" becomes
            // "Building the area (this is taking long)", and "Downloading content" stays as it is.
            if (_status.Text.EndsWith('…')) _status.Text = _status.Text.TrimEnd('…') + " (this is taking long)";
        }
        // The pivot follows the size wherever the frame is laid out, so each shot grows about its
        // own middle.
        foreach (var shot in _shots) shot.PivotOffset = shot.Size / 2;
        // A single picture, or none, never rotates.
        if (!_root.Visible || _pictures.Count < 2) return;
        _pictureTimer += delta;
        if (_pictureTimer < PictureInterval) return;
        _pictureTimer = 0;
        // The two shot rects trade places. Only the first two pictures are ever put into them, so
        // the rotation alternates between those two.
        int next = 1 - _picture;
        // One at a time, unhurried: the change is a long fade the eye barely catches happening.
        _crossfade = _frame.CreateTween().SetParallel();
        _crossfade.TweenProperty(_shots[next], "modulate", Colors.White, 1.2);
        _crossfade.TweenProperty(_shots[_picture], "modulate", Colors.Transparent, 1.2);
        _art.Texture = _pictures[next];
        _picture = next;
    }

    /// The status line and the bar: progress below zero is the sweep that says nothing in
    /// particular is measured.
    public void SetStatus(string text, float progress = -1)
    {
        _status.Text = text;
        _progress.Value = progress;
    }

    /// The wait is over: a moment of full bar, then the screen goes, and what was waiting for the
    /// screen to go can start. There is no safety net underneath - if nothing finishes this, the
    /// player is parked on it for good.
    public void Finish(double minimum = 0.9, Action? completed = null)
    {
        if (!_root.Visible || _finishing) return;
        _finishing = true; // A second finish is ignored while this one fades.
        _progress.Value = 1;
        // The bar stays full at least 0.15 s, and longer if the screen hasn't been up for
        // `minimum`. For example, minimum 0.9 on a screen up 0.4 s waits 0.5 s; one up 2 s waits
        // 0.15 s.
        double wait = Math.Max(0.15, minimum - (Time.GetTicksMsec() / 1000d - _shownAt));
        _fadeTween?.Kill();
        _fadeTween = _root.CreateTween();
        _fadeTween.TweenInterval(wait);
        _fadeTween.TweenProperty(_root, "modulate:a", 0f, 0.45).SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic);
        _fadeTween.TweenCallback(Callable.From(() =>
        {
            // Present clears _finishing and kills this tween. So a fade overtaken by a new screen
            // never hides it or gives input back.
            if (!_finishing) return;
            _root.Visible = false; _finishing = false;
            _push?.Kill();
            PlayerInput.Blocked = false;
            completed?.Invoke();
        }));
    }

    /// Hooks the screen for a connection: the wait from character select to the area, with the
    /// progress of a module download.
    public void Attach(ClientSession session, Func<bool> campaign)
    {
        session.WaitForLoadingScreen = true;
        session.DownloadProgress += (got, total) =>
        {
            // Before the first AreaLoading: the screen the download happens ON.
            if (!Showing) Present(session.ModuleName, session.ModuleName, null, 0, "", false, "Downloading content");
            // Zero total means nothing to measure, so the bar shows full. Example: 5242880 of
            // 20971520 bytes is 0.25, shown as "5.0 of 20.0 MB".
            float p = total > 0 ? (float)got / total : 1;
            SetStatus($"Downloading module content  ·  {got / 1048576.0:0.0} of {total / 1048576.0:0.0} MB", p);
        };
        session.AreaLoading += area =>
        {
            // The screen changes as soon as the area starts loading: the message carries the
            // area's name, its own load screen and tileset.
            Present(session.ModuleName, area.Name, session.Content, area.LoadScreen, area.Tileset, campaign(), "Building the area…");
            // A hint on the screen is passed on to whoever listens.
            if (Hint.Length > 0) AreaHint?.Invoke(Hint);
        };
        session.AreaLoaded += () =>
        {
            SetStatus("Entering…", 1);
            // Input comes back a frame after the area is in, on the session's presentation token.
            uint token = session.PresentationToken;
            // This unblocks input alongside the Finish callback, which also clears the block after
            // the fade.
            session.CompleteAfterFrame(token, () => PlayerInput.Blocked = false);
            // A screen shown for under 0.3 s waits out the rest. Any longer and it fades after
            // 0.15 s.
            Finish(AreaMinimum);
        };
        session.CharacterListReceived += _ => Finish(0.6);
    }

    /// The thin bar under the type: a measured fill, or a rolling band when nothing is measured.
    private partial class ProgressLine : Control
    {
        public float Value = -1;
        float _shown;
        public override void _Process(double delta)
        {
            // Eased on the way to the value, so a bar that is refreshed every few seconds still
            // glides instead of stepping.
            if (Value >= 0) _shown = Mathf.Lerp(_shown, Value, Math.Clamp((float)delta * 8, 0, 1));
            QueueRedraw();
        }
        public override void _Draw()
        {
            DrawRect(new Rect2(Vector2.Zero, Size), new Color(1, 1, 1, 0.10f));
            if (Value >= 0)
            {
                DrawRect(new Rect2(0, 0, Size.X * _shown, Size.Y), Palette.Accent);
                // This is a 30 px glow ending at the fill's edge. At zero fill it lies wholly left
                // of the bar.
                DrawRect(new Rect2(Size.X * _shown - 30, 0, 30, Size.Y), Palette.AccentBright with { A = .6f });
                return;
            }
            // Unmeasurable work: a band of light rolls across the bar instead, so the screen is
            // never quite still while it is doing something.
            float t = (float)(Time.GetTicksMsec() / 1000d % 1.8) / 1.8f;
            // The band is 22 % of the bar wide and travels from fully off the left to fully off
            // the right. On a 1000 px bar that is x from −220 to 1000.
            float w = Size.X * 0.22f, x = -w + (Size.X + w) * t;
            const int steps = 16;
            for (int i = 0; i < steps; i++)
            {
                // Alpha rises from about 0.1 at the band's edges to 1 in its middle.
                float a = MathF.Sin((i + .5f) / steps * MathF.PI);
                // The extra half pixel overlaps neighbouring slices so no seam shows between them.
                DrawRect(new Rect2(x + w * i / steps, 0, w / steps + .5f, Size.Y), Palette.Accent with { A = a * .9f });
            }
        }
    }

    /// A small ring with an arc of light turning around it, for a job with no number of its own.
    private partial class Spinner : Control
    {
        public override void _Process(double delta) => QueueRedraw();
        public override void _Draw()
        {
            float t = (float)(Time.GetTicksMsec() / 1000d);
            var center = Size / 2;
            // The inset keeps the 2 px stroke inside the control's bounds.
            float radius = Math.Min(Size.X, Size.Y) / 2 - 1.5f;
            DrawArc(center, radius, 0, MathF.PI * 2, 32, new Color(1, 1, 1, 0.12f), 2, true);
            // The arc turns at 5 radians a second and spans 1.9 radians.
            DrawArc(center, radius, t * 5, t * 5 + 1.9f, 24, Palette.Accent, 2, true);
        }
    }
}
