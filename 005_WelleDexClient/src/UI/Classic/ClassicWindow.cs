using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace WelleDex.Client.UI.Classic;

/// <summary>
/// Base class for the classic interface windows, which share three
/// panel slots on screen with the conversations.
/// </summary>
public abstract partial class ClassicWindow : Control
{
    /// <summary> Whether this window takes one of the panel slots while open. </summary>
    public bool ArrangeWithPanels;

    /// <summary> Whether <see cref="CloseTop"/> may close this window. </summary>
    public bool Closable = true;

    public ClassicContext Ctx;

    public GuiPanel Panel;

    /// <summary> Where the window sits when it holds no panel slot. </summary>
    public Control.LayoutPreset Anchor;
    public Vector2 Offset;

    /// <summary> The open windows, oldest first. </summary>
    static readonly List<ClassicWindow> Stack = new();

    /// <summary>
    /// The controls in the panel slots: left, right and center,
    /// or null where there is none.
    /// </summary>
    static readonly Control[] PanelSlots = new Control[3];

    protected abstract GuiPanel Build();

    /// <summary>
    /// Gives an opening window or conversation a free panel slot,
    /// closing a window to make room when all slots are taken.
    /// </summary>
    static void ArrangeOpen(Control window)
    {
        // Controls that are not windows, such as conversations, always
        // take a slot; windows only when they arrange with the panels.
        if (window is ClassicWindow cw && !cw.ArrangeWithPanels || Array.IndexOf(PanelSlots, window) >= 0)
            return;

        // Frees the slots of panels that went away or were hidden some other way.
        for (var i = 0; i < PanelSlots.Length; i++)
            if (PanelSlots[i] is { } shown && (!GodotObject.IsInstanceValid(shown) || !shown.Visible))
                PanelSlots[i] = null;

        // Slots fill in order left, right, center.
        var free = Array.IndexOf(PanelSlots, null);
        if (free < 0)
        {
            // Closes the oldest window holding a slot, or else the
            // window in the center slot.
            (Stack.FirstOrDefault(w => w != window && Array.IndexOf(PanelSlots, w) >= 0)
                ?? PanelSlots[2] as ClassicWindow)?.Close();

            // Closing a slotted window frees its slot through ArrangeClosed, which may slide the
            // center panel into it, so the free slot is looked up again.
            free = Array.IndexOf(PanelSlots, null);
        }

        // Nothing could be closed, for example when no window holds a slot and the center holds a
        // conversation; the control then opens without a slot.
        if (free < 0)
            return;

        PanelSlots[free] = window;
        PlacePanels();
    }

    /// <summary>
    /// Closes the window in the left slot, or moves another panel
    /// there to the free center slot.
    /// </summary>
    public static void CloseLeftPanel()
    {
        // Any other control in the left slot moves to the center only while the center is free.
        if (PanelSlots[0] is ClassicWindow inventory)
            inventory.Close();
        else if (PanelSlots[0] is { } runner && PanelSlots[2] == null && GodotObject.IsInstanceValid(runner) && runner.Visible)
        {
            PanelSlots[2] = runner;
            PanelSlots[0] = null;
            PlacePanels();
        }
    }

    /// <summary>
    /// Frees the slot of a closing window, so that the others slide
    /// into place instead of leaving gaps.
    /// </summary>
    static void ArrangeClosed(Control window)
    {
        var removed = Array.IndexOf(PanelSlots, window);

        if (removed < 0)
            return;

        // The center panel moves into the freed slot; failing that,
        // the right panel moves to a freed left slot.
        PanelSlots[removed] = null;

        // Only a freed left or right slot takes the center panel; a freed center slot stays empty.
        if (removed < 2 && PanelSlots[2] is { } shifted)
        {
            PanelSlots[removed] = shifted;
            PanelSlots[2] = null;
        }
        else if (removed == 0 && PanelSlots[1] is { } middle)
        {
            PanelSlots[0] = middle;
            PanelSlots[1] = null;
        }

        PlacePanels();
    }

    /// <summary>
    /// Opens a conversation in a panel slot, closing the inventory
    /// and character sheet windows first.
    /// </summary>
    public static void OpenConversation(ClassicConversation conversation)
    {
        // Copied to an array first, because Close removes each window from the stack during the
        // loop.
        foreach (var window in Stack.Where(w => w is ClassicInventoryWindow or Sheets.ClassicCharacterSheet).ToArray())
            window.Close();

        ArrangeOpen(conversation);
    }

    /// <summary> Frees the panel slot of a closed conversation. </summary>
    public static void CloseConversation(ClassicConversation conversation) => ArrangeClosed(conversation);

    /// <summary> Where a panel goes by its slot: left, right or centered. </summary>
    public static Vector2 PanelPosition(Control panel, float width)
    {
        var slot = Array.IndexOf(PanelSlots, panel);
        // The 80 pixels are kept clear on the right. On a 1280-wide screen with a 360-wide panel,
        // spare is 840, so center is x 420 and right is x 840.
        var spare = Math.Max(0f, panel.GetViewportRect().Size.X - 80f - width);

        var x = slot == 2 ? spare / 2 : slot == 1 ? spare : 0f;
        return new Vector2(x, 0f).Floor();
    }

    /// <summary> Re-places the controls in the panel slots. </summary>
    static void PlacePanels()
    {
        foreach (var panel in PanelSlots)
            if (panel is { } shown && GodotObject.IsInstanceValid(shown) && shown.IsInsideTree())
            {
                if (shown is ClassicWindow classicSlot)
                    classicSlot.Place();
                else
                    // Other panels are placed as if 360 wide.
                    shown.Position = PanelPosition(shown, 360);
            }
    }

    /// <summary> Closes the newest open window that accepts it. </summary>
    public static bool CloseTop()
    {
        // Walks newest first, dropping freed or hidden windows on the way; windows that are not
        // closable are skipped but stay on the stack.
        for (var i = Stack.Count - 1; i >= 0; i--)
        {
            var window = Stack[i];

            if (!GodotObject.IsInstanceValid(window) || !window.Visible)
                Stack.RemoveAt(i);
            else if (window.Closable)
            {
                window.Close();
                return true;
            }
        }

        return false;
    }

    public static IReadOnlyList<ClassicWindow> OpenWindows => Stack;

    /// <summary> Forgets the stack, for when the UI is rebuilt for another scene. </summary>
    public static void Forget()
    {
        Stack.Clear();
        Array.Clear(PanelSlots);
    }

    public ClassicAssets Assets => Ctx.Assets;

    public bool IsOpen => Visible;

    public event Action Opened;
    public event Action Closed;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        // Starts hidden, so the Place call at the end of _Ready takes no slot.
        Visible = false;

        Panel = Build();
        AddChild(Panel);

        if (Panel.Get<GuiButton>("XButton") is { } closeButton)
            closeButton.Pressed += Close;

        Size = Panel.Size;

        GetViewport().SizeChanged += Place;

        TreeExiting += () =>
        {
            // Unsubscribed on leaving the tree, so resizing never places a freed window.
            GetViewport().SizeChanged -= Place;
            // A window freed without Close still leaves the stack and its slot.
            Stack.Remove(this);
            ArrangeClosed(this);
        };

        Place();
    }

    /// <summary> Re-reads the game data to display, e.g. when opening the window. </summary>
    public virtual void Refresh() { }

    public void Place()
    {
        if (!IsInsideTree())
            return;

        // A window that stops arranging with the panels gives up its slot on its next placement.
        if (!ArrangeWithPanels)
            ArrangeClosed(this);
        else if (Visible)
            ArrangeOpen(this);

        var screen = GetViewportRect().Size;
        // Falls back to the window's own size while Panel is unset.
        var panelSize = Panel?.Size ?? Size;
        var x = Anchor switch
        {
            Control.LayoutPreset.TopRight or Control.LayoutPreset.CenterRight
                or Control.LayoutPreset.BottomRight or Control.LayoutPreset.RightWide => screen.X - panelSize.X,
            Control.LayoutPreset.Center or Control.LayoutPreset.CenterTop
                or Control.LayoutPreset.CenterBottom => (screen.X - panelSize.X) / 2,
            _ => 0f,
        };
        var y = Anchor switch
        {
            Control.LayoutPreset.BottomLeft or Control.LayoutPreset.CenterBottom
                or Control.LayoutPreset.BottomRight or Control.LayoutPreset.BottomWide => screen.Y - panelSize.Y,
            Control.LayoutPreset.CenterLeft or Control.LayoutPreset.Center
                or Control.LayoutPreset.CenterRight => (screen.Y - panelSize.Y) / 2,
            _ => 0f,
        };

        // A window in a panel slot goes where its slot is; only the
        // mini map keeps its offset there.
        Position = Array.IndexOf(PanelSlots, this) >= 0
            ? PanelPosition(this, this is Sheets.ClassicMiniMap ? 360 : panelSize.X)
                + (this is Sheets.ClassicMiniMap ? Offset : Vector2.Zero)
            : (new Vector2(x, y) + Offset).Floor();
        Size = panelSize;
    }

    public void Toggle()
    {
        if (Visible) Close(); else Open();
    }

    public virtual void Open()
    {
        // Before _Ready has built the panel, opening is ignored.
        if (Panel == null)
            return;

        // Windows arranging with the panels close the open mini maps.
        if (ArrangeWithPanels && this is not Sheets.ClassicMiniMap)
            foreach (var other in Stack.OfType<Sheets.ClassicMiniMap>().ToArray())
                other.Close();

        if (this is Sheets.ClassicMiniMap)
            ClassicSheets.Memorize?.Close();

        // Refreshed before it shows, so the first visible frame has current data.
        Refresh();
        Visible = true;

        // Moves the window to the top of the stack and of its siblings.
        Stack.Remove(this);
        // Removing first keeps each window on the stack once.
        Stack.Add(this);
        // Last child draws over its siblings.
        GetParent()?.MoveChild(this, -1);

        ArrangeOpen(this);
        Place();
        Opened?.Invoke();
    }

    public virtual void Close()
    {
        // Closing a closed window does nothing, so Closed fires once per opening.
        if (!Visible)
            return;

        Visible = false;
        Stack.Remove(this);
        ArrangeClosed(this);
        Closed?.Invoke();
    }
}
