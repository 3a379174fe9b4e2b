using Godot;

namespace WelleDex.Client.UI.Kit;

/// <summary>
/// Gives a tooltip the same card as every other tooltip.
///
/// The card's panel is <see cref="Styles.Tooltip"/>. When the card sits directly in a
/// <c>Window</c>, that window's own panel is replaced by an empty one and its background made
/// transparent, so the card is the only panel drawn.
/// </summary>
public partial class TooltipCard : PanelContainer
{
    // Wrap a built content control in the card. Every tooltip builder returns one of these
    // rather than the bare content, so callers stop wrapping them one by one.
    public static TooltipCard Wrap(Control content)
    {
        // Ignore, so the card never takes mouse input from what is under it.
        var card = new TooltipCard { MouseFilter = MouseFilterEnum.Ignore };
        card.AddThemeStyleboxOverride("panel", Styles.Tooltip());
        card.AddChild(content);
        return card;
    }

    public override void _EnterTree()
    {
        // This only acts on a direct Window parent. A card nested deeper leaves the window's own
        // panel drawn.
        if (GetParent() is Window window)
        {
            window.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
            window.TransparentBg = true;
        }
    }
}
