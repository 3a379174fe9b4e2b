using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using WelleDex.Client.UI.Kit;
using WelleDex.Content;

namespace WelleDex.Client.UI.Classic;

/// Generic modal OK / OK-Cancel / Yes-No-Cancel panel. Enter answers the first button, Escape the
/// last one. Only the topmost popup answers the keys.
public partial class ClassicPopup : Control
{
    /// <summary>
    /// Set to the newest popup by Show and cleared only when that same popup closes, so closing an
    /// older popup leaves a newer one as Top.
    /// </summary>
    public static ClassicPopup Top { get; private set; }
    public GuiPanel Panel;

    private readonly List<(string tag, Action ok)> _buttons = new();
    private LineEdit _edit;
    private Action<string> _submit;

    public static ClassicPopup Ok(Node host, ClassicAssets assets, string message,
        Action ok = null) =>
        Show(host, assets, "okpanel", message, ("OkButton", ok));

    public static ClassicPopup OkCancel(Node host, ClassicAssets assets, string message,
        Action ok, Action cancel = null, string okText = null, string cancelText = null)
    {
        var p = Show(host, assets, "okcancelpanel", message, ("OkButton", ok), ("CancelButton", cancel));
        p?.Caption("OkButton", okText);
        p?.Caption("CancelButton", cancelText);
        return p;
    }

    public static ClassicPopup YesNoCancel(Node host, ClassicAssets assets, string message,
        Action yes, Action no, Action cancel = null) =>
        Show(host, assets, "yesnocancelpanel", message, ("YesButton", yes), ("NoButton", no), ("CancelButton", cancel));

    /// The scroll panel has no message label: the message goes into its read-only text list,
    /// and the whole panel centres on the screen.
    public static ClassicPopup OkScroll(Node host, ClassicAssets assets, string message, Action ok = null)
    {
        var p = Show(host, assets, "okscrollpanel", "", ("OkButton", ok));
        p?.Panel.Get<GuiList>("editscroll")?.AddText(message);
        return p;
    }

    /// "util_editpopup": a one-line edit box whose OK answers the edited text.
    /// Enter and the OK button both confirm it.
    public static ClassicPopup Edit(Node host, ClassicAssets assets, string message, string text,
        Action<string> ok, Action cancel = null, int maxLength = 64)
    {
        // OK is registered with no action of its own: Press sends index 0 to the submit callback
        // with the edited text.
        var p = Show(host, assets, "util_editpopup", message, ("OkButton", null), ("CancelButton", cancel));
        if (p == null)
        {
            return null;
        }
        // Hold the submit: OK answers it through the normal press.
        p._submit = ok;
        var box = p.Panel.Get<GuiList>("EditBox");
        var edit = new LineEdit
        {
            Text = text,
            MaxLength = maxLength,
            Flat = true,
            CaretBlink = true,
            ContextMenuEnabled = false,
            SelectAllOnFocus = true,
        };
        var font = ClassicText.For(assets, null);
        edit.AddThemeFontOverride("font", font.Font);
        edit.AddThemeFontSizeOverride("font_size", font.Size);
        edit.AddThemeColorOverride("font_color", Colors.White);
        edit.AddThemeColorOverride("caret_color", Colors.White);
        // No box art of its own: the panel's EditBox list provides it.
        foreach (var state in new[] { "normal", "focus", "read_only" })
        {
            edit.AddThemeStyleboxOverride(state, new StyleBoxEmpty());
        }
        if (box != null)
        {
            // Inset 6px left and 2px top and shrunk by twice that, so the text sits inside the
            // EditBox art.
            edit.Position = box.Position + new Vector2(6, 2);
            edit.Size = new Vector2(box.Size.X - 12, box.Size.Y - 4);
            box.Bar.Visible = false;
        }
        p.Panel.AddChild(edit);
        // Enter in the box goes through Press like the OK button, so the disabled check and
        // closing still apply.
        edit.TextSubmitted += _ => p.Press(0);
        p._edit = edit;
        // Focus is taken deferred, after the popup is in the tree; the popup may be freed before
        // the call runs, hence the validity check.
        Callable.From(() =>
        {
            if (GodotObject.IsInstanceValid(edit))
            {
                edit.GrabFocus();
            }
        }).CallDeferred();
        return p;
    }

    /// Builds one popup over `host` with the listed buttons in order; the LAST answers Escape.
    public static ClassicPopup Show(Node host, ClassicAssets assets, string layout, string message,
        params (string tag, Action ok)[] buttons)
    {
        var panel = GuiPanel.FromLayout(assets, layout);
        if (panel == null)
        {
            return null;
        }
        var p = new ClassicPopup
        {
            Panel = panel,
            Name = "Popup_" + layout,
            // The full-screen layer swallows every click, so the dialog behind cannot be pressed meanwhile.
            MouseFilter = MouseFilterEnum.Stop,
        };
        p.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        p.AddChild(panel);
        var label = panel.Get<GuiLabel>("MessageLabel");
        if (label != null)
        {
            label.Text = message;
            label.Wrap = true;
        }
        for (var i = 0; i < buttons.Length; i++)
        {
            p._buttons.Add(buttons[i]);
            // Each handler captures its own copy of the loop index.
            var index = i;
            panel.Get<GuiButton>(buttons[i].tag)?.Pressed += () => p.Press(index);
        }
        host.AddChild(p);
        // Recentres whenever the full-screen layer changes size.
        p.Resized += p.Center;
        p.Center();
        Top = p;
        return p;
    }

    private void Caption(string tag, string text)
    {
        if (text != null && Panel.Get<GuiButton>(tag) is { } b)
        {
            b.Caption = text;
        }
    }

    private void Center() => CenterOn(Panel, Size);

    /// Centres the panel on the area, floor-rounded.
    public static void CenterOn(GuiPanel panel, Vector2 area) =>
        panel.Position = (area / 2 - panel.ModelOrigin).Floor();

    private void Press(int i)
    {
        if (!IsInsideTree())
        {
            return; // Already closed.
        }
        // With no buttons, Cancel asks for index -1 and nothing happens.
        if (i < 0 || i >= _buttons.Count || Panel.Get<GuiButton>(_buttons[i].tag) is { Disabled: true })
        {
            return; // The default button cannot be reached while still disabled.
        }
        // Close first: the action may open the next popup.
        if (Top == this)
        {
            Top = null;
        }
        // QueueFree only frees the node at the end of the frame, so the popup stays in the tree
        // while its action runs.
        QueueFree();
        // Index 0 with a submit callback answers the edited text, or "" when there is no edit box.
        if (i == 0 && _submit != null)
        {
            _submit.Invoke(_edit?.Text ?? "");
        }
        else
        {
            _buttons[i].ok?.Invoke();
        }
    }

    /// Escape: the button listed LAST.
    public void Cancel() => Press(_buttons.Count - 1);

    public override void _Input(InputEvent e)
    {
        // Key repeats are ignored, so holding Enter answers only once.
        if (e is not InputEventKey { Pressed: true, Echo: false } k ||
            k.Keycode is not (Key.Escape or Key.Enter or Key.KpEnter) || !IsVisibleInTree())
        {
            return;
        }
        // Topmost means the last ClassicPopup child of the same parent, not Top.
        if (GetParent() is { } parent && parent.GetChildren().OfType<ClassicPopup>().LastOrDefault() != this)
        {
            return; // Only the topmost popup answers.
        }
        if (k.Keycode == Key.Escape)
        {
            Cancel();
        }
        else
        {
            Press(0);
        }
        // Consumed so the key reaches nothing beneath the popup.
        GetViewport().SetInputAsHandled();
    }
}
