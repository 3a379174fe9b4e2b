/*
 * Builds and runs a modal join dialog for one server: Create assembles the whole control tree in
 * code, keeps references to the address and status labels, the password field and the Join button,
 * and attaches the dialog to the given parent. The caller then fills it with Show and SetStatus
 * and listens for Cancelled and JoinPressed. Join, Enter outside the password field, and Enter
 * inside it all go through TryJoin, so the Join button's disabled state gates every path. Escape
 * and Cancel raise Cancelled, and Close frees the node.
 */
using System;
using System.Collections.Generic;
using Godot;
using WelleDex.Client.UI.Kit;
using Palette = WelleDex.Client.UI.Kit.Palette;

namespace WelleDex.Client.UI;

/// <summary>
/// Modal "Server Info" window shown before joining a server: the address, a
/// status panel filled in by the caller, an optional password and Join/Cancel.
/// Join stays disabled until <see cref="SetStatus"/> says the server can be joined.
/// </summary>
public partial class PortalDialog : Control, IPortalView
{
    private Label _status;
    private Label _address;
    private LineEdit _password;
    private Button _join;

    /// <summary>
    /// Nothing here closes the dialog on either event; the listener decides what happens next.
    /// </summary>
    public event Action? Cancelled, JoinPressed;

    public string Password => _password.Text;

    public static PortalDialog Create(Node parent)
    {
        // The root stops mouse input across the full screen, while the dim rectangle and centering
        // page ignore it, so clicks outside the panel end at the root.
        PortalDialog d = new() { Name = "PortalDialog", MouseFilter = MouseFilterEnum.Stop, ZIndex = 100, Theme = GameTheme.Theme };
        d.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        // Dim + swallow clicks to everything beneath.
        d.AddChild(new ColorRect { Color = new Color(0, 0, 0, 0.55f), AnchorRight = 1f, AnchorBottom = 1f, MouseFilter = MouseFilterEnum.Ignore });

        PanelContainer body = new() { CustomMinimumSize = new Vector2(440, 0) };
        body.AddThemeStyleboxOverride("panel", Styles.Window(24));
        Styles.ApplyGlass(body, 0.92f);
        CenterContainer page = new() { AnchorRight = 1f, AnchorBottom = 1f, MouseFilter = MouseFilterEnum.Ignore };
        page.AddChild(body);
        d.AddChild(page);

        VBoxContainer col = Ui.VBox(12);
        body.AddChild(col);
        col.AddChild(Ui.Text("Server Info", Ui.TextStyle.Title));
        col.AddChild(new Divider { Color = Palette.AccentDim, Fade = Divider.FadeMode.End,
            CustomMinimumSize = new Vector2(0, 1) });
        d._address = Ui.Text("", Ui.TextStyle.Secondary);
        col.AddChild(d._address);

        PanelContainer statusBox = new() { CustomMinimumSize = new Vector2(392, 96) };
        statusBox.AddThemeStyleboxOverride("panel", Styles.Inset(10));
        d._status = Ui.Text("", Ui.TextStyle.Body);
        d._status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        statusBox.AddChild(d._status);
        col.AddChild(statusBox);

        col.AddChild(Ui.Text("Password", Ui.TextStyle.Secondary));
        d._password = new LineEdit { Secret = false, CustomMinimumSize = new Vector2(392, 34) };
        // Submitting from the field joins here, which is why _Input skips Enter while the field
        // has focus; otherwise one press would raise JoinPressed twice.
        d._password.TextSubmitted += _ => d.TryJoin();
        col.AddChild(d._password);
        col.AddChild(new Control { CustomMinimumSize = new Vector2(0, 6) });

        HBoxContainer buttons = Ui.HBox(8);
        buttons.Alignment = BoxContainer.AlignmentMode.End;
        col.AddChild(buttons);
        Button cancel = Ui.Button("Cancel", () => d.Cancelled?.Invoke());
        cancel.CustomMinimumSize = new Vector2(110, 38);
        buttons.AddChild(cancel);
        d._join = Ui.Primary("Join", d.TryJoin);
        d._join.CustomMinimumSize = new Vector2(130, 38);
        d._join.Disabled = true;
        buttons.AddChild(d._join);
        parent.AddChild(d);
        return d;
    }

    private void TryJoin()
    {
        // While Join is disabled, Enter presses and submits are dropped silently.
        if (!_join.Disabled) JoinPressed?.Invoke();
    }

    public void Show(PortalRequest request)
    {
        _address.Text = request.Address;
        // Only the address and password are set; the status text and Join state stay as the last
        // SetStatus left them.
        _password.Text = request.Password;
    }

    public void SetStatus(IReadOnlyList<string> lines, bool canJoin)
    {
        // For example, lines "Online" and "3 players" show on two lines; an empty list clears the
        // panel.
        _status.Text = string.Join("\n", lines);
        _join.Disabled = !canJoin;
    }

    public void Close()
    {
        // Skips QueueFree if the node is no longer valid, for example after an earlier Close has
        // freed it.
        if (IsInstanceValid(this)) QueueFree();
    }

    /// <summary>Escape cancels; Enter joins unless the password field has focus,
    /// which submits on its own.</summary>
    public override void _Input(InputEvent e)
    {
        // Held-key repeats and presses while the dialog is hidden are ignored.
        if (e is not InputEventKey { Pressed: true, Echo: false } key || !IsVisibleInTree()) return;

        if (key.Keycode == Key.Escape)
        {
            Cancelled?.Invoke();
        }
        else if ((key.Keycode is Key.Enter or Key.KpEnter) && !_password.HasFocus())
        {
            TryJoin();
        }
        else
        {
            // Other keys return before being marked handled, so they still reach other nodes.
            return;
        }
        // Enter is consumed even when Join is disabled.
        GetViewport().SetInputAsHandled();
    }
}
