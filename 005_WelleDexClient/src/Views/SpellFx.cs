using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using WelleDex.Aurora.Formats;
using WelleDex.Client.Anim;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Rendering;
using WelleDex.Client.Views.WorldFx;
using WelleDex.Client.Views.WorldFx.Logic;
using WelleDex.Net;

namespace WelleDex.Client.Views;

public partial class SpellFx : Node
{
	public ClientSession Session;
	public EffectPlayer Effects;

	// One conjuring per caster; starting another first stops the previous.
	readonly Dictionary<uint, List<Node3D>> _conjuring = new();
	/// <summary>
	/// At most one held-back release for each caster and presentation.
	/// </summary>
	readonly Dictionary<(uint Caster, long Presentation), Action> _pendingReleases = [];
	// The live conjure action's revision; timing updates are ignored once its
	// one-shot animation has naturally returned to idle.
	readonly Dictionary<uint, (long Presentation, ulong Action)> _conjureActions = [];
	// One caster-scoped held-pose session. A newer recording/action replaces it;
	// a natural or interrupted animation finish clears only that latest session.
	readonly Dictionary<uint, CastPose> _castPoses = [];
	ulong _conjureLifetimeRevision;
	// Scheduled end of the hand effects that carry their own conjure lifetime.
	readonly Dictionary<uint, (long Presentation, ulong Revision)> _conjureLifetimes = [];
	readonly Dictionary<uint, List<Node3D>> _conjureHands = new();
	readonly List<Projectile> _projectiles = [];
	// Terminal projectile effects' looping sound bodies are tracked only while
	// alive, then ended independently so a hit does not cut its travel tail.
	readonly HashSet<AudioStreamPlayer3D> _projectileTails = [];

	sealed record CastPose(
		long Presentation,
		CreatureAnimator Animator,
		ulong Action);

	/// <summary>
	/// Node stays null until the projectile starts. It then waits for its release, then for its
	/// delay, then flies for Travel seconds.
	/// </summary>
	sealed class Projectile
	{
		public required string Model;
		public Node3D Node;
		public AudioStreamPlayer3D Audio;
		public Vector3 From;
		public Vector3 To;
		public uint Caster;
		public uint Target;
		public double Delay;
		public double Travel;
		public double Age;
		public long Presentation;
		public bool AwaitRelease;
		public Vector3 BurstOffset;
		public string Sound = "";
		public string Spawn = "hand";
		public string Orientation = "path";
		public string Path = "homing";
		public bool ShowModel = true;
		public float Scale = 1f;
	}

	/// <summary>Apply one vfx/spell NWNX notify.</summary>
	public void Handle(NotifyMessage m)
	{
		// Other notify kinds return before any JSON parsing.
		if (m.Kind is not ("vfx"
			or "spell-conjure" or "spell-release" or "spell-conjure-timing"
			or "spell-conjure-lifetime"
			or "spell-cast-timing"
			or "spell-interrupted" or "spell-cast" or "spell-projectile"
			or "spell-countered")) return;
		using var doc = JsonDocument.Parse(m.Json);
		var d = doc.RootElement;
		switch (m.Kind)
		{
			case "vfx": Mirv(m.Subject, d); break;
			case "spell-conjure": Conjure(m.Subject, d); break;
			case "spell-conjure-timing": RetimeConjure(m.Subject, d); break;
			case "spell-conjure-lifetime": RetimeConjureLifetime(m.Subject, d); break;
			case "spell-cast-timing": RetimeCastPose(m.Subject, d); break;
			case "spell-cast": Cast(m.Subject, d); break;
			case "spell-release": Release(m.Subject, d); break;
			case "spell-projectile": Launch(m.Subject, d); break;
			case "spell-interrupted": Interrupt(m.Subject, d); break;
			default: // countered
				StopConjure(m.Subject);
				CancelPendingProjectiles(m.Subject);
				break;
		}
	}

	/// <summary>
	/// Returns "" for a missing key or a non-string value.
	/// </summary>
	static string S(JsonElement d, string key) =>
		d.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";

	void Conjure(uint caster, JsonElement d)
	{
		StopConjure(caster); // a new cast preempts an old one's channel (client-side)
		var on = Session.Objects.GetValueOrDefault(caster);
		var created = new List<Node3D>();
		Place(created, S(d, "headVfx"), on, "headconjure", false);
		// Hand effects are collected apart from the head and ground models: with
		// a numeric conjure lifetime they end on their own schedule below,
		// otherwise they stay with this caster's conjuring models.
		var conjuringHand = new List<Node3D>();
		Place(conjuringHand, S(d, "handVfx"), on, "handconjure", false);
		Place(created, S(d, "groundVfx"), on, "", false);
		// the casting sound and voice, attached to the caster
		Sound(null, S(d, "sound"), on);
		Sound(null, S(d, "voice"), on);
		// Hand effects get their own end only with a nonzero presentation and a numeric
		// conjureLifetime. Otherwise they end with the head and ground models.
		bool boundedHandVfx = Presentation(d) != 0 &&
			d.TryGetProperty("conjureLifetime", out var lifetime) &&
			lifetime.ValueKind == JsonValueKind.Number;
		if (boundedHandVfx) _conjureHands[caster] = conjuringHand;
		else created.AddRange(conjuringHand);
		_conjuring[caster] = created;
		// The animation derives ONLY from this cast's table row. Hand/head are
		// one-shot conjure bodies.
		var animation = S(d, "animation") switch
		{
			"hand" => "conjure1",
			"head" => "conjure2",
			_ => "",
		};
		// The action is recorded only when the animator is already playing the resolved conjure
		// clip. Otherwise conjure-timing updates for this caster are ignored.
		if (Presentation(d) != 0 && animation.Length > 0 &&
			Session.Objects.GetValueOrDefault(caster) is CreatureView view &&
			view.Animator is { } animator &&
			animator.CaptureAction()?.Clip == animator.Resolve(animation))
			_conjureActions[caster] = (Presentation(d), animator.ActionVersion);
		if (boundedHandVfx)
			ScheduleConjureEnd(
				caster, Presentation(d),
				d.GetProperty("conjureLifetime").GetSingle());
		// safety net: end the conjuring VFX even if the cast resolves without a second
		// notify (so no VFX is ever left burning indefinitely)
		float dur = d.TryGetProperty("duration", out var pv) ? pv.GetSingle() : 2f;
		// Ends the models only if this cast's list is still the tracked one. With the default 2 s
		// duration this fires after 6 s.
		GetTree().CreateTimer(dur + 4f).Timeout += () =>
		{ if (_conjuring.TryGetValue(caster, out var l) && l == created) EndConjureModels(caster); };
	}

	void Cast(uint caster, JsonElement d)
	{
		// Once cast, later conjure-timing updates for this caster are ignored.
		_conjureActions.Remove(caster);
		if (WorldFxPlayer.Verbose) GD.Print($"[spell-audio] cast {caster}");
		// A self/touch cast keeps its conjuring models until its duration and
		// recovery have passed; any other cast ends them now.
		string origin = S(d, "animation").ToLowerInvariant();
		if (origin is "self" or "touch" &&
			_conjuring.TryGetValue(caster, out var conjuring))
		{
			var remaining = new List<Node3D>(conjuring);
			// The copy is a new list instance, so the safety-net timer set in Conjure, which
			// compares against the original list, no longer ends these models. Only the hold timer
			// below or a later cast does.
			_conjuring[caster] = remaining;
			float holdFor = d.TryGetProperty("duration", out var durationElement)
				? durationElement.GetSingle() : 0f;
			float finish = d.TryGetProperty("recovery", out var recoveryElement)
				? recoveryElement.GetSingle() : 0f;
			// A sum of zero or less still gives a 0.001 s delay.
			GetTree().CreateTimer(Math.Max(0.001f, holdFor + finish)).Timeout += () =>
			{
				if (_conjuring.TryGetValue(caster, out var current) && current == remaining)
					EndConjureModels(caster);
			};
		}
		else StopConjure(caster); // release: animation one-shot and local effect end
		// A creature ability with a duration and no item plays its cspecial action.
		if (S(d, "animation").Equals("creature", StringComparison.OrdinalIgnoreCase) &&
			d.TryGetProperty("duration", out var effectDuration) &&
			effectDuration.GetSingle() > 0 &&
			(!d.TryGetProperty("item", out var itemElement) ||
				itemElement.GetUInt32() == 0x7F000000u) &&
			Session.Objects.GetValueOrDefault(caster) is CreatureView view &&
			view.Animator is { } animator)
			animator.PlayAction("cspecial");
		if (S(d, "attackAnimation") is { Length: > 0 } attackAnimation &&
			Session.Objects.GetValueOrDefault(caster) is CreatureView attackView &&
			attackView.Animator is { } attackAnimator)
			attackAnimator.PlayAction(attackAnimation);
		if (Presentation(d) != 0 && S(d, "animation")
			.Equals("self", StringComparison.OrdinalIgnoreCase) &&
			Session.Objects.GetValueOrDefault(caster) is CreatureView selfView &&
			selfView.Animator is { } selfAnimator &&
			selfAnimator.CaptureAction() is { } selfPlayback &&
			selfPlayback.Clip == selfAnimator.Resolve("castself"))
		{
			// The pose is kept only if castself is the clip playing right now, and it is tied to
			// this exact action revision.
			var pose = new CastPose(
				Presentation(d), selfAnimator, selfAnimator.ActionVersion);
			_castPoses[caster] = pose;
			ForgetFinishedCastPose(caster, pose, selfPlayback.Remaining);
		}
		float leaveHandDuration = d.TryGetProperty("duration", out var durationValue)
			? Math.Max(0, durationValue.GetSingle()) : 0;
		if (S(d, "animation").Equals("out", StringComparison.OrdinalIgnoreCase) &&
			leaveHandDuration > 0 &&
			(!d.TryGetProperty("item", out var itemValue) ||
				itemValue.GetUInt32() == 0x7F000000u) &&
			Session.Objects.GetValueOrDefault(caster) is CreatureView selfView2 &&
			selfView2.Animator is { } selfAnimator2)
			// An "out" cast without an item holds its release pose for the duration.
			selfAnimator2.SetCreatureCastRelease(
				selfAnimator2.ActionVersion, leaveHandDuration);

		var head = S(d, "headVfx");
		var hand = S(d, "handVfx");
		var ground = S(d, "groundVfx");
		var sound = S(d, "sound");
		long presentation = Presentation(d);
		void Play() => PlayRelease(caster, head, hand, ground, sound);
		// With a presentation, the release waits for its spell-release, and a later cast with the
		// same key replaces it. Without one, it plays now, or after the duration when one is
		// given.
		if (presentation != 0) _pendingReleases[(caster, presentation)] = Play;
		else if (leaveHandDuration <= 0) Play();
		else GetTree().CreateTimer(leaveHandDuration).Timeout += Play;
	}

	void RetimeConjure(uint caster, JsonElement data)
	{
		if (!_conjureActions.TryGetValue(caster, out var action) ||
			action.Presentation != Presentation(data))
			return;
		if (Session.Objects.GetValueOrDefault(caster) is CreatureView view && view.Animator is { } animator)
			animator.RetimeAction(action.Action, data.GetProperty("remaining").GetSingle());
	}

	void RetimeCastPose(uint caster, JsonElement data)
	{
		if (!_castPoses.TryGetValue(caster, out var pose) ||
			pose.Presentation != Presentation(data)) return;
		// The pose is dropped once its animator is freed or replaced, or once a newer action has
		// started, so a late retime never bends an unrelated animation.
		if (!GodotObject.IsInstanceValid(pose.Animator) ||
			Session.Objects.GetValueOrDefault(caster) is not CreatureView view ||
			view.Animator is not { } animator ||
			!ReferenceEquals(animator, pose.Animator) ||
			animator.ActionVersion != pose.Action)
		{
			_castPoses.Remove(caster);
			return;
		}
		float remaining = data.GetProperty("remaining").GetSingle();
		if (WorldFxPlayer.Verbose)
			GD.Print($"[cast-pose] retime caster={caster} presentation={pose.Presentation} action={pose.Action} remaining={remaining:F3} clip={animator.CaptureAction()?.Clip}");
		animator.RetimeAction(pose.Action, remaining);
	}

	void ForgetFinishedCastPose(uint caster, CastPose pose, double remaining)
	{
		// Fires 0.05 s after the expected end, with at least 0.05 s delay. For example, 1.2 s
		// remaining fires at 1.25 s. If a retime has lengthened the same action meanwhile, the
		// check reschedules itself with the new remaining time.
		GetTree().CreateTimer(Math.Max(0.05, remaining + 0.05))
			.Timeout += () =>
		{
			// Records compare by value, so only a pose equal to this one is cleared. A newer
			// cast's pose is left alone.
			if (!_castPoses.TryGetValue(caster, out var active) || active != pose) return;
			if (GodotObject.IsInstanceValid(pose.Animator) &&
				pose.Animator.ActionVersion == pose.Action &&
				pose.Animator.CaptureAction() is { Remaining: > 0 } playback)
			{
				ForgetFinishedCastPose(caster, pose, playback.Remaining);
				return;
			}
			_castPoses.Remove(caster);
		};
	}

	void RetimeConjureLifetime(uint caster, JsonElement data)
	{
		if (!_conjureLifetimes.TryGetValue(caster, out var lifetime) ||
			lifetime.Presentation != Presentation(data)) return;
		ScheduleConjureEnd(
			caster, lifetime.Presentation,
			data.GetProperty("remaining").GetSingle());
	}

	void ScheduleConjureEnd(uint caster, long presentation, float remaining)
	{
		// With no tracked hand effects nothing is recorded, so later lifetime updates for this
		// caster are ignored.
		if (!_conjureHands.TryGetValue(caster, out var nodes)) return;
		// A zero or negative lifetime ends the hand effects at once.
		if (remaining <= 0) { EndConjureHands(caster); return; }
		// The revision grows across all casters, so every earlier timer for this caster sees a
		// stale revision and does nothing.
		ulong revision = ++_conjureLifetimeRevision;
		_conjureLifetimes[caster] = (presentation, revision);
		if (WorldFxPlayer.Verbose)
			GD.Print($"[conjure-life] schedule caster={caster} presentation={presentation} revision={revision} remaining={remaining:F3} ticks={Time.GetTicksMsec()} nodes={string.Join(',', nodes.Where(GodotObject.IsInstanceValid).Select(n => n.GetInstanceId()))}");
		// Only the timer of the latest schedule ends the hand effects, and only
		// while they are still the ones tracked for this caster.
		GetTree().CreateTimer(remaining).Timeout += () =>
		{
			// Both checks are needed. The revision guards against rescheduling, and the list
			// identity guards against a new Conjure having replaced the hand effects.
			if (_conjureLifetimes.TryGetValue(caster, out var current) &&
				current == (presentation, revision) &&
				_conjureHands.TryGetValue(caster, out var active) && active == nodes)
				EndConjureHands(caster);
		};
	}

	/// <summary>
	/// 0 means the message is not tied to any presentation.
	/// </summary>
	static long Presentation(JsonElement d) =>
		d.TryGetProperty("presentation", out var value) ? value.GetInt64() : 0;

	void Release(uint caster, JsonElement d)
	{
		// Play the release held back for this presentation, if any.
		var presentation = Presentation(d);
		// A release with no held-back entry still starts the waiting projectiles below.
		if (_pendingReleases.Remove((caster, presentation), out var release)) release();
		// Projectiles waiting for this release start their flight now.
		foreach (var projectile in _projectiles)
			if (projectile.Caster == caster && projectile.Presentation == presentation &&
				projectile.AwaitRelease)
			{ projectile.AwaitRelease = false; projectile.Age = 0; }
	}

	void PlayRelease(uint caster, string head, string hand, string ground, string sound)
	{
		if (!Session.Objects.TryGetValue(caster, out var on)) return;
		var created = new List<Node3D>();
		Place(created, head, on, "headconjure", true);
		Place(created, hand, on, "handconjure", true);
		Place(created, ground, on, "", true);
		Sound(created, sound, on);
		// Release models are freed after their one-shot length; sound holders
		// free themselves when playback finishes.
		foreach (var n in created.Where(n => !n.GetChildren().Any(c => c is AudioStreamPlayer3D)))
			GetTree().CreateTimer(EffectPlayer.OneShotSeconds(n)).Timeout += () =>
			{ if (GodotObject.IsInstanceValid(n)) n.QueueFree(); };
	}

	void StopConjure(uint caster)
	{
		// A later timing update must not apply to a stopped cast.
		_conjureActions.Remove(caster);
		_castPoses.Remove(caster);
		EndConjureHands(caster);
		EndConjureModels(caster);
	}

	void EndConjureHands(uint caster)
	{
		_conjureLifetimes.Remove(caster);
		if (!_conjureHands.Remove(caster, out var nodes)) return;
		if (WorldFxPlayer.Verbose)
			GD.Print($"[conjure-life] stop caster={caster} ticks={Time.GetTicksMsec()} nodes={string.Join(',', nodes.Where(GodotObject.IsInstanceValid).Select(n => n.GetInstanceId()))}");
		foreach (var node in nodes)
			if (GodotObject.IsInstanceValid(node)) node.QueueFree();
	}
	void EndConjureModels(uint caster)
	{
		if (_conjuring.Remove(caster, out var nodes)) EndNodes(nodes);
	}
	void EndNodes(List<Node3D> nodes)
	{
		foreach (var node in nodes)
			if (GodotObject.IsInstanceValid(node)) Effects.EndEffect(node);
	}

	void Interrupt(uint caster, JsonElement d)
	{
		string reason = S(d, "reason");
		// A voluntary stop must not continue the one-shot conjure animation. Let
		// the server-owned action recovery return the creature to idle.
		if (reason == "cancelled" && _conjureActions.TryGetValue(caster, out var action) &&
			Session.Objects.GetValueOrDefault(caster) is CreatureView view && view.Animator is { } animator)
			animator.RetimeAction(action.Action, 0);
		// An interrupted cast drops all of its caster's held-back releases.
		foreach (var key in _pendingReleases.Keys.Where(key => key.Caster == caster).ToArray())
			_pendingReleases.Remove(key);
		StopConjure(caster);
		CancelPendingProjectiles(caster);
		// Only a concentration failure plays the failure sound.
		if (reason != "concentration") return;
		Sound(null, "sff_spellfail", Session.Objects.GetValueOrDefault(caster));
	}

	/// <summary>
	/// Create the model named in the packet once and attach it to the named
	/// node of the object, or at the origin when there is no object.
	/// </summary>
	void Place(List<Node3D> into, string model, ObjectView? on, string node, bool burst)
	{
		if (model.Length == 0 || Effects.BuildModel(model, burst) is not { } v) return;
		// Without an object the model is placed at the origin.
		Effects.Attach(v, on, node, on != null ? null : Vector3.Zero);
		into.Add(v);
	}

	void Sound(List<Node3D>? into, string resref, ObjectView? at)
	{
		// A sound needs an object to attach to. With no object, nothing plays.
		if (resref.Length == 0 || Session.Content?.Audio.Get(resref) is not { } stream || at == null)
			return;
		var holder = new Node3D();
		var player = new AudioStreamPlayer3D
		{ Stream = stream, MaxDistance = 40f, Bus = "Effects3D" };
		holder.AddChild(player);
		at.AddChild(holder);
		ulong started = Time.GetTicksMsec();
		if (WorldFxPlayer.Verbose)
			GD.Print($"[spell-audio] start {resref} caster={at.ObjectId} length={stream.GetLength():F3}");
		player.Play();
		player.Finished += () =>
		{
			if (WorldFxPlayer.Verbose) GD.Print($"[spell-audio] finished {resref} elapsed={(Time.GetTicksMsec() - started) / 1000.0:F3}");
			if (GodotObject.IsInstanceValid(holder)) holder.QueueFree();
		};
		if (WorldFxPlayer.Verbose)
			holder.TreeExiting += () => GD.Print($"[spell-audio] cleanup {resref} playing={player.Playing} position={player.GetPlaybackPosition():F3} elapsed={(Time.GetTicksMsec() - started) / 1000.0:F3}");
		into?.Add(holder);
	}

	/// <summary>
	/// The handler is removed again on exit, which also frees every live effect.
	/// </summary>
	public override void _Ready() => Session.AreaLoading += OnLoading;
	void OnLoading(LoadAreaMessage _) => ClearProjectiles();
	public override void _ExitTree() { Session.AreaLoading -= OnLoading; ClearProjectiles(); }

	void ClearProjectiles()
	{
		// Casters with live models are stopped first. The clears below then drop entries of
		// casters without models.
		foreach (var caster in _conjuring.Keys.Concat(_conjureHands.Keys).Distinct().ToArray())
			StopConjure(caster);
		_conjureActions.Clear();
		_castPoses.Clear();
		_conjureLifetimes.Clear();
		_pendingReleases.Clear();
		foreach (var projectile in _projectiles)
		{
			if (GodotObject.IsInstanceValid(projectile.Node)) projectile.Node.QueueFree();
			if (GodotObject.IsInstanceValid(projectile.Audio)) projectile.Audio.QueueFree();
		}
		_projectiles.Clear();
		foreach (var audio in _projectileTails)
			if (GodotObject.IsInstanceValid(audio)) audio.QueueFree();
		_projectileTails.Clear();
	}

	void CancelPendingProjectiles(uint caster)
	{
		// Only projectiles not yet started, still waiting for a release or in their delay, are
		// dropped. Bodies already in flight finish.
		_projectiles.RemoveAll(p => p.Caster == caster && p.Node == null &&
			(p.AwaitRelease || p.Age < p.Delay));
	}

	static Vector3 Vec(JsonElement a) => new(a[0].GetSingle(), a[1].GetSingle(), a[2].GetSingle());

	void Launch(uint caster, JsonElement d)
	{
		string model = S(d, "model");
		if (model.Length == 0) return;
		_projectiles.Add(new Projectile
		{
			Model = model,
			Sound = S(d, "sound"),
			Spawn = S(d, "spawnPoint"),
			Orientation = S(d, "orientation"),
			Caster = caster,
			Target = d.TryGetProperty("target", out var t) ? t.GetUInt32() : uint.MaxValue,
			// raise both ends from the feet to about chest height
			From = Vec(d.GetProperty("from")) + new Vector3(0, 0, 1.2f),
			To = Vec(d.GetProperty("to")) + new Vector3(0, 0, 1.0f),
			Path = S(d, "path"),
			Presentation = Presentation(d),
			// A projectile tied to a presentation waits for its release and then
			// starts without delay.
			AwaitRelease = Presentation(d) != 0,
			Delay = Presentation(d) != 0 ? 0f : d.TryGetProperty("delay", out var w) ? w.GetSingle() : 0f,
			Travel = Math.Max(0, d.TryGetProperty("travel", out var f) ? f.GetSingle() : 1f),
			ShowModel = !d.TryGetProperty("showModel", out var sm) || sm.GetBoolean(),
		});
	}

	/// <summary>
	/// Apply an explicit MIRV: a projectile from the creator's hand to the
	/// target (or the given position), shaped by the visual effect's
	/// projectile row.
	/// </summary>
	void Mirv(uint target, JsonElement d)
	{
		var resources = Session.Content?.Resources;
		if (resources == null || !d.TryGetProperty("creator", out var c)) return;
		var visuals = resources.TwoDA("visualeffects");
		var progfx = resources.TwoDA("progfx");
		int vfx = d.GetProperty("vfx").GetInt32();
		var spawn = SpellProjectile.FromVisual(visuals, progfx, vfx);
		if (spawn == null) return;
		uint creator = c.GetUInt32();
		// anchor the projectile at the creator's hand, else chest height
		var from = Anchor(creator, "handconjure", "rhand", "impact");
		var to = d.TryGetProperty("pos", out var p) ? Vec(p) : Anchor(target, "impact", "torso_g");
		if (!from.HasValue || !to.HasValue) return;
		float travel = from.Value.DistanceTo(to.Value);
		float seconds = spawn.FlightSeconds(travel);
		_projectiles.Add(new Projectile
		{
			Model = spawn.Model,
			Path = spawn.Path,
			Orientation = spawn.Orientation,
			Caster = creator,
			Target = target,
			From = from.Value,
			To = to.Value,
			Travel = Math.Max(0.1f, seconds),
			Scale = d.TryGetProperty("scale", out var s) ? Math.Max(0.01f, s.GetSingle()) : 1f,
		});
	}

	/// <summary>World position at a named model node (hand bone), else chest height.</summary>
	Vector3? Anchor(uint id, params string[] nodes)
	{
		var v = Session.Objects.GetValueOrDefault(id);
		if (v == null || !GodotObject.IsInstanceValid(v)) return null;
		// the first named bone found on the creature's skeleton wins
		if (v is CreatureView c && c.Skeleton is { } skeleton)
			foreach (var name in nodes)
				if (ModelBuilder.FindBone(skeleton, name) is var i and >= 0)
					return Session.Space.ToLocal(skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(i).Origin);
		// Without a matching bone, the anchor is raised 1.2 for creatures and 0.5 for other
		// objects.
		return Session.Space.ToLocal(v.GlobalPosition) + new Vector3(0, 0, v is CreatureView ? 1.2f : 0.5f);
	}

	bool StartProjectile(Projectile p)
	{
		// A hidden model still gets an empty node, so the path and the sound run as usual.
		var model = p.ShowModel ? Effects.BuildModel(p.Model, false) : new Node3D();
		if (model == null) return false;
		p.Node = model;
		Session.Space.AddChild(model);
		// The start point is re-read from the caster's live bones at launch time, falling back to
		// the packet's point.
		p.From = p.Spawn.ToLowerInvariant() switch
		{
			"head" => Anchor(p.Caster, "headconjure", "head") ?? p.From,
			"hand" => Anchor(p.Caster, "handconjure", "rhand", "impact") ?? p.From,
			_ => p.From,
		};
		p.To = Anchor(p.Target, "impact", "torso_g") ?? p.To;
		// random sideways offset used by the "burstup" path
		float yaw = (float)Random.Shared.NextDouble() * Mathf.Tau;
		// Reach is 60% of the flight distance, capped at 6. A 5-unit flight gives 3, and a 20-unit
		// flight gives 6.
		float reach = Math.Min(p.From.DistanceTo(p.To) * 0.6f, 6f);
		p.BurstOffset = new Vector3(Mathf.Cos(yaw), Mathf.Sin(yaw), 0.5f) * reach;
		model.Position = p.From;
		model.Scale = Vector3.One * p.Scale;
		if (Session.Content?.Audio.Get(p.Sound) is { } stream)
		{
			var player = new AudioStreamPlayer3D
			{ Stream = stream, MaxDistance = 40f, Bus = "Effects3D" };
			Session.Space.AddChild(player);
			player.Position = p.From;
			p.Audio = player;
			player.Play();
		}
		return true;
	}

	public override void _Process(double delta)
	{
		// Held-back releases of casters that left the area or died are dropped.
		foreach (var key in _pendingReleases.Keys.ToArray())
			if (!Session.Objects.TryGetValue(key.Caster, out var caster) || caster.Flags.HasFlag(ObjectFlags.Dead))
			{
				_pendingReleases.Remove(key);
				CancelPendingProjectiles(key.Caster);
			}
		// Iterates backwards so RemoveAt does not skip the next entry.
		for (int i = _projectiles.Count - 1; i >= 0; i--)
		{
			var p = _projectiles[i];
			if (p.AwaitRelease) { continue; }
			p.Age += delta;
			if (p.Age < p.Delay) { continue; }
			// A model that fails to build, or a node freed elsewhere, drops the projectile
			// together with its sound.
			if ((p.Node == null && !StartProjectile(p)) || !GodotObject.IsInstanceValid(p.Node))
			{
				if (GodotObject.IsInstanceValid(p.Audio)) p.Audio.QueueFree();
				_projectiles.RemoveAt(i);
				continue;
			}
			var n = p.Node!;
			// Fraction of the flight done. For example, Delay 0.5, Travel 2 and Age 1.5 give f =
			// 0.5. A Travel of 0 lands on the first frame.
			float f = p.Travel <= 0 ? 1f : (float)Math.Min(1.0, (p.Age - p.Delay) / p.Travel);
			// Homing and burstup paths re-read the target's live position each frame, falling back
			// to the stored end.
			Vector3 to = p.Path is "homing" or "burstup" ? Anchor(p.Target, "impact", "torso_g") ?? p.To : p.To;
			var at = p.From.Lerp(to, p.Path == "accelerating" ? f * f : f);
			// ballistic bodies arc, peaking at mid-flight
			float arc = p.Path switch { "ballistic" => 2.5f, "highballistic" => 6f, _ => 0f };
			// 4f(1-f) is 0 at both ends and 1 at f = 0.5, so a ballistic body rises 2.5 units at
			// mid-flight and a highballistic one 6.
			at.Z += arc * 4f * f * (1 - f);
			// The burst factor 4f(1-f)^2 is 0 at launch and arrival and peaks at f = 1/3 (16/27,
			// about 0.59 of the offset), so the body swings out early and curves back in.
			if (p.Path == "burstup") at += p.BurstOffset * (4 * f * (1 - f) * (1 - f));
			// The step is measured before the node moves, which gives the direction of motion.
			var travel = at - n.Position;
			n.Position = at;
			if (GodotObject.IsInstanceValid(p.Audio)) p.Audio.Position = at;
			if (p.Orientation == "target") travel = to - at;
			// Near-zero steps, such as a stalled frame, have no usable direction, so the previous
			// rotation is kept.
			if (p.Orientation is "path" or "target" && travel.LengthSquared() > 1e-6f)
				// face the travel direction
				n.Quaternion = Rendering.Convert.Q(ProjectileOrientation.Rotation(Rendering.Convert.N(travel)));
			if (f >= 1f)
			{
				// The projectile is removed before its sound is replayed. The tail then lives in
				// _projectileTails until it finishes.
				_projectiles.RemoveAt(i);
				if (GodotObject.IsInstanceValid(p.Audio))
				{
					// the travel sound plays out once more before it is freed
					var audio = p.Audio;
					// Tails are tracked so an area load can free them before they finish.
					_projectileTails.Add(audio);
					audio.Finished += () =>
					{
						_projectileTails.Remove(audio);
						audio.QueueFree();
					};
					audio.Play();
				}
				Effects.EndEffect(n);
			}
		}
	}
}
