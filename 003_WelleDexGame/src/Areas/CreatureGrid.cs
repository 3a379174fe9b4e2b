/*
 * Buckets creatures into 2-unit square cells keyed by X and Y. A reverse map from creature to cell
 * lets moves and removals find the old cell directly. Update files or re-files a creature, while
 * Remove and Sync drop creatures. Emptied cell lists go to a spare stack and are reused by later
 * cells. Near gathers every creature from the cells that overlap a square around a point.
 */
using System.Numerics;
using WelleDex.Game.Objects;

namespace WelleDex.Game.Areas;

/// <summary>
/// A spatial hash of creatures by position, so creature queries don't walk
/// the whole object list. Empty cells are recycled.
/// </summary>
public sealed class CreatureGrid
{
  public const float CellSize = 2f;

  private readonly Dictionary<long, List<Creature>> _cells = [];
  private readonly Dictionary<Creature, long> _cellOf = [];
  private readonly Stack<List<Creature>> _spare = new();

  public int Count => _cellOf.Count;

  /// <summary>
  /// X goes in the high 32 bits and Y, cast to uint, in the low bits, so a negative Y does not
  /// sign-extend over X.
  /// </summary>
  private static long Key(int x, int y) => ((long)x << 32) | (uint)y;
  /// <summary>
  /// Floor keeps negative coordinates in their own cells, so -0.5 maps to cell -1, not 0.
  /// </summary>
  private static int CellOf(float v) => (int)MathF.Floor(v / CellSize);
  private static long KeyOf(Vector3 p) => Key(CellOf(p.X), CellOf(p.Y));

  public void Update(Creature c)
  {
    long key = KeyOf(c.Position);
    if (_cellOf.TryGetValue(c, out long at))
    {
      // If the creature is still in the same cell, nothing changes.
      if (at == key) return;
      RemoveFromCell(c, at);
    }
    _cellOf[c] = key;
    if (!_cells.TryGetValue(key, out var cell)) { cell = _spare.Count > 0 ? _spare.Pop() : new(4); _cells[key] = cell; }
    cell.Add(c);
  }

  public void Remove(Creature c)
  {
    if (_cellOf.Remove(c, out long key))
      RemoveFromCell(c, key);
  }

  private void RemoveFromCell(Creature c, long key)
  {
    if (!_cells.TryGetValue(key, out var cell)) return;
    cell.Remove(c);
    if (cell.Count == 0) { _cells.Remove(key); _spare.Push(cell); }
  }

  /// <summary>Reconcile with an area's live creature list. Prunes creatures that
  /// left the area or were destroyed.</summary>
  public void Sync(Area area)
  {
    foreach (var o in area.Objects)
      if (o is Creature c && !c.IsDestroyed) Update(c);
    if (_cellOf.Count == 0) return;

    List<Creature>? stale = null;
    foreach (var c in _cellOf.Keys)
      if (c.Area != area || c.IsDestroyed) (stale ??= []).Add(c);
    if (stale != null) foreach (var c in stale) Remove(c);
  }

  public void Near(Vector3 point, float radius, List<Creature> into)
  {
    into.Clear();
    // Covers the square bounding the circle with no distance test, so results can include
    // creatures outside the radius.
    int x0 = CellOf(point.X - radius), x1 = CellOf(point.X + radius);
    int y0 = CellOf(point.Y - radius), y1 = CellOf(point.Y + radius);
    for (int x = x0; x <= x1; x++)
      for (int y = y0; y <= y1; y++)
        if (_cells.TryGetValue(Key(x, y), out var cell)) into.AddRange(cell);
  }
}
