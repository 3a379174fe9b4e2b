using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using WelleDex.Client.Preferences;
using WelleDex.Client.Rendering;
using WelleDex.Client.UI;
using WelleDex.Client.UI.DM;
using WelleDex.Client.UI.HudParts;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.Views;
using WelleDex.Client.Views.WorldFx;
using WelleDex.Net;
using Convert = WelleDex.Client.Rendering.Convert;

namespace WelleDex.Client.Gameplay;

// Hover, click and mouse-drive handling for the world view. Objects are picked
// along the camera ray against boxes built from their visible meshes, padded to a
// minimum size per kind. Doors use their own pick shape. Ground points come from
// the area's walk triangles, and triggers are matched against the ground point.

public partial class Interaction : Node
{
	public ClientSession Session = null!;
	public OrbitCamera Camera = null!;
	public ObjectLabel HoverLabel = null!;

	// Shows the player-name line under character labels.
	public bool ShowPlayerNames;

	// Screen position for picking that does not own the mouse (look-driving after an
	// escape popped the cursor free). Null: pick at the real mouse.
	public Vector2? PointerOverride;

	// No hovering, picking or driving while set.
	public bool Suspended;

	// Keeps highlight-all on without the key held.
	public static bool ForceHighlightAll;

	public ObjectView? Hovered { get; private set; }
	private readonly List<ObjectView> _all = [];
	private readonly TapLatch _tooltips = new();

	private readonly List<ObjectLabel> _allLabels = [];

	/// True when the hovered object is a door whose flags mark it as an area transition.
	public bool HoveredDoorTransition
	{
		get
		{
			var v = Hovered;
			// Both bits of 0x404 must be set; either alone is not a transition.
			return v is { Kind: ObjectKind.Door } && ((uint)v.Flags & 0x404) == 0x404;
		}
	}

	// Server-sent creature labels (name, player name, damage level).
	private readonly Dictionary<uint, (string Name, string Player, int Damage)> _labels = [];

	// Model-AABB cache keyed by node instance id. Entries lapse after a short,
	// per-id staggered time so animated bodies refresh.
	private readonly Dictionary<ulong, (double Until, Aabb Box, bool Built)> _bounds = [];

	/// Server-reported damage level for a creature's label, -1 when the server said nothing.
	public int LabelDamage(uint id) =>
		_labels.TryGetValue(id, out var v) ? v.Damage : -1;

	// Server-sent reaction per object; 0 when none is known.
	public int Reaction(ObjectView v) => _reactions.GetValueOrDefault(v.ObjectId);
	private readonly Dictionary<uint, int> _reactions = [];

	// NWN name colours: 1 Friendly / 2 Hostile.
	public const int Friendly = 1, Hostile = 2;

	// Last inputs the ground point was computed from.
	private (Vector2 Mouse, Transform3D Camera, AreaView? Area, int Triangles) _groundKey;

	private void ConfigureLabel(ObjectLabel label, ObjectView v)
	{
		if (Session.Content is not { } content)
			return;
		var isCreature = v.Kind == ObjectKind.Creature;
		// With no server label, the view's own name is used, with no player line and no damage.
		var (name, player, damage) = _labels.GetValueOrDefault(v.ObjectId, (v.DisplayName, "", -1));
		label.Set(
			content,
			name,
			ShowPlayerNames ? player : "",
			isCreature ? damage : -1,
			v.Portrait,
			isCreature
				? v.ObjectId == Session.ControlledId ? Friendly : Reaction(v)
				: -1);
	}

	public override void _Ready() => Session.NotifyReceived += OnNotify;
	public override void _ExitTree() => Session.NotifyReceived -= OnNotify;

	/// - "creature-labels": {reset?, <objectId>: {name, playerName, damageLevel}|null}
	/// - "reactions": {reset?, <objectId>: reaction}
	private void OnNotify(NotifyMessage m)
	{
		if (m.Kind is "creature-labels")
		{
			using var d = JsonDocument.Parse(m.Json);
			// A reset clears old entries before this message's own entries are applied.
			if (d.RootElement.TryGetProperty("reset", out _))
				_labels.Clear();
			foreach (var p in d.RootElement.EnumerateObject())
			{
				// Non-numeric keys, such as "reset", are skipped.
				if (!uint.TryParse(p.Name, out var id))
					continue;
				if (p.Value.ValueKind == JsonValueKind.Null)
				{
					_labels.Remove(id);
					continue;
				}
				var name = p.Value.GetProperty("name").GetString() ?? "";
				_labels[id] = (name,
					p.Value.GetProperty("playerName").GetString() ?? "",
					p.Value.GetProperty("damageLevel").GetInt32());
				// Only views that already exist are renamed; later views take the name from
				// ConfigureLabel's lookup.
				if (Session.Objects.TryGetValue(id, out var view))
					view.DisplayName = NwnText.Strip(name);
			}
		}
		else if (m.Kind is "reactions")
		{
			using var d = JsonDocument.Parse(m.Json);
			if (d.RootElement.TryGetProperty("reset", out _))
				_reactions.Clear();
			foreach (var p in d.RootElement.EnumerateObject())
			{
				if (!uint.TryParse(p.Name, out var id))
					continue;
				// Reaction 0 is removed rather than stored, matching the default Reaction returns.
				if (p.Value.GetInt32() == 0)
					_reactions.Remove(id);
				else
					_reactions[id] = p.Value.GetInt32();
			}
		}
	}

	/// True when the hovered object is the controlled creature or a pickable object.
	public bool HoveredSelectable => Hovered is { } h &&
		(h.ObjectId == Session.ControlledId || Pickable(h));

	public Vector3? GroundPosition { get; private set; }
	/// True when the cursor is over the walkable part of the controlled area.
	public bool GroundWalkable { get; private set; }

	public IReadOnlyList<ObjectView> HighlightedAll => _all;
	public override void _Process(double delta)
	{
		_clock += delta;
		var mouse = PointerOverride ?? GetViewport().GetMousePosition();
		var previous = Hovered;
		Hovered = Suspended ? null : Pick(mouse, includeTransition: true, hover: true);
		if (!ReferenceEquals(previous, Hovered))
		{
			// The previous view may have been freed since last frame.
			if (previous is StaticObjectView leftDoor && GodotObject.IsInstanceValid(leftDoor))
				leftDoor.SetDoorHovered(false);
			if (previous is TriggerView leftMask && GodotObject.IsInstanceValid(leftMask))
				leftMask.SetHovered(false);
		}
		if (Hovered is TriggerView nowMask)
			nowMask.SetHovered(true);
		// Door highlighting reflects whether the door is a transition, not just that it is
		// hovered.
		if (Hovered is StaticObjectView door && Hovered.Kind == ObjectKind.Door)
			door.SetDoorHovered(HoveredDoorTransition);
		UpdateGround(mouse);
		UpdateMouseDriving();
		var highlightedAll = UpdateHighlightAll();

		var showLabel = Settings.Current.Interface.TextBubbleMode != 0 &&
			Hovered is { Kind: not ObjectKind.Door and not ObjectKind.Trigger };
		// While highlight-all is showing only creatures get the cursor label; none
		// while the radial is open.
		if (showLabel && (!highlightedAll || Hovered!.Kind == ObjectKind.Creature) &&
			Hovered!.DisplayName.Length > 0 && !(RadialOpen?.Invoke() ?? false))
		{
			HoverLabel.Visible = true;
			ConfigureLabel(HoverLabel, Hovered);
			HoverLabel.Position = LabelAnchor(Hovered) - HoverLabel.AnchorOffset;
		}
		else
			HoverLabel.Visible = false;
	}

	private Vector2 LabelAnchor(ObjectView v) => Camera.UnprojectPosition(HeadTop(v));

	/// Top of a creature's head: the appearance's head bone (or head_g / head) plus
	/// half a unit scaled, otherwise LabelTop.
	public Vector3 HeadTop(ObjectView v)
	{
		if (v is CreatureView cv && cv.Skeleton is { } skeleton&&cv.CurrentAppearance is { } app&&Session.Content is { } content)
		{
			var twoda = content.Resources.TwoDA("appearance");
			var name = twoda.Get(app.Type, "HEAD_NAME");
			var bone = skeleton.FindBone(name);
			if (bone < 0)
				bone = skeleton.FindBone("head_g");
			if (bone < 0)
				bone = skeleton.FindBone("head");
			if (bone >= 0)
			{
				var pos = skeleton.GlobalTransform *
					skeleton.GetBoneGlobalPose(bone).Origin;
				// Only the height comes from the bone. For example, a bone at Y 1.7 with scale 1
				// puts the label at 2.2.
				return new(v.GlobalPosition.X, pos.Y + 0.5f * v.Scale.X,
					v.GlobalPosition.Z);
			}
		}
		return LabelTop(v);
	}

	/// Top of the object's pick box plus a small gap, or a fixed height above its
	/// position when it has no box.
	public Vector3 LabelTop(ObjectView v)
	{
		if (Bounds(v) is not { } b)
			return v.GlobalPosition + Vector3.Up * 2.1f;
		// Local Z is the box's up axis; the 0.25 gap is added in world space afterwards.
		return v.GlobalTransform *
			new Vector3(b.GetCenter().X, b.GetCenter().Y, b.End.Z) +
			Vector3.Up * 0.25f;
	}

	/// <summary>
	/// Highlight-all: while the highlight key is held (or ForceHighlightAll is set),
	/// collects every highlightable object within 40 units of the controlled creature
	/// and on screen, nearest to the camera first, and labels the creatures among them,
	/// moving overlapping labels apart. Returns whether highlight-all is on.
	/// </summary>
	private bool UpdateHighlightAll()
	{
		_all.Clear();
		var focus = GetViewport().GuiGetFocusOwner();
		var held = _tooltips.Active(
			InputMap.HasAction("highlight_objects") &&
			Input.IsActionPressed("highlight_objects"));
		if (held)
			held = focus is not LineEdit and not TextEdit;
		// ForceHighlightAll ignores the radial, but Suspended still turns everything off.
		var assist = held && RadialOpen?.Invoke() != true || ForceHighlightAll;
		if (assist && !Suspended)
		{
			var screen = GetViewport().GetVisibleRect();
			// Distance from the controlled creature, not the camera.
			var me = Session.Objects.GetValueOrDefault(Session.ControlledId);
			// With no controlled creature, distance is measured from the camera.
			var at = me?.GlobalPosition ?? Camera.GlobalPosition;
			foreach (var v in Session.Objects.Values)
			{
				// Highlightable rather than Pickable: this is a passive readout.
				if (Highlightable(v) && v.Kind != ObjectKind.Trigger&&
					v.GlobalPosition.DistanceTo(at) <= 40 &&
					!Camera.IsPositionBehind(v.GlobalPosition)&&
					screen.HasPoint(Camera.UnprojectPosition(v.GlobalPosition)))
					_all.Add(v);
			}
			var cam = Camera.GlobalPosition;
			_all.Sort((a, b) => a.GlobalPosition.DistanceSquaredTo(cam)
				.CompareTo(b.GlobalPosition.DistanceSquaredTo(cam)));
		}
		var placed = new List<Rect2>();
		var used = 0;
		foreach (var v in _all)
		{
			if (Settings.Current.Interface.TextBubbleMode == 0 ||
				v.Kind != ObjectKind.Creature || v.DisplayName.Length == 0 ||
				ReferenceEquals(v, Hovered))
				continue;
			// The pool only grows; unused labels are hidden below.
			if (used == _allLabels.Count)
			{
				var label = new ObjectLabel();
				HoverLabel.GetParent().AddChild(label);
				// Pool labels sit just before the hover label among their siblings, so the hover
				// label draws over them.
				HoverLabel.GetParent().MoveChild(label, HoverLabel.GetIndex());
				_allLabels.Add(label);
			}
			var l = _allLabels[used++];
			ConfigureLabel(l, v);
			l.ResetSize();
			var anchor = LabelAnchor(v);
			var size = l.Size;
			var place = new Rect2(anchor - l.AnchorOffset, size);
			var slot = place;
			// An overlapping label tries bands alternately above and below its
			// anchor, one label height apart, up to eight steps.
			for (var step = 1; step <= 8 && placed.Any(p =>
					p.Grow(2).Intersects(slot)); step++)
				slot = place with { Position = place.Position +
					new Vector2(0, (step % 2 == 1 ? -1 : 1) * ((step + 1) / 2) * size.Y) };
			placed.Add(slot);
			l.Position = slot.Position;
			l.Visible = true;
		}
		for (var i = used; i < _allLabels.Count; i++)
			_allLabels[i].Visible = false;
		return assist;
	}

	#region Input
	public Action<uint>? Examine;
	public Func<uint, bool>? CarryGroundItem; // true when it handled the click
	// Targeting-mode callback: (target, ground point); either may be null.
	// Setting it clears ItemTargeting.
	public Action<ObjectView?, System.Numerics.Vector3?>? Targeting
	{
		get => _targeting;
		set
		{
			_targeting = value;
			ItemTargeting = null;
		}
	}
	private Action<ObjectView?, System.Numerics.Vector3?>? _targeting;
	public Action<uint>? ItemTargeting;

	/// Hands an item to the pending item target and ends targeting mode.
	/// False when no item target is pending.
	public bool TargetItem(uint itemId)
	{
		// The item callback is read first, because clearing Targeting also clears ItemTargeting.
		var item = ItemTargeting;
		if (_targeting == null || item == null)
			return false;
		Targeting = null;
		item(itemId);
		return true;
	}

	/// Targets a portrait's character while targeting. False when nothing is
	/// being targeted or the id isn't known.
	public bool TargetPortrait(uint id)
	{
		if (Targeting == null || !Session.Objects.TryGetValue(id, out var v))
			return false;
		Targeting(v, null);
		return true;
	}
	public Action<PopupMenu, ObjectView>? ExtendMenu;
	public Action<long, ObjectView>? MenuChosen;

	/// Opens the radial menu for a target at a screen position.
	public Action<ObjectView, Vector2>? OpenRadial;
	/// Closes the radial menu.
	public Action? CloseRadial;
	/// True while the radial menu is open.
	public Func<bool>? RadialOpen;

	/// The shown trap under a ground point, if any.
	public Func<System.Numerics.Vector3, TrapFx.Shown?>? TrapUnder;
	public Action<TrapFx.Shown, Vector2>? TrapMenu;
	public Action<Vector2, System.Numerics.Vector3>? GroundMenu;

	public Action<RadialEntry, Vector2,
		Func<List<RadialEntry>>?>? OpenMenu;

	/// Right-click menu for a quickbar slot.
	public Action<Vector2, BarSlot,
		Action<BarSlot>>? QuickbarMenu;

	private Vector2 _pressAt;
	private bool _pressed;
	private double _clock;
	private double _leftDownAt;
	private bool _mouseDriving;

	public override void _UnhandledInput(InputEvent e)
	{
		// The adjustable advanced-tooltip chord marks a tap or hold so the
		// release does not close the hold-style assist state.
		if (e is InputEventKey { Pressed: true, Echo: false } key &&
			InputBindings.Pressed(e, "highlight_objects"))
		{
			_tooltips.Press(Time.GetTicksMsec() / 1000.0);
			return;
		}
		// Right click cancels targeting; otherwise it opens the object's radial,
		// a trap's menu or the ground menu.
		if (e is InputEventMouseButton { ButtonIndex: MouseButton.Right } mb)
		{
			// Only the press acts; the right-button release is left alone.
			if (!mb.Pressed || Suspended || PlayerInput.Blocked)
				return;
			if (Targeting != null)
				Targeting(null, null);
			else if (Pick(mb.Position) is { } hit)
				ShowMenu(hit, ((InputEventMouse)e).Position);
			else if (TrapMenu != null &&
				GroundPoint(((InputEventMouse)e).Position) is { } tp &&
				TrapUnder?.Invoke(Convert.N(tp)) is { } trap)
				TrapMenu(trap, ((InputEventMouse)e).Position);
			else if (GroundMenu != null &&
				GroundPoint(((InputEventMouse)e).Position) is { } gp)
				GroundMenu(((InputEventMouse)e).Position, Convert.N(gp));
			GetViewport().SetInputAsHandled();
			return;
		}
		if (e is not InputEventMouseButton { ButtonIndex: MouseButton.Left } b)
			return;
		if (b.Pressed)
		{
			// A press made while suspended or blocked leaves _pressed false, so its release does
			// nothing.
			_pressed = !Suspended && !PlayerInput.Blocked;
			_pressAt = ((InputEventMouse)e).Position;
			_leftDownAt = _clock;
			_leftReleased = false;
			// Resolve the ground point now - the camera can move before release,
			// and the click belongs where the player pressed. An object under the
			// cursor isn't ground.
			var hovered = Pick(_pressAt);
			// The controlled creature under the cursor still counts as ground, so pressing on
			// yourself can walk.
			_leftGround = hovered is not null && hovered.ObjectId != Session.ControlledId
				? null : GroundPoint(_pressAt);
			return;
		}
		if (!_pressed)
			return;
		_pressed = false;
		// The release acts where the button went down, not where it came up.
		var mouse = _pressAt;
		var target = Pick(mouse);
		if (Targeting != null)
		{
			Targeting(target, GroundPoint(mouse) is { } ta ? Convert.N(ta) : null);
			return; // the pending target pick wins over acting at all
		}
		if (target is not null && target.ObjectId != Session.ControlledId)
		{
			// When the carry handler is missing or returns false, the item is used like any other
			// object.
			if (target.Kind == ObjectKind.Item && (CarryGroundItem?.Invoke(target.ObjectId) ?? false))
				return;
			Session.Send(new ActionRequestMessage
			{
				Action = target.Kind == ObjectKind.Creature ? ActionKind.Inspect : ActionKind.Use,
				Target = target.ObjectId
			}.Write(), reliable: true);
		}
		else if (_leftGround is { } point)
		{
			// A shown trap under the click takes it instead of walking.
			if (TrapUnder?.Invoke(Convert.N(point)) != null)
				return;
			Session.Send(new ActionRequestMessage
			{
				Action = ActionKind.MoveTo,
				Position = Convert.N(point),
				Run = !PlayerInput.WalkAtPointer(b)
			}.Write(), reliable: true);
		}
		else if (GroundPoint(mouse, out _) is { } fb)
		{
			if (TrapUnder?.Invoke(Convert.N(fb)) != null)
				return;
			Session.Send(new ActionRequestMessage
			{
				Action = ActionKind.MoveTo,
				Position = Convert.N(fb),
				Run = !PlayerInput.WalkAtPointer(b)
			}.Write(), reliable: true);
		}
	}

	private bool _leftReleased;
	private Vector3? _leftGround;

	/// Opens the radial menu for a target.
	public void ShowMenu(ObjectView target, Vector2 at) => OpenRadial?.Invoke(target, at);
	#endregion

	#region Hover and selection

	private static bool Pickable(ObjectView v) =>
		Shown(v) && PickRules.Selectable(v.Kind, v.Flags);

	private static bool Highlightable(ObjectView v) =>
		Shown(v) && PickRules.Highlightable(v.Kind, v.Flags);

	private static bool Shown(ObjectView v) =>
		GodotObject.IsInstanceValid(v) && v.Visible &&
		v is not StaticObjectView { CameraFaded: true };

	/// Walkable ground point under a screen position, in server coordinates.
	public System.Numerics.Vector3? PickGround(Vector2 mouse) => GroundPoint(mouse) is { } g ? Convert.N(g) : null;

	private ObjectView? Pick(
		Vector2 mouse, bool includeTransition = true, bool hover = false)
	{
		var camPos = Camera.GlobalPosition;
		var from = Camera.ProjectRayOrigin(mouse);
		var dir = Camera.ProjectRayNormal(mouse);
		var modelHits = new List<(ObjectView V, float Dist, float Vol)>();
		ObjectView? nextPick = null, nextHover = null;
		List<TriggerView>? triggers = null;
		// Screen-space radius in pixels for the click-radius probe below.
		var nearest = 28f;
		foreach (var v in Session.Objects.Values)
		{
			// The controlled creature counts whenever it is drawn; everything else
			// goes through the hover or pick rules.
			var mine = v.ObjectId == Session.ControlledId;
			// The controlled creature needs only to be valid and visible, bypassing the hover and
			// pick rules.
			if (mine
				? !GodotObject.IsInstanceValid(v) || !v.Visible
				: hover ? !Highlightable(v) : !Pickable(v))
				continue;
			if (v is TriggerView volume)
			{
				// Trigger volumes are tested last, against the ground point.
				(triggers ??= []).Add(volume);
				continue;
			}
			// Objects over 70 units from the camera are never picked.
			if (camPos.DistanceTo(v.GlobalPosition) > 70)
				continue;
			if (v is StaticObjectView { Kind: ObjectKind.Door } door)
			{
				if (door.PickDoor(from, dir, includeTransition) is { } dd)
					modelHits.Add((v, dd, 1));
				continue;
			}
			if (Bounds(v) is { } box)
			{
				var inverse = v.GlobalTransform.AffineInverse();
				// Only the basis turns the direction, so it stays unnormalised. The hit is
				// therefore turned back to world space before measuring distance.
				if (RayHit(box, inverse * from, inverse.Basis * dir) is { } local)
				{
					// The controlled creature is only a fallback.
					if (mine)
						nextPick = v;
					else
						modelHits.Add((v, from.DistanceTo(v.GlobalTransform * local),
							box.Volume));
				}
				continue;
			}
			// No model AABB to test (placed effects, built at run time only) — fall
			// back to a click-radius probe for them.
			var p = v.GlobalPosition + Vector3.Up * 0.6f;
			if (Camera.IsPositionBehind(p))
				continue;
			var dist = Camera.UnprojectPosition(p).DistanceTo(mouse);
			if (dist >= nearest)
				continue;
			if (mine)
				nextPick ??= v;
			else
			{
				nearest = dist;
				nextHover = v;
			}
		}
		if (modelHits.Count > 0)
		{
			var first = modelHits.Min(h => h.Dist);
			// Among hits close to the nearest one, the smallest box wins, so a small
			// object in front of or inside a big one stays clickable.
			return modelHits.Where(h => h.Dist <= first + 1.5f).MinBy(h => h.Vol).V;
		}
		if (nextHover != null)
			return nextHover;
		// Triggers last: any other object under the cursor wins.
		if (triggers != null && GroundPoint(mouse, out _) is { } ground)
		{
			var trigger = triggers.FirstOrDefault(t => t.Contains(ground));
			if (trigger != null)
				return trigger;
		}
		return nextPick;
	}

	/// AABB in the object's local space from its visible meshes, or null when there is
	/// nothing to build one from. Cached per node. The box is padded and grown to a
	/// minimum size per kind, keeping its bottom.
	private Aabb? Bounds(ObjectView v)
	{
		var key = ((GodotObject)v).GetInstanceId();
		// A failed build is cached too, with Built false, so a meshless object isn't rescanned
		// every frame.
		if (_bounds.TryGetValue(key, out var hit) && hit.Until > _clock)
			return hit.Built ? hit.Box : null;
		var inv = v.GlobalTransform.AffineInverse();
		var box = new Aabb();
		var any = false;
		foreach (var m in v.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>())
		{
			// Hidden, shadow-only and fx_ meshes don't shape the pick box.
			if (m.Mesh == null || !m.IsVisibleInTree() ||
				m.CastShadow == GeometryInstance3D.ShadowCastingSetting.ShadowsOnly ||
				UnderEffect(m, v))
				continue;
			var local = inv * m.GlobalTransform * m.GetAabb();
			box = any ? box.Merge(local) : local;
			any = true;
		}
		// A box over 30 units on any side counts as no box, so a stray effect mesh
		// can't swallow clicks.
		if (any && (box.Size.X > 30 || box.Size.Y > 30 || box.Size.Z > 30))
			any = false;
		if (any)
		{
			var (minSize, pad) = v.Kind switch
			{
				ObjectKind.Creature => (new Vector3(0.7f, 0.7f, 1.2f), 0.15f),
				ObjectKind.Item => (new Vector3(0.5f, 0.5f, 0.4f), 0.1f),
				_ => (new Vector3(0.4f, 0.4f, 0.4f), 0.1f)
			};
			box = box.Grow(pad);
			var c = box.GetCenter();
			var s = box.Size.Max(minSize);
			// Every side is grown about the box's centre to at least the kind's minimum. For
			// example, an item mesh spanning 0 to 0.2 on X is padded to -0.1 to 0.3 (0.4 wide),
			// then widened to 0.5, giving -0.15 to 0.35.
			box = new(new Vector3(c.X - s.X / 2, c.Y - s.Y / 2, Math.Min(box.Position.Z, c.Z - s.Z / 2)), s);
		}
		// Entries are never removed one by one, so the whole cache is dropped past 4000 to bound
		// its size.
		if (_bounds.Count > 4000)
			_bounds.Clear();
		// Entries expire 0.8 to 1.4 seconds after building, staggered by id modulo 7, so cached
		// objects don't all rebuild in the same frame. For example, id 15 gives 15 % 7 = 1, so 0.9
		// seconds.
		_bounds[key] = (_clock + 0.8 + key % 7 * 0.1, box, any);
		return any ? box : null;
	}

	/// Nearest hit of a ray against an Aabb (slab test), local coordinates in and out.
	private static Vector3? RayHit(Aabb box, Vector3 from, Vector3 dir)
	{
		// t0 starts at 0, so boxes behind the origin miss. An origin inside the box returns the
		// origin itself.
		var t0 = 0f;
		var t1 = float.MaxValue;
		for (var i = 0; i < 3; i++)
		{
			var o = from[i];
			var d = dir[i];
			var lo = box.Position[i];
			var hi = box.End[i];
			// A ray parallel to this slab hits only if the origin already lies between its faces.
			if (Math.Abs(d) < 1e-8f)
			{
				if (o < lo || o > hi)
					return null;
				continue;
			}
			var a = (lo - o) / d;
			var b = (hi - o) / d;
			if (a > b)
				(a, b) = (b, a);
			t0 = Math.Max(t0, a);
			t1 = Math.Min(t1, b);
			if (t0 > t1)
				return null;
		}
		return from + dir * t0;
	}

	/// True when `n` or an ancestor below `root` is named with the "fx_" prefix
	/// (attached effects), which don't count toward the pick box.
	private static bool UnderEffect(Node n, Node root)
	{
		for (Node? c = n; c != null && c != root; c = c.GetParent())
		{
			if (c.Name.ToString().StartsWith("fx_", StringComparison.Ordinal))
				return true;
		}
		return false;
	}

	/// Ground point under the cursor, recomputed only when the mouse, camera or area
	/// changes. Cleared while suspended or targeting, and while another object is
	/// hovered without a left press held.
	private void UpdateGround(Vector2 mouse)
	{
		// While cleared, ground reads as walkable with no position. The key is reset, so the next
		// allowed frame recomputes.
		if (Suspended || Targeting != null ||
			!(_pressed || Hovered == null || Hovered.ObjectId == Session.ControlledId))
		{
			GroundWalkable = true;
			GroundPosition = null;
			_groundKey = default;
			return;
		}
		// The triangle count is part of the key, so added walk triangles force a recompute even
		// with a still mouse and camera.
		var key = (mouse, Camera.GlobalTransform, Session.Area, Session.Area?.WalkTriangles.Count ?? 0);
		if (key == _groundKey)
			return;
		_groundKey = key;
		GroundPosition = GroundPoint(mouse, out var walkable);
		GroundWalkable = walkable;
	}

	/// Walkable ground point under the cursor, or null.
	private Vector3? GroundPoint(Vector2 mouse) =>
		GroundPoint(mouse, out var walkable) is { } p && walkable ? p : null;

	/// Point under the cursor in the session space: the nearest walk triangle hit,
	/// else the plane at the controlled creature's height (not walkable).
	private Vector3? GroundPoint(Vector2 mouse, out bool walkable)
	{
		walkable = false;
		if (Session.Area == null)
			return null;
		var toLocal = Session.Space.GlobalTransform.AffineInverse();
		var from = toLocal * Camera.ProjectRayOrigin(mouse);
		// The direction is normalised so t values are distances in session units; the 1000 cap
		// relies on this.
		var dir = (toLocal.Basis * Camera.ProjectRayNormal(mouse)).Normalized();
		var tris = Session.Area.WalkTriangles;
		var best = float.MaxValue;
		// A trailing incomplete triple is ignored.
		for (var i = 0; i + 2 < tris.Count; i += 3)
		{
			if (RayTriangle(from, dir, tris[i], tris[i + 1], tris[i + 2]) is { } t && t < best)
			{
				best = t;
				walkable = true;
			}
		}
		if (best < float.MaxValue)
			return from + dir * best;
		var height = Session.Controlled?.Position.Z ?? 0f;
		// A negative or zero-divisor result means the plane is behind or parallel to the ray. For
		// example, a camera at Z 10 looking down at 45° reaches Z 0 after about 14.1 units.
		var along = Math.Abs(dir.Z) > 1e-6f ? (height - from.Z) / dir.Z : -1f;
		return along >= 0f && along < 1000f ? from + dir * along : null;
	}

	/// Ray/triangle intersection (Möller–Trumbore); distance along the ray or null.
	private static float? RayTriangle(Vector3 from, Vector3 dir, Vector3 a, Vector3 b, Vector3 c)
	{
		var e1 = b - a;
		var e2 = c - a;
		var p = dir.Cross(e2);
		var det = e1.Dot(p);
		// Both triangle faces hit, since only the magnitude of det is tested.
		if (Math.Abs(det) < 1e-8f)
			return null;
		var inv = 1f / det;
		var s = from - a;
		var u = s.Dot(p) * inv;
		if (u < 0f || u > 1f)
			return null;
		var q = s.Cross(e1);
		var v = dir.Dot(q) * inv;
		if (v < 0f || u + v > 1f)
			return null;
		var t = e2.Dot(q) * inv;
		// Only hits in front of the ray origin count.
		return t > 0f ? t : null;
	}
	#endregion

	#region Mouse driving
	/// Ground point the live mouse drive steers toward.
	public Vector3? MouseDriveTarget { get; private set; }
	/// Whether the live drive walks rather than runs.
	public bool MouseDriveWalk { get; private set; }

	/// Cursor for the current drive, set while a drive is live: 5 when the cursor
	/// is off walkable ground, otherwise the direction from MouseDriving.Cursor.
	public int? DriveCursor { get; private set; }

	private void UpdateMouseDriving()
	{
		MouseDriveTarget = null;
		DriveCursor = null;
		// A release seen by _Input is applied here on the next frame.
		if (_leftReleased)
		{
			_leftReleased = false;
			_pressed = _mouseDriving = false;
		}
		if (Targeting != null || (RadialOpen?.Invoke() ?? false))
		{
			_mouseDriving = false;
			return;
		}
		if (!_pressed || Suspended || PlayerInput.Blocked ||
			ChatInput.Typing ||
			Session.Controlled is not { } me || ((uint)me.Flags & 0x100020) != 0)
		{
			_pressed = _mouseDriving = false;
			return;
		}
		// A press held under 0.2 seconds stays a click; only longer holds steer.
		if (_clock - _leftDownAt < 0.2)
			return;
		_mouseDriving = true;
		var mouse = PointerOverride ?? GetViewport().GetMousePosition();
		// No steering while the real cursor is over UI.
		if (GetViewport().GuiGetHoveredControl() != null &&
			PointerOverride == null)
			return;
		if (!GroundWalkable || GroundPosition is not { } p)
		{
			DriveCursor = 5;
			return;
		}
		var delta = mouse - Camera.UnprojectPosition(me.GlobalPosition);
		MouseDriveWalk = PlayerInput.WalkHeld;
		// Close to the creature the cursor lingers instead of pointing a direction.
		var linger = new Vector2(p.X - me.Position.X, p.Y - me.Position.Y).Length() < 2f;
		DriveCursor = MouseDriving.Cursor(delta.X, delta.Y, linger);
		MouseDriveTarget = p;
	}

	public override void _Input(InputEvent e)
	{
		// The release is caught here, before GUI and unhandled input. Ending a drive marks it
		// handled, so _UnhandledInput never treats that release as a click-to-move.
		if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false })
		{
			_leftReleased = true;
			MouseDriveTarget = null;
			if (_mouseDriving)
			{
				_pressed = _mouseDriving = false;
				MouseDriveTarget = null;
				DriveCursor = null;
				GetViewport().SetInputAsHandled();
			}
		}
	}
	#endregion

	public override void _Notification(int what)
	{
		// A release outside the window never arrives, so all press and drive state is dropped on
		// focus loss.
		if (what == NotificationWMWindowFocusOut)
		{
			_pressed = _mouseDriving = false;
			MouseDriveTarget = null;
			DriveCursor = null;
		}
	}
}
