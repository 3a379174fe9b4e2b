/*
 * Shows a modal-style editor for a quickbar text macro, with a label field and a text field. It
 * passes both values to the save callback only when Save is pressed or Enter is hit in the text
 * field. Closing by any route frees the window.
 */
using Godot;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI;

/// <summary>Text macro editor for a quickbar slot. Save hands the edited label and text to the caller.</summary>
public static class MacroEditor
{
	public static UiTheme.Window Show(Control near, string label, string text, Action<string, string> save)
	{
		var editor = UiTheme.Window.Create<UiTheme.Window>("Text macro", new Vector2(460, 230), "talk");
		LineEdit Field(string caption, string value, string hint, int max)
		{
			editor.Body.AddChild(Ui.Text(caption, Ui.TextStyle.Small, Palette.TextSecondary));
			var field = new LineEdit { Text = value, MaxLength = max, TooltipText = hint,
				SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
			editor.Body.AddChild(field);
			return field;
		}
		var name = Field("Label", label, "Shown on the quickbar slot.", 512);
		// The label allows up to 512 characters and the text up to 1024.
		var line = Field("Text", text, "Sent to chat when the slot is used: /p for party, /w whisper, /tk talk; otherwise it is shouted.", 1024);
		var row = Ui.HBox(8);
		editor.Body.AddChild(row);
		var ok = new Button { Text = "Save", ThemeTypeVariation = "PrimaryButton" };
		// The callback runs before the window closes, so it still sees both fields' current text.
		ok.Pressed += () => { save(name.Text, line.Text); editor.Close(); };
		row.AddChild(ok);
		var cancel = new Button { Text = "Cancel" };
		cancel.Pressed += (Action)editor.Close;
		row.AddChild(cancel);
		// Pressing Enter in the text field goes through the same path as clicking Save.
		line.TextSubmitted += _ => ok.EmitSignal(Button.SignalName.Pressed);
		editor.Closed += editor.QueueFree;
		near.GetParent().AddChild(editor);
		editor.Position = ((near.GetViewportRect().Size - editor.Size) / 2).Floor();
		editor.Visible = true;
		// Focus starts on the label field.
		name.GrabFocus();
		return editor;
	}
}
