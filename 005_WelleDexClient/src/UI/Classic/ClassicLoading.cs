using Godot;

using WelleDex.Client.Rendering;
using WelleDex.Client.UI.FrontEnd;
using WelleDex.Client.Views;

using System;
using System.Collections.Generic;
using System.Linq;

namespace WelleDex.Client.UI.Classic;

/// <summary>
/// The classic loading screen: the panel's art (gui_replace01, the UV-mapped fill quad),
/// the load bar's growing span (the middle slice grows with progress, the rails stay), the
/// LoadBar rect from the layout, and the texts. It mirrors the state of the shared LoadingScreen.
/// </summary>
public partial class ClassicLoading : Control
{
    public LoadingScreen Screen = null!;

    private string _artKey = "";
    private ClassicAssets? _assets;
    private GuiPanel? _panel;
    private GuiModel? _model;
    private GuiModel? _bar;
    private Texture2D? _art;
    private bool _artFlip;
    private float _shown;
    private float _since;
    private bool _built;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = false;
    }

    private void Build(ClientContent content)
    {
        _built = true;
        _assets = ClassicAssets.For(content);
        _model = _assets.Model("pnl_loadscreen");
        _bar = _assets.Model("ctl_loadstatus");
        _panel = GuiPanel.FromLayout(_assets, "load_screen");
        // On a failed build _assets stays null, so the screen never shows and _Draw returns early.
        // _built was already set, so the build is not retried.
        if (_panel == null || _model == null) { _assets = null; return; }
        _panel.Frame.Visible = false;
        // The LoadBar control is hidden because _Draw paints the bar at its place.
        if (_panel.Get("LoadBar") is { } lb0) lb0.Visible = false;
        _panel.MouseFilter = MouseFilterEnum.Ignore;

        foreach (var tag in new[] { "TitleLabel", "DescLabel", "TipLabel" })
            if (_panel.Get<GuiLabel>(tag) is { } l) l.Wrap = tag == "TipLabel";
        AddChild(_panel);
    }

    public override void _Process(double delta)
    {
        if (!_built && FrontEndContent.Base is { } c) Build(c);
        bool show = _assets != null && Screen.Showing && Settings.Current.Interface.Classic;
        if (show != Visible)
        {
            Visible = show;
            // Each new showing starts from an empty bar and restarts the easing clock.
            if (show) { _shown = 0; _since = 0; }
        }
        if (!show || _panel == null) return;
        _since += (float)delta;
        ClassicPopup.CenterOn(_panel, Size);
        Label("TitleLabel", Screen.Title);
        Label("DescLabel", Screen.Status);
        Label("TipLabel", Screen.Hint);

        string key = Screen.ArtResRef;
        if (key != _artKey)
        {
            // The art is looked up only when the key changes. An empty key leaves no art, and the
            // art mesh is skipped.
            _artKey = key; _art = null;
            if (key.Length > 0 && Screen.ArtContent?.Textures.Get(key) is { } e) { _art = e.Texture; _artFlip = e.FlipV; }
        }
        // The bar: the reported progress when there is one, else ease towards "nearly done".
        float target = Screen.Progress >= 0 ? Screen.Progress : 0.9f * (1f - MathF.Exp(-_since / 6f));
        // Smoothing closes delta*6 of the gap each frame, clamped so a long frame lands on the
        // target. Without reported progress the target rises towards 0.9 and never reaches it, for
        // example about 0.57 after 6 seconds.
        _shown = Mathf.Lerp(_shown, target, Math.Clamp((float)delta * 6f, 0, 1));
        QueueRedraw();
    }

    private void Label(string tag, string text)
    {
        if (_panel?.Get<GuiLabel>(tag) is { } l) l.Text = text;
    }

    public override void _Draw()
    {
        if (_panel == null || _model == null || _assets == null) return;
        DrawRect(new Rect2(Vector2.Zero, Size), Colors.Black);
        var origin = _panel.Position + _panel.ModelOrigin;
        var ci = GetCanvasItem();

        // gui_replace01 is the screen's art: draw it with the loaded texture instead of
        // GuiDraw's own lookup.
        foreach (var m in _model.Rest.Meshes)
        {
            if (!m.Texture.Equals("gui_replace01", StringComparison.OrdinalIgnoreCase) || _art == null) continue;
            var pts = m.Points.Select(p => p + origin).ToArray();
            // Textures stored upside down get their V coordinate mirrored.
            var uvs = _artFlip ? m.Uvs.Select(_u => new Vector2(_u.X, 1f - _u.Y)).ToArray() : m.Uvs;
            var cols = Enumerable.Repeat(Colors.White, pts.Length).ToArray();
            RenderingServer.CanvasItemAddTriangleArray(ci, m.Indices, pts, cols, uvs, null, null, _art.GetRid());
        }

        // The load bar grows to the right of its middle slice as the value rises; the rails
        // keep their place so the rounded ends stay circles.
        if (_bar != null && _panel.Get("LoadBar") is { } lb)
        {
            var o = _panel.Position + _panel.OriginOf(lb);
            var pose = _bar.Rest;
            GuiDraw.Model(this, _assets, pose, o, Colors.White, null,
                m => m.Node.Equals("ResizedBar", StringComparison.OrdinalIgnoreCase));
            var mid = pose.Meshes.FirstOrDefault(m => m.Node.Equals("ResizedBar", StringComparison.OrdinalIgnoreCase));
            var backgnd = pose.Meshes.FirstOrDefault(m => m.Node.Equals("Backgnd", StringComparison.OrdinalIgnoreCase));
            if (mid != null && backgnd != null)
            {
                float left = mid.Points.Min(p => p.X), midW = mid.Points.Max(p => p.X) - left;
                float end = backgnd.Points.Max(p => p.X) - (left - backgnd.Points.Min(p => p.X));
                float right = mid.Points.Max(p => p.X);
                float mx = (left + right) / 2;
                // The growth stops where the bar's right inset matches its left inset. For
                // example, with Backgnd spanning 0 to 200 and ResizedBar spanning 10 to 30, end is
                // 190, the full growth is 160, and at _shown 0.5 the right edge reaches 110.
                float extra = Math.Max(0, end - left - midW) * Math.Clamp(_shown, 0, 1);
                // Only points right of the slice's midpoint move, so the left edge stays put.
                var grown = mid with { Points = mid.Points.Select(p => new Vector2(p.X > mx ? p.X + extra : p.X, p.Y)).ToArray() };
                GuiDraw.Model(this, _assets, new GuiModel.Pose([grown], new Dictionary<string, Vector2>(), default), o, Colors.White);
            }
        }
    }
}
