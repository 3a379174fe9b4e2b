using System;
using System.Collections.Generic;
using System.Linq;
using WelleDex.Client.UI.CharGen;
using WelleDex.Client.UI.Classic.Creation;
using WelleDex.Client.UI.FrontEnd;
using Godot;

namespace WelleDex.Client.UI.Classic;

/// <summary>
/// The original Aurora interface running on top of a live client session —
/// the runtime switch between modern and classic interface.
///
/// Attach wires the classic parts once content is live (a content swap
/// re-wires). Everything overridden at attach is captured first and restored
/// on Remove, so a swap back is a modern run.
/// </summary>
public static class ClassicGame
{
    /// <summary>
    /// Current is set from Attach onward, and _attached reports whether the live wiring in
    /// AttachLive has actually run.
    /// </summary>
    public static ClassicContext? Current { get; private set; }
    private static ModernWiring? _modern;
    private static bool _attached;

    public static void Attach(ClassicContext ctx)
    {
        // Only one context at a time; a second Attach without Remove is ignored.
        if (Current is not null) return;
        Current = ctx;
        _attached = false;
        // Classic windows can be closed even while wiring still waits for content.
        WindowStack.CloseClassic = ClassicWindow.CloseTop;
        if (ctx.Session.Content is not null) AttachLive(ctx);
        else ctx.Session.AreaLoaded += OnLive;

        // OnLive unsubscribes itself only once content exists, so areas loaded without content
        // keep it waiting.
        void OnLive()
        {
            if (ctx.Session.Content is null) return;
            ctx.Session.AreaLoaded -= OnLive;
            AttachLive(ctx);
        }
    }

    /// <summary>Content swap: the overlay re-points at the new world payload.</summary>
    private static void ReloadContent()
    {
        // The full restore comes before the recapture, so the new ModernWiring records modern
        // handlers rather than classic ones.
        if (Current is { } c) { Remove(); Attach(c); }
    }

    public static void Remove()
    {
        if (Current is not { } c) return;
        c.Session.ModuleCleared -= ReloadContent;
        if (_attached)
        {
            // Parts are detached in reverse attach order.
            ClassicPlayerList.Detach(c);
            ClassicRest.Detach();
            ClassicDialogs.Detach(c);
            ClassicSheets.Detach(c);
            ClassicInventory.Detach(c);
            ClassicHud.Detach(c);
            ClassicWindow.Forget();
            // Restore comes after the parts detach, so the modern delegates and visibility are
            // applied last.
            _modern?.Restore(c);
        }
        _modern = null;
        _attached = false;
        Current = null;
        WindowStack.CloseClassic = null;
    }

    /// <summary>
    /// Leaves classic mode without restoring the modern wiring: only the
    /// runtime's own windows and state are dropped.
    /// </summary>
    public static void Detach()
    {
        // The classic delegates on Input and Hud are left in place here.
        if (Current is { } c)
        {
            c.Session.ModuleCleared -= ReloadContent;
            ClassicPlayerList.Detach(c);
        }
        ClassicRest.Detach();
        Current = null;
        _modern = null;
        _attached = false;
        WindowStack.CloseClassic = null;
    }

    /// <summary>
    /// Classic body, once content is up: every classic part is wired from this
    /// one pass, for the context that is still current.
    /// </summary>
    private static void AttachLive(ClassicContext c)
    {
        // This stops a handler that outlived its context, and a second wiring pass.
        if (Current != c || _attached) return;
        _attached = true;
        c.Session.ModuleCleared += ReloadContent;
        // Capture must run before any part attaches, because the parts overwrite these delegates
        // and visibilities.
        _modern = ModernWiring.Capture(c);
        ClassicHud.Attach(c);
        ClassicInventory.Attach(c);
        ClassicSheets.Attach(c);
        ClassicDialogs.Attach(c);
        ClassicRest.Attach(c);
        ClassicPlayerList.Attach(c);
    }

    /// <summary>Everything attach overrides, captured so Remove can put it back.</summary>
    private sealed class ModernWiring
    {
        private Action? _inv, _char, _journal, _map, _book, _menu, _hudChar, _hudInv, _hudBook, _hudJournal, _hudMap, _hudMenu;
        private Action<int>? _cycle;
        private Action<string>? _feedback;
        private Action<bool, bool, string>? _death;
        private PlayerFx? _fx;
        private Node.ProcessModeEnum _chatInput;
        private readonly List<(CanvasItem Item, bool Visible)> _shown = [];

        public static ModernWiring Capture(ClassicContext c)
        {
            var m = new ModernWiring
            {
                _inv = c.Input.ToggleInventory, _char = c.Input.ToggleCharacter,
                _journal = c.Input.ToggleJournal, _map = c.Input.ToggleMap,
                _book = c.Input.ToggleSpellbook, _menu = c.Input.OpenGameMenu,
                _cycle = c.Input.CycleInventory,
                _hudChar = c.Hud.OpenCharacter, _hudInv = c.Hud.OpenInventory,
                _hudBook = c.Hud.OpenSpellbook, _hudJournal = c.Hud.OpenJournal,
                _hudMap = c.Hud.OpenMap, _hudMenu = c.Hud.OpenMenu,
                _feedback = c.ActionBar.User.Feedback,
                _chatInput = c.ChatInput.ProcessMode,
                _fx = c.Main.GetChildren().OfType<PlayerFx>().FirstOrDefault(),
            };
            // This stays null when Main has no PlayerFx child.
            m._death = m._fx?.DeathPanel;
            var h = c.Hud;
            // Each item's visibility is recorded so Restore returns it to its own prior state.
            foreach (var t in new CanvasItem[]
                     { h.Player, h.Queue, h.Party, h.Target, h.Toasts, h.AreaTitle })
                m._shown.Add((t, t.Visible));
            foreach (var dlg in c.Dialog.GetChildren().OfType<CanvasItem>())
                m._shown.Add((dlg, dlg.Visible));
            return m;
        }

        public void Restore(ClassicContext c)
        {
            c.Input.ToggleInventory = _inv; c.Input.ToggleCharacter = _char;
            c.Input.ToggleJournal = _journal; c.Input.ToggleMap = _map;
            c.Input.ToggleSpellbook = _book; c.Input.OpenGameMenu = _menu;
            c.Input.CycleInventory = _cycle;
            c.Hud.OpenCharacter = _hudChar; c.Hud.OpenInventory = _hudInv;
            c.Hud.OpenSpellbook = _hudBook; c.Hud.OpenJournal = _hudJournal;
            c.Hud.OpenMap = _hudMap; c.Hud.OpenMenu = _hudMenu;
            c.ActionBar.User.Feedback = _feedback;
            c.ChatInput.ProcessMode = _chatInput;
            // PlayerFx and the HUD items may have been freed since capture.
            if (_fx is not null && GodotObject.IsInstanceValid(_fx)) _fx.DeathPanel = _death;
            foreach (var (item, v) in _shown)
                if (GodotObject.IsInstanceValid(item)) item.Visible = v;
            // The refresh runs after visibility is restored, so the HUD recomputes from the modern
            // state.
            c.Hud.RefreshWorldPieces();
            c.State.Refresh();
        }
    }
}
