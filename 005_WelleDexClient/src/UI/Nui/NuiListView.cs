using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using WelleDex.Client.UI.Nui.Model;

namespace WelleDex.Client.UI.Nui;

/// <summary>
/// A <c>list</c>: virtualisation. Vanilla tells the client how many rows there are and asks
/// for individual cells by <c>(row, id)</c>; the client builds only the rows in view, from
/// the widget's <c>row_element</c> template bound to each row. The scroll area is one
/// pitch high per row, so the bars sit where they belong even though most rows
/// don't exist yet.
/// </summary>
public partial class NuiListView : NuiElement
{
  private readonly Dictionary<int, Control> _rows = new();
  private NuiScrollArea _scroll = null!;
  private int _count;
  private float _rowHeight = 25;
  private NuiRect[] _cells = System.Array.Empty<NuiRect>();
  private float _contentWidth;

  protected override bool TakesMouse => true;

  protected override IEnumerable<string> OwnBinds() =>
    NuiBinds.BindNames(Node.Json, "row_template");

  protected override void Build()
  {
    // A missing, zero or negative row height falls back to 25.
    _rowHeight = NuiBinds.Number(Node["row_height"]) is double h && h > 0 ? (float)h : 25f;
    _scroll = new NuiScrollArea { Skin = Ctx.Skin };
    // Scrolling only moves the window of rows. SyncRows adds and drops rows without laying the
    // list out again.
    _scroll.Scrolled += SyncRows;
    AddChild(_scroll);
  }

  private int RowCount()
  {
    JsonNode? raw = Ctx.Binds.Resolve(Node["row_count"], Row);
    if (raw is JsonArray a)
    {                                                    // vanilla accepts an array as a count too
      return a.Count;
    }
    // A missing, non-numeric or negative count becomes zero rows.
    return Math.Max(0, (int)(NuiBinds.Number(raw) ?? 0));
  }

  public override void Refresh()
  {
    base.Refresh();
    int count = RowCount();
    // Rows are rebuilt only when the count changes, so a plain refresh keeps the rows already
    // built.
    if (count != _count) { _count = count; Relayout(); }
  }

  public override void ApplyLayout()
  {
    base.ApplyLayout();
    Relayout();
  }

  private void Relayout()
  {
    // Refresh can arrive before Build, or before a layout has given the list a width, and there is
    // nothing to size then.
    if (_scroll == null || Size.X <= 0) return;

    float inset = Node.Border ? 4 : 0;
    _scroll.Position = new Vector2(inset, inset);
    _scroll.Size = new Vector2(Math.Max(0f, Size.X - 2 * inset), Math.Max(0f, Size.Y - 2 * inset));

    int scrollbars = Node.Scrollbars;
    float pitch = NuiLayout.ListPitch(_rowHeight);
    float total = _count * pitch;
    bool showX = scrollbars is 1 or 3;
    bool stretch = scrollbars is 1 or 3 or 4;

    // The cells' horizontal space: the viewport, less the vertical bar's width when one will show.
    bool wouldScrollY = scrollbars is 2 or 3 || (scrollbars is 2 or 3 or 4 && total > _scroll.Size.Y);
    float viewport = Math.Max(0, _scroll.Size.X - (wouldScrollY ? 12f : 0));
    float minWidth = NuiLayout.ListMinWidth(Node.Template);
    // When stretching, the template's minimum width wins. For example, a viewport of 300 and a
    // minimum of 420 give content 420 wide, which scrolls sideways.
    _contentWidth = stretch ? Math.Max(viewport, minWidth) : viewport;

    _cells = NuiLayout.ListCells(Node.Template, _contentWidth, _rowHeight);

    // The template's cells are arranged before the rows are built from them.
    for (int i = 0; i < Node.Template.Count; i++)
    {
      NuiNode cell = Node.Template[i].Element;
      NuiLayout.Arrange(cell, _cells[i]);
    }

    _scroll.SetContent(new Vector2(_contentWidth, Math.Max(total, 0)), showX || (scrollbars == 4 && _contentWidth > viewport), wouldScrollY);
    // Width and cell rectangles may have changed, so every built row is dropped and SyncRows
    // rebuilds the visible ones.
    foreach (Control r in _rows.Values) r.QueueFree();
    _rows.Clear();
    SyncRows();
  }

  /// <summary>Build the rows in view (plus none beyond them — the viewport is the window).</summary>
  private void SyncRows()
  {
    float pitch = NuiLayout.ListPitch(_rowHeight);
    float y = _scroll.ScrollOffset.Y;
    // For example, with pitch 30, offset 45 and viewport 100, rows 1 through 4 are built. With
    // zero rows, last is -1 and nothing is built.
    int first = Math.Max(0, (int)(y / pitch));
    int last = Math.Min(_count - 1, (int)((y + _scroll.ViewportSize.Y) / pitch));

    foreach (int r in _rows.Keys.Where(i => i < first || i > last).ToList())
    {
      _rows[r].QueueFree();
      _rows.Remove(r);
    }
    for (int r = first; r <= last; r++)
    {
      if (_rows.ContainsKey(r)) continue;
      var row = new Control
      {
        MouseFilter = MouseFilterEnum.Pass,
        Position = new Vector2(0, r * pitch),
        Size = new Vector2(_contentWidth, pitch),
      };
      _scroll.Content.AddChild(row);
      _rows[r] = row;
      foreach (NuiTemplateCell tc in Node.Template)
      {
        NuiElement cell = Create(tc.Element, Ctx, r);     // the row is the element's data record
        row.AddChild(cell);
        cell.ApplyLayout();
      }
    }
  }

  /// <summary>A built row's cell, for vanilla's callers that ask for one by <c>(row, widget)</c>.</summary>
  public NuiElement? RowElement(int row, string id) =>
    _rows.TryGetValue(row, out Control? c)
      ? c.GetChildren().OfType<NuiElement>().SelectMany(Flatten).FirstOrDefault(e => e.Node.Id == id)
      : null;

  private static IEnumerable<NuiElement> Flatten(NuiElement e) =>
    new[] { e }.Concat(e.GetChildren().OfType<NuiElement>().SelectMany(Flatten));

  protected override bool OnWheel(float dx, float dy) => _scroll.ScrollBy(dx, dy);

  public override void _Draw()
  {
    if (Node.Border) DrawStyleBox(Ctx.Skin.Group, new Rect2(Vector2.Zero, Size));
    DrawEncouraged();
  }
}
