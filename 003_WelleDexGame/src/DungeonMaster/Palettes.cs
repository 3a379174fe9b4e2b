/*
 * Builds toolset palette trees for each palette kind and caches them by kind key, ignoring case.
 * Tree reads the custom palette resource and then the standard one, and turns each one's MAIN list
 * into nested nodes through ReadList. It then prunes folders without blueprints and keeps a
 * category only if it still has children. Blueprints walks the cached trees and returns the nodes
 * that carry a ResRef. A node's name falls back from NAME to the talk-table string and then to
 * ResRef.
 */
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using OT = WelleDex.Game.Objects.ObjectType;

namespace WelleDex.Game.DungeonMaster;

public sealed class PaletteNode
{
    public string Name = "";
    public string ResRef = "";
    public int Id = -1;
    public float CR = -1f;
    public string Faction = "";

    /// <summary>
    /// A node is a blueprint exactly when its ResRef is non-empty; folder nodes leave ResRef empty.
    /// </summary>
    public bool IsBlueprint => ResRef.Length > 0;
    public List<PaletteNode> Children = new();

    /// <summary>
    /// A blueprint counts as 1 even if it has children; a folder holding two blueprints and an
    /// empty subfolder counts 2.
    /// </summary>
    public int CountBlueprints() => IsBlueprint ? 1 : Children.Sum(c => c.CountBlueprints());
}

/// <summary>One column of the paletter: list kind, pal file, toolset object mask, resource type.</summary>
public sealed record PaletteKind(string Key, string Palette, int ObjectType, ushort ResType, string Title);

/// <summary>
/// Toolset paletter trees. MAIN children are folders with the blueprints in their LIST. The custom
/// palette comes first, then the standard one, each as its own top-level category.
/// </summary>
public sealed class Palettes
{
    public static readonly PaletteKind[] Kinds =
    {
        new("creature",  "creaturepal",  (int)OT.Creature,  ResType.Utc, "Creatures"),
        new("item",      "itempal",      (int)OT.Item,      ResType.Uti, "Items"),
        new("placeable", "placeablepal", (int)OT.Placeable, ResType.Utp, "Placeables"),
        new("encounter", "encounterpal", (int)OT.Encounter, ResType.Ute, "Encounters"),
        new("waypoint",  "waypointpal",  (int)OT.Waypoint,  ResType.Utw, "Waypoints"),
        new("trigger",   "triggerpal",   (int)OT.Trigger,   ResType.Utt, "Triggers"),
        new("sound",     "soundpal",     16384,        ResType.Uts, "Sounds"),
        new("store",     "storepal",     (int)OT.Store,     ResType.Utm, "Stores"),
    };

    /// <summary>
    /// Unknown keys give null.
    /// </summary>
    public static PaletteKind? Kind(string key) => Kinds.FirstOrDefault(k => k.Key.Equals(key, StringComparison.OrdinalIgnoreCase));

    private readonly World _world;
    private readonly Dictionary<string, List<PaletteNode>> _trees = new(StringComparer.OrdinalIgnoreCase);

    public Palettes(World world) => _world = world;

    public List<PaletteNode> Tree(PaletteKind kind)
    {
        // A hit returns the same list instance. A kind with neither resource caches an empty list
        // and is not read again.
        if (_trees.TryGetValue(kind.Key, out var cached))
            return cached;

        var categories = new List<PaletteNode>();
        // Custom is read first so it comes first in the result.
        foreach (var (part, name) in new[] { ("cus", "Custom"), ("std", "Standard") })
        {
            var g = _world.Resources.ReadGff(kind.Palette + part, 2030);
            if (g == null) continue;
            var cat = new PaletteNode { Name = name, Children = ReadList(g.GetList("MAIN")) };
            // Pruning runs before the count check, so a category whose folders hold no blueprints
            // is dropped.
            Prune(cat);
            if (cat.Children.Count > 0) categories.Add(cat);
        }
        return _trees[kind.Key] = categories;
    }

    /// <summary>
    /// Flatten yields each parent before its children, so blueprints come out in depth-first tree
    /// order.
    /// </summary>
    public IEnumerable<PaletteNode> Blueprints(PaletteKind kind)
        => Tree(kind).SelectMany(Flatten).Where(n => n.IsBlueprint);

    private static IEnumerable<PaletteNode> Flatten(PaletteNode n)
        => new[] { n }.Concat(n.Children.SelectMany(Flatten));

    private List<PaletteNode> ReadList(List<GffStruct> list)
    {
        var result = new List<PaletteNode>(list.Count);
        foreach (var s in list)
        {
            var node = new PaletteNode
            {
                Name = NodeName(s),
                ResRef = s.GetString("RESREF", ""),
                Id = s.Has("ID") ? (int)s.GetInt("ID") : -1,
                CR = s.Has("CR") ? s.GetFloat("CR", (float)s.GetInt("CR")) : -1f,
                Faction = s.GetString("FACTION", ""),
            };
            // This also covers a STRREF that resolves to an empty string.
            if (node.Name.Length == 0) node.Name = node.ResRef;
            node.Children = ReadList(s.GetList("LIST"));
            result.Add(node);
        }
        return result;
    }

    /// <summary>Display name: NAME if the entry has one, else the string it points at, else RESREF.</summary>
    private string NodeName(GffStruct s)
    {
        var n = s.GetString("NAME", "");
        if (n.Length > 0) return n;
        if (s.Has("STRREF")) return _world.Resources.TlkString((uint)s.GetInt("STRREF"));
        return "";
    }

    /// <summary>Drop folders that end up without any blueprint.</summary>
    private static void Prune(PaletteNode n)
    {
        // Children are pruned first, so in A > B with B empty, B is removed and then A, now
        // childless, is removed by its parent.
        foreach (var c in n.Children) Prune(c);
        // Blueprints stay regardless of their children.
        n.Children.RemoveAll(c => !c.IsBlueprint && c.Children.Count == 0);
    }
}
