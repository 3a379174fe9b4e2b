/*
 * Maps numeric event-handler codes to the names of per-object script fields and back, so reads and
 * writes of event scripts go through one lookup instead of per-class properties. A private
 * selector picks the code table for the object's kind, and both public lookups use it, so an
 * object kind with no table yields null or 0. Each table holds its own block of a thousand codes.
 * Field names repeat across tables, so the object's kind, not the name, decides the code.
 */
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;

namespace WelleDex.Game.Scripting;

/// <summary>
/// Event script fields. SETSCRIPT_* reads and writes resolve through here instead of adding a property per script to
/// each object class.
/// </summary>
public static class EventScripts
{
    /// <summary>The event-field table for the object's type, or null for a type with none.</summary>
    private static Dictionary<int, string> Table(GameObject o) => o switch
    {
        Module => ModuleEvents,
        Area => AreaEvents,
        Creature => CreatureEvents,
        Trigger => TriggerEvents,
        Placeable => PlaceableEvents,
        Door => DoorEvents,
        Encounter => EncounterEvents,
        Store => StoreEvents,
        _ when o.Type == ObjectType.AreaOfEffect => AoeEvents,
        _ => null,
    };

    /// <summary>
    /// Searches only the object's own table, so a code from another kind's block, or any code on an
    /// object with no table, gives null. Example: a door with 10014 gives "OnFailToOpen", while a
    /// door with 9000 gives null.
    /// </summary>
    public static string Field(GameObject o, int handler) => Table(o) is { } t && t.TryGetValue(handler, out var f) ? f : null;

    /// <summary>
    /// Reverse lookup by a linear, case-sensitive scan of the object's table. With no match,
    /// FirstOrDefault yields a default pair whose key is 0, and the ?? only covers a missing table,
    /// so both cases return 0. Example: "OnHeartbeat" gives 4000 on an area but 11000 on an area of
    /// effect.
    /// </summary>
    public static int Type(GameObject o, string field) => Table(o)?.FirstOrDefault(p => p.Value == field).Key ?? 0;

    // SCRIPT_* values, grouped by what they apply to.
    private static readonly Dictionary<int, string> ModuleEvents = new()
    {
        [3000] = "Mod_OnHeartbeat", [3001] = "Mod_OnUsrDefined", [3002] = "Mod_OnModLoad",
        [3003] = "Mod_OnModStart", [3004] = "Mod_OnClientEntr", [3005] = "Mod_OnClientLeav",
        [3006] = "Mod_OnActvtItem", [3007] = "Mod_OnAcquirItem", [3008] = "Mod_OnUnAqreItem",
        [3009] = "Mod_OnPlrDeath", [3010] = "Mod_OnPlrDying", [3011] = "Mod_OnSpawnBtnDn",
        [3012] = "Mod_OnPlrRest", [3013] = "Mod_OnPlrLvlUp", [3014] = "Mod_OnCutsnAbort",
        [3015] = "Mod_OnPlrEqItm", [3016] = "Mod_OnPlrUnEqItm", [3017] = "Mod_OnPlrChat",
        [3018] = "Mod_OnPlrTarget", [3019] = "Mod_OnPlrGuiEvt", [3020] = "Mod_OnPlrTileAct",
        [3021] = "Mod_OnNuiEvent",
    };

    private static readonly Dictionary<int, string> AreaEvents = new()
    {
        [4000] = "OnHeartbeat", [4001] = "OnUserDefined", [4002] = "OnEnter", [4003] = "OnExit",
    };

    /// <summary>
    /// Chosen by the object's Type value rather than by its class, and only after every class arm
    /// has failed to match.
    /// </summary>
    private static readonly Dictionary<int, string> AoeEvents = new()
    {
        [11000] = "OnHeartbeat", [11001] = "OnUserDefined", [11002] = "OnObjEnter", [11003] = "OnObjExit",
    };

    /// <summary>
    /// Creature and trigger fields share several Script* names, such as ScriptHeartbeat (5000 here,
    /// 7000 for triggers).
    /// </summary>
    private static readonly Dictionary<int, string> CreatureEvents = new()
    {
        [5000] = "ScriptHeartbeat", [5001] = "ScriptOnNotice", [5002] = "ScriptSpellAt",
        [5003] = "ScriptAttacked", [5004] = "ScriptDamaged", [5005] = "ScriptDisturbed",
        [5006] = "ScriptEndRound", [5007] = "ScriptDialogue", [5008] = "ScriptSpawn",
        [5009] = "ScriptRested", [5010] = "ScriptDeath", [5011] = "ScriptUserDefine",
        [5012] = "ScriptOnBlocked",
    };

    private static readonly Dictionary<int, string> TriggerEvents = new()
    {
        [7000] = "ScriptHeartbeat", [7001] = "ScriptOnEnter", [7002] = "ScriptOnExit",
        [7003] = "ScriptUserDefine", [7004] = "OnTrapTriggered", [7005] = "OnDisarm", [7006] = "OnClick",
    };

    /// <summary>
    /// Placeables and doors use many of the same names in a different order, so OnOpen is 9008 here
    /// but 10000 on a door.
    /// </summary>
    private static readonly Dictionary<int, string> PlaceableEvents = new()
    {
        [9000] = "OnClosed", [9001] = "OnDamaged", [9002] = "OnDeath", [9003] = "OnDisarm",
        [9004] = "OnHeartbeat", [9005] = "OnInvDisturbed", [9006] = "OnLock", [9007] = "OnMeleeAttacked",
        [9008] = "OnOpen", [9009] = "OnSpellCastAt", [9010] = "OnTrapTriggered", [9011] = "OnUnlock",
        [9012] = "OnUsed", [9013] = "OnUserDefined", [9014] = "OnDialog", [9015] = "OnClick",
    };

    private static readonly Dictionary<int, string> DoorEvents = new()
    {
        [10000] = "OnOpen", [10001] = "OnClosed", [10002] = "OnDamaged", [10003] = "OnDeath",
        [10004] = "OnDisarm", [10005] = "OnHeartbeat", [10006] = "OnLock", [10007] = "OnMeleeAttacked",
        [10008] = "OnSpellCastAt", [10009] = "OnTrapTriggered", [10010] = "OnUnlock", [10011] = "OnUserDefined",
        [10012] = "OnClick", [10013] = "OnDialog", [10014] = "OnFailToOpen",
    };

    private static readonly Dictionary<int, string> EncounterEvents = new()
    {
        [13000] = "OnEntered", [13001] = "OnExit", [13002] = "OnHeartbeat", [13003] = "OnExhausted",
        [13004] = "OnUserDefined",
    };

    /// <summary>
    /// The smallest table, with two codes.
    /// </summary>
    private static readonly Dictionary<int, string> StoreEvents = new()
    {
        [14000] = "OnOpenStore", [14001] = "OnStoreClosed",
    };
}
