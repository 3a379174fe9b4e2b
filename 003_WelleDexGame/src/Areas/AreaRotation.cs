/*
 * Rotates an area in place by a whole number of quarter turns. Rotate normalizes the turn count,
 * then remaps the tile array into the new width-by-height layout. It records each tile's
 * old-to-new index so explored masks can be moved the same way. Non-player objects are moved by
 * the same mapping in world units, ten per tile, and their facings are turned through
 * TurnedFacing. Triggers and encounters also get their geometry remapped, and creatures are
 * re-filed in the creature grid. The walkmesh and pathfinders are rebuilt last, once all positions
 * are final.
 */
using System.Numerics;
using WelleDex.Game.Objects;
using WelleDex.Game.WorldObjects;
using WelleDex.Net;

namespace WelleDex.Game.Areas;

/// <summary>
/// Turns an area by quarter turns: n quarter turns for 90 * n degrees, 0 to 3.
/// Tiles, explored masks, object positions and facings, trigger and encounter
/// geometry are remapped, then the walkmesh and pathfinders are rebuilt.
/// </summary>
public static class AreaRotation
{
  public static void Rotate(World world, Area area, int quarterTurns)
  {
    // Normalizes any integer, including negatives, to 0 to 3: -1 becomes 3 and 5 becomes 1.
    int n = ((quarterTurns % 4) + 4) % 4;
    if (n == 0) return;

    int w = area.Width, h = area.Height;
    float wm = w * 10f, hm = h * 10f;
    // Odd turn counts swap width and height, so a 3x2 area becomes 2x3.
    int nW = (n % 2 == 1) ? h : w;
    int nH = (n % 2 == 1) ? w : h;
    Vector3 M (Vector3 p) => (n % 4) switch
    {
      1 => new Vector3(p.Y, wm - p.X, p.Z),
      2 => new Vector3(wm - p.X, hm - p.Y, p.Z),
      _ => new Vector3(hm - p.Y, p.X, p.Z),
    };

    // Tiles
    var nt = new TileInfo[area.Tiles.Length];
    var newIndex = new int[area.Tiles.Length];
    for (int i = 0; i < area.Tiles.Length && i < w * h; i++)
    {
      int x = i % w, y = i / w;
      var (nx, ny) = n switch
      {
        1 => (y, w - 1 - x),
        2 => (w - 1 - x, h - 1 - y),
        _ => (h - 1 - y, x)
      };
      // Example for n=1 on a 3x2 area: tile 1 (x=1, y=0) maps to nx=0, ny=1, so target is 1*2+0=2.
      int target = ny * nW + nx;
      var t = area.Tiles[i];
      // Tile orientation steps back by n and wraps, so orientation 0 turned once becomes 3.
      t.Orientation = (byte)((t.Orientation + 4 - n) % 4);
      nt[target] = t;
      newIndex[i] = target;
    }
    area.Tiles = nt;
    area.Width = nW;
    area.Height = nH;
    area.Are.SetInt("Width", nW);
    area.Are.SetInt("Height", nH);

    // Explored mask.
    var env = area.Environment;
    if (env != null)
      foreach (var (key, mask) in env.Explored.ToList())
      {
        var m = new bool[mask.Length];
        // Each mask entry follows its tile through newIndex.
        for (int i = 0; i < mask.Length && i < newIndex.Length; i++) m[newIndex[i]] = mask[i];
        env.Explored[key] = m;
      }

    // Objects. Player characters are left for re-placement.
    foreach (var obj in area.Objects.ToList())
    {
      if (obj is Creature { IsPC: true }) continue;
      obj.Position = M(obj.Position);
      obj.FacingDegrees = TurnedFacing(obj.FacingDegrees, n);
      if (MathF.Abs(obj.FacingDegrees % 360f) < 0.001f)
        obj.Facing = -0.000001f - obj.BearingOffset;
      switch (obj)
      {
        case Trigger tr:
          for (int i = 0; i < tr.Geometry.Count; i++) tr.Geometry[i] = M(tr.Geometry[i]);
          tr.UpdateBounds();
          break;
        case Encounter en:
          for (int i = 0; i < en.Geometry.Count; i++) en.Geometry[i] = M(en.Geometry[i]);
          for (int i = 0; i < en.State.SpawnPoints.Count; i++)
          {
            var (p, f) = en.State.SpawnPoints[i];
            // Spawn facings are in radians, so they are converted to degrees for TurnedFacing and
            // then back to radians.
            en.State.SpawnPoints[i] = (M(p), TurnedFacing(f * 180f / 3.14159265f, n) * 3.14159265f / 180f);
          }
          break;
        case Creature cr:
          area.CreatureGrid.Update(cr);
          break;
      }
      world.MarkChanged(obj);
    }
    area.TriggerCache = null;

    // Runs after every position and geometry change so the walkmesh matches the rotated layout.
    WalkmeshBuilder.Rebuild(world, area);
    area.ResetPathfinders();
  }

  /// <summary>
  /// Facing in degrees after n quarter turns.
  /// </summary>
  public static float TurnedFacing(float degrees, int n)
  {
    // Adding 270 gives one quarter turn. For n=2 the code adds 180, and for n=3 it adds 450, which
    // is 90 modulo 360. Example: 90 degrees with n=1 gives 0.
    float off = (degrees + 270f) % 360f;
    return n switch
    {
      1 => off,
      2 => (degrees + 180f) % 360f,
      _ => (off + 180f) % 360f,
    };
  }
}
