using System.Linq;
using Godot;
using WelleDex.Game;
using WelleDex.Net;

namespace WelleDex.Client.UI.Classic;

/// <summary>Conversation, the game menu, death, and the portal
/// screen.</summary>
public static class ClassicDialogs {
    public static ClassicConversation Conversation { get; private set; }
    public static ClassicGameMenu Menu { get; private set; }
    public static ClassicDeath Death { get; private set; }
    public static CanvasLayer Layer { get; private set; }

    /// <summary>The popup layer's host, for classic windows raised over the
    /// panels.</summary>
    public static Control PopupHost => Layer?.GetChildOrNull<Control>(0);

    public static void Attach(ClassicContext ctx) {
        bool single = ctx.Input.SinglePlayer;
        // Hide every existing dialog child so the modern dialogs do not show alongside the classic
        // conversation.
        foreach (var c in ctx.Dialog.GetChildren().OfType<CanvasItem>())
            c.Visible = false;

        Conversation = new ClassicConversation {
            Ctx = ctx, Name = "ClassicConversation" };
        (ctx.Dialog.GetParent() ?? ctx.Hud).AddChild(Conversation);

        // Modal popups above the HUD.
        Layer = new CanvasLayer { Layer = 10, Name = "ClassicDialogs" };
        ctx.Main.AddChild(Layer);
        // The full-rect host ignores the mouse, so clicks reach the game when no popup covers it.
        // PopupHost returns this node as the layer's first child.
        var host = new Control { Name = "Host", MouseFilter = Control.MouseFilterEnum.Ignore };
        host.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        Layer.AddChild(host);

        Death = new ClassicDeath {
            Ctx = ctx, SinglePlayer = single, Name = "ClassicDeath" };
        host.AddChild(Death);
        // Player death opens the classic panel.
        var fx = ctx.Main.GetChildren()
            .OfType<PlayerFx>().FirstOrDefault();
        // Without a PlayerFx under Main, player death does not open the classic panel.
        if (fx != null) fx.DeathPanel = Death.Show;
        Menu = new ClassicGameMenu {
            Ctx = ctx, SinglePlayer = single, Name = "ClassicGameMenu" };
        host.AddChild(Menu);

        // Toggle action and the modern menu button open the classic surface.
        ctx.Input.OpenGameMenu = Menu.Toggle;
        ctx.Hud.OpenMenu = Menu.Toggle;

        // Portal prompts open the classic portal screen.
        PortalPrompt.ClassicView = () => ClassicPortal.Create(host, ctx.Assets);
        }

    /// <summary>Close the classic surfaces and free them.</summary>
    public static void Detach(ClassicContext ctx) {
        if (Menu is { } menu && GodotObject.IsInstanceValid(menu) && menu.Visible)
            menu.Close();
        // Menu and Death sit under the layer's host, so freeing the layer frees them too.
        if (Conversation is { } conv && GodotObject.IsInstanceValid(conv)) conv.QueueFree();
        if (Layer is { } layer && GodotObject.IsInstanceValid(layer)) layer.QueueFree();
        // Clearing these makes PopupHost and the other properties return null once detached.
        Conversation = null; Menu = null; Death = null; Layer = null;
        PortalPrompt.ClassicView = null;
        }
    }
