using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Views;
using WelleDex.Net;

namespace WelleDex.Client.UI;

/// <summary>
/// Development capture for the abilities work. Drives the UI live - radial, action bar, window - and hands each step to the shot
/// callback as a separate file so a layout reader can compare them.
/// </summary>
public static class AbilitiesCapture
{
	/// <summary>A left-button drag: an absolute move, a press, ten motion samples towards the end point, then the release.</summary>
	private static async Task MouseDrag(Node n, Vector2 from, Vector2 to)
	{
		var tree = n.GetTree();

		var move = new InputEventMouseMotion { Position = from, GlobalPosition = from };
		Input.ParseInputEvent(move);
		await n.ToSignal(tree, SceneTree.SignalName.ProcessFrame);

		var press = new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = from, GlobalPosition = from, ButtonMask = MouseButtonMask.Left };
		Input.ParseInputEvent(press);
		await n.ToSignal(tree, SceneTree.SignalName.ProcessFrame);

		var steps = 10;
		for(int i = 1; i <= steps; i++)                        // across several samples, so the bar sees motion between press and release
		{
			var point = from.Lerp(to, i / (float)steps);
			// Relative is one sample's share of the drag: a 300-pixel drag gives ten 30-pixel
			// steps.
			var motion = new InputEventMouseMotion { Position = point, GlobalPosition = point, Relative = (to - from) / steps, ButtonMask = MouseButtonMask.Left };
			Input.ParseInputEvent(motion);
			await n.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
		}

		// No button mask here, since the left button is no longer held.
		var release = new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = to, GlobalPosition = to };
		Input.ParseInputEvent(release);
		await n.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
		// Two frames after the release, so the drop has run before the caller reads the bar again.
		await n.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
	}

	public static async Task Run(string dir, ClientSession session, OrbitCamera camera, ActionBar bar,
		Func<string, string, Task> shot, Func<double, Task> wait, Action quit)
	{
		Directory.CreateDirectory(dir);
		var main = bar.GetParent();
		while(main is not CanvasLayer && main.GetParent() is not null) main = main.GetParent();

		var radial = main.GetChildren().OfType<RadialMenu>().First();
		var panel = main.GetChildren().OfType<AbilitiesPanel>().First();

		camera.Distance = 7f;
		await wait(3);   // depends on a real machine's speed; reliability rises with it and falls on a slow one

		bar.Book.Refresh(0);
		session.Request("spellbook", null);
		await wait(1);
		GD.Print($"[capture] {bar.Book.Feats.Count} feats, {bar.Book.Modes.Count} modes, {bar.Book.Skills.Count} skills, "
			+ $"{bar.Book.Items.Count} usable items, {bar.Book.Spells.Count} spells in {string.Join(", ", bar.Book.ClassNames.Values)}");

		// Clear any saved bar so the fill below is what's shown, not a previous run.
		for(int i = 0; i < 12; i++) bar.Set(0, i, null);
		bar.SetBasePage(0);
		bar.AutoFill();
		await wait(0.6);
		await shot(dir, "50_actionbar");

		bar.User.ToggleMode(0);       // turn power attack on first so a later slot is an active mode in the PA colour
		await wait(0.8);
		// -1 when no slot matches; Id above 1 skips modes 0 and 1.
		var active = Enumerable.Range(0, 12).FirstOrDefault(i => bar.Get(0, i) is { Kind: "mode", Id: > 1 }, -1);
		if(active >= 0) bar.UseSlot(0, active);          // show point blank ON - a coloured button
		await wait(0.3);
		await shot(dir, "51_actionbar_mode");

		// Undo the power attack toggled on earlier.
		session.Request("action-mode", new { mode = 0, on = false });

		// Radial over self, each section.
		var me = session.Controlled!;
		// Screen point 1.1 units above the body's origin, where the ring opens.
		var at = camera.UnprojectPosition(me.GlobalPosition + Vector3.Up * 1.1f);

		radial.Open(me, at);
		await wait(0.8);
		radial.CaptureHover(2);
		await wait(0.3);
		await shot(dir, "52_radial_self");

		// Each section reopens the ring from the top; a label Choose does not find gives no shot.
		foreach(var (label, name) in new[] { ("Cast Spell", "53b_radial_spells"), ("Special Attacks", "53_radial_combat"),
			("Special Abilities", "54_radial_abilities"), ("Issue Command", "55_radial_commands"),
			("Emotes", "56_radial_emotes") })
		{
			radial.Open(me, at);
			await wait(0.4);
			if(radial.Choose(label))
			{
				await wait(0.4);
				radial.CaptureHover(0);    // the first petal of whatever this section holds
				await wait(0.2);
				await shot(dir, name);
			}
		}
		radial.Close();

		// Same ring over the nearest creature and over a usable object, so their sections can be compared.
		// Never the local body, nor anything hidden or behind the camera.
		var others = session.Objects.Values.Where(v => v.ObjectId != session.ControlledId && v.Visible && !camera.IsPositionBehind(v.GlobalPosition)).OrderBy(v => v.GlobalPosition.DistanceTo(me.GlobalPosition)).ToList();

		var npc = others.FirstOrDefault(v => v.Kind == ObjectKind.Creature);
		if(npc is not null)
		{
			camera.Target = npc;
			await wait(0.8);
			radial.Open(npc, camera.UnprojectPosition(npc.GlobalPosition + Vector3.Up * 1.1f));
			await wait(0.8);
			radial.CaptureHover(1);
			await wait(0.2);
			await shot(dir, "57_radial_creature");
			if(radial.Choose("Skills"))
			{
				await wait(0.4);
				await shot(dir, "58_radial_creature_skills");
			}
			radial.Open(npc, camera.UnprojectPosition(npc.GlobalPosition + Vector3.Up * 1.1f));
			await wait(0.3);
			if(radial.Choose("DM tools"))
			{
				await wait(0.4);
				radial.CaptureHover(3);
				await shot(dir, "58b_radial_dm");
			}
			radial.Close();
			camera.Target = me;
		}

		// A placeable or door that can be used.
		var thing = others.FirstOrDefault(v => v.Kind is ObjectKind.Placeable or ObjectKind.Door && ((uint)v.Flags & 128) != 0);
		if(thing is not null)
		{
			camera.Target = thing;
			await wait(0.8);
			radial.Open(thing, camera.UnprojectPosition(thing.GlobalPosition + Vector3.Up * 0.6f));
			await wait(0.8);
			await shot(dir, "59_radial_object");
			radial.Close();
			camera.Target = me;
		}

		await wait(0.6);
		panel.Toggle();
		await wait(1);
		await shot(dir, "60_abilities_window");
		panel.Close();

		// Holding Shift shows the bar's second page.
		var shift = new InputEventKey { Keycode = Key.Shift, PhysicalKeycode = Key.Shift, Pressed = true };
		Input.ParseInputEvent(shift);
		await wait(0.3);
		await shot(dir, "61_actionbar_page2");
		Input.ParseInputEvent(new InputEventKey { Keycode = Key.Shift, PhysicalKeycode = Key.Shift, Pressed = false });

		// A potion first, because dragging the action bar scrolls it and the slot would move on us.
		var potion = Enumerable.Range(0, 12).FirstOrDefault(i => bar.Get(0, i) is { Kind: "item" }, -1);
		if(potion >= 0)
		{
			// Read before using, and again after the wait, so the log shows the uses count change.
			var before = bar.User.Look(bar.Get(0, potion)!).Uses;
			bar.UseSlot(0, potion);
			await wait(4);
			GD.Print($"[capture] potion uses {before} -> {bar.User.Look(bar.Get(0, potion)!).Uses}");
			await shot(dir, "63_after_potion");
		}

		// Drag a slot somewhere else and check the contents move with it.
		var views = bar.SlotViews;
		// Indices 0, 1 and 8 are read below, so all twelve views must exist.
		if(views.Count == 12)
		{
			GD.Print($"[capture] before drag: {string.Join(",", Enumerable.Range(0, 12).Select(i => bar.Get(0, i)?.Kind ?? "-"))}");
			var from = views[0].GetGlobalRect().GetCenter();
			var to = views[8].GetGlobalRect().GetCenter();
			await MouseDrag(bar, from, to);
			// Then one off the bar.
			await MouseDrag(bar, views[1].GetGlobalRect().GetCenter(), views[1].GetGlobalRect().GetCenter() + new Vector2(0, -300));
			await wait(0.3);
			GD.Print($"[capture] after drag:  {string.Join(",", Enumerable.Range(0, 12).Select(i => bar.Get(0, i)?.Kind ?? "-"))}");
			await shot(dir, "64_after_drag");
		}

		// Targeting cursor: drive the actual path a mouse click takes with the attack action.
		bar.User.Use(new BarSlot { Kind = "command", Arg = "attack" });
		await wait(0.4);
		await shot(dir, "62_targeting");

		quit();
	}
}
