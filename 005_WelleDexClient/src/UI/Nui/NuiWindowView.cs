/*
 * Builds and maintains one on-screen window from its JSON declaration. Init wires the bind store
 * and a context through which elements send events and bind values to the manager. _Ready builds
 * the element tree from "root" and places the window. Afterwards, bind changes refresh elements
 * and, for the window's own binds, re-place, collapse, switch input or redraw, while server layout
 * updates rebuild the root or one group. Switching input off saves each control's mouse filter in
 * metadata so it can be restored later.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using WelleDex.Client.UI.Nui.Model;

namespace WelleDex.Client.UI.Nui;

// One NUI window on screen: moved, collapsed and resized by the player,
// re-laid out as its declaration changes.
public partial class NuiWindowView : Control
{
    public NuiManager Manager;
    public int Token;
    public string WindowId = "";
    public NuiContext Ctx;
    /// <summary>
    /// The declaration; the properties below read its keys through Binds on each access, so bound
    /// values stay current.
    /// </summary>
    public JsonObject Json = new();
    public readonly NuiBinds Binds = new();

    private NuiNode _root = new();
    private NuiElement _rootView;
    private readonly Control _content = new() { ClipContents = true, MouseFilter = MouseFilterEnum.Pass };
    /// <summary>
    /// The settled rectangle; while collapsed the control is only title-high but this keeps the
    /// full height.
    /// </summary>
    private NuiRect _rect;
    private bool _collapsed;
    private bool _dragging;
    private Vector2 _dragStart;
    private Vector2 _rectStart;
    private HashSet<string> _windowBinds = new();
    private bool _hoverClose, _hoverCollapse;

    /// <summary>
    /// A missing or unresolvable value counts as accepting input.
    /// </summary>
    public bool AcceptsInput => Binds.Bool(Json["accepts_input"], fallback: true);

    public bool Closable => Json["closable"] == null || Binds.Bool(Json["closable"], fallback: true);

    /// <summary>
    /// A missing or unresolvable "resizable" counts as resizable, but a window without input never
    /// is.
    /// </summary>
    public bool Resizable => (Json["resizable"] == null || Binds.Resolve(Json["resizable"]) == null
        || Binds.Bool(Json["resizable"], fallback: true)) && AcceptsInput;

    public NuiElement RootView => _rootView;

    public void Init(NuiManager manager, int token, string id, JsonObject json)
    {
        Manager = manager;
        Token = token;
        WindowId = id;
        Json = json;
        // An empty id gives names such as nui_3_window.
        Name = $"nui_{token}_{(id.Length > 0 ? id : "window")}";

        // String references resolve through the session's talk resources, or to an empty string
        // when no content is loaded.
        Binds.StrRef = s => manager.Session.Content?.Resources.Talk.Get(s) ?? "";
        Ctx = new NuiContext
        {
            Token = token,
            Binds = Binds,
            Skin = manager.Skin,
            Window = this,
            Event = (type, element, index, payload) => manager.SendEvent(token, type, element, index, payload),
            BindToServer = (bind, value, index) => manager.SendBind(token, bind, value, index),
        };
        // Ordinal comparison, so only exact bind names match in OnBindChanged.
        _windowBinds = NuiBinds.BindNames(Json, "root").ToHashSet(System.StringComparer.Ordinal);
        Binds.Changed += OnBindChanged;
    }

    public override void _Ready()
    {
        // Ignore lets clicks pass through the whole window.
        MouseFilter = AcceptsInput ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
        AddChild(_content);

        // The tree is built before Place, because Place reaches Relayout, which does nothing
        // without _rootView; _collapsed is read first so the first size is already right.
        _root = NuiNode.Parse(Json["root"]);
        _root.IsRoot = true;
        BuildRoot();
        _collapsed = Binds.Bool(Json["collapsed"]);
        Place();
    }

    private void BuildRoot()
    {
        _rootView?.QueueFree();
        _rootView = NuiElement.Create(_root, Ctx);
        _content.AddChild(_rootView);
        // A freshly built tree carries its own filters, so input is switched off again here.
        if (!AcceptsInput) IgnoreInput(this);
    }

    private static void IgnoreInput(Node n)
    {
        foreach (var c in n.GetChildren())
        {
            if (c is Control ctrl)
            {
                // The filter is saved only once, so a repeated pass does not overwrite the saved
                // value with Ignore.
                if (!ctrl.HasMeta(FilterMeta)) ctrl.SetMeta(FilterMeta, (int)ctrl.MouseFilter);
                ctrl.MouseFilter = MouseFilterEnum.Ignore;
            }
            IgnoreInput(c);
        }
    }

    private const string FilterMeta = "nui_filter";

    private static void RestoreInput(Node n)
    {
        foreach (var c in n.GetChildren())
        {
            if (c is Control ctrl && ctrl.HasMeta(FilterMeta))
            {
                ctrl.MouseFilter = (MouseFilterEnum)ctrl.GetMeta(FilterMeta).AsInt32();
                ctrl.RemoveMeta(FilterMeta);
            }
            RestoreInput(c);
        }
    }

    private void OnBindChanged(string name)
    {
        // Every change refreshes the context; only the window's own binds go further.
        Ctx.Refresh(name);
        if (!_windowBinds.Contains(name)) return;

        // Skipped while dragging, so an incoming geometry value does not pull the window away from
        // the pointer.
        if (NuiBinds.IsBind(Json["geometry"], out var matchedGeometry) && matchedGeometry == name && !_dragging)
            Place();
        if (NuiBinds.IsBind(Json["collapsed"], out var matchedCollapsed) && matchedCollapsed == name)
            SetCollapsed(Binds.Bool(Json["collapsed"]), user: false);
        if (NuiBinds.IsBind(Json["accepts_input"], out var matchedAccepts) && matchedAccepts == name)
        {
            MouseFilter = AcceptsInput ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
            if (!AcceptsInput) IgnoreInput(this);
            else RestoreInput(this);
        }
        // The title decides whether a title bar exists, which changes the height and the content
        // area.
        if (NuiBinds.IsBind(Json["title"], out var matchedTitle) && matchedTitle == name)
            ApplyRect();
        QueueRedraw();
    }

    // Collapse or expand; only a toggle by the player is written back to the bind.
    private void SetCollapsed(bool collapsed, bool user)
    {
        // Unchanged values do no layout work and write nothing back.
        if (_collapsed == collapsed) return;
        _collapsed = collapsed;
        ApplyRect();
        // Changes coming from the bind are not written back.
        if (user && NuiBinds.IsBind(Json["collapsed"], out _))
            Ctx.Write(Json["collapsed"], -1, JsonValue.Create(collapsed));
    }

    // A named sub-region's new arrangement, from the server.
    public void SetGroupLayout(string element, JsonNode layout)
    {
        var tree = NuiNode.Parse(layout);
        // "_window_" replaces the whole root; any other id goes to a group, and an unknown id or
        // non-group element returns without relayout.
        if (element == "_window_")
        {
            _root = tree;
            _root.IsRoot = true;
            BuildRoot();
        }
        else if (FindElement(element) is NuiGroupView group)
        {
            group.SetLayout(tree);
            // The group's new children get input switched off as well.
            if (!AcceptsInput) IgnoreInput(group);
        }
        else return;
        Relayout();
    }

    public NuiElement FindElement(string id, int row = -1)
    {
        if (_rootView == null) return null;
        foreach (var e in All(_rootView))
        {
            // With row below zero, the first element with that id wins, depth first; with a row,
            // the element must sit in that row, or a list is asked for its child in that row.
            if (e.Node.Id == id && (row < 0 || e.Row == row)) return e;
            if (row >= 0 && e is NuiListView list)
            {
                var inside = list.RowElement(row, id);
                if (inside != null) return inside;
            }
        }
        return null;
    }

    /// <summary>
    /// Depth-first pre-order over all descendants, so elements nested inside other elements are
    /// found too.
    /// </summary>
    private static IEnumerable<NuiElement> All(Node n)
    {
        foreach (var c in n.GetChildren())
        {
            if (c is NuiElement e) yield return e;
            foreach (var inner in All(c)) yield return inner;
        }
    }

    public override void _Draw()
    {
        var skin = Ctx.Skin;
        var rect = new Rect2(Vector2.Zero, Size);
        // The style depends on the shape of _rect, not Size, so a collapsed window keeps the style
        // of its full shape.
        var tall = _rect.H > _rect.W;
        // Nothing is drawn only when the window is both transparent and borderless.
        if (!Transparent || HasBorder) DrawStyleBox(skin.WindowBox(tall, HasBorder, background: !Transparent), rect);

        if (HasTitleBar)
        {
            DrawStyleBox(skin.Header, new Rect2(0, 0, Size.X, 33));

            var bearing = 8f;
            var trail = 8f;

            if (CanCollapse)
            {
                var icon = skin.Texture(_collapsed ? "nui_maximize" : "nui_minimize");
                var tint = _hoverCollapse ? Colors.White : new Color(0.85f, 0.85f, 0.85f);
                if (icon != null) DrawTextureRect(icon, CollapseRect, false, tint);
                else skin.DrawText(this, CollapseRect, _collapsed ? "+" : "-", 0, 0, color: tint);
                bearing = CollapseRect.End.X + 6;
            }
            if (Closable)
            {
                var tint = _hoverClose ? Colors.White : new Color(0.85f, 0.85f, 0.85f);
                var icon = skin.Texture("nui_close");
                if (icon != null) DrawTextureRect(icon, CloseRect, false, tint);
                else skin.DrawText(this, CloseRect, "x", 0, 0, color: tint);
                trail = Size.X - CloseRect.Position.X + 6;
            }

            // The larger side reserve is used on both sides so the title stays centered. Example:
            // width 400, collapse icon ends at 24 giving 30, close at 374 giving 32, so the title
            // box starts at 32 and is 336 wide.
            var reserve = Mathf.Max(bearing, trail);
            var titleColor = Binds.Color(Json["foreground_color"]) is { } fg ? NuiSkin.ToColor(fg) : NuiSkin.Title;

            skin.DrawText(this, new Rect2(reserve, 0, Mathf.Max(0, Size.X - 2 * reserve), 33),
                Binds.Text(Json["title"]), 0, 0, color: titleColor, size: skin.FontSize + 1);
        }

        // The resize grip, drawn as three short diagonal lines in the corner.
        if (Resizable && !_collapsed)
        {
            var grip = new Color(NuiSkin.Accent, 0.7f);
            for (var i = 0; i < 3; i++)
            {
                // Offsets 4, 8 and 12 give three lines parallel to the corner diagonal.
                var off = 4 + i * 4;
                DrawLine(new Vector2(Size.X - off, Size.Y - 3), new Vector2(Size.X - 3, Size.Y - off), grip);
            }
        }
    }
}
