using System;
using System.Collections.Generic;
using Godot;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI.Classic;

/// <summary>
/// inv_stacksplit: NumEdit shows the count, scrolling the wheel over the panel
/// adjusts it by one, UpButton / DownButton step it, AllButton takes the most
/// allowed, OkButton splits, CancelButton leaves the stack alone. While it's
/// open the keyboard drives it too: the digits build the number, backspace
/// deletes a digit, up/right and down/left step it, enter accepts.
/// </summary>
public partial class ClassicStackSplit : ClassicWindow
{
    public ClassicItems Items;

    private ClassicNumberLabel _number;
    private ItemEntry _item;
    /// <summary>Set when the count asked for is not a stack split —
    /// `How much gold?'.</summary>
    private System.Action<int> _accept;
    private int  _count = 1;
    private int _maximum;
    private bool _typed;       // a digit typed since opening — the next one appends

    protected override GuiPanel Build()
    {
        Anchor = LayoutPreset.Center;
        GuiPanel p = GuiPanel.FromLayout(Assets, "inv_stacksplit")
                     ?? GuiPanel.FromModel(Assets, "ctl_pnl_inv_st");
        GuiList edit = p.Get<GuiList>("NumEdit");
        // The count field spans the frame's text0 and text1 points, or the NumEdit box when the
        // frame lacks them.
        Rect2 field = edit?.Frame?.Node("text0") is Vector2 f0
                      && edit.Frame.Node("text1") is Vector2 f1
            ? new Rect2(edit.Position + f0, Vector2.Zero).Expand(edit.Position + f1)
            : new Rect2(edit?.Position ?? new Vector2(40, 60),
                        edit?.Size ?? new Vector2(160, 24));
        // The list's bar is hidden because the count is drawn by the number label.
        if (edit is not null) edit.Bar.Visible = false;
        _number = new ClassicNumberLabel
        {
            Assets = Assets, Text = "1", Font = Assets.Font("fnt_galahad14"),
            AlignH = .5f, AlignV = .5f,
        };
        _number.Position = field.Position;
        _number.Size     = field.Size;
        p.AddChild(_number);
        p.ButtonPressed += tag =>
        {
            switch (tag)
            {
                case "UpButton":   Set(_count + 1); break;
                case "DownButton": Set(_count - 1); break;
                // This is clamped down to the most allowed.
                case "AllButton":  Set(int.MaxValue); break;
                case "OkButton":   Accept(); break;
                case "CancelButton": Close(); break;
            }
        };
        return p;
    }

    public int Count => _count;

    public void Show(ItemEntry item)
    {
        if (item.Stack <= 1) return;
        _item = item;
        _accept = null;
        // The most allowed is one less than the stack, so at least one item stays behind. For
        // example, a stack of 10 allows 1 to 9 and starts at 5.
        _maximum = item.Stack - 1;
        if (Panel.Get<GuiLabel>("Title") is { } t) t.Text = "How many items?";
        _typed = false;
        Set(item.Stack / 2);
        Open();
    }

    /// <summary>How much gold? — up to what's available; Ok hands the count
    /// to accept, or by default starts carrying that much gold.</summary>
    public void ShowGold(int available, Action<int> accept = null)
    {
        if (available <= 0) return;
        _item = null;
        _maximum = available;
        if (Panel.Get<GuiLabel>("Title") is { } t) t.Text = "How much gold?";
        _accept = accept ?? (count =>
            GoldCarry.Start(this, Ctx.Session, count, Ctx.Interaction.PickGround));
        _typed = false;
        // For gold the field starts empty, and Ok with nothing typed just closes.
        _count = 0;
        _number.Text = "";
        _number.ResetCaret();
        Open();
    }

    private void Set(int v)
    {
        // This keeps the clamp range from inverting, so the count is always at least 1.
        int max = Math.Max(1, _maximum);
        _count = Math.Clamp(v, 1, max);
        _number.Text = _count.ToString();
        _number.ResetCaret();
    }

    public void Accept()
    {
        if (_accept is not null && _count > 0) _accept(_count);
        else if (_item != null) Ctx.Session.Request("item-split", new { item = _item.Id, count = _count });
        Close();
    }

    public override void _Input(InputEvent e)
    {
        if (!Visible) return;
        if (e is InputEventKey k && k.Pressed)
        {
            if (k.Keycode is >= Key.Key0 and <= Key.Key9
                          or >= Key.Kp0 and <= Key.Kp9)
            {
                // Keypad keys lie above the main-row digit keys, so the comparison picks which
                // offset to subtract.
                int d = (int)(k.Keycode >= Key.Kp0 ? k.Keycode - Key.Kp0 : k.Keycode - Key.Key0);
                // The first digit replaces the count and later ones append. A leading 0 gives 1.
                // For example, 12 then 3 gives 123 before the clamp. A long value keeps the
                // product from overflowing.
                Set(_typed ? (int)Math.Min(_count * 10L + d, int.MaxValue) : Math.Max(1, d));
                _typed = true;
            }
            else if (k.Keycode == Key.Backspace) { Set(_count / 10); _typed = true; }
            else if (k.Keycode is Key.Right or Key.Up) Set(_count + 1);
            else if (k.Keycode is Key.Left or Key.Down) Set(_count - 1);
            else if (k.Keycode is Key.Enter or Key.KpEnter) Accept();
            else return;
            GetViewport().SetInputAsHandled();
        }
        else if (e is InputEventMouseButton b && b.Pressed
                 && b.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown
                 && Panel.GetGlobalRect().HasPoint(b.Position))
        {
            Set(_count + (b.ButtonIndex == MouseButton.WheelUp ? 1 : -1));
            GetViewport().SetInputAsHandled();
        }
    }
}
