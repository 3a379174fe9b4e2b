/*
 * Builds a two-pane module picker: a scrollable list of cards grouped by module group on the left,
 * and a detail pane with cover art, title, info chips, a description and a Play button on the
 * right. _Ready lays out the controls, loads the module list, builds one card per module, selects
 * the first, then starts DescribeAll without awaiting it. DescribeAll fills in module details and
 * then thumbnail art in the background, updating each card and re-running Select for the selected
 * module as results arrive. The _cards list links each module to its widgets so that Select,
 * Filter and DescribeAll can find them, and Play is raised from the button, a double-click or the
 * accept action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI.FrontEnd;

public partial class ModuleBrowser : VBoxContainer
{
    /// <summary>
    /// Must be set before the node enters the tree, because _Ready reads Paths.Paths to find
    /// modules.
    /// </summary>
    public required GamePathsHolder Paths;

    /// <summary>Fires with the module to play.</summary>
    public System.Action<FrontEndContent.ModuleInfo> Play;

    /// <summary>
    /// Kept in the order FindModules returns; BuildCards adds a group header each time Group
    /// changes, so modules of one group need to be adjacent to share a header.
    /// </summary>
    private readonly List<FrontEndContent.ModuleInfo> _modules = [];
    /// <summary>
    /// One entry per module, in the same order as _modules. A lookup with FirstOrDefault that
    /// misses yields a default tuple with null widgets, which is why DescribeAll checks Title and
    /// Thumb for null.
    /// </summary>
    private readonly List<(FrontEndContent.ModuleInfo Info, PanelContainer Card, TextureRect Thumb, Label Title, Label Sub)> _cards = [];
    /// <summary>
    /// Cover art keyed by module path, ignoring case, and filled only by the second pass of
    /// DescribeAll; until then Select gets a null texture here.
    /// </summary>
    private readonly Dictionary<string, Texture2D> _art = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Null until the first Select, which happens only when at least one module exists.
    /// </summary>
    private FrontEndContent.ModuleInfo _selected;
    private VBoxContainer _list;
    private Control _hero;
    private TextureRect _heroImage;
    private Label _title;
    private Label _description;
    private HBoxContainer _chips;
    private Button _play;
    private LineEdit _filter;

    public override void _Ready()
    {
        AddThemeConstantOverride("separation", 16);
        SizeFlagsVertical = SizeFlags.ExpandFill;

        var heading = Ui.HBox(16);
        var headingText = FrontEndUi.Header("New game", "Choose an adventure", "Modules from your modules folder and the official campaign");
        headingText.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        heading.AddChild(headingText);
        _filter = new LineEdit
        {
            PlaceholderText = "Search modules",
            CustomMinimumSize = new Vector2(240, 36),
            SizeFlagsVertical = SizeFlags.ShrinkEnd,
            ClearButtonEnabled = true,
        };
        _filter.RightIcon = Icons.Get("search", 18);
        _filter.TextChanged += _ => Filter();
        heading.AddChild(_filter);
        AddChild(heading);

        var body = Ui.HBox(24);
        body.SizeFlagsVertical = SizeFlags.ExpandFill;
        AddChild(body);

        var scroll = new ScrollContainer
        {
            CustomMinimumSize = new Vector2(330, 0),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsStretchRatio = 0.85f,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        _list = Ui.VBox(8);
        _list.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        var listInset = Ui.Pad(_list, 0, 0, 10, 0);
        listInset.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        scroll.AddChild(listInset);
        body.AddChild(scroll);

        var detail = Ui.VBox(12);
        detail.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        detail.SizeFlagsStretchRatio = 1.15f;
        body.AddChild(detail);

        var heroFrame = new PanelContainer { CustomMinimumSize = new Vector2(0, 250), ClipContents = true };
        heroFrame.AddThemeStyleboxOverride("panel", Styles.Box(Palette.Bg0, 10, Palette.LineStrong, 1, 0, -1, 0, 0.45f));
        _hero = FrontEndUi.CoverImage(null, 0.9f);
        heroFrame.AddChild(_hero);
        // CoverImage must contain a child named Image; that TextureRect is where Select and
        // DescribeAll put the hero art.
        _heroImage = _hero.GetNode<TextureRect>("Image");
        var heroText = Ui.VBox(4);
        // Both top and bottom anchors at 1 with offsets of -86 and -16 give a 70-pixel band ending
        // 16 pixels above the bottom of the hero, inset 20 pixels on each side.
        heroText.AnchorTop = 1;
        heroText.AnchorBottom = 1;
        heroText.AnchorRight = 1;
        heroText.OffsetLeft = 20;
        heroText.OffsetRight = -20;
        heroText.OffsetTop = -86;
        heroText.OffsetBottom = -16;
        heroText.Alignment = BoxContainer.AlignmentMode.End;
        // Lets mouse input pass through the text overlay to the image beneath.
        heroText.MouseFilter = MouseFilterEnum.Ignore;
        _hero.AddChild(heroText);
        _title = Ui.Text("", Ui.TextStyle.Heading, Palette.Text, 30);
        _title.ClipText = true;
        _title.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.8f));
        _title.AddThemeConstantOverride("shadow_outline_size", 6);
        heroText.AddChild(_title);
        _chips = Ui.HBox(6);
        heroText.AddChild(_chips);
        detail.AddChild(heroFrame);

        var descScroll = new ScrollContainer
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        _description = Ui.Text("", Ui.TextStyle.Reading, Palette.TextSecondary, 18);
        _description.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _description.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        var descInset = Ui.Pad(_description, 2, 0, 12, 0);
        descInset.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        descScroll.AddChild(descInset);
        detail.AddChild(descScroll);

        var actions = Ui.HBox(8);
        actions.Alignment = BoxContainer.AlignmentMode.End;
        detail.AddChild(actions);
        _play = Ui.Primary("Play", () =>
        {
            // With no modules nothing is ever selected, so the button does nothing.
            if (_selected is not null)
                Play?.Invoke(_selected);
        });
        _play.CustomMinimumSize = new Vector2(200, 46);
        _play.AddThemeFontSizeOverride("font_size", 17);
        _play.FocusMode = FocusModeEnum.All;
        actions.AddChild(_play);

        foreach (var module in FrontEndContent.FindModules(Paths.Paths))
            _modules.Add(module);
        BuildCards();

        // Select is never called in this case, so this message stays in the description.
        if (_modules.Count == 0)
            _description.Text = "No modules found. Put modules (.mod files or module folders) in your Neverwinter Nights modules folder.";
        // Not awaited: _Ready returns while details and art keep loading, and errors inside
        // DescribeAll are not observed here.
        DescribeAll();
    }

    private void BuildCards()
    {
        // Starting from null means the first module gets a header unless its own Group is null.
        string group = null;
        var (normal, hover, selected) = FrontEndUi.CardStyles(8);
        foreach (var module in _modules)
        {
            if (module.Group != group)
            {
                group = module.Group;
                // The first header gets a spacer of zero height; later headers get 8 pixels of
                // gap.
                var spacer = new Control { CustomMinimumSize = new Vector2(0, _list.GetChildCount() == 0 ? 0 : 8) };
                _list.AddChild(spacer);
                _list.AddChild(Ui.Section(group));
            }

            var card = new PanelContainer
            {
                MouseFilter = MouseFilterEnum.Stop,
                MouseDefaultCursorShape = CursorShape.PointingHand,
                FocusMode = FocusModeEnum.All,
            };
            card.AddThemeStyleboxOverride("panel", normal);
            var cardRow = Ui.HBox(12);
            // Child controls ignore the mouse so hover and clicks reach the card's own handlers.
            cardRow.MouseFilter = MouseFilterEnum.Ignore;
            card.AddChild(cardRow);
            var thumb = new PanelContainer { CustomMinimumSize = new Vector2(104, 60), ClipContents = true, MouseFilter = MouseFilterEnum.Ignore };
            thumb.AddThemeStyleboxOverride("panel", Styles.Box(Palette.Bg0, 6, Palette.Line, 1, 0, -1, 0, 0.45f));
            var art = new TextureRect { ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered, MouseFilter = MouseFilterEnum.Ignore };
            // The icon placeholder is added before the art TextureRect, so the art draws over it
            // once a texture is set and the icon shows while it is null.
            thumb.AddChild(new CenterContainer { MouseFilter = MouseFilterEnum.Ignore });
            thumb.GetChild(0).AddChild(Icons.Rect(module.Official ? "book" : "map", 22, Palette.TextMuted with { A = 0.6f }));
            thumb.AddChild(art);
            cardRow.AddChild(thumb);

            var texts = Ui.VBox(2);
            texts.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            texts.Alignment = BoxContainer.AlignmentMode.Center;
            texts.MouseFilter = MouseFilterEnum.Ignore;
            var title = Ui.Text(module.FileName, Ui.TextStyle.Strong, Palette.Text, 16);
            title.ClipText = true;
            texts.AddChild(title);
            var sub = Ui.Text(module.Official ? "Official campaign" : (Directory.Exists(module.Path) ? "Module folder" : "Module file"), Ui.TextStyle.Caption, Palette.TextMuted);
            sub.ClipText = true;
            texts.AddChild(sub);
            cardRow.AddChild(texts);

            var m = module;
            // Hover and exit styles are skipped for the selected card so its selected style is not
            // overwritten.
            card.MouseEntered += () => { if (_selected != m) card.AddThemeStyleboxOverride("panel", hover); };
            card.MouseExited += () => { if (_selected != m) card.AddThemeStyleboxOverride("panel", normal); };
            card.GuiInput += e =>
            {
                // A double-click first selects on the press and then plays the module.
                if (e is InputEventMouseButton b && b.ButtonIndex == MouseButton.Left && b.Pressed)
                {
                    Select(m);
                    if (b.DoubleClick)
                        Play?.Invoke(m);
                }
                else if (e.IsActionPressed("ui_accept"))
                    Play?.Invoke(m);
            };
            // Keyboard focus also selects, so moving through the cards updates the detail pane.
            card.FocusEntered += () => Select(m);
            _list.AddChild(card);
            _cards.Add((module, card, art, title, sub));
        }
        if (_modules.Count > 0)
            Select(_modules[0]);
    }

    private void Filter()
    {
        // The query is trimmed, so "  tower " matches a Title or FileName containing "tower" in
        // any case. An empty query shows every card. Only cards are hidden; group headers and
        // spacers stay visible.
        var query = _filter.Text.Trim();
        foreach (var entry in _cards)
        {
            var m = entry.Info;
            entry.Card.Visible = query.Length == 0
                || m.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
                || m.FileName.Contains(query, StringComparison.OrdinalIgnoreCase);
        }
    }

    public void Select(FrontEndContent.ModuleInfo m)
    {
        _selected = m;
        // Every card is reset to normal, and only the matching one gets the selected style.
        var (normal, _, selected) = FrontEndUi.CardStyles(8);
        foreach (var entry in _cards)
            entry.Card.AddThemeStyleboxOverride("panel", entry.Info == m ? selected : normal);

        _title.Text = m.Title;
        FrontEndUi.Clear(_chips);
        _chips.AddChild(FrontEndUi.Chip(m.Official ? "Official campaign" : "Custom module", m.Official ? Palette.Accent : Palette.Info));
        // Before a module is read, only the kind chip and a loading message appear; DescribeAll
        // calls Select again once the selected module is described.
        if (m.Read)
        {
            if (m.SizeBytes > 0)
                _chips.AddChild(FrontEndUi.Chip(FrontEndContent.FormatSize(m.SizeBytes)));
            if (m.AreaCount > 0)
                _chips.AddChild(FrontEndUi.Chip($"{m.AreaCount} areas"));
            // For example, three haks give the chip "3 haks", drawn in the danger colour if any of
            // them are missing.
            if (m.Haks.Count > 0)
                _chips.AddChild(FrontEndUi.Chip(m.Haks.Count == 1 ? "1 hak" : $"{m.Haks.Count} haks", m.MissingHaks.Count > 0 ? Palette.Danger : null));
            var description = m.Description.Length > 0 ? m.Description : "No description.";
            // The missing hak list is put before the description, separated by a blank line.
            if (m.MissingHaks.Count > 0)
                description = "Missing hak files: " + string.Join(", ", m.MissingHaks) + ". Their content will be absent.\n\n" + description;
            _description.Text = description;
        }
        else
            _description.Text = "Reading module…";

        _heroImage.Texture = _art.GetValueOrDefault(m.Path);
        FrontEndUi.FadeIn(_heroImage, 0.25);
    }

    private async Task DescribeAll()
    {
        // Read once on the main thread before handing work to background tasks.
        var paths = Paths.Paths;
        // Computed once and shared by every Describe call below.
        var talk = await Task.Run(() => FrontEndContent.BaseTalk(paths));
        foreach (var m in _modules)
        {
            // Modules are described one at a time on a worker task, and their cards are updated
            // after each one completes.
            await Task.Run(() => FrontEndContent.Describe(m, paths, talk));
            // The node may have been freed while waiting, so it stops before touching any widgets.
            if (!IsInstanceValid(this))
                return;
            var card = _cards.FirstOrDefault(c => c.Info == m);
            if (card.Title is not null)
                card.Title.Text = m.Title;
            if (_selected == m)
                Select(m);
        }

        // The art pass waits for base content; if that is null, no art is loaded and the
        // placeholder icons remain.
        var content = await FrontEndContent.BaseAsync;
        if (content is null || !IsInstanceValid(this))
            return;
        foreach (var m in _modules)
        {
            // Unreadable modules keep their placeholder icon and have no art entry.
            if (!m.Readable)
                continue;
            // The mask clears the sign bit so the seed is never negative; string hash codes are
            // randomised per process in .NET, so the seed may differ from one run to the next.
            var loading = FrontEndContent.LoadScreen(content.Resources, m.LoadScreen, m.Tileset, m.FileName.GetHashCode() & 0x7fffffff);
            // Takes the first screenshot, or null if there is none.
            var texture = FrontEndContent.LoadScreenShots(content, loading).FirstOrDefault();
            // Cached so that a later Select of this module shows its art.
            _art[m.Path] = texture;
            var card = _cards.FirstOrDefault(c => c.Info == m);
            if (card.Thumb is not null)
            {
                card.Thumb.Texture = texture;
                FrontEndUi.FadeIn(card.Thumb, 0.3);
            }
            if (_selected == m)
            {
                _heroImage.Texture = texture;
                FrontEndUi.FadeIn(_heroImage, 0.35);
            }
            // Yields one frame per module so loading all the art does not stall a single frame.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            if (!IsInstanceValid(this))
                return;
        }
    }

    /// <summary>
    /// Gives keyboard focus to the Play button.
    /// </summary>
    public void FocusFirst() => _play.GrabFocus();
}
