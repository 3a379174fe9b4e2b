using System.Collections.Generic;
using Godot;
using WelleDex.Client.UI.Classic.Sheets;
using WelleDex.Net.Nwn;

namespace WelleDex.Client.UI.Classic;

/// <summary>The character sheet, spellbook, memorise, journal, the two map
/// windows, and the examine panel. Each is a <see cref="ClassicWindow"/>;
/// <see cref="Attach"/> stands them up and routes the modern HUD's
/// panel toggles to them.</summary>
public static class ClassicSheets {
    public static ClassicCharacterSheet Character { get; private set; }
    public static ClassicSpellbookWindow Spellbook { get; private set; }
    public static ClassicMemorizeWindow Memorize { get; private set; }
    public static ClassicJournal Journal { get; private set; }
    public static ClassicMiniMap MiniMap { get; private set; }
    public static ClassicAreaMap AreaMap { get; private set; }
    public static ClassicExamine Examine { get; private set; }

    static SpellbookModel Model;

    public static void Attach(ClassicContext ctx) {
        var hud = ctx.Hud;
        Character = Add(hud, new ClassicCharacterSheet {
            ArrangeWithPanels = true, Ctx = ctx,
            Name = "ClassicCharacter",
            LevelUpRequested = () => ctx.OpenLevelUp() });
        var model = new SpellbookModel(ctx);   // shared by both windows; disposed in Detach
        Spellbook = Add(hud, new ClassicSpellbookWindow {
            ArrangeWithPanels = true, Ctx = ctx,
            Name = "ClassicSpellbook", Model = model });
        Memorize = Add(hud, new ClassicMemorizeWindow {
            ArrangeWithPanels = true, Ctx = ctx, Name = "ClassicMemorize",
            Model = model, Anchor = Control.LayoutPreset.TopRight,
            Offset = new Vector2(-80, 0), Book = Spellbook });
        // Memorize received the spellbook when it was built. The spellbook can only take Memorize
        // after that, once it exists.
        Spellbook.Memorize = Memorize;
        Journal = Add(hud, new ClassicJournal {
            ArrangeWithPanels = true, Ctx = ctx, Name = "ClassicJournal" });
        MiniMap = Add(hud, new ClassicMiniMap { ArrangeWithPanels = true,
            Ctx = ctx, Name = "ClassicMiniMap" });
        AreaMap = Add(hud, new ClassicAreaMap { Ctx = ctx, Name = "ClassicAreaMap" });
        // Each map closes itself before opening the other, so only one map is open at a time.
        MiniMap.Enlarge = () => { MiniMap.Close(); AreaMap.Open(); };
        AreaMap.Shrink = () => { AreaMap.Close(); MiniMap.Open(); };
        Examine = Add(hud, new ClassicExamine { Ctx = ctx, Name = "ClassicExamine" });

        // The modern panels keep their nodes / input actions / buttons; the
        // classic window opens instead.
        Redirect(ctx.Character, () => Character?.Toggle());
        Redirect(ctx.Spellbook, () => Spellbook?.Toggle());
        Redirect(ctx.Journal, () => Journal?.Toggle());
        Redirect(ctx.Map, ToggleMap);

        Model = model;

        // These delegates bind the current instances directly, and Attach sets them afresh every
        // time.
        ctx.Input.ToggleCharacter = Character.Toggle;
        ctx.Input.ToggleSpellbook = Spellbook.Toggle;
        ctx.Input.ToggleJournal = Journal.Toggle;
        ctx.Input.ToggleMap = ToggleMap;
        hud.OpenCharacter = Character.Toggle;
        hud.OpenSpellbook = Spellbook.Toggle;
        hud.OpenJournal = Journal.Toggle;
        hud.OpenMap = ToggleMap;
        }

    /// <summary>
    /// This holds the modern panels across Attach calls, so each one gets only one
    /// VisibilityChanged handler.
    /// </summary>
    static readonly HashSet<Control> Hooked = new();

    /// <summary>Map button / keybind: close the area map if it is open,
    /// otherwise toggle the mini-map. Never two at once.</summary>
    public static void ToggleMap() {
        // An open area map is only closed here; the mini-map is not reopened.
        if (AreaMap?.IsOpen == true) AreaMap.Close();
        else MiniMap?.Toggle();
    }

    /// <summary>Godot's <c>Toggle()</c> shows the modern panel; watch for that
    /// and put it away again, firing the classic window instead.</summary>
    static void Redirect(Control modern, System.Action open) {
        modern.Visible = false;
        if (!Hooked.Add(modern)) return;          // one hook; Attach runs again
        modern.VisibilityChanged += () => {
            // Setting Visible to false below raises VisibilityChanged again, and the visibility
            // check ends that second call. With no classic game running, the modern panel shows as
            // usual.
            if (!modern.Visible || ClassicGame.Current == null) return;
            modern.Visible = false;
            open();
            };
        }

    static T Add<T>(Node hud, T window) where T : ClassicWindow {
        hud.AddChild(window);
        return window;
        }

    /// <summary>Stand down: free the windows and the shared spellbook
    /// model.</summary>
    public static void Detach(ClassicContext ctx) {
        foreach (var w in new Node[] { Character, Spellbook, Memorize, Journal,
                MiniMap, AreaMap, Examine })
            if (w != null && GodotObject.IsInstanceValid(w)) w.QueueFree();
        // The model is shared by Spellbook and Memorize, so it is disposed once here rather than
        // by either window.
        Model?.Dispose();
        Model = null;
        Character = null; Spellbook = null; Memorize = null; Journal = null;
        MiniMap = null; AreaMap = null; Examine = null;
        }
    }
