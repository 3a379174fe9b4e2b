using System;
using System.Linq;
using WelleDex.Client.UI.Kit;
using Godot;

namespace WelleDex.Client.UI.Classic;

public partial class GuiButton : BaseButton
{
  public ClassicAssets Assets;
  GuiModel _model;

  public GuiFont Font;

  Texture2D _icon;
  public Vector2 IconSize;

  public string ForcedState;
  public Vector2 DisabledUvShift;
  float _time;

  // Click sound: an explicit resref, "" for none, or null for a default by
  // button kind — "gui_check" for toggle buttons, "gui_button" for push
  // buttons. The cue is played through ClassicSounds on press.
  public string ClickSound;

  // Mesh filter handed to GuiDraw.Model outside the "encouraged" state : it
  // gets each posed mesh and the current state name.
  public Func<GuiModel.PosedMesh, string, bool> Skip;

  public GuiButton()
  {
    // Starts empty because _Draw reads the caption's Length without a null check.
    _caption = "";
    CaptionColor = Colors.White;
    AlignH = 0.5f; AlignV = 0.5f;

    TextureRepeat = TextureRepeatEnum.Enabled;

    // The drawn state depends on hover and press, so each of these events redraws; _Process
    // redraws only while a state is forced.
    MouseEntered += QueueRedraw;
    MouseExited  += QueueRedraw;
    ButtonDown   += QueueRedraw;
    ButtonUp     += QueueRedraw;
    Toggled      += (_) => QueueRedraw();

    FocusMode = Control.FocusModeEnum.None;

    Pressed += () =>
    {
      string cue = ClickSound ?? (ToggleMode ? "gui_check" : "gui_button");
      if (cue.Length > 0 && Assets != null)
        ClassicSounds.Play(Assets, cue);
    };
  }

  public static GuiButton Create(ClassicAssets assets, string resref,
                                 string caption = "", string font = "")
  {
    var button = new GuiButton
    {
      Assets       = assets,
      Name         = resref,
      Font         = assets.Font(font),
      _caption     = caption ?? "",
      Model        = assets.Model(resref),
    };

    return button;
  }

  public GuiModel Model
  {
    get => _model;
    set
    {
      _model = value;

      // Without a model the control falls back to 24 by 24. Both minimum and current size follow
      // the model bounds.
      var size = _model is null
        ? new Vector2(24, 24) : _model.Bounds.Size;

      CustomMinimumSize = size;
      Size = size;

      QueueRedraw();
    }
  }

  string _caption;

  public string Caption
  {
    get => _caption;
    set
    {
      if (_caption == value) return;
      // A null caption is stored as "" so _Draw can test Length.
      _caption = value ?? "";
      QueueRedraw();
    }
  }

  public Color CaptionColor;

  public float AlignH;
  public float AlignV;

  public Texture2D Icon
  {
    get => _icon;
    set { _icon = value; QueueRedraw(); }
  }

  // The model's origin in control space ; PlaceOrigin moves the control so
  // that this origin lands on the given point.
  public Vector2 Origin
    => _model != null ? -_model.Bounds.Position : Vector2.Zero;

  /// <summary>
  /// For bounds starting at (-10,-4), Origin is (10,4), and PlaceOrigin((100,50)) sets Position to
  /// (90,46).
  /// </summary>
  public void PlaceOrigin(Vector2 point) => Position = point - Origin;

  // The animation name for the current state : a forced state first, then
  // "disabled", then the checked/unchecked variants of toggle buttons where
  // the model has them, then "down", "hilite" (if the model has it) and "up".
  public string State()
  {
    if (ForcedState is not null) return ForcedState;

    // A toggle button counts as down only while it is drawn pressed with the
    // left mouse button held over it.
    bool down = IsPressed() && !ToggleMode ||
      ToggleMode && GetDrawMode() is DrawMode.Pressed or DrawMode.HoverPressed &&
      Input.IsMouseButtonPressed(MouseButton.Left) && IsHovered();

    // Disabled wins over every toggle variant, even when the button is down.
    if (Disabled) return "disabled";

    if (ToggleMode)
    {
      // A checked, hovered, not-down button gives "checkedhilite" only if the model has it. If the
      // model lacks the chosen variant, the plain states below are used.
      string checkedState = (ButtonPressed ? "checked" : "unchecked") +
        (down ? "down" : IsHovered() && ButtonPressed && Has("checkedhilite")
          ? "hilite" : "up");

      if (Has(checkedState)) return checkedState;
    }

    if (down) return "down";
    if (IsHovered() && Has("hilite")) return "hilite";
    return "up";
  }

  bool Has(string anim) => _model?.HasAnimation(anim) ?? false;

  public override void _Process(double delta)
  {
    // Only a forced state animates over time.
    if (ForcedState is null) return;

    _time += (float)delta;
    QueueRedraw();
  }

  public override void _Draw()
  {
    if (_model is null) return;

    string state = State();
    var pose = _model.PoseOf(state, _time);

    // A disabled button never gets the hover tint.
    bool hover = IsHovered() && !Disabled;

    if (state == "encouraged")
    {
      // An encouraged button draws its rest pose, then a glow for every
      // posed mesh that is missing from the rest pose or whose alpha differs
      // from it.
      GuiDraw.Model(this, Assets, _model.Rest, Origin,
        hover ? GuiDraw.Hilite : Colors.White,
        uvShift: Disabled ? DisabledUvShift : default);

      foreach (var m in pose.Meshes)
      {
        var rest = _model.Rest.Meshes.FirstOrDefault(r => r.Part == m.Part);

        // The 0.001 tolerance keeps float noise from counting as an alpha change.
        if (rest != null && Mathf.Abs(rest.Alpha - m.Alpha) > 0.001f ||
            _model.Rest.Meshes.All(r => r.Part != m.Part))
          GuiDraw.Glow(this, Assets, m, Origin, m.Alpha);
      }
    }
    else
    {
      GuiDraw.Model(this, Assets, pose, Origin,
        hover ? GuiDraw.Hilite : Colors.White,
        skip: Skip is null ? null : m => Skip(m, state),
        uvShift: Disabled ? DisabledUvShift : default);
    }

    if (_icon != null)
    {
      // A zero IconSize means the texture's own size.
      var iconSize = IconSize == Vector2.Zero
        ? _icon.GetSize() : IconSize;

      // With an "icon" node, the icon is centred on it; otherwise it is centred in the control.
      var iconPos = pose.Node("icon") is Vector2 icon
        ? icon + Origin - iconSize / 2 : (Size - iconSize) / 2;

      // A disabled icon is tinted grey.
      DrawTextureRect(_icon, new Rect2(iconPos, iconSize), false,
        Disabled ? new Color(0.5f, 0.5f, 0.5f, 1f) : Colors.White);
    }

    if (_caption.Length > 0)
    {
      // The text box spans the "text0" and "text1" nodes moved into control space; without them it
      // fills the whole control.
      var box = GuiDraw.Box(pose, "text0", "text1") is var source &&
        source != null ? new Rect2(source.Value.Position + Origin,
          source.Value.Size) : new Rect2(Vector2.Zero, Size);

      var font = Font ?? Assets.Font("");

      var textColor = Disabled ? GuiDraw.DisabledText : CaptionColor;

      font.DrawBox(this, box, NwnText.Strip(_caption), textColor,
        AlignH, AlignV);
    }
  }
}
