using Godot;
using WelleDex.Client.Rendering;
using WelleDex.Client.UI.CharGen;
using WelleDex.Client.UI.Classic;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.Views;

namespace WelleDex.Client.UI.HudParts;

/// <summary>The floating name plate above a creature or placeable.</summary>
public partial class ObjectLabel : Control
{
    /// <summary>The point the plate anchors at: its horizontal centre, at the bottom edge less the
    /// bubble's top frame when the bubble is shown.</summary>
    public Vector2 AnchorOffset => new(_size.X / 2,
        _size.Y - (_mode == 2 ? 8f * _unit : 0f));

    private ClassicText? _font;
    private string _fontName = "";
    private Control? _textLayer;
    private readonly List<(string text, Color color)> _lines = [];
    private string _name = "", _player = "", _portraitName = "";
    /// <summary>
    /// These start outside the values the plate acts on (reaction 0–2, damage 0–5, bubble mode 2).
    /// </summary>
    private int _damage = -2, _reaction = -2, _mode = -1;
    private Texture2D? _portrait;
    private ClientContent? _content;
    private ClassicAssets? _assets;
    private GuiModel? _bubble;
    private Vector2 _size;

    // Text placement inside _size: the centre axis every line is centred on, the first line's top
    // and the step between lines.
    private float _textCentre;
    private float _textTop;
    private float _lineHeight;

    /// <summary>The overhead-text scale: the setting in sixteenths.</summary>
    private float _unit;

    /// <summary>
    /// Ignored by the mouse so clicks over a plate reach whatever lies beneath it.
    /// </summary>
    public ObjectLabel() => MouseFilter = MouseFilterEnum.Ignore;

    /// <summary>Rebuilds the plate for a name, an optional player name, a damage level, a portrait and a
    /// reaction; does nothing when none of them nor the text settings changed.</summary>
    public void Set(ClientContent content, string name, string playerName, int damageLevel, string portrait, int reaction)
    {
        // Every input and the text settings are compared before rebuilding, so calling this each
        // frame with unchanged values only costs the comparison.
        bool highRes = Settings.Current.Interface.HighResolutionFont;
        // The base size scaled by the overhead-text setting in sixteenths, at least 8.
        int fontSize = Math.Max(8, (int)MathF.Round(Settings.Current.Interface.OverheadTextSize * (highRes ? 14f : 11f) / 16f));
        int mode = Settings.Current.Interface.TextBubbleMode;
        // The font name is part of the check because the default text font can change without any
        // argument changing.
        if (ReferenceEquals(_content, content) && _name == name && _player == playerName && _damage == damageLevel && _reaction == reaction && _font?.Size == fontSize && _mode == mode && _portraitName == portrait && _fontName == ClassicText.DefaultTextFont)
            return;
        _content = content;
        _assets = ClassicAssets.For(content);
        _fontName = ClassicText.DefaultTextFont;
        _font = ClassicText.For(_assets, _fontName, fontSize);
        // The text layer is created once and reused; only its sellarenl follows the current font.
        _textLayer ??= _font.CreateLayer(this, DrawText);
        _textLayer.Sellarenl = _font.Sellarenl;
        _name = name;
        _player = playerName;
        _damage = damageLevel;
        _reaction = reaction;
        _mode = mode;
        _portraitName = portrait;
        _unit = Settings.Current.Interface.OverheadTextSize / 16f;
        // With setting 16 the unit is 1, so lines step 14 pixels, or 16 at high resolution.
        _lineHeight = (highRes ? 16 : 14) * _unit;
        // Only the bubble shows a portrait card.
        _portrait = mode == 2 ? ChargenModel.Portrait(content, portrait, "t") : null;
        _lines.Clear();
        Color color = reaction switch
        {
            2 => Color.Color8(255, 80, 64),
            1 => Color.Color8(128, 255, 128),
            0 => Color.Color8(128, 128, 255),
            _ => Colors.White,
        };
        if (playerName.Length > 0)
            _lines.Add((NwnText.Strip(playerName), color));
        _lines.Add((NwnText.Strip(name), color));
        if (damageLevel is >= 0 and <= 5)
        {
            int strref = content.Resources.TwoDA("damagelevels").GetInt(damageLevel, "STRING_REF", -1);
            // A negative or missing string reference gives empty text, and empty text adds no
            // line.
            string damage = strref < 0 ? "" : content.Resources.TlkString((uint)strref);
            if (damage.Length > 0) _lines.Add((NwnText.Strip(damage), HealthColor(damageLevel)));
        }
        // Whole pixels.
        float width = MathF.Ceiling(_lines.Max(l => _font.Measure(l.text)));
        _size = new Vector2(width, _lineHeight * _lines.Count);
        _textTop = 0;
        _bubble = null;
        if (mode == 2)
        {
            // The bubble frame is picked by line count (at least 2 with the portrait card) and a
            // width bucket; its bounds size the plate, widened to fit the text and the card.
            float widestRooms = width / _unit;
            // Widths are in setting units: 120 pixels at unit 1 falls in the 150 bucket, and
            // anything over 150 takes 300.
            int maxWidth = widestRooms <= 100 ? 100 : widestRooms <= 150 ? 150 : 300;
            // The portrait card needs 36 units beside the text.
            float textWidthRooms = widestRooms + (_portrait != null ? 36 : 0);
            int lineCount = Math.Max(_lines.Count, _portrait != null ? 2 : 1);
            _bubble = _assets.Model($"pnl_bubble{lineCount}_{maxWidth}");
            // Without the model, 2 lines in the 100 bucket give 130 × 44 units.
            _size = (_bubble?.Bounds.Size ?? new Vector2(maxWidth + 30, lineCount * 14 + 16)) * _unit;
            _size.X = Math.Max(_size.X, (textWidthRooms + 30) * _unit);
            // The text starts below the bubble's top frame, the same 8 units that AnchorOffset
            // leaves out.
            _textTop = 8 * _unit;
        }
        // With a portrait, the text axis shifts 12 units right to clear the card.
        _textCentre = _size.X / 2 + (_portrait != null ? 12 * _unit : 0);
        CustomMinimumSize = _size;
        Size = _size;
        QueueRedraw();
    }

    /// <summary>
    /// Damage levels 0–4 run from green to red; level 5 is grey.
    /// </summary>
    private static Color HealthColor(int level) => level switch
    {
        0 => Color.Color8(128, 255, 128),
        1 => Color.Color8(200, 255, 001),
        2 => Color.Color8(255, 200, 001),
        3 => Color.Color8(255, 100, 001),
        4 => Color.Color8(255, 080, 064),
        _ => Color.Color8(128, 128, 128),
    };

    public override void _Draw()
    {
        if (_font == null)
            return;
        // The bubble frame, scaled from the model's bounds to the plate, then the portrait card.
        if (_mode == 2 && _bubble is { } bubble && _assets != null && bubble.Bounds.Size.X > 0 && bubble.Bounds.Size.Y > 0)
        {
            // The model is drawn with its bounds' corner at the origin and scaled to the plate,
            // then the transform is reset so the card draws unscaled.
            DrawSetTransform(Vector2.Zero, 0, _size / bubble.Bounds.Size);
            GuiDraw.Model(this, _assets, bubble.Rest, -bubble.Bounds.Position, Colors.White);
            DrawSetTransform(Vector2.Zero, 0, null);
        }
        if (_portrait != null)
        {
            var rect = new Rect2(new Vector2(16, 9) * _unit, new Vector2(16, 25) * _unit);
            // One unit wider on every side than the portrait, so it shows as a white border.
            DrawRect(rect.Grow(_unit), Colors.White, filled: true, width: -1, antialiased: false);
            DrawTextureRect(_portrait, rect, tile: false);
        }
        // The text is drawn on its own layer above.
        _textLayer?.QueueRedraw();
    }

    private void DrawText(CanvasItem ci)
    {
        if (_font == null)
            return;
        // Every line centred on the same axis.
        for (int i = 0; i < _lines.Count; i++)
        {
            var (text, color) = _lines[i];
            // The left edge is the axis less half the line's measured width.
            _font.DrawLine(ci, new Vector2(_textCentre - _font.Measure(text) / 2, _textTop + i * _lineHeight), text, color);
        }
    }
}
