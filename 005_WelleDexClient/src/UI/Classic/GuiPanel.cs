using System;
using System.Collections.Generic;
using Godot;
using WelleDex.Content;
using System.Linq;

namespace WelleDex.Client.UI.Classic;

// A game panel, built from a GUI Layout: the layout's root model is the panel's frame,
// with the layout's child models composed at their coordinates. Children coordinates
// are the model's own, relative to its parent; the composed position is kept per
// control, so anything laid out later positions the same way.
public partial class GuiPanel : Control
{
    public ClassicAssets Assets;
    public GuiLayout Layout;
    public GuiModelView Frame;   // the layout's root
    public event Action<string> ButtonPressed;

    public static GuiPanel FromLayout(ClassicAssets assets, string layout)
    {
        var lay = assets.Layout(layout);
        // A layout that doesn't resolve gives no panel at all, so callers have to check for null.
        if (lay == null) return null;
        var panel = new GuiPanel { Assets = assets, Layout = lay, Name = layout };
        panel.Build();
        return panel;
    }

    // A panel that is just its model.
    public static GuiPanel FromModel(ClassicAssets assets, string model)
    {
        var panel = new GuiPanel { Assets = assets, Name = model, Frame = GuiModelView.Create(assets, model) };
        panel.AddChild(panel.Frame);
        panel.Frame.Position = Vector2.Zero;
        panel.Size = panel.CustomMinimumSize = panel.Frame.Size;
        panel.MouseFilter = MouseFilterEnum.Stop;
        return panel;
    }

    // Where the root model's own origin sits in the panel — nodes hook relative to it.
    public Vector2 ModelOrigin => Frame.Position + Frame.Origin;

    // A named node's point of the model, in panel px.
    public Vector2? Node(string name)
    {
        var p = Frame.Node(name);
        return p == null ? null : Frame.Position + p.Value;
    }

    // An offset in game-widget pixels from a named node — GUIs are authored in these,
    // not in model units. y is up in the tools and down here.
    public Vector2 At(string node, float x, float y)
    {
        var at = node != null ? Node(node) : null;
        // Offsets count from the model origin when no node is named or the named node isn't found.
        // For example, x 0.5 and y 0.2 from an origin at (10,40) lands at (60,20).
        return (at ?? ModelOrigin) + new Vector2(x, -y) * 100f;
    }

    private void Build()
    {
        var root = Layout.Root;
        Frame = GuiModelView.Create(Assets, root.ResRef);
        Frame.Name = "Frame";
        AddChild(Frame);
        Frame.Position = Vector2.Zero;
        Size = CustomMinimumSize = Frame.Size;
        MouseFilter = MouseFilterEnum.Stop;
        // The root's tag is set with the indexer before any child is added with TryAdd, so the
        // root keeps a tag that a child shares.
        _byTag[root.Tag] = Frame;
        _origins[Frame] = Frame.Origin;
        // Children are added in ascending Layer, so higher layers draw over lower ones. OrderBy is
        // stable, so children on the same layer keep their layout order.
        foreach (var child in root.Children.OrderBy(c => c.Layer))
            Add(child, Frame.Model, Frame.Origin);

        // A child up-left of the frame would draw outside the panel, so everything,
        // kept origins too, shifts until the union of the children starts at the top-left.
        var used = new Rect2(Vector2.Zero, Size);
        // Every control that Add builds is a direct child of the panel, however deep it sits in
        // the layout, so this one pass covers them all.
        foreach (var child in GetChildren(false).OfType<Control>())
            used = used.Merge(new Rect2(child.Position, child.Size));
        // The union starts as the panel's own rect at zero, so its position is never positive. A
        // child at (-12,-5) shifts everything by (12,5) and grows the size by that much.
        if (used.Position != Vector2.Zero)
        {
            foreach (var child in GetChildren(false).OfType<Control>())
                child.Position -= used.Position;
            // The keys are copied first because the loop writes to the dictionary it walks.
            foreach (var key in _origins.Keys.ToArray())
                _origins[key] -= used.Position;
        }
        // The union contains the frame's rect, so the panel never ends up smaller than the frame.
        Size = CustomMinimumSize = used.Size;
    }

    // parentModel is the model the child hooks for position; null where a widget
    // has no model of its own to hook into, so its own children hook from the control's
    // spot instead.
    private void Add(GuiNode n, GuiModel parentModel, Vector2 parentOrigin)
    {
        // A null parent model or a missing hook node hooks at the parent's origin itself.
        var at = parentModel?.Node(n.ParentHook) ?? Vector2.Zero;
        var pos = parentOrigin + at + new Vector2(n.Position.X, -n.Position.Y) * 100f;
        Control control = null;
        GuiModel childModel = null;
        var text = Assets.Text(n.Caption);
        switch (n.Kind)
        {
            case GuiKind.Label:
                var font = Assets.Font(n.Caption?.Font ?? "");
                // The caption's box is positioned on its own attributes, like a button's
                // text — under the hooked model, not stacked on the control's spot.
                var labelPos = parentOrigin + at + new Vector2(n.LabelPosition.X, -n.LabelPosition.Y) * 100f;
                // This size is in px. With a 16px line height, the label wraps once its box is
                // taller than 28.8px.
                var labelSize = new Vector2(n.LabelSize.X, n.LabelSize.Y) * 100f;
                control = new GuiLabel
                {
                    Assets = Assets, Font = font, Text = text, Name = n.Tag,
                    Color = Color(n.Caption), AlignH = n.Caption?.AlignH ?? 0f, AlignV = n.Caption?.AlignV ?? 0.5f,
                    // A box taller than a line and most of another wraps its text.
                    Wrap = labelSize.Y > font.LineHeight * 1.8f,
                    Position = labelPos, Size = labelSize
                };
                break;
            case GuiKind.Button:
            case GuiKind.CheckBox:
            case GuiKind.TextButton:
                var button = GuiButton.Create(Assets, n.ResRef, text, n.Caption?.Font ?? "");
                button.Name = n.Tag;
                button.CaptionColor = Color(n.Caption);
                // Buttons take 1 − AlignV, so 0.2 becomes 0.8, while labels use AlignV as given.
                if (n.Caption != null) { button.AlignH = n.Caption.AlignH; button.AlignV = 1f - n.Caption.AlignV; }
                if (n.Kind == GuiKind.CheckBox)
                {
                    button.ToggleMode = true;
                    // A checkbox with no Checked value starts unticked.
                    button.ButtonPressed = n.Checked ?? false;
                }
                button.PlaceOrigin(pos);
                // Each handler raises the tag captured here for its own button.
                string tag = n.Tag;
                button.Pressed += () => ButtonPressed?.Invoke(tag);
                childModel = button.Model;
                control = button;
                break;
            case GuiKind.Slider:
                var slider = GuiSlider.Create(Assets, n.ResRef);
                slider.Name = n.Tag;
                // Only a positive Length replaces the slider's maximum; null or zero keeps the
                // slider's own.
                if (n.Length is > 0) slider.MaxValue = n.Length.Value;
                slider.PlaceOrigin(pos);
                childModel = slider.Model;
                control = slider;
                break;
            case GuiKind.ListBox:
                var list = GuiList.Create(Assets, n.ResRef);
                list.Name = n.Tag;
                list.PlaceOrigin(pos);
                childModel = list.Frame?.Model;
                control = list;
                break;
            default:
                var model = GuiModelView.Create(Assets, n.ResRef);
                model.Name = n.Tag;
                model.PlaceOrigin(pos);
                childModel = model.Model;
                control = model;
                break;
        }
        AddChild(control);
        // Untagged controls can't be reached by tag. When a tag repeats, the first control built
        // keeps it.
        if (n.Tag.Length > 0) _byTag.TryAdd(n.Tag, control);
        _origins[control] = pos;
        foreach (var child in n.Children.OrderBy(c => c.Layer)) Add(child, childModel, pos);
    }

    // Registers a control built in code under a tag, so the window can reach it by
    // name like the ones the layout built.
    public void Register(string tag, Control c) => _byTag[tag] = c;

    /// <summary>
    /// A tag bound to another control type returns null, the same as an unknown tag. Tags match
    /// ignoring case.
    /// </summary>
    public T Get<T>(string tag) where T : Control =>
        _byTag.TryGetValue(tag, out Control c) ? c as T : null;

    public Control Get(string tag) => _byTag.GetValueOrDefault(tag);
    public IEnumerable<string> Tags => _byTag.Keys;
    private readonly Dictionary<string, Control> _byTag = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Control, Vector2> _origins = new();   // per control, for anything hooked after

    // Where a control hooks its models from: its composed origin, else its top-left.
    public Vector2 OriginOf(Control c) => _origins.TryGetValue(c, out var o) ? o : c.Position;

    /// <summary>
    /// A missing caption gives white. An alpha of zero or less is read as fully opaque, so the
    /// caption still shows.
    /// </summary>
    private static Color Color(GuiCaption c) => c == null
        ? Colors.White : new Color(c.Color.X, c.Color.Y, c.Color.Z, c.Color.W <= 0 ? 1 : c.Color.W);
}
