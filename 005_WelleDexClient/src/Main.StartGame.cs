using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Godot;
using WelleDex.Aurora.Resources;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Rendering.Shaders;
using WelleDex.Client.UI;
using WelleDex.Client.UI.CharGen;
using WelleDex.Client.UI.Classic;
using WelleDex.Client.UI.DM;
using WelleDex.Client.UI.HudParts;
using WelleDex.Client.UI.Nui;
using WelleDex.Client.Views;
using WelleDex.Client.Views.WorldFx;
using WelleDex.Game;
using WelleDex.Net;
using WelleDex.Net.Nwn.Bridge;
using WelleDex.Net.Nwn.Session;

namespace WelleDex.Client;

public partial class Main
{
    /// <summary>
    /// Every way into play ends here: a module run in this process over a loopback pair, a
    /// WelleDex server (<c>--connect</c>) or a remote game server through the bridge
    /// (<c>--connect-nwn</c>). Then the session and its Hello, the HUD, the panels, the camera and
    /// the input, and the tour or probe a switch asks for.
    /// </summary>
    private void StartGame()
    {
        IConnection connection;
        if (_args.TryGetValue("connect", out var address))
        {
            // Host and port as a portal request reads them: the last colon splits, 5121 by default.
            var server = new PortalRequest(address, "", "", false);
            connection = new NetClientConnection(server.Host, server.Port);
        }
        else if (_args.TryGetValue("connect-nwn", out var remote))
            connection = Bridge(remote, _args, _paths);
        else
        {
            _server = LocalServer(_args, _paths, _args.GetValueOrDefault("module", _cfg.Module),
                line => { Console.WriteLine(line); VisualLog(line); });
            // The capture tours' scripts (--capture-nui, --capture-fx) join the module's resources.
            if (ScriptDir() is { } scripts) _server.World.Resources.Add(new DirectorySource(scripts));
            if (_args.ContainsKey("capture-fx")) FxCapture.AddTestScripts(_server.World.Resources);
            var (client, host) = LoopbackConnection.CreatePair();
            _server.Accept(host);
            connection = client;
        }

        _session = new ClientSession { Name = "Session", Connection = connection, Paths = _paths };
        AddChild(_session);
        _session.Send(Hello(_args, PlayerKey()).Write());
        BuildPlay();
    }

    /// <summary>The Hello the session opens with, from the launch switches.</summary>
    public static HelloMessage Hello(IReadOnlyDictionary<string, string> args, string playerKey) => new()
    {
        PlayerName = args.GetValueOrDefault("name", "Player"),
        CharacterResRef = args.GetValueOrDefault("character", ""),
        PlayerKey = playerKey,
        DM = args.ContainsKey("dm"),
        DMPassword = args.GetValueOrDefault("dm-password", ""),
        AreaReadyHandshake = true,
        PortalWaypoint = args.GetValueOrDefault("portal-waypoint", ""),
        Password = args.GetValueOrDefault("password", ""),
    };

    /// <summary><c>--connect-nwn</c>: the bridge to a remote game server at a WebSocket address,
    /// with the player's own CD key (<c>--cd-key</c>, <c>--cd-key-private</c>), the server's
    /// <c>--password</c> and the local install's data.</summary>
    public static NwnBridgeConnection Bridge(string address, IReadOnlyDictionary<string, string> args, GamePaths paths) =>
        new(new NwnBridgeOptions(new Uri(address),
                new NwnCdKey(args.GetValueOrDefault("cd-key", ""), args.GetValueOrDefault("cd-key-private", "")),
                args.GetValueOrDefault("password", ""))
                { Log = line => Console.WriteLine("[nwn] " + line) },
            new NwnResManData(paths));

    /// <summary>The world on the module (a name or a path, found as the dedicated server finds it) and
    /// a server for it, as a single-player host: the local vault, saves, developer commands, the
    /// <c>--dm-password</c>, and character selection unless <c>--character</c> names one.
    /// <paramref name="log"/> receives the module scripts' log.</summary>
    public static GameServer LocalServer(IReadOnlyDictionary<string, string> args, GamePaths paths, string module,
        Action<string> log)
    {
        module = paths.FindModule(module);
        var world = new World(ResMan.ForModule(paths, module));
        world.EnableScripts();
        world.Scripts!.Log = log;
        world.LoadModule();
        return new GameServer(world, new ServerOptions
        {
            ModulePath = module,
            StartArea = args.GetValueOrDefault("area"),
            DefaultCharacter = args.GetValueOrDefault("character"),
            DMPassword = args.GetValueOrDefault("dm-password"),
            CharacterSelection = true,
            Vault = VaultMode.Local,
            SaveGames = true,
            LoadOnLogin = args.GetValueOrDefault("load"),
            DevCommands = true,
            AllowPlayerPausing = true,
        });
    }

    /// <summary>The scene around the session: camera, input, HUD, windows and effects, wired to
    /// one another the way the panels expect.</summary>
    private void BuildPlay()
    {
        _camera = new OrbitCamera { Name = "Camera", Current = true };
        AddChild(_camera);
        _hudState = new HudState(_session);
        var hoverLabel = new ObjectLabel { Name = "HoverLabel", Visible = false };
        _interaction = new Interaction { Name = "Interaction", Session = _session, Camera = _camera, HoverLabel = hoverLabel };
        Casting = new SpellCasting { Session = _session, Interaction = _interaction };
        _input = new PlayerInput
        {
            Name = "Input", Session = _session, Camera = _camera, Interaction = _interaction,
            HudState = _hudState, SinglePlayer = _server != null,
        };

        // Windows sit on their own layer above the HUD, so a cutscene that hides the HUD keeps
        // the conversation.
        var windows = new CanvasLayer { Name = "Windows", Layer = 2 };
        Inventory = InventoryPanel.Create(_session);
        Store = StorePanel.Create(_session, Inventory);
        var loot = ContainerPanel.Create(_session, Inventory);
        var barter = BarterPanel.Create(_session, Inventory);
        Character = CharacterPanel.Create(_session);
        Spellbook = SpellbookPanel.Create(_session, Casting);
        var abilities = AbilitiesPanel.Create(_session, Casting);
        Journal = JournalPanel.Create(_session);
        Map = MapPanel.Create(_session);
        Examine = ExaminePanel.Create(_session);
        var players = PlayerListPanel.Create(_session);
        var levelUp = new LevelUpWindow { Name = "LevelUp", Session = _session, Visible = false };
        var radial = new RadialMenu { Name = "Radial", Session = _session, Casting = Casting, Examine = Examine.Examine };
        var dialog = new DialogPanel
        {
            Name = "Dialog", Session = _session, Camera = _camera,
            Reply = choice => _session.Send(new DialogReplyMessage { Choice = choice }.Write(), true),
        };
        var quickChat = new QuickChatMenu { Name = "QuickChat", Session = _session };
        Nui = new NuiManager { Name = "Nui", Session = _session };
        Inventory.PickGround = _interaction.PickGround;
        Inventory.Examine = Store.Examine = loot.Examine = barter.Examine = Examine.Examine;
        Inventory.Radial = radial;
        Character.LevelUpRequested = levelUp.Open;
        foreach (Control window in new Control[] { Inventory, Store, loot, barter, Character, Spellbook, abilities,
                     Journal, Map, Examine, players, levelUp, dialog, quickChat, Nui, radial })
            windows.AddChild(window);

        _chatLog = new ChatLog { Name = "Chat", Session = _session };
        var chatInput = new ChatInput { Name = "ChatInput", Session = _session };
        _minimap = new Minimap { Name = "Minimap", Session = _session, OpenMap = Map.Toggle };
        var hud = new Hud
        {
            Name = "Hud", Session = _session, Camera = _camera, Interaction = _interaction, State = _hudState,
            OpenCharacter = Character.Toggle, OpenInventory = Inventory.Toggle, OpenSpellbook = Spellbook.Toggle,
            OpenJournal = Journal.Toggle, OpenMap = Map.Toggle, Rest = () => _session.Request("rest"),
            OpenMenu = () => _gameMenu?.Toggle(), OpenLevelUp = levelUp.Open,
        };
        AddChild(hud);
        // The chat log and its input must be the HUD's own children for its bottom-row layout.
        hud.AddChild(_chatLog);
        hud.AddChild(chatInput);
        hud.AddChild(hoverLabel);
        var speech = new SpeechText { Name = "Speech", Session = _session, Camera = _camera, Interaction = _interaction };
        hud.AddChild(speech);
        hud.AttachMinimap(_minimap);
        AddChild(windows);
        ActionBar = new ActionBar { Name = "ActionBar", Session = _session, Casting = Casting };
        hud.ActionBarSlot.AddChild(ActionBar);
        ActionBar.User.Examine = Examine.Examine;
        ActionBar.User.Feedback = line => _chatLog.Feedback(line);
        ActionBar.User.ToggleAbilitiesWindow = abilities.Toggle;
        Spellbook.AddToQuickbar = ActionBar.Add;

        AddChild(_interaction);
        _interaction.Examine = Examine.Examine;
        _interaction.CarryGroundItem = Inventory.CarryGroundItem;
        AddChild(_input);
        _input.ToggleInventory = Inventory.Toggle;
        _input.ToggleCharacter = Character.Toggle;
        _input.ToggleJournal = Journal.Toggle;
        _input.ToggleMap = Map.Toggle;
        _input.ToggleSpellbook = Spellbook.Toggle;
        _input.OpenPlayerList = players.Toggle;
        _input.OpenQuickChat = quickChat.Toggle;
        _input.KeyboardMenuOpen = () => quickChat.CapturingKeys;
        _input.ToggleGui = () => windows.Visible = hud.Visible = !hud.Visible;
        _input.CycleInventory = Inventory.Cycle;
        _input.Feedback = line => _chatLog.Feedback(line);

        var effects = new EffectPlayer { Name = "Effects", Session = _session };
        var spells = new SpellFx { Name = "SpellFx", Session = _session, Effects = effects };
        var worldFx = new WorldFxPlayer { Name = "WorldFx", Session = _session, Camera = _camera };
        foreach (Node node in new Node[] { effects, spells, worldFx,
                     new PlayerFx { Name = "PlayerFx", Session = _session, Camera = _camera, Hud = hud, Dialog = dialog,
                         Chat = _chatLog, Input_ = _input, Interaction = _interaction },
                     new GuiPanels { Name = "GuiPanels", Session = _session, Input_ = _input },
                     new Cursors { Name = "Cursors", Session = _session, Interaction = _interaction, State = _hudState },
                     new PostProcess { Name = "PostProcess", Session = _session, Camera = _camera } })
            AddChild(node);
        _session.Space.AddChild(new CommandReticle { Name = "Reticle", Session = _session });
        _interaction.TrapUnder = point => worldFx.Traps.At(point);
        _session.NotifyReceived += effects.Handle;
        _session.NotifyReceived += spells.Handle;
        _session.NotifyReceived += worldFx.Handle;
        _session.ChatReceived += _chatLog.Add;
        _session.SpeechReceived += speech.Say;
        _session.DialogReceived += dialog.ShowStep;
        _dm = DmUi.Create(_session, _camera, _interaction, _chatLog, chatInput);
        AddChild(_dm);

        // Character selection and creation come before the world, on the front end's layer.
        var vault = Path.Combine(_cfg.WriteRoot ?? _paths.UserRoot, "localvault");
        var select = CharacterSelectPanel.Create(_session, vault);
        select.ExtraVaults.Add(Path.Combine(_paths.UserRoot, "localvault"));
        var gen = new CharGenWindow { Name = "CharGen", Session = _session, Visible = false };
        gen.Cancelled = select.Reopen;
        select.NewCharacterRequested = gen.Open;
        _frontLayer.AddChild(gen);
        UI.Classic.Creation.ClassicCreation.Wire(hud, _session, select, gen, _server != null);
        var saves = SaveLoadPanel.Create(_session);
        saves.Input_ = _input;
        saves.Feedback = line => _chatLog.Feedback(line);
        _windowLayer.AddChild(saves);
        AttachFrontEnd(hud, saves, select);
        AttachPortal(_chatLog);

        _classic = new ClassicContext
        {
            Main = this, Session = _session, Camera = _camera, Input = _input, Interaction = _interaction,
            Casting = Casting, State = _hudState, Hud = hud, Chat = _chatLog, ChatInput = chatInput, Dialog = dialog,
            Inventory = Inventory, Store = Store, Loot = loot, Character = Character, Spellbook = Spellbook,
            Journal = Journal, Map = Map, Examine = Examine, ActionBar = ActionBar, Players = players,
            LevelUp = levelUp, GameMenu = _gameMenu,
        };
        ApplyInterfaceStyle();

        if (_args.ContainsKey("playtest")) StartPlaytest(hud);
        if (_args.TryGetValue("mp-trace", out var traceDir)) StartMultiplayerTrace(traceDir, effects, _hudState);
        if (_args.TryGetValue("capture-chargen", out var chargenDir)) _ = CaptureChargen(chargenDir, select, gen, levelUp);
        else if (_args.TryGetValue("capture-select", out var selectDir)) _ = CaptureSelect(selectDir, select);
        else if (_args.TryGetValue("capture-frontend", out var frontDir)) _ = CaptureFrontEnd(frontDir);
        else if (_args.TryGetValue("capture-nwn-chargen", out var nwnChargenDir)) _ = CaptureNwnChargen(nwnChargenDir);
        else if (_args.TryGetValue("capture-prologue", out var prologueDir)) _ = CapturePrologue(prologueDir);
    }

    /// <summary><c>--verify-module-content</c>: the session and content-replacement probe.</summary>
    private async Task VerifyModuleContent(string dir) => GetTree().Quit(await ModuleContentProbe.Run(this, dir));

    /// <summary><c>--verify-tile-occlusion</c>: the tile-fade rendering probe.</summary>
    private async Task VerifyTileOcclusion(string dir) => GetTree().Quit(await TileOcclusionProbe.Run(this, dir));

    /// <summary><c>--verify-doors</c>: door presentation against the installed game's models.</summary>
    private async Task VerifyDoors(string dir) => GetTree().Quit(await DoorPresentationProbe.Run(this, dir));

    /// <summary><c>--verify-hilite-occlusion</c>: the highlight-through-walls rendering probe.</summary>
    private async Task VerifyHiliteOcclusion(string dir) => GetTree().Quit(await WelleDex.Client.Rendering.HiliteOcclusionProbe.Run(this, dir));

    /// <summary>One step of the classic-look capture: the installation's base content is
    /// loaded, then one frame is rendered.</summary>
    private async Task LoadBaseAndStep()
    {
        await UI.FrontEnd.FrontEndContent.BaseAsync;
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    /// <summary>The end of the classic-look capture, on every path: the run is over.</summary>
    private void PlayTitleBurst() => GetTree().Quit();
}
