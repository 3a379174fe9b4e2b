using Godot;

namespace WelleDex.Client.UI.Kit;

/// <summary>
/// The client's colour vocabulary - the one place a hex value is allowed to live.
/// Everything else asks for a name here, so a re-skin is a one-file change.
/// </summary>
/// <remarks>
/// Direction: dark parchment panels, warm gold for money / highlights / the selected item,
/// muted red for danger, green for "equipped / good", and everything legible at a glance.
/// UI chrome only - never game world art.
/// </remarks>
public static class Palette
{
    /// The corner radius used across the UI, so windows and panels share it.
    public const int Radius = 10;
    public const int RadiusSmall = 6;
    public const int RadiusLarge = 14;

    /// Spacing scale (px). Containers default to this, so callers rarely pass their own.
    public const int Space1 = 4;
    public const int Space2 = 8;
    public const int Space3 = 12;
    public const int Space4 = 16;
    public const int Space5 = 24;
    public const int Space6 = 32;

    /// Font sizes, named by role rather than by number.
    public const int FontCaption = 12;
    public const int FontSmall = 13;
    public const int FontBody = 15;
    public const int FontLarge = 17;
    public const int FontTitle = 20;
    public const int FontHeading = 26;
    public const int FontDisplay = 40;

    /// A Color as the 7-char hex BBCode `[color=…]` takes.
    public static string Hex(Color c) => "#" + c.ToHtml(false);

    // --- Surfaces (dark, from deepest at the world edge up, to lightest at the pop-up layer)
    public static readonly Color Bg0 = new("0a0b0fef");   // deepest behind windows
    public static readonly Color Bg1 = new("111319");     // window/panel fill (near-opaque)
    public static readonly Color Bg2 = new("181b23");     // raised surface (inset widget, page bg)
    public static readonly Color Bg3 = new("222632");     // hover, or a control on a Bg2 page
    public static readonly Color Bg4 = new("2c3140");     // pressed / deep inset
    /// <summary>
    /// Black at 55% alpha darkens whatever is under it.
    /// </summary>
    public static readonly Color Scrim = new(0f, 0f, 0f, 0.55f);  // modal veil

    // --- Borders / dividers - the whole app uses these two; the strong one is a real
    // section edge, the faint one is a row divider.
    public static readonly Color Line       = new(1f, 1f, 1f, 0.07f);
    public static readonly Color LineStrong = new(1f, 1f, 1f, 0.14f);

    // --- Accents
    public static readonly Color Accent       = new("d4a657");   // gold: money, headers, actions
    public static readonly Color AccentBright = new("f2cf86");   // gold hover / selected-item highlight
    public static readonly Color AccentDim    = new("8c6c36");   // gold for a pressed button fill
    /// <summary>
    /// The same hue as Accent: d4/a6/57 = 212/166/87 of 255, about 0.83/0.65/0.34, here at 0.18
    /// alpha.
    /// </summary>
    public static readonly Color AccentGlow   = new(0.83f, 0.65f, 0.34f, 0.18f); // selection glow, so it reads as "active" at a glance

    // --- Text
    public static readonly Color Text          = new("ece7dc");  // primary
    public static readonly Color TextSecondary = new("aba596");  // secondary
    public static readonly Color TextMuted     = new("6f6b63");  // muted:captions, hints, placeholders
    public static readonly Color TextOnAccent  = new("1a1408");

    // --- Status
    public static readonly Color Health      = new("c8463c");  // health fill (red)
    public static readonly Color HealthBright = new("e8685a"); // health drain flash
    public static readonly Color HealthTrail = new("f0c89a");  // health "ghost" remainder
    public static readonly Color TempHealth  = new("6fa8dc");
    public static readonly Color Mana        = new("4a8fd8");  // mana fill (blue)
    public static readonly Color Xp          = new("b48cf0");  // xp fill (purple)
    public static readonly Color Success     = new("6fbf73");
    public static readonly Color Warning     = new("e0a040");
    public static readonly Color Danger      = new("e05a4f");
    public static readonly Color Info        = new("7fb0e8");
    /// <summary>
    /// Hostile has the same value as Danger, and Friendly the same as Success. Each is its own
    /// field, so changing one leaves the other as it was.
    /// </summary>
    public static readonly Color Hostile     = new("e05a4f");  // entity-hp bar: red
    public static readonly Color Friendly    = new("6fbf73");  // entity-hp bar: green
    public static readonly Color Neutral     = new("e0c060");  // entity-hp bar: gold

    /// <summary>Blue-violet: magical properties, potion/scroll effects.</summary>
    public static readonly Color Magic = new("8fb4ff");

    /// <summary>Violet-pink: a plot item. Distinct from <see cref="Xp"/> despite both
    /// being in the same cool part of the wheel.</summary>
    public static readonly Color Plot = new("e7a6ff");

    // --- Chat channels (per-channel line colour)
    public static readonly Color ChatTalk    = new("ece7dc");
    public static readonly Color ChatShout   = new("f0c060");
    public static readonly Color ChatWhisper = new("a8a8cc");
    public static readonly Color ChatServer  = new("b0e0b0");
    public static readonly Color ChatParty   = new("80c0ff");
    public static readonly Color ChatDm      = new("e090ff");
    public static readonly Color ChatTell    = new("6fe0d0");
}
