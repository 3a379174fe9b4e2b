namespace WelleDex.Client.Preferences;

/// <summary>interface look, HUD, chat log, overhead text and the game menu backdrop</summary>
public sealed class InterfaceSettings
{
    /// <summary>display scale: 0 = Auto (fit to the screen), otherwise an exact scale</summary>
    public float UiScale { get; set; } = 0f;
    public int ChatFontSize { get; set; } = 15;
    public bool ShowFps { get; set; } = false;
    public bool HighResolutionFont { get; set; }
    public bool QuickbarKeyLabels { get; set; } = true;
    /// <summary>overhead text size in pixels (11..30)</summary>
    public int OverheadTextSize { get; set; } = 16;
    /// <summary>0..2</summary>
    public int TextBubbleMode { get; set; } = 1;
    /// <summary>"" = the default menu scene</summary>
    public string MenuScene { get; set; } = "";

    public bool ChatSplit { get; set; }

    /// <summary>visible chat log lines: 0..60</summary>
    public int ChatLines { get; set; } = 4;
    /// <summary>visible lines of the second chat column: 0..60</summary>
    public int ChatSecondaryLines { get; set; } = 4;
    public List<string> ChatExcluded { get; set; } = [];

    /// <summary>"classic" or "modern"</summary>
    public string Style { get; set; } = "classic";
    /// <summary>
    /// The comparison is case-sensitive, so it relies on Normalize having mapped any value other
    /// than "modern" to "classic".
    /// </summary>
    public bool Classic => Style == "classic";

    internal void Normalize()
    {
        ChatLines = Math.Clamp(ChatLines, 0, 60);
        ChatSecondaryLines = Math.Clamp(ChatSecondaryLines, 0, 60);
        ChatExcluded ??= [];
        // Zero, negative and NaN all mean Auto. The NaN test is needed because NaN fails the <=
        // test and Math.Clamp returns NaN unchanged. Other values are forced into 0.75..2, e.g.
        // 0.3 becomes 0.75.
        UiScale = UiScale <= 0 || float.IsNaN(UiScale) ? 0 : Math.Clamp(UiScale, 0.75f, 2f);
        ChatFontSize = Math.Clamp(ChatFontSize, 11, 24);
        // Zero or negative falls back to the default 16, not the minimum 11.
        OverheadTextSize = OverheadTextSize <= 0 ? 16 : Math.Clamp(OverheadTextSize, 11, 30);
        TextBubbleMode = Math.Clamp(TextBubbleMode, 0, 2);
        MenuScene ??= "";
        // Any other value, including null or "Modern", becomes "classic".
        Style = Style == "modern" ? "modern" : "classic";
    }

    public bool Glass { get; set; } = true;
    public bool CombatText { get; set; } = true;
    public bool OriginalCursors { get; set; } = true;

    /// <summary>
    /// These minima bound ClassicScaleCap. For 1920x1080, min(2.048, 1.44) = 1.44, which rounds to
    /// 1.4.
    /// </summary>
    public const float ClassicMinimumWidth = 937.5f;
    /// <summary>
    /// AutoScale examples: 1080 gives 1, 1440 gives floor(5.58)/4 = 1.25, and 2160 gives 2. A cap
    /// or window below the minimum still yields at least 1.
    /// </summary>
    public const float ClassicMinimumHeight = 750f;

    /// <summary>the scale Auto picks: the window height over 1080 in quarter steps, kept within 1..2</summary>
    public static float AutoScale(int windowHeight) => Math.Clamp(MathF.Floor(windowHeight / 1080f * 4f + 0.25f) / 4f, 1f, 2f);

    /// <summary>the chosen scale, or the Auto one for this window height</summary>
    public float EffectiveScale(int windowHeight) => UiScale > 0 ? UiScale : AutoScale(windowHeight);

    /// <summary>the effective scale, capped so the classic layout fits the window</summary>
    public float ClassicScale(int windowWidth, int windowHeight) =>
        Math.Min(EffectiveScale(windowHeight), ClassicScaleCap(windowWidth, windowHeight));

    /// <summary>the largest scale (in tenths, at least 1) at which the classic minimum size fits the window</summary>
    public static float ClassicScaleCap(int windowWidth, int windowHeight) =>
        Math.Max(1, MathF.Round(Math.Min(windowWidth / ClassicMinimumWidth, windowHeight / ClassicMinimumHeight) * 10, MidpointRounding.AwayFromZero) / 10);
}
