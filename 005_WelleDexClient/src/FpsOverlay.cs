/*
 * Shows a frame-rate readout in the window's top-right corner that follows the ShowFps interface
 * setting, averaging frame times over windows of at least half a second.
 */
using System;
using Godot;
using WelleDex.Client.Preferences;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client;

public partial class FpsOverlay : CanvasLayer
{
    private Label _label = null!;
    /// <summary>
    /// Running totals for the current window, cleared after each report.
    /// </summary>
    private double _acc;
    private int _frames;
    private double _worst;

    public override void _Ready()
    {
        Layer = 90;
        _label = Ui.Overlay("", 13, Palette.TextSecondary, Fonts.UiMedium);
        // Both anchors sit on the right edge, so the negative offsets pin a 206-pixel-wide box
        // just inside it.
        _label.AnchorLeft = _label.AnchorRight = 1f;
        _label.OffsetLeft = -220f;
        _label.OffsetRight = -14f;
        _label.OffsetTop = 8f;
        _label.HorizontalAlignment = HorizontalAlignment.Right;
        AddChild(_label);
        _label.Visible = Settings.Current.Interface.ShowFps;
        Settings.Changed += OnSettings;
    }

    public override void _ExitTree() => Settings.Changed -= OnSettings;
    private void OnSettings(GameSettings s) => _label.Visible = s.Interface.ShowFps;

    public override void _Process(double delta)
    {
        if (!_label.Visible)
        {
            return;
        }

        _acc += delta;
        _frames++;
        _worst = Math.Max(_worst, delta);
        // Example: 30 frames totalling 0.5 seconds read "60 FPS · 16.7 ms", plus the slowest
        // single frame.
        if (_acc < 0.5)
        {
            return;
        }

        _label.Text = $"{_frames / _acc:0} FPS  ·  {(_acc / _frames) * 1000.0:0.0} ms  ·  max {_worst * 1000.0:0} ms";
        _acc = 0;
        _frames = 0;
        _worst = 0;
    }
}
