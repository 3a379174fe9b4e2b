using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using WelleDex.Client.Views;
using static WelleDex.Client.UI.Kit.Palette;
using static WelleDex.Client.UI.Kit.Styles;
using static WelleDex.Client.UI.Kit.Ui;

namespace WelleDex.Client.UI.CharGen;

/// <summary>
/// The tiered colour chooser. A row of channel buttons (Skin / Hair / Tattoo 1 / Tattoo 2 / Tint),
/// and beneath it that channel's own palette as a single grid — the standard colours first, the
/// extended sets behind a labelled divider. Click a swatch and the colours change immediately.
/// </summary>
public partial class ColourPicker : VBoxContainer
{
    private string[] _names = Array.Empty<string>();
    private string[] _palettes = Array.Empty<string>();
    private int[] _values = Array.Empty<int>();
    private int _channel;
    private ClientContent _content = null!;
    private Action<int, int>? _changed;

    private readonly List<ColourSwatch> _swatches = new();
    private readonly List<(PanelContainer Panel, int[] Family)> _familyPanels = new();
    private HBoxContainer _tabs = null!;
    private VBoxContainer _grid = null!;
    private Label _readout = null!;

    public Control? SelectedSwatch => _swatches.FirstOrDefault(s => s.Selected);

    /// <summary>Fires whenever the chosen channel changes (clicking a tab) — the host uses it
    /// to turn the character and its preview as the choice is made.</summary>
    public Action<int>? ChannelChanged;
    public int Channel => _channel;

    public const float SwatchSize = 28f;

    public static ColourPicker Create(ClientContent content, string[] names, string[] palettes,
        int[] values, Action<int, int> changed, int channel = 0)
    {
        // The three arrays are indexed by channel and must be the same length. Pick writes into
        // values, so the caller's array sees each choice.
        ColourPicker p = new() { _content = content, _names = names, _palettes = palettes, _values = values, _changed = changed, _channel = channel };
        p.AddThemeConstantOverride("separation", 10);
        p._tabs = HBox(6);
        p.AddChild(p._tabs);
        p._readout = Text("", TextStyle.Caption, TextSecondary);
        p.AddChild(p._readout);
        p._grid = VBox(8);
        p.AddChild(p._grid);
        p.BuildTabs();
        p.BuildGrid();
        return p;
    }

    /// <summary>Select a channel's tab: rebuild the grid for its palette and fire
    /// <see cref="ChannelChanged"/> so the host turns the character to that part.</summary>
    public void SelectChannel(int channel)
    {
        // names must not be empty. With no names the upper bound is -1 and Math.Clamp throws
        // because min exceeds max.
        _channel = Math.Clamp(channel, 0, _names.Length - 1);
        BuildTabs();
        BuildGrid();
        // This fires even when the same channel is chosen again. It fires after the rebuild, so
        // the host sees the new grid and tabs.
        ChannelChanged?.Invoke(_channel);
    }

    /// <summary>Pick a colour for the current channel.</summary>
    public void Pick(int index)
    {
        // The grid is not rebuilt here. Swatches and family boxes are restyled in place, and only
        // the tabs are rebuilt so the tab's well and number show the new value.
        _values[_channel] = index;
        foreach (ColourSwatch s in _swatches)
            s.Selected = s.Index == index;

        // Only the family holding the chosen colour keeps its accent ring; the rest go quiet.
        foreach ((PanelContainer panel, int[] family) in _familyPanels)
            panel.AddThemeStyleboxOverride("panel", FamilyStyle(family.Contains(index)));

        BuildTabs();
        UpdateReadout();
        _changed?.Invoke(_channel, index);
    }

    private void UpdateReadout()
    {
        // Show which colour it is (against the highest index) and which family it sits in.
        PaletteSheet sheet = PaletteSheet.Get(_content, _palettes[_channel]);
        // FindIndex gives -1 when no family holds the value, and the family part of the readout is
        // then left out. Families are shown counting from 1.
        int family = sheet.Families.ToList().FindIndex(f => f.Contains(_values[_channel]));
        // Math.Max keeps an empty sheet at "of 0" rather than "of -1". A sheet of 256 rows reads
        // "of 255".
        _readout.Text = $"{_names[_channel]}: colour {_values[_channel]} of {Math.Max(0, sheet.Rows - 1)}"
            + (family >= 0 ? $"  ·  family {family + 1}" : "");
    }

    private void BuildTabs()
    {
        // RemoveChild takes the old nodes out of layout at once, while QueueFree defers deleting
        // them. That lets a tab start this rebuild from its own Pressed handler.
        foreach (Node child in _tabs.GetChildren()) { _tabs.RemoveChild(child); child.QueueFree(); }

        for (int i = 0; i < _names.Length; i++)
        {
            // This copy is needed because the lambda would otherwise capture the shared loop
            // variable and see its final value.
            int channel = i;
            bool current = i == _channel;

            Button tab = new()
            {
                ToggleMode = true, ButtonPressed = current, FocusMode = FocusModeEnum.None,
                CustomMinimumSize = new Vector2(0f, 42f), SizeFlagsHorizontal = SizeFlags.ExpandFill,
                MouseDefaultCursorShape = CursorShape.PointingHand,
                TooltipText = $"Choose the {_names[i].ToLowerInvariant()} colour",
            };
            StyleBoxFlat idle = Box(new Color(0, 0, 0, 0.25f), 6,
                Line, 1, 8, 4, 0, 0.45f);
            StyleBoxFlat on = Box(Bg3, 6, Accent, 1, 8, 4, 0, 0.45f);
            on.ShadowColor = AccentGlow;
            on.ShadowSize = 8;
            tab.AddThemeStyleboxOverride("normal", current ? on : idle);
            tab.AddThemeStyleboxOverride("hover", current ? on
                : Box(Bg3, 6, AccentDim, 1, 8, 4, 0, 0.45f));
            tab.AddThemeStyleboxOverride("pressed", on);
            tab.AddThemeStyleboxOverride("hover_pressed", on);

            HBoxContainer body = HBox(8);
            // Ignoring the mouse here and on the well lets clicks fall through to the button.
            body.MouseFilter = MouseFilterEnum.Ignore;
            body.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            body.OffsetLeft = 8f; body.OffsetRight = -6f;
            ColourSwatch well = ColourSwatch.Create(PaletteSheet.Get(_content, _palettes[i]), _values[i], 24f, "");
            well.MouseFilter = MouseFilterEnum.Ignore;
            well.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            body.AddChild(well);
            VBoxContainer caption = VBox(-2);
            caption.MouseFilter = MouseFilterEnum.Ignore;
            caption.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            caption.AddChild(Text(_names[i], TextStyle.Small, current ? AccentBright : Kit.Palette.Text));
            caption.AddChild(Text($"#{_values[i]}", TextStyle.Caption, TextMuted, 11));
            // Only the tab itself takes the click; without this a click lands on whichever of these
            // sits under the cursor and never reaches the button, so the tab cannot be selected.
            foreach (Control label in caption.GetChildren().OfType<Control>())
                label.MouseFilter = MouseFilterEnum.Ignore;
            body.AddChild(caption);
            tab.AddChild(body);
            tab.Pressed += () => SelectChannel(channel);
            _tabs.AddChild(tab);
        }
    }

    /// <summary>A family's box: the chosen family stands out, the rest stay quiet.</summary>
    private static StyleBoxFlat FamilyStyle(bool current) => Box(
        current ? new Color(Accent, 0.1f) : new Color(0, 0, 0, 0.28f), 22,
        current ? AccentDim : Line, 1, 5, 4, 0, 0.45f);

    private void BuildGrid()
    {
        foreach (Node child in _grid.GetChildren()) { _grid.RemoveChild(child); child.QueueFree(); }
        // Clearing these means Pick never restyles swatches or panels that belonged to the
        // previous channel.
        _swatches.Clear();
        _familyPanels.Clear();

        PaletteSheet sheet = PaletteSheet.Get(_content, _palettes[_channel]);
        // Zero rows means there is no sheet for this palette, so only the notice is shown.
        if (sheet.Rows == 0)
        {
            _grid.AddChild(Text("This palette isn't installed.", TextStyle.Secondary));
            return;
        }

        // One palette per channel, so its families stack straight into a single list of rows.
        IReadOnlyList<int[]> families = sheet.Families;
        // A family is placed by its first index alone, so every family needs at least one entry. A
        // family running from 60 to 67 sits entirely under the standard palette.
        List<int[]> standard = families.Where(f => f[0] < 64).ToList();
        List<int[]> extended = families.Where(f => f[0] >= 64).ToList();

        Build("Palette", standard);
        Build("Extended colours", extended);
        UpdateReadout();

        // A labelled section per set of families, skipped when the set is empty.
        void Build(string title, List<int[]> list)
        {
            if (list.Count == 0) return;
            _grid.AddChild(Section(title));
            HFlowContainer flow = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            flow.AddThemeConstantOverride("h_separation", 8);
            flow.AddThemeConstantOverride("v_separation", 8);
            _grid.AddChild(flow);
            // Each family is its own little box, so it never reads as one continuous strip.
            foreach (int[] family in list)
            {
                PanelContainer box = new();
                // This sets the starting accent. Pick restyles the boxes afterwards without
                // rebuilding them.
                box.AddThemeStyleboxOverride("panel", FamilyStyle(family.Contains(_values[_channel])));
                HBoxContainer row = HBox(2);
                box.AddChild(row);
                foreach (int index in family)
                {
                    ColourSwatch swatch = ColourSwatch.Create(sheet, index, SwatchSize,
                        $"{_names[_channel]} colour {index}");
                    swatch.Selected = index == _values[_channel];
                    swatch.Picked = Pick;
                    row.AddChild(swatch);
                    _swatches.Add(swatch);
                }
                _familyPanels.Add((box, family));
                flow.AddChild(box);
            }
        }
    }
}
