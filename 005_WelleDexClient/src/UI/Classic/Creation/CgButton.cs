using System;
using System.Collections.Generic;
using Godot;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI.Classic.Creation;

/// <summary>A control from the cg gui set. A captioned choice carries its face hull with the caption in a text box in it. A choice that is set stands in its pressed pose.</summary>
public partial class CgButton : GuiButton
{
    private bool _selected, _greyed, _encouraged;
    /// <summary>
    /// NaN means not yet worked out. Once set, the value is kept for this button.
    /// </summary>
    private float _checkedShift = float.NaN;
    /// <summary>
    /// A redraw is queued only when the value actually changes.
    /// </summary>
    public bool Selected { get => _selected; set { if (_selected == value) return; _selected = value; QueueRedraw(); } }
    public bool Greyed { get => _greyed; set { if (_greyed == value) return; _greyed = value; QueueRedraw(); } }
    /// <summary>
    /// Clearing sets ForcedState to null, and the encouraged pose is used only if the model has it.
    /// </summary>
    public bool Encouraged { get => _encouraged; set { if (_encouraged == value) return; _encouraged = value; ForcedState = value && (Model?.HasAnimation("encouraged") ?? false) ? "encouraged" : null; QueueRedraw(); } }
    public object? Tag;

    /// <summary>A captioned choice that does not take the hilite pose on hover. A tab's caption is its own face, and a feature bar fills its box with segments and carries none.</summary>
    public bool Row;
    private static readonly HashSet<string> RowModels = new(StringComparer.OrdinalIgnoreCase) { "ctl_cg_btn_class", "ctl_cg_btn_skill", "ctl_cg_btn_feat", "ctl_cg_btn_dom", "ctl_cg_btn_famil" };

    public static new CgButton Make(ClassicAssets assets, string model, string caption = "", Texture2D? icon = null, float alignH = 0)
    {
        var b = new CgButton { Assets = assets, Name = model, Font = assets.Font(CgKit.Font), AlignH = alignH, AlignV = .5f, Row = RowModels.Contains(model) };
        b.Model = assets.Model(model);
        b.Caption = caption;
        if (icon != null) { b.Icon = icon; b.IconSize = new Vector2(32, 32); }
        return b;
    }

    /// <summary>Replace a plain dm_cg_ button with a cg one in the same place, registered under the same name with the nearest panel.</summary>
    public static CgButton From(GuiButton b)
    {
        var cg = new CgButton { Assets = b.Assets, Name = b.Name, Font = b.Font, AlignH = b.AlignH, AlignV = b.AlignV, CaptionColor = b.CaptionColor, Position = b.Position };
        cg.Model = b.Model;
        cg.Caption = b.Caption;
        var parent = b.GetParent();
        // The index is read before the add, and cg then takes b's slot so the draw order stays the
        // same.
        int at = b.GetIndex();
        parent?.AddChild(cg);
        parent?.MoveChild(cg, at);
        for (Node? n = parent; n != null; n = n.GetParent())
            if (n is GuiPanel p) { p.Register(b.Name, cg); break; }
        // Hidden now because QueueFree only frees b at the end of the frame.
        b.Visible = false;
        b.QueueFree();
        return cg;
    }

    /// <summary>A caption's box around its text node: centred on it when the caption is centred, otherwise from it to 4 px short of the right edge.</summary>
    private Rect2 TextBox(Vector2 t)
    {
        // AlignH from .25 up counts as centred. The width is twice the distance to the nearer
        // edge, so size 200 and t.X 60 give 0..120.
        if (AlignH >= .25f)
        {
            var w = Math.Min(t.X, base.Size.X - t.X);
            return new Rect2(t.X - w, 0, w * 2, base.Size.Y);
        }
        return new Rect2(t.X, 0, base.Size.X - t.X - 4, base.Size.Y);
    }

    public override void _GuiInput(InputEvent e)
    {
        // The wheel goes to CgList first, so scrolling over a button scrolls its list.
        if (CgList.Wheel(this, e)) { AcceptEvent(); return; }
        base._GuiInput(e);
    }

    private float Shift()
    {
        if (!float.IsNaN(_checkedShift)) return _checkedShift;
        _checkedShift = (CgKit.FrameOf(Model) is (var t, var v0, var v1) ? CgKit.CheckedShift(Assets!, t, v0, v1) : 0);
        return _checkedShift;
    }

    public override void _Draw()
    {
        if (Model == null) return;
        string pose = State();
        // A selected button, or a row under the cursor, draws its up pose. The pressed look comes
        // from the frame shift instead, unless it is disabled or a forced state shows.
        if ((_selected || (Row && pose == "hilite")) && pose != "disabled" && ForcedState == null) pose = "up";
        var draw = Model.PoseOf(pose);
        bool hovered = IsHovered() && !Disabled && !_selected && !Row;
        // A chosen button holds the pressed frame.
        var frameShift = _selected ? new Vector2(0, Shift()) : Disabled ? DisabledUvShift : default;
        GuiDraw.Model(this, Assets!, draw, Origin, hovered ? GuiDraw.Hilite : Colors.White, null, null, frameShift);
        if (Icon is { } ico)
        {
            var size = IconSize == Vector2.Zero ? ico.GetSize() : IconSize;
            // The icon centres on the model's icon node, or else sits 4 px in from the left and
            // centred vertically.
            var at = draw.Node("icon") is { } n ? n + Origin - size / 2 : new Vector2(4, (Size.Y - size.Y) / 2);
            DrawTextureRect(ico, new Rect2(at.Floor(), size), false, Disabled ? new Color(.5f, .5f, .5f) : Colors.White);
        }
        if (Caption.Length > 0)
        {
            var box = GuiDraw.Box(draw, "text0", "text1") is { } tb ? new Rect2(tb.Position + Origin, tb.Size)
                    : draw.Node("text") is { } tp ? TextBox(tp + Origin)
                    : new Rect2(Vector2.Zero, Size);
            var c = (Disabled || _greyed) ? CgKit.Grey : CaptionColor;
            var font = Font ?? Assets!.Font(CgKit.Font);
            // A caption longer than its box wraps; every other caption is placed by its text box.
            var clean = NwnText.Strip(Caption);
            // 2 px of slack lets a caption a little too wide stay on one line.
            if (clean.Contains('\n') || font.Measure(clean) > box.Size.X + 2)
            {
                var ls = font.Wrap(clean, box.Size.X + 2);
                float lh = font.LineHeight;
                // Centres the block of lines, which starts above the box when they overflow it.
                float y = box.Position.Y + (box.Size.Y - ls.Count * lh) / 2;
                foreach (var l in ls) { font.Draw(this, new Vector2(box.Position.X + (box.Size.X - font.Measure(l)) * AlignH, y).Round(), l, c); y += lh; }
            }
            else { font.DrawBox(this, box, clean, c, AlignH, AlignV); }
        }
    }
}
