/*
 * Holds the state of the main 3D scene node: editor-exported references and flags, the client
 * session, camera and input, the UI panels and windows, and a group of visual-prefixed fields for
 * a directory, a character id, a denial count, audio start and a spectrum-analyzer instance.
 */
using Godot;
using System.Linq;
using WelleDex.Game;
using WelleDex.Game.Objects;
using WelleDex.Game.Inventory;
using WelleDex.Game.Items;
using WelleDex.Game.Quickbar;
using WelleDex.Game.Encounters;
using WelleDex.Game.Scripts;
using WelleDex.Client.Anim;
using WelleDex.Client.Views;
using WelleDex.Client.UI;
using WelleDex.Client.UI.Nui;
using WelleDex.Client.UI.FrontEnd;
using WelleDex.Client.UI.HudParts;
using WelleDex.Client.UI.Classic;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.UI.CharGen;
using WelleDex.Client.UI.Interaction;
using WelleDex.Client.UI.Containers;
using WelleDex.Client.UI.ActionBar;
using WelleDex.Client.UI.Classic.Sheets;
using WelleDex.Client.UI.SpellBook;
using WelleDex.Client.UI.World;
using WelleDex.Client.Input;
using WelleDex.Client.Audio;
using WelleDex.Client.Presentation;
using WelleDex.Client.Rendering;
using WelleDex.Client.Server;
using WelleDex.Client.Preferences;
using WelleDex.Client.AI;
using WelleDex.Content;
using WelleDex.Aurora;
using WelleDex.Aurora.Resources;
using WelleDex.Aurora.Resources.Io;
using WelleDex.Aurora.Resources.Io.Capsular;
using WelleDex.Net;
using WelleDex.Net.Nwn;
using WelleDex.Net.Nwn.Messages;

namespace WelleDex.Client;

public partial class Main : Node3D
{
    [Export] public Node3D GameMenu;
    /// <summary>
    /// Starts as true unless the scene or editor sets another exported value.
    /// </summary>
    [Export] public bool WorldPaused = true;
    [Export] public Node3D Portal;

    CanvasLayer _windowHost;

    ClientSession _session;
    PlayerCamera _camera;
    InputController _input;
    /// <summary>
    /// Recomputed on every read by scanning the window host's children and taking the first
    /// InventoryPanel; yields null when none is present, and throws if _windowHost has not been
    /// assigned.
    /// </summary>
    private InventoryPanel Inventory => _windowHost.GetChildren().OfType<InventoryPanel>().FirstOrDefault();
    StorePanel Store;
    CharacterPanel Character;
    NuiHost Nui;
    Journal Journal;
    Map Map;
    MiniMap _minimap;
    ExamineTooltip Examine;
    Interaction _interaction;
    SpellBook Spellbook;
    ActionBar ActionBar;
    DialogueSession _dm;
    ChatLog _chatLog;
    double _accumulator;
    /// <summary>
    /// Created with the instance and readonly, so the same logger serves the node for its whole
    /// life.
    /// </summary>
    readonly ClientLogger _logger = new();
    GrizzlyImporter _grizzly;
    bool _attached;
    uint _cameraControlledId;
    /// <summary>
    /// Starts true, so the node begins in the loading state.
    /// </summary>
    bool _loading = true;

    CanvasLayer _frontLayer;
    CanvasLayer _windowLayer;
    GodotObject _gameMenu;
    FrontEndView _options;
    SaveLoadView _saves;

    GameMenu _menu;
    bool _styleHooked;

    PortalSession _portal;

    bool _visualDone;
    string _visualDir;
    uint _visualCharacterId;
    int _visualInventoryDenials;
    bool _visualAudioStarted;
    AudioEffectSpectrumAnalyzerInstance _visualMasterRecording;
    /// <summary>
    /// Both indices start at -1, which is not a valid Godot bus or effect index, until real ones
    /// are assigned.
    /// </summary>
    int _visualMasterBus = -1;
    int _visualMasterEffect = -1;
}
