/*
 * Runs the on-screen conversation panel: each incoming `DialogMessage` goes through `ShowStep`,
 * which refills one persistent element tree with the speaker, portrait, marked-up body text and a
 * row per reply, then reveals the text with a tween. Replies fade in only once `FinishReveal`
 * runs, whether the tween ends, the body is clicked or Space/Enter is pressed. A choice made by
 * click, number key or Enter calls `Reply` with the reply's id from the message, and Escape sends
 * -1 outside cutscenes. The static markup helpers turn `[[action]]`/`[[check]]`/`[[highlight]]`
 * spans and leading `[tag]` words into coloured BBCode and pills.
 */
using System.Text;
using System.Text.RegularExpressions;
using Godot;
using WelleDex.Client.UI.DM;
using WelleDex.Client.UI.Kit;
using WelleDex.Net;
using WelleDex.Client.Gameplay;

namespace WelleDex.Client.UI;

/// <summary>
/// The conversation panel. A single element tree that `ShowStep` fills again for each line.
/// It sits centred at the bottom of the screen, with a portrait block beside a text column.
/// The column holds the speaker's name, the body text and the reply rows beneath. The body
/// text is revealed by a tween.
/// </summary>
public partial class DialogPanel : Control
{
    /// <summary>
    /// Matches an optional `&lt;c` token with exactly three inner characters, an optional opening
    /// span marker, then a bracketed word of 2 to 29 characters starting with a letter, plus
    /// optional closers and spaces. For `[persuade] Prove it.` the group `tag` is `persuade` and
    /// the match ends before `Prove`.
    /// </summary>
    static readonly Regex LeadingTag = new(
        @"^\s*(?:<[cC][^>]{3}>)?(?:\[\[(?:action|check|highlight)\]\])?\s*"
        + @"\[(?<tag>[A-Za-z][A-Za-z '\-/]{1,28})\]\s*(?:\[\[/\]\])?(?:</[cC]>)?\s*", RegexOptions.Compiled);

    /// <summary>
    /// Group 1 is the span kind and group 2 its body. A span runs lazily to the first `[[/]]`, or
    /// to the end of the text if it is never closed. Singleline lets a span cross line breaks.
    /// </summary>
    static readonly Regex Spans = new(@"\[\[(action|check|highlight)\]\](.*?)(?:\[\[/\]\]|$)",
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// Receives the server-side reply id taken from `DialogMessage.Replies`, not the row position;
    /// Escape sends -1.
    /// </summary>
    public Action<int> Reply;
    public ClientSession Session;
    public OrbitCamera Camera;

    /// <summary>
    /// While true, Escape no longer sends -1, so the conversation can only go on through a reply.
    /// </summary>
    public bool Cutscene { get => _cutscene; set => _cutscene = value; }
    bool _cutscene;

    Control _scrim;
    HBoxContainer _content;
    TextureRect _portrait;
    Label _monogram;
    Label _speaker;
    RichTextLabel _text;
    VBoxContainer _replies;
    /// <summary>
    /// Row position → reply id, in the same order as the children of `_replies`; keyboard choices
    /// index it by position.
    /// </summary>
    readonly List<int> _indexes = [];

    Tween _reveal;
    /// <summary>
    /// True from the start of a reveal until `FinishReveal`; while it is set, Space/Enter and
    /// clicks on the body skip the reveal instead of choosing.
    /// </summary>
    bool _revealing;
    uint _speakerId;

    const float ContentWidth = 960;
    const float BottomGap = 120;
    const int TextSize = 23;
    const int ReplySize = 20;

    /// <summary>
    /// Builds the tree once: a full-screen scrim, then a content row anchored bottom-centre holding
    /// the portrait and a column of name, divider, body text and replies. The panel starts hidden
    /// until the first `ShowStep`.
    /// </summary>
    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The full-rect root ignores the mouse so clicks outside the rows and text reach the game
        // below.
        MouseFilter = MouseFilterEnum.Ignore;

        // The scrim: clear above the panel, darkening towards the bottom, so the text stays
        // readable against a bright floor.
        _scrim = new Control { MouseFilter = MouseFilterEnum.Ignore };
        _scrim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _scrim.Draw += DrawScrim;
        // The scrim's gradient is drawn in absolute pixels, so it must be redrawn whenever its
        // size changes.
        _scrim.Resized += _scrim.QueueRedraw;
        AddChild(_scrim);

        _content = Ui.HBox(28);
        _content.MouseFilter = MouseFilterEnum.Ignore;
        // Both anchors sit at the horizontal centre and the bottom edge; `Layout` sets symmetric
        // offsets around that point and GrowVertical Begin makes extra height grow upward.
        _content.AnchorLeft = _content.AnchorRight = 0.5f;
        _content.AnchorTop = _content.AnchorBottom = 1;
        _content.GrowHorizontal = GrowDirection.Both;
        _content.GrowVertical = GrowDirection.Begin;
        // `DrawScrim` reads the content's top edge, so a taller or shorter line of text must
        // redraw the fade.
        _content.Resized += () => _scrim.QueueRedraw();
        AddChild(_content);

        _content.AddChild(BuildPortrait());

        var column = Ui.VBox(0);
        column.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        column.MouseFilter = MouseFilterEnum.Ignore;
        _content.AddChild(column);

        _speaker = Ui.Text("", Ui.TextStyle.Heading, Palette.AccentBright, 24);
        _speaker.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.6f));
        _speaker.AddThemeConstantOverride("shadow_offset_y", 2);
        column.AddChild(_speaker);

        var rule = new Divider { Fade = Divider.FadeMode.End, Color = Palette.Accent with { A = 0.75f },
            CustomMinimumSize = new Vector2(0, 1) };
        column.AddChild(Ui.Pad(rule, right: 160, bottom: 14, top: 6));

        _text = new RichTextLabel
        {
            BbcodeEnabled = true, FitContent = true, ScrollActive = false,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = MouseFilterEnum.Pass,
            SelectionEnabled = false,
        };
        ReadingFonts(_text, TextSize);
        _text.AddThemeColorOverride("default_color", Palette.Text);
        _text.AddThemeConstantOverride("line_separation", 4);
        _text.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.7f));
        _text.AddThemeConstantOverride("shadow_offset_y", 1);
        _text.AddThemeConstantOverride("shadow_outline_size", 4);
        // Mouse filter Pass lets a left click on the body both skip the reveal and travel on to
        // the parents.
        _text.GuiInput += (InputEvent e) =>
        {
            if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }
                && _revealing)
                FinishReveal();
        };
        column.AddChild(_text);

        _replies = Ui.VBox(1);
        _replies.MouseFilter = MouseFilterEnum.Ignore;
        // The negative left pad of 12 matches the 12 px horizontal padding inside each ReplyRow's
        // box, so the reply numbers line up with the body text.
        column.AddChild(Ui.Pad(_replies, left: -12, top: 18));

        Resized += Layout;
        // Run once here because `Resized` may not fire before the first frame.
        Layout();
        Visible = false;
    }

    /// <summary>
    /// Returns a fixed 124×194 frame layered back to front: gradient backing, portrait texture,
    /// monogram fallback, then shading. `art` clips its children so a KeepAspectCovered texture
    /// cannot spill out of the frame.
    /// </summary>
    Control BuildPortrait()
    {
        var frame = new PanelContainer
        {
            CustomMinimumSize = new Vector2(124, 194),
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        frame.AddThemeStyleboxOverride("panel",
            Styles.Box(Palette.Bg2, 10, Palette.AccentDim, 1, 4, 4, 18, 0.65f));

        var art = new Control { MouseFilter = MouseFilterEnum.Ignore, ClipContents = true };
        frame.AddChild(art);

        var back = new Control { MouseFilter = MouseFilterEnum.Ignore };
        back.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        back.Draw += () =>
        {
            var s = back.Size;
            // Vertical gradient: the top two vertices use Bg3 and the bottom two Bg1.
            back.DrawPolygon([new Vector2(0, 0), new Vector2(s.X, 0), new Vector2(s.X, s.Y), new Vector2(0, s.Y)],
            [Palette.Bg3, Palette.Bg3, Palette.Bg1, Palette.Bg1]);
        };
        art.AddChild(back);

        _portrait = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _portrait.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        art.AddChild(_portrait);

        // No portrait resource → a monogram, so the block is never a missing-texture box.
        _monogram = Ui.Text("", Ui.TextStyle.Display, Palette.AccentDim, 56);
        _monogram.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _monogram.HorizontalAlignment = HorizontalAlignment.Center;
        _monogram.VerticalAlignment = VerticalAlignment.Center;
        art.AddChild(_monogram);

        // Bottom depth shade + a faint highlight around the edge.
        var sheen = new Control { MouseFilter = MouseFilterEnum.Ignore };
        sheen.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        sheen.Draw += () =>
        {
            var s = sheen.Size;
            Color clear = new(0, 0, 0, 0), dark = new(0, 0, 0, 0.5f);
            // Darkens only the lower third: transparent at 66% of the height, alpha 0.5 at the
            // bottom.
            sheen.DrawPolygon([new Vector2(0, s.Y * 0.66f), new Vector2(s.X, s.Y * 0.66f), new Vector2(s.X, s.Y), new Vector2(0, s.Y)],
                [clear, clear, dark, dark]);
            sheen.DrawStyleBox(Styles.Box(Colors.Transparent, 6, new Color(1, 1, 1, 0.12f), 1, 0, 0, 0, 0.45f),
                new Rect2(Vector2.Zero, s));
        };
        sheen.Resized += sheen.QueueRedraw;
        art.AddChild(sheen);
        return frame;
    }

    /// <summary>
    /// Sets the reading face and one size for the normal, italic and bold variants, so `[i]` and
    /// `[b]` runs keep the same size as plain text.
    /// </summary>
    static void ReadingFonts(RichTextLabel l, int size)
    {
        l.AddThemeFontOverride("normal_font", Fonts.Reading);
        l.AddThemeFontOverride("italics_font", Fonts.ReadingItalic);
        l.AddThemeFontOverride("bold_font", Fonts.ReadingBold);
        foreach (var key in new[] { "normal_font_size", "italics_font_size", "bold_font_size" })
            l.AddThemeFontSizeOverride(key, size);
    }

    /// <summary>
    /// Width is 960 capped to the viewport minus a 64 px margin: a 1280 px window gives 960, an 800
    /// px window gives 736. Equal top and bottom offsets of -120 pin the box's bottom 120 px above
    /// the screen edge, and it grows upward from there.
    /// </summary>
    void Layout()
    {
        var width = Math.Min(ContentWidth, Size.X - 64);
        _content.CustomMinimumSize = new Vector2(width, 0);
        _content.OffsetLeft = -width / 2;
        _content.OffsetRight = width / 2;
        _content.OffsetTop = -BottomGap;
        _content.OffsetBottom = -BottomGap;
        _scrim.QueueRedraw();
    }

    /// <summary>
    /// `top` is 120 px above the content's current top, clamped to the screen. For a 1080 px screen
    /// with content at y=800, top is 680 and the knee is 680 + 400×0.34 = 816: clear→0.66 alpha
    /// down to the knee, then 0.66→0.9 to the bottom edge.
    /// </summary>
    void DrawScrim()
    {
        var s = _scrim.Size;
        var top = Math.Clamp(_content.Position.Y - BottomGap, 0f, s.Y);
        var ink = new Color(0.015f, 0.016f, 0.024f, 1);
        Color clear = ink with { A = 0 }, mid = ink with { A = 0.66f }, deep = ink with { A = 0.9f };
        var knee = top + (s.Y - top) * 0.34f;
        _scrim.DrawPolygon([new Vector2(0, top), new Vector2(s.X, top), new Vector2(s.X, knee), new Vector2(0, knee)],
            [clear, clear, mid, mid]);
        _scrim.DrawPolygon([new Vector2(0, knee), new Vector2(s.X, knee), new Vector2(s.X, s.Y), new Vector2(0, s.Y)],
            [mid, mid, deep, deep]);
        // A lighter shade fading down from the top edge.
        var shade = ink with { A = 0.45f };
        // This band covers the top 96 px of the screen regardless of where the panel sits.
        _scrim.DrawPolygon([new Vector2(0, 0), new Vector2(s.X, 0), new Vector2(s.X, 96), new Vector2(0, 96)],
            [shade, shade, clear, clear]);
    }

    /// <summary>
    /// An ended message hides the panel. Otherwise the text is replaced before
    /// `GetTotalCharacterCount` is read, so the reveal length matches the new line, and any running
    /// reveal is killed before a new one starts.
    /// </summary>
    public void ShowStep(DialogMessage m)
    {
        if (m.Ended) { EndConversation(); return; }

        bool opening = !Visible;
        Visible = true;
        // An empty speaker name shows a dash, so the heading never collapses to zero height.
        _speaker.Text = m.SpeakerName.Length > 0 ? m.SpeakerName : "—";
        SetPortrait(m);

        _text.Text = Markup(m.Text);
        BuildReplies(m);
        _reveal?.Kill();
        // About 120 characters per second, kept between 0.15 and 1.5 s: 60 characters take 0.5 s,
        // 10 characters take 0.15 s, 300 characters take 1.5 s.
        var seconds = Math.Clamp(Math.Max(1, _text.GetTotalCharacterCount()) / 120.0, 0.15, 1.5);
        _text.VisibleRatio = 0;
        // Replies stay invisible but laid out during the reveal; `FinishReveal` fades them in.
        _replies.Modulate = _replies.Modulate with { A = 0 };
        _revealing = true;
        _reveal = CreateTween();
        _reveal.TweenProperty(_text, "visible_ratio", 1.0, seconds);
        // The callback runs when the tween ends naturally; a skip kills the tween first, so the
        // callback does not fire twice.
        _reveal.TweenCallback(Callable.From(FinishReveal));
        // The whole panel fades in only when it was hidden before this message; later lines swap
        // content without fading.
        if (opening)
        {
            Modulate = Modulate with { A = 0 };
            CreateTween().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic)
                .TweenProperty(this, "modulate:a", 1.0, 0.2);
        }
        _speakerId = m.Speaker;
    }

    /// <summary>
    /// Doing nothing when already hidden makes repeated end messages harmless.
    /// </summary>
    void EndConversation()
    {
        if (!Visible) return;
        _reveal?.Kill();
        _revealing = false;
        Visible = false;
        _speakerId = 0;
    }

    /// <summary>
    /// Guarded by `_revealing`, so a second call (tween callback, click, key) does not restart the
    /// reply fade. It snaps the text to fully visible and fades the replies in over 0.16 s.
    /// </summary>
    void FinishReveal()
    {
        if (!_revealing) return;
        _revealing = false;
        _reveal?.Kill();
        _text.VisibleRatio = 1;
        CreateTween().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic)
            .TweenProperty(_replies, "modulate:a", 1.0, 0.16);
    }

    void SetPortrait(DialogMessage m)
    {
        Texture2D art = null;
        // Looks the speaker id up among the session's objects; with no session, no object or an
        // empty portrait name, `art` stays null.
        var o = Session?.Objects.GetValueOrDefault(m.Speaker);
        if (o is { Portrait.Length: > 0 } && Session != null)
            art = PortraitTexture(Session, o.Portrait);
        _portrait.Texture = art;
        _monogram.Visible = art == null;
        var letter = NwnText.Strip(m.SpeakerName).Trim();
        // The monogram is the first character of the name after `NwnText.Strip`, upper-cased, or
        // "?" when nothing is left.
        _monogram.Text = letter.Length > 0 ? letter[..1].ToUpperInvariant() : "?";
    }

    /// <summary>
    /// Tries the name with suffixes h, l and m in that order and uses the first texture found;
    /// returns null when there is no content or no variant exists.
    /// </summary>
    static Texture2D PortraitTexture(ClientSession session, string resref)
    {
        // Crops the texture to its upper 100/128 (the lower part when the image is stored flipped).
        var content = session.Content;
        if (content == null) return null;
        foreach (var variant in new[] { "h", "l", "m" })
        {
            var tex = content.Textures.Get(resref + variant);
            if (tex == null) continue;
            var full = tex.Texture.GetSize();
            // Keeps 100/128 of the height: a 256 px texture shows 200 px, taken from y=0, or from
            // y=56 when `FlipV` is set.
            var view = full.Y * 100f / 128f;
            return new AtlasTexture { Atlas = tex.Texture, Region = new Rect2(0, tex.FlipV ? full.Y - view : 0, full.X, view) };
        }
        return null;
    }

    /// <summary>
    /// Rebuilds the rows from scratch; row n shows the number n (starting at 1) and reports the
    /// reply's own id when chosen.
    /// </summary>
    void BuildReplies(DialogMessage m)
    {
        foreach (var child in _replies.GetChildren(false))
        {
            // Detaching before `QueueFree` keeps old rows out of child indexes at once, so
            // `GetChildOrNull(i)` in `Choose` and `ReplyPosition` sees only the new rows.
            _replies.RemoveChild(child);
            child.QueueFree();
        }
        _indexes.Clear();
        var n = 1;
        foreach (var (id, raw) in m.Replies)
        {
            // Each row's callback captures its own copy of the id.
            var choice = id;
            _replies.AddChild(new ReplyRow(n, raw) { Chosen = () => Reply?.Invoke(choice) });
            _indexes.Add(choice);
            n++;
        }
    }

    /// <summary>
    /// Ignored while hidden, on key release, on auto-repeat, and while `ChatInput.Typing` is set,
    /// so typing digits or Enter in chat does not pick a reply.
    /// </summary>
    public override void _UnhandledInput(InputEvent e)
    {
        if (!Visible || e is not InputEventKey { Pressed: true, Echo: false }
            || ChatInput.Typing) return;
        var k = ((InputEventKey)e).PhysicalKeycode;
        // Physical keys mean the top-row digits and the keypad both work whatever the keyboard
        // layout.
        if (k is >= Key.Key1 and <= Key.Key9 or >= Key.Kp1 and <= Key.Kp9)
        {
            // 1 maps to index 0 and 9 to index 8; a digit past the last row is left unhandled.
            int i = k >= Key.Kp1 ? (int)k - (int)Key.Kp1 : (int)k - (int)Key.Key1;
            if (i < _indexes.Count) { Choose(i); GetViewport().SetInputAsHandled(); }
        }
        else if (k is Key.Space or Key.Enter or Key.KpEnter)
        {
            // The first press only skips the reveal; a later press picks the reply when it is the
            // only one. The key is consumed either way.
            if (_revealing) FinishReveal();
            else if (_indexes.Count == 1) Choose(0);
            GetViewport().SetInputAsHandled();
        }
        else if (k == Key.Escape && !Cutscene)
        {
            // Escape asks to leave the conversation by sending -1.
            Reply?.Invoke(-1);
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>Screen-space centre of a reply row, or null when there is no such row.</summary>
    public Vector2? ReplyPosition(int i)
    {
        // `i` is a row position, the same index the number keys use.
        var row = _replies.GetChildOrNull<Control>(i);
        return row?.GetGlobalRect().GetCenter();
    }

    /// <summary>
    /// Flashes the row, then sends the reply id stored for that position; callers check `i` against
    /// `_indexes.Count` first.
    /// </summary>
    void Choose(int i)
    {
        _replies.GetChildOrNull<ReplyRow>(i)?.Flash();
        Reply?.Invoke(_indexes[i]);
    }

    // ---------------- markup ---------------------------------------------

    /// <summary>
    /// Turns the [[action]], [[check]] and [[highlight]] spans into coloured BBCode runs; the
    /// text around them goes through the NWN colour-code conversion.
    /// </summary>
    internal static string Markup(string text)
    {
        // Copies text between spans through `Plain` and replaces each span with one coloured run.
        // For example, `Hi [[action]]waves[[/]] there` becomes Plain("Hi "), italic accent
        // "waves", Plain(" there").
        var plain = new StringBuilder();
        var last = 0;
        text = text.Trim();
        foreach (Match m in Spans.Matches(text))
        {
            plain.Append(Plain(text[last..m.Index]));
            var body = Escape(m.Groups[2].Value);
            // action → italic accent; check → danger; highlight → info.
            plain.Append(m.Groups[1].Value switch
            {
                "action" => $"[i][color={Palette.Hex(Palette.AccentBright)}]{body}[/color][/i]",
                "check" => $"[color={Palette.Hex(Palette.Danger)}]{body}[/color]",
                _ => $"[color={Palette.Hex(Palette.Info)}]{body}[/color]",
            });
            // Continues after the closing marker, or after the end of the text for an unclosed
            // span.
            last = m.Index + m.Length;
        }
        plain.Append(Plain(text[last..]));
        return plain.ToString();
    }

    /// <summary>
    /// A `[[/]]` left outside any span turns into the colour closer before the conversion.
    /// </summary>
    static string Plain(string s) => Escape(s.Replace("[[/]]", "</c>"));

    static string Escape(string s) => NwnText.ToBbcode(s);

    /// <summary>
    /// Removes the span markers but keeps their contents, so the Continue/End checks see only the
    /// words.
    /// </summary>
    static string StripMarkup(string text) => text.Replace("[[action]]", "")
        .Replace("[[check]]", "").Replace("[[highlight]]", "").Replace("[[/]]", "");

    internal enum ReplyKind { Normal, Continue, End }

    /// <summary>
    /// A reply carrying an intent word — `[persuade] Prove it.` — shows the word as a pill
    /// and never as literal text.
    /// </summary>
    internal static (ReplyKind Kind, string Tag, string Body) ParseReply(string raw)
    {
        // The Continue and End checks compare the lower-cased text with markers and NWN codes
        // removed, so `[[action]][Continue][[/]]` still counts as Continue.
        var bare = NwnText.Strip(StripMarkup(raw)).Trim().ToLowerInvariant();
        if (bare is "[continue]" or "continue" or "[continue...]" or "[continue.]" or "...")
            return (ReplyKind.Continue, null, "Continue");
        if (bare is "[end dialog]" or "[end dialogue]" or "[end conversation]" or "[leave]" or "[end]" or "[done]")
            return (ReplyKind.End, null, "End conversation");
        var m = LeadingTag.Match(raw);
        // A tag is used only when text follows it; a reply that is nothing but `[tag]` is shown
        // whole as its body. The body keeps its original markup for `Markup`.
        return m.Success && m.Length < raw.Length
            ? (ReplyKind.Normal, m.Groups["tag"].Value.Trim(), raw[m.Length..])
            : (ReplyKind.Normal, null, raw);
    }

    /// <summary>
    /// Matching uses substrings and the first group that hits wins: social checks first, then
    /// ability or magic words, then hostile words, else the secondary text colour. For example,
    /// "Spellcraft" contains "spell" and gets Magic.
    /// </summary>
    static Color TagColor(string tag)
    {
        var t = tag.ToLowerInvariant();
        bool Contains(params string[] words) => words.Any(t.Contains);
        return Contains("persuade", "bluff", "lie", "intimidate", "appraise", "lore", "taunt", "perform",
                "diplomacy", "sense motive", "seduce", "flirt", "bribe", "gold") ? Palette.Accent
            : Contains("strength", "dexterity", "constitution", "intelligence", "wisdom", "charisma", "spell", "magic", "arcane", "divine")
                ? Palette.Magic
            : Contains("attack", "threat", "kill", "fight", "hostile", "draw") ? Palette.Danger
            : Palette.TextSecondary;
    }

    /// <summary>A reply option: number chip, optional pill and text. Click flashes gold,
    /// then sends.</summary>
    partial class ReplyRow : PanelContainer
    {
        /// <summary>
        /// The row keeps only the number and raw text until `_Ready`, where it is parsed and built;
        /// ParseReply runs only after the row has been added to the tree.
        /// </summary>
        readonly int _number;
        readonly string _raw;
        public Action Chosen;
        bool _hover;

        public ReplyRow(int number, string raw)
        {
            _number = number;
            _raw = raw;
        }

        Label _num;
        RichTextLabel _label;
        ReplyKind _kind;
        float _glow;
        Tween _glowTween;

        public override void _Ready()
        {
            MouseFilter = MouseFilterEnum.Stop;
            MouseDefaultCursorShape = CursorShape.PointingHand;
            var (kind, tag, body) = ParseReply(_raw);
            _kind = kind;
            AddThemeStyleboxOverride("panel", Styles.Box(Colors.Transparent, 6,
                padX: 12, padY: kind == ReplyKind.Normal ? 5 : 7));
            var row = Ui.HBox(12);
            row.MouseFilter = MouseFilterEnum.Ignore;
            AddChild(row);
            _num = Ui.Text(_number.ToString(), Ui.TextStyle.Strong, Palette.AccentDim, 14);
            _num.CustomMinimumSize = new Vector2(16, 0);
            _num.HorizontalAlignment = HorizontalAlignment.Right;
            _num.SizeFlagsVertical = SizeFlags.ShrinkBegin;
            row.AddChild(Ui.Pad(_num, top: kind == ReplyKind.Normal ? 4 : 0));

            // The pill shows the tag upper-cased, tinted with its `TagColor` at 13% fill and 50%
            // border.
            if (tag != null)
            {
                var color = TagColor(tag);
                var pill = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore,
                    SizeFlagsVertical = SizeFlags.ShrinkBegin };
                pill.AddThemeStyleboxOverride("panel", Styles.Box(color with { A = 0.13f }, 4, color with { A = 0.5f }, 1, 7, 2));
                var l = Ui.Text(tag.ToUpperInvariant(), Ui.TextStyle.Caption, color.Lightened(0.2f), 11);
                l.AddThemeFontOverride("font", Fonts.UiBold);
                pill.AddChild(l);
                row.AddChild(Ui.Pad(pill, top: 5));
            }

            _label = new RichTextLabel
            {
                BbcodeEnabled = true, FitContent = true, ScrollActive = false,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill,
            };
            _label.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.6f));
            _label.AddThemeConstantOverride("shadow_offset_y", 1);
            row.AddChild(_label);
            // Spoken replies go through the same markup and reading face as the body text.
            if (kind == ReplyKind.Normal)
            {
                ReadingFonts(_label, ReplySize);
                _label.Text = Markup(body);
            }
            else
            {
                // Continue/End read in the UI face: they're commands, not dialogue.
                _label.AddThemeFontOverride("normal_font", Fonts.UiBold);
                _label.AddThemeFontSizeOverride("normal_font_size", 12);
                _label.Text = kind == ReplyKind.Continue ? "C O N T I N U E    ›" : "E N D   C O N V E R S A T I O N";
            }
            // Sets the resting colours once before any hover event has fired.
            Recolor();
            MouseEntered += () => { _hover = true; Recolor(); };
            MouseExited += () => { _hover = false; Recolor(); };
        }

        /// <summary>The number and the text brighten under the pointer; Continue and End rest dimmer
        /// than a spoken reply.</summary>
        void Recolor()
        {
            _num.AddThemeColorOverride("font_color", _hover ? Palette.AccentBright : Palette.AccentDim);
            _label.AddThemeColorOverride("default_color", _hover ? Palette.AccentBright
                : _kind == ReplyKind.Normal ? Palette.Text : Palette.TextSecondary);
        }

        /// <summary>
        /// Raises `_glow` above 1 so `_Draw` paints at full strength; the row is redrawn to show
        /// it.
        /// </summary>
        public void Flash()
        {
            _glowTween?.Kill();
            _glow = 1.5f;
            QueueRedraw();
        }

        // Gold glow fading out towards the right, plus an accent bar on the left edge.
        public override void _Draw()
        {
            // With no glow nothing is drawn, so a row that has never flashed stays transparent.
            if (_glow <= 0.001f)
                return;
            var a = Math.Min(1f, _glow);
            var s = Size;
            Color warm = new(0.83f, 0.65f, 0.34f, 0.26f * a), clear = warm with { A = 0 };
            // The warm fill runs from the left edge to 80% of the width, fading to clear; the
            // accent bar is 2 px wide, inset 3 px at the top and bottom.
            DrawPolygon([new Vector2(0, 0), new Vector2(s.X * 0.8f, 0), new Vector2(s.X * 0.8f, s.Y), new Vector2(0, s.Y)],
                [warm, clear, clear, warm]);
            DrawRect(new Rect2(0, 3, 2, s.Y - 6), Palette.Accent with { A = a });
        }

        /// <summary>
        /// Clicking flashes before sending, then `AcceptEvent` stops the click from reaching the
        /// game below.
        /// </summary>
        public override void _GuiInput(InputEvent e)
        {
            if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
            {
                Flash();
                Chosen?.Invoke();
                AcceptEvent();
            }
        }
    }
}
