using System.Linq;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.HudParts;
using Godot;

namespace WelleDex.Client.UI.Classic;

/// <summary>
/// Classic hosting for the gameplay HUD: one root node for the classic widget
/// tree, placed on the modern HUD.
/// </summary>
public static class ClassicHud
{
    public static ClassicHudRoot? Current { get; private set; }

    public static void Attach(ClassicContext ctx) => AttachParts(ctx);

    private static void AttachParts(ClassicContext ctx)
    {
        var root = new ClassicHudRoot { Ctx = ctx, Name = nameof(ClassicHud) };
        ctx.Hud.AddChild(root);
        // Taking chat's index puts the root just before chat, so chat draws over the classic HUD.
        ctx.Hud.MoveChild(root, ctx.Chat.GetIndex());  // beneath chat
        Current = root;
        // The root clears Current only when it is still current, so a freed older root leaves a
        // newer one alone.
        root.TreeExiting += () => { if (Current == root) Current = null; };
    }

    public static void Detach(ClassicContext ctx) => DetachParts(ctx);

    private static void DetachParts(ClassicContext ctx)
    {
        // Player effects go back to the modern player panel.
        ctx.Main.GetChildren().OfType<PlayerFx>().FirstOrDefault()
            ?.SetEffectsHost(ctx.Hud.Player.Effects);
        // The radial skin belongs to the classic session; the modern menu
        // redraws without it.
        foreach (var r in ctx.Hud.GetChildren().OfType<RadialMenu>())
        {
            r.Skin = null;
            r.QueueRedraw();
        }
        // QueueFree is deferred, and clearing Current now makes the later TreeExiting skip its
        // reset.
        if (Current is { } root && GodotObject.IsInstanceValid(root)) root.QueueFree();
        Current = null;
    }
}
