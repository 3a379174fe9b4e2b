using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.CharGen;
using WelleDex.Client.UI.Classic.Creation;
using WelleDex.Client.UI.DM;
using WelleDex.Client.UI.FrontEnd;
using WelleDex.Client.UI.HudParts;
using WelleDex.Client.Views;


namespace WelleDex.Client.UI.Classic;

/// <summary>
/// Everything the classic overlay needs from the modern session, gathered once
/// when the player reaches the world; the overlay parts share one reference
/// instead of each capturing its own host.
/// </summary>
public sealed class ClassicContext
{
    /// <summary>
    /// Required members force the creator to set every part in one initializer.
    /// </summary>
    public required Main Main;
    public required ClientSession Session;

    public required OrbitCamera Camera;
    public required PlayerInput Input;
    public required Interaction Interaction;
    public required SpellCasting Casting;

    public required HudState State;
    public required Hud Hud;
    public required ChatLog Chat;
    public required ChatInput ChatInput;
    public required DialogPanel Dialog;
    public required InventoryPanel Inventory;
    public required StorePanel Store;
    public required ContainerPanel Loot;
    public required CharacterPanel Character;
    public required SpellbookPanel Spellbook;
    public required JournalPanel Journal;
    public required MapPanel Map;
    public required ExaminePanel Examine;
    public required ActionBar ActionBar;
    public required PlayerListPanel Players;
    public required LevelUpWindow LevelUp;
    public required GameMenu GameMenu;


    // While the session has no module content, the installation's base
    // content (FrontEndContent.Base) serves.
    private ClassicAssets? _baseAssets;
    /// <summary>
    /// Module content gets its own cache, and the base cache is kept once created and reused
    /// whenever the session has no content again.
    /// </summary>
    public ClassicAssets Assets => Session.Content is { } c
        ? ClassicAssets.For(c) : _baseAssets ??= ClassicAssets.For(FrontEndContent.Base);

    /// <summary>Opens level-up through the classic creation flow.</summary>
    public void OpenLevelUp() => ClassicCreation.OpenLevelUp(LevelUp.Open);
    public void Feedback(string text) => Chat.Feedback(text, "#e8d080", ChatLog.Category.System);
}
