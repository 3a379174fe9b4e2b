using System;
using System.Collections.Generic;
using System.Globalization;
using WelleDex.Game.Nwnx.Plugins;
using WelleDex.Game.Objects;

namespace WelleDex.Game.Nwnx;

/// <summary>
/// One NWNX event being raised: its data, and what the NWNXEventScript handlers answered.
/// </summary>
public sealed class NwnxEvent
{
	/// <summary>Events the engine raises on its own.</summary>
	private static readonly HashSet<string> Emitted = new(StringComparer.Ordinal)
	{
		"NWNX_ON_EFFECT_APPLIED", "NWNX_ON_EFFECT_REMOVED",
		"NWNX_ON_HEAL", "NWNX_ON_ITEM_ACQUIRE", "NWNX_ON_INVENTORY_ADD_ITEM", "NWNX_ON_INVENTORY_REMOVE_ITEM",
		"NWNX_ON_VALIDATE_ITEM_EQUIP", "NWNX_ON_ITEM_EQUIP", "NWNX_ON_ITEM_UNEQUIP",
		"NWNX_ON_INVENTORY_ADD_GOLD", "NWNX_ON_INVENTORY_REMOVE_GOLD", "NWNX_ON_ITEM_DESTROY_OBJECT",
		"NWNX_ON_VALIDATE_USE_ITEM", "NWNX_ON_USE_ITEM", "NWNX_ON_ITEMPROPERTY_EFFECT_APPLIED", "NWNX_ON_ITEMPROPERTY_EFFECT_REMOVED",
		"NWNX_ON_INPUT_CAST_SPELL", "NWNX_ON_BROADCAST_CAST_SPELL", "NWNX_ON_DECREMENT_SPELL_COUNT",
		"NWNX_ON_CAST_SPELL", "NWNX_ON_SPELL_INTERRUPTED", "NWNX_ON_SPELL_FAILED",
		"NWNX_ON_STEALTH_ENTER", "NWNX_ON_STEALTH_EXIT", "NWNX_ON_DETECT_ENTER", "NWNX_ON_DETECT_EXIT",
		"NWNX_ON_COMBAT_MODE_ON", "NWNX_ON_COMBAT_MODE_OFF",
		"NWNX_ON_HAS_FEAT", "NWNX_ON_DECREMENT_REMAINING_FEAT_USES",
		"NWNX_ON_USE_FEAT", "NWNX_ON_USE_SKILL",
		"NWNX_ON_ADD_ASSOCIATE", "NWNX_ON_REMOVE_ASSOCIATE",
		"NWNX_ON_SET_NPC_FACTION_REPUTATION", "NWNX_ON_SET_EXPERIENCE",
		"NWNX_ON_LEVEL_DOWN", "NWNX_ON_LEVEL_UP_AUTOMATIC",
		"NWNX_ON_OBJECT_LOCK", "NWNX_ON_OBJECT_UNLOCK",
		"NWNX_ON_POLYMORPH", "NWNX_ON_UNPOLYMORPH",
		"NWNX_ON_RUN_EVENT_SCRIPT",
		"NWNX_ON_CALENDAR_HOUR", "NWNX_ON_CALENDAR_DAY", "NWNX_ON_CALENDAR_MONTH",
		"NWNX_ON_CALENDAR_YEAR", "NWNX_ON_CALENDAR_DAWN", "NWNX_ON_CALENDAR_DUSK",
		"NWNX_ON_CREATURE_JUMP_TO_POINT", "NWNX_ON_CREATURE_JUMP_TO_OBJECT",
		"NWNX_ON_CREATURE_TILE_CHANGE", "NWNX_ON_SELLARENLCHANGE",
		"NWNX_ON_ATTACK_TARGET_CHANGE", "NWNX_ON_START_COMBAT_ROUND",
		"NWNX_ON_BROADCAST_ATTACK_OF_OPPORTUNITY", "NWNX_ON_COMBAT_ATTACK_OF_OPPORTUNITY",
		"NWNX_ON_DISARM", "NWNX_ON_ITEM_DECREMENT_STACKSIZE", "NWNX_ON_ITEM_AMMO_RELOAD",
		"NWNX_ON_INVENTORY_OPEN",
		"NWNX_ON_INPUT_DROP_ITEM", "NWNX_ON_STORE_REQUEST_BUY", "NWNX_ON_STORE_REQUEST_SELL", "NWNX_ON_ITEM_PAY_TO_IDENTIFY",
		"NWNX_ON_CHARACTER_SHEET_PERMITTED", "NWNX_ON_CHARACTER_SHEET_OPEN",
		"NWNX_ON_JOURNAL_OPEN", "NWNX_ON_EXAMINE_OBJECT", "NWNX_ON_ITEM_SPLIT",
		"NWNX_ON_INPUT_TOGGLE_PAUSE",
		"NWNX_ON_PVP_ATTITUDE_CHANGE",
		"NWNX_ON_QUICKBAR_SET_BUTTON",
		"NWNX_ON_QUICKCHAT",
		"NWNX_ON_MAP_PIN_ADD_PIN", "NWNX_ON_MAP_PIN_CHANGE_PIN", "NWNX_ON_MAP_PIN_DESTROY_PIN",
		"NWNX_ON_POSSESS_FAMILIAR", "NWNX_ON_UNPOSSESS_FAMILIAR",
		"NWNX_ON_CLIENT_LEVEL_UP_BEGIN", "NWNX_ON_LEVEL_UP",
		"NWNX_ON_INPUT_ATTACK_OBJECT", "NWNX_ON_PLACEABLE_OPEN", "NWNX_ON_PLACEABLE_CLOSE",
		"NWNX_ON_OBJECT_USE", "NWNX_ON_CLIENT_CONNECT", "NWNX_ON_CLIENT_DISCONNECT",
		"NWNX_ON_CHECK_STICKY_PLAYER_NAME_RESERVED", "NWNX_ON_SERVER_SEND_AREA", "NWNX_ON_SERVER_CHARACTER_SAVE",
		"NWNX_ON_COMBAT_ENTER", "NWNX_ON_COMBAT_EXIT",
		"NWNX_ON_INPUT_WALK_TO_WAYPOINT", "NWNX_ON_INPUT_EMOTE", "NWNX_ON_INPUT_KEYBOARD",
		"NWNX_ON_BARTER_START", "NWNX_ON_BARTER_ADD_ITEM", "NWNX_ON_BARTER_END",
		"NWNX_SET_MEMORIZED_SPELL_SLOT", "NWNX_CLEAR_MEMORIZED_SPELL_SLOT",
		"NWNX_ON_ITEM_USE_LORE", "NWNX_ON_AREA_PLAY_BATTLE_MUSIC",
		"NWNX_ON_HEALER_KIT", "NWNX_ON_BROADCAST_SAFE_PROJECTILE",
		"NWNX_ON_ELC_VALIDATE_CHARACTER",
		"NWNX_ON_TIMING_BAR_START", "NWNX_ON_TIMING_BAR_STOP", "NWNX_ON_TIMING_BAR_CANCEL",
		"NWNX_ON_ITEM_MERGE", "NWNX_ON_UUID_COLLISION", "NWNX_ON_DEBUG_PLAY_VISUAL_EFFECT",
		"NWNX_ON_DO_SPOT_DETECTION", "NWNX_ON_DO_LISTEN_DETECTION",
		"NWNX_ON_TRAP_ENTER", "NWNX_ON_TRAP_DISARM", "NWNX_ON_TRAP_FLAG",
		"NWNX_ON_TRAP_RECOVER", "NWNX_ON_TRAP_EXAMINE", "NWNX_ON_TRAP_SET",
		"NWNX_ON_WEBHOOK_SUCCESS", "NWNX_ON_WEBHOOK_FAILURE", "NWNX_ON_WEBHOOK_FAILED",
		"NWNX_ON_HTTPCLIENT_SUCCESS", "NWNX_ON_HTTPCLIENT_FAILED",
	};

	/// <summary>A note for an NWNX_ON_* event the engine does not raise itself, or null.</summary>
	public static string? NotEmitted(string evt)
	{
		// Names outside NWNX_ON_, such as NWNX_SET_MEMORIZED_SPELL_SLOT, never get a note.
		if (!evt.StartsWith("NWNX_ON_", StringComparison.Ordinal)) return null;

		// the DM and party families are not reported
		if (evt.StartsWith("NWNX_ON_DM_", StringComparison.Ordinal)
			|| evt.StartsWith("NWNX_ON_PARTY_", StringComparison.Ordinal)) return null;

		// The phase suffix is stripped before lookup, so NWNX_ON_USE_ITEM_BEFORE checks
		// NWNX_ON_USE_ITEM. The 7 and 6 are the lengths of "_BEFORE" and "_AFTER".
		var bare = evt.EndsWith("_BEFORE", StringComparison.Ordinal) ? evt[..^7]
			: evt.EndsWith("_AFTER", StringComparison.Ordinal) ? evt[..^6] : evt;

		return Emitted.Contains(bare)
			? null
			: "WelleDex does not raise this automatic event; explicit SignalEvent still works";
	}

	/// <summary>
	/// Fires the event's <c>_AFTER</c> phase when disposed, if there is an event.
	/// </summary>
	public readonly struct AfterScope(NwnxEvent? ev) : IDisposable
	{
		/// <summary>
		/// A default AfterScope holds no event, and disposing it does nothing.
		/// </summary>
		public void Dispose() => ev?.After();
	}

	/// <summary>
	/// The open event, or null when nothing listens for it - which is the normal case, so callers
	/// use this as their guard before doing any work the event needs.
	/// </summary>
	public static NwnxEvent? Begin(World world, string name, GameObject? self)
		=> Begin(world, name, self?.Id ?? 0x7F000000u);

	/// <summary>
	/// Nothing is allocated unless a handler listens. A null self is sent as 0x7F000000, the same
	/// value Add uses for a null object.
	/// </summary>
	public static NwnxEvent? Begin(World world, string name, uint self)
		=> EventsPlugin.Listening(world, name) ? new NwnxEvent(world, name, self) : null;

	/// <summary>
	/// As <see cref="Begin(World, string, GameObject)"/>, but only when the whitelist allows
	/// <paramref name="id"/>.
	/// </summary>
	public static NwnxEvent? Begin(World world, string name, GameObject? self, string whitelist, int id)
		=> EventsPlugin.Listening(world, name) && EventsPlugin.Allows(world, whitelist, id)
			? new NwnxEvent(world, name, self?.Id ?? 0x7F000000u) : null;

	private readonly World _world;
	private readonly string _name;
	private readonly uint _self;
	/// <summary>
	/// Tags are case-sensitive, and adding a tag again replaces its value.
	/// </summary>
	private readonly Dictionary<string, string> _data = new(StringComparer.Ordinal);

	/// <summary><c>NWNX_Events_GetEventResult</c>, as set by a <c>NWNXEventScript</c> handler.</summary>
	public string Result { get; private set; } = "";

	/// <summary>True once a script gave a result at all, whatever it was.</summary>
	public bool HasResult { get; private set; }

	/// <summary>The result read as NWScript's <c>StringToInt(result)</c> is, which is how these callers decide.</summary>
	public bool ResultIsTrue => int.TryParse(Result, out int n) && n != 0;

	/// <summary>Whether a handler skipped the action.</summary>
	public bool Skipped { get; private set; }

	private NwnxEvent(World world, string name, uint self)
	{
		_world = world;
		_name = name;
		_self = self;
	}

	// -- data --------------------------------------------------------

	public NwnxEvent Add(string tag, int value)
	{
		// Invariant formatting keeps the minus sign what scripts parse, whatever the server
		// locale.
		_data[tag] = value.ToString(CultureInfo.InvariantCulture);
		return this;
	}

	public NwnxEvent Add(string tag, bool value)
	{
		_data[tag] = value ? "1" : "0";
		return this;
	}

	public NwnxEvent Add(string tag, float value)
	{
		_data[tag] = Float(value);
		return this;
	}

	public NwnxEvent Add(string tag, string value)
	{
		_data[tag] = value;
		return this;
	}

	public NwnxEvent Add(string tag, GameObject? value)
	{
		// A null object is sent as "7f000000".
		_data[tag] = Hex(value?.Id ?? 0x7F000000u);
		return this;
	}

	public NwnxEvent AddObject(string tag, uint id)
	{
		_data[tag] = Hex(id);
		return this;
	}

	/// <summary>
	/// With prefix "POS_" this adds POS_X, POS_Y and POS_Z, each as Float text.
	/// </summary>
	public NwnxEvent Position(string prefix, System.Numerics.Vector3 p)
		=> Add(prefix + "X", p.X).Add(prefix + "Y", p.Y).Add(prefix + "Z", p.Z);

	/// <summary>Drops a tag from the event data.</summary>
	public NwnxEvent Remove(string tag)
	{
		_data.Remove(tag);
		return this;
	}

	// -- firing ------------------------------------------------------

	/// <summary>
	/// Fire the <c>_BEFORE</c> phase. Returns whether a handler skipped the action, and leaves
	/// the handler's answer where <c>NWNX_Events_GetEventResult</c> can be asked for it.
	/// </summary>
	public bool Before()
	{
		// Both phases share _data, so a tag added or removed between them changes what _AFTER
		// sees.
		var r = EventsPlugin.Run(_world, _name + "_BEFORE", _self, _data);
		Skipped = r.Skipped;
		Result = r.Result;
		HasResult = r.ResultSet;
		return Skipped;
	}

	/// <summary>
	/// The _AFTER answer is discarded; Result, HasResult and Skipped keep what _BEFORE set.
	/// </summary>
	public void After() => EventsPlugin.Run(_world, _name + "_AFTER", _self, _data);

	/// <summary>For events with no <c>_BEFORE</c>/<c>_AFTER</c> pair.</summary>
	public bool Fire()
	{
		var r = EventsPlugin.Run(_world, _name, _self, _data);
		Skipped = r.Skipped;
		Result = r.Result;
		HasResult = r.ResultSet;
		return Skipped;
	}

	/// <summary>
	/// The <c>_BEFORE</c>/<c>_AFTER</c> pair around one action: the work runs unless a script
	/// skipped it, and <c>_AFTER</c> fires either way.
	/// </summary>
	/// <remarks>
	/// <paramref name="data"/> fills in the event's own fields; it is not called when nothing
	/// is listening.
	/// </remarks>
	public static void Wrap(World world, string name, GameObject? self, Action<NwnxEvent>? data, Action work)
	{
		var ev = Begin(world, name, self);
		// The data callback runs only when something is listening.
		if (ev != null) data?.Invoke(ev);
		// With no event the comparison is null != true, so the work runs. It is skipped only when
		// _BEFORE returns true.
		if (ev?.Before() != true) work();
		ev?.After();
	}

	// -- formatting helpers, for callers building their own tags ----

	/// <summary>Object ids are sent as lower-case hex.</summary>
	public static string Hex(uint id) => id.ToString("x", CultureInfo.InvariantCulture);

	/// <summary>
	/// Always six decimals with a dot: 1.5f gives "1.500000".
	/// </summary>
	public static string Float(float f) => f.ToString("F6", CultureInfo.InvariantCulture);
}
