/*
 * Defines every input action the client can bind as a fixed, ordered catalog. Each ActionDef
 * carries a string id, a display label, a category and its default keys. Build assembles the list
 * once into All, generating ids for radial directions, quick groups and quickbar slots from helper
 * methods. BindingSet reads the catalog through Find and All and falls back to Defaults when no
 * custom binding is stored. Catalog order matters, because the lookups that scan All return the
 * first matching action.
 */
using Godot;

namespace WelleDex.Client.Preferences;

/// <summary>
/// Rebindable defaults to true, and only the game menu entry is built with false; BindingSet.Assign
/// refuses to change that action or take its key. An empty Defaults array leaves the action unbound
/// until the user assigns a key.
/// </summary>
public sealed record ActionDef(
  string Id,
  string Label,
  string Category,
  KeyBind[] Defaults,
  bool Rebindable = true
);

public static class ActionCatalog {
  /// <summary>
  /// Number of key slots per action; BindingSet.Assign rejects any slot outside 0..1, and no
  /// catalog default lists more than two keys.
  /// </summary>
  public const int SlotsPerAction = 2;

  /// <summary>
  /// These ids are the keys of the bindings map in ControlSettings, so after a rename, custom
  /// bindings stored under the old id no longer match any action.
  /// </summary>
  public const string MoveForward = "move_forward";
  public const string MoveBack = "move_back";
  public const string MoveLeft = "move_left";
  public const string MoveRight = "move_right";
  public const string TurnLeft = "turn_left";
  public const string TurnRight = "turn_right";
  public const string Walk = "walk";
  public const string CameraLeft = "camera_left";
  public const string CameraRight = "camera_right";
  public const string CameraUp = "camera_up";
  public const string CameraDown = "camera_down";
  public const string ZoomIn = "camera_zoom_in";
  public const string ZoomOut = "camera_zoom_out";
  public const string ZoomInFull = "camera_zoom_in_full";
  public const string ZoomOutFull = "camera_zoom_out_full";
  public const string CameraUpFull = "camera_up_full";
  public const string CameraDownFull = "camera_down_full";
  public const string CameraMode = "camera_mode";
  public const string Attack = "attack";
  public const string ToggleStance = "toggle_stance";
  public const string Gesture = "gesture";
  public const string Rest = "rest";
  public const string Stealth = "stealth";
  public const string Detect = "detect";
  public const string HighlightObjects = "highlight_objects";
  public const string Pause = "pause";
  public const string RadialSelf = "radial_self";
  public const string RadialBack = "radial_back";
  public const string Inventory = "inventory";
  public const string Character = "character";
  public const string Journal = "journal";
  public const string Map = "map";
  public const string Spellbook = "spellbook";
  public const string PlayerList = "player_list";
  public const string QuickChat = "quick_chat";
  public const string SaveLoad = "save_load";
  public const string Options = "options";
  public const string Chat = "chat";
  public const string InventoryPrevious = "inventory_previous";
  public const string InventoryNext = "inventory_next";
  public const string ToggleGui = "toggle_gui";
  public const string ToggleKeyhole = "toggle_keyhole";
  public const string QuickSave = "quicksave";
  public const string QuickLoad = "quickload";
  public const string Screenshot = "screenshot";
  public const string GameMenu = "game_menu";
  public const int QuickGroups = 4;

  /// <summary>
  /// Slots are zero-based but ids are one-based: Quickbar(0) is "quickbar_1" and Quickbar(11) is
  /// "quickbar_12". The quick group ids below use the same shift.
  /// </summary>
  public static string Quickbar(int slot) => "quickbar_" + (slot + 1);
  /// <summary>
  /// Lowercases the enum member name, so RadialDirection.NE yields "radial_ne".
  /// </summary>
  public static string Radial(RadialDirection d) => "radial_" + d.ToString().ToLowerInvariant();
  public static string QuickGroupSet(int group) => "quick_group_set_" + (group + 1);
  public static string QuickGroupPick(int group) => "quick_group_pick_" + (group + 1);

  /// <summary>
  /// Shorthand for catalog defaults; it can only set Ctrl, so no default carries a Shift or Alt
  /// modifier.
  /// </summary>
  private static KeyBind K(string key, bool ctrl = false) => new(key, ctrl);

  /// <summary>
  /// Entries are added in display order, grouped by category, and that order becomes the scan order
  /// of All.
  /// </summary>
  private static List<ActionDef> Build() {
    List<ActionDef> a = [
      new(MoveForward, "Move forward", "Movement", [K("W")]),
      new(MoveBack, "Move backward", "Movement", [K("S")]),
      new(TurnLeft, "Turn left", "Movement", [K("A")]),
      new(TurnRight, "Turn right", "Movement", [K("D")]),
      new(MoveLeft, "Strafe left", "Movement", [K("Q")]),
      new(MoveRight, "Strafe right", "Movement", [K("E")]),
      new(Walk, "Walk (hold)", "Movement", [K("Shift")]),

      new(CameraLeft, "Rotate camera left", "Camera", [K("Left")]),
      new(CameraRight, "Rotate camera right", "Camera", [K("Right")]),
      new(ZoomIn, "Zoom in", "Camera", [K("Up"), K("KpAdd")]),
      new(ZoomOut, "Zoom out", "Camera", [K("Down"), K("KpSubtract")]),
      new(CameraUp, "Camera up", "Camera", [K("Pageup")]),
      new(CameraDown, "Camera down", "Camera", [K("Pagedown")]),
      new(ZoomInFull, "Zoom in full", "Camera", [K("Home")]),
      new(ZoomOutFull, "Zoom out full", "Camera", [K("End")]),
      new(CameraUpFull, "Camera up full", "Camera", [K("Insert")]),
      new(CameraDownFull, "Camera down full", "Camera", [K("Delete")]),
      new(CameraMode, "Toggle camera mode", "Camera", [K("KpMultiply")]),

      new(Attack, "Attack", "Actions", [K("F")]),
      new(ToggleStance, "Combat stance", "Actions", [K("X")]),
      new(Gesture, "Gesture", "Actions", []),
      new(Rest, "Rest", "Actions", [K("R")]),
      new(Stealth, "Stealth mode", "Actions", []),
      new(Detect, "Detect mode", "Actions", [K("T")]),
      new(HighlightObjects, "Tooltips (hold, double-tap to keep)", "Actions", [K("Tab")]),
      new(Pause, "Pause (single player)", "Actions", [K("Space")]),

      new(RadialSelf, "Radial menu on self", "Radial menu", [K("Kp0")]),
    ];
    // Inserts the eight numpad direction entries between the self and back entries, in RadialKeys
    // order.
    foreach (var (direction, physicalKey, directionLabel) in RadialKeys)
      a.Add(new(
        Radial(direction),
        "Radial menu " + directionLabel,
        "Radial menu",
        [K(physicalKey)]
      ));
    a.Add(new(RadialBack, "Radial menu back", "Radial menu", [K("Kp5")]));
    a.AddRange([
      new(Inventory, "Inventory", "Windows", [K("I")]),
      new(Character, "Character sheet", "Windows", [K("C")]),
      new(Journal, "Journal", "Windows", [K("J")]),
      new(Map, "Map", "Windows", [K("M")]),
      new(
        Spellbook,
        "Spellbook",
        "Windows",
        [K("B")]
      ),
      new(PlayerList, "Player list (PvP)", "Windows", [K("P")]),
      new(QuickChat, "Quick chat", "Windows", [K("V")]),
      new(Options, "Options", "Windows", [K("O")]),
      new(SaveLoad, "Save / Load", "Windows", []),
      new(Chat, "Chat", "Windows", [K("Enter"), K("KpEnter")]),
      new(InventoryPrevious, "Previous inventory page", "Windows", [K("Bracketleft")]),
      new(InventoryNext, "Next inventory page", "Windows", [K("Bracketright")]),
      new(ToggleGui, "Hide / show interface", "Windows", [K("H")]),
      new(
        ToggleKeyhole,
        "Toggle keyhole dissolve",
        "Windows",
        []
      ),
    ]);
    // The set and pick actions start unbound, and the two separate loops place every set entry
    // ahead of every pick entry.
    for (int i = 0; i < QuickGroups; i++)
      a.Add(new(QuickGroupSet(i), "Set quick group " + (i + 1), "Quick groups", []));
    for (int i = 0; i < QuickGroups; i++)
      a.Add(new(QuickGroupPick(i), "Select quick group " + (i + 1), "Quick groups", []));
    // Twelve quickbar slots default to F1 through F12; for example, i = 0 gives id "quickbar_1"
    // bound to "F1".
    for (int i = 0; i < 12; i++) a.Add(new(Quickbar(i), "Quickbar slot " + (i + 1), "Quickbar", [K("F" + (i + 1))]));
    a.Add(new(QuickSave, "Quick save", "System", [K("G")]));
    a.Add(new(QuickLoad, "Quick load", "System", []));
    a.Add(new(Screenshot, "Screenshot", "System", [K("Print")]));
    // Because this action cannot be rebound, Escape stays on the game menu, and Assign returns
    // null when another action tries to claim Escape.
    a.Add(new(GameMenu, "Game menu / close window", "System", [K("Escape")], Rebindable: false));
    return a;
  }

  public static readonly (RadialDirection Direction, string PhysicalKey, string Label)[] RadialKeys = [
    (RadialDirection.N, "Kp8", "top"),
    (RadialDirection.NE, "Kp9", "top right"),
    (RadialDirection.E, "Kp6", "right"),
    (RadialDirection.SE, "Kp3", "bottom right"),
    (RadialDirection.S, "Kp2", "bottom"),
    (RadialDirection.SW, "Kp1", "bottom left"),
    (RadialDirection.W, "Kp4", "left"),
    (RadialDirection.NW, "Kp7", "top left"),
  ];
  /// <summary>
  /// Built once during static initialization. Static initializers run in declaration order, so
  /// RadialKeys is already set when Build reads it. Moving this field above RadialKeys would make
  /// Build loop over a null array.
  /// </summary>
  public static readonly IReadOnlyList<ActionDef> All = Build();
  /// <summary>
  /// Linear scan that returns null for an unknown id, which BindingSet treats as an action with no
  /// defaults.
  /// </summary>
  public static ActionDef? Find(string id) => All.FirstOrDefault(a => a.Id == id);
  /// <summary>
  /// Recomputed from All on every access.
  /// </summary>
  public static IEnumerable<string> Categories => All.Select(a => a.Category).Distinct();
}
