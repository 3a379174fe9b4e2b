using System;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using WelleDex.Client.UI.Nui.Model;

namespace WelleDex.Client.UI.Nui;

/// One draw-list layer as a live Control. Item types: 0 polyline, 1 curve, 2 circle, 3 arc,
/// 4 text, 5 image, 6 line, 7 rect. Geometry is in the element's pixel space. Shape params
/// (points/a/b/ctrl/rect/c/radius/amin/amax/width) may be binds; with "arrayBinds" set, bind
/// arrays yield one shape per element, so one item draws N. Per-item "render" (0 always,
/// 1 while not hovered, 2 while hovered, 3 while LMB, 4 while RMB, 5 while MMB) consults the
/// frame's mouse state. Items whose "enabled" is 0 are skipped.
public partial class NuiDrawLayer : Control
{
    public NuiElement Element;
    public JsonArray Items;
    public int Order;
    public bool Scissor;

    // child control the items are drawn into
    private readonly Control _painter = new Control { MouseFilter = MouseFilterEnum.Ignore };

    private bool _conditional;  // any visible item gates on mouse state -> redraw when it changes
    /// <summary>
    /// -1 matches no real state (0..15), so the first processed frame always triggers a redraw.
    /// </summary>
    private int _state = -1;

    private const int TypePolyline = 0;
    private const int TypeCurve = 1;
    private const int TypeCircle = 2;
    private const int TypeArc = 3;
    private const int TypeText = 4;
    private const int TypeImage = 5;
    private const int TypeLine = 6;
    private const int TypeRect = 7;

    public override void _Ready()
    {
        // the overlay is purely visual, so input must reach the controls behind it
        MouseFilter = MouseFilterEnum.Ignore;
        _painter.Draw += Paint;
        AddChild(_painter);
        // Only items drawn in this layer's order decide whether mouse polling is needed.
        foreach (var item in Items.OfType<JsonObject>())
            if (OrderOf(item) == Order && NuiBinds.Number(item["render"]) is double r && r != 0)
                _conditional = true;
        // Layers with no mouse-gated items skip per-frame work entirely.
        SetProcess(_conditional);
        Fit();
    }

    // negative order -> -1, anything else -> 1
    private static int OrderOf(JsonObject item) => NuiBinds.Number(item["order"]) is double o && o < 0 ? -1 : 1;

    public void Fit()
    {
        // spans the element's box
        Position = Vector2.Zero;
        Size = Element.Size;
        ClipContents = Scissor;
        _painter.Size = Element.Size;
    }

    // re-applies clipping after `Scissor` changes and repaints
    public void Refresh()
    {
        ClipContents = Scissor;
        _painter.QueueRedraw();
    }

    public void QueueRedraw() => _painter.QueueRedraw();

    // bit0 = hovered, bit1 = LMB, bit2 = RMB, bit3 = MMB
    private int MouseState()
    {
        var mouse = GetLocalMousePosition();
        // Buttons count only while hovered, so modes 3 to 5 also imply hovering. A hidden element
        // is never hovered.
        var hovered = new Rect2(Vector2.Zero, Element.Size).HasPoint(mouse) && Element.IsVisibleInTree();
        var s = hovered ? 1 : 0;
        if (hovered && Input.IsMouseButtonPressed(MouseButton.Left)) s |= 2;
        if (hovered && Input.IsMouseButtonPressed(MouseButton.Right)) s |= 4;
        if (hovered && Input.IsMouseButtonPressed(MouseButton.Middle)) s |= 8;
        return s;
    }

    public override void _Process(double delta)
    {
        var state = MouseState();
        if (state == _state) return;  // same-state frames paint identically
        _state = state;
        _painter.QueueRedraw();
    }

    private static bool RenderNow(int mode, int state) => mode switch
    {
        1 => (state & 1) == 0,  // while not hovered
        2 => (state & 1) != 0,  // while hovered
        3 => (state & 2) != 0,  // while LMB
        4 => (state & 4) != 0,  // while RMB
        5 => (state & 8) != 0,  // while MMB
        _ => true  // 0, unknown: always
    };

    // with "arrayBinds", bind arrays multiply an item into one shape per element; only values that are binds are indexed
    private void Paint()
    {
        var binds = Element.Ctx.Binds;
        var row = Element.Row;
        // Without mouse-gated items every visible item has render 0, which draws in any state, so
        // no polling is needed and the 1 is never consulted.
        var state = _conditional ? MouseState() : 1;
        foreach (var item in Items.OfType<JsonObject>())
            if (OrderOf(item) == Order && RenderNow((int)(NuiBinds.Number(item["render"]) ?? 0), state))
            {
                // A missing type becomes -1, which matches no case and draws nothing.
                var type = (int)(NuiBinds.Number(item["type"]) ?? -1);
                var arrays = NuiBinds.Number(item["arrayBinds"]) is { } ab && ab != 0;
                var n = 1;
                if (arrays)
                {
                    // Counting starts at 0, so with "arrayBinds" set and no bind resolving to an
                    // array the item draws nothing. Example: points bound to 3 arrays and color
                    // bound to 5 colors give n = 5, and shapes 3 and 4 see null points and skip.
                    n = 0;
                    foreach (var kv in item)
                        if (NuiBinds.IsBind(kv.Value, out _) && binds.Resolve(kv.Value, row) is JsonArray { } arr)
                            n = Math.Max(n, arr.Count);
                }

                var i = 0;
                // Captures the loop variable i, so each call to p inside DrawItem reads the
                // element of the shape currently being drawn.
                JsonNode Key(string key)  // one element's key
                {
                    var v = binds.Resolve(item[key], row);
                    // Past the end of a shorter bind array the key reads as null, so that shape
                    // falls back to defaults or skips.
                    return arrays && NuiBinds.IsBind(item[key], out _) && v is JsonArray a ? (i < a.Count ? a[i] : null) : v;
                }

                for (i = 0; i < n; i++)
                    if (Key("enabled") is not { } en || NuiBinds.Number(en) is not { } on || on != 0)
                        DrawItem(type, Key);
            }
    }

    private void DrawItem(int type, Func<string, JsonNode> p)
    {
        var skin = Element.Ctx.Skin;
        var color = NuiBinds.ToColor(p("color")) is { } c ? NuiSkin.ToColor(c) : Colors.White;
        var fill = NuiBinds.Number(p("fill")) is double f && f != 0;
        var width = (float)(NuiBinds.Number(p("line_thickness")) ?? 1);
        // Zero or negative thicknesses draw at 1 pixel.
        if (width <= 0) width = 1;
        switch (type)
        {
            case TypePolyline:
                var pts = NuiBinds.Floats(p("points"));
                // An odd trailing coordinate has no partner and is dropped.
                var v = new Vector2[pts.Length / 2];
                for (var i = 0; i < v.Length; i++) v[i] = new Vector2(pts[2 * i], pts[2 * i + 1]);
                if (v.Length >= 2)
                {
                    // Filling needs at least 3 points. Two points always draw as a line, even with
                    // fill set.
                    if (fill && v.Length >= 3) TryFill(v, color);  // triangulates the polyline as a polygon
                    else _painter.DrawPolyline(v, color, width, true);
                }
                break;
            case TypeCurve: // 25 points along the cubic Bezier, control points default to the endpoints
                if (NuiBinds.ToVec(p("a")) is { } a0 && NuiBinds.ToVec(p("b")) is { } b0)
                {
                    var ctrl0 = NuiBinds.ToVec(p("ctrl0")) ?? a0;
                    var ctrl1 = NuiBinds.ToVec(p("ctrl1")) ?? b0;
                    var v2 = new Vector2[25];
                    for (var i = 0; i < v2.Length; i++)
                    {
                        // t runs from 0 to 1 inclusive, so 25 points make 24 segments ending
                        // exactly on b.
                        var t = i / (float)(v2.Length - 1);
                        var u = 1 - t;
                        v2[i] = new Vector2(
                            u * u * u * a0.X + 3 * u * u * t * ctrl0.X + 3 * u * t * t * ctrl1.X + t * t * t * b0.X,
                            u * u * u * a0.Y + 3 * u * u * t * ctrl0.Y + 3 * u * t * t * ctrl1.Y + t * t * t * b0.Y);
                    }
                    _painter.DrawPolyline(v2, color, width, true);
                }
                break;
            case TypeCircle: // filled ellipse or ring inside "rect"
                if (NuiBinds.ToRect(p("rect")) is { } cr)
                {
                    var ring = Ellipse(new Vector2(cr.X + cr.W / 2, cr.Y + cr.H / 2), cr.W / 2, cr.H / 2, 0, MathF.Tau, 48);
                    if (fill) TryFill(ring, color);
                    else _painter.DrawPolyline(Close(ring), color, width, true);
                }
                break;
            case TypeArc: // arc (or pie with fill)
                {
                    // Either a vector or a rect's origin can give the centre. Otherwise the centre
                    // is the element's origin.
                    var cc = NuiBinds.ToVec(p("c")) is { } cv ? new Vector2(cv.X, cv.Y)
                        : NuiBinds.ToRect(p("c")) is { } cr2 ? new Vector2(cr2.X, cr2.Y) : Vector2.Zero;
                    var r = (float)(NuiBinds.Number(p("radius")) ?? 0);
                    var from = (float)(NuiBinds.Number(p("amin")) ?? 0);
                    var to = (float)(NuiBinds.Number(p("amax")) ?? 0);
                    if (r <= 0) break;
                    // Roughly 48 segments per full turn plus 2, kept within 3..64. A half turn (π)
                    // gives 24 + 2 = 26, and a full turn gives 50.
                    var segs = Math.Clamp((int)(MathF.Abs(to - from) / MathF.Tau * 48) + 2, 3, 64);
                    var arc = Ellipse(cc, r, r, from, to, segs);
                    if (fill)
                    {
                        // Puts the centre first so the filled shape becomes a pie slice instead of
                        // a chord.
                        var pie = new Vector2[arc.Length + 1];
                        pie[0] = cc;
                        arc.CopyTo(pie, 1);
                        TryFill(pie, color);
                    }
                    else _painter.DrawPolyline(arc, color, width, true);
                    break;
                }
            case TypeText:
                if (NuiBinds.ToRect(p("rect")) is { } tr)
                {
                    var str = Element.Ctx.Binds.Text(p("text"));
                    if (str.Length > 0)
                        _painter.DrawMultilineString(skin.Font, new Vector2(tr.X, tr.Y + skin.Font.GetAscent(skin.FontSize)),
                            str, HorizontalAlignment.Left, tr.W > 0 ? tr.W : -1, skin.FontSize,
                            Math.Max(1, (int)(tr.H / skin.Font.GetHeight(skin.FontSize))), color);  // as many lines as fit the height
                }
                break;
            case TypeImage:
                if (NuiBinds.ToRect(p("rect")) is { } im)
                {
                    // Any non-string image value becomes an empty name.
                    var name = p("image") is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : "";
                    if (skin.Texture(name) is { } tex)
                        NuiImageView.DrawImage(_painter, tex, new Rect2(im.X, im.Y, im.W, im.H),
                            (int)(NuiBinds.Number(p("image_aspect")) ?? 0), (int)(NuiBinds.Number(p("image_halign")) ?? 0),
                            (int)(NuiBinds.Number(p("image_valign")) ?? 0), NuiBinds.ToRect(p("image_region")), Colors.White);
                }
                break;
            case TypeLine:
                if (NuiBinds.ToVec(p("a")) is { } l0 && NuiBinds.ToVec(p("b")) is { } l1)
                    _painter.DrawLine(new Vector2(l0.X, l0.Y), new Vector2(l1.X, l1.Y), color, width, true);
                break;
            case TypeRect:
                if (NuiBinds.ToRect(p("rect")) is { } r7)
                {
                    var rr = new Rect2(r7.X, r7.Y, r7.W, r7.H);
                    if (fill) _painter.DrawRect(rr, color);
                    else _painter.DrawRect(rr, color, false, width);
                }

                break;
        }
    }

    // fills a simple polygon by triangulating it
    private void TryFill(Vector2[] v, Color color)
    {
        var indices = Geometry2D.TriangulatePolygon(v);
        if (indices.Length == 0) return;  // degenerate polygon
        var colors = new Color[v.Length];
        Array.Fill(colors, color);
        // One color per vertex, so the colors array must match v in length.
        RenderingServer.CanvasItemAddTriangleArray(_painter.GetCanvasItem(), indices, v, colors);
    }

    private static Vector2[] Ellipse(Vector2 c, float rx, float ry, float a0, float a1, int segments)
    {
        var v = new Vector2[segments + 1];
        for (var i = 0; i <= segments; i++)
        {
            // Angles are in radians. An end angle below the start angle traces the opposite
            // direction.
            var a = a0 + (a1 - a0) * i / segments;
            v[i] = c + new Vector2(MathF.Cos(a) * rx, MathF.Sin(a) * ry);
        }
        return v;
    }

    // DrawPolyline takes an open path, so closed rings repeat their first point
    private static Vector2[] Close(Vector2[] v)
    {
        var c = new Vector2[v.Length + 1];
        v.CopyTo(c, 0);
        c[^1] = v[0];
        return c;
    }
}
