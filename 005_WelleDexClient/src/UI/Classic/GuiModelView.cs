using Godot;

using WelleDex.Content;

namespace WelleDex.Client.UI.Classic;

/// <summary>A GUI model, drawn with its
/// <see cref="GuiModel.Bounds"/>' top-left corner at the control's
/// top-left corner.</summary>
public partial class GuiModelView : Control
{
    public ClassicAssets Assets;

    /// <summary>Whether the pose advances with time, redrawing every
    /// frame; off holds the pose where it is.</summary>
    public bool Animate;

    GuiModel _model;
    public GuiModel Model
    {
        get => _model;
        set
        {
            // Every assignment refits the control to the model's bounds, even when the same model
            // is set again.
            _model = value;
            Fit();
            QueueRedraw();
        }
    }

    string _state;
    public string State
    {
        get => _state;
        set
        {
            // Setting the same state queues no redraw.
            if (_state == value) return;
            _state = value;
            QueueRedraw();
        }
    }

    float _time;

    public GuiModelView()
    {
        // Lets clicks pass through to controls beneath.
        MouseFilter   = MouseFilterEnum.Ignore;
        // Texture coordinates beyond 0 to 1 tile rather than clamp.
        TextureRepeat = TextureRepeatEnum.Enabled;
    }

    public static GuiModelView Create(ClassicAssets assets, string resref)
        => new GuiModelView
        {
            Assets = assets,
            Name   = resref,
            Model  = assets.Model(resref),
        };

    /// <summary>Where the model's coordinate origin falls in the
    /// control.</summary>
    public Vector2 Origin => _model != null ? -_model.Bounds.Position
        : Vector2.Zero;

    /// <summary>A node's point in control coordinates, or null.</summary>
    public Vector2? Node(string name)
        => _model?.Node(name) is Vector2 p ? p + Origin : null;

    /// <summary>Sets the control's position so the model's origin lands
    /// at <paramref name="point"/>.</summary>
    public void PlaceOrigin(Vector2 point)
        => Position = point - Origin;

    void Fit()
    {
        var size    = _model?.Bounds.Size ?? Vector2.Zero;
        // Also sets the minimum size so containers do not shrink the control below the model; with
        // no model both sizes become zero.
        CustomMinimumSize = size;
        Size        = size;
    }

    public override void _Process(double delta)
    {
        if (!Animate) return;
        // Time only advances while animating, so turning animation off freezes the pose.
        _time += (float) delta;
        QueueRedraw();
    }

    /// <summary>Draws the model's pose for the current state and
    /// time.</summary>
    public override void _Draw()
    {
        if (_model == null) return;
        var pose = _model.PoseOf(_state, _time);
        GuiDraw.Model(this, Assets, pose, Origin,
            modulate: Godot.Colors.White);
    }
}
