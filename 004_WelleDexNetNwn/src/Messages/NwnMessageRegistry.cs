/*
 * Turns a message's major code byte, minor code byte and travel direction into a new, empty
 * instance of the matching message class, or null when the three values name no known message.
 * Create does all the work. It switches on the major byte to pick a group, then on the minor byte
 * to pick an entry, then tests the direction to decide whether that entry exists and, for some
 * entries, which of two classes to build. Nothing is cached and no state is shared between calls:
 * apart from the constant Count the class has no members, and each successful call allocates its
 * own object.
 */
using WelleDex.Net.Nwn.Wire;
using static WelleDex.Net.Nwn.Messages.ServerStatusMessages;
using static WelleDex.Net.Nwn.Messages.LoginMessages;
using static WelleDex.Net.Nwn.Messages.ModuleMessages;
using static WelleDex.Net.Nwn.Messages.AreaMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateMessages;
using static WelleDex.Net.Nwn.Messages.InputMessages;
using static WelleDex.Net.Nwn.Messages.StoreMessages;
using static WelleDex.Net.Nwn.Messages.GoldMessages;
using static WelleDex.Net.Nwn.Messages.ChatMessages;
using static WelleDex.Net.Nwn.Messages.PlayerListMessages;
using static WelleDex.Net.Nwn.Messages.InventoryMessages;
using static WelleDex.Net.Nwn.Messages.GuiInventoryMessages;
using static WelleDex.Net.Nwn.Messages.PartyMessages;
using static WelleDex.Net.Nwn.Messages.CheatMessages;
using static WelleDex.Net.Nwn.Messages.CameraMessages;
using static WelleDex.Net.Nwn.Messages.CharListMessages;
using static WelleDex.Net.Nwn.Messages.ClientSideMessageMiscMessages;
using static WelleDex.Net.Nwn.Messages.ClientSideMessageCombatMessages;
using static WelleDex.Net.Nwn.Messages.ClientSideMessageFeedbackMessages;
using static WelleDex.Net.Nwn.Messages.ClientSideMessagePostAurStringMessages;
using static WelleDex.Net.Nwn.Messages.CombatRoundMessages;
using static WelleDex.Net.Nwn.Messages.DialogMessages;
using static WelleDex.Net.Nwn.Messages.GuiCharacterSheetMessages;
using static WelleDex.Net.Nwn.Messages.QuickChatMessages;
using static WelleDex.Net.Nwn.Messages.SoundMessages;
using static WelleDex.Net.Nwn.Messages.ItemPropertyMessages;
using static WelleDex.Net.Nwn.Messages.GuiContainerMessages;
using static WelleDex.Net.Nwn.Messages.VoiceChatMessages;
using static WelleDex.Net.Nwn.Messages.GuiInfoPopupMessages;
using static WelleDex.Net.Nwn.Messages.JournalMessages;
using static WelleDex.Net.Nwn.Messages.LevelupMessages;
using static WelleDex.Net.Nwn.Messages.GuiQuickbarMessages;
using static WelleDex.Net.Nwn.Messages.DungeonMasterMessages;
using static WelleDex.Net.Nwn.Messages.MapPinMessages;
using static WelleDex.Net.Nwn.Messages.DebugInfoMessages;
using static WelleDex.Net.Nwn.Messages.SafeProjectileMessages;
using static WelleDex.Net.Nwn.Messages.BarterMessages;
using static WelleDex.Net.Nwn.Messages.PopupGuiPanelMessages;
using static WelleDex.Net.Nwn.Messages.DeathMessages;
using static WelleDex.Net.Nwn.Messages.GroupInputMessages;
using static WelleDex.Net.Nwn.Messages.DungeonMasterGroupMessages;
using static WelleDex.Net.Nwn.Messages.AmbientMessages;
using static WelleDex.Net.Nwn.Messages.PvpMessages;
using static WelleDex.Net.Nwn.Messages.PortalMessages;
using static WelleDex.Net.Nwn.Messages.CharacterDownloadMessages;
using static WelleDex.Net.Nwn.Messages.LoadBarMessages;
using static WelleDex.Net.Nwn.Messages.SaveLoadMessages;
using static WelleDex.Net.Nwn.Messages.GuiPartyBarMessages;
using static WelleDex.Net.Nwn.Messages.ShutDownServerMessages;
using static WelleDex.Net.Nwn.Messages.GuiTimingEventMessages;
using static WelleDex.Net.Nwn.Messages.PlayModuleCharacterListMessages;
using static WelleDex.Net.Nwn.Messages.CustomTokenMessages;
using static WelleDex.Net.Nwn.Messages.CutsceneMessages;
using static WelleDex.Net.Nwn.Messages.ResmanMessages;
using static WelleDex.Net.Nwn.Messages.GuiEventMessages;
using static WelleDex.Net.Nwn.Messages.DeviceMessages;
using static WelleDex.Net.Nwn.Messages.NuiMessages;
using static WelleDex.Net.Nwn.Messages.SetShaderUniformMessages;
using static WelleDex.Net.Nwn.Messages.TargetingDataMessages;
using static WelleDex.Net.Nwn.Messages.AudioStreamMessages;

namespace WelleDex.Net.Nwn.Messages;

/// <summary>
/// A static class with no instance state and no lookup tables: the mapping exists only as the
/// nested switch in Create. Adding a message means adding a case there; nothing is registered at
/// run time.
/// </summary>
public static class NwnMessageRegistry
{
    /// <summary>
    /// A fixed constant that Create never reads. Adding, removing or moving a case in Create leaves
    /// this value unchanged, so it has to be edited by hand whenever the set of entries changes.
    /// </summary>
    public const int Count = 465;

    /// <summary>
    /// Lookup has three levels: the major byte selects a group, the minor byte selects an entry in
    /// that group, and the direction is the final gate. For a few entries the direction also
    /// chooses between two classes. For example, (0x09, 0x04, ServerToClient) returns a ChatTell,
    /// the same bytes with ClientToServer return a ChatTellC2S, and (0x09, 0x0D, either direction)
    /// finds no minor case and returns null. Each object comes from a parameterless constructor, so
    /// it carries neither the codes nor the direction unless its own class sets them.
    /// </summary>
    public static NwnMessage? Create(byte major, byte minor, NwnDirection direction)
    {
        // The outer switch has arms for majors 0x01 to 0x0A, 0x0C to 0x39 and 0x40. Major 0x00,
        // 0x0B, 0x3A to 0x3F and every value above 0x40 have no arm and fall straight through to
        // the final return null.
        switch (major)
        {
            // Group 0x01 starts at minor 0x00, as do 0x16, 0x1D and 0x2F; every other group starts
            // at 0x01 or higher. Only minor 0x00 accepts ClientToServer, and minors 0x01 to 0x03
            // accept ServerToClient only.
            case 0x01:
                // Every inner switch has the same shape: one case per known minor, one if per
                // accepted direction, and a break when nothing matched. An unknown minor and a
                // rejected direction therefore end the same way.
                switch (minor)
                {
                    case 0x00:
                        // A ServerStatusRequest code arriving with ServerToClient fails this test
                        // and reaches the break. The method then returns null exactly as it would
                        // for an unknown code, so the result alone does not tell a caller which of
                        // the two happened.
                        if (direction == NwnDirection.ClientToServer) return new ServerStatusRequest();
                        break;
                    // Minors 0x01, 0x02 and 0x03 form a run of server-to-client entries. (0x01,
                    // 0x02, ClientToServer) returns null even though minor 0x00 in the same group
                    // accepts that direction.
                    case 0x01:
                        if (direction == NwnDirection.ServerToClient) return new ServerStatusModuleLoaded();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ServerToClient) return new ServerStatusIdle();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ServerToClient) return new ServerStatusModuleRunning();
                        break;
                }

                // Reached whenever the inner switch found no match. It leaves the outer switch and
                // lands on the final return null; every successful path has already returned
                // before this point.
                break;
            // Group 0x02 has sixteen entries: minors 0x01 to 0x06 and 0x0A to 0x13. Minors 0x07 to
            // 0x09 have no case and yield null.
            case 0x02:
                switch (minor)
                {
                    // Minors 0x01 to 0x04 are a block of four client-to-server entries. (0x02,
                    // 0x03, ServerToClient), for example, returns null.
                    case 0x01:
                        if (direction == NwnDirection.ClientToServer) return new LoginLocalCharacter();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ClientToServer) return new LoginServerCharacter();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ClientToServer) return new LoginVaultCharacter();
                        break;
                    case 0x04:
                        if (direction == NwnDirection.ClientToServer) return new LoginDMCharacter();
                        break;
                    // Minors 0x05 and 0x06 are the server-to-client entries that close the first
                    // block of this group.
                    case 0x05:
                        if (direction == NwnDirection.ServerToClient) return new LoginConfirm();
                        break;
                    case 0x06:
                        if (direction == NwnDirection.ServerToClient) return new LoginDeny();
                        break;
                    // Numbering resumes at 0x0A. From here the direction changes almost entry by
                    // entry: 0x0A is server-to-client, 0x0B client-to-server, 0x0C
                    // server-to-client, 0x0D to 0x0F client-to-server, 0x10 server-to-client, 0x11
                    // client-to-server, 0x12 server-to-client and 0x13 client-to-server.
                    case 0x0A:
                        if (direction == NwnDirection.ServerToClient) return new LoginCharacterQuery();
                        break;
                    case 0x0B:
                        if (direction == NwnDirection.ClientToServer) return new LoginCharacterResponse();
                        break;
                    case 0x0C:
                        if (direction == NwnDirection.ServerToClient) return new LoginGetWaypoint();
                        break;
                    case 0x0D:
                        if (direction == NwnDirection.ClientToServer) return new LoginWaypointResponse();
                        break;
                    case 0x0E:
                        if (direction == NwnDirection.ClientToServer) return new LoginServerSaveGameCharacter();
                        break;
                    case 0x0F:
                        if (direction == NwnDirection.ClientToServer) return new LoginIFOCharacter();
                        break;
                    // 0x10 and 0x12 are the only server-to-client entries among the higher minors
                    // of this group. A ClientToServer lookup for either one returns null.
                    case 0x10:
                        if (direction == NwnDirection.ServerToClient) return new LoginNeedCharacter();
                        break;
                    case 0x11:
                        if (direction == NwnDirection.ClientToServer) return new LoginServerSubDirCharacter();
                        break;
                    case 0x12:
                        if (direction == NwnDirection.ServerToClient) return new LoginCharacterFail();
                        break;
                    // 0x13 is the highest minor in group 0x02; any minor above it returns null.
                    case 0x13:
                        if (direction == NwnDirection.ClientToServer) return new LoginNewServerCharacter();
                        break;
                }

                break;
            // Group 0x03 covers minors 0x01 to 0x0E without gaps. 0x02, 0x04, 0x05 and 0x07 are
            // client-to-server and every other minor is server-to-client, so (0x03, 0x02,
            // ServerToClient) returns null while (0x03, 0x03, ServerToClient) returns a
            // ModuleTime.
            case 0x03:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ServerToClient) return new ModuleInfo();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ClientToServer) return new ModuleLoaded();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ServerToClient) return new ModuleTime();
                        break;
                    // 0x04 and 0x05 are adjacent client-to-server entries. The server-to-client
                    // entry at 0x06 sits between them and the client-to-server entry at 0x07.
                    case 0x04:
                        if (direction == NwnDirection.ClientToServer) return new ModuleSaveGame();
                        break;
                    case 0x05:
                        if (direction == NwnDirection.ClientToServer) return new ModuleLoadGame();
                        break;
                    case 0x06:
                        if (direction == NwnDirection.ServerToClient) return new ModuleLoading();
                        break;
                    case 0x07:
                        if (direction == NwnDirection.ClientToServer) return new ModuleRunModule();
                        break;
                    // From 0x08 to 0x0E every entry is server-to-client only, seven in a row.
                    case 0x08:
                        if (direction == NwnDirection.ServerToClient) return new ModuleDumpPlayer();
                        break;
                    case 0x09:
                        if (direction == NwnDirection.ServerToClient) return new ModuleSetPauseState();
                        break;
                    case 0x0A:
                        if (direction == NwnDirection.ServerToClient) return new ModuleExportReply();
                        break;
                    case 0x0B:
                        if (direction == NwnDirection.ServerToClient) return new ModuleStartStartNewModule();
                        break;
                    case 0x0C:
                        if (direction == NwnDirection.ServerToClient) return new ModuleEndStartNewModule();
                        break;
                    case 0x0D:
                        if (direction == NwnDirection.ServerToClient) return new ModuleSaveGameStatus();
                        break;
                    case 0x0E:
                        if (direction == NwnDirection.ServerToClient) return new ModuleEndGame();
                        break;
                }

                break;
            // Group 0x04 runs from 0x01 to 0x17 with no gaps. Only 0x03, which builds
            // AreaAreaLoaded, accepts ClientToServer; the other twenty-two entries accept
            // ServerToClient only.
            case 0x04:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ServerToClient) return new AreaClientArea();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ServerToClient) return new AreaVisualEffect();
                        break;
                    // This is the only client-to-server entry in group 0x04. (0x04, 0x03,
                    // ServerToClient) returns null while its neighbours 0x02 and 0x04 return
                    // objects for that direction.
                    case 0x03:
                        if (direction == NwnDirection.ClientToServer) return new AreaAreaLoaded();
                        break;
                    case 0x04:
                        if (direction == NwnDirection.ServerToClient) return new AreaWeather();
                        break;
                    case 0x05:
                        if (direction == NwnDirection.ServerToClient) return new AreaRecomputeStaticLighting();
                        break;
                    case 0x06:
                        if (direction == NwnDirection.ServerToClient) return new AreaChangeDayNight();
                        break;
                    case 0x07:
                        if (direction == NwnDirection.ServerToClient) return new AreaUpdateSkyBox();
                        break;
                    case 0x08:
                        if (direction == NwnDirection.ServerToClient) return new AreaUpdateFogColor();
                        break;
                    case 0x09:
                        if (direction == NwnDirection.ServerToClient) return new AreaUpdateFogAmount();
                        break;
                    case 0x0A:
                        if (direction == NwnDirection.ServerToClient) return new AreaUpdateBlackoutEffect();
                        break;
                    case 0x0B:
                        if (direction == NwnDirection.ServerToClient) return new AreaSetName();
                        break;
                    case 0x0C:
                        if (direction == NwnDirection.ServerToClient) return new AreaDestroyed();
                        break;
                    case 0x0D:
                        if (direction == NwnDirection.ServerToClient) return new AreaUpdateWind();
                        break;
                    case 0x0E:
                        if (direction == NwnDirection.ServerToClient) return new AreaUpdateMoonAmbientColor();
                        break;
                    case 0x0F:
                        if (direction == NwnDirection.ServerToClient) return new AreaUpdateMoonDiffuseColor();
                        break;
                    case 0x10:
                        if (direction == NwnDirection.ServerToClient) return new AreaUpdateMoonDirection();
                        break;
                    case 0x11:
                        if (direction == NwnDirection.ServerToClient) return new AreaUpdateSunAmbientColor();
                        break;
                    case 0x12:
                        if (direction == NwnDirection.ServerToClient) return new AreaUpdateSunDiffuseColor();
                        break;
                    case 0x13:
                        if (direction == NwnDirection.ServerToClient) return new AreaUpdateSunDirection();
                        break;
                    case 0x14:
                        if (direction == NwnDirection.ServerToClient) return new AreaSetTile();
                        break;
                    case 0x15:
                        if (direction == NwnDirection.ServerToClient) return new AreaAddGrassOverride();
                        break;
                    case 0x16:
                        if (direction == NwnDirection.ServerToClient) return new AreaRemoveGrassOverride();
                        break;
                    // 0x17 is the highest minor in this group; 0x18 and above return null.
                    case 0x17:
                        if (direction == NwnDirection.ServerToClient) return new AreaUpdateNoRestFlag();
                        break;
                }

                break;
            // Group 0x05 holds three server-to-client entries, minors 0x01 to 0x03. No
            // client-to-server message exists under this major, so any ClientToServer call here
            // returns null.
            case 0x05:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ServerToClient) return new GameObjUpdateObjList();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ServerToClient) return new GameObjUpdateObjControl();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ServerToClient) return new GameObjUpdateVisEffect();
                        break;
                }

                break;
            // Group 0x06 is the largest one-direction group: minors 0x01 to 0x26 are contiguous,
            // thirty-eight entries, all client-to-server. A ServerToClient lookup under this major
            // always returns null.
            case 0x06:
                switch (minor)
                {
                    // Minors 0x01 and 0x02 share their name endings with group 0x26, which maps
                    // the same two minor values to GroupInputWalkToWayPoint and GroupInputAttack.
                    // The two groups are separate switch arms, so changing one leaves the other as
                    // it is.
                    case 0x01:
                        if (direction == NwnDirection.ClientToServer) return new InputWalkToWayPoint();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ClientToServer) return new InputAttack();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ClientToServer) return new InputChangeDoorState();
                        break;
                    case 0x04:
                        if (direction == NwnDirection.ClientToServer) return new InputPlayAnimation();
                        break;
                    case 0x05:
                        if (direction == NwnDirection.ClientToServer) return new InputExamine();
                        break;
                    case 0x06:
                        if (direction == NwnDirection.ClientToServer) return new InputUseFeat();
                        break;
                    case 0x07:
                        if (direction == NwnDirection.ClientToServer) return new InputUseSkill();
                        break;
                    case 0x08:
                        if (direction == NwnDirection.ClientToServer) return new InputDialog();
                        break;
                    case 0x09:
                        if (direction == NwnDirection.ClientToServer) return new InputUseItem();
                        break;
                    case 0x0A:
                        if (direction == NwnDirection.ClientToServer) return new InputToggleMode();
                        break;
                    case 0x0B:
                        if (direction == NwnDirection.ClientToServer) return new InputUseObject();
                        break;
                    case 0x0C:
                        if (direction == NwnDirection.ClientToServer) return new InputUnlockObject();
                        break;
                    case 0x0D:
                        if (direction == NwnDirection.ClientToServer) return new InputRest();
                        break;
                    case 0x0E:
                        if (direction == NwnDirection.ClientToServer) return new InputLockObject();
                        break;
                    case 0x0F:
                        if (direction == NwnDirection.ClientToServer) return new InputStopDragMode();
                        break;
                    case 0x10:
                        if (direction == NwnDirection.ClientToServer) return new InputMemorizeSpell();
                        break;
                    case 0x11:
                        if (direction == NwnDirection.ClientToServer) return new InputUnMemorizeSpell();
                        break;
                    case 0x12:
                        if (direction == NwnDirection.ClientToServer) return new InputCastSpell();
                        break;
                    case 0x13:
                        if (direction == NwnDirection.ClientToServer) return new InputPossessFamiliar();
                        break;
                    case 0x14:
                        if (direction == NwnDirection.ClientToServer) return new InputCancelAction();
                        break;
                    case 0x15:
                        if (direction == NwnDirection.ClientToServer) return new InputGetObjectDebugInfo();
                        break;
                    case 0x16:
                        if (direction == NwnDirection.ClientToServer) return new InputMergeItem();
                        break;
                    case 0x17:
                        if (direction == NwnDirection.ClientToServer) return new InputSplitItem();
                        break;
                    case 0x18:
                        if (direction == NwnDirection.ClientToServer) return new InputTogglePauseRequest();
                        break;
                    case 0x19:
                        if (direction == NwnDirection.ClientToServer) return new InputSetPauseRequest();
                        break;
                    case 0x1A:
                        if (direction == NwnDirection.ClientToServer) return new InputAlwaysRun();
                        break;
                    case 0x1B:
                        if (direction == NwnDirection.ClientToServer) return new InputAssociateCommand();
                        break;
                    case 0x1C:
                        if (direction == NwnDirection.ClientToServer) return new InputTurnOnSpot();
                        break;
                    case 0x1D:
                        if (direction == NwnDirection.ClientToServer) return new InputDriveControl();
                        break;
                    case 0x1E:
                        if (direction == NwnDirection.ClientToServer) return new InputCancelPolymorph();
                        break;
                    case 0x1F:
                        if (direction == NwnDirection.ClientToServer) return new InputExportRequest();
                        break;
                    case 0x20:
                        if (direction == NwnDirection.ClientToServer) return new InputQuickSave();
                        break;
                    case 0x21:
                        if (direction == NwnDirection.ClientToServer) return new InputAbortDriveControl();
                        break;
                    case 0x22:
                        if (direction == NwnDirection.ClientToServer) return new InputCancelGuiTimingEvent();
                        break;
                    case 0x23:
                        if (direction == NwnDirection.ClientToServer) return new InputCastSpellLikeAbility();
                        break;
                    case 0x24:
                        if (direction == NwnDirection.ClientToServer) return new InputBroadcastAssociateCommand();
                        break;
                    case 0x25:
                        if (direction == NwnDirection.ClientToServer) return new InputTargetSelected();
                        break;
                    // 0x26 is the last minor of this group; a minor above it currently falls
                    // through to null.
                    case 0x26:
                        if (direction == NwnDirection.ClientToServer) return new InputTileAction();
                        break;
                }

                break;
            // Group 0x07 mixes directions within one major: 0x01, 0x02, 0x05 and 0x07 are
            // client-to-server, 0x03 is server-to-client, and 0x04 and 0x06 accept both.
            case 0x07:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ClientToServer) return new StoreRequestBuy();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ClientToServer) return new StoreRequestSell();
                        break;
                    // The server-to-client entry here sits between two client-to-server requests,
                    // so (0x07, 0x03, ClientToServer) returns null.
                    case 0x03:
                        if (direction == NwnDirection.ServerToClient) return new StoreConfirmTransaction();
                        break;
                    // Minor 0x04 builds a different class for each direction, StoreOpenPanelC2S or
                    // StoreOpenPanelS2C, so the type of the result already reflects which way the
                    // message travels. The two tests exclude each other, so their order does not
                    // change the outcome.
                    case 0x04:
                        if (direction == NwnDirection.ClientToServer) return new StoreOpenPanelC2S();
                        if (direction == NwnDirection.ServerToClient) return new StoreOpenPanelS2C();
                        break;
                    case 0x05:
                        if (direction == NwnDirection.ClientToServer) return new StoreOpenPage();
                        break;
                    // Minor 0x06 builds StoreClose for either direction. Its constructor takes no
                    // argument, so the object is not told the direction; code that must treat the
                    // two directions differently has to keep the direction value it passed in.
                    case 0x06:
                        if (direction == NwnDirection.ClientToServer) return new StoreClose();
                        if (direction == NwnDirection.ServerToClient) return new StoreClose();
                        break;
                    case 0x07:
                        if (direction == NwnDirection.ClientToServer) return new StoreIdentify();
                        break;
                }

                break;
            // Groups with one entry skip the inner switch and reject any other minor with an early
            // break. Here only (0x08, 0x01, ClientToServer) yields an object; (0x08, 0x00, any
            // direction) and (0x08, 0x01, ServerToClient) both return null.
            case 0x08:
                // The early break takes the same route as an unmatched inner switch: out of the
                // outer switch to return null. The direction is never looked at for a wrong minor.
                if (minor != 0x01) break;
                if (direction == NwnDirection.ClientToServer) return new GoldTransferGold();
                break;
            // Group 0x09 is sparse, with seventeen entries: minors 0x01 to 0x0C, 0x0E, 0x0F, 0x11,
            // 0x13 and 0x1E. 0x0D, 0x10, 0x12 and 0x14 to 0x1D have no case.
            case 0x09:
                switch (minor)
                {
                    // Where a minor in this group accepts both directions, the client-to-server
                    // class carries the C2S suffix and the server-to-client class has none: (0x09,
                    // 0x01, ClientToServer) gives ChatTalkC2S and ServerToClient gives ChatTalk.
                    // The same pairing holds for 0x02, 0x03, 0x04, 0x06 and 0x0E.
                    case 0x01:
                        if (direction == NwnDirection.ClientToServer) return new ChatTalkC2S();
                        if (direction == NwnDirection.ServerToClient) return new ChatTalk();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ClientToServer) return new ChatShoutC2S();
                        if (direction == NwnDirection.ServerToClient) return new ChatShout();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ClientToServer) return new ChatWhisperC2S();
                        if (direction == NwnDirection.ServerToClient) return new ChatWhisper();
                        break;
                    case 0x04:
                        if (direction == NwnDirection.ClientToServer) return new ChatTellC2S();
                        if (direction == NwnDirection.ServerToClient) return new ChatTell();
                        break;
                    // Minor 0x05 accepts only ServerToClient, although minors 0x04 and 0x06 on
                    // either side accept both directions.
                    case 0x05:
                        if (direction == NwnDirection.ServerToClient) return new ChatServerTell();
                        break;
                    case 0x06:
                        if (direction == NwnDirection.ClientToServer) return new ChatPartyC2S();
                        if (direction == NwnDirection.ServerToClient) return new ChatParty();
                        break;
                    // Minors 0x07 to 0x0C are all server-to-client only, six in a row; a
                    // ClientToServer lookup for any of them returns null.
                    case 0x07:
                        if (direction == NwnDirection.ServerToClient) return new ChatPlaySound();
                        break;
                    case 0x08:
                        if (direction == NwnDirection.ServerToClient) return new ChatTalkRef();
                        break;
                    case 0x09:
                        if (direction == NwnDirection.ServerToClient) return new ChatShoutRef();
                        break;
                    case 0x0A:
                        if (direction == NwnDirection.ServerToClient) return new ChatWhisperRef();
                        break;
                    case 0x0B:
                        if (direction == NwnDirection.ServerToClient) return new ChatTokenTalk();
                        break;
                    case 0x0C:
                        if (direction == NwnDirection.ServerToClient) return new ChatTokenTalkNoBubble();
                        break;
                    // The numbering jumps from 0x0C to 0x0E; (0x09, 0x0D, any direction) returns
                    // null. 0x0E returns to the paired pattern with a C2S class for the client
                    // side.
                    case 0x0E:
                        if (direction == NwnDirection.ClientToServer) return new ChatSilentShoutC2S();
                        if (direction == NwnDirection.ServerToClient) return new ChatSilentShout();
                        break;
                    // 0x0F is server-to-client only; 0x10 after it has no case.
                    case 0x0F:
                        if (direction == NwnDirection.ServerToClient) return new ChatServerTellRef();
                        break;
                    // 0x11, 0x13 and 0x1E stand alone as server-to-client entries. The minors
                    // between them, such as 0x12 or 0x14, return null, and 0x1E is the highest
                    // minor in the group.
                    case 0x11:
                        if (direction == NwnDirection.ServerToClient) return new ChatDMTalk();
                        break;
                    case 0x13:
                        if (direction == NwnDirection.ServerToClient) return new ChatDMWhisper();
                        break;
                    case 0x1E:
                        if (direction == NwnDirection.ServerToClient) return new ChatDMSilentShout();
                        break;
                }

                break;
            // Group 0x0A has four minors: 0x01 to 0x03 are server-to-client, and 0x04 accepts both
            // directions with one class.
            case 0x0A:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ServerToClient) return new PlayerListFull();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ServerToClient) return new PlayerListAdd();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ServerToClient) return new PlayerListDelete();
                        break;
                    // Both tests construct PlayerListReauthorizeCDKey. For minor 0x04 the
                    // direction only decides between an object and null: any direction value other
                    // than the two tested ones still returns null.
                    case 0x04:
                        if (direction == NwnDirection.ClientToServer) return new PlayerListReauthorizeCDKey();
                        if (direction == NwnDirection.ServerToClient) return new PlayerListReauthorizeCDKey();
                        break;
                }

                break;
            // No arm exists for major 0x0B, so any code with that major returns null whatever the
            // minor or direction. Group 0x0C uses minors 0x01 to 0x0F without gaps.
            case 0x0C:
                switch (minor)
                {
                    // Minors 0x01 to 0x0A form five pairs. Each odd minor accepts both directions,
                    // with a C2S-suffixed class for client-to-server and the bare name for
                    // server-to-client, and the even minor after it is a server-to-client-only
                    // Cancel message. For example, 0x05 gives InventoryPickupC2S or
                    // InventoryPickup, and 0x06 gives InventoryPickupCancel only for
                    // ServerToClient.
                    case 0x01:
                        if (direction == NwnDirection.ClientToServer) return new InventoryEquipC2S();
                        if (direction == NwnDirection.ServerToClient) return new InventoryEquip();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ServerToClient) return new InventoryEquipCancel();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ClientToServer) return new InventoryDropC2S();
                        if (direction == NwnDirection.ServerToClient) return new InventoryDrop();
                        break;
                    // As with every even minor up to 0x0A here, (0x0C, 0x04, ClientToServer)
                    // returns null; only the server side has a Cancel class.
                    case 0x04:
                        if (direction == NwnDirection.ServerToClient) return new InventoryDropCancel();
                        break;
                    case 0x05:
                        if (direction == NwnDirection.ClientToServer) return new InventoryPickupC2S();
                        if (direction == NwnDirection.ServerToClient) return new InventoryPickup();
                        break;
                    case 0x06:
                        if (direction == NwnDirection.ServerToClient) return new InventoryPickupCancel();
                        break;
                    case 0x07:
                        if (direction == NwnDirection.ClientToServer) return new InventoryUnequipC2S();
                        if (direction == NwnDirection.ServerToClient) return new InventoryUnequip();
                        break;
                    case 0x08:
                        if (direction == NwnDirection.ServerToClient) return new InventoryUnequipCancel();
                        break;
                    case 0x09:
                        if (direction == NwnDirection.ClientToServer) return new InventoryRepositoryMoveC2S();
                        if (direction == NwnDirection.ServerToClient) return new InventoryRepositoryMove();
                        break;
                    case 0x0A:
                        if (direction == NwnDirection.ServerToClient) return new InventoryRepositoryMoveCancel();
                        break;
                    // 0x0B to 0x0D are client-to-server only, and 0x0E and 0x0F after them are
                    // server-to-client only.
                    case 0x0B:
                        if (direction == NwnDirection.ClientToServer) return new InventoryEquipToggle();
                        break;
                    case 0x0C:
                        if (direction == NwnDirection.ClientToServer) return new InventoryUse();
                        break;
                    case 0x0D:
                        if (direction == NwnDirection.ClientToServer) return new InventoryLearnScroll();
                        break;
                    // 0x0E and 0x0F end the group; 0x10 and above return null.
                    case 0x0E:
                        if (direction == NwnDirection.ServerToClient) return new InventoryLearnScrollSuccess();
                        break;
                    case 0x0F:
                        if (direction == NwnDirection.ServerToClient) return new InventoryConfirmDrop();
                        break;
                }

                break;
            // Group 0x0D has two minors, each with a separate class per direction and the C2S
            // suffix on the client side, so (0x0D, 0x02, ClientToServer) gives
            // GuiInventorySelectPanelC2S.
            case 0x0D:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ClientToServer) return new GuiInventoryStatusC2S();
                        if (direction == NwnDirection.ServerToClient) return new GuiInventoryStatus();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ClientToServer) return new GuiInventorySelectPanelC2S();
                        if (direction == NwnDirection.ServerToClient) return new GuiInventorySelectPanel();
                        break;
                }

                break;
            // Group 0x0E covers 0x01 to 0x0E except 0x05, which has no case. 0x01, 0x03, 0x04 and
            // 0x0E are server-to-client; 0x02 and 0x06 to 0x0D are client-to-server.
            case 0x0E:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ServerToClient) return new PartyList();
                        break;
                    // 0x02 is the one client-to-server entry among the first four minors of this
                    // group.
                    case 0x02:
                        if (direction == NwnDirection.ClientToServer) return new PartyGetList();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ServerToClient) return new PartyListAdd();
                        break;
                    case 0x04:
                        if (direction == NwnDirection.ServerToClient) return new PartyListRemove();
                        break;
                    // The list jumps from 0x04 to 0x06, so (0x0E, 0x05, any direction) returns
                    // null. 0x06 starts a run of eight client-to-server entries that ends at 0x0D.
                    case 0x06:
                        if (direction == NwnDirection.ClientToServer) return new PartyLeave();
                        break;
                    case 0x07:
                        if (direction == NwnDirection.ClientToServer) return new PartyKick();
                        break;
                    case 0x08:
                        if (direction == NwnDirection.ClientToServer) return new PartyTransferLeadership();
                        break;
                    case 0x09:
                        if (direction == NwnDirection.ClientToServer) return new PartyInvite();
                        break;
                    case 0x0A:
                        if (direction == NwnDirection.ClientToServer) return new PartyIgnoreInvitation();
                        break;
                    case 0x0B:
                        if (direction == NwnDirection.ClientToServer) return new PartyAcceptInvitation();
                        break;
                    case 0x0C:
                        if (direction == NwnDirection.ClientToServer) return new PartyRejectInvitation();
                        break;
                    case 0x0D:
                        if (direction == NwnDirection.ClientToServer) return new PartyKickHenchman();
                        break;
                    // 0x0E switches back to server-to-client and is the last minor of the group.
                    case 0x0E:
                        if (direction == NwnDirection.ServerToClient) return new PartyTransferObjectControl();
                        break;
                }

                break;
            // Group 0x0F runs 0x01 to 0x04 and 0x07 to 0x1D; 0x05 and 0x06 have no case. Most
            // entries are client-to-server only; 0x0B, 0x0C, 0x0D and 0x15 accept both directions,
            // each with a C2S-suffixed client-side class.
            case 0x0F:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ClientToServer) return new CheatMoveToArea();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ClientToServer) return new CheatResurrect();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ClientToServer) return new CheatCastSpell();
                        break;
                    case 0x04:
                        if (direction == NwnDirection.ClientToServer) return new CheatInvulnerability();
                        break;
                    // Numbering resumes at 0x07; nothing is built for 0x05 or 0x06.
                    case 0x07:
                        if (direction == NwnDirection.ClientToServer) return new CheatKill();
                        break;
                    case 0x08:
                        if (direction == NwnDirection.ClientToServer) return new CheatRunScript();
                        break;
                    case 0x09:
                        if (direction == NwnDirection.ClientToServer) return new CheatToggleCombatDebugging();
                        break;
                    case 0x0A:
                        if (direction == NwnDirection.ClientToServer) return new CheatPlayVisualEffect();
                        break;
                    // For the two-direction entries in this group the server-to-client class has
                    // the bare name, so (0x0F, 0x0D, ServerToClient) gives CheatRainOfCows while
                    // ClientToServer gives CheatRainOfCowsC2S.
                    case 0x0B:
                        if (direction == NwnDirection.ClientToServer) return new CheatDoNastyC2S();
                        if (direction == NwnDirection.ServerToClient) return new CheatDoNasty();
                        break;
                    case 0x0C:
                        if (direction == NwnDirection.ClientToServer) return new CheatPonyRideC2S();
                        if (direction == NwnDirection.ServerToClient) return new CheatPonyRide();
                        break;
                    case 0x0D:
                        if (direction == NwnDirection.ClientToServer) return new CheatRainOfCowsC2S();
                        if (direction == NwnDirection.ServerToClient) return new CheatRainOfCows();
                        break;
                    case 0x0E:
                        if (direction == NwnDirection.ClientToServer) return new CheatSummonNasty();
                        break;
                    case 0x0F:
                        if (direction == NwnDirection.ClientToServer) return new CheatToggleFloatyEffects();
                        break;
                    case 0x10:
                        if (direction == NwnDirection.ClientToServer) return new CheatToggleNetworkProfiler();
                        break;
                    case 0x11:
                        if (direction == NwnDirection.ClientToServer) return new CheatShowServerMem();
                        break;
                    case 0x12:
                        if (direction == NwnDirection.ClientToServer) return new CheatLevelUp();
                        break;
                    case 0x13:
                        if (direction == NwnDirection.ClientToServer) return new CheatSaveTest();
                        break;
                    case 0x14:
                        if (direction == NwnDirection.ClientToServer) return new CheatTimeStopTest();
                        break;
                    // 0x15 is the fourth and last two-direction entry in this group; the minors
                    // between 0x0E and 0x14 and those from 0x16 up are client-to-server only.
                    case 0x15:
                        if (direction == NwnDirection.ClientToServer) return new CheatDebugModeC2S();
                        if (direction == NwnDirection.ServerToClient) return new CheatDebugMode();
                        break;
                    case 0x16:
                        if (direction == NwnDirection.ClientToServer) return new CheatToggleMovementSpeedDebugging();
                        break;
                    case 0x17:
                        if (direction == NwnDirection.ClientToServer) return new CheatLoadQuickBar();
                        break;
                    case 0x18:
                        if (direction == NwnDirection.ClientToServer) return new CheatSaveQuickBar();
                        break;
                    case 0x19:
                        if (direction == NwnDirection.ClientToServer) return new CheatPlayerPathfindRule();
                        break;
                    case 0x1A:
                        if (direction == NwnDirection.ClientToServer) return new CheatComputeSafeLocation();
                        break;
                    case 0x1B:
                        if (direction == NwnDirection.ClientToServer) return new CheatEnableScriptDebugger();
                        break;
                    case 0x1C:
                        if (direction == NwnDirection.ClientToServer) return new CheatToggleHitDieDebugging();
                        break;
                    // 0x1D is the highest minor in this group; anything above it returns null.
                    case 0x1D:
                        if (direction == NwnDirection.ClientToServer) return new CheatRunScriptChunk();
                        break;
                }

                break;
            // Group 0x10 uses 0x01 to 0x0C without gaps. Every entry is server-to-client except
            // 0x0B, the only one that accepts ClientToServer.
            case 0x10:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ServerToClient) return new CameraChangeLocation();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ServerToClient) return new CameraSetMode();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ServerToClient) return new CameraStore();
                        break;
                    case 0x04:
                        if (direction == NwnDirection.ServerToClient) return new CameraRestore();
                        break;
                    case 0x05:
                        if (direction == NwnDirection.ServerToClient) return new CameraSetHeight();
                        break;
                    case 0x06:
                        if (direction == NwnDirection.ServerToClient) return new CameraLockPitch();
                        break;
                    case 0x07:
                        if (direction == NwnDirection.ServerToClient) return new CameraLockDist();
                        break;
                    case 0x08:
                        if (direction == NwnDirection.ServerToClient) return new CameraLockYaw();
                        break;
                    case 0x09:
                        if (direction == NwnDirection.ServerToClient) return new CameraSetLimits();
                        break;
                    case 0x0A:
                        if (direction == NwnDirection.ServerToClient) return new CameraAttach();
                        break;
                    // The only client-to-server entry in group 0x10. (0x10, 0x0B, ServerToClient)
                    // returns null, while 0x0A and 0x0C on either side return objects for that
                    // direction.
                    case 0x0B:
                        if (direction == NwnDirection.ClientToServer) return new CameraAttachRevert();
                        break;
                    case 0x0C:
                        if (direction == NwnDirection.ServerToClient) return new CameraSetFlags();
                        break;
                }

                break;
            // Group 0x11 alternates direction by minor: 0x01 and 0x03 are client-to-server, 0x02
            // and 0x04 are server-to-client. For example, (0x11, 0x02, ClientToServer) returns
            // null although 0x01 and 0x03 accept that direction.
            case 0x11:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ClientToServer) return new CharListRequest();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ServerToClient) return new CharListListResponse();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ClientToServer) return new CharListRequestUpdateChar();
                        break;
                    case 0x04:
                        if (direction == NwnDirection.ServerToClient) return new CharListUpdateCharResponse();
                        break;
                }

                break;
            // Group 0x12 holds twenty-one minors: 0x01, 0x03 to 0x0F, 0x11 to 0x14 and 0x16 to
            // 0x18. 0x02, 0x10 and 0x15 have no case. Every entry except 0x16 is server-to-client
            // only.
            case 0x12:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ServerToClient) return new ClientSideMessageSimpleAdjective();
                        break;
                    // The group starts at 0x01 and then skips 0x02, so (0x12, 0x02, any direction)
                    // returns null.
                    case 0x03:
                        if (direction == NwnDirection.ServerToClient) return new ClientSideMessageComplexDamage();
                        break;
                    case 0x04:
                        if (direction == NwnDirection.ServerToClient) return new ClientSideMessageComplexDeath();
                        break;
                    case 0x05:
                        if (direction == NwnDirection.ServerToClient) return new ClientSideMessageComplexAttack();
                        break;
                    case 0x06:
                        if (direction == NwnDirection.ServerToClient) return new ClientSideMessageSpecialAttack();
                        break;
                    case 0x07:
                        if (direction == NwnDirection.ServerToClient) return new ClientSideMessageSavingThrow();
                        break;
                    case 0x08:
                        if (direction == NwnDirection.ServerToClient) return new ClientSideMessageCastSpell();
                        break;
                    case 0x09:
                        if (direction == NwnDirection.ServerToClient) return new ClientSideMessageUseSkill();
                        break;
                    case 0x0A:
                        if (direction == NwnDirection.ServerToClient) return new ClientSideMessageSpellResistance();
                        break;
                    case 0x0B:
                        if (direction == NwnDirection.ServerToClient) return new ClientSideMessageFeedback();
                        break;
                    case 0x0C:
                        if (direction == NwnDirection.ServerToClient) return new ClientSideMessageCounterspell();
                        break;
                    case 0x0D:
                        if (direction == NwnDirection.ServerToClient) return new ClientSideMessageTouchAttack();
                        break;
                    case 0x0E:
                        if (direction == NwnDirection.ServerToClient) return new ClientSideMessageInitiative();
                        break;
                    case 0x0F:
                        if (direction == NwnDirection.ServerToClient) return new ClientSideMessageDispelMagic();
                        break;
                    // Numbering jumps from 0x0F to 0x11; minor 0x10 has no case.
                    case 0x11:
                        if (direction == NwnDirection.ServerToClient) return new ClientSideMessagePolymorph();
                        break;
                    case 0x12:
                        if (direction == NwnDirection.ServerToClient) return new ClientSideMessageFeedbackString();
                        break;
                    case 0x13:
                        if (direction == NwnDirection.ServerToClient) return new ClientSideMessageVibrate();
                        break;
                    case 0x14:
                        if (direction == NwnDirection.ServerToClient) return new ClientSideMessageUnlockAchievement();
                        break;
                    // Minor 0x16 comes after a gap at 0x15 and is the only entry in this group
                    // that accepts ClientToServer. Both directions build the same
                    // ClientSideMessagePostAurString class.
                    case 0x16:
                        if (direction == NwnDirection.ClientToServer) return new ClientSideMessagePostAurString();
                        if (direction == NwnDirection.ServerToClient) return new ClientSideMessagePostAurString();
                        break;
                    // 0x17 and 0x18 are server-to-client only and close the group.
                    case 0x17:
                        if (direction == NwnDirection.ServerToClient) return new ClientSideMessageEnterTargetingMode();
                        break;
                    case 0x18:
                        if (direction == NwnDirection.ServerToClient) return new ClientSideMessageModifySelection();
                        break;
                }

                break;
            // Major 0x13 has one entry, minor 0x01, server-to-client only. The early break rejects
            // every other minor before the direction is tested.
            case 0x13:
                if (minor != 0x01) break;
                if (direction == NwnDirection.ServerToClient) return new CombatRoundStarted();
                break;
            // Group 0x14 has minors 0x01 to 0x05. Only 0x03 is client-to-server and the other four
            // are server-to-client.
            case 0x14:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ServerToClient) return new DialogEntry();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ServerToClient) return new DialogReplies();
                        break;
                    // The single client-to-server entry in this group, between two
                    // server-to-client ones; (0x14, 0x03, ServerToClient) returns null.
                    case 0x03:
                        if (direction == NwnDirection.ClientToServer) return new DialogReply();
                        break;
                    case 0x04:
                        if (direction == NwnDirection.ServerToClient) return new DialogReplyChosen();
                        break;
                    case 0x05:
                        if (direction == NwnDirection.ServerToClient) return new DialogClose();
                        break;
                }

                break;
            // Both minors of group 0x15 build one class for either direction. Here the direction
            // only rules out values other than the two named ones.
            case 0x15:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ClientToServer) return new GuiCharacterSheetStatus();
                        if (direction == NwnDirection.ServerToClient) return new GuiCharacterSheetStatus();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ClientToServer) return new GuiCharacterSheetNotPermitted();
                        if (direction == NwnDirection.ServerToClient) return new GuiCharacterSheetNotPermitted();
                        break;
                }

                break;
            // Major 0x16 has a single entry at minor 0x00 rather than 0x01, with a separate class
            // per direction: QuickChatC2S for ClientToServer and QuickChat for ServerToClient.
            // (0x16, 0x01, any direction) returns null.
            case 0x16:
                if (minor != 0x00) break;
                if (direction == NwnDirection.ClientToServer) return new QuickChatC2S();
                if (direction == NwnDirection.ServerToClient) return new QuickChat();
                break;
            // Group 0x17 uses 0x01 to 0x07. 0x01 accepts both directions with the same class,
            // SoundPlay3D, and 0x02 to 0x07 are server-to-client only.
            case 0x17:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ClientToServer) return new SoundPlay3D();
                        if (direction == NwnDirection.ServerToClient) return new SoundPlay3D();
                        break;
                    // From 0x02 onward the group is server-to-client only, so (0x17, 0x05,
                    // ClientToServer) returns null.
                    case 0x02:
                        if (direction == NwnDirection.ServerToClient) return new SoundObjectPlay();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ServerToClient) return new SoundObjectStop();
                        break;
                    case 0x04:
                        if (direction == NwnDirection.ServerToClient) return new SoundObjectChangeVolume();
                        break;
                    case 0x05:
                        if (direction == NwnDirection.ServerToClient) return new SoundObjectChangePosition();
                        break;
                    case 0x06:
                        if (direction == NwnDirection.ServerToClient) return new SoundObjectCreate();
                        break;
                    case 0x07:
                        if (direction == NwnDirection.ServerToClient) return new SoundObjectDestroy();
                        break;
                }

                break;
            // Group 0x18 has five server-to-client entries, 0x01 to 0x05, and nothing
            // client-to-server.
            case 0x18:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ServerToClient) return new ItemPropertyUpdateUses();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ServerToClient) return new ItemPropertyUpdateProps();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ServerToClient) return new ItemPropertyUpdateName();
                        break;
                    case 0x04:
                        if (direction == NwnDirection.ServerToClient) return new ItemPropertyUpdateHidden();
                        break;
                    case 0x05:
                        if (direction == NwnDirection.ServerToClient) return new ItemPropertyUpdateTextBubbleOverride();
                        break;
                }

                break;
            // Group 0x19 has four minors. At 0x01 the suffix rule is the reverse of the chat and
            // inventory groups: the client-to-server class is GuiContainerStatus and the
            // server-to-client one is GuiContainerStatusS2C. A name's suffix alone therefore does
            // not show which direction it belongs to.
            case 0x19:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ClientToServer) return new GuiContainerStatus();
                        if (direction == NwnDirection.ServerToClient) return new GuiContainerStatusS2C();
                        break;
                    // 0x02 and 0x03 are client-to-server only, and 0x04 is server-to-client only.
                    case 0x02:
                        if (direction == NwnDirection.ClientToServer) return new GuiContainerNextPage();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ClientToServer) return new GuiContainerPreviousPage();
                        break;
                    case 0x04:
                        if (direction == NwnDirection.ServerToClient) return new GuiContainerSelectPage();
                        break;
                }

                break;
            // Major 0x1A holds a single server-to-client entry at minor 0x01; every other minor,
            // and ClientToServer, returns null.
            case 0x1A:
                if (minor != 0x01) break;
                if (direction == NwnDirection.ServerToClient) return new VoiceChatPlay();
                break;
            // Group 0x1B starts at 0x02, so minor 0x01 has no case and returns null. 0x02 to 0x06
            // are all server-to-client.
            case 0x1B:
                switch (minor)
                {
                    case 0x02:
                        if (direction == NwnDirection.ServerToClient) return new GuiInfoPopupExamineItemData();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ServerToClient) return new GuiInfoPopupExamineCreatureData();
                        break;
                    case 0x04:
                        if (direction == NwnDirection.ServerToClient) return new GuiInfoPopupExaminePlaceableData();
                        break;
                    case 0x05:
                        if (direction == NwnDirection.ServerToClient) return new GuiInfoPopupExamineTrapData();
                        break;
                    case 0x06:
                        if (direction == NwnDirection.ServerToClient) return new GuiInfoPopupExamineDoorData();
                        break;
                }

                break;
            // Group 0x1C uses 0x01 to 0x0E without gaps. 0x0A, 0x0B, 0x0D and 0x0E are
            // client-to-server; the other ten are server-to-client.
            case 0x1C:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ServerToClient) return new JournalAddWorld();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ServerToClient) return new JournalAddWorldStrref();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ServerToClient) return new JournalDeleteWorld();
                        break;
                    case 0x04:
                        if (direction == NwnDirection.ServerToClient) return new JournalDeleteWorldStrref();
                        break;
                    case 0x05:
                        if (direction == NwnDirection.ServerToClient) return new JournalDeleteWorldAll();
                        break;
                    case 0x06:
                        if (direction == NwnDirection.ServerToClient) return new JournalAddQuest();
                        break;
                    case 0x07:
                        if (direction == NwnDirection.ServerToClient) return new JournalRemoveQuest();
                        break;
                    case 0x08:
                        if (direction == NwnDirection.ServerToClient) return new JournalSetQuestPicture();
                        break;
                    case 0x09:
                        if (direction == NwnDirection.ServerToClient) return new JournalFullUpdate();
                        break;
                    // 0x0A and 0x0B are client-to-server, 0x0C between them and 0x0D goes back to
                    // server-to-client, so the accepted direction here changes from minor to minor
                    // rather than by range.
                    case 0x0A:
                        if (direction == NwnDirection.ClientToServer) return new JournalQuestScreenOpen();
                        break;
                    case 0x0B:
                        if (direction == NwnDirection.ClientToServer) return new JournalQuestScreenClosed();
                        break;
                    case 0x0C:
                        if (direction == NwnDirection.ServerToClient) return new JournalUpdated();
                        break;
                    // 0x0D and 0x0E close the group as client-to-server entries.
                    case 0x0D:
                        if (direction == NwnDirection.ClientToServer) return new JournalRequestAdd();
                        break;
                    case 0x0E:
                        if (direction == NwnDirection.ClientToServer) return new JournalRequestDelete();
                        break;
                }

                break;
            // Group 0x1D starts at minor 0x00. 0x00 is client-to-server, 0x01 and 0x02 are
            // server-to-client, 0x03 accepts both directions with one class, and 0x04 accepts both
            // with two classes.
            case 0x1D:
                switch (minor)
                {
                    case 0x00:
                        if (direction == NwnDirection.ClientToServer) return new LevelUpNull();
                        break;
                    case 0x01:
                        if (direction == NwnDirection.ServerToClient) return new LevelUpConfirm();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ServerToClient) return new LevelUpDeny();
                        break;
                    // Both tests build LevelUpButtonOn, so the result's type is the same either
                    // way.
                    case 0x03:
                        if (direction == NwnDirection.ClientToServer) return new LevelUpButtonOn();
                        if (direction == NwnDirection.ServerToClient) return new LevelUpButtonOn();
                        break;
                    // At 0x04 the client-to-server class is the bare LevelUpBegin and the
                    // server-to-client one carries the S2C suffix, the same reversed rule as group
                    // 0x19.
                    case 0x04:
                        if (direction == NwnDirection.ClientToServer) return new LevelUpBegin();
                        if (direction == NwnDirection.ServerToClient) return new LevelUpBeginS2C();
                        break;
                }

                break;
            // Group 0x1E has two minors, each building one class for both directions; any other
            // minor returns null.
            case 0x1E:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ClientToServer) return new GuiQuickbarSetAllButtons();
                        if (direction == NwnDirection.ServerToClient) return new GuiQuickbarSetAllButtons();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ClientToServer) return new GuiQuickbarSetButton();
                        if (direction == NwnDirection.ServerToClient) return new GuiQuickbarSetButton();
                        break;
                }

                break;
            // Group 0x1F is the largest and the sparsest: minors 0x01 to 0x16, 0x20 to 0x29, 0x2B
            // to 0x32, 0x50, 0x60 to 0x64, 0x80, 0x82 to 0x87 and 0x89 to 0x8F. Server-to-client
            // entries are 0x02, 0x04 to 0x07, 0x09 and 0x16, 0x11 accepts both directions, and
            // every other entry is client-to-server only.
            case 0x1F:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterRequestObjectList();
                        break;
                    // Minor 0x02 is server-to-client only and sits between two client-to-server
                    // requests at 0x01 and 0x03.
                    case 0x02:
                        if (direction == NwnDirection.ServerToClient) return new DungeonMasterObjectList();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterSearchByTag();
                        break;
                    // 0x04 to 0x07 form the longest server-to-client run in this group; 0x08 after
                    // them is client-to-server again.
                    case 0x04:
                        if (direction == NwnDirection.ServerToClient) return new DungeonMasterSearchByTagResult();
                        break;
                    case 0x05:
                        if (direction == NwnDirection.ServerToClient) return new DungeonMasterSearchByTagResultNone();
                        break;
                    case 0x06:
                        if (direction == NwnDirection.ServerToClient) return new DungeonMasterCreatorList();
                        break;
                    case 0x07:
                        if (direction == NwnDirection.ServerToClient) return new DungeonMasterAreaList();
                        break;
                    case 0x08:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterAreaListSorted();
                        break;
                    // 0x09 is server-to-client only; 0x0A to 0x10 after it are all
                    // client-to-server.
                    case 0x09:
                        if (direction == NwnDirection.ServerToClient) return new DungeonMasterPartyList();
                        break;
                    case 0x0A:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterSpawnCreature();
                        break;
                    case 0x0B:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterSpawnItem();
                        break;
                    case 0x0C:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterSpawnTrigger();
                        break;
                    case 0x0D:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterSpawnWaypoint();
                        break;
                    case 0x0E:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterSpawnEncounter();
                        break;
                    case 0x0F:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterSpawnPortal();
                        break;
                    case 0x10:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterSpawnPlaceable();
                        break;
                    // 0x11 builds DungeonMasterDifficultyC2S or DungeonMasterDifficultyS2C; unlike
                    // most paired entries, both sides carry a suffix.
                    case 0x11:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterDifficultyC2S();
                        if (direction == NwnDirection.ServerToClient) return new DungeonMasterDifficultyS2C();
                        break;
                    case 0x12:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterViewInventory();
                        break;
                    case 0x13:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterSpawnTrapOnObject();
                        break;
                    case 0x14:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterLogin();
                        break;
                    case 0x15:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterLogout();
                        break;
                    // 0x16 is the last server-to-client entry in the group and also the end of the
                    // first contiguous block.
                    case 0x16:
                        if (direction == NwnDirection.ServerToClient) return new DungeonMasterLoginState();
                        break;
                    // After 0x16 the codes jump to 0x20, and 0x17 to 0x1F return null. Minors
                    // 0x20, 0x21, 0x24, 0x25, 0x26, 0x2B, 0x32 and 0x82 reappear with the same
                    // name endings in group 0x27, whose class names start with DungeonMasterGroup.
                    case 0x20:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterHeal();
                        break;
                    case 0x21:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterKill();
                        break;
                    case 0x22:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterGoto();
                        break;
                    case 0x23:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterPossess();
                        break;
                    case 0x24:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterInvulnerable();
                        break;
                    case 0x25:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterRest();
                        break;
                    case 0x26:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterLimbo();
                        break;
                    case 0x27:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterSearchNext();
                        break;
                    case 0x28:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterSearchById();
                        break;
                    case 0x29:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterImpersonate();
                        break;
                    // 0x2A has no case; the list continues at 0x2B and stays contiguous up to
                    // 0x32.
                    case 0x2B:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterToggleAI();
                        break;
                    case 0x2C:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterToggleLock();
                        break;
                    case 0x2D:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterDisableTrap();
                        break;
                    case 0x2E:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterTriggerEntered();
                        break;
                    case 0x2F:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterTriggerExit();
                        break;
                    case 0x30:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterManifest();
                        break;
                    case 0x31:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterUnmanifest();
                        break;
                    case 0x32:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterImmortal();
                        break;
                    // Above 0x32 the minors are spread out: 0x50 alone, then 0x60 to 0x64, then
                    // 0x80. The gaps 0x33 to 0x4F, 0x51 to 0x5F and 0x65 to 0x7F all return null.
                    case 0x50:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterGotoPoint();
                        break;
                    case 0x60:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterGiveXP();
                        break;
                    case 0x61:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterGiveLevel();
                        break;
                    case 0x62:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterGiveGold();
                        break;
                    case 0x63:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterSetFaction();
                        break;
                    case 0x64:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterSetFactionByName();
                        break;
                    case 0x80:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterGiveItem();
                        break;
                    // 0x81 has no case; entries resume at 0x82 and run to 0x87, skip 0x88, and
                    // continue from 0x89 to 0x8F. Any minor above 0x8F returns null.
                    case 0x82:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterGotoPointTarget();
                        break;
                    case 0x83:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterGotoPointAllPlayers();
                        break;
                    case 0x84:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterSetStat();
                        break;
                    case 0x85:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterGetVar();
                        break;
                    case 0x86:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterSetVar();
                        break;
                    case 0x87:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterSetTime();
                        break;
                    case 0x89:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterSetFactionReputation();
                        break;
                    case 0x8A:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterGetFactionReputation();
                        break;
                    case 0x8B:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterDumpLocals();
                        break;
                    case 0x8C:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterGiveGoodAlignment();
                        break;
                    case 0x8D:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterGiveEvilAlignment();
                        break;
                    case 0x8E:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterGiveLawfulAlignment();
                        break;
                    case 0x8F:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterGiveChaoticAlignment();
                        break;
                }

                break;
            // Group 0x20 alternates direction: 0x01, 0x04 and 0x06 are server-to-client, and 0x02,
            // 0x03 and 0x05 are client-to-server.
            case 0x20:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ServerToClient) return new MapPinPinEnabled();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ClientToServer) return new MapPinSetMapPinAt();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ClientToServer) return new MapPinDestroyMapPin();
                        break;
                    case 0x04:
                        if (direction == NwnDirection.ServerToClient) return new MapPinReferenceNumber();
                        break;
                    case 0x05:
                        if (direction == NwnDirection.ClientToServer) return new MapPinChangePin();
                        break;
                    case 0x06:
                        if (direction == NwnDirection.ServerToClient) return new MapPinCreated();
                        break;
                }

                break;
            // Group 0x21 has seven server-to-client entries, 0x01 to 0x07, and none
            // client-to-server.
            case 0x21:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ServerToClient) return new DebugInfoCreature();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ServerToClient) return new DebugInfoItem();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ServerToClient) return new DebugInfoPlaceable();
                        break;
                    case 0x04:
                        if (direction == NwnDirection.ServerToClient) return new DebugInfoArea();
                        break;
                    case 0x05:
                        if (direction == NwnDirection.ServerToClient) return new DebugInfoString();
                        break;
                    case 0x06:
                        if (direction == NwnDirection.ServerToClient) return new DebugInfoDoor();
                        break;
                    case 0x07:
                        if (direction == NwnDirection.ServerToClient) return new DebugInfoTrigger();
                        break;
                }

                break;
            // Group 0x22 has three server-to-client entries, 0x01 to 0x03.
            case 0x22:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ServerToClient) return new SafeProjectileSpawn();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ServerToClient) return new SafeWhirlwindAttack();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ServerToClient) return new SafeWhirlwindDamage();
                        break;
                }

                break;
            // Group 0x23 covers 0x01 to 0x0D without gaps. 0x01, 0x03, 0x05, 0x06, 0x07, 0x09,
            // 0x0C and 0x0D are client-to-server; 0x02, 0x04, 0x08, 0x0A and 0x0B are
            // server-to-client.
            case 0x23:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ClientToServer) return new BarterRqstStartBarter();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ServerToClient) return new BarterAcptStartBarter();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ClientToServer) return new BarterRqstCloseBarter();
                        break;
                    case 0x04:
                        if (direction == NwnDirection.ServerToClient) return new BarterAcptCloseBarter();
                        break;
                    // 0x05 to 0x07 are three client-to-server entries in a row; 0x08 is
                    // server-to-client again.
                    case 0x05:
                        if (direction == NwnDirection.ClientToServer) return new BarterRqstAddItem();
                        break;
                    case 0x06:
                        if (direction == NwnDirection.ClientToServer) return new BarterRqstRemoveItem();
                        break;
                    case 0x07:
                        if (direction == NwnDirection.ClientToServer) return new BarterRqstLockList();
                        break;
                    case 0x08:
                        if (direction == NwnDirection.ServerToClient) return new BarterAcptLockList();
                        break;
                    case 0x09:
                        if (direction == NwnDirection.ClientToServer) return new BarterRqstAcceptTrade();
                        break;
                    case 0x0A:
                        if (direction == NwnDirection.ServerToClient) return new BarterAcptAcceptTrade();
                        break;
                    // 0x0B is the last server-to-client entry; 0x0C and 0x0D close the group as
                    // client-to-server.
                    case 0x0B:
                        if (direction == NwnDirection.ServerToClient) return new BarterReject();
                        break;
                    case 0x0C:
                        if (direction == NwnDirection.ClientToServer) return new BarterWindow();
                        break;
                    case 0x0D:
                        if (direction == NwnDirection.ClientToServer) return new BarterRqstMoveItem();
                        break;
                }

                break;
            // Group 0x24 has four server-to-client entries, 0x01 to 0x04.
            case 0x24:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ServerToClient) return new PopUpGUIPanelPopUpPlayerDeathPanel();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ServerToClient) return new PopUpGUIPanelDestroyPlayerDeathPanel();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ServerToClient) return new PopUpGUIPanelPopUpPartyInvitationReceivedPanel();
                        break;
                    case 0x04:
                        if (direction == NwnDirection.ServerToClient) return new PopUpGUIPanelPopUpOtherPlayerPanel();
                        break;
                }

                break;
            // Major 0x25 holds a single client-to-server entry at minor 0x01.
            case 0x25:
                if (minor != 0x01) break;
                if (direction == NwnDirection.ClientToServer) return new DeathRespawn();
                break;
            // Group 0x26 has two client-to-server entries whose minor values and name endings
            // match 0x01 and 0x02 of group 0x06.
            case 0x26:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ClientToServer) return new GroupInputWalkToWayPoint();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ClientToServer) return new GroupInputAttack();
                        break;
                }

                break;
            // Group 0x27 has eight client-to-server entries at minors 0x20, 0x21, 0x24, 0x25,
            // 0x26, 0x2B, 0x32 and 0x82, all of which group 0x1F also uses. Low minors such as
            // 0x01 have no case here and return null.
            case 0x27:
                switch (minor)
                {
                    case 0x20:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterGroupHeal();
                        break;
                    case 0x21:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterGroupKill();
                        break;
                    case 0x24:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterGroupInvulnerable();
                        break;
                    case 0x25:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterGroupRest();
                        break;
                    case 0x26:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterGroupLimbo();
                        break;
                    case 0x2B:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterGroupToggleAI();
                        break;
                    case 0x32:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterGroupImmortal();
                        break;
                    // 0x82 is the highest minor in this group; 0x83 and the other gaps between
                    // listed minors return null.
                    case 0x82:
                        if (direction == NwnDirection.ClientToServer) return new DungeonMasterGroupGotoPointTarget();
                        break;
                }

                break;
            // Group 0x28 has eight server-to-client entries, 0x01 to 0x08.
            case 0x28:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ServerToClient) return new AmbientMusicPlay();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ServerToClient) return new AmbientMusicSetDelay();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ServerToClient) return new AmbientMusicChange();
                        break;
                    case 0x04:
                        if (direction == NwnDirection.ServerToClient) return new AmbientBattleMusicPlay();
                        break;
                    case 0x05:
                        if (direction == NwnDirection.ServerToClient) return new AmbientBattleMusicChange();
                        break;
                    case 0x06:
                        if (direction == NwnDirection.ServerToClient) return new AmbientSoundPlay();
                        break;
                    case 0x07:
                        if (direction == NwnDirection.ServerToClient) return new AmbientSoundChange();
                        break;
                    case 0x08:
                        if (direction == NwnDirection.ServerToClient) return new AmbientSoundVolume();
                        break;
                }

                break;
            // Group 0x29 has four minors: 0x01, 0x02 and 0x04 are client-to-server, and 0x03
            // accepts both directions with a C2S or S2C suffix matching the direction.
            case 0x29:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ClientToServer) return new PVPListAdd();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ClientToServer) return new PVPListRemove();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ClientToServer) return new PVPAttitudeChangeC2S();
                        if (direction == NwnDirection.ServerToClient) return new PVPAttitudeChangeS2C();
                        break;
                    case 0x04:
                        if (direction == NwnDirection.ClientToServer) return new PVPDifficultyChange();
                        break;
                }

                break;
            // Group 0x2A has one entry for each direction: 0x01 is server-to-client and 0x02 is
            // client-to-server.
            case 0x2A:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ServerToClient) return new PortalActivatePortal();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ClientToServer) return new PortalSuccess();
                        break;
                }

                break;
            // In group 0x2B, 0x01 is client-to-server and 0x02 and 0x03 are server-to-client.
            case 0x2B:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ClientToServer) return new CharacterDownloadRequest();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ServerToClient) return new CharacterDownloadTransmit();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ServerToClient) return new CharacterDownloadSavedOnServer();
                        break;
                }

                break;
            // Group 0x2C has three server-to-client entries, 0x01 to 0x03.
            case 0x2C:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ServerToClient) return new LoadBarStart();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ServerToClient) return new LoadBarUpdate();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ServerToClient) return new LoadBarEnd();
                        break;
                }

                break;
            // Majors 0x2D and 0x2E each hold a single server-to-client entry at minor 0x01,
            // guarded by the same early break as the other single-entry groups.
            case 0x2D:
                if (minor != 0x01) break;
                if (direction == NwnDirection.ServerToClient) return new SaveLoadStatus();
                break;
            case 0x2E:
                if (minor != 0x01) break;
                if (direction == NwnDirection.ServerToClient) return new GuiPartyBarPanelButtonFlash();
                break;
            // Major 0x2F has one entry at minor 0x00, with ShutDownServerC2S and ShutDownServerS2C
            // for the two directions; here too both sides carry a suffix.
            case 0x2F:
                if (minor != 0x00) break;
                if (direction == NwnDirection.ClientToServer) return new ShutDownServerC2S();
                if (direction == NwnDirection.ServerToClient) return new ShutDownServerS2C();
                break;
            // Major 0x30 holds one server-to-client entry at minor 0x01.
            case 0x30:
                if (minor != 0x01) break;
                if (direction == NwnDirection.ServerToClient) return new GuiTimingEventInfo();
                break;
            // In group 0x31, 0x01 and 0x02 are client-to-server and 0x03 is server-to-client.
            case 0x31:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ClientToServer) return new PlayModuleCharacterListStart();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ClientToServer) return new PlayModuleCharacterListStop();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ServerToClient) return new PlayModuleCharacterListResponse();
                        break;
                }

                break;
            // Group 0x32 has two server-to-client entries, 0x01 and 0x02.
            case 0x32:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ServerToClient) return new CustomTokenSingle();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ServerToClient) return new CustomTokenList();
                        break;
                }

                break;
            // Group 0x33 uses 0x01 to 0x07; only 0x02 accepts ClientToServer, so (0x33, 0x02,
            // ServerToClient) returns null.
            case 0x33:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ServerToClient) return new CutsceneStatus();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ClientToServer) return new CutsceneCancel();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ServerToClient) return new CutsceneFadeToBlack();
                        break;
                    case 0x04:
                        if (direction == NwnDirection.ServerToClient) return new CutsceneFadeFromBlack();
                        break;
                    case 0x05:
                        if (direction == NwnDirection.ServerToClient) return new CutsceneStopFade();
                        break;
                    case 0x06:
                        if (direction == NwnDirection.ServerToClient) return new CutsceneBlackScreen();
                        break;
                    case 0x07:
                        if (direction == NwnDirection.ServerToClient) return new CutsceneHideGui();
                        break;
                }

                break;
            // Group 0x34 uses 0x01 to 0x06. 0x01, 0x02, 0x03 and 0x05 are server-to-client, 0x04
            // builds one class for both directions, and 0x06 is client-to-server.
            case 0x34:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ServerToClient) return new ResmanOverride();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ServerToClient) return new ResmanTlkOverride();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ServerToClient) return new ResmanTlkOverrideList();
                        break;
                    case 0x04:
                        if (direction == NwnDirection.ClientToServer) return new ResmanReloadResources();
                        if (direction == NwnDirection.ServerToClient) return new ResmanReloadResources();
                        break;
                    case 0x05:
                        if (direction == NwnDirection.ServerToClient) return new ResmanSaveResources();
                        break;
                    // 0x06 is the only client-to-server-only entry in this group.
                    case 0x06:
                        if (direction == NwnDirection.ClientToServer) return new ResmanResourcesReceived();
                        break;
                }

                break;
            // In group 0x35, 0x01 is client-to-server and 0x02 is server-to-client.
            case 0x35:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ClientToServer) return new GuiEventNotify();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ServerToClient) return new GuiEventDisable();
                        break;
                }

                break;
            // In group 0x36, 0x01 is client-to-server only, while 0x02 and 0x03 each build the
            // same class for either direction.
            case 0x36:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ClientToServer) return new DeviceAdvertiseProperty();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ClientToServer) return new DeviceEchoRequest();
                        if (direction == NwnDirection.ServerToClient) return new DeviceEchoRequest();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ClientToServer) return new DeviceEchoResponse();
                        if (direction == NwnDirection.ServerToClient) return new DeviceEchoResponse();
                        break;
                }

                break;
            // Group 0x37 uses 0x01 to 0x05: 0x01, 0x02 and 0x05 are server-to-client, 0x03 is
            // client-to-server, and 0x04 accepts both.
            case 0x37:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ServerToClient) return new NuiCreateWindow();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ServerToClient) return new NuiDestroyWindow();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ClientToServer) return new NuiEvents();
                        break;
                    // At 0x04 the two directions build differently named classes with no suffix
                    // rule at all: NuiClientBinds for ClientToServer and NuiBinds for
                    // ServerToClient.
                    case 0x04:
                        if (direction == NwnDirection.ClientToServer) return new NuiClientBinds();
                        if (direction == NwnDirection.ServerToClient) return new NuiBinds();
                        break;
                    case 0x05:
                        if (direction == NwnDirection.ServerToClient) return new NuiSetLayout();
                        break;
                }

                break;
            // Group 0x38 has three server-to-client entries, 0x01 to 0x03.
            case 0x38:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ServerToClient) return new SetShaderUniformFloat();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ServerToClient) return new SetShaderUniformInt();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ServerToClient) return new SetShaderUniformVec();
                        break;
                }

                break;
            // Group 0x39 has two server-to-client entries and is the last major before the jump to
            // 0x40.
            case 0x39:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ServerToClient) return new TargetingDataSpell();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ServerToClient) return new TargetingDataEnterTargetMode();
                        break;
                }

                break;
            // Major 0x40 follows 0x39 directly in this switch; 0x3A to 0x3F have no arm and return
            // null. Here 0x01 is client-to-server and 0x02 to 0x06 are server-to-client.
            case 0x40:
                switch (minor)
                {
                    case 0x01:
                        if (direction == NwnDirection.ClientToServer) return new AudioStreamEvent();
                        break;
                    case 0x02:
                        if (direction == NwnDirection.ServerToClient) return new AudioStreamStart();
                        break;
                    case 0x03:
                        if (direction == NwnDirection.ServerToClient) return new AudioStreamStop();
                        break;
                    case 0x04:
                        if (direction == NwnDirection.ServerToClient) return new AudioStreamSetPaused();
                        break;
                    case 0x05:
                        if (direction == NwnDirection.ServerToClient) return new AudioStreamSetVolume();
                        break;
                    // 0x06 is the highest minor in the last group; anything above it returns null.
                    case 0x06:
                        if (direction == NwnDirection.ServerToClient) return new AudioStreamSeek();
                        break;
                }

                break;
        }

        // The single exit for every failure: an unknown major, an unknown minor, or a direction
        // the matched entry does not accept. Callers must check for null before using the result.
        return null;
    }
}
