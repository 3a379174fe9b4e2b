/*
 * Builds a text field as a multi-line TextEdit when "multiline" is set, and a LineEdit otherwise,
 * then skins it and writes each edit back to "value". Refresh pushes the bound value, the "label"
 * placeholder and editability into whichever control Build created. ApplyLayout stretches that
 * control over this element. The _updating flag is raised whenever this code sets the text itself,
 * so the change handlers do not write those programmatic changes back.
 */
using System.Text.Json.Nodes;
using Godot;
using GControl = Godot.Control;
using GColor = Godot.Color;

namespace WelleDex.Client.UI.Nui
{
    /// <summary>Text entry - single-line LineEdit or multi-line TextEdit, bound like every
    /// other widget (write back on every edit). `max` caps the length.</summary>
    public partial class NuiTextEditView : NuiElement
    {
        private LineEdit _line;
        private TextEdit _multi;
        private bool _updating;

        protected override bool TakesMouse => true;

        protected override void Build()
        {
            var skin = Ctx.Skin;
            // A max of 0 or less means no length cap.
            int max = Int("max", 0);

            var normal = skin.Field;
            var focus = new StyleBoxFlat
            {
                BgColor = NuiSkin.FieldBg,
                BorderColor = NuiSkin.Accent,
                ContentMarginLeft = 5, ContentMarginRight = 5,
                ContentMarginTop = 2, ContentMarginBottom = 2,
            };
            focus.SetBorderWidthAll(1);

            GControl edit;
            if (Bool("multiline", false))
            {
                _multi = new TextEdit
                {
                    WrapMode = Bool("wordwrap", true)
                        ? TextEdit.LineWrappingMode.Boundary
                        : TextEdit.LineWrappingMode.None,
                };
                _multi.TextChanged += () =>
                {
                    if (_updating) return;
                    // TextEdit is capped by hand: a 14-character paste with max 10 is cut to its
                    // first 10 characters, and only that text is written. The flag makes any
                    // change event raised by the truncation return early.
                    if (max > 0 && _multi.Text.Length > max)
                    {
                        _updating = true;
                        _multi.Text = _multi.Text[..max];
                        _updating = false;
                    }
                    WriteValue("value", JsonValue.Create(_multi.Text));
                };
                edit = _multi;
            }
            else
            {
                // LineEdit applies the cap itself, and a MaxLength of 0 means unlimited.
                _line = new LineEdit { MaxLength = max > 0 ? max : 0 };
                _line.TextChanged += t => { if (!_updating) WriteValue("value", JsonValue.Create(t)); };
                edit = _line;
            }

            edit.AddThemeFontOverride("font", skin.Font);
            edit.AddThemeFontSizeOverride("font_size", skin.FontSize);
            edit.AddThemeColorOverride("font_color", NuiSkin.Text);
            edit.AddThemeColorOverride("font_placeholder_color", NuiSkin.Placeholder);
            edit.AddThemeColorOverride("caret_color", NuiSkin.Title);
            edit.AddThemeColorOverride("selection_color", NuiSkin.Highlight);
            edit.AddThemeStyleboxOverride("normal", normal);
            edit.AddThemeStyleboxOverride("focus", focus);
            // Read-only fields keep the normal style, so a non-interactive field looks the same as
            // an editable one.
            edit.AddThemeStyleboxOverride("read_only", normal);

            edit.GuiInput += e =>
            {
                // Clicking a text box is the one way the user sends keys to the GUI - take
                // OS focus so typing into the box lands.
                if (e is InputEventMouseButton mb && mb.Pressed)
                    Ctx.Window.Activate();
            };
            AddChild(edit);
        }

        public override void Refresh()
        {
            base.Refresh();
            string text = Text("value"), placeholder = Text("label");
            bool editable = Interactive;
            // The flag covers every assignment below, including the placeholder and the editable
            // state.
            _updating = true;
            if (_line != null)
            {
                // Text is replaced only when it differs, so refreshes do not jump the caret. The
                // caret column is restored but clamped: a caret at 8 becomes 5 when the new text
                // is 5 characters long.
                if (_line.Text != text) { int caret = _line.CaretColumn; _line.Text = text; _line.CaretColumn = System.Math.Min(caret, text.Length); }
                _line.PlaceholderText = placeholder;
                _line.Editable = editable;
                _line.AddThemeColorOverride("font_color", Foreground(NuiSkin.Text));
            }
            if (_multi != null)
            {
                if (_multi.Text != text) _multi.Text = text;
                _multi.PlaceholderText = placeholder;
                _multi.Editable = editable;
                _multi.AddThemeColorOverride("font_color", Foreground(NuiSkin.Text));
            }
            _updating = false;
        }

        public override void ApplyLayout()
        {
            base.ApplyLayout();
            // Whichever control Build created is used; before Build there is none, and the method
            // returns early.
            GControl edit = _line as GControl ?? _multi;
            if (edit == null) return;
            edit.Position = Vector2.Zero;
            edit.Size = Size;
        }
    }
}
