using System;
using System.Text.Json.Nodes;
using Godot;
using WelleDex.Client.UI.Nui.Model;

namespace WelleDex.Client.UI.Nui;

public partial class NuiWindowView
{
    /// <summary>
    /// Only a literal false turns collapsing off; a bind allows it whatever its current value.
    /// </summary>
    private bool CanCollapse =>
        Json["collapsed"] == null
        || NuiBinds.IsBind(Json["collapsed"], out _)
        || Binds.Resolve(Json["collapsed"]) == null
        || Binds.Bool(Json["collapsed"]);

    private bool Transparent => Binds.Bool(Json["transparent"]);

    private bool HasBorder => Json["border"] == null || Binds.Bool(Json["border"], fallback: true);

    private NuiRect? SizeConstraint => Binds.Rect(Json["size_constraint"]);

    private NuiRect? EdgeConstraint => Binds.Rect(Json["edge_constraint"]);

    // An empty or false title drops the bar, unless a collapse or close button still needs it.
    public bool HasTitleBar
    {
        get
        {
            if (Binds.Resolve(Json["title"]) is JsonValue title
                && (title.TryGetValue<bool>(out var shown) && !shown || title.TryGetValue<string>(out var text) && text.Length == 0)
                && !CanCollapse)
                return Closable;
            return true;
        }
    }

    /// <summary>
    /// 33 recurs in the title-bar hit test and the header drawing; keep them in step.
    /// </summary>
    private float TitleH => HasTitleBar ? 33 : 0;

    /// <summary>
    /// 10 px in from the right edge; 8.5 centres the 16 px icon in the 33 px bar, so W=400 gives x
    /// 374..390.
    /// </summary>
    private Rect2 CloseRect => new(_rect.W - 26, 8.5f, 16, 16);

    private Rect2 CollapseRect => new(8, 8.5f, 16, 16);

    /// <summary>
    /// Global, unlike the buttons, since CanResizeAt tests it against the global mouse.
    /// </summary>
    public Rect2 GripRect => new(GlobalPosition + new Vector2(_rect.W - 14, _rect.H - 14), new Vector2(14, 14));

    // The rectangle the client has settled the window onto.
    public NuiRect Rect => _rect;

    // Place from the stored geometry; when the placement had to differ from it,
    // the settled rectangle is written back.
    private void Place()
    {
        var wanted = Binds.Rect(Json["geometry"]) ?? new NuiRect(-1, -1, 400, 300);
        var screen = GetViewportRect().Size;
        var mouse = GetViewport().GetMousePosition();
        _rect = NuiGeometry.Place(wanted, new NuiVec(screen.X, screen.Y), new NuiVec(mouse.X, mouse.Y), SizeConstraint, EdgeConstraint);
        ApplyRect();
        // Only a resolved geometry that differs is written, so a server value that already fits
        // isn't echoed back.
        if (Binds.Rect(Json["geometry"]) is { } current && current != _rect) WriteGeometry();
    }

    // Keep the server's stored rest up to date; only ever the rest, not the motion.
    private void WriteGeometry()
    {
        if (!NuiBinds.IsBind(Json["geometry"], out _)) return;
        Ctx.Write(Json["geometry"], -1, _rect.ToJson());
    }

    private void ApplyRect()
    {
        Position = new Vector2(_rect.X, _rect.Y);
        var height = _collapsed ? TitleH : _rect.H;
        Size = new Vector2(_rect.W, height);
        _content.Visible = !_collapsed;
        Relayout();
        QueueRedraw();
    }

    // The root content area: everything inside the border, under the title.
    private Rect2 ContentRect()
    {
        const float inset = 4;
        // A 400×300 window with a title gives (4, 37, 392, 259); tiny windows clamp to zero.
        return new Rect2(inset, TitleH + inset, Math.Max(0, _rect.W - 2 * inset), Math.Max(0, _rect.H - TitleH - 2 * inset));
    }

    private void Relayout()
    {
        // Binds can change after Init but before _Ready builds the root view.
        if (_rootView == null) return;

        var content = ContentRect();
        _content.Position = content.Position;
        _content.Size = content.Size;
        NuiLayout.Arrange(_root, new NuiRect(0, 0, content.Size.X, content.Size.Y));
        _rootView.ApplyLayout();
    }
}
