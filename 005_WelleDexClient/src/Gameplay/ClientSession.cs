/*
 * Runs the client side of a game session as a Godot node, pulling raw server messages each frame
 * and routing them by type into content downloads, area building, object views and events for the
 * UI. Messages that arrive during a content download or before a pending area is built are held
 * raw and replayed in order once that work finishes. A new area goes through a presentation phase:
 * the world is frozen, chat, animation, dialog and most notifications are queued, and the phase
 * ends only when the server's snapshot token matches and a frame has drawn. Completing the phase
 * replays the queued messages and tells the server the area is ready.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using WelleDex.Aurora.Resources;
using WelleDex.Client.Audio;
using WelleDex.Client.UI.Classic;
using WelleDex.Client.UI.HudParts;
using WelleDex.Client.Views;
using WelleDex.Client.Views.WorldFx;
using WelleDex.Net;

namespace WelleDex.Client.Gameplay;

public partial class ClientSession : Node3D
{
	/// <summary>
	/// Must be assigned before the node processes, since _Process calls TryReceive on it without a
	/// null check.
	/// </summary>
	public IConnection Connection = null!;
	public GamePaths Paths = null!;
	public ClientContent? Content { get; private set; }
	public string ModuleName { get; private set; } = "";

	public Node3D Space { get; private set; } = null!;
	public AreaView? Area { get; private set; }
	/// <summary>
	/// Keyed by server object id; Spawn ignores ids already present, and both LoadArea and
	/// ClearModule empty it.
	/// </summary>
	public readonly Dictionary<uint, ObjectView> Objects = new();
	public uint ControlledId { get; private set; }
	public ObjectView? Controlled => Objects.TryGetValue(ControlledId, out var controlled) ? controlled : null;

	public event Action<uint>? ControlledChanged;
	public event Action<ChatMessage>? ChatReceived;
	public event Action<uint, string>? SpeechReceived;
	public event Action<DialogMessage>? DialogReceived;
	public event Action<NotifyMessage>? NotifyReceived;
	public event Action<PlayAnimationMessage>? AnimationReceived;
	public event Action? AreaLoaded;
	public event Action? AreaPresented;
	public event Action? ContentChanged;
	public event Action? ModuleCleared;
	/// <summary>
	/// True only while ModuleCleared handlers run, so anything they try to send is dropped by Send.
	/// </summary>
	private bool _clearingModule;
	/// <summary>Frames to wait after an area message before building it. A second area arriving inside the wait
	/// takes over; the first one is never built.</summary>
	public int AreaBuildDelayFrames = 2;
	/// <summary>
	/// The deferred area and its frame countdown; a Welcome clears both, so a pending area from the
	/// old module is never built.
	/// </summary>
	private LoadAreaMessage? _pendingArea;
	private int _pendingFrames;
	/// <summary>
	/// Raw messages held back while a download runs or an area build is pending, replayed in
	/// arrival order by DrainHeld.
	/// </summary>
	private readonly Queue<byte[]> _held = new();
	/// <summary>
	/// Old resource managers waiting out one frame before disposal; _ExitTree disposes whatever is
	/// still listed.
	/// </summary>
	private readonly List<ResMan> _retiredResources = new();
	public event Action<LoadAreaMessage>? AreaLoading;
	public LoadAreaMessage? PendingArea => _pendingArea;

	// Content downloads (see WelleDex.Net.ContentSync for the protocol and the reasoning).
	private ContentSync? _download;
	/// <summary>
	/// Captured once at planning time so DownloadProgress always reports against the same total.
	/// </summary>
	private long _downloadTotal;
	/// <summary>
	/// Messages deferred during area presentation or before the first area, replayed by
	/// CompleteAreaPresentation.
	/// </summary>
	private readonly Queue<MessageReader> _presentationMessages = new();
	/// <summary>
	/// Corpses already removed from Objects but still fading; kept so a new area or module can free
	/// them early.
	/// </summary>
	private readonly HashSet<ObjectView> _decayingViews = new();
	public event Action<CharacterListMessage>? CharacterListReceived;
	public event Action<long, long>? DownloadProgress;

	/// <summary>
	/// Non-null once any module was welcomed, which is how a later Welcome knows to clear the old
	/// module first.
	/// </summary>
	private WelcomeMessage? _welcome;
	private AreaAudio? _audio;
	public AreaAudio? AreaAudio => _audio;
	private WorldEnvironment? _env;
	private DirectionalLight3D? _sun;

	public override void _Ready()
	{
		// Every area and object view is parented here, so all of them inherit this axis change and
		// the pause state set on this node.
		Space = new Node3D
		{
			Name = "AuroraSpace",
			// Aurora is Z-up, Godot is Y-up.
			RotationDegrees = new Vector3(-90, 0, 0)
		};
		AddChild(Space);
		AddChild(new ConversationVoice { Name = "ConversationVoice", Session = this });
		AddChild(new CreatureVoice { Name = "CreatureVoice", Session = this });
	}

	/// <summary>
	/// Disposes the active download, the current resources and any retired ones that have not
	/// reached their delayed disposal yet.
	/// </summary>
	public override void _ExitTree()
	{
		_download?.Dispose();
		Content?.Resources.Dispose();
		foreach (var retired in _retiredResources) retired.Dispose();
		_retiredResources.Clear();
		(Connection as IDisposable)?.Dispose();
	}

	/// <summary>True while a new area is being built behind the loading screen, or its applied snapshot is still loading on the server.</summary>
	public bool PresentationLoading => _presentationLoading;
	/// <summary>The server's pause state, taken from its pause notifications.</summary>
	public bool GamePaused => _gamePaused;
	/// <summary>Escape-menu pause that only affects this client.</summary>
	public bool LocalPause
	{
		get => _localPause;
		// Ignores repeated assignment; a real change recomputes whether the world space may
		// process.
		set { if (_localPause == value) return; _localPause = value; UpdateSpaceProcess(); }
	}

	public override void _Process(double delta)
	{
		var pending = _pendingArea;
		// At most 4000 messages are read per frame; the rest wait in the connection for the next
		// frame.
		var budget = 4000;
		byte[] raw = null!;
		while (budget-- > 0 && Connection.TryReceive(out raw))
		{
			// An empty message is read as type 0.
			var type = (MessageType)(raw.Length == 0 ? 0 : raw[0]);
			// Welcome always goes straight through. Otherwise, during a download only ContentChunk
			// is handled, and while an area build is pending every message is held.
			if (type != MessageType.Welcome
				&& (_download != null && type != MessageType.ContentChunk || _pendingArea != null))
			{
				_held.Enqueue(raw);
				continue;
			}
			Handle(new MessageReader(raw));
		}
		// pending is captured before this frame's messages, so a newly arrived area never counts
		// down in its arrival frame, and one replaced by a newer area fails the reference check.
		// With a delay of 2, an area received in frame N is built in frame N+2.
		if (pending != null && ReferenceEquals(pending, _pendingArea) && --_pendingFrames <= 0)
		{
			_pendingArea = null;
			LoadArea(pending);
			// Held messages are replayed right after the build, so spawns land in the new area.
			using (AreaLoadTiming.Phase("held")) DrainHeld();
		}

		// Fade and exploration are only refreshed once both an area and a controlled view exist.
		if (Area != null && Controlled != null)
		{
			Area.UpdateFade(delta);
			var camera = GetViewport()?.GetCamera3D();
			foreach (var view in Objects.Values)
			{
				view.SetUnexplored(!Area.IsExplored(view));
				if (camera != null && view is StaticObjectView door && view.Kind == ObjectKind.Door)
					door.UpdateDoorCamera(camera.GlobalPosition, Controlled.GlobalPosition);
			}
		}
	}

	/// <summary>
	/// Silently drops messages while ModuleCleared handlers run.
	/// </summary>
	public void Send(byte[] message, bool reliable = true)
	{
		if (_clearingModule) return;
		Connection.Send(message, reliable);
	}

	/// <summary>
	/// Only acts on a payload whose op is resman-override; the type number is narrowed to ushort
	/// before the override is set.
	/// </summary>
	private void ApplyResourceOverride(NotifyMessage message)
	{
		if (Content == null) return;
		using var document = JsonDocument.Parse(message.Json);
		var root = document.RootElement;
		if (!root.TryGetProperty("op", out var op) || op.GetString() != "resman-override") return;
		Content.Resources.SetOverride((ushort)root.GetProperty("type").GetInt32(),
			root.GetProperty("from").GetString() ?? "",
			root.GetProperty("to").GetString() ?? "");
	}

	/// <summary>
	/// A reset key first clears perception on every view; then each property whose name parses as a
	/// known object id sets it, with a null value clearing it. The reset key itself fails the id
	/// parse and is skipped.
	/// </summary>
	private void ApplyCreatureVisibility(NotifyMessage message)
	{
		using var document = JsonDocument.Parse(message.Json);
		var root = document.RootElement;
		if (root.TryGetProperty("reset", out _))
			foreach (var view in Objects.Values)
				view.SetPerception(null, false);
		foreach (var property in root.EnumerateObject())
		{
			if (!uint.TryParse(property.Name, out var id) || !Objects.TryGetValue(id, out var view)) continue;
			if (property.Value.ValueKind == JsonValueKind.Null)
				view.SetPerception(null, false);
			else
				view.SetPerception(property.Value.GetProperty("seen").GetBoolean(), property.Value.GetProperty("heard").GetBoolean());
		}
	}

	/// <summary>
	/// Sends an empty Json string when there is no data.
	/// </summary>
	public void Request(string kind, object? data = null) =>
		Send(new ClientRequestMessage { Kind = kind, Json = data == null ? "" : JsonSerializer.Serialize(data) }.Write());

	private void Handle(MessageReader r)
	{
		// Chat, animation and dialog are parsed later, once the area is presented, so they never
		// reach a world that is still loading.
		if ((_presentationLoading || _awaitingFirstArea)
			&& r.Type is MessageType.Chat or MessageType.PlayAnimation or MessageType.Dialog)
		{
			_presentationMessages.Enqueue(r);
			return;
		}
		switch (r.Type)
		{
			case MessageType.Welcome:
			{
				// A Welcome drops any running download, held messages and pending area, and clears
				// the previous module if there was one.
				var welcome = WelcomeMessage.Read(r);
				_download?.Dispose();
				_download = null;
				_held.Clear();
				_pendingArea = null;
				_pendingFrames = 0;
				var changed = _welcome != null;
				if (changed) ClearModule();
				_awaitingFirstArea = true;
				ModuleName = welcome.ModuleName;
				_welcome = welcome;
				var sync = new ContentSync(new[] { Path.Combine(Paths.UserRoot, "hak"), Path.Combine(Paths.GameRoot, "data", "hak") },
					new[] { Path.Combine(Paths.UserRoot, "tlk"), Path.Combine(Paths.GameRoot, "data", "tlk") },
					ProjectSettings.GlobalizePath("user://content"));
				sync.Plan(welcome.Files);
				// When everything is already on disk, content is installed at once and no requests
				// are sent.
				if (sync.Done)
				{
					InstallContent(welcome, sync);
					break;
				}
				_download = sync;
				_downloadTotal = sync.BytesNeeded;
				GD.Print($"[client] downloading {sync.Missing.Count} file(s), {sync.BytesNeeded / 1048576.0:0.0} MB");
				// One request per missing file, identified by its SHA-1.
				foreach (var file in sync.Missing)
					Send(new ContentRequestMessage { Sha1 = file.Sha1 }.Write());
				break;
			}
			case MessageType.ContentChunk:
			{
				// Chunks arriving without an active download are ignored.
				if (_download == null) break;
				var download = _download;
				download.Accept(ContentChunkMessage.Read(r));
				DownloadProgress?.Invoke(download.BytesReceived, _downloadTotal);
				// On error the download is dropped without installing content, and held messages
				// are not drained here.
				if (download.Error != null)
				{
					GD.PrintErr("[client] " + download.Error);
					download.Dispose();
					_download = null;
					break;
				}
				if (!download.Done) break;
				_download = null;
				// Content is installed before the held messages are replayed, so spawns find it.
				InstallContent(_welcome!, download);
				GD.Print("[client] downloads complete");
				DrainHeld();
				break;
			}
			case MessageType.CharacterList:
				CharacterListReceived?.Invoke(CharacterListMessage.Read(r));
				break;
			case MessageType.LoadArea:
			{
				var msg = LoadAreaMessage.Read(r);
				AreaLoadTiming.Begin(msg.ResRef);
				// The presentation phase starts immediately even if the build itself is deferred.
				BeginAreaPresentation(msg);
				AreaLoading?.Invoke(msg);
				if (AreaBuildDelayFrames <= 0) LoadArea(msg);
				else { _pendingArea = msg; _pendingFrames = AreaBuildDelayFrames; }
				break;
			}
			case MessageType.Spawn:
				Spawn(SpawnMessage.Read(r));
				break;
			case MessageType.Update:
			{
				var update = UpdateMessage.Read(r);
				if (Objects.TryGetValue(update.ObjectId, out var view)) view.ApplyUpdate(update);
				break;
			}
			case MessageType.Despawn:
			{
				var despawn = DespawnMessage.Read(r);
				if (Objects.Remove(despawn.ObjectId, out var view))
				{
					// A decaying corpse is only animated outside presentation loading; otherwise
					// the view is freed at once.
					if (view is CreatureView creature && despawn.DecayingCorpse && !_presentationLoading)
					{
						// Marks the corpse lootable and dead, waits out any remaining death fall,
						// fades alpha from 1 to 0 over 1.5 seconds, then frees it.
						view.Flags = (ObjectFlags)(((uint)view.Flags | (uint)ObjectFlags.Lootable) | (uint)ObjectFlags.Dead);
						creature.Animator?.SetDead(true, false);
						_decayingViews.Add(view);
						var tween = view.CreateTween();
						var fall = creature.Animator?.DeathFallRemaining ?? 0;
						if (fall > 0) tween.TweenInterval(fall);
						tween.TweenMethod(Callable.From<float>(view.SetDecayAlpha), 1f, 0f, 1.5);
						tween.TweenCallback(Callable.From(() =>
						{
							_decayingViews.Remove(view);
							view.QueueFree();
						}));
					}
					else view.QueueFree();
				}
				break;
			}
			case MessageType.ControlObject:
			{
				var control = ControlObjectMessage.Read(r);
				// ControlledChanged fires only when the id actually changes.
				if (control.ObjectId != ControlledId)
				{
					ControlledId = control.ObjectId;
					ControlledChanged?.Invoke(control.ObjectId);
				}
				break;
			}
			case MessageType.PlayAnimation:
			{
				var anim = PlayAnimationMessage.Read(r);
				if (Objects.TryGetValue(anim.ObjectId, out var view)) view.PlayAnimation(anim);
				AnimationReceived?.Invoke(anim);
				break;
			}
			case MessageType.Chat:
			{
				var chat = ChatMessage.Read(r);
				ChatReceived?.Invoke(chat);
				// Party, shout, server and combat lines get no speech bubble, except a shout with
				// an empty speaker name from a known object.
				var suppressed = chat.Channel is ChatChannel.Party or ChatChannel.Shout or ChatChannel.Server or ChatChannel.Combat;
				if (!suppressed && Objects.ContainsKey(chat.Speaker))
					SpeechReceived?.Invoke(chat.Speaker, chat.Text);
				else if (chat.Channel == ChatChannel.Shout && chat.SpeakerName.Length == 0 && Objects.ContainsKey(chat.Speaker))
					SpeechReceived?.Invoke(chat.Speaker, chat.Text);
				break;
			}
			case MessageType.Dialog:
				DialogReceived?.Invoke(DialogMessage.Read(r));
				break;
			case MessageType.Appearance:
			{
				var message = AppearanceMessage.Read(r);
				// Appearance changes need loaded content and apply only to creature views.
				if (Objects.GetValueOrDefault(message.ObjectId) is CreatureView creature && Content != null)
					creature.Rebuild(message.Appearance, Content);
				break;
			}
			case MessageType.Time:
				Area?.SetTime(TimeMessage.Read(r));
				break;
			case MessageType.Notify:
			{
				var message = NotifyMessage.Read(r);
				// Snapshot readiness is checked before any queuing, since it is what ends the
				// loading phase.
				if (message.Kind == "area-snapshot-ready") { SnapshotReady(message); break; }
				// While loading, every notification except map-exploration and creature-visibility
				// is re-encoded and queued for replay.
				if (_presentationLoading && message.Kind is not ("map-exploration" or "creature-visibility"))
				{
					_presentationMessages.Enqueue(new MessageReader(message.Write()));
					break;
				}
				// Before the first area, effect, spell, item, vfx, voice and attack notifications
				// are queued too.
				if (_awaitingFirstArea
					&& (WorldFxPlayer.Kinds.Contains(message.Kind) || message.Kind.StartsWith("spell-", StringComparison.Ordinal)
						|| message.Kind is "item-acquired" or "item-placed" or "vfx" or "voice-chat" or "attack" or "attack-impact"))
				{
					_presentationMessages.Enqueue(new MessageReader(message.Write()));
					break;
				}
				ApplyExploration(message);
				if (message.Kind == "pause")
				{
					using var document = JsonDocument.Parse(message.Json);
					// Paused when bit 2 of the state value is set; for example state 3 pauses,
					// state 1 does not.
					_gamePaused = (document.RootElement.GetProperty("state").GetInt32() & 2) != 0;
					UpdateSpaceProcess();
				}
				if (message.Kind == "creature-visibility")
					ApplyCreatureVisibility(message);
				// The checks below are independent, so one notification can trigger several of
				// them; every handled notification is also passed to NotifyReceived.
				if (message.Kind == "object-portrait" && Objects.GetValueOrDefault(message.Subject) is ObjectView visibleObject)
				{
					using var document = JsonDocument.Parse(message.Json);
					visibleObject.Portrait = document.RootElement.GetProperty("portrait").GetString() ?? "";
				}
				if (message.Kind == "float-text" && Objects.ContainsKey(message.Subject))
				{
					using var document = JsonDocument.Parse(message.Json);
					SpeechReceived?.Invoke(message.Subject,
						document.RootElement.GetProperty("text").GetString() ?? "");
				}
				if (message.Kind == "creature-bump" && Objects.GetValueOrDefault(message.Subject) is CreatureView walker)
					walker.Bump(message.Json, id => Objects.GetValueOrDefault(id));
				if (message.Kind is "item-acquired" or "item-placed" && Content != null)
				{
					using var document = JsonDocument.Parse(message.Json);
					ClassicSounds.Play(ClassicAssets.For(Content), document.RootElement.GetProperty("sound").GetString() ?? "");
				}
				if (message.Kind == "nwnx-player")
					ApplyResourceOverride(message);
				if (message.Kind == "tlk-override" && Content != null)
				{
					using var document = JsonDocument.Parse(message.Json);
					Content.Resources.Talk.SetOverride(
						(uint)document.RootElement.GetProperty("strref").GetInt32(),
						document.RootElement.GetProperty("text").GetString() ?? "");
				}
				NotifyReceived?.Invoke(message);
				break;
			}
		}
	}

	/// <summary>
	/// Stops as soon as a replayed message starts a download or a pending area, leaving the rest
	/// held for later.
	/// </summary>
	private void DrainHeld()
	{
		while (_pendingArea == null && _download == null && _held.TryDequeue(out var raw))
			Handle(new MessageReader(raw));
	}

	/// <summary>Content is only ever configured once, from a completed sync — never partially.</summary>
	private void InstallContent(WelcomeMessage welcome, ContentSync sync)
	{
		// Only resource-kind files are passed by name; Portraits is cleared and ContentChanged
		// raised after the new content is set.
		Content = new ClientContent(ResMan.ForClient(Paths, welcome.Haks, welcome.CustomTlk, sync.Resolved,
			welcome.Files.Where(f => f.Kind == ContentKind.ModuleResources).Select(f => f.Name)));
		Portraits.Clear();
		ContentChanged?.Invoke();
	}

	/// <summary>
	/// Clears presentation state, views, area, lighting and audio, then drops the content before
	/// raising ModuleCleared.
	/// </summary>
	private void ClearModule()
	{
		ResetPresentation();
		foreach (var view in Objects.Values) view.QueueFree();
		Objects.Clear();
		Area?.QueueFree();
		Area = null;
		_env?.QueueFree();
		_env = null;
		_sun?.QueueFree();
		_sun = null;
		_audio?.Free();
		_audio = null;
		ControlledId = 0;
		var oldResources = Content?.Resources;
		Content = null;
		_clearingModule = true;
		try { ModuleCleared?.Invoke(); }
		finally { _clearingModule = false; }
		// Consumers may keep references briefly, so disposal waits a frame.
		if (oldResources != null) Retire(oldResources);
	}

	/// <summary>
	/// Waits one process frame; the Remove check keeps the manager from being disposed again if
	/// _ExitTree already disposed it.
	/// </summary>
	private async void Retire(ResMan resources)
	{
		_retiredResources.Add(resources);
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		if (_retiredResources.Remove(resources)) resources.Dispose();
	}

	/// <summary>
	/// Old views and scene nodes are freed before the content check, so without content the area
	/// stays empty.
	/// </summary>
	private void LoadArea(LoadAreaMessage msg)
	{
		foreach (var view in Objects.Values) view.QueueFree();
		Objects.Clear();
		Area?.QueueFree();
		_env?.QueueFree();
		_sun?.QueueFree();
		if (Content == null) return;
		// Area audio is created once and reused across areas until the module is cleared.
		if (_audio == null) { _audio = new AreaAudio { Loader = Content.Audio, Resources = Content.Resources }; AddChild(_audio); }
		AreaLoadTiming.Mark("build");
		Godot.Environment environment;
		DirectionalLight3D sun;
		using (AreaLoadTiming.Phase("area"))
			Area = AreaView.Build(msg, Content, out environment, out sun);
		Space.AddChild(Area);
		// Environment and sun are children of the session, not of the rotated space.
		_env = new WorldEnvironment { Environment = environment };
		AddChild(_env);
		_sun = sun;
		AddChild(_sun);
		Area.Bind(environment, sun, Content);
		// A load token of 0 means no server snapshot to wait for, so readiness is signalled at
		// once.
		if (msg.LoadToken == 0) SnapshotReady(null);
	}

	private void Spawn(SpawnMessage s)
	{
		// Spawns are ignored without content or for an id already present.
		if (Content == null || Objects.ContainsKey(s.ObjectId)) return;
		var timed = AreaLoadTiming.Running;
		var start = timed ? System.Diagnostics.Stopwatch.GetTimestamp() : 0L;
		ObjectView? view = s.Kind switch
		{
			ObjectKind.Creature => CreatureView.Create(s, Content),
			ObjectKind.Placeable or ObjectKind.Door or ObjectKind.Item => StaticObjectView.Create(s, Content),
			ObjectKind.Sound => SoundView.Create(s, Content.Audio),
			ObjectKind.Trigger => TriggerView.Create(s, Area?.WalkTriangles),
			_ => null
		};
		// Kinds without a view type create nothing.
		if (view == null) return;
		Objects[s.ObjectId] = view;
		Space.AddChild(view);
		if (timed) AreaLoadTiming.Add(s.Kind.ToString().ToLowerInvariant(), System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalMilliseconds);
	}

	private void ApplyExploration(NotifyMessage message)
	{
		// Only applies to the current area and the three exploration kinds.
		if (Area == null || message.Subject != Area.Info.AreaId) return;
		if (message.Kind is not ("map-explored" or "tile-explored" or "area-map")) return;
		using var document = JsonDocument.Parse(message.Json);
		var root = document.RootElement;
		if (message.Kind == "map-explored") Area.SetAllExplored(root.GetProperty("explored").GetBoolean());
		else if (message.Kind == "tile-explored") Area.SetExplored(root.GetProperty("x").GetInt32(), root.GetProperty("y").GetInt32(),
			root.GetProperty("explored").GetBoolean());
		else
		{
			// The area-map string is read row by row: with width 4, index 6 is tile (2,1). Tiles
			// past the string's end are set unexplored.
			var bits = root.GetProperty("explored").GetString() ?? "";
			for (int i = 0; i < Area.Info.Width * Area.Info.Height; i++)
				Area.SetExplored(i % Area.Info.Width, i / Area.Info.Width, i < bits.Length && bits[i] == '1');
		}
	}

	private void ClearDecayingViews()
	{
		foreach (var view in _decayingViews)
			if (GodotObject.IsInstanceValid(view)) view.QueueFree();
		_decayingViews.Clear();
	}

	private bool _presentationLoading;
	private bool _awaitingFirstArea;
	private LoadAreaMessage? _presentationArea;

	/// <summary>
	/// Returns to the before-first-area state, so messages for the next area are queued until it is
	/// presented.
	/// </summary>
	private void ResetPresentation()
	{
		_presentationLoading = false;
		_awaitingFirstArea = true;
		_presentationArea = null;
		_presentationMessages.Clear();
		ClearDecayingViews();
	}
	/// <summary>
	/// When set, snapshot readiness does not end loading; the caller must finish it with
	/// CompleteAfterFrame or CompleteAreaPresentation using the token.
	/// </summary>
	public bool WaitForLoadingScreen;
	private bool _gamePaused;

	private bool _localPause;
	private void UpdateSpaceProcess() =>
		// Pausing the space stops every view's own _Process, which is how the escape menu freezes just this client.
		Space.ProcessMode = _presentationLoading || _gamePaused || _localPause ? ProcessModeEnum.Disabled : ProcessModeEnum.Inherit;

	private void BeginAreaPresentation(LoadAreaMessage area)
	{
		ClearDecayingViews();
		_presentationLoading = true;
		_presentationArea = area;
		// Messages queued before the first area are kept for it; for later areas, leftovers from
		// the previous presentation are dropped.
		if (!_awaitingFirstArea) _presentationMessages.Clear();
		_awaitingFirstArea = false;
		_audio?.Stop();
		UpdateSpaceProcess();
	}

	private void SnapshotReady(NotifyMessage? message)
	{
		var area = _presentationArea;
		// Requires that the built area is the one being presented and, for a server message, that
		// its subject and token match.
		if (area is null || Area?.Info.AreaId != area.AreaId) return;
		if (message != null)
		{
			using var document = JsonDocument.Parse(message.Json);
			if (message.Subject != area.AreaId || document.RootElement.GetProperty("token").GetUInt32() != area.LoadToken)
				return;
		}
		AreaLoadTiming.Mark("snapshot");
		AreaLoaded?.Invoke();
		if (!WaitForLoadingScreen) _ = ReadyAfterFrame(area.LoadToken);
	}

	private async Task ReadyAfterFrame(uint token)
	{
		// Waits for one drawn frame so the new area is visible before loading ends; a freed node
		// skips it.
		await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
		if (IsInsideTree())
			CompleteAreaPresentation(token);
	}

	public async Task CompleteAfterFrame(uint token, Action? then = null)
	{
		await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
		// Checks again after the frame, since a newer area may have started or the phase already
		// ended.
		if (!IsInsideTree() || token != PresentationToken || !_presentationLoading) return;
		CompleteAreaPresentation(token);
		then?.Invoke();
	}

	public uint PresentationToken => _presentationArea?.LoadToken ?? 0;

	public void CompleteAreaPresentation(uint token)
	{
		// Stale tokens are ignored, so only the current area's completion applies.
		if (!_presentationLoading || _presentationArea is not LoadAreaMessage area || token != area.LoadToken) return;
		_presentationLoading = false;
		UpdateSpaceProcess();
		_audio?.Configure(area);
		while (!_presentationLoading && _presentationMessages.TryDequeue(out var queued)) Handle(queued);
		// Token 0 areas send no area-ready request to the server.
		if (token != 0) Request("area-ready", new { token });
		AreaLoadTiming.End();
		AreaPresented?.Invoke();
	}
}
