namespace WelleDex.Client;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using DmUi = WelleDex.Client.UI.DM.DmUi;

using System.Threading.Tasks;
using WelleDex.Aurora.Resources;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI;
using WelleDex.Client.UI.CharGen;
using WelleDex.Client.UI.FrontEnd;
using WelleDex.Client.UI.HudParts;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.UI.Nui;
using WelleDex.Client.Rendering;
using WelleDex.Client.Views;
using WelleDex.Client.Views.WorldFx;
using WelleDex.Content;
using WelleDex.Game;
using Godot;
using WelleDex.Net.Nwn;
using Task = System.Threading.Tasks.Task;

/// The whole client: a <see cref="GameServer"/> simulating in-process plus a
/// thin view that renders its state and sends it input. Everything runs on the
/// main thread inside _Process, so there's no locking beyond the session's own
/// snapshot lock. `--dm` opens the DM console.
public partial class Main : Node3D {
    private GameServer _server;
    private ClientSession _session;
    private OrbitCamera _camera;
    private PlayerInput _input;
    public InventoryPanel Inventory;
    public UI.StorePanel Store;
    public CharacterPanel Character;
    public UI.Nui.NuiManager Nui;
    public JournalPanel Journal;
    public MapPanel Map;
    private Minimap _minimap;
    public ExaminePanel Examine;
    private Interaction _interaction;
    public UI.SpellCasting Casting;
    public UI.SpellbookPanel Spellbook;
    public UI.ActionBar ActionBar;
    private DmUi _dm;
    private HudState _hudState;
    private ChatLog _chatLog;

    /// Render at the game's clock rate rather than per display frame: entity
    /// retargets, play modes and emitters run at the rates the content was
    /// authored for (30 Hz), which also makes the 2DA-driven rates consistent
    /// between the scene path (which already ran at 30) and the self-drawn
    /// gem/hud path that reads the same rates.
    private double _accumulator;
    private bool _attached;
    private LocalConfig _cfg;
    private GamePaths _paths;
    /// <summary>
    /// This stays uint.MaxValue until a controlled object first appears. It is compared with
    /// ControlledId to notice changes of control.
    /// </summary>
    private uint _cameraControlledId = uint.MaxValue;
    private static bool _returnToMenu;
    private LoadingScreen _loading;
    private CanvasLayer _frontLayer;
    private CanvasLayer _windowLayer;
    private GameMenu _gameMenu;
    private OptionsWindow _options;
    private SaveLoadPanel _saves;
    private UI.Classic.ClassicContext _classic;
    private MainMenu _menu;
    private bool _styleHooked;

    /// `--connect <host[:port]|socket>`: one-way join handoffs. Foreign
    /// sockets are JSON lines that wholly replace the module; sockets on this
    /// game's own port are login-shaped, and identical coordinates are seamless.
    private static Dictionary<string, string>? _portalJoin;
    private UI.PortalPrompt _portal;

    /// Godot emits child _Ready before parent _Ready: every panel's
    /// own initialiser (which installs wire delegates) runs before this body.
    private bool _visualDone;
    private string _visualDir;
    private uint _visualCharacterId;
    private int _visualInventoryDenials;
    private double _visualAudioStarted;
    private AudioEffectRecord _visualMasterRecording;
    /// <summary>
    /// -1 means no bus or effect has been chosen yet. Godot bus and effect indices start at 0, so
    /// -1 never matches a real one.
    /// </summary>
    private int _visualMasterBus = -1;
    private int _visualMasterEffect = -1;
    private readonly Dictionary<string, string> _args = new();
    public override void _Ready() {
        // Only user arguments reach here; Godot's own switches are consumed by the engine before
        // these are returned.
        var args = OS.GetCmdlineUserArgs();
        for (var i = 0; i < args.Length; i++) {
            if (!args[i].StartsWith("--")) continue;
            // A switch takes the next token as its value unless that token is itself a switch, so
            // a bare flag reads as "true". For example, `--module foo --dm` yields module=foo and
            // dm=true. A repeated switch keeps its last value.
            _args[args[i][2..]] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";
        }
        // Content-only command validation: resolve only containers (no game
        // tree), so V/W/U coordinate spaces are testable headlessly before any
        // UI flow depends on a specific .mod. K1/Aurora stacked maps resolve
        // through the exported single-map adapter, so the verifier is never a
        // second coordinate implementation.
        if (_args.TryGetValue("verify-module-content", out var moduleProbeDir)) { VerifyModuleContent(moduleProbeDir); return; }
        // The verify switches are checked in order and the first one present wins. Each one
        // returns before the theme, config or front end is touched, so they run headlessly.
        if (_args.TryGetValue("verify-tile-occlusion", out var tileProbeDir)) { VerifyTileOcclusion(tileProbeDir); return; }
        if (_args.TryGetValue("verify-doors", out var doorProbeDir)) { VerifyDoors(doorProbeDir); return; }
        if (_args.TryGetValue("verify-hilite-occlusion", out var hiliteProbeDir)) { VerifyHiliteOcclusion(hiliteProbeDir); return; }
        // The probe's return value becomes the process exit code, which lets a test suite read
        // pass or fail without a window.
        if (_args.TryGetValue("verify-shield-attachment", out var shieldProbeDir))
            { GetTree().Quit(ShieldAttachmentProbe.Run(shieldProbeDir)); return; }
        if (_args.TryGetValue("verify-trap-detection", out var trapProbeDir))
            { GetTree().Quit(TrapDetectionProbe.Run(trapProbeDir)); return; }
        if (_args.TryGetValue("verify-dm-radial", out var dmRadialOut))
            { GetTree().Quit(RadialMenu.VerifyDmDirections(dmRadialOut)); return; }
        if (_args.TryGetValue("verify-disappear-visibility", out var disappearOut))
            { GetTree().Quit(DisappearVisibilityProbe.Run(disappearOut)); return; }
        if (_args.TryGetValue("verify-potion-targeting", out var potionOut))
            { GetTree().Quit(RadialMenu.VerifyPotionTargeting(potionOut)); return; }
        if (_args.ContainsKey("fx-verbose")) WorldFxPlayer.Verbose = true;
        if (_args.TryGetValue("visual-placeable-light", out var placeableDyn)) {
            // The value must hold at least range, attenuation and energy, comma-separated in that
            // order. Invariant culture keeps "0.5" parsing the same under any system locale.
            var v = placeableDyn.Split(',').Select(x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            StaticObjectView.PlaceableLightRange = v[0];
            StaticObjectView.PlaceableLightAttenuation = v[1];
            StaticObjectView.PlaceableLightEnergy = v[2];
        }
        if (_args.TryGetValue("visual-particle-gamma", out var particleGamma)) {
            // Only the colour gamma is required; the additive and blended-alpha gammas are applied
            // only when a second or third value is given.
            var v = particleGamma.Split(',').Select(x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            WelleDex.Client.Rendering.Emitters.AuroraEmitter.ColorGamma = v[0];
            if (v.Length > 1) WelleDex.Client.Rendering.Emitters.AuroraEmitter.AdditiveGamma = v[1];
            if (v.Length > 2) WelleDex.Client.Rendering.Emitters.AuroraEmitter.BlendedAlphaGamma = v[2];
        }
        if (_args.TryGetValue("visual-creature-light", out var creatureLight)) {
            // Height, range scale, attenuation and energy are required; a fifth value sets shadow
            // opacity.
            var v = creatureLight.Split(',').Select(x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            CreatureLight.Height = v[0];
            CreatureLight.RangeScale = v[1];
            CreatureLight.Attenuation = v[2];
            CreatureLight.Energy = v[3];
            if (v.Length > 4) CreatureLight.ShadowOpacity = v[4];
        }
        if (_args.TryGetValue("visual-static-light", out var staticLight)) {
            var v = staticLight.Split(',').Select(x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            StaticObjectView.StaticLightRange = v[0];
            StaticObjectView.StaticLightAttenuation = v[1];
            StaticObjectView.StaticLightEnergy = v[2];
        }
        // The theme and pointer are installed before InitFrontEnd builds any UI.
        GameTheme.Install(GetTree());
        Cursors.InstallPointer();
        // Discover the game from the usual install locations.
        var cfg = LocalConfig.Find(ProjectSettings.GlobalizePath("res://"))
                  ?? LocalConfig.Detect(System.IO.Path.Combine(OS.GetUserDataDir(), "userdata"));
        // The project directory's config is tried first, then detection under the user data
        // folder. Null from both means no install was found, so the client exits with code 1.
        if (cfg is null) {
            OS.Alert("Neverwinter Nights: Enhanced Edition was not found.\n\nInstall it from Steam, GOG or Beamdog, or create config/local.json next to WelleDex with its location:\n{ \"gameRoot\": \"C:/Path/To/Neverwinter Nights\" }",
                "WelleDex");
            GetTree().Quit(1);
            return;
        }
        _cfg = cfg;
        _paths = new GamePaths(_cfg.GameRoot, _cfg.UserRoot, _cfg.Language);
        // The persistence sandbox is set before the front end or a game can start, so any writes
        // land under the configured root.
        WelleDex.Game.Persistence.PersistenceSystem.SandboxRoot = _cfg.WriteRoot;

        InitFrontEnd();
        FrontEndContent.Begin(_paths);
        // ContinueWith runs off the main thread, so the pointer reinstall is deferred onto Godot's
        // main loop once base content has loaded.
        FrontEndContent.BaseAsync.ContinueWith(_ => Callable.From(Cursors.InstallPointer).CallDeferred());
        // Anything more specific than the front end means the caller knows what
        // they want; that is what the old switch keyed on.
        if (_args.Keys.Any(k => k is "module" or "connect" or "connect-nwn" or "character" or "area" or "look" or "load" or "bench" or "dm" or "playtest" ||
            k.StartsWith("capture") && k != "capture-menu" && k != "capture-classic" && k != "capture-menu-switch")) { StartGame(); return; }
        // The classic-look verifier renders the original 2002-2008 screens
        // from the pre-UI-ARP snapshot and exits; it must beat capture-menu so
        // the suite command exits instead of waiting on the front end.
        if (_args.TryGetValue("capture-classic", out var classicOut)) {
            // This runs only when no game-starting switch is present, because those return into
            // StartGame above. It returns without showing the main menu, so a capture run ends
            // instead of waiting on the front end.
            UI.Classic.ClassicCapture.Run(this, classicOut,
                _args.GetValueOrDefault("classic-only"),
                _args.GetValueOrDefault("classic-models"),
                LoadBaseAndStep, () => PlayTitleBurst());
            return;
        }
        // This is reached only when no verify, game-starting or classic-capture switch matched.
        ShowMainMenu();
    }
}
