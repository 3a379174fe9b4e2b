/*
 * Lists the characters the server offers and lets the player pick one to play. When the session
 * raises CharacterListReceived, Show stages the list: in server mode each entry comes straight
 * from the message, otherwise ReadLocalVault parses .bic files from the local folders using the
 * session's content resources. BuildCards rebuilds one focusable card per hero, and focus or
 * clicks route to Select, which fills the detail column. Play sends a CharacterChoiceMessage
 * naming the file in server mode or carrying its bytes in local mode, then hides the panel and
 * unblocks player input. _heroes and _cards share indices, and _selected indexes both; Session
 * must be set before _Ready, which subscribes to its event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.FrontEnd;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.Views;
using WelleDex.Net;
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using System.IO;
namespace WelleDex.Client.UI;

/// <summary>
/// "Choose your hero": the character rail, the selected character open beside it, and
/// Play.
/// </summary> 
public partial class CharacterSelectPanel : Control
{
    /// <summary>
    /// Must be non-null before the node enters the tree: _Ready subscribes to its
    /// CharacterListReceived event, and Show, Play and the portrait helpers all read it.
    /// </summary>
    public ClientSession Session;
    /// <summary>When set, the next character list is staged but not shown; the flag then
    /// clears.</summary>
    public bool Suppressed;
    /// <summary>Which vault the server offered: its own, or the player's local one.</summary>
    VaultMode _mode;
    /// <summary>
    /// The first folder read in local mode; a folder that does not exist is filtered out by
    /// Directory.Exists rather than raising an error.
    /// </summary>
    public string LocalVault = "";
    /// <summary>Further vault folders read alongside <see cref="LocalVault"/> at show time;
    /// missing folders are skipped and duplicates are read once.</summary>
    public readonly List<string> ExtraVaults = [];
    /// <summary>
    /// Parallel to _cards: hero c is shown by card c, and BuildCards rebuilds the cards each time
    /// Show refills this list.
    /// </summary>
    readonly List<Hero> _heroes = [];
    readonly List<PanelContainer> _cards = [];
    /// <summary>
    /// -1 means nothing is chosen, and Play returns early in that case; Select only ever stores an
    /// index that is within range.
    /// </summary>
    int _selected = -1;

    /// <summary>
    /// Only sets fields; the controls are built later in _Ready, once the node is added to the
    /// tree.
    /// </summary>
    public static CharacterSelectPanel Create(ClientSession session, string localVault) =>
        new() { Session = session, LocalVault = localVault, Visible = false };

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Stop keeps clicks from reaching anything beneath this full-rect panel.
        MouseFilter = MouseFilterEnum.Stop;
        Theme = GameTheme.Theme;
        AddChild(new ColorRect { Color = new Color("07080b"), AnchorRight = 1, AnchorBottom = 1, MouseFilter = MouseFilterEnum.Ignore });
        AddChild(new Atmosphere { Smoke = 1f, LeftShade = 0.5f, Vignette = 0.8f, Embers = 0.8f });

        // The list, on the left.
        var page = new VBoxContainer
        {
            AnchorBottom = 1,
            OffsetLeft = 88, OffsetRight = 558, OffsetTop = 64, OffsetBottom = -104
        };
        page.AddThemeConstantOverride("separation", 8);
        AddChild(page);

        // Filled by Show with the session's module name in upper case.
        _kicker = Ui.Text("", Ui.TextStyle.Caption, Palette.Accent, 13);
        _kicker.AddThemeFontOverride("font", new FontVariation { BaseFont = Fonts.UiBold, SpacingGlyph = 3 });
        _kicker.ClipText = true;
        page.AddChild(_kicker);
        page.AddChild(Ui.Text("Choose your hero", Ui.TextStyle.Display, new Color("f4dca6"), 44));
        _count = Ui.Text("", Ui.TextStyle.Secondary, Palette.TextSecondary, 14);
        page.AddChild(_count);
        page.AddChild(new Control { CustomMinimumSize = new Vector2(0, 8) });
        page.AddChild(new Divider { Color = Palette.Accent with { A = 0.6f }, Fade = Divider.FadeMode.End, CustomMinimumSize = new Vector2(0, 1) });
        page.AddChild(new Control { CustomMinimumSize = new Vector2(0, 8) });

        var scroll = new ScrollContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _list = Ui.VBox(8);
        _list.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        var wrap = Ui.Pad(_list, 0, 0, 12, 0); // room for the scrollbar
        wrap.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        scroll.AddChild(wrap);
        page.AddChild(scroll);

        // Shown by Show only when the list is empty.
        _empty = Ui.Text("No characters yet. Create one to begin.", Ui.TextStyle.Secondary, Palette.TextMuted);
        _empty.Visible = false;
        page.AddChild(_empty);

        // The selected character, open beside the list.
        _detail = new HBoxContainer
        {
            AnchorLeft = 0.4f, AnchorRight = 1, AnchorBottom = 1,
            OffsetRight = -88, OffsetTop = 96, OffsetBottom = -120
        };
        _detail.AddThemeConstantOverride("separation", 32);
        AddChild(_detail);

        var frame = new PanelContainer
        {
            CustomMinimumSize = new Vector2(300, 470),
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
            ClipContents = true
        };
        frame.AddThemeStyleboxOverride("panel", Styles.Box(Palette.Bg0, 10, Palette.Accent with { A = 0.55f }, 1, 0, -1, 30, 0.6f));
        _noPortrait = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        _noPortrait.AddChild(Icons.Rect("character", 96, Palette.TextMuted with { A = 0.35f }));
        frame.AddChild(_noPortrait);
        _portrait = new TextureRect { ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered };
        frame.AddChild(_portrait);
        _detail.AddChild(frame);

        var text = Ui.VBox(8);
        text.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _detail.AddChild(text);
        _level = Ui.Text("", Ui.TextStyle.Caption, Palette.Accent, 13);
        _level.AddThemeFontOverride("font", new FontVariation { BaseFont = Fonts.UiBold, SpacingGlyph = 2 });
        text.AddChild(_level);
        _name = Ui.Text("", Ui.TextStyle.Display, Palette.Text, 46);
        _name.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        text.AddChild(_name);
        _classes = Ui.Text("", Ui.TextStyle.Title, Palette.AccentBright, 20);
        _classes.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        text.AddChild(_classes);
        _line = Ui.Text("", Ui.TextStyle.Secondary);
        _line.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        text.AddChild(_line);
        text.AddChild(new Control { CustomMinimumSize = new Vector2(0, 10) });
        _stats = Ui.HBox(8);
        text.AddChild(_stats);
        text.AddChild(new Control { CustomMinimumSize = new Vector2(0, 10) });
        _description = new RichTextLabel
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            ScrollActive = true,
            BbcodeEnabled = false,
            FocusMode = FocusModeEnum.None
        };
        _description.AddThemeFontOverride("normal_font", Fonts.Reading);
        _description.AddThemeFontSizeOverride("normal_font_size", 18);
        _description.AddThemeColorOverride("default_color", Palette.TextSecondary);
        _description.AddThemeConstantOverride("line_separation", 4);
        text.AddChild(_description);

        // Footer: navigation, key hints, new character and play.
        var foot = Ui.HBox(12);
        foot.AnchorTop = foot.AnchorBottom = 1; foot.AnchorRight = 1;
        foot.OffsetLeft = 88; foot.OffsetRight = -88; foot.OffsetTop = -84; foot.OffsetBottom = -36;
        AddChild(foot);
        // The callbacks are invoked with ?., so a button whose action was never assigned does
        // nothing.
        var mainMenu = Ui.Ghost("Main Menu", () => ExitToMenu?.Invoke());
        mainMenu.Icon = Icons.Get("exit", 32);
        foot.AddChild(mainMenu);
        var options = Ui.Ghost("Options", () => OpenOptions?.Invoke());
        options.Icon = Icons.Get("options", 32);
        foot.AddChild(options);
        foot.AddChild(Ui.Spacer());
        foot.AddChild(FrontEndUi.KeyHints(("↑ ↓", "Choose"), ("Enter", "Play")));
        foot.AddChild(new Control { CustomMinimumSize = new Vector2(16, 0) });
        // Hides the panel before raising the event; the button is shown only when the last list
        // message had AllowNew set.
        _new = Ui.Button("New Character", () => { Visible = false; NewCharacterRequested?.Invoke(); });
        _new.CustomMinimumSize = new Vector2(180, 48);
        _new.Visible = false;
        foot.AddChild(_new);
        _play = Ui.Primary("Play", Play);
        _play.CustomMinimumSize = new Vector2(200, 48);
        _play.AddThemeFontSizeOverride("font_size", 17);
        // Stays disabled until a list with at least one hero arrives and Select enables it.
        _play.Disabled = true;
        foot.AddChild(_play);

        // From here on, every list message rebuilds the panel, even while it is hidden.
        Session.CharacterListReceived += Show;
    }

    public Action NewCharacterRequested, ExitToMenu, OpenOptions;

    /// <summary>Shows the panel again with the list it last had.</summary>
    public void Reopen()
    {
        // Cards, selection and detail are not rebuilt, so whatever Show or Select last set
        // remains.
        Visible = true;
        PlayerInput.Blocked = true; // the frame is local; the server must not hear a move
    }

    void Show(CharacterListMessage m)
    {
        // The mode is stored because Play later needs it to decide what to send.
        _mode = m.Mode;
        _new.Visible = m.AllowNew;
        _heroes.Clear();
        // Server entries carry only the CharacterEntry, so Race, Gender and the other Hero fields
        // keep their defaults and Abilities stays null.
        if (m.Mode == VaultMode.Server)
            _heroes.AddRange(from c in m.Characters select new Hero { Entry = c });
        else
            _heroes.AddRange(ReadLocalVault());
        _kicker.Text = NwnText.Strip(Session.ModuleName).ToUpperInvariant();
        // For example, local mode with one hero gives "Local vault  ·  1 character".
        _count.Text = $"{(m.Mode == VaultMode.Server ? "Server vault" : "Local vault")}  ·  {_heroes.Count} {(_heroes.Count == 1 ? "character" : "characters")}";
        BuildCards();
        _empty.Visible = _heroes.Count == 0;
        _detail.Visible = _heroes.Count > 0;
        _play.Disabled = _heroes.Count == 0;
        // Runs after BuildCards so the first card exists and can be given the selected style.
        if (_heroes.Count > 0) Select(0);
        // The list and detail are already rebuilt at this point, so a suppressed list is ready for
        // Reopen; clearing the flag holds back only this one list.
        if (Suppressed) { Suppressed = false; return; }
        Visible = true;
        PlayerInput.Blocked = true; // menus own the cursor; the world must not grab it again
        FrontEndUi.Reveal(_detail, 16, 0, 0.3);
        // Focus waits until the frame after the panel is shown.
        Callable.From(() =>
        {
            // Grabbing a card's focus fires FocusEntered, which calls Select with the same index;
            // when the list is empty, focus goes to New Character if it is shown.
            if (_cards.Count > 0) _cards[Math.Max(0, _selected)].GrabFocus();
            else if (_new.Visible) _new.GrabFocus();
        }).CallDeferred();
    }

    void BuildCards()
    {
        // Removes the previous cards so a new list never adds to an old one; the styles below are
        // fetched once and shared by every card.
        FrontEndUi.Clear(_list);
        _cards.Clear();
        var (normal, hover, _) = FrontEndUi.CardStyles(10);
        for (int c = 0; c < _heroes.Count; c++)
        {
            // Copied so each lambda captures its own index rather than the shared loop variable.
            int index = c;
            var h = _heroes[c];
            var card = new PanelContainer { FocusMode = FocusModeEnum.All, MouseDefaultCursorShape = CursorShape.PointingHand };
            card.AddThemeStyleboxOverride("panel", normal);
            var row = Ui.HBox(12);
            // The card's children ignore the mouse so hover and clicks land on the card itself.
            row.MouseFilter = MouseFilterEnum.Ignore;
            card.AddChild(row);

            var port = new PanelContainer { CustomMinimumSize = new Vector2(46, 64), ClipContents = true, MouseFilter = MouseFilterEnum.Ignore };
            port.AddThemeStyleboxOverride("panel", Styles.Box(Palette.Bg0, 6, Palette.LineStrong, 1, 0, -1, 0, 0.45f));
            // The thumbnail tries the "m" suffix first, then "l"; if neither exists, the icon
            // fallback is used.
            var image = Portrait(h.Entry.Portrait, "m", "l");
            if (image == null)
            {
                var fallback = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
                fallback.AddChild(Icons.Rect("character", 22, Palette.TextMuted with { A = 0.5f }));
                port.AddChild(fallback);
            }
            else
                port.AddChild(new TextureRect { Texture = image, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered, MouseFilter = MouseFilterEnum.Ignore });
            row.AddChild(port);

            var text = Ui.VBox(2);
            text.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            text.Alignment = BoxContainer.AlignmentMode.Center;
            text.MouseFilter = MouseFilterEnum.Ignore;
            // An empty name shows as "Unnamed", the same rule Select uses for the detail column.
            var name = Ui.Text(h.Entry.Name.Length > 0 ? h.Entry.Name : "Unnamed", Ui.TextStyle.Strong, Palette.Text, 17);
            name.ClipText = true;
            text.AddChild(name);
            // Empty parts are dropped, so a server-mode hero with no race shows only its classes,
            // with no leading separator.
            var line = Ui.Text(string.Join("  ·  ", new[] { h.Race, h.Entry.Classes }.Where(x => x.Length > 0)), Ui.TextStyle.Small);
            line.ClipText = true;
            text.AddChild(line);
            row.AddChild(text);

            // Level badge.
            var lv = new PanelContainer { SizeFlagsVertical = SizeFlags.ShrinkCenter, CustomMinimumSize = new Vector2(40, 40), MouseFilter = MouseFilterEnum.Ignore };
            lv.AddThemeStyleboxOverride("panel", Styles.Box(new Color(0, 0, 0, 0.35f), 20, Palette.Accent with { A = 0.5f }, 1, 4, 4));
            var lvl = Ui.Text(h.Entry.Level.ToString(), Ui.TextStyle.Number, Palette.AccentBright);
            lvl.HorizontalAlignment = HorizontalAlignment.Center;
            lvl.VerticalAlignment = VerticalAlignment.Center;
            lv.AddChild(lvl);
            lv.TooltipText = $"Level {h.Entry.Level}";
            row.AddChild(lv);

            // The hover style is not applied to the selected card, so its highlight is not
            // overwritten when the mouse passes over it.
            card.MouseEntered += () => { if (_selected != index) card.AddThemeStyleboxOverride("panel", hover); };
            card.MouseExited += () => { if (_selected != index) card.AddThemeStyleboxOverride("panel", normal); };
            // Keyboard navigation and clicks (through GrabFocus) both select by way of focus, so
            // there is a single path into Select.
            card.FocusEntered += () => Select(index);
            card.GuiInput += e =>
            {
                // A single left click selects the card; a double click selects it and plays at
                // once.
                if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left && mb.Pressed)
                {
                    card.GrabFocus();
                    if (mb.DoubleClick) Play();
                }
                else if (e.IsActionPressed("ui_accept"))
                {
                    // AcceptEvent stops the key from going on to _UnhandledInput, which would
                    // otherwise call Play a second time for the same Enter.
                    Play();
                    card.AcceptEvent();
                }
            };
            _list.AddChild(card);
            _cards.Add(card);
        }
    }

    /// <summary>
    /// Heroes read from the local vault fill every field; heroes from a server list set only Entry.
    /// </summary>
    sealed class Hero
    {
        public required CharacterEntry Entry;
        public string Race = "", Gender = "", Alignment = "", Deity = "", Description = "";
        /// <summary>
        /// Null for server heroes, which makes Select skip the stat tiles; otherwise it holds six
        /// values in Str, Dex, Con, Int, Wis, Cha order.
        /// </summary>
        public int[] Abilities;
        public int Experience;
    }

    /// <summary>Reads the local vaults' character files for display; play sends the
    /// file's bytes.</summary>
    List<Hero> ReadLocalVault()
    {
        var heroes = new List<Hero>();
        var content = Session.Content;
        // Without loaded content there are no lookup tables, so the list is left empty.
        if (content == null) return heroes;
        ResMan rm = content.Resources;
        // The three tables are loaded once and looked up by the row ids stored in each file.
        TwoDA classes = rm.TwoDA("classes"), races = rm.TwoDA("racialtypes"), genders = rm.TwoDA("gender");
        // LocalVault is read first, then ExtraVaults in their list order; duplicate folders are
        // compared without regard to case, and files inside each folder are sorted by path the
        // same way.
        foreach (string dir in new[] { LocalVault }.Concat(ExtraVaults).Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
        foreach (string file in Directory.EnumerateFiles(dir, "*.bic").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            // A file that throws IOException or InvalidDataException is skipped, and the rest are
            // still listed; any other exception propagates.
            try
            {
                GffStruct bic = Gff.Read(File.ReadAllBytes(file));
                TalkTable tlk = rm.Talk;
                // Each ClassList element becomes a pair of (class row, levels taken in that
                // class).
                var chosen = bic.GetList("ClassList").Select(c => ((int)c.GetInt("Class"), (int)c.GetInt("ClassLevel"))).ToList();
                int race = (int)bic.GetInt("Race"), gender = (int)bic.GetInt("Gender");
                // Level is the sum of the class levels, so pairs with 3 and 2 levels give level 5
                // and a line like "Fighter 3 / Wizard 2". Gender uses the table's NAME string when
                // it is positive, otherwise 1 shows as Female and any other value as Male. The
                // name is trimmed so a missing last name leaves no trailing space.
                heroes.Add(new Hero
                {
                    Entry = new CharacterEntry
                    {
                        File = file,
                        Name = NwnText.Strip((bic.GetLocString("FirstName").Resolve(tlk) + " " + bic.GetLocString("LastName").Resolve(tlk)).Trim()),
                        Classes = string.Join(" / ", chosen.Select(c => $"{rm.TlkString((uint)classes.GetInt(c.Item1, "Name"))} {c.Item2}")),
                        Level = chosen.Sum(c => c.Item2),
                        Portrait = ShownPortrait(bic.GetString("Portrait"), gender)
                    },
                    Race = rm.TlkString((uint)races.GetInt(race, "Name")),
                    Gender = genders.GetInt(gender, "NAME") is var gn && gn > 0 ? rm.TlkString((uint)gn) : gender == 1 ? "Female" : "Male",
                    Alignment = Alignment((int)bic.GetInt("LawfulChaotic"), (int)bic.GetInt("GoodEvil")),
                    Deity = NwnText.Strip(bic.GetString("Deity")),
                    Description = NwnText.Strip(bic.GetLocString("Description").Resolve(tlk)).Trim(),
                    Abilities = new[] { "Str", "Dex", "Con", "Int", "Wis", "Cha" }.Select(a => (int)bic.GetInt(a)).ToArray(),
                    Experience = (int)bic.GetInt("Experience")
                });
            }
            catch (Exception e) when (e is IOException or InvalidDataException) { }
        }
        return heroes;
    }

    static string Alignment(int lawChaos, int goodEvil)
    {
        // Thresholds are inclusive: 70 or more is Lawful (or Good), 30 or less is Chaotic (or
        // Evil). So (85, 50) gives "Lawful Neutral", (50, 50) gives "True Neutral", and (20, 10)
        // gives "Chaotic Evil".
        string law = lawChaos >= 70 ? "Lawful" : lawChaos <= 30 ? "Chaotic" : "Neutral";
        string good = goodEvil >= 70 ? "Good" : goodEvil <= 30 ? "Evil" : "Neutral";
        return law == "Neutral" && good == "Neutral" ? "True Neutral" : $"{law} {good}";
    }

    /// <summary>The portrait to show for this file: its own when a texture exists for it,
    /// otherwise the default portrait for the character's gender.</summary>
    string ShownPortrait(string resref, int gender)
    {
        // The file's own resref is kept when a texture exists for any of the three size suffixes;
        // otherwise the choice is made by gender, where 1 selects the first name and anything else
        // the second.
        if (resref.Length > 0 && Session.Content is { } c && new[] { "m", "l", "h" }.Any(size => c.Textures.Get(resref + size) != null)) return resref;
        return gender == 1 ? "po_hu_f_99_" : "po_hu_m_99_";
    }

    Texture2D Portrait(string resref, params string[] sizes)
    {
        var content = Session.Content;
        // Returns null when no content is loaded, when the resref is empty, or when none of the
        // sizes is found; sizes are tried in the order given, and the first hit wins.
        if (content == null || resref.Length == 0) return null;
        foreach (string s in sizes)
            if (content.Textures.Get(resref + s) is { } e)
            {
                // Crop to the portrait's box; flipped textures are copied out upright.
                Vector2 size = e.Texture.GetSize();
                float height = size.Y * 100f / 128f; // the 100-pixel panel's box in its 128 cell
                // For a texture 256 high, height is 200: an upright texture uses rows 0 to 200,
                // while a flipped one starts at row 56, because the box sits at the bottom of an
                // upside-down texture.
                var region = new AtlasTexture { Atlas = e.Texture, Region = new Rect2(0, e.FlipV ? size.Y - height : 0, size.X, height) };
                if (!e.FlipV) return region;
                Image image = region.GetImage();
                // If the pixels cannot be read, the flipped region is returned as it is.
                if (image == null) return region;
                // FlipY needs uncompressed pixel data, so the image is decompressed first.
                if (image.IsCompressed()) image.Decompress();
                image.FlipY();
                return ImageTexture.CreateFromImage(image);
            }
        return null;
    }

    void Select(int i)
    {
        // Out-of-range indices are ignored; changed records whether the index is new, so the
        // portrait fades in only on a real change.
        if (i < 0 || i >= _heroes.Count) return;
        bool changed = _selected != i;
        _selected = i;
        var (normal, _, selected) = FrontEndUi.CardStyles(10);
        // Every card is restyled, which also clears any hover style left on the previously
        // selected card.
        for (int c = 0; c < _cards.Count; c++) _cards[c].AddThemeStyleboxOverride("panel", c == i ? selected : normal);
        var h = _heroes[i];
        _name.Text = h.Entry.Name.Length > 0 ? h.Entry.Name : "Unnamed";
        _classes.Text = h.Entry.Classes;
        // For example, level 5 with 12500 experience shows "LEVEL 5  ·  12,500 XP", grouped by the
        // current culture; zero experience leaves the XP part off.
        _level.Text = $"LEVEL {h.Entry.Level}" + (h.Experience > 0 ? $"  ·  {h.Experience:N0} XP" : "");
        // Gender and race are trimmed together so a missing one leaves no stray space, and empty
        // parts are dropped along with their separators.
        _line.Text = string.Join("  ·  ", new[] { (h.Gender + " " + h.Race).Trim(), h.Alignment, h.Deity }.Where(x => x.Length > 0));
        _description.Text = h.Description;
        FrontEndUi.Clear(_stats);
        if (h.Abilities is { } a)
            for (int k = 0; k < 6; k++) _stats.AddChild(StatTile(new[] { "STR", "DEX", "CON", "INT", "WIS", "CHA" }[k], a[k]));
        // The detail portrait prefers the "h" size, then "l", then "m"; the placeholder icon is
        // shown only when none is found.
        _portrait.Texture = Portrait(h.Entry.Portrait, "h", "l", "m");
        _noPortrait.Visible = _portrait.Texture == null;
        _play.Disabled = false;
        if (changed) FrontEndUi.FadeIn(_portrait, 0.25);
    }

    static Control StatTile(string name, int value)
    {
        var tile = new PanelContainer { CustomMinimumSize = new Vector2(64, 0) };
        tile.AddThemeStyleboxOverride("panel", Styles.Box(new Color(0, 0, 0, 0.35f), 6, Palette.LineStrong, 1, 8, 6));
        var col = Ui.VBox();
        var n = Ui.Text(name, Ui.TextStyle.Caption, Palette.TextMuted);
        n.HorizontalAlignment = HorizontalAlignment.Center;
        col.AddChild(n);
        var v = Ui.Text(value.ToString(), Ui.TextStyle.Number, Palette.Text, 22);
        v.HorizontalAlignment = HorizontalAlignment.Center;
        col.AddChild(v);
        // Math.Floor rounds odd values below 10 down rather than toward zero: 15 gives +2, 10
        // gives +0, 9 gives -1, and 8 gives -1.
        int mod = (int)Math.Floor((value - 10) / 2.0);
        var m = Ui.Text(mod >= 0 ? $"+{mod}" : mod.ToString(), Ui.TextStyle.Caption, mod > 0 ? Palette.Success : mod < 0 ? Palette.Danger : Palette.TextMuted);
        m.HorizontalAlignment = HorizontalAlignment.Center;
        col.AddChild(m);
        tile.AddChild(col);
        return tile;
    }

    Control _noPortrait;
    TextureRect _portrait;
    HBoxContainer _stats;
    VBoxContainer _list;
    Label _kicker, _count, _name, _line, _classes, _level, _empty;
    RichTextLabel _description;
    Button _play, _new;
    Control _detail;

    public void Play()
    {
        // Returns early when nothing is selected, so Enter or a stray click on an empty list sends
        // nothing.
        if (_selected < 0 || _selected >= _heroes.Count) return;
        var entry = _heroes[_selected].Entry;
        // Server mode sends only the file name; local mode reads the whole file when Play runs, so
        // the bytes sent are the file as it is now, not as it was when listed.
        Session.Send(_mode == VaultMode.Server
            ? new CharacterChoiceMessage { File = entry.File }.Write()
            : new CharacterChoiceMessage { Bic = File.ReadAllBytes(entry.File) }.Write(), true);
        Visible = false;
        PlayerInput.Blocked = false;
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Only the first press of a key counts, not auto-repeats, and only while the panel is
        // visible.
        if (!Visible || e is not InputEventKey { Pressed: true, Echo: false } k) return;
        // The key is marked handled so no other node acts on the same Enter.
        if (k.Keycode is Key.Enter or Key.KpEnter) { Play(); GetViewport().SetInputAsHandled(); }
    }
}
