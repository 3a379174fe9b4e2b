/*
 * Shows the death panel, decides which of its buttons appear and keeps it on top of its siblings.
 * It hides itself in four cases: on a gui-death-close notice from the session, when Respawn is
 * pressed, when Wait is pressed, or when bit 32 of the controlled object's Flags clears after
 * having been seen set. Ctx must be assigned before _Ready runs, and Show relies on the Panel and
 * default message that _Ready prepares.
 */
using Godot;

namespace WelleDex.Client.UI.Classic;

/// <summary>The death screen: the dth_deathopts panel with its Respawn, Wait for help, Load
/// and Exit buttons. Single-player hides Wait for help, shows Load instead, and drops the
/// plea for help from the default message.</summary>
public partial class ClassicDeath : Control
{
    public ClassicContext Ctx;
    public GuiPanel Panel;
    public bool SinglePlayer;
    /// <summary>
    /// The Message label's text as loaded, used whenever Show receives an empty help string.
    /// </summary>
    private string _defaultMessage = "";
    /// <summary>
    /// Set once bit 32 has been seen while visible; cleared on each Show and each close so a stale
    /// value cannot close the next death screen at once.
    /// </summary>
    private bool _sawDead;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = false;

        // Builds the panel from the model when no layout named dth_deathopts is found.
        Panel = GuiPanel.FromLayout(Ctx.Assets, "dth_deathopts")
                ?? GuiPanel.FromModel(Ctx.Assets, "dth_deathopts");
        AddChild(Panel);

        _defaultMessage = Panel.Get<GuiLabel>("Message")?.Text ?? "";
        var message = Panel.Get<GuiLabel>("Message");
        if (message != null) message.Wrap = true;

        Resized += Center;

        // The server closes the screen once the respawn is confirmed.
        Ctx.Session.NotifyReceived += m =>
        {
            if (m is not { Kind: "gui-death-close" }) return;
            // The subscription can outlive this node, so a freed control is left untouched.
            if (!GodotObject.IsInstanceValid(this)) return;
            Visible = false;
            _sawDead = false;
        };

        Panel.ButtonPressed += tag =>
        {
            switch (tag)
            {
                case "RespawnButton":
                    Ctx.Session.Request("respawn");
                    // Hides locally at once; the server's close notice also hides it later.
                    Visible = false;
                    break;
                case "WaitButton":
                    Visible = false;
                    break;
                case "LoadButton":
                    // Nothing happens if GameMenu or LoadGame is null, and the screen stays
                    // visible either way.
                    Ctx.GameMenu?.LoadGame?.Invoke();
                    break;
                case "ExitButton":
                    ClassicPopup.OkCancel(this, Ctx.Assets,
                        SinglePlayer
                            ? "Exit to the main menu? Progress since your last save will be lost."
                            : "Exit to the main menu? You will leave the server.",
                        () => Ctx.Main.ExitToMainMenu());
                    break;
            }
        };
    }

    private void Center() => ClassicPopup.CenterOn(Panel, Size);

    public void Show(bool respawn, bool waitForHelp, string help)
    {
        var text = help.Length > 0 ? help : _defaultMessage;
        // The plea is removed only for an empty help in single-player, and the prefix is matched
        // ignoring case. For example, a default of "Wait for help from another player or choose X"
        // becomes "Choose X".
        if (help.Length == 0 && SinglePlayer
            && text.StartsWith("Wait for help from another player or choose",
                System.StringComparison.OrdinalIgnoreCase))
            text = "Choose" + text["Wait for help from another player or choose".Length..];
        if (Panel.Get<GuiLabel>("Message") is { } label) label.Text = text;
        // Makes the screen wait to see bit 32 set again before the revival check can close it.
        _sawDead = false;
        Button("RespawnButton", respawn);
        Button("WaitButton", waitForHelp && !SinglePlayer);
        Button("LoadButton", SinglePlayer);
        Button("ExitButton", true);
        Visible = true;
        // Moving to the last child draws it above its siblings.
        GetParent()?.MoveChild(this, -1);
        Center();
    }

    private void Button(string tag, bool shown)
    {
        if (Panel.Get<GuiButton>(tag) is { } b) b.Visible = shown;
    }

    public override void _Process(double delta)
    {
        // Nothing is tracked while hidden or when there is no controlled object.
        if (!Visible || Ctx.Session.Controlled is not { Flags: var f }) return;
        // Once the controlled creature has been seen dead, coming back to life closes the screen.
        if (((uint)f & 32) != 0) { _sawDead = true; return; }
        if (_sawDead) { Visible = false; _sawDead = false; }
    }
}
