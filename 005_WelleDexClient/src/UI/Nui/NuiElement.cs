using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Godot;
using WelleDex.Client.UI.Nui.Model;

namespace WelleDex.Client.UI.Nui;

/// Base of every rendered node. Holds one element and accessors that evaluate a
/// property against this element's row context. A listbox element becomes many of
/// these at one path with different Row values.
public partial class NuiElement : Control
{
    public NuiNode Node;
    public NuiContext Ctx;
    public int Row = -1;           // row index in the nearest enclosing list
    protected readonly List<NuiElement> Kids = new();
    /// <summary>
    /// Static and never cleared, so each unknown type is reported once per process across all
    /// windows.
    /// </summary>
    static readonly HashSet<string> Unknown = new();

    NuiDrawLayer _before;          // node's own draw_list, recorded beneath it
    NuiDrawLayer _after;           // ...and again over the children
    protected bool Hover;
    double _time;                  // accumulates only while "encouraged" is set

    /// <summary>
    /// A row of -1 means the element is not inside any list.
    /// </summary>
    public static NuiElement Create(NuiNode node, NuiContext ctx, int row = -1)
    {
        NuiElement e = node.Type switch
        {
            "row" or "col" => new NuiLine(),
            "spacer" => new NuiElement(),
            "group" => new NuiGroupView(),
            "label" => new NuiLabelView(),
            "text" => new NuiTextView(),
            "button" or "button_image" or "button_select" => new NuiButtonView(),
            "check" => new NuiCheckView(),
            "image" => new NuiImageView(),
            "combo" => new NuiComboView(),
            "options" => new NuiOptionsView(),
            "tabbar" => new NuiTogglesView(),
            "slider" or "sliderf" => new NuiSliderView(),
            "progress" => new NuiProgressView(),
            "textedit" => new NuiTextEditView(),
            "list" => new NuiListView(),
            "color_picker" => new NuiColorPickerView(),
            "chart" => new NuiChartView(),
            _ => new NuiElement(),
        };
        // Warn once per unknown type (e.g. protocol drift). Parse is tolerant, so an
        // old client just skips unknown elements instead of refusing the window.
        if (node.Type.Length > 0 && e.GetType() == typeof(NuiElement)
                && node.Type != "spacer" && Unknown.Add(node.Type))
            GD.PrintErr($"[nui] unknown element type '{node.Type}' (rendered as an empty element)");
        e.Node = node;
        e.Ctx = ctx;
        e.Row = row;
        // Scene-unique name from the server id, else the type.
        e.Name = node.Id.Length > 0
            ? node.Id.Replace('/', '_').Replace(':', '_').Replace('@', '_') : node.Type;
        return e;
    }

    // Stop the mouse only for elements that can use it: anything but a spacer, or a
    // spacer with an id for click/mouseover reports. Everything else passes it on.
    protected virtual bool TakesMouse
        => Node.Type != "spacer" || Node.Id.Length > 0;

    // === Lifecycle ==========================================================

    public override void _Ready()
    {
        ClipContents = false;
        MouseFilter = TakesMouse ? MouseFilterEnum.Stop : MouseFilterEnum.Pass;
        // Recorded lists render here, so they chain through the clipping and
        // transform of everything above them.
        if (Node["draw_list"] is JsonArray dl && dl.Count > 0)
        {
            bool scissor = Ctx.Binds.Bool(Node["draw_list_scissor"], Row, false);
            // ShowBehindParent puts this layer beneath the element's own drawing as well as
            // beneath its children.
            _before = new() { Element = this, Items = dl, Order = -1, Scissor = scissor, ShowBehindParent = true };
            AddChild(_before);
        }
        Build();
        foreach (NuiElement k in Kids)
            if (k.GetParent() == null)  // listboxes attach their own children
                AddChild(k);
        // Created only after Build and the children are attached, so this layer is added last and
        // draws over the children, while _before draws beneath them.
        if (_before != null)
            _after = new() { Element = this, Items = (JsonArray)Node["draw_list"], Order = 1, Scissor = _before.Scissor };
        if (_after != null)
            AddChild(_after);
        MouseEntered += () => { Hover = true; HoverChanged(); };
        MouseExited += () => { Hover = false; HoverChanged(); };
        Ctx.Watch(this, OwnBinds());
        // "encouraged" animates by hand; elements without it pay nothing for the hook.
        SetProcess(Node["encouraged"] != null);
        Refresh();
    }

    /// <summary>
    /// Stops the context from refreshing an element that has left the tree.
    /// </summary>
    public override void _ExitTree() => Ctx.Unwatch(this);

    /// Names of the binds this element reads itself; children are watched on their own.
    protected virtual IEnumerable<string> OwnBinds()
        => NuiBinds.BindNames(Node.Json, new[] { "children", "row_template" });

    protected virtual void Build() { }

    // === Re-evaluation ======================================================

    /// Push current binding values into this element's own properties.
    public virtual void Refresh()
    {
        Visible = Bool("visible", true);
        bool enabled = Bool("enabled", true);
        // Modulate also applies to children, so a disabled container greys out its whole subtree.
        Modulate = enabled ? Colors.White : new Color(0.62f, 0.62f, 0.62f);
        string tooltip = Text("tooltip");
        if (!enabled && Node["disabled_tooltip"] != null)
            tooltip = Text("disabled_tooltip");
        TooltipText = tooltip;
        if (_before != null)
        {
            // _after always exists when _before does, since both come from the same non-empty
            // draw_list. Scissor is re-read on every refresh so a bound value can toggle it.
            _before.Scissor = _after.Scissor = Ctx.Binds.Bool(Node["draw_list_scissor"], Row, false);
            _before.Refresh();
            _after.Refresh();
        }
        QueueRedraw();
    }

    /// The layout pass set our frame; only containers care.
    public virtual void ApplyLayout()
    {
        Position = new Vector2(Node.Frame.X, Node.Frame.Y);
        Size = new Vector2(Node.Frame.W, Node.Frame.H);
        foreach (NuiElement k in Kids)
            k.ApplyLayout();
        // draw layers follow the new frame
        _before?.Fit();
        _after?.Fit();
        QueueRedraw();
    }

    protected virtual void HoverChanged()
    {
        QueueRedraw();
        _before?.QueueRedraw();
        _after?.QueueRedraw();
    }

    // === Property accessors (row-aware) =====================================
    protected JsonNode Prop(string key) => Node[key];
    protected string Text(string key, string fallback = "")
        => Ctx.Binds.Text(Node[key], Row, fallback);
    protected bool Bool(string key, bool fallback)
        => Node[key] != null ? Ctx.Binds.Bool(Node[key], Row, fallback) : fallback;
    protected int Int(string key, int fallback = 0)
        => Node[key] != null ? Ctx.Binds.Int(Node[key], Row, fallback) : fallback;
    protected double Float(string key, double fallback = 0)
        => Node[key] != null ? Ctx.Binds.Float(Node[key], Row, fallback) : fallback;
    protected Color Foreground(Color fallback)
        => Ctx.Binds.Color(Node["foreground_color"], Row) is { } c ? NuiSkin.ToColor(c) : fallback;

    /// False while the window accepts no input or this control or any enclosing
    /// element up to the window says disabled.
    public bool Interactive
    {
        get
        {
            if (!Ctx.Window.AcceptsInput) return false;
            // Each enclosing element evaluates "enabled" in its own row context. The walk stops at
            // the window view.
            for (Node n = this; n != null && n is not NuiWindowView; n = n.GetParent())
                if (n is NuiElement e && !e.Bool("enabled", true)) return false;
            return true;
        }
    }

    protected void WriteValue(string key, JsonNode value) => Ctx.Write(Node[key], Row, value);
    protected void SendEvent(string type, JsonNode payload = null) => Ctx.Send(type, Node.Id, Row, payload);

    // === Mouse overlay (NUIEventMouse* / NUIEventScroll) =======================
    public override void _GuiInput(InputEvent e)
    {
        if (e is not InputEventMouseButton mb) return;
        // The wheel reports as button presses of 4/5/6/7 in its native orientation
        if (mb.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown
                           or MouseButton.WheelLeft or MouseButton.WheelRight)
        {
            // Only the press is handled, so each notch counts once.
            if (!mb.Pressed) return;
            // Wheel up gives +1 and down −1 on y; right gives +1 and left −1 on x.
            float dy = mb.ButtonIndex == MouseButton.WheelUp ? 1
                     : mb.ButtonIndex == MouseButton.WheelDown ? -1 : 0;
            float dx = mb.ButtonIndex == MouseButton.WheelLeft ? -1
                     : mb.ButtonIndex == MouseButton.WheelRight ? 1 : 0;
            if (Interactive)
                SendEvent("mousescroll", new JsonObject { ["mouse_scroll"] = new NuiVec(dx, dy).ToJson() });
            if (!OnWheel(dx, dy))
                ScrollAncestor(dx, dy);
            // Wheel notches are always accepted, even on pass-through elements. Otherwise the
            // event would bubble to the parent element, which would send a second mousescroll and
            // scroll again. The scroll-area walk above replaces that bubbling.
            AcceptEvent();
            return;
        }
        int button = mb.ButtonIndex switch
        {
            MouseButton.Left => 0,
            MouseButton.Middle => 1,
            MouseButton.Right => 2,
            _ => -1,
        };
        // Other buttons are neither reported nor accepted, so they reach whatever lies beneath.
        if (button < 0) return;
        // Any left, middle or right click activates the window, even while it accepts no input.
        Ctx.Window.Activate();
        if (Interactive)
        {
            SendEvent(mb.Pressed ? "mousedown" : "mouseup",
                      new JsonObject { ["mouse_btn"] = button, ["mouse_pos"] = new NuiVec(mb.Position.X, mb.Position.Y).ToJson() });
            OnMouse(mb, button);
        }
        // Only take the event when something here wants it, so a static overlay in a
        // container doesn't swallow window drags for the whole opaque background.
        if (TakesMouse)
            AcceptEvent();
    }
    protected virtual void OnMouse(InputEventMouseButton mb, int button) { }
    /// Return true to consume the wheel; otherwise it scrolls the nearest enclosing
    /// scroll area that can move.
    protected virtual bool OnWheel(float dx, float dy) => false;
    void ScrollAncestor(float dx, float dy)
    {
        for (Node n = GetParent(); n != null && n is not NuiWindowView; n = n.GetParent())
            if (n is NuiScrollArea s && s.ScrollBy(dx, dy))
                return;
    }

    // === "encouraged" ========================================================
    public override void _Process(double delta)
    {
        // Re-checked every frame because the value may be bound. _time stops while it is off, so
        // the pulse resumes where it left off.
        if (!Bool("encouraged", false)) return;
        _time += delta;
        QueueRedraw();
    }

    /// A pulsing highlight over the element while "encouraged" is set: a translucent
    /// fill inset by two pixels and a stronger outline inset by one.
    protected void DrawEncouraged()
    {
        if (!Bool("encouraged", false)) return;
        // Pulse alpha swings between 0 and 0.36 (outline 0.2 to 0.56), with a period of 2π/3.5,
        // about 1.8 seconds.
        float alpha = 0.18f + 0.18f * MathF.Sin((float)_time * 3.5f);
        var r = new Rect2(Vector2.Zero, Size);
        DrawRect(r.Grow(-2), new Color(1, 0.85f, 0.45f, alpha));
        DrawRect(r.Grow(-1), new Color(1, 0.85f, 0.45f, alpha + 0.2f), filled: false, width: 2);
    }
}

/// row / col: a line of child elements.
public partial class NuiLine : NuiElement
{
    /// <summary>
    /// A line never stops the mouse, so clicks on the gaps between children reach whatever lies
    /// behind it.
    /// </summary>
    protected override bool TakesMouse => false;
    protected override void Build()
    {
        // children share this line's row context (which matters inside a listbox)
        foreach (NuiNode c in Node.Children)
            Kids.Add(Create(c, Ctx, Row));
    }
}
