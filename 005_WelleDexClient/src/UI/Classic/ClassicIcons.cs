/*
 * Resolves and draws toolbar slot icons. For keeps the slot's own icon list when any entry has a
 * loaded texture; otherwise it looks up one fallback name by slot kind, then by glyph, and uses it
 * only if its texture exists. ForGlyph does the glyph lookup alone. Draw hands slots with
 * secondary icons to SlotArt.DrawPair, and otherwise fits the first loaded icon into the box
 * before SlotArt.DrawIcon draws it.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using WelleDex.Client.Rendering;
using WelleDex.Client.Views;
using WelleDex.Content;

namespace WelleDex.Client.UI.Classic;

/// <summary>Picks the icon texture for a toolbar slot, falling back to a lookup by emote, command,
/// mode or glyph when the slot's own icons have no texture.</summary>
public static class ClassicIcons
{
    public static string[] For(ClientContent content, SlotLook look, BarSlot slot = null)
    {
        // Empty names are skipped before the texture lookup. With null content this check fails,
        // and the check further down also returns look.Icons.
        if (content != null && look.Icons.Any(i => i.Length > 0 && content.Textures.Get(i) != null))
            return look.Icons;

        // Emotes and commands are keyed by slot.Arg, modes by slot.Id. A null slot or an unknown
        // kind or key falls through to the glyph table.
        string icon = slot?.Kind switch
        {
            "emote" => Emotes.Find(slot.Arg)?.Icon,
            "command" => ByCommand.GetValueOrDefault(slot.Arg),
            "mode" => ByMode.GetValueOrDefault(slot.Id),
            _ => null,
        } ?? ByGlyph.GetValueOrDefault(look.Glyph);

        // Falls back to the slot's own list, so the caller still receives an array when no
        // replacement is usable.
        if (icon == null || content?.Textures.Get(icon) == null)
            return look.Icons;
        return new[] { icon };
    }

    /// <summary>The icon for a glyph, or null when there is none or its texture is missing.</summary>
    public static string ForGlyph(ClientContent content, string glyph)
    {
        if (!ByGlyph.TryGetValue(glyph, out var icon) || content?.Textures.Get(icon) == null)
            return null;
        return icon;
    }

    /// <summary>Draws the icons fitted and centred in <paramref name="box"/>, keeping their aspect.</summary>
    public static void Draw(CanvasItem ci, ClientContent content, SlotLook look, string[] icons, Rect2 box, Color modulate)
    {
        if (look.SecondaryIcons.Length != 0 && content != null)
        {
            SlotArt.DrawPair(ci, content, look, box, modulate);
            return;
        }

        // Takes the texture of the first non-empty name that has one loaded.
        var texture = content == null
            ? null
            : icons.Select(i => i.Length > 0 ? content.Textures.Get(i) : null).FirstOrDefault(t => t != null);

        var rect = box;
        if (texture != null)
        {
            // Example: a 64x32 size in a 40x40 box gives scale min(0.625, 1.25) = 0.625, a fitted
            // size of 40x20, and a top-left 10 pixels below the box's top.
            var size = SlotArt.IconCanvas(content, icons) ?? texture.Texture.GetSize();
            float scale = Mathf.Min(box.Size.X / size.X, box.Size.Y / size.Y);
            var fitted = (size * scale).Round();
            rect = new Rect2((box.Position + (box.Size - fitted) / 2f).Round(), fitted);
        }

        // Without a texture the whole box is passed on. The copy swaps in the resolved icons so
        // DrawIcon draws them rather than look.Icons.
        SlotArt.DrawIcon(ci, content, look with { Icons = icons }, rect, modulate);
    }

    private static readonly Dictionary<string, string> ByGlyph = new()
    {
        ["character"] = "ir_charsheet",
        ["command"] = "ir_command",
        ["attack"] = "ir_attack",
        ["rest"] = "ir_rest",
        ["eye"] = "ir_examine",
        ["talk"] = "ir_dialog",
        ["combat"] = "ir_xattack",
        ["search"] = "ir_search",
        ["stealth"] = "ir_stealth",
        ["shield"] = "ir_parry",
        ["magic"] = "ir_cast",
        ["aura"] = "ir_genaura",
        ["emote"] = "ir_emotes",
        ["taunt"] = "ir_taunt",
        ["book"] = "ir_read",
        ["pickup"] = "ir_pickup",
        ["meditate"] = "ir_meditate",
        ["feat"] = "ir_xability",
        ["skill"] = "ir_skillself",
        ["bag"] = "ir_inventory",
        ["potion"] = "ir_drink",
        ["menu"] = "ir_more_sp_ab",
        ["cog"] = "ir_action",
        ["lock"] = "ir_lock",
        ["unlock"] = "ir_unlock",
        ["open"] = "ir_open",
        ["trap"] = "ir_trap",
    };

    private static readonly Dictionary<string, string> ByCommand = new()
    {
        ["attack"] = "ir_attack",
        ["rest"] = "ir_rest",
        ["examine"] = "ir_examine",
        ["talk"] = "ir_dialog",
        ["stance"] = "ir_xattack",
        ["barter"] = "ir_barter",
        ["craft"] = "ir_craft",
        ["attacknearest"] = "ir_attacknearest",
        ["follow"] = "ir_follow",
        ["standground"] = "ir_standgrnd",
        ["guardme"] = "ir_guard",
        ["healme"] = "ir_healme",
    };

    private static readonly Dictionary<int, string> ByMode = new()
    {
        [0] = "ir_search",
        [1] = "ir_stealth",
        [2] = "ir_parry",
        [10] = "ir_defcast",
    };
}
