using Godot;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI.FrontEnd;

/// <summary>
/// The options panel as a window over the front end.
/// </summary>
public partial class OptionsWindow : UiTheme.Window
{
    /// <summary>The content, built fresh each time the window is shown.</summary>
    public OptionsView View;

    public static OptionsWindow Create()
    {
        var w = Create<OptionsWindow>("Options", new Vector2(1060f, 700f), "options");
        w.Theme = GameTheme.Theme;
        // Half of the 1060 by 700 size on each side of the centre anchors, so the window sits
        // centred.
        w.AnchorLeft = w.AnchorRight = w.AnchorTop = w.AnchorBottom = 0.5f;
        w.OffsetLeft = -530f;
        w.OffsetRight = 530f;
        w.OffsetTop = -350f;
        w.OffsetBottom = 350f;
        return w;
    }

    public override void _Ready()
    {
        Body.AddThemeConstantOverride("separation", 0);

        VisibilityChanged += () =>
        {
            if (!Visible) return;
            // Every show discards the previous view, so no page state carries over between
            // openings.
            View?.QueueFree();
            // Calls base.Close, since the override would pass the request back to the view again.
            View = new OptionsView { Done = () => base.Close() };
            Body.AddChild(View);
        };
    }

    /// <summary>Close asks the view first while it is showing; the view closes the window through
    /// <c>Done</c> once it is ready to.</summary>
    public override void Close()
    {
        if (View != null && GodotObject.IsInstanceValid(View) && Visible)
        {
            View.RequestClose();
            return;
        }
        base.Close();
    }

    /// <summary>Open on a given page. The page is shown deferred, after the view has been built.</summary>
    public void Open(OptionsView.Page page = OptionsView.Page.Graphics)
    {
        // Showing triggers the rebuild in VisibilityChanged.
        Visible = true;
        Callable.From(() => View?.Show(page)).CallDeferred();
    }
}
