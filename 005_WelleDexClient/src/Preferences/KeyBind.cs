/*
 * Describes one key or mouse button plus Ctrl, Shift and Alt flags, and an empty Key marks an
 * unused slot. BindingSet relies on record value equality when it finds, removes and compares
 * binds. Display and Name turn the stored key name into a label for the interface.
 */
namespace WelleDex.Client.Preferences;

public sealed record KeyBind {
  public string Key {
    get;
    init;
  } = "";

  public bool Ctrl {
    get;
    init;
  }

  public bool Shift {
    get;
    init;
  }

  public bool Alt {
    get;
    init;
  }

  public KeyBind() {}
  public KeyBind(string key, bool ctrl = false, bool shift = false, bool alt = false) {
    Key = key;
    Ctrl = ctrl;
    Shift = shift;
    Alt = alt;
  }

  public bool IsEmpty => string.IsNullOrEmpty(Key);

  /// <summary>
  /// Requires a digit right after the prefix: "Mouse1" matches, while "Mouse" and "MouseX" do not.
  /// </summary>
  public bool IsMouse => Key.StartsWith("Mouse", StringComparison.Ordinal) &&
                         Key.Length > 5 && char.IsDigit(Key[5]);

  public static bool IsModifierKey(string key) => key is "Shift" or "Ctrl" or "Alt" or "Meta";

  /// <summary>
  /// Modifiers are always printed in Ctrl, Alt, Shift order, and a keyName delegate that returns
  /// null falls back to Name. For example, Ctrl with "KpAdd" shows "Ctrl+Num +".
  /// </summary>
  public string Display(Func<string, string>? keyName = null) {
    if (IsEmpty) return "";
    var parts = new List<string>();
    if (Ctrl) parts.Add("Ctrl");
    if (Alt) parts.Add("Alt");
    if (Shift) parts.Add("Shift");
    parts.Add(keyName?.Invoke(Key) ?? Name(Key));
    return string.Join("+", parts);
  }

  /// <summary>
  /// Explicit names are matched first, so "KpEnter" becomes "Num Enter" instead of reaching the Kp
  /// rule. "Key5" becomes "5", "KeyA" stays "KeyA" because its fourth character is not a digit,
  /// "Kp7" becomes "Num 7", and any other key passes through unchanged.
  /// </summary>
  public static string Name(string key) => key switch {
    "Escape" => "Esc",
    "Enter" => "Enter",
    "KpEnter" => "Num Enter",
    "Pageup" or "PageUp" => "Page Up",
    "Pagedown" or "PageDown" => "Page Down",
    "Backspace" => "Backspace",
    "Space" => "Space",
    "Print" => "Print Screen",
    "KpMultiply" => "Num *",
    "KpAdd" => "Num +",
    "KpSubtract" => "Num -",
    "KpDivide" => "Num /",
    "KpPeriod" => "Num .",
    "Quoteleft" => "`",
    "Minus" => "-",
    "Equal" => "=",
    "Bracketleft" => "[",
    "Bracketright" => "]",
    "Semicolon" => ";",
    "Apostrophe" => "'",
    "Comma" => ",",
    "Period" => ".",
    "Slash" => "/",
    "Backslash" => "\\",
    "Mouse1" => "Left Mouse",
    "Mouse2" => "Right Mouse",
    "Mouse3" => "Middle Mouse",
    "Mouse4" => "Wheel Up",
    "Mouse5" => "Wheel Down",
    "Mouse8" => "Mouse 4",
    "Mouse9" => "Mouse 5",
    _ when key.Length == 4 && key.StartsWith("Key", StringComparison.Ordinal) && char.IsDigit(key[3])
      => key[3..],
    _ when key.StartsWith("Kp", StringComparison.Ordinal) && key.Length > 2 => "Num " + key[2..],
    _ => key,
  };
}
