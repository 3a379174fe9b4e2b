using System.Collections.Generic;
using Godot;
using WelleDex.Client.Preferences;
using WelleDex.Client.Views;

namespace WelleDex.Client.UI.Classic;

/// A socketed button: the model's pose in its hole, face centered in the hole.
public partial class ClassicQuickSlot : Control, IClassicHover
{
    public ClassicQuickbar Bar;
    public int Index;

    private GuiModel _model;
    private bool _hover, _pressed, _dragSource;
    private int _dragPage;
    private double _flash, _sweep;

    public GuiModel Model
    {
        get => _model;
        set
        {
            _model = value;
            // With no model the cap falls back to a 67x33 plate whose origin is its bottom-left
            // corner, matching Origin's (0, Size.Y).
            var b = _model?.Bounds ?? new Rect2(0, -33, 67, 33);
            Size = CustomMinimumSize = b.Size;
        }
    }

    /// The model's GUI origin (screen = Position + model - Bounds.Position). The model's widgets draw
    /// relative to it, the plate is not the whole widget: any vertical slack in the container sits above it.
    private Vector2 Origin => _model != null ? -_model.Bounds.Position : new Vector2(0, Size.Y);

    /// Place the cap so its GUI origin sits on this point of the container.
    public void PlaceOrigin(Vector2 point)
    {
        Position = point - Origin;
    }

    private ActionBar ActionBar => Bar.Bar;

    private BarSlot Slot => ActionBar.Get(ActionBar.Page, Index);

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        MouseEntered += () => _hover = true;
        MouseExited += () => { _hover = false; _pressed = false; };
    }

    public void Flash()
    {
        _flash = 0.2;
        _sweep = 1.0;
    }

    public override void _Process(double delta)
    {
        // The timers may run below zero; the pose reads _flash > 0 and the sweep is clamped when
        // drawn.
        if (_flash > 0) _flash -= delta;
        if (_sweep > 0) _sweep -= delta;
    }

    public override void _Draw()
    {
        if (_model == null) return;
        var a = Bar.Ctx.Assets;
        var content = Bar.Ctx.Session.Content;
        var slot = Slot;
        // An empty socket has no look and draws only its plate and key label.
        var look = slot != null ? ActionBar.User.Look(slot) : null;

        // The look drives the pose, not merely the colour: a toggled cap uses its plate's own toggled pose.
        string pose = _pressed || _flash > 0 ? "down"
            : look?.Toggled == true ? (slot.Kind == "item" ? "qbEquip" : "qbMode")
            : _hover ? "hilite"
            : "up";
        var p = _model.PoseOf(pose);
        // Every widget in the pose draws: the empty socket is as much part of the widget as the face.
        // The origin is the model's GUI origin.
        GuiDraw.Model(this, a, p, Origin, Colors.White);

        if (look == null)
        {
            DrawKey(a, p);
            return;
        }

        // A macro draws its label right and bottom aligned, clipped at 57 px.
        if (slot.Kind == "macro")
        {
            ClassicQuickbarText.DrawMacro(this, a, p, Origin, slot);
            DrawKey(a, p);
            return;
        }

        // A look with secondary icons covers two faces: 64x32.
        const float IconSize = 32;
        // The icon rect is centred on this node: with the default node and no model, 32x32 around
        // (34, 16) spans (18, 0) to (50, 32).
        Vector2 icon = (p.Node("icon") ?? new Vector2(34, -17)) + Origin;
        Vector2 s = look.SecondaryIcons.Length != 0 ? new Vector2(IconSize * 2, IconSize) : new Vector2(IconSize, IconSize);
        var rect = new Rect2(icon - s / 2, s);
        var icons = ClassicIcons.For(content, look, slot);
        var tint = look.Usable ? (_hover ? GuiDraw.Hilite : Colors.White) : new Color(0.4f, 0.4f, 0.4f);
        ClassicIcons.Draw(this, content, look, icons, rect, tint);

        if (look.Toggled)
        {
            // Alpha swings between 0.3 and 0.8, one cycle about every 1.9 s.
            float pulse = 0.55f + 0.25f * Mathf.Sin(Time.GetTicksMsec() / 300f);
            DrawRect(rect.Grow(1), new Color(1f, 0.85f, 0.35f, pulse), false, 1f);
        }
        SlotArt.DrawSweep(this, rect, (float)System.Math.Clamp(_sweep, 0, 1), new Color(0, 0, 0, 0.5f));

        // The inventory count sits at the plate's count1 node, right-aligned.
        if (look.Uses >= 0)
        {
            var font = a.Font(ClassicChatStyle.FontName);
            string text = look.Uses.ToString();
            // The count's right edge sits on the node and its bottom on the node's Y.
            var c = (p.Node("count1") ?? new Vector2(66, -16)) + Origin;
            font.Draw(this, new Vector2(c.X - font.Measure(text), c.Y - font.Height), text,
                look.Uses == 0 ? new Color(1f, 0.3f, 0.3f) : Colors.White);
        }

        // The key label is one of the opt-in quickbar elements; the macro caption above stays, it is the macro's face.
        if (Settings.Current.Interface.QuickbarKeyLabels) DrawKey(a, p);
    }

    /// The binding label at the plate's own text node. Every cap calls it, macro included: the node is part
    /// of the plate. Empty label, nothing: the sockets holding an index with no key keep no caption.
    private void DrawKey(ClassicAssets assets, GuiModel.Pose pose)
    {
        string key = InputBindings.KeyText(ActionCatalog.Quickbar(Index));
        if (key.Length == 0) return;
        var font = assets.Font(ClassicChatStyle.FontName);
        var p = (pose.Node("text") ?? new Vector2(5, -4)) + Origin;
        font.Draw(this, p - new Vector2(0, font.Baseline), key, new Color(0.6f, 0.6f, 0.6f));
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
        {
            if (mb.Pressed) _pressed = true;
            else
            {
                // A click uses the slot only if the press began on this cap and the release lands
                // inside it; leaving the cap or starting a drag clears _pressed, cancelling the
                // use.
                if (_pressed && new Rect2(Vector2.Zero, Size).HasPoint(mb.Position)) ActionBar.UseSlot(ActionBar.Page, Index);
                _pressed = false;
            }
            AcceptEvent();
        }
        else if (e is InputEventMouseButton r && r.ButtonIndex == MouseButton.Right)
        {
            if (r.Pressed) ActionBar.OpenSlotMenu(ActionBar.Page, Index, r.GlobalPosition);
            AcceptEvent();
        }
        else if (e is InputEventMouseButton wheel && wheel.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown && wheel.Pressed)
        {
            // A visible bar pages with the wheel: down moves one page forward, up one page back.
            int next = ActionBar.Page + (wheel.ButtonIndex == MouseButton.WheelDown ? 1 : 2);
            // Adding 2 instead of subtracting 1 keeps the sum non-negative, so % 3 wraps both ways
            // across three pages: page 0 up gives 2, page 2 down gives 3 % 3 = 0.
            ActionBar.SetBasePage(next % 3);
            AcceptEvent();
        }
    }

    public override Variant _GetDragData(Vector2 atPosition)
    {
        // A drag must not leave the cap in its down pose or fire a use on release.
        _pressed = false;
        var slot = Slot;
        // Returning an empty Variant starts no drag, so an empty socket cannot be dragged.
        if (slot == null) return default;
        var d = slot.ToDrag();
        d["fromBar"] = ActionBar.Page;
        d["fromSlot"] = Index;
        // Marks this cap as the drag's source, so only it acts on the drag-end notification.
        _dragSource = true;
        _dragPage = ActionBar.Page;
        SetDragPreview(DragPreview(ActionBar.User.Look(slot), slot));
        return d;
    }

    /// The 32x32 drag icon, centered on the cursor: item art for equipment, the ability icon for powers and feats.
    private Control DragPreview(SlotLook look, BarSlot slot)
    {
        var content = Bar.Ctx.Session.Content;
        var icons = ClassicIcons.For(content, look, slot);
        // Offsetting the icon by -16 centres the preview on the cursor.
        var holder = new Control { MouseFilter = MouseFilterEnum.Ignore };
        var icon = new Control
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Position = new Vector2(-16, -16),
            Size = new Vector2(32, 32),
        };
        icon.Draw += () => ClassicIcons.Draw(icon, content, look, icons, new Rect2(Vector2.Zero, icon.Size), Colors.White);
        holder.AddChild(icon);
        return holder;
    }

    public override bool _CanDropData(Vector2 atPosition, Variant data) => BarSlot.FromDrag(data) != null;

    public override void _DropData(Vector2 atPosition, Variant data)
    {
        var dropped = BarSlot.FromDrag(data);
        if (dropped == null) return;
        // Non-dictionary drag data yields an empty dictionary, which routes it to the outside-drop
        // path.
        var dict = data.VariantType == Variant.Type.Dictionary ? data.AsGodotDictionary() : new Godot.Collections.Dictionary();
        if (dict.ContainsKey("fromBar") && dict.ContainsKey("fromSlot"))
        {
            // Godot stores these ints as 64-bit variants.
            int fromBar = (int)dict["fromBar"].AsInt64();
            int fromSlot = (int)dict["fromSlot"].AsInt64();
            // Dropping a cap on itself changes nothing, but DropHandled still stops the drag end
            // from erasing it.
            if (fromBar == ActionBar.Page && fromSlot == Index)
            {
                Bar.DropHandled = true;
                return;
            }
            // A drag between sockets swaps them.
            var current = Slot;
            // The target's old content goes to the source first; an empty target leaves the source
            // empty, so the drag becomes a move.
            ActionBar.Set(fromBar, fromSlot, current);
            Bar.DropHandled = true;
        }
        else dropped = ActionBar.CombineEquipmentDrop(Slot, dropped, data);
        ActionBar.Set(ActionBar.Page, Index, dropped);
        ClassicSounds.Play(Bar.Ctx.Assets, "gui_quick_add");
    }

    public override void _Notification(int what)
    {
        if (what != (int)NotificationDragEnd || !_dragSource) return;
        _dragSource = false;
        // A drag that ended on nothing clears its source socket: dragging a cap off the bar erases
        // it.
        if (!GetViewport().GuiIsDragSuccessful() && !Bar.DropHandled)
        {
            ActionBar.Set(_dragPage, Index, null);
            ClassicSounds.Play(Bar.Ctx.Assets, "gui_quick_erase");
        }
        // Reset on every drag end so the next drag starts unhandled.
        Bar.DropHandled = false;
    }

    // Two lines, the toolkit's tooltip block. The key is the one this socket actually answers to;
    // an unbound socket shows F and its number.
    public string[] HoverLines()
    {
        string key = InputBindings.KeyText(ActionCatalog.Quickbar(Index));
        key = key != null && key.Length > 0 ? key : $"F{Index + 1}";
        var slot = Slot;
        if (slot == null) return null;
        if (slot.Kind == "macro") return new[] { ClassicQuickbarText.Tooltip(key, slot) };
        var look = ActionBar.User.Look(slot);
        return new[] { look.Name + " (" + key + ")", look.Detail };
    }
}

/// Text helpers of the quickbar's macro caption and tooltip, and the chat line's width limit.
public static class ClassicQuickbarText
{
    public const int PromptLength = 1024;
    /// The caption's clip width: it stays inside the socket hole.
    private const float LabelWidth = 57;

    /// The label at the plate's count1 node: right aligned, clipped at 57 px.
    public static void DrawMacro(CanvasItem ci, ClassicAssets assets, GuiModel.Pose pose, Vector2 origin, BarSlot slot)
    {
        var font = assets.Font(ClassicChatStyle.FontName);
        var right = (pose.Node("count1") ?? new Vector2(66, -16)) + origin;
        string text = slot.Name;
        if (font.Measure(text) > LabelWidth)
        {
            // Drop characters from the end until the caption fits.
            int n = text.Length;
            while (n > 0 && font.Measure(text[..n]) > LabelWidth) n--;
            text = text[..n];
            // When clipped, the caption starts 57 px left of the node, so its left edge stays
            // fixed; the loop may shorten it to nothing.
            font.Draw(ci, new Vector2(right.X - LabelWidth, right.Y - font.Height), text, Colors.White);
        }
        else font.Draw(ci, new Vector2(right.X - font.Measure(text), right.Y - font.Height), text, Colors.White);
    }

    public static string Tooltip(string key, BarSlot slot) => $"{key} : {slot.Name}: {slot.Text}";

    /// Keeps the line's text within the edit's width: a change that would overflow is reverted.
    public static void FitToWidth(LineEdit edit)
    {
        string kept = edit.Text;
        edit.TextChanged += text =>
        {
            var f = edit.GetThemeFont("font");
            int size = edit.GetThemeFontSize("font_size");
            // An edit with no font or not yet laid out accepts everything; otherwise text must fit
            // within its width minus 4 px.
            if (f == null || edit.Size.X <= 0 || f.GetStringSize(text, fontSize: size).X <= edit.Size.X - 4)
            {
                kept = text;
                return;
            }
            // The caret is clamped because the reverted text can be shorter than the caret column
            // after the rejected edit.
            int keep = System.Math.Min(edit.CaretColumn, kept.Length);
            edit.Text = kept;
            edit.CaretColumn = keep;
        };
    }
}
