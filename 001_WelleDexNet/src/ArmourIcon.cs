namespace WelleDex.Net;

using System;
using System.Collections.Generic;

/// <summary>Paper-doll armour icon layers: each visible armour part's icon, recoloured per
/// colour channel.</summary>
public static class ArmourIcon
{
    /// <summary>
    /// Model is the index passed to `model` and Colours the colour part passed to `colour`; the two
    /// shoulder entries pair model 15 with colour part 14 and the reverse.
    /// </summary>
    public readonly record struct Part(string Icon, int Model, int Colours, string Hide);

    // (icon, model, colours, hide)
    public static readonly Part[] Parts =
    [
        new("pelvis", 6, 6, "HIDEPELVIS"),
        new("chest", 7, 7, "HIDECHEST"),
        new("belt", 8, 8, "HIDEBELT"),
        new("shol", 15, 14, "HIDESHOL"),
        new("shor", 14, 15, "HIDESHOR"),
    ];

    public const int Pelvis = 6, Chest = 7, Belt = 8, RShoulder = 14, LShoulder = 15, Robe = 18;

    // The layer slot each of the six colour channels is written to.
    private static readonly int[] ChannelLayers = [6, 7, 4, 5, 2, 3];

    /// <summary>Icon layers for the worn armour parts, then the robe if one is worn.
    /// `hasIcon` tells whether an icon exists; `robeHides` whether the robe hides a part.</summary>
    public static string[] Layers(bool female, Func<int, int> model, Func<int, int> colour,
        Func<string, bool> hasIcon, Func<string, bool> robeHides)
    {
        string pfx = female ? "ipf_" : "ipm_";
        int robe = model(Robe);
        var layers = new List<string>();
        void add(string resref, int colourPart)
        {
            if (!hasIcon(resref)) return;
            // Ten bytes give a 20-character hex suffix; only the slots named in ChannelLayers are
            // set, the rest stay zero.
            var layer = new byte[10];
            // A part's own colour outside 0..175 (and the robe, which has none) falls back to the
            // item's colour for that channel, clamped into the layer's range.
            for (int p = 0; p < 6; p++)
            {
                // Per-part colours start at index 6, six per part: colour part 7, channel 2 reads
                // 6 + 42 + 2 = 50. The robe's 255 always fails the range check below.
                int c = colourPart < 0 ? 255 : colour(6 + colourPart * 6 + p);
                if (c is < 0 or > 175) c = colour(p);
                layer[ChannelLayers[p]] = (byte)Math.Clamp(c, 0, 175);
            }
            layers.Add($"iconplt:{resref}:{Convert.ToHexString(layer)}");
        }
        foreach (var part in Parts)
        {
            int m = model(part.Model);
            if (m <= 0) continue;
            if (robe > 0 && robeHides(part.Hide)) continue;
            // The model number is zero-padded to three digits: model 7 on a female gives
            // "ipf_chest007".
            add($"{pfx}{part.Icon}{m:000}", part.Colours);
        }
        // The robe is added last, after every armour part.
        if (robe > 0) add($"{pfx}robe{robe:000}", -1);
        return [.. layers];
    }
}
