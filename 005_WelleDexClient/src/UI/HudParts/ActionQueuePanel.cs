using System.Linq;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI.HudParts;

/// <summary>The persistent strip of your current action and everything queued behind it, in order. Each entry
/// shows its <b>icon</b> and is a button that asks to cancel just that action. Rebuilt only
/// when the queue changes, not every frame.</summary>
public partial class ActionQueuePanel : HBoxContainer
{
    public ClientSession? Session;
    public HudState? State;

    private string _shown = "";

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeConstantOverride("separation", 4);
        // State must be assigned before the panel enters the tree.
        State.Changed += Refresh;
        
        // Unsubscribes on leaving the tree, so the HudState doesn't keep calling into a freed
        // panel.
        TreeExiting += () => State.Changed -= Refresh;
        Refresh();
    }

    private void Refresh()
    {
        // An unchanged id/action/icon list skips the rebuild. An empty queue matches the initial
        // "", so nothing is built.
        var shape = string.Join(',', State.Queue.Select(a => $"{a.Id}:{a.Action}:{a.Icon}")); //id + icon change what we show
        if (shape == _shown)
            return;
        _shown = shape;
        foreach (var child in GetChildren())
        {
            // Detached at once, so the new buttons lay out alone rather than beside the old ones
            // until they are freed.
            RemoveChild(child);
            child.QueueFree();
        }
        foreach (var action in State!.Queue)
        {
            // Without an icon of its own, the action's number picks a generic one.
            var icon = action.Icon.Length > 0 ? action.Icon //the action's own icon wins
                : (int)action.Action switch
                {
                    5 => "ir_open", //Open
                    6 => "ir_close", //Close
                    7 => "ir_dialog",//Converse
                    3 => "ir_attack",//Attack
                    0 => "ir_moveto",//moveto
                    43 => "ir_moveto",//Moveto
                    1 => "ir_pickup",//Pickup
                    2 => "ir_drop",//Drop
                    17 => "ir_rest", //Rest
                    _ => "ir_use" //Use/Browse/Custom - the default
                };
            var button = new Button
            {
                CustomMinimumSize = new Vector2(42, 42), ExpandIcon = true,
                Icon = Session!.Content?.Textures.Get(icon)?.Texture,
                FocusMode = FocusModeEnum.None,
                TooltipText = (action.Name.Length > 0 ? action.Name + "\n" : "") + "Cancel this action",
            };
            button.AddThemeConstantOverride("icon_max_width", 32);
            button.AddThemeStyleboxOverride("normal", WelleDex.Client.UI.Kit.Styles.Hud(4, 5));
            // Each button captures its own action, so a click cancels just that id.
            button.Pressed += () => Session.Request("clear-actions", new { id = action.Id });
            AddChild(button);
        }
    }
}
