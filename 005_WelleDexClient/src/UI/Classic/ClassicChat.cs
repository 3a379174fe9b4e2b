/*
 * Shows incoming chat and game feedback as a bottom-left log of one or two panes, each line tagged
 * with a Kind that decides its pane and whether it is shown. Session chat goes through OnChat and
 * local feedback through OnFeedback; both pick a Kind and build BBCode, then call Add. Add appends
 * to the whole history (_all) and to the matching Pane's RichTextLabel. Changing settings (split,
 * hidden kinds, line counts) clears both panes and replays _all through Refill. Each pane's
 * DragBar resizes it and opens a radial menu that toggles kinds and the split, saving them to
 * Settings.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Godot;
using WelleDex.Client.Preferences;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.Views;
using WelleDex.Game;
using WelleDex.Net;
using WelleDex.Net.Nwn;

namespace WelleDex.Client.UI.Classic;

// The bottom-left log.  In split mode a second pane sits beside the first, and each line goes to
// one of them by kind.
public partial class ClassicChat : Control
{
    /// <summary>
    /// Kind names are stored as strings in the ChatExcluded preference, so renaming a member
    /// orphans saved exclusions.
    /// </summary>
    public enum Kind
    {
        Talk = 0,
        Shouts = 1,
        Server = 2,
        Party = 3,
        Dice = 4,
        Dialog = 5,
        Combat = 6,
        Dm = 7,
    }

    // One line in the history.  Re-added whenever the panes are refilled.
    private sealed record Line(Kind Kind, string Bbcode, Texture2D Portrait);

    /// <summary>
    /// Must be set before the node enters the tree, since _Ready reads its chat history and session
    /// at once.
    /// </summary>
    public ClassicContext Ctx;
    private Pane _primary, _secondary;
    private Vector2 _view;
    /// <summary>
    /// Screen y of the panes' bottom edge as given to Place; also bounds how many lines fit in
    /// SetLines.
    /// </summary>
    private float _bottom;

    private static readonly Color FeedbackDefault = new("e8d080");

    // Lines that read as an attack belong to the combat kind.
    private static readonly Regex Attack = new(
        @"( attacks | damages |\*hit\*|\*miss\*|\*critical hit\*|\*parried\*)",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches the start of a roll readout such as "(12 + 3 = 15", which Classify files under Dice.
    /// </summary>
    private static readonly Regex Roll = new(
        @"\(\d+ [+-] \d+ = \d+", RegexOptions.Compiled);

    // Every message arrives already a string, so the actor is read back from its first words.
    private static readonly Regex Actor = new(
        @"^(.+?)(?= attacks | damages | : | killed )", RegexOptions.Compiled);
    /// <summary>
    /// Splits damage lists such as "3 Physical 2 Fire" into amount and type name; the name keys the
    /// damage colour table.
    /// </summary>
    private static readonly Regex DamagePart = new(
        @"(\d+) ([A-Za-z]+)", RegexOptions.Compiled);

    const float DragHeight = 12f;
    const float Width = 720;
    /// <summary>
    /// Built lazily on first damage line, because the game content may not be loaded when the chat
    /// is created.
    /// </summary>
    private Dictionary<string, Color> _damageColors;

    const float BarWidth = 16;

    // The history is kept whole.  A kind switched off is only left out of the view, so switching
    // the kind back on brings its lines back with them.
    private readonly List<Line> _all = new();

    // Portrait crops, by portrait resref.
    private readonly Dictionary<string, Texture2D> _portraits = new();

    private static InterfaceSettings Prefs => Settings.Current.Interface;

    /// <summary>
    /// The chat fills the whole view, so it ignores the mouse and lets clicks reach the world; only
    /// the drag bars catch input.
    /// </summary>
    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;

        _secondary = new Pane
        {
            Chat = this, Secondary = true, Lines = Prefs.ChatSecondaryLines,
        };
        _primary = new Pane { Chat = this, Lines = Prefs.ChatLines };
        AddChild(_secondary);
        AddChild(_primary);

        // The history, then whatever arrives from here on.  The panes exist, so Add places each
        // line where it belongs; switching the split on later refills from _all.
        foreach (var (msg, text, color) in Ctx.Chat.Recent)
            if (msg is not null) OnChat(msg);
            else OnFeedback(text, color);

        // Handlers are removed when the node leaves the tree so the longer-lived session and chat
        // log stop calling a freed control.
        Ctx.Session.ChatReceived += OnChat;
        Ctx.Chat.FeedbackAdded += OnFeedback;
        TreeExiting += () =>
        {
            Ctx.Session.ChatReceived -= OnChat;
            Ctx.Chat.FeedbackAdded -= OnFeedback;
        };
    }

    // Stands on the ring, bottom edge at the given height.
    public void Place(Vector2 view, float bottom)
    {
        _view = view;
        _bottom = bottom;
        Position = Vector2.Zero;
        Size = view;
        Layout();
    }

    // Combined gives the whole width to one pane; split halves it between the two.
    private void Layout()
    {
        // At most 720 wide and leaving 100 pixels of the view free; e.g. a 1280-wide view gives
        // 720, a 700-wide view gives 600.
        float width = Math.Min(Width, _view.X - 100);
        _secondary.Visible = Prefs.ChatSplit;
        if (!Prefs.ChatSplit) { _primary.Place(_bottom, 0, width); return; }

        // Floor keeps the split on a whole pixel and the secondary takes the remainder: a width of
        // 701 gives 350 and 351.
        float half = (float)System.Math.Floor(width / 2);
        _primary.Place(_bottom, 0, half);
        _secondary.Place(_bottom, half, width - half);
    }

    // Resizing grows the pane upwards from its bottom.  Never taller than the screen above the
    // ring allows; at zero lines only the drag bar is left.
    private void SetLines(Pane pane, int lines)
    {
        // Reserves 120 pixels above and counts 16.25-pixel lines below that; e.g. bottom 600 gives
        // (480 / 16.25) = 29 lines, and never fewer than zero.
        int fits = Math.Max(0, (int)((_bottom - 120) / 16.25f));
        lines = Math.Clamp(lines, 0, fits);
        if (lines == pane.Lines) return;
        pane.Lines = lines;
        Layout();
    }

    // The drag bar of one pane, in global coordinates.
    public Rect2 BarRect(bool secondary = false)
    {
        var pane = secondary ? _secondary : _primary;
        return new(pane.GlobalPosition, new Vector2(pane.Size.X, DragHeight));
    }

    // Settings changed, so take the line counts again and lay the lines out anew.
    public void Refresh()
    {
        // Line counts come back from preferences before the refill, whose Layout places the panes
        // at their new heights.
        _primary.Lines = Prefs.ChatLines;
        _secondary.Lines = Prefs.ChatSecondaryLines;
        Refill();
    }

    /// <summary>
    /// Persists both panes' counts together; called when a drag ends, not on every motion step.
    /// </summary>
    private void SaveLines()
    {
        Settings.Update(s =>
        {
            s.Interface.ChatLines = _primary.Lines;
            s.Interface.ChatSecondaryLines = _secondary.Lines;
        });
    }

    private static bool Shown(Kind k) => !Prefs.ChatExcluded.Contains(k.ToString());

    /// <summary>
    /// Only with the split on do Server, Dice and Combat lines go to the secondary pane; otherwise
    /// everything shares the primary.
    /// </summary>
    private Pane PaneFor(Kind k)
    {
        bool secondary = Prefs.ChatSplit && k is Kind.Server or Kind.Dice or Kind.Combat;
        return secondary ? _secondary : _primary;
    }

    /// <summary>
    /// The history is capped: the 601st line triggers dropping the oldest 100, leaving 501. A
    /// hidden kind is still recorded so it can reappear later.
    /// </summary>
    private void Add(Kind kind, string bbcode, Texture2D portrait)
    {
        _all.Add(new Line(kind, bbcode, portrait));
        if (_all.Count > 600) _all.RemoveRange(0, 100);
        if (Shown(kind)) PaneFor(kind).Add(bbcode, portrait);
    }

    /// <summary>
    /// Rebuilds both panes from history under the current filter and split, then lays out again
    /// because the split may have changed which pane is visible.
    /// </summary>
    private void Refill()
    {
        _primary.Clear();
        _secondary.Clear();
        foreach (var line in _all)
            if (Shown(line.Kind)) PaneFor(line.Kind).Add(line.Bbcode, line.Portrait);
        Layout();
    }

    private void OnChat(ChatMessage m)
    {
        // Classification works on the stripped text, while the shown BBCode is built from the
        // original with its markup.
        string plain = NwnText.Strip(m.Text);
        Kind kind = m.Channel switch
        {
            ChatChannel.Shout => Kind.Shouts,
            ChatChannel.Party => Kind.Party,
            ChatChannel.Dialog => Kind.Dialog,
            ChatChannel.Dm => Kind.Dm,
            ChatChannel.Server => m.SpeakerName.Length == 0 ? Classify(plain) : Kind.Server,
            _ => Kind.Talk,
        };
        Color color = ClassicChatStyle.Of(m.Channel);
        // Shouts put spaces around the colon; other channels use a plain ": " after the escaped
        // speaker name.
        string name = m.SpeakerName.Length > 0
            ? $"[color={Hex(ClassicChatStyle.Name)}]{Escape(NwnText.Strip(m.SpeakerName))}{(m.Channel == ChatChannel.Shout ? " : " : ": ")}[/color]"
            : "";

        // Unnamed dice and combat lines get the coloured combat layout and no portrait, skipping
        // the channel tag and name.
        if (name.Length == 0 && kind is Kind.Dice or Kind.Combat)
        {
            Add(kind, CombatBbcode(plain), null);
            return;
        }

        string bbcode = name + NwnText.ToBbcode(ClassicChatStyle.Tag(m.Channel) + m.Text, Hex(color));
        // Server and DM lines never get a portrait; any other channel looks one up for the speaker
        // object.
        bool noPortrait = m.Channel is ChatChannel.Server or ChatChannel.Dm;
        Add(kind, bbcode, noPortrait ? null : Portrait(m.Speaker));
    }

    // The actor in its own colour, the damage parts each in the colour of their damage type.
    private string CombatBbcode(string text)
    {
        // Every piece is escaped so text from the game can never open a BBCode tag of its own.
        string Span(Color c, string t) => $"[color={Hex(c)}]{Escape(t)}[/color]";

        var sb = new StringBuilder();
        int start = 0;
        var actor = Actor.Match(text);
        // A "Someone" actor is not split out and stays in the rest of the text in the ordinary
        // colour.
        if (actor.Success && actor.Value != "Someone")
        {
            // The player's own character is recognised by display name only; with nothing
            // controlled the comparison fails and the other-actor colour is used.
            bool self = Ctx.Session.Controlled?.DisplayName == actor.Value;
            sb.Append(Span(self ? ClassicChatStyle.CombatSelf : ClassicChatStyle.CombatOther, actor.Value));
            start = actor.Length;
        }

        string rest = text.Substring(start);
        int open = rest.LastIndexOf('(');
        // Damage colouring needs a damage line ending in a bracketed list, e.g. "Goblin damages
        // Bob: 5 (3 Physical 2 Fire)": "Goblin" is the actor and "3 Physical 2 Fire" the parts.
        if (rest.Contains(" damages ") && open >= 0 && rest.EndsWith(')'))
        {
            var colors = _damageColors ??= DamageColors();
            sb.Append(Span(ClassicChatStyle.Combat, rest.Substring(0, open + 1)));
            // Takes the text between the last "(" and the closing ")", excluding both.
            string parts = rest.Substring(open + 1, rest.Length - 1 - (open + 1));
            int at = 0;
            foreach (Match part in DamagePart.Matches(parts))
            {
                // The gap before each match, such as the space between "3 Physical" and "2 Fire",
                // keeps the plain combat colour.
                sb.Append(Span(ClassicChatStyle.Combat, parts.Substring(at, part.Index - at)));
                // Damage type names the table does not know fall back to the plain combat colour;
                // the lookup ignores case.
                sb.Append(Span(colors.GetValueOrDefault(part.Groups[2].Value, ClassicChatStyle.Combat), part.Value));
                at = part.Index + part.Length;
            }
            // Whatever follows the last match, then the closing bracket dropped by the substring
            // above.
            sb.Append(Span(ClassicChatStyle.Combat, parts.Substring(at) + ")"));
        }
        else
        {
            // Saves are checked before skill checks, so a line containing both " Save" and "vs.
            // DC" gets the save colour.
            Color color = rest.Contains(" Save") || rest.Contains("Saving Throw") ? ClassicChatStyle.Save
                : rest.Contains("vs. DC") ? ClassicChatStyle.SkillCheck
                : ClassicChatStyle.Combat;
            sb.Append(Span(color, rest));
        }
        return sb.ToString();
    }

    // Damage type names as the feedback prints them, with the colour the game gives each.
    private Dictionary<string, Color> DamageColors()
    {
        // Case-insensitive keys, so the feedback's capitalisation of a type name need not match
        // the table's.
        var colors = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);
        var resources = Ctx.Session.Content?.Resources;
        // With no content loaded the empty table is still cached, so every damage part keeps the
        // plain combat colour from then on.
        if (resources is null) return colors;

        var table = resources.TwoDA("damagetypegroups");
        for (int row = 0; row < table.RowCount; row++)
        {
            // A missing strref column reads as -1 and is cast to uint before the lookup; the
            // "<CUSTOM0>" placeholder is removed so only the type name remains.
            string name = resources.TlkString((uint)table.GetInt(row, "FeedbackStrref", -1))
                .Replace("<CUSTOM0>", "").Trim();
            // A row without a usable name falls back to its Label column.
            if (name.Length == 0) name = table.Get(row, "Label");
            // Missing colour columns default to 255, 102 and 1, scaled into the 0 to 1 range.
            colors[name] = new Color(
                table.GetInt(row, "ColorR", 255) / 255f,
                table.GetInt(row, "ColorG", 102) / 255f,
                table.GetInt(row, "ColorB", 1) / 255f,
                1f);
        }
        return colors;
    }

    private void OnFeedback(string text, string color)
    {
        // A colour equal to the feedback default, or one that fails to parse and so yields that
        // default, is shown in the server colour; any other colour is kept.
        Color tint = Color.FromString(color, FeedbackDefault).IsEqualApprox(FeedbackDefault)
            ? ClassicChatStyle.Server
            : Color.FromString(color, ClassicChatStyle.Server);
        Kind kind = Classify(NwnText.Strip(text));
        Add(kind,
            kind is Kind.Dice or Kind.Combat
                ? CombatBbcode(NwnText.Strip(text))
                : NwnText.ToBbcode(text, Hex(tint)),
            null);
    }

    /// <summary>
    /// Order matters: an attack wording wins over a roll readout, so attack lines that include
    /// their roll still count as Combat.
    /// </summary>
    public static Kind Classify(string text)
    {
        if (Attack.IsMatch(text)) return Kind.Combat;
        if (Roll.IsMatch(text)) return Kind.Dice;
        return ChatLog.IsCombatLine(text) ? Kind.Combat : Kind.Server;
    }

    // The top of the speaker's smallest portrait, cropped to the cell's proportions.
    private Texture2D Portrait(uint speaker)
    {
        // Returns null when the speaker object, its portrait resref or the content is missing, so
        // such lines just have no portrait.
        var obj = Ctx.Session.Objects.GetValueOrDefault(speaker);
        var content = Ctx.Session.Content;
        if (obj is null || string.IsNullOrEmpty(obj.Portrait) || content is null) return null;
        // Results are cached per resref, including a null result, so a portrait with no texture is
        // looked up only once.
        if (_portraits.TryGetValue(obj.Portrait, out var cached)) return cached;

        Texture2D texture = null;
        // Tries the smallest size first and stops at the first that exists.
        foreach (string size in new[] { "t", "s", "m" })
        {
            var entry = content.Textures.Get(obj.Portrait + size);
            if (entry is null) continue;
            Vector2 full = entry.Texture.GetSize();
            // Keeps the top 25/32 of the image to match the 16 by 25 cell; a 32-pixel-tall texture
            // gives a 25-pixel region.
            float height = full.Y * 25f / 32f;
            texture = new AtlasTexture
            {
                Atlas = entry.Texture,
                Region = new Rect2(0, entry.FlipV ? full.Y - height : 0, full.X, height),
            };
            break;
        }
        return _portraits[obj.Portrait] = texture;
    }

    /// <summary>
    /// Writes the colour as #rrggbb without alpha, the form BBCode colour tags take here.
    /// </summary>
    private static string Hex(Color c) => "#" + c.ToHtml(false);

    /// <summary>
    /// "[lb]" is RichTextLabel's escape for a literal left bracket.
    /// </summary>
    private static string Escape(string s) => s.Replace("[", "[lb]");

    /// <summary>
    /// Yields an empty label when no content is loaded.
    /// </summary>
    private string Tlk(uint strref) => Ctx.Session.Content?.Resources.TlkString(strref) ?? "";

    private void OpenMenu(Vector2 at)
    {
        Ctx.Interaction.OpenMenu?.Invoke(
            RadialMenu.Icon(new RadialEntry { Label = Tlk(2392) }, "ir_chat"), at, Menu);
    }

    /// <summary>
    /// Built anew each time it opens, so labels and icons reflect the current split and filter
    /// state.
    /// </summary>
    private List<RadialEntry> Menu()
    {
        bool split = Prefs.ChatSplit;
        // The first number in each pair is the entry's slot in the fixed ring; slot 7 opens a
        // sub-ring using slots 0, 2 and 4.
        return RadialMenu.FixedRing(new (int, RadialEntry)[]
        {
            (0, RadialMenu.Icon(new RadialEntry { Label = Tlk(split ? 1406u : 1405u), Act = ToggleSplit },
                split ? "ir_chatcombine" : "ir_chatsplit")),
            (1, KindEntry(Kind.Party, 1399, 1400, "ir_partychat")),
            (2, KindEntry(Kind.Server, 1397, 1398, "ir_servermsg")),
            (3, KindEntry(Kind.Dm, 67572, 67573, "ir_dmchat")),
            (4, KindEntry(Kind.Talk, 67574, 67575, "ir_chat")),
            (5, KindEntry(Kind.Combat, 1407, 1408, "ir_cmbtinfo")),
            (6, KindEntry(Kind.Shouts, 1394, 1395, "ir_shouts")),
            (7, RadialMenu.Icon(new RadialEntry
            {
                Label = Tlk(201),
                Open = () => RadialMenu.FixedRing(new (int, RadialEntry)[]
                {
                    (0, KindEntry(Kind.Dialog, 1403, 1404, "ir_dialog")),
                    (2, KindEntry(Kind.Dice, 1401, 1402, "ir_dice")),
                    (4, RadialMenu.Icon(new RadialEntry
                    {
                        Label = Tlk(1396),
                        Act = () => Ctx.Input.OpenPlayerList?.Invoke(),
                    }, "ir_lstplay")),
                }),
            }, "ir_chatmenu")),
        });
    }

    // One kind's show/hide entry, labelled with what choosing it will do.
    private RadialEntry KindEntry(Kind kind, uint include, uint exclude, string icon)
    {
        bool shown = Shown(kind);
        return RadialMenu.Icon(new RadialEntry
        {
            Label = Tlk(shown ? exclude : include),
            Act = () => SetShown(kind, !shown),
        }, icon);
    }

    private void SetShown(Kind kind, bool shown)
    {
        Settings.Update(s =>
        {
            // Removing before adding keeps the exclusion list free of duplicates whichever way the
            // toggle goes.
            s.Interface.ChatExcluded.Remove(kind.ToString());
            if (!shown) s.Interface.ChatExcluded.Add(kind.ToString());
        });
        Refill();
    }

    private void ToggleSplit()
    {
        Settings.Update(s => s.Interface.ChatSplit = !s.Interface.ChatSplit);
        // After turning the split on, the secondary's saved count is clamped to what currently
        // fits before the panes are laid out.
        if (Prefs.ChatSplit) SetLines(_secondary, _secondary.Lines);
        Refill();
    }

    private sealed partial class Pane : Control
    {
        public ClassicChat Chat;
        public bool Secondary;
        /// <summary>
        /// Starts at 4 but ClassicChat overwrites it from preferences before the pane is ready.
        /// </summary>
        public int Lines = 4;

        private RichTextLabel _log;
        private ClassicScrollBar _bar;
        private DragBar _drag;
        private bool _highResolution;
        /// <summary>
        /// Number of paragraphs in the label, kept in step with _portraits so index i refers to the
        /// same line in both.
        /// </summary>
        private int _count;

        // The portrait cell's height.  A line with a portrait starts with an invisible image this
        // tall, so the next line's text moves down instead of the portrait covering it.
        private const int PortraitPitch = 35;
        private int _spacer;

        // One per visible line, in step with the label's paragraphs.
        private readonly List<Texture2D> _portraits = new();
        /// <summary>
        /// An empty 1 by 1 image, stretched to the spacer height when a line has a portrait.
        /// </summary>
        private readonly ImageTexture Spacer =
            ImageTexture.CreateFromImage(Image.CreateEmpty(1, 1, false, Image.Format.Rgba8));

        private static readonly Color Frame = new(0.3882353f, 0.39607844f, 0.3882353f, 1f);
        private static readonly Color Backing = new(0f, 0f, 0f, 0.3f);

        private float TextLeft => Secondary ? 25 : 30;
        /// <summary>
        /// The drag bar plus 16.25 pixels per line; 4 lines give 12 + 65 = 77, and zero lines leave
        /// only the 12-pixel bar.
        /// </summary>
        public float Height => DragHeight + Lines * 16.25f;

        /// <summary>
        /// Runs after ClassicChat has set Chat, which it needs for the font and assets.
        /// </summary>
        public override void _Ready()
        {
            MouseFilter = MouseFilterEnum.Ignore;
            _highResolution = Settings.Current.Interface.HighResolutionFont;

            Font font = ClassicChatStyle.Font(Chat.Ctx.Assets);
            _log = new RichTextLabel
            {
                BbcodeEnabled = true,
                ScrollActive = true,
                ScrollFollowing = true,
                MouseFilter = MouseFilterEnum.Pass,
                SelectionEnabled = false,
                FocusMode = FocusModeEnum.None,
            };
            _log.AddThemeFontOverride("normal_font", font);
            _log.AddThemeFontOverride("bold_font", font);
            _log.AddThemeFontSizeOverride("normal_font_size", ClassicChatStyle.Size);
            _log.AddThemeFontSizeOverride("bold_font_size", ClassicChatStyle.Size);
            // Line separation is chosen so one line plus the gap equals the style's line pitch.
            int separation = (int)MathF.Round(ClassicChatStyle.LinePitch - font.GetHeight(ClassicChatStyle.Size));
            _log.AddThemeConstantOverride("line_separation", separation);
            // Sized so the first text line plus the spacer reaches the portrait pitch; e.g. a
            // 12-pixel ascent and separation 3 give 35 - 12 - 3 = 20. It is never below 1.
            _spacer = Math.Max(1, PortraitPitch - (int)MathF.Round(font.GetAscent(ClassicChatStyle.Size)) - separation);
            _log.AddThemeColorOverride("default_color", ClassicChatStyle.Server);

            ClassicText text = ClassicChatStyle.Text(Chat.Ctx.Assets);
            _log.Sellarenl = text.Sellarenl;
            _log.AddThemeConstantOverride("outline_size", 2);
            _log.AddThemeColorOverride("font_outline_color",
                new Color(text.OutlineBrightness, text.OutlineBrightness, text.OutlineBrightness, text.OutlineAlpha));
            _log.AddThemeStyleboxOverride("normal", new StyleBoxEmpty());
            _log.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
            AddChild(_log);

            // The label's own bar stays invisible and drives the drawn one.
            VScrollBar own = _log.GetVScrollBar();
            // Kept only as the scrolling model: invisible and ignoring the mouse, with its changes
            // mirrored onto the drawn bar.
            own.Modulate = Colors.Transparent;
            own.MouseFilter = MouseFilterEnum.Ignore;
            own.Changed += SyncBar;
            own.ValueChanged += _ => SyncBar();

            _bar = new ClassicScrollBar
            {
                Assets = Chat.Ctx.Assets,
                Step = ClassicChatStyle.LinePitch,
                Scrolled = o => own.Value = o,
            };
            AddChild(_bar);

            _drag = new DragBar { Pane = this };
            AddChild(_drag);
        }

        /// <summary>
        /// Also redraws the pane, because portrait positions depend on the scroll offset.
        /// </summary>
        private void SyncBar()
        {
            VScrollBar own = _log.GetVScrollBar();
            _bar.Total = (float)own.MaxValue;
            _bar.Page = (float)own.Page;
            _bar.Offset = (float)own.Value;
            _bar.QueueRedraw();
            QueueRedraw();
        }

        public void Place(float bottom, float x, float w)
        {
            Size = new Vector2(w, Height);
            // Anchored at the bottom, so extra lines grow the pane upwards.
            Position = new Vector2(x, bottom - Height);
            _drag.Position = Vector2.Zero;
            _drag.Size = new Vector2(w, DragHeight);

            // The high-resolution font sits 3 pixels higher and the other one 3 lower, shifting
            // where the text starts under the drag bar.
            float nudge = _highResolution ? -3 : 3;
            _log.Position = new Vector2(TextLeft, DragHeight + nudge);
            // The label leaves room for the portrait column on the left and the 16-pixel scroll
            // bar plus a 6-pixel margin on the right.
            _log.Size = new Vector2(w - TextLeft - BarWidth - 6, Math.Max(0f, Height - DragHeight - nudge));
            // At zero lines the label and bar are hidden and only the drag bar remains.
            _log.Visible = _bar.Visible = Lines > 0;

            _bar.Position = new Vector2(w - BarWidth - 1, DragHeight);
            _bar.Size = new Vector2(BarWidth, Height - DragHeight);
            SyncBar();
        }

        public void Add(string bbcode, Texture2D portrait)
        {
            // Once past 300 paragraphs the oldest is dropped with its portrait slot, so the pane
            // holds at most 301 lines.
            if (_count > 300)
            {
                _log.RemoveParagraph(0);
                _portraits.RemoveAt(0);
                _count--;
            }
            // Adds a break only between paragraphs, so the first line does not start with an empty
            // one.
            if (_count > 0) _log.Newline();
            // The spacer only reserves height; the portrait itself is drawn in _Draw beside the
            // paragraph.
            if (portrait is not null)
                _log.AddImage(Spacer, 1, _spacer, inlineAlign: InlineAlignment.BaselineTo);
            _log.AppendText(bbcode);
            // Null is stored too, so the list stays aligned with the paragraphs.
            _portraits.Add(portrait);
            _count++;
            QueueRedraw();
        }

        public void Clear()
        {
            _log.Clear();
            _portraits.Clear();
            _count = 0;
            QueueRedraw();
        }

        public override void _Draw()
        {
            // Nothing below the drag bar is drawn when the pane has no lines.
            if (Size.Y <= DragHeight) return;
            DrawRect(new Rect2(0, DragHeight, Size.X, Size.Y - DragHeight), Backing);

            // Each portrait beside the paragraph it starts, while that one is wholly in view.
            float scroll = (float)_log.GetVScrollBar().Value;
            for (int i = 0; i < _portraits.Count; i++)
            {
                Texture2D portrait = _portraits[i];
                if (portrait is null) continue;
                // Converts the paragraph's offset in the label into pane coordinates by adding the
                // label's top and removing the scroll.
                float y = _log.Position.Y + _log.GetParagraphOffset(i) - scroll;
                // Portraits whose top would cover the drag bar, or whose 27-pixel frame would pass
                // the pane's bottom, are skipped rather than clipped.
                if (y < DragHeight || y + 27 > Size.Y) continue;
                DrawRect(new Rect2(6.5f, y + 0.5f, 17, 26), Frame, false, 1);
                DrawTextureRect(portrait, new Rect2(7, y + 1, 16, 25), false);
            }
        }

        // The tab above the pane: drag it to resize, right-click it for the chat menu.
        private sealed partial class DragBar : Control
        {
            public Pane Pane;
            private bool _dragging;
            private float _grabY;
            private int _grabLines;

            private static readonly Color Rim = new(0.21568628f, 0.22352941f, 0.23137255f, 1f);
            private static readonly Color Bottom = new(0.18039216f, 0.18431373f, 0.1882353f, 1f);
            private static readonly Color Brass = new(0.9372549f, 0.8117647f, 0.5803922f, 1f);
            private static readonly Color BrassDark = new(0.5764706f, 0.4627451f, 0.21568628f, 1f);

            public override void _Ready()
            {
                MouseFilter = MouseFilterEnum.Stop;
                MouseDefaultCursorShape = CursorShape.Vsize;
            }

            /// <summary>
            /// Draws the tab as a black plate with cut top corners, outlined in the rim colour,
            /// with a brass arrow centred near its top.
            /// </summary>
            public override void _Draw()
            {
                float w = Size.X;
                float h = Size.Y;
                DrawColoredPolygon(new[]
                {
                    new Vector2(8, 1), new Vector2(w - 8, 1), new Vector2(w - 1, 4.5f),
                    new Vector2(w - 1, h - 1), new Vector2(1, h - 1), new Vector2(1, 4.5f),
                }, Colors.Black);
                DrawPolyline(new[]
                {
                    new Vector2(0.5f, h - 1), new Vector2(0.5f, 4.5f), new Vector2(7.5f, 0.5f),
                    new Vector2(w - 7.5f, 0.5f), new Vector2(w - 0.5f, 4.5f), new Vector2(w - 0.5f, h - 1),
                }, Rim);
                DrawLine(new Vector2(0, h - 0.5f), new Vector2(w, h - 0.5f), Bottom);

                var tip = new Vector2(MathF.Round(Size.X / 2), 2);
                DrawColoredPolygon(new[]
                {
                    tip + new Vector2(0, 0), tip + new Vector2(5, 7), tip + new Vector2(-5, 7),
                }, Brass);
                DrawLine(tip + new Vector2(-5, 7), tip + new Vector2(5, 7), BrassDark, 2);
            }

            public override void _GuiInput(InputEvent e)
            {
                if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left } press)
                {
                    // A release only saves when a drag was in progress, so stray releases do not
                    // write settings.
                    if (!press.Pressed && _dragging) Pane.Chat.SaveLines();
                    _dragging = press.Pressed;
                    // The grab point and starting count are recorded on press and release alike;
                    // only a press leaves dragging on.
                    _grabY = press.GlobalPosition.Y;
                    _grabLines = Pane.Lines;
                    AcceptEvent();
                }
                else if (e is InputEventMouseButton { ButtonIndex: MouseButton.Right } menu)
                {
                    if (menu.Pressed) Pane.Chat.OpenMenu(menu.GlobalPosition);
                    AcceptEvent();
                }
                else if (e is InputEventMouseMotion motion && _dragging)
                {
                    // Moving up adds lines: every 16.25 pixels above the grab point is one more
                    // line, e.g. 40 pixels up rounds 2.46 to 2; SetLines clamps the result to what
                    // fits.
                    Pane.Chat.SetLines(Pane,
                        _grabLines + (int)MathF.Round((_grabY - motion.GlobalPosition.Y) / 16.25f));
                    AcceptEvent();
                }
            }
        }
    }
}
