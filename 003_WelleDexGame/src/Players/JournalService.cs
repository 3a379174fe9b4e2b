using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using WelleDex.Game.Nwnx.Plugins;
using WelleDex.Game.Objects;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelleDex.Game.Players
{
	/// <summary>
	/// Keeps each player character's quest journal and its custom entries. It has no per-step work.
	/// </summary>
	public sealed class JournalService : IWorldSystem
	{
		/// <summary><c>NW_JOURNAL_ENTRY</c> plus the tag, the local int journal scripts read.</summary>
		public const string LocalPrefix = "NW_JOURNAL_ENTRY";

		private readonly World _world;
		private Dictionary<string, JournalCategory>? _categories;

		/// <summary>
		/// Whoever counts as <paramref name="pc"/>'s party, for the journal's <c>bAllPartyMembers</c>.
		/// When unset, the party service's members are used.
		/// </summary>
		public static Func<World, Creature, IEnumerable<Creature>>? PartyMembers = null;

		/// <summary>
		/// Per-PC entries that are not part of the module's journal file. They are kept in memory only
		/// and dropped when the character leaves the world.
		/// </summary>
		public sealed record CustomEntry(string Tag, string Name, string Text, int State, int Priority, bool Completed,
			bool Displayed, int Day, int Time);
		/// <summary>
		/// Custom entries are keyed by creature id and dropped through ObjectRemoved.
		/// </summary>
		private readonly Dictionary<uint, Dictionary<string, CustomEntry>> _custom = new();

		public JournalService(World world)
		{
			_world = world;
			world.ObjectRemoved += o => _custom.Remove(o.Id);
		}

		public void Step(float dt)
		{
		}

		/// <summary>
		/// Loaded on first use and cached. Later changes to the resources are not seen.
		/// </summary>
		public IReadOnlyDictionary<string, JournalCategory> Categories => _categories ??= Load(_world.Resources);

		/// <summary>
		/// Reads the module's <c>module.jrl</c>; an absent file gives an empty set of categories.
		/// </summary>
		public static Dictionary<string, JournalCategory> Load(ResMan rm)
		{
			// Tags are compared ordinally, so "Quest" and "quest" are separate categories.
			var list = new Dictionary<string, JournalCategory>(StringComparer.Ordinal);
			var jrl = rm.ReadGff("module", (ushort)ResType.Jrl);
			if (jrl == null)
				return list;
			foreach (var cat in jrl.GetList("Categories"))
			{
				var c = new JournalCategory
				{
					Tag = cat.GetString("Tag", ""),
					Name = cat.GetLocString("Name"),
					XP = (int)cat.GetInt("XP", 0),
					Priority = (int)cat.GetInt("Priority", 0),
					Picture = (int)cat.GetInt("Picture", 0xFFFF),
					Comment = cat.GetString("Comment", ""),
				};
				foreach (var ee in cat.GetList("EntryList"))
				{
					var id = (int)ee.GetInt("ID", 0);
					// A repeated ID overwrites the earlier entry, and a missing ID counts as 0.
					c.Entries[id] = new JournalEntry { Id = id, End = ee.GetInt("End", 0) != 0, Text = ee.GetLocString("Text") };
				}
				// When two categories share a tag, the first one wins.
				list.TryAdd(c.Tag, c);
			}
			return list;
		}

		/// <summary>Experience points of the category <paramref name="tag"/>, 0 if there is none.</summary>
		public int Experience(string tag) => Categories.TryGetValue(tag, out var c) ? c.XP : 0;

		private IEnumerable<Creature> Party(Creature pc)
		{
			// The static hook, when set, replaces the party service entirely.
			if (PartyMembers != null)
				return PartyMembers(_world, pc);
			var p = _world.System<Society.PartyService>();
			return p.Members(p.Ensure(pc));
		}

		private IEnumerable<Creature> Targets(Creature? who, bool party, bool all)
		{
			// With allPlayers set, every connected PC is a target whatever who is.
			if (all)
				return _world.ConnectedPCs.ToList();
			if (who == null)
				return Array.Empty<Creature>();
			var list = new List<Creature> { who };
			// Party members are added only for a PC, and only members who are PCs. Distinct stops
			// who from being counted twice.
			if (party && who.IsPC)
				list.AddRange(Party(who).Where(p => p.IsPC));
			return list.Distinct().ToList();
		}

		/// <summary>
		/// Core of <c>AddJournalQuestEntry</c>: sets the quest's local int on every target and, for
		/// player characters, records the new state with its time stamp and the earlier states, then
		/// notifies the client. The update line is flagged hidden when the player has suppressed it.
		/// </summary>
		public void Add(string tag, int state, Creature? who, bool allPartyMembers, bool allPlayers, bool allowOverrideHigher)
		{
			// An unknown tag still sets the local int on targets, but no journal entry is recorded
			// or sent.
			Categories.TryGetValue(tag, out var cat);
			JournalEntry? entry = null;
			if (cat != null)
				cat.Entries.TryGetValue(state, out entry);
			foreach (var t in Targets(who, allPartyMembers, allPlayers))
			{
				var key = LocalPrefix + tag;
				// A missing local reads as 0. Without the override, a state equal to or below the
				// current one is skipped. For example, with a local of 20, states 10 and 20 both
				// do nothing.
				if (!allowOverrideHigher && t.Locals.Ints.GetValueOrDefault(key) >= state)
					continue;
				t.Locals.Ints[key] = state;
				// Non-PCs only get the local int.
				if (!t.IsPC || cat == null)
					continue;
				t.Journal.TryGetValue(cat.Tag, out var prev);
				var next = new JournalState
				{
					Tag = cat.Tag,
					State = state,
					Day = DayStamp(),
					Time = TimeStamp(),
				};
				// On a state change, the previous state is appended last and any older copy of the
				// new state is dropped. For example, history [10] with previous state 20 and new
				// state 10 gives [20].
				if (prev != null && prev.State != state)
				{
					next.Earlier.AddRange(prev.Earlier.Where(e => e.State != state));
					next.Earlier.Add((prev.State, prev.Day, prev.Time));
				}
				else if (prev != null)
					next.Earlier.AddRange(prev.Earlier);
				t.Journal[cat.Tag] = next;
				_world.Output?.Notify("journal", t, Describe(t, cat, entry, next, !UpdateLineHidden(t)), t);
			}
		}

		public void Remove(string tag, Creature? who, bool allPartyMembers, bool allPlayers)
		{
			foreach (var t in Targets(who, allPartyMembers, allPlayers))
			{
				t.Locals.Ints.Remove(LocalPrefix + tag);
				// The client is told only when the PC actually had the quest.
				if (!t.IsPC || !t.Journal.Remove(tag))
					continue;
				// An unknown category falls back to the raw tag as its name.
				var nameLoc = Categories.TryGetValue(tag, out var c) ? Name(t, c) : tag;
				_world.Output?.Notify("journal", t, new
				{
					tag,
					name = nameLoc,
					removed = true,
					update = !UpdateLineHidden(t),
				}, t);
			}
		}

		/// <summary>Custom entries <paramref name="pc"/> has recorded, in whatever order an enumeration gives them.</summary>
		public IReadOnlyDictionary<string, CustomEntry> CustomEntries(Creature pc) =>
			_custom.TryGetValue(pc.Id, out var d) ? d : new Dictionary<string, CustomEntry>();

		/// <summary>
		/// <c>Journal.AddEntry</c>. Returns the number of distinct tags over both the quest entries and
		/// the custom entries of <paramref name="pc"/>.
		/// </summary>
		public int AddCustom(Creature pc, CustomEntry entry, bool silent)
		{
			if (!_custom.TryGetValue(pc.Id, out var d))
				_custom[pc.Id] = d = new Dictionary<string, CustomEntry>(StringComparer.Ordinal);
			// The same tag replaces an earlier custom entry.
			d[entry.Tag] = entry;
			_world.Output?.Notify("journal", pc, DescribeCustom(entry, !silent && !UpdateLineHidden(pc)), pc);
			// A tag present in both sets is counted once.
			return pc.Journal.Keys.Concat(d.Keys).Distinct(StringComparer.Ordinal).Count();
		}

		/// <summary>
		/// Custom entries have no picture (-1), no XP and no history.
		/// </summary>
		private static object DescribeCustom(CustomEntry e, bool update) => new
		{
			tag = e.Tag,
			state = e.State,
			name = e.Name,
			text = e.Text,
			end = e.Completed,
			update,
			priority = e.Priority,
			picture = -1,
			xp = 0,
			day = e.Day,
			time = e.Time,
			history = Array.Empty<object>(),
			removed = false,
		};
		private bool UpdateLineHidden(Creature pc) =>
			FeedbackPlugin.Hidden(_world, pc, FeedbackPlugin.Journal, 0);

		/// <summary>
		/// Everything a (re)joining client needs: a reset, then every quest entry and custom entry,
		/// each sent without the update line (<c>update: false</c>).
		/// </summary>
		public void SendAll(Creature pc)
		{
			// The reset goes first so the client drops stale entries before the resend.
			_world.Output?.Notify("journal-reset", pc, new { }, pc);
			foreach (var st in pc.Journal.Values)
				if (Categories.TryGetValue(st.Tag, out var cat))
					_world.Output?.Notify("journal", pc,
						Describe(pc, cat, cat.Entries.GetValueOrDefault(st.State), st, false), pc);
			foreach (var e in CustomEntries(pc).Values)
				_world.Output?.Notify("journal", pc, DescribeCustom(e, false), pc);
		}

		/// <summary>
		/// A category's name resolved against the talk table, with its tokens filled in for
		/// <paramref name="pc"/>.
		/// </summary>
		private string Name(Creature pc, JournalCategory cat) =>
			_world.System<Conversations.ConversationService>().Tokens(
				cat.Name.Resolve(_world.Resources.Talk), pc, pc);

		/// <summary>
		/// History is sent newest first, and states missing from the category are skipped. A state
		/// with no entry sends empty text.
		/// </summary>
		private object Describe(Creature pc, JournalCategory cat, JournalEntry? entry, JournalState state, bool update)
		{
			var tlk = _world.Resources.Talk;
			var conversations = _world.System<Conversations.ConversationService>();
			string resolve(LocString text) => conversations.Tokens(text.Resolve(tlk), pc, pc);
			return new
			{
				tag = cat.Tag,
				state = state.State,
				name = resolve(cat.Name),
				text = entry != null ? resolve(entry.Text) : "",
				end = entry?.End ?? false,
				update,
				priority = cat.Priority,
				picture = cat.Picture,
				xp = cat.XP,
				day = state.Day,
				time = state.Time,
				history = state.Earlier
					.AsEnumerable()
					.Reverse()
					.Where(e => cat.Entries.ContainsKey(e.State))
					.Select(e => new
					{
						state = e.State,
						text = resolve(cat.Entries[e.State].Text),
						day = e.Day,
						time = e.Time,
					})
					.ToArray(),
				removed = false,
			};
		}

		/// <summary>
		/// Days since the calendar's start, counting 12 months of 28 days a year; <see cref="TimeStamp"/>
		/// gives the milliseconds of the current day.
		/// </summary>
		private int DayStamp()
		{
			var t = _world.Clock;
			// Year 1, Month 3, Day 5 gives (12 + 2) * 28 + 4 = 396.
			return ((t.Year * 12 + (t.Month - 1)) * 28) + (t.Day - 1);
		}
		private int TimeStamp() => (int)_world.Clock.TimeOfDayMs;
	}
}
