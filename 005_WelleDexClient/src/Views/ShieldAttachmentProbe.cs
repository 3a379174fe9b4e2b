using System.Text;
using System.Text.Json;
using WelleDex.Net;

namespace WelleDex.Client.Views;

/// <summary>
/// Runtime invariant for authored held-item attachments: every supported
/// baseitems row/category slot resolves to its concrete WelleDex hand bone
/// through both the model/animation render path and part-only server
/// appearances. Models and row indices are deliberately distinct.
/// </summary>
public static class ShieldAttachmentProbe
{
    public static int Run(string directory)
    {
        // Created outside the try, so if this fails the exception reaches the caller and no
        // failure report is written.
        Directory.CreateDirectory(directory);
        var checks = new List<string>();
        // Throws on the first failed condition, so checks only ever lists passed labels and the
        // catch block writes the failing label into failure.txt.
        void Check(bool condition, string label)
        {
            if (!condition) throw new InvalidOperationException(label);
            checks.Add(label);
        }

        try
        {
            var source = new Source();
            // Deliberately no baseitemcategories override: this must exercise the data
            // repository's exact OEI fallback and shared-reference contract rather than
            // a probe-specific category resource.
            source.Add("baseitems", 2017,
                "2DA V2.0\n\nBaseAC ItemClass ModelType\n"
                + "14 0 probe 0\n56 **** probe 0\n57 -1 probe 0\n"
                + "200 3 probe 0\n201 0 probe 0\n");
            source.Add("appearance", 2017, "2DA V2.0\n\nRACE\n0 h\n");
            source.Add("pmh0", 2002,
                "newmodel pmh0\nbeginmodelgeom pmh0\n"
                + "node dummy root\nparent NULL\nendnode\n"
                + "node dummy rhand\nparent root\nendnode\n"
                + "node dummy lhand\nparent root\nendnode\n"
                + "node dummy lforearm\nparent root\nendnode\n"
                + "endmodelgeom pmh0\ndonemodel pmh0\n");
            source.Add("probe_001", 2002,
                "newmodel probe_001\nbeginmodelgeom probe_001\nnode trimesh marker\n"
                + "parent NULL\nverts 3\n0 0 0\n1 0 0\n0 1 0\n"
                + "faces 1\n0 1 2 1 0 1 2 0\nendnode\nendmodelgeom probe_001\ndonemodel probe_001\n");
            var paths = new WelleDex.Aurora.Resources.GamePaths(directory, directory, "en");
            var resources = new WelleDex.Aurora.Resources.ResMan(paths);
            resources.Add(source);
            var content = new ClientContent(resources);
            var male = content.Models.Get("pmh0")
                ?? throw new InvalidOperationException("authored skeleton did not load");
            // Checked up front so that a later attachment failure cannot just be this mesh failing
            // to load.
            Check(content.Models.Get("probe_001")?.Parts.Any(p => p.Mesh != null) == true,
                "authored held mesh loads");

            // Row 200 appears with slots 32 and 16 and expects different bones, so the bone
            // depends on the slot as well as the row.
            var rows = new[]
            {
                (row: 200, slot: 32, bone: "lforearm"), // Small Shield visual category 3
                (row: 201, slot: 32, bone: "lhand"),    // Tower Shield shared category 0
                (row: 14, slot: 32, bone: "lhand"),     // Torch visual category 0
                (row: 56, slot: 32, bone: "lhand"),     // Lantern visual category 0
                (row: 57, slot: 32, bone: "lhand"),     // Bullseye visual category 0
                (row: 200, slot: 16, bone: "rhand"),    // Right-hand slot remains dynamic
            };
            foreach (var item in rows)
            {
                var items = new Appearance
                {
                    Equipment = [new ItemVisual { BaseItem = item.row, Slot = item.slot }],
                };
                // Every row goes through both builders: false attaches to the loaded skeleton,
                // true builds from parts alone.
                foreach (bool part in new[] { false, true })
                {
                    var model = part
                        ? PartBasedBuilder.Build(items, content)
                        : PartBasedBuilder.WithHeldItems(male, items, content);
                    // Single throws if the marker is missing or duplicated, and its Parent is an
                    // index into the same Parts list.
                    int marker = model.Parts.Single(p => p.Name == "marker").Parent;
                    Check(model.Parts[marker].Name == item.bone,
                        $"{(part ? "part" : "whole")}: row {item.row}, slot {item.slot} attaches to {item.bone}");
                }
            }
            // Runs after every whole-path build, so attaching held items must not have added the
            // marker to the cached skeleton.
            Check(male.Parts.All(p => p.Name != "marker"), "cached skeleton remains unchanged");

            // The part-only path also owns items a client already learned to be hidden;
            // otherwise it would resurface their geometry.
            var hidden = new Appearance
            {
                Equipment = [new ItemVisual { BaseItem = 200, Slot = 32 }],
            };
            // Row 200 in slot 32 attached the marker above; passing slot 32 here must drop it.
            Check(PartBasedBuilder.WithHeldItems(male, hidden, content, 32)
                .Parts.All(p => p.Name != "marker"), "hidden equipment remains hidden");

            File.WriteAllText(Path.Combine(directory, "result.json"),
                JsonSerializer.Serialize(new { checks }, new JsonSerializerOptions { WriteIndented = true }));
            Godot.GD.Print($"[shield-attachment] {checks.Count} checks passed");
            return 0;
        }
        catch (Exception ex)
        {
            File.WriteAllText(Path.Combine(directory, "failure.txt"), ex.ToString());
            Godot.GD.PrintErr(ex);
            return 1;
        }
    }

    /// <summary>Small resource fixture with the real case-folded ResMan lookup contract.</summary>
    private sealed class Source : WelleDex.Aurora.Resources.IResourceSource
    {
        public readonly Dictionary<WelleDex.Aurora.Resources.ResKey, byte[]> Data = new();
        public string Description => "authored shield attachment probe";
        public IEnumerable<WelleDex.Aurora.Resources.ResKey> Keys => Data.Keys;
        public bool Contains(WelleDex.Aurora.Resources.ResKey key) => Data.ContainsKey(key);
        public byte[]? Read(WelleDex.Aurora.Resources.ResKey key) => Data.GetValueOrDefault(key);
        /// <summary>
        /// A repeated name and type overwrites the earlier bytes.
        /// </summary>
        public void Add(string name, ushort type, string text) =>
            Data[WelleDex.Aurora.Resources.ResKey.Of(name, type)] = Encoding.UTF8.GetBytes(text);
    }
}
