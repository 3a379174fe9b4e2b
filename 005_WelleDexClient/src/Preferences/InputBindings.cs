using System;

using Godot;

namespace WelleDex.Client.Preferences;

/// <summary>
/// Godot side of keybinds: the editable store pushed into the engine InputMap.
/// Physical keycodes, so keyboard layout changes rebind meaning, not position.
/// </summary>
public static class InputBindings {
	public static void Register( BindingSet set ) {
		foreach (var def in ActionCatalog.All) {
			if ( !InputMap.HasAction( def.Id ) ) {
				InputMap.AddAction( def.Id );
			}

			// Events are cleared before adding, so registering again replaces bindings instead of
			// stacking them. An action with no bindings still exists.
			InputMap.ActionEraseEvents( def.Id );
			foreach (var bind in set.Get( def.Id )) {
				// A binding that converts to no event is skipped.
				if ( ToEvent( bind ) is { } e ) {
					InputMap.ActionAddEvent( def.Id, e );
				}
			}
		}
	}

	public static InputEvent? ToEvent( KeyBind b ) {
		if ( b.IsEmpty ) {
			return null;
		}

		// Mouse bindings are "Mouse" plus the button number; [5..] strips that prefix. A
		// non-numeric rest falls through to key parsing.
		if ( b.IsMouse && int.TryParse( b.Key[5..], out var button ) ) {
			return new InputEventMouseButton { ButtonIndex = (MouseButton)button, CtrlPressed = b.Ctrl, ShiftPressed = b.Shift, AltPressed = b.Alt, Pressed = true };
		}

		return Enum.TryParse<Key>( b.Key, out var key )
			? new InputEventKey { PhysicalKeycode = key, CtrlPressed = b.Ctrl, ShiftPressed = b.Shift, AltPressed = b.Alt, Pressed = true }
			: null;
	}

	public static KeyBind? FromEvent( InputEvent e ) {
		switch ( e ) {
		case InputEventKey k: {
			// The physical code is preferred; the logical keycode covers events that carry none.
			var key = k.PhysicalKeycode != Key.None ? k.PhysicalKeycode : k.Keycode;
			if ( key == Key.None ) {
				return null;
			}

			// A modifier alone is captured on its release, any other key on its press.
			var name = key.ToString();
			var modifier = KeyBind.IsModifierKey( name );
			if ( modifier && k.Pressed ) {
				return null;
			}

			if ( !modifier && !k.Pressed ) {
				return null;
			}

			// A modifier's own flag is cleared, so capturing Ctrl alone yields plain "Ctrl", not
			// Ctrl with Ctrl held.
			return new KeyBind( name,
				k.CtrlPressed && name != "Ctrl",
				k.ShiftPressed && name != "Shift",
				k.AltPressed && name != "Alt" );
		}
		case InputEventMouseButton { Pressed: true } m when m.ButtonIndex is not (MouseButton.WheelUp or MouseButton.WheelDown):
			// The wheel is not bindable.
			return new KeyBind( "Mouse" + (int)m.ButtonIndex, m.CtrlPressed, m.ShiftPressed, m.AltPressed );
		default:
			return null;
		}
	}

	/// <summary>
	/// Unknown action names return false. Echoes are ignored and modifiers must match exactly.
	/// </summary>
	public static bool Pressed( InputEvent e, string action ) => InputMap.HasAction( action ) && e.IsActionPressed( action, false, true );

	/// <summary>
	/// Whether one of the action's bindings is held right now, with its modifiers
	/// taken from the given pointer event.
	/// </summary>
	public static bool HeldAtPointer( string action, InputEventWithModifiers pointer ) {
		foreach (var bind in Settings.Bindings.Get( action )) {
			// Every modifier the binding asks for must be held.
			if ( bind.Ctrl && !pointer.CtrlPressed || bind.Shift && !pointer.ShiftPressed || bind.Alt && !pointer.AltPressed ) {
				continue;
			}

			// Modifier-only bindings are read from the pointer event's flags instead of device
			// state.
			var held = bind.Key switch {
				"Shift" => pointer.ShiftPressed,
				"Ctrl" => pointer.CtrlPressed,
				"Alt" => pointer.AltPressed,
				"Meta" => pointer.MetaPressed,
				_ => ToEvent( bind ) is InputEventKey k ? Input.IsPhysicalKeyPressed( k.PhysicalKeycode )
					: ToEvent( bind ) is InputEventMouseButton mb && Input.IsMouseButtonPressed( mb.ButtonIndex ),
			};
			if ( held ) {
				return true;
			}
		}

		return false;
	}

	/// <summary>Label source: what a single-character key produces in the active
	/// OS layout, else the key's own name.</summary>
	public static string KeyName( string key ) =>
		key.Length == 1 && Enum.TryParse<Key>( key, out var lit )
		&& DisplayServer.KeyboardGetKeycodeFromPhysical( lit ) is var lab and not Key.None
			? OS.GetKeycodeString( lab )
			: KeyBind.Name( key );

	/// <summary>
	/// Only the first binding is shown; no binding gives an empty string.
	/// </summary>
	public static string KeyText( string action ) => Settings.Bindings.Get( action, 0 )?.Display( KeyName ) ?? "";
}
