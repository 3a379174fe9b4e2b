/*
 * Shows a popup list of text rows, each with an action, over a parent control. It sizes its box
 * from the font and texts, keeps it on screen, draws it, finds the row under the pointer, and runs
 * a picked row's action after queuing itself for freeing. Show builds the menu, queues earlier
 * menus in the same parent for freeing and stretches the new one over the parent. A row whose
 * action is null is drawn greyed and can't be picked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace WelleDex.Client.UI.Classic;

/// <summary>
/// Small right-click context menu. It covers its parent while it is open,
/// closes on clicks outside its box, and pressing Escape closes it.
/// </summary>
public partial class ClassicMenu : Control
{
    public ClassicAssets Assets;
    private Vector2 _at;
    private const float Pad = 6f;
    private readonly List<(string Text, Action Act)> _rows = new();
    private string _title = "";
    private int _hover = -1;
    /// <summary>Frame lines of every menu: the wood inlay of the classic interfaces.</summary>
    public static readonly Color Edge = new(0.62f, 0.48f, 0.26f, 1);
    private static readonly Color Back = new(0, 0, 0, 0.88f);
    private GuiFont Font => Assets.Font("fnt_galahad14");

    /// <summary>Shows a menu of <paramref name="rows"/>; the last menu replaces any other one.</summary>
    public static ClassicMenu Show(Node parent, ClassicAssets assets, Vector2 at, string title,
        IEnumerable<(string Text, Action Act)> rows)
    {
        foreach (ClassicMenu old in parent.GetChildren().OfType<ClassicMenu>()) old.QueueFree();
        ClassicMenu menu = new() { Assets = assets, _title = title, _at = at, Name = "ClassicMenu" };
        menu._rows.AddRange(rows);
        menu.MouseFilter = MouseFilterEnum.Stop;
        parent.AddChild(menu);
        // Covering the whole parent lets the menu receive clicks outside its box, and Box keeps
        // itself inside this Size.
        menu.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        return menu;
    }

    // --- geometry ---

    private float RowHeight => Font.LineHeight + 4;
    private float HeadHeight => _title.Length > 0 ? RowHeight + 2 : 0;

    private Rect2 Box
    {
        get
        {
            // Width is the widest of the title and row texts plus 20 pixels of padding, so widest
            // text 80 gives a box 100 wide.
            float w = Mathf.Max(Font.Measure(_title),
                _rows.Select(r => Font.Measure(r.Text)).DefaultIfEmpty(0).Max()) + 12 + 8;
            float h = HeadHeight + _rows.Count * RowHeight + 6;
            Vector2 screen = Size;
            // The box is pushed left or up so it ends 2 pixels inside the screen: at X 700 on an
            // 800-wide screen with w 100 gives min(700, 698) = 698.
            Vector2 pos = new(Math.Min(_at.X, screen.X - w - 2), Math.Min(_at.Y, screen.Y - h - 2));
            return new Rect2(pos.Floor(), new Vector2(MathF.Ceiling(w), MathF.Ceiling(h)));
        }
    }

    public IReadOnlyList<(string Text, Action Act)> Rows => _rows;

    public override void _Draw()
    {
        Rect2 box = Box;
        DrawRect(box, Back);
        DrawRect(box, Edge, false);
        // These 3-pixel and title offsets must match the arithmetic in RowAt, or the hover
        // highlight and clicks land on the wrong row.
        float y = box.Position.Y + 3;
        if (_title.Length > 0)
        {
            Font.Draw(this, new Vector2(box.Position.X + 6, y + 2), _title, GuiDraw.Selected);
            y += RowHeight;
            Vector2 line0 = new(box.Position.X + 3, y), line1 = new(box.End.X - 3, y);
            DrawLine(line0, line1, Edge with { A = 0.6f });
            y += 2;
        }
        for (int i = 0; i < _rows.Count; i++)
        {
            (string text, Action act) = _rows[i];
            // Disabled rows stay greyed even under the pointer, and only enabled rows get the
            // hover highlight.
            Color c = act == null ? GuiDraw.DisabledText : i == _hover ? GuiDraw.Selected : Colors.White;
            if (i == _hover && act != null)
                DrawRect(new Rect2(box.Position.X + 2, y, box.Size.X - 4, RowHeight), new Color(1, 1, 1, 0.08f));
            Font.Draw(this, new Vector2(box.Position.X + 6, y + 2), text, c);
            y += RowHeight;
        }
    }

    private int RowAt(Vector2 p)
    {
        Rect2 box = Box;
        if (!box.HasPoint(p)) return -1;
        // With RowHeight 18, a title (HeadHeight 20) and box top 100, a pointer at Y 130 gives
        // floor(7 / 18) = row 0, while a pointer on the title gives a negative index and so -1.
        int i = (int)MathF.Floor((p.Y - box.Position.Y - 3 - HeadHeight) / RowHeight);
        return i >= 0 && i < _rows.Count ? i : -1;
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseMotion m)
        {
            int h = RowAt(m.Position);
            if (h != _hover) { _hover = h; QueueRedraw(); }
            return;
        }
        // Only presses are handled. Releases and other events pass through without being accepted.
        if (e is not InputEventMouseButton b || !b.Pressed) return;
        AcceptEvent();
        int i = RowAt(b.Position);
        if (b.ButtonIndex == MouseButton.Left && i >= 0)
        {
            Action act = _rows[i].Act;
            // Clicking a disabled row consumes the click and leaves the menu open.
            if (act == null) return;
            ClassicContext context = ClassicGame.Current;
            if (context != null) ClassicSounds.Play(context.Assets, "gui_button");
            // QueueFree takes effect later, so the action still runs while this node is alive.
            QueueFree();
            act();
        }
        else if (!Box.HasPoint(b.Position))
            QueueFree();
    }

    /// <summary>Picks a row by its text.</summary>
    public bool Pick(string text)
    {
        (string Text, Action Act) row = _rows.FirstOrDefault(r => r.Text == text);
        // FirstOrDefault gives a tuple with a null action when no row matches, so a missing text
        // and a disabled row both return false. With duplicate texts, the first row wins.
        if (row.Act == null) return false;
        QueueFree();
        row.Act();
        return true;
    }

    public override void _UnhandledKeyInput(InputEvent e)
    {
        if (e is InputEventKey k && k.Pressed && k.Keycode == Key.Escape)
        {
            QueueFree();
            // Marking Escape as handled keeps it from reaching later handlers.
            GetViewport().SetInputAsHandled();
        }
    }
}
