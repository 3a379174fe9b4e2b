using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using WelleDex.Client.UI.Kit;
using WelleDex.Content;

namespace WelleDex.Client.UI.Classic;

/// The password prompt shown before joining a world that needs one. The panel fills the screen
/// layer and centres on it.
public partial class ClassicPortal : Control, IPortalView
{
    public ClassicAssets Assets;
    private GuiPanel _panel;
    private GuiList _info;
    private InfoLines _lines;
    private LineEdit _password;
    private GuiButton _join;

    /// The client's typed answer; the Password field holds the saved one until the player edits it.
    public string Password => _password.Text;

    public event Action Cancelled;
    public event Action JoinPressed;

    public static ClassicPortal Create(Node host, ClassicAssets assets)
    {
        var panel = GuiPanel.FromLayout(assets, "ingame_portal");
        if (panel == null)
        {
            return null;
        }

        var p = new ClassicPortal { Assets = assets, _panel = panel, Name = "ClassicPortal", MouseFilter = MouseFilterEnum.Stop };
        p.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); // Fixed display: the layer is the screen.
        p.AddChild(panel);
        p._info = panel.Get<GuiList>("ServerInfoEdit");
        if (p._info != null)
        {
            // The read-only text list hides its bar: the drawn lines replace it.
            p._info.Bar.Visible = false;
            // The frame's text0 node gives the inset and text1 the far corner, with fallbacks when
            // the frame has none.
            var margin = p._info.Frame?.Node("text0") ?? new Vector2(5, 9);
            var area = p._info.Frame?.Node("text1") ?? p._info.Size;
            p._lines = new InfoLines
            {
                Assets = assets,
                Position = p._info.Position + margin,
                Size = area - margin,
            };
            panel.AddChild(p._lines);
        }
        p._password = ClassicEdit(assets, panel.Get<GuiList>("PasswordEdit"));
        panel.AddChild(p._password);
        panel.Get<GuiButton>("CancelButton")?.Pressed += () => p.Cancelled?.Invoke();
        p._join = panel.Get<GuiButton>("JoinButton");
        if (p._join != null)
        {
            // Uses the talk-table string when it is non-empty, otherwise "Join".
            p._join.Caption = assets.Tlk(8133) is { Length: > 0 } join ? join : "Join";
            // Only SetStatus enables it.
            p._join.Disabled = true; // Disabled until the status allows joining.
            p._join.Pressed += () => p.JoinPressed?.Invoke();
        }
        host.AddChild(p);
        // Keeps the panel centred when the screen layer is resized.
        p.Resized += () => ClassicPopup.CenterOn(panel, p.Size);
        ClassicPopup.CenterOn(panel, p.Size);
        return p;
    }

    /// The password edit: flat, with the list frame behind it providing the art and its bar hidden.
    private static LineEdit ClassicEdit(ClassicAssets assets, GuiList box)
    {
        var edit = new LineEdit
        {
            Flat = true, // No panel art: the list frame provides it.
            CaretBlink = true,
            ContextMenuEnabled = false, // A client prompt has no right-click editing menu.
            MaxLength = 64,
        };
        var font = ClassicText.For(assets, "fnt_maintext", 16);
        edit.AddThemeFontOverride("font", font.Font);
        edit.AddThemeFontSizeOverride("font_size", font.Size);
        edit.AddThemeColorOverride("font_color", Colors.White);
        edit.AddThemeColorOverride("caret_color", Colors.White);
        foreach (var state in new[] { "normal", "focus", "read_only" })
        {
            edit.AddThemeStyleboxOverride(state, new StyleBoxEmpty());
        }
        if (box != null)
        {
            // Laid over the list body behind it.
            edit.Position = box.Position + new Vector2(5, -4);
            edit.Size = new Vector2(box.Size.X - 10, box.Size.Y + 4);
            box.Bar.Visible = false;
        }
        return edit;
    }

    public void Show(PortalRequest request)
    {
        _password.Text = request.Password;
        // The caret starts at the beginning of the saved password.
        _password.CaretColumn = 0;
        Callable.From(() =>
        {
            if (GodotObject.IsInstanceValid(_password))
            {
                _password.GrabFocus();
            }
        }).CallDeferred();
    }

    public void SetStatus(IReadOnlyList<string> lines, bool canJoin)
    {
        if (_lines != null)
        {
            // Copied, so later changes to the caller's list do not change the drawn lines.
            _lines.Lines = lines.ToList();
            _lines.QueueRedraw();
        }
        if (_join != null)
        {
            // Every status update decides the button again, so joining can be withdrawn as well as
            // allowed.
            _join.Disabled = !canJoin;
        }
    }

    public void Close()
    {
        // Checked before freeing, so calling Close on an already freed prompt does nothing.
        if (GodotObject.IsInstanceValid(this))
        {
            QueueFree();
        }
    }

    /// One line per 17px row, left-aligned at 0, drawn in white with its colour codes stripped.
    private sealed partial class InfoLines : Control
    {
        public ClassicAssets Assets;
        public const float Spacing = 17f;
        public List<string> Lines = new();

        public InfoLines()
        {
            // Clicks pass through to the list beneath.
            MouseFilter = MouseFilterEnum.Ignore;
            ClipContents = true;
        }

        public override void _Draw()
        {
            var font = Assets.Font("");
            for (var i = 0; i < Lines.Count; i++)
            {
                // Row i spans from i*17-1 for 17px, e.g. row 2 from 33 to 50. Rows past the height
                // are clipped.
                font.DrawBox(this, new Rect2(0, i * Spacing - 1, Size.X, Spacing), NwnText.Strip(Lines[i]), Colors.White);
            }
        }
    }

    public override void _Input(InputEvent e)
    {
        // Only consumes Escape. Cancelling is left to the Cancel button.
        if (e is InputEventKey { Pressed: true } k && k.Keycode == Key.Escape && IsVisibleInTree())
        {
            GetViewport().SetInputAsHandled(); // Escape stops at the prompt and reaches nothing beneath it.
        }
    }
}
