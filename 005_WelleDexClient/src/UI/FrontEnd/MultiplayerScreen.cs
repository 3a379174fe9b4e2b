using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using WelleDex.Client.Preferences;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI.FrontEnd;

/// <summary>
/// The Multiplayer screen: two columns — the join form on the left,
/// recently joined servers on the right.
/// </summary>
public partial class MultiplayerScreen : VBoxContainer
{
    // Handed game args (connect, name, dm).
    public Action<Dictionary<string, string>> Join;

    private LineEdit _address;
    private LineEdit _name;
    private LineEdit _password;
    private CheckButton _dm;
    private CheckButton _nwn;
    private VBoxContainer _recent;

    public override void _Ready()
    {
        AddThemeConstantOverride("separation", 24);
        SizeFlagsVertical = SizeFlags.ExpandFill;

        AddChild(FrontEndUi.Header("Multiplayer", "Join a server", "Persistent worlds and hosted games"));

        var body = Ui.HBox(24);
        body.SizeFlagsVertical = SizeFlags.ExpandFill;
        AddChild(body);

        // ---- Join.
        var join = new PanelContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        join.AddThemeStyleboxOverride("panel", Styles.Card(22));
        body.AddChild(join);

        var joinBox = Ui.VBox(8);
        join.AddChild(joinBox);

        ProfileSettings profile = Settings.Current.Profile;
        joinBox.AddChild(Ui.Text("Server address", Ui.TextStyle.Caption, Palette.TextSecondary));
        _address = new LineEdit
        {
            Text = profile.RecentServers.FirstOrDefault()?.Address ?? "127.0.0.1:5121",
            PlaceholderText = "host or host:port",
            CustomMinimumSize = new Vector2(0f, 40f),
        };
        // Pressing Enter in the address field runs the same Connect as the button, including its
        // empty-address check.
        _address.TextSubmitted += _ => Connect();
        joinBox.AddChild(_address);

        _nwn = new CheckButton
        {
            Text = "NWN:EE server (WSNetLayer)",
            ButtonPressed = IsNwnAddress(_address.Text),
        };
        _address.TextChanged += t =>
        {
            if (IsNwnAddress(t))
            {
                _nwn.ButtonPressed = true;
            }
        };
        joinBox.AddChild(_nwn);

        joinBox.AddChild(new Control { CustomMinimumSize = new Vector2(0f, 4f) });
        joinBox.AddChild(Ui.Text("Player name", Ui.TextStyle.Caption, Palette.TextSecondary));
        // An empty stored player name falls back to the operating system user name, and MaxLength
        // keeps typed names to 32 characters.
        _name = new LineEdit
        {
            Text = profile.PlayerName.Length > 0 ? profile.PlayerName : System.Environment.UserName,
            MaxLength = 32,
            CustomMinimumSize = new Vector2(0f, 40f),
        };
        joinBox.AddChild(_name);

        joinBox.AddChild(new Control { CustomMinimumSize = new Vector2(0f, 4f) });
        _dm = new CheckButton { Text = "Log in as Dungeon Master" };
        joinBox.AddChild(_dm);
        // The password field starts read-only and half transparent. The Toggled handler below is
        // what unlocks it and restores full opacity, keeping it in step with the DM switch.
        _password = new LineEdit
        {
            PlaceholderText = "DM password",
            Secret = true,
            Editable = false,
            CustomMinimumSize = new Vector2(0f, 40f),
            Modulate = new Color(1f, 1f, 1f, 0.5f),
        };
        _dm.Toggled += on =>
        {
            _password.Editable = on;
            _password.Modulate = new Color(1f, 1f, 1f, on ? 1f : 0.5f);
        };
        joinBox.AddChild(_password);

        joinBox.AddChild(new Control { CustomMinimumSize = new Vector2(0f, 10f) });
        Button connect = Ui.Primary("Connect", Connect);
        connect.CustomMinimumSize = new Vector2(0f, 46f);
        connect.AddThemeFontSizeOverride("font_size", 17);
        joinBox.AddChild(connect);

        // ---- Recent servers.
        var side = Ui.VBox(8);
        side.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        body.AddChild(side);

        side.AddChild(Ui.Section("Recent servers"));
        _recent = Ui.VBox(8);
        side.AddChild(_recent);

        BuildRecent();
    }

    /// <summary>
    /// Clears the container first, so calling this again replaces the cards instead of adding a
    /// second set. With no recent servers it shows a hint line in place of cards.
    /// </summary>
    private void BuildRecent()
    {
        FrontEndUi.Clear(_recent);
        List<RecentServer> recent = Settings.Current.Profile.RecentServers;
        if (recent.Count == 0)
        {
            _recent.AddChild(Ui.Text("Servers you join appear here.", Ui.TextStyle.Small, Palette.TextMuted));
            return;
        }

        (StyleBoxFlat normal, StyleBoxFlat hover, _) = FrontEndUi.CardStyles(12);
        foreach (RecentServer server in recent)
        {
            var card = new PanelContainer { MouseDefaultCursorShape = Control.CursorShape.PointingHand };
            card.AddThemeStyleboxOverride("panel", normal);
            var row = Ui.HBox(12);
            // Setting Ignore on the row and text lets hover and clicks pass through to the card,
            // so its MouseEntered, MouseExited and GuiInput handlers fire even over the children.
            row.MouseFilter = Control.MouseFilterEnum.Ignore;
            row.AddChild(Icons.Rect("party", 22, Palette.Accent));
            var text = Ui.VBox(1);
            text.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            text.MouseFilter = Control.MouseFilterEnum.Ignore;
            text.AddChild(Ui.Text(server.Address, Ui.TextStyle.Strong));
            text.AddChild(Ui.Text("Last joined " + FrontEndContent.FormatAgo(server.LastJoined), Ui.TextStyle.Caption, Palette.TextMuted));
            row.AddChild(text);
            row.AddChild(KeyCap.Create("Double-click to join", 10));
            card.AddChild(row);

            string address = server.Address;
            card.MouseEntered += () => card.AddThemeStyleboxOverride("panel", hover);
            card.MouseExited += () => card.AddThemeStyleboxOverride("panel", normal);
            card.GuiInput += e =>
            {
                // Only left-button presses count. The first press of a double-click already fills
                // the form, and the second press, flagged DoubleClick, calls Connect with those
                // values.
                if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } m)
                {
                    _address.Text = address;
                    _nwn.ButtonPressed = IsNwnAddress(address);
                    if (m.DoubleClick)
                    {
                        Connect();
                    }
                }
            };
            _recent.AddChild(card);
        }
    }

    private void Connect()
    {
        // A blank or whitespace-only address refocuses the field and returns before anything is
        // saved or invoked.
        string address = _address.Text.Trim();
        if (address.Length == 0)
        {
            _address.GrabFocus();
            return;
        }

        // `ws://` implies the NWN:EE protocol even without the toggle.
        bool nwn = _nwn.ButtonPressed || IsNwnAddress(address);
        if (nwn && !IsNwnAddress(address))
        {
            address = "ws://" + address;
        }
        string name = _name.Text.Trim();
        // The name saved here is the trimmed text, which may be empty. Only the argument below
        // falls back to "Player".
        Settings.Update(s =>
        {
            s.Profile.PlayerName = name;
            s.Profile.Remember(address, DateTime.Now);
        });

        var args = new Dictionary<string, string> { ["name"] = name.Length > 0 ? name : "Player" };
        if (nwn)
        {
            args["connect-nwn"] = address;
        }
        else
        {
            args["connect"] = address;
            if (_dm.ButtonPressed)
            {
                args["dm"] = "true";
                args["dm-password"] = _password.Text;
            }
        }
        Join?.Invoke(args);
    }

    // NWN:EE servers are addressed with ws:// or wss://; everything else is the native protocol.
    private static bool IsNwnAddress(string address) =>
        address.StartsWith("ws://", StringComparison.OrdinalIgnoreCase)
        || address.StartsWith("wss://", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Focus goes to the address field, so the user can type and press Enter to connect straight
    /// away.
    /// </summary>
    public void FocusFirst() => _address.GrabFocus();
}
