// A classic horizontal slider (opt_sliderh): the modelled track spans
// the 'min' and 'max' nodes of the rest pose, the 'thumb' mesh is shifted
// along it at the chosen fraction, a click or drag sets the value and the
// mouse wheel steps it.
using System;
using Godot;

namespace WelleDex.Client.UI.Classic;

public partial class GuiSlider : Godot.Range
{
    public ClassicAssets Assets;
    private GuiModel _model;
    private bool _drag;

    public GuiSlider()
    {
        TextureRepeat = CanvasItem.TextureRepeatEnum.Enabled;
        // The thumb's shift in _Draw is derived from Value, so every value change needs a redraw.
        ValueChanged += _ => QueueRedraw();
        MaxValue = 100;
        Step = 1;
    }

    public static GuiSlider Create(ClassicAssets assets, string resref) => new()
    {
        Assets = assets,
        Name = resref,
        Model = assets.Model(resref),
    };

    public GuiModel Model
    {
        get => _model;
        set
        {
            _model = value;
            // Without a model the control falls back to a 100 by 17 box.
            Vector2 size = _model?.Bounds.Size ?? new Vector2(100, 17);
            CustomMinimumSize = size;
            Size = size;
            QueueRedraw();
        }
    }

    /// <summary>
    /// The negated bounds corner: bounds starting at (-50, -8) give an origin of (50, 8), so the
    /// model's (0, 0) point is drawn at (50, 8) inside the control.
    /// </summary>
    public Vector2 Origin => _model != null ? -_model.Bounds.Position : Vector2.Zero;

    public void PlaceOrigin(Vector2 point)
    {
        // Places the control so that the model's own origin, not the control's top-left corner,
        // lands on the given point.
        Position = point - Origin;
    }

    // Local x of the track ends.
    private (float Left, float Right) Track()
    {
        GuiModel.Pose p = _model?.Rest;
        // A missing 'min' or 'max' node makes the track run from 0 to Size.X instead.
        float left = p?.Node("min")?.X ?? 0, right = p?.Node("max")?.X ?? Size.X;
        return (left + Origin.X, right + Origin.X);
    }

    /// <summary>
    /// An empty or inverted range yields 0, so the thumb stays at its rest position.
    /// </summary>
    private float Fraction => MaxValue > MinValue ? (float)((Value - MinValue) / (MaxValue - MinValue)) : 0;

    public override void _Draw()
    {
        if (_model == null) return;
        (float left, float right) = Track();
        // A track from 10 to 90 at a fraction of 0.25 moves the thumb 20 px right of its rest
        // pose.
        float shift = (right - left) * Fraction;
        bool hovered = IsHovered();
        GuiDraw.Model(this, Assets, _model.Rest, Origin,
            hovered ? GuiDraw.Hilite : Colors.White,
            m => m.Node.Equals("thumb", StringComparison.OrdinalIgnoreCase) ? new Vector2(shift, 0) : Vector2.Zero);
    }

    private bool IsHovered() => GetGlobalRect().HasPoint(GetGlobalMousePosition());

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left } mb)
        {
            _drag = mb.Pressed;
            if (mb.Pressed) SetFrom(mb.Position.X);
            AcceptEvent();
        }
        else if (e is InputEventMouseMotion motion && _drag)
        {
            SetFrom(motion.Position.X);
            AcceptEvent();
        }
        else if (e is InputEventMouseButton wheel
                 && wheel.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown && wheel.Pressed)
        {
            // Each wheel notch moves at least one Step or a twentieth of the range; for 0 to 100
            // with Step 1 that is 5.
            Value += (wheel.ButtonIndex == MouseButton.WheelUp ? 1 : -1) * Math.Max(Step, (MaxValue - MinValue) / 20);
            AcceptEvent();
        }
    }

    private void SetFrom(float x)
    {
        (float left, float right) = Track();
        // With the track from 10 to 90, a click at x 50 gives 0.5, which is 50 on a 0 to 100
        // range.
        float fraction = right > left ? Math.Clamp((x - left) / (right - left), 0, 1) : 0;
        Value = MinValue + fraction * (MaxValue - MinValue);
    }
}
