using WelleDex.Game.Objects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace WelleDex.Game.Players
{
	/// <summary>
	/// One open window of a player: its token, the player, its definition and its bound values.
	/// </summary>
	public sealed class NuiWindow
	{
		public string ResRef = "";
		/// <summary>
		/// Tokens come from one service-wide counter, so they are unique across players.
		/// </summary>
		public required int Token;
		public required Creature Player;
		/// <summary>The id a window is found by; an empty id is never looked up.</summary>
		public string Id = "";
		/// <summary>Script run for this window's events, ahead of the module's <c>Mod_OnNuiEvent</c>.</summary>
		public string EventScript = "";

		/// <summary>The tree as last sent; readers get deep clones.</summary>
		public JsonNode? Definition;
		public JsonNode? UserData;

		/// <summary>
		/// Binds in first-seen order, and their last-set values, <c>null</c> being set-but-not-yet-written.
		/// </summary>
		public readonly System.Collections.Generic.List<string> BindOrder = new();
		/// <summary>
		/// Every key here is also in BindOrder, because Know is the only place that adds one.
		/// </summary>
		public readonly System.Collections.Generic.Dictionary<string, JsonNode?> Binds = new();
		/// <summary>A subset of <see cref="Binds"/>'s keys, <c>NuiWatchBind</c> marking.</summary>
		public readonly System.Collections.Generic.List<string> Watched = new();

		/// <summary>
		/// Known binds are not reset, and BindOrder stays free of duplicates.
		/// </summary>
		internal void Know(string bind)
		{
			if (Binds.ContainsKey(bind))
				return;
			Binds[bind] = null;
			BindOrder.Add(bind);
		}
	}

	/// <summary>
	/// Per-player table of windows addressed by integer token. Client events and watched-bind
	/// changes run the window's event script, or else the module's <c>Mod_OnNuiEvent</c>, with the
	/// window's player, token, event type, element, array index and payload in the event context.
	/// </summary>
	public sealed class NuiService : IWorldSystem
	{
		public const string KeyPlayer = "NuiPlayer";
		public const string KeyToken = "NuiToken";
		public const string KeyType = "NuiType";
		public const string KeyElement = "NuiElement";
		public const string KeyArrayIndex = "NuiArrayIndex";
		public const string KeyPayload = "NuiPayload";

		private readonly World _world;
		private readonly Dictionary<uint, List<NuiWindow>> _windows = new();
		/// <summary>
		/// Starts at 1 so that 0 can mean failure from Create. Tokens are never reused.
		/// </summary>
		private int _nextToken = 1;

		public NuiService(World world)
		{
			_world = world;
			world.ObjectRemoved += o => _windows.Remove(o.Id);
		}

		public void Step(float dt)
		{
		}

		public IReadOnlyList<NuiWindow> Windows(Creature player) =>
			_windows.TryGetValue(player.Id, out var list) ? list : Array.Empty<NuiWindow>();

		/// <summary>
		/// A null player or a player with no windows gives null.
		/// </summary>
		public NuiWindow? Get(Creature? player, int token) =>
			player != null && _windows.TryGetValue(player.Id, out var list)
				? list.FirstOrDefault(w => w.Token == token)
				: null;

		/// <summary>
		/// An empty id never matches, so any number of windows without an id can coexist.
		/// </summary>
		public NuiWindow? Find(Creature? player, string id) =>
			id.Length != 0 ? Windows(player!).FirstOrDefault(w => w.Id == id) : null;

		/// <summary>
		/// Opens a window for a player character. A definition that is not a JSON object, or no
		/// definition and no resref at all, creates nothing and returns 0.
		/// </summary>
		public int Create(Creature player, JsonNode? definition, string resref, string id, string eventScript)
		{
			// Only player characters still in the world get windows.
			if (!player.IsPC || player.IsDestroyed)
				return 0;
			if (definition is null && resref.Length == 0)
				return 0;
			if (definition is not null && definition is not JsonObject)
				return 0;
			// A window is keyed by its id: defining one under an id another window holds destroys
			// that window first.
			if (Find(player, id) is { } displaced)
				Destroy(player, displaced.Token);
			// The token is taken after any displaced window is destroyed.
			var node = new NuiWindow
			{
				Token = _nextToken++,
				Player = player,
				Id = id,
				EventScript = eventScript,
				// A deep copy, so later changes never reach back into the caller's document.
				Definition = definition?.DeepClone(),
				ResRef = resref,
			};
			// A window opened by resref alone has no definition, so BindsIn yields nothing and no
			// binds are known yet.
			foreach (var bind in BindsIn(node.Definition!))
				node.Know(bind);
			if (!_windows.TryGetValue(player.Id, out var list))
				_windows[player.Id] = list = new List<NuiWindow>();
			list.Add(node);
			// The client gets its own clone, separate from the stored tree.
			_world.Output?.Notify("nui-open", player, new
			{
				token = node.Token,
				id,
				resref,
				window = node.Definition?.DeepClone(),
			}, player);
			return node.Token;
		}

		public void Destroy(Creature? player, int token)
		{
			var w = Get(player, token);
			if (w == null)
				return;
			// Get succeeded, so the player is non-null and the list exists.
			_windows[player!.Id].Remove(w);
			_world.Output?.Notify("nui-close", player, new { token }, player);
		}

		/// <summary>
		/// Every bind name in a tree: an object whose only member is a string <c>bind</c> yields that
		/// name; everything else is walked recursively.
		/// </summary>
		public static IEnumerable<string> BindsIn(JsonNode? node)
		{
			if (node is JsonObject obj)
			{
				// {"bind": 5}, or a bind object with extra members, is walked as ordinary data.
				// The same name can be yielded more than once.
				if (obj.Count == 1 && obj.TryGetPropertyValue("bind", out var pair) &&
					pair is JsonValue p && p.TryGetValue<string>(out var name))
				{
					yield return name;
					yield break;
				}
				foreach (var child in obj)
					foreach (var bind in BindsIn(child.Value))
						yield return bind;
			}
			else if (node is JsonArray arr)
			{
				foreach (var child in arr)
					foreach (var bind in BindsIn(child))
						yield return bind;
			}
		}

		public JsonNode? GetBind(Creature? player, int token, string bind) =>
			Get(player, token) is { } w && w.Binds.TryGetValue(bind, out var v) ? v?.DeepClone() : null;

		public void SetBind(Creature? player, int token, string bind, JsonNode? value)
		{
			if (Get(player, token) is not { } w)
				return;
			w.Know(bind);
			w.Binds[bind] = value?.DeepClone();
			_world.Output?.Notify("nui-bind", player, new { token, bind, value = value?.DeepClone() }, player);
			// A server-side set fires a watched bind even when the value is unchanged.
			if (w.Watched.Contains(bind))
				RunEvent(w, "watch", bind, -1, null);
		}

		/// <summary>
		/// Records a bind value reported by the client <b>without</b> sending an <c>nui-bind</c>
		/// update back. A watched bind fires its event only when the value changed.
		/// <paramref name="arrayIndex"/> is the element's array index for
		/// <see cref="KeyArrayIndex"/>, -1 when not applicable.
		/// </summary>
		public void ClientSetBind(Creature? player, int token, string bind, JsonNode? value, int arrayIndex = -1)
		{
			if (Get(player, token) is not { } w)
				return;
			// Must come before the read below, or the indexer throws for a new bind.
			w.Know(bind);
			// Compared before the overwrite, against the stored value.
			bool changed = !Scripting.Functions.JsonExtraFunctions.Equal(w.Binds[bind], value);
			w.Binds[bind] = value?.DeepClone();
			if (changed && w.Watched.Contains(bind))
				RunEvent(w, "watch", bind, arrayIndex, null);
		}

		public bool SetWatch(Creature? player, int token, string bind, bool watch)
		{
			if (Get(player, token) is not { } w)
				return false;
			// Watching an unknown bind registers it. Unwatching leaves it in Binds.
			if (watch)
			{
				w.Know(bind);
				// No duplicates, so NthBind indices stay stable.
				if (!w.Watched.Contains(bind))
					w.Watched.Add(bind);
			}
			else
				w.Watched.Remove(bind);
			// True means the window exists, not that anything changed.
			return true;
		}

		/// <summary>
		/// <c>NuiFindWatchBindByIndex</c>/<c>NuiFindBindByIndex</c>: index into the watched list or
		/// into <see cref="NuiWindow.BindOrder"/>. An unknown window or an index out of range gives "".
		/// </summary>
		public string NthBind(Creature? player, int token, bool watched, int nth)
		{
			if (Get(player, token) is not { } w || nth < 0)
				return "";
			var list = watched ? w.Watched : w.BindOrder;
			return nth < list.Count ? list[nth] : "";
		}

		/// <summary>
		/// <c>NuiSetGroupLayout</c>: replaces a group's layout on the client.
		/// </summary>
		public void SetGroupLayout(Creature? player, int token, string element, JsonNode? layout)
		{
			if (Get(player, token) is not { } w)
				return;
			// The new layout's binds are known right away.
			foreach (var bind in BindsIn(layout))
				w.Know(bind);
			// No bind values are set here. Only the names are learned.
			_world.Output?.Notify("nui-group", player, new { token, element, layout = layout?.DeepClone() }, player);
		}

		public void HandleEvent(Creature player, int token, string eventType, string element,
			int arrayIndex, Scripting.JsonValue? payload)
		{
			if (Get(player, token) is not { } w)
				return;
			// The script runs before removal so it can still reach the window. The window is
			// looked up again because the script may already have destroyed it. This removal sends
			// no nui-close.
			RunEvent(w, eventType, element, arrayIndex, payload?.Node);
			// A user close removes the window once its script ran.
			if (eventType == "close" && Get(player, token) is { } closing)
				_windows[player.Id].Remove(closing);
		}

		private void RunEvent(NuiWindow w, string type, string element, int arrayIndex, JsonNode? payload)
		{
			// With no script host, events are dropped.
			if (_world.Scripts == null)
				return;
			var data = new Scripting.EventContext()
				.Set(KeyPlayer, w.Player.Id)
				.Set(KeyToken, w.Token)
				.Set(KeyType, type)
				.Set(KeyElement, element)
				.Set(KeyArrayIndex, arrayIndex)
				.Set(KeyPayload, new Scripting.JsonValue(payload?.DeepClone()));
			// Only one script runs: the window's own, or the module's handler when the window has
			// none.
			string script = w.EventScript.Length > 0
				? w.EventScript
				: _world.Module.Script("Mod_OnNuiEvent");
			if (script.Length > 0)
				_world.Scripts.Run(script, _world.Module.Id, data);
		}
	}
}
