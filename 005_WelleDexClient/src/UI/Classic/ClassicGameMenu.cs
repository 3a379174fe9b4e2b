using System.Linq;
using Godot;
using WelleDex.Client.UI.FrontEnd;
using Window = WelleDex.Client.UI.UiTheme.Window;

namespace WelleDex.Client.UI.Classic;

/// <summary>The NWN in-game menu: <c>pnl_opt_gen</c>, Esc-toggled, sitting on top of gameplay.</summary>
public partial class ClassicGameMenu : Control
{
  static readonly Color BuildColor = Color.Color8(102, 102, 102);

  /// <summary>
  /// Current is static and can outlive its node, so a freed menu is checked for before reading
  /// Visible. Only single-player games pause, and only when the setting allows it.
  /// </summary>
  public static bool Pausing => Current is { } m && GodotObject.IsInstanceValid(m) && m.Visible && m.SinglePlayer && Settings.Current.Gameplay.PauseInMenus;

  public static ClassicGameMenu Current { get; private set; }

  public ClassicContext Ctx;
  public GuiPanel Panel;
  public bool SinglePlayer;
  bool _opening, _hudWasVisible;

  public bool IsOpen => Visible;

  // The options dialog one click from here (NWN also leaves this menu in place behind it).
  OptionsWindow _options;

  public override void _Ready()
  {
    Current = this;
    // Menus eat input meant for the game.
    SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    MouseFilter = MouseFilterEnum.Stop;
    Visible = false;
    Panel = GuiPanel.FromLayout(Ctx.Assets, "options_main") ?? GuiPanel.FromModel(Ctx.Assets, "pnl_opt_gen");
    AddChild(Panel);
    Resized += Center;

    // Release stamp in grey #666, shifted left by its own width.
    var stamp = Panel.Get<GuiLabel>("BuildNumber");
    if (stamp != null)
    {
      stamp.Text = "WelleDex";
      stamp.Color = BuildColor;
      // The label's right edge ends at its laid-out position.
      stamp.Position -= new Vector2(stamp.Size.X, 0); // reads right-aligned
    }

    Caption("VideoOptionsButton", "Resolution and UI Scaling");
    Caption("ControlsButton", "Change Key Settings");
    Caption("SaveCharButton", "Quit"); // NWN's bottom button: quit to the desktop, with prompt

    // NWN's audio unit has no rows yet. Hide it rather than show an empty Audio tab.
    GuiButton sound = Panel.Get<GuiButton>("SoundOptionsButton");
    if (sound != null) sound.Visible = false;
    Panel.ButtonPressed += OnButton;
    GuiButton x = Panel.Get<GuiButton>("XButton");
    if (x != null) x.Pressed += Close;
  }

  /// <summary>Set the label beside a button's image.</summary>
  void Caption(string tag, string text)
  {
    GuiButton b = Panel.Get<GuiButton>(tag);
    if (b != null) b.Caption = text;
  }

  // ANCH_CENTER with an identity position (nwn_options.ini [GAMEMAIN]). Positions are relative
  // to the viewport and scale with the surface while the panel keeps its pixel size.
  void Center() => ClassicPopup.CenterOn(Panel, Size);

  void OnButton(string tag)
  {
    GameMenu menu = Ctx.GameMenu;
    switch (tag)
    {
      case "ResumeGameButton": Close(); break;
      case "LoadButton": Then(menu?.LoadGame); break;
      case "SaveButton": Then(menu?.SaveGame); break;
      case "SaveCharButton": ConfirmQuit(); break; // NWN's third button exits to the desktop

      case "GameButton": Options(OptionsView.Page.Gameplay); break;
      case "VideoOptionsButton": Options(OptionsView.Page.Graphics); break;
      case "SoundOptionsButton": Options(OptionsView.Page.Audio); break; // empty unit, no rows yet
      case "ControlsButton": Options(OptionsView.Page.Controls); break;
      case "ExitButton": ConfirmExit(); break;
    }
  }

  /// <summary>NWN's menu buttons close it, then run the action (which may open another dialog).</summary>
  void Then(System.Action action)
  {
    // Closing first restores the HUD and unblocks input before the action runs, so a dialog it
    // opens is not covered by the menu. The menu closes even when the action is null.
    Close();
    action?.Invoke();
  }

  void Options(OptionsView.Page page)
  {
    // The first options window anywhere under the main node; otherwise the game menu's own handler.
    _options ??= ((Node)Ctx.Main).FindChildren("*", "", true, false).OfType<OptionsWindow>().FirstOrDefault();
    if (_options != null) _options.Open(page);
    else Ctx.GameMenu?.Options?.Invoke();
  }

  void ConfirmExit() => ClassicPopup.OkCancel(this, Ctx.Assets,
    SinglePlayer
      ? "Exit to the main menu? Progress since your last save will be lost."
      : "Exit to the main menu? You will leave the server.",
    () => Ctx.Main.ExitToMainMenu());

  /// <summary>Exit the game to the desktop (NWN's Quit button).</summary>
  void ConfirmQuit() => ClassicPopup.OkCancel(this, Ctx.Assets,
    SinglePlayer
      ? "Quit to the desktop? Progress since your last save will be lost."
      : "Quit to the desktop? You will leave the server.",
    () => GetTree().Quit());

  public void Toggle()
  {
    if (Visible) Close();
    else Open();
  }

  public void Open() => OpenAsync();
  async System.Threading.Tasks.Task OpenAsync() // save info fetches asynchronously
  {
    // The _opening flag stops a second Escape from starting another open while BeforeOpen is still
    // awaited; the finally block clears it even if the fetch throws.
    if (Visible || _opening) return;
    if (Ctx.GameMenu?.BeforeOpen is { } prepare)
    {
      _opening = true;
      try { await prepare(); }
      finally { _opening = false; }
    }
    // Load is disabled along with Save in multiplayer or when no character is controlled.
    bool save = SinglePlayer && Ctx.Session.Controlled != null; // nothing to save to without a player
    Panel.Get<GuiButton>("SaveButton")?.Disabled = !save;
    Panel.Get<GuiButton>("LoadButton")?.Disabled = !save;
    // Only a HUD that was visible at open time is shown again on close.
    _hudWasVisible = Ctx.Hud.Visible; // a mode hiding it stays hidden over the menu
    Ctx.Hud.Visible = false;
    Visible = true;
    // Index -1 makes this the last child, so it draws above its siblings.
    GetParent()?.MoveChild(this, -1); // over whatever panels are open
    Center(); // the panel's height is known only after its controls have laid out
    Gameplay.PlayerInput.Blocked = true;
  }

  public void Close()
  {
    // Closing an already hidden menu returns early, so it never shows the HUD or unblocks input
    // twice.
    if (!Visible) return;
    // Popups are children: reparenting this menu away (the scaling slider hands its panel to an
    // options window) must not leave one behind with its confirm closure still bound to the menu.
    foreach (ClassicPopup popup in GetChildren(false).OfType<ClassicPopup>())
      popup.QueueFree();
    Visible = false;
    if (_hudWasVisible) Ctx.Hud.Visible = true;
    Gameplay.PlayerInput.Blocked = false;
  }

  /// <summary>Escape closes the newest open panel, options dialog first; the root takes the rest.</summary>
  public override void _UnhandledInput(InputEvent e)
  {
    if (!Visible) return;
    if (e is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape })
    {
      // The newest visible closable window goes first; with none open, the menu itself closes.
      Window window = WindowStack.Windows.LastOrDefault(w => GodotObject.IsInstanceValid(w) && w.Visible && w.Closable);
      if (window != null) window.Close();
      else Close();
      GetViewport().SetInputAsHandled();
    }
    else if (e is InputEventKey) GetViewport().SetInputAsHandled(); // opaque to the game beneath
  }
}
