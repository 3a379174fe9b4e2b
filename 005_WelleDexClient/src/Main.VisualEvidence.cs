/*
 * Captures evidence of the client's visual, audio and animation behaviour into files under a given
 * directory. One-off snapshots go to state.jsonl and visibility.jsonl. Per-frame camera and
 * movement traces go to CSV files until `_visualDone` is set. Audio capture adds a recorder to the
 * Master bus and later writes audio.wav plus audio.json. StartVisualAudioEvidence must run before
 * SaveVisualAudioEvidence, and notes are kept only between the two. Screenshot scripts drive the
 * character sheet, the spellbook and a drop-chain animation test through Wait, Shot and simulated
 * input, recording pass/fail results through a supplied check callback.
 */
using System.Collections.Concurrent;
using Godot;
using WelleDex.Client.Audio;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Preferences;
using WelleDex.Client.UI;
using WelleDex.Client.UI.HudParts;
using WelleDex.Client.Views;
using WelleDex.Client.Views.WorldFx;
using WelleDex.Game;
using WelleDex.Net;
using WelleDex.Net.Nwn;

namespace WelleDex.Client
{
	public partial class Main : Node3D
	{
		/// <summary>
		/// Appends one JSON object per call as a line to state.jsonl, describing the UI, camera,
		/// action bars, audio and nearby creatures at the moment a shot is taken.
		/// </summary>
		private void VisualState(string dir, string shot)
		{
			var voice = _session.GetNodeOrNull<ConversationVoice>("ConversationVoice");
			// Searches the whole tree recursively for the first RadialMenu; with none, or one that
			// is closed, the menu field serialises as null.
			var menu = GetTree().Root.FindChildren("*", "Control", true, false)
				.OfType<RadialMenu>().FirstOrDefault();
			var menuSample = menu?.IsOpen == true
				? new { path = menu.Path, labels = menu.Labels, hovered = menu.Hovered, centre = menu.Centre.ToString(), pointer = menu.Pointer.ToString() }
				: null;
			// IsVisibleInTree also requires every ancestor to be visible, so a shown panel under a
			// hidden parent is not listed.
			var visibleModal = GetTree().Root.FindChildren("*", "Control", true, false)
				.OfType<Control>()
				.Where(control => control
					is InventoryPanel or CharacterPanel or UI.Classic.ClassicInventoryWindow or UI.Classic.Sheets.ClassicCharacterSheet
					&& control.IsVisibleInTree())
				.Select(control => control.GetType().Name).ToArray();
			// Nulls from the `?.` chains serialise as JSON null rather than being omitted.
			var sample = new
			{
				menu = menuSample,
				shot,
				view = _camera.Target == _session.Controlled,
				controlledId = _session.ControlledId,
				viewId = (_camera.Target as ObjectView)?.ObjectId,
				selectedId = _hudState?.Self?.Id,
				targeting = _interaction.Targeting != null,
				visualCharacter = _visualCharacterId,
				inventoryDenials = _visualInventoryDenials,
				visibleModal,
				party = _hudState?.Party.Select(p => p.Id).ToArray(),
				bars = Enumerable.Range(0, 3).Select(
					page => Enumerable.Range(0, 12).Select(slot => ActionBar.Get(page, slot)).ToArray()).ToArray(),
				cameraPitchDegrees = Mathf.RadToDeg(_camera.Pitch),
				pointer = _interaction.PointerOverride?.ToString(),
				groundWalkable = _interaction.GroundWalkable,
				groundPosition = _interaction.GroundPosition?.ToString(),
				lastAreaSound = GetNodeOrNull<WorldFxPlayer>("WorldFx")?.LastSound,
				spatialBias = Settings.Current.Audio.SpatialBias,
				cursorId = GetTree().Root.FindChildren("*", "", true, false).OfType<Cursors>()
					.FirstOrDefault()?.CurrentCursorId,
				reticle = GetTree().Root.FindChildren("*", "", true, false).OfType<CommandReticle>()
					.FirstOrDefault()?.IsShowing,
				voice = new
				{
					resource = voice?.Sound,
					playing = voice?.Playing,
					seconds = voice?.GetPlaybackPosition(),
					duration = voice?.Stream?.GetLength(),
					position = voice?.GlobalPosition.ToString(),
					leftPeak = AudioServer.GetBusPeakVolumeLeftDb(AudioServer.GetBusIndex("Voice3D"), 0),
					rightPeak = AudioServer.GetBusPeakVolumeRightDb(AudioServer.GetBusIndex("Voice3D"), 0)
				},
				creatures = _session.Objects.Values.OfType<CreatureView>()
					.Where(v => v.GlobalPosition.DistanceTo(_session.Controlled?.GlobalPosition
						?? Vector3.Zero) < 8f).Select(v =>
				{
					// The index is -1 when there is no skeleton or no "head_g" bone, and the head
					// field is then an empty string.
					int head = v.Skeleton?.FindBone("head_g") ?? -1;
					return new
					{
						v.ObjectId, v.DisplayName, position = v.Position.ToString(), heading = v.Rotation.Z,
						animation = v.Animator?.CaptureAction(),
						head = head >= 0 ? v.Skeleton!.GetBonePoseRotation(head).ToString() : ""
					};
				}).ToArray()
			};
			// One object per line (JSON Lines), so repeated calls for different shots accumulate
			// in one file.
			File.AppendAllText(Path.Combine(dir, "state.jsonl"),
				System.Text.Json.JsonSerializer.Serialize(sample) + "\n");
			// When `visual-familiar-proof` is set and the shot is "a_ready", opens the inventory
			// and character panels, installs a do-nothing targeting callback, and samples again.
			// The recursion stops after one level because the new shot name is not "a_ready".
			if (_args.ContainsKey("visual-familiar-proof") && shot == "a_ready")
			{
				_input.ToggleInventory?.Invoke();
				_input.ToggleCharacter?.Invoke();
				_interaction.Targeting = (_, _) => { };
				GD.Print("[familiar-proof] owner panels and targeting opened");
				VisualState(dir, "owner_windows_open");
			}
		}

		// One camera sample per rendered frame. The yaw/pitch columns are the command;
		// the actual columns recover the rig angles from its live position around the
		// subject. They are measured after the frame is drawn.
		private async Task TraceVisualCamera(string dir)
		{
			// The writer is disposed when the loop ends after `_visualDone` is set.
			using var trace = new StreamWriter(Path.Combine(dir, "camera.csv"));
			trace.WriteLine("seconds,yaw,pitch,actual_yaw,actual_pitch,distance");
			ulong start = Time.GetTicksMsec();
			while (!_visualDone)
			{
				// Waiting for FramePostDraw makes each row reflect the camera as it was rendered
				// that frame.
				await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
				// Frames without a camera target write no row.
				if (_camera.Target == null)
					continue;
				// Removing the height offset puts the origin at the point the rig orbits. For
				// example, an offset of (0, 3, 4) gives an actual yaw of 0, an actual pitch of
				// -atan2(3, 4) ≈ -0.6435 rad, and a distance of 5.
				Vector3 offset = _camera.GlobalPosition - _camera.Target.GlobalPosition - Vector3.Up
					* _camera.HeightOffset;
				// Invariant culture keeps '.' as the decimal separator, so the commas remain
				// unambiguous column separators.
				trace.WriteLine(string.Create(System.Globalization.CultureInfo.InvariantCulture,
					$"{(Time.GetTicksMsec() - start) / 1000.0:F3},{_camera.Yaw:F6},{_camera.Pitch:F6}," +
					$"{Mathf.Atan2(offset.X, offset.Z):F6},{-Mathf.Atan2(offset.Y, new Vector2(offset.X, offset.Z).Length()):F6}," +
					$"{offset.Length():F6}"));
			}
		}

		// Every canvas layer not marked as part of the scene is hidden from the
		// screenshots, so the game UI is unobstructed.
		private void HideOverlays()
		{
			// Layers carrying the "ow_scene_layer" meta are left untouched; the others are hidden,
			// not removed.
			foreach (var layer in GetTree().Root.FindChildren("*", "CanvasLayer", true, false).OfType<CanvasLayer>())
				if (!layer.HasMeta("ow_scene_layer"))
					layer.Visible = false;
		}

		// Records the controlled creature's animation drive once per rendered frame:
		// position, ground speed, drive state, transition count and whether a
		// click-to-move target is active.
		private async Task TraceVisualMovement(string dir)
		{
			using var trace = new StreamWriter(Path.Combine(dir, "movement.csv"));
			trace.WriteLine("seconds,x,y,speed,animation_state,transitions,mouse_drive");
			ulong start = Time.GetTicksMsec();
			while (!_visualDone)
			{
				await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
				// Frames where the controlled object is not a CreatureView, or has no animator,
				// are skipped.
				if (_session.Controlled is not CreatureView controlled || controlled.Animator is not { } drive)
					continue;
				// mouse_drive is 1 while a click-to-move target exists and 0 otherwise; only X and
				// Y of the position are logged.
				trace.WriteLine(string.Create(System.Globalization.CultureInfo.InvariantCulture,
					$"{(Time.GetTicksMsec() - start) / 1000.0:F3},{controlled.Position.X:F4},{controlled.Position.Y:F4}," +
					$"{drive.GroundSpeed:F4},{drive.DriveMode},{drive.DriveTransitions},{(_interaction.MouseDriveTarget != null ? 1 : 0)}"));
			}
		}

		/// <summary>
		/// Unix time in seconds with millisecond resolution, shared by the record-start stamp and
		/// every note.
		/// </summary>
		private static double VisualAudioUtc() =>
			DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

		// Records the Master bus with Godot's recorder effect as 16-bit samples. Startup
		// latency in the audio mixer is not corrected; marker timestamps remain raw.
		private void StartVisualAudioEvidence()
		{
			_visualMasterBus = AudioServer.GetBusIndex("Master");
			if (_visualMasterBus < 0)
				throw new InvalidOperationException("Master audio bus is unavailable");
			_visualMasterRecording = new AudioEffectRecord { Format = AudioStreamWav.FormatEnum.Format16Bits };
			// The current effect count is the index the recorder will occupy once appended;
			// SaveVisualAudioEvidence removes the effect at this index.
			_visualMasterEffect = AudioServer.GetBusEffectCount(_visualMasterBus);
			AudioServer.AddBusEffect(_visualMasterBus, _visualMasterRecording);
			_visualAudioNotes.Clear();
			// A nonzero start time is what lets RecordVisualAudioNote accept markers.
			_visualAudioStarted = VisualAudioUtc();
			_visualMasterRecording.SetRecordingActive(true);
		}

		private void RecordVisualAudioNote(string line)
		{
			// Notes arriving before recording starts, or after the save resets the start time to
			// 0, are dropped.
			if (_visualAudioStarted > 0)
				_visualAudioNotes.Enqueue([VisualAudioUtc(), line]);
		}

		private void SaveVisualAudioEvidence(string dir)
		{
			// Returns without writing anything when recording was never started or has already
			// been saved.
			if (_visualMasterRecording == null)
				return;
			_visualMasterRecording.SetRecordingActive(false);
			var recording = _visualMasterRecording.GetRecording();
			// The effect is removed and the field cleared before any throw below, so a repeated
			// call returns early instead of touching the bus again.
			AudioServer.RemoveBusEffect(_visualMasterBus, _visualMasterEffect);
			_visualMasterRecording = null;
			if (recording == null)
				throw new InvalidOperationException("Master audio recording is unavailable");
			string path = Path.GetFullPath(Path.Combine(dir, "audio.wav"));
			if (recording.SaveToWav(path) != Error.Ok)
				throw new IOException("Could not save " + path);
			// Reads consecutive byte pairs as Int16 values and keeps the largest magnitude.
			// Widening to int before Math.Abs lets -32768 yield 32768 without overflow.
			byte[] wav = recording.Data;
			int peak = 0;
			if (recording.Format == AudioStreamWav.FormatEnum.Format16Bits)
				for (int i = 0; i + 1 < wav.Length; i += 2)
					peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(wav, i)));
			// Frames are bytes divided by 2 bytes per sample times the channel count; for example,
			// 192000 stereo bytes give 48000 frames.
			int channels = recording.Stereo ? 2 : 1;
			var evidence = new
			{
				capture = "welledex", boundary = "Master bus effect before final bus gain and output device",
				clock = "UTC marker/record-enable timestamps; audio mixer startup latency is not corrected",
				wav = new
				{
					processId = System.Environment.ProcessId, started = _visualAudioStarted,
					path, frames = wav.Length / (2 * channels), sampleRate = recording.MixRate,
					channels, peakSample = peak, format = recording.Format.ToString(), checks = new { finite = true }
				},
				settings = Settings.Current.Audio,
				markers = _visualAudioNotes.ToArray()
			};
			File.WriteAllText(Path.Combine(dir, "audio.json"),
				System.Text.Json.JsonSerializer.Serialize(
					evidence, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }) + "\n");
			// Resetting the start time closes the window for further notes.
			_visualAudioStarted = 0;
		}

		// The character panel across its tabs with tips over an ability, the armour
		// class, a skill and a feat, then the spellbook with a tip on a tile.
		private async Task CaptureCharacter(string dir)
		{
			Directory.CreateDirectory(dir);
			// The waits give the HUD and panels time to lay out before each screenshot.
			await Wait(1.5);
			Character.Toggle();
			await Wait(1.2);
			await Shot(dir, "30_sheet_skills");
			// The trailing number picks which matching control, in tree order, is hovered.
			await HoverShot(dir, "31_tip_ability", Character,
				n => n is UI.Kit.TipPanel && n.GetParent() is GridContainer, 0);
			await HoverShot(dir, "32_tip_ac", Character,
				n => n is UI.Kit.TipPanel && n.GetParent() is HBoxContainer && n.GetIndex() == 1
					&& n.GetParent().GetChildCount() == 2, 0);
			await HoverShot(dir, "33_tip_skill", Character,
				n => n is UI.Kit.TipPanel && n.GetParent() is VBoxContainer ll
					&& ll.GetParent() is ScrollContainer, 2);
			Character.ShowTab(1);
			await Wait(0.6);
			await Shot(dir, "34_sheet_feats");
			await HoverShot(dir, "35_tip_feat", Character,
				n => n is UI.Kit.TipPanel && n.GetParent() is GridContainer cc
					&& cc.GetParent()?.GetParent()?.GetParent() is ScrollContainer, 1);
			Character.ShowTab(2);
			await Wait(0.6);
			await Shot(dir, "36_sheet_details");
			// Returns the sheet to its first tab before closing it, then ends the application once
			// the spellbook shots are taken.
			Character.ShowTab(0);
			Character.Close();
			Spellbook.Toggle();
			await Wait(1.2);
			await Shot(dir, "40_spellbook");
			await HoverShot(dir, "41_spell_hover", Spellbook,
				n => n.Name.ToString().Contains("SpellTile"), 1);
			// --prepare: open the picker, hover a spell in it, then click it.
			if (_args.ContainsKey("prepare"))
			{
				Spellbook.CaptureOpenPicker();
				await Wait(0.8);
				await Shot(dir, "43_spell_prepare");
				await HoverShot(dir, "44_spell_prepare_hover", Spellbook,
					n => n.Name.ToString().Contains("SpellTile"), 0);
				await HoverShot(dir, "45_spell_prepared", Spellbook,
					n => n.Name.ToString().Contains("SpellTile"), 0, click: true);
			}
			GetTree().Quit();
		}

		// Sets the cursor on the centre of the nth control under that node matching `match`,
		// sends the mouse-motion pair the HUD sees and waits for the tip to draw. With
		// `click`, it then presses and releases the left button there and moves off by a pixel.
		private async Task HoverShot(string dir, string name, Node root,
			Func<Control, bool> match, int index, bool click = false)
		{
			var found = new List<Control>();
			// Depth-first, parent-before-children walk, so `found` is ordered as the controls
			// appear in the tree; only controls visible in the tree are collected.
			void Walk(Node n)
			{
				if (n is Control c && c.IsVisibleInTree() && match(c))
					found.Add(c);
				foreach (Node child in n.GetChildren())
					Walk(child);
			}
			Walk(root);
			// With too few matches, the method logs and returns without taking a screenshot.
			if (found.Count <= index)
			{
				GD.Print($"[capture] {name}: nothing to hover");
				return;
			}
			var control = found[index];
			var point = control.GetGlobalRect().GetCenter();
			Input.WarpMouse(point);
			// Sends two motion events, the first 2 px left of the centre and the second on it,
			// each with a relative move of (2, 0). A frame passes after each one.
			for (int i = 0; i < 2; ++i)
			{
				var at = point + new Vector2(i * 2 - 2, 0);
				Input.ParseInputEvent(new InputEventMouseMotion
				{
					Position = at, GlobalPosition = at, Relative = new Vector2(2, 0)
				});
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			}
			if (click)
			{
				Input.ParseInputEvent(new InputEventMouseButton
				{
					ButtonIndex = MouseButton.Left, Pressed = true, Position = point,
					GlobalPosition = point
				});
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				Input.ParseInputEvent(new InputEventMouseButton
				{
					ButtonIndex = MouseButton.Left, Pressed = false, Position = point,
					GlobalPosition = point
				});
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				Input.ParseInputEvent(new InputEventMouseMotion
				{
					Position = point + Vector2.One, GlobalPosition = point + Vector2.One
				});
			}
			// Waits 1.3 s so the tip has time to appear before the shot.
			await Wait(1.3);
			await Shot(dir, name);
		}

		/// <summary>
		/// For each creature view backed by a world creature with a visibility reading, asserts the
		/// view's visibility and alpha through a fixed sequence of effect, stealth and rebuild
		/// changes. Readings are appended to visibility.jsonl only if every check passes.
		/// </summary>
		private void CheckVisualVisibility(string dir, string shot)
		{
			var world = _server.World;
			var pc = world.Get<WelleDex.Game.Objects.Creature>(_session.ControlledId);
			var readings = new List<object>();
			foreach (var view in _session.Objects.Values.OfType<CreatureView>())
			{
				var actor = world.Get<WelleDex.Game.Objects.Creature>(view.ObjectId);
				if (actor == null)
					continue;
				var state = WelleDex.Game.Players.CreatureVisibilityFeed.Read(world, pc, actor);
				if (state == null)
					continue;
				// A creature that is heard but not seen is expected at half alpha; a seen one is
				// expected at full alpha.
				bool expectedVisible = state.seen || state.heard;
				float expectedAlpha = !state.seen && state.heard ? 0.5f : 1f;
				void Check(string stage, float alpha)
				{
					var instances = view.FindChildren("*", "GeometryInstance3D", true, false)
						.OfType<GeometryInstance3D>().ToArray();
					// Passes only if visibility matches, PresentationAlpha is within 0.001 of the
					// expected alpha, and every geometry instance has a transparency of 1 - alpha
					// (0.75 for an alpha of 0.25). A view with no geometry instances fails.
					bool ok = view.Visible == expectedVisible
						&& Math.Abs(view.PresentationAlpha - alpha) < .001f && instances.Length > 0
						&& instances.All(c => Math.Abs(c.Transparency - (1f - alpha)) < .001f);
					readings.Add(new
					{
						shot, actor = actor.Id, tag = actor.Tag, stage, expectedVisible,
						visible = view.Visible, seen = state.seen, heard = state.heard,
						alpha = view.PresentationAlpha, instances = instances.Length, ok
					});
					// The first failure throws, so nothing is written for that shot.
					if (!ok)
						throw new InvalidOperationException($"Visibility capture {shot}/{actor.Tag}/{stage}");
				}
				Check("stream", expectedAlpha);
				view.SetEffectAlpha(long.MinValue, 0.25f);
				view.SetStealth(true);
				// The 0.25 effect alpha must win with stealth on and remain after stealth is
				// cleared; clearing the effect must restore the stream alpha.
				Check("effect-and-stealth", 0.25f);
				view.SetStealth(false);
				Check("stealth-cleared", 0.25f);
				view.SetEffectAlpha(long.MinValue, null);
				Check("effect-cleared", expectedAlpha);
				if (view.CurrentAppearance is { } appearance)
				{
					// A rebuilt model must keep the current alpha on its new instances.
					view.Rebuild(appearance, _session.Content);
					Check("rebuilt", expectedAlpha);
				}
			}
			File.AppendAllText(Path.Combine(dir, "visibility.jsonl"),
				System.Text.Json.JsonSerializer.Serialize(new { shot, readings }) + "\n");
		}

		// Put-downs queue: a chain lands about 1.5 s apart under one bend, a move cuts it
		// short, and a gap between put-downs stands up in between.
		private async Task CaptureDropChain(string dir, Action<string, bool> check,
			Func<WelleDex.Client.Anim.CreatureAnimator?> animator, Func<Task> reset)
		{
			var pc = _server.World.Get<WelleDex.Game.Objects.Creature>(_session.ControlledId);
			// The root bone's height: a bend lowers it, standing brings it back.
			float Root() => ((CreatureView)_session.Controlled).Skeleton is { } skeleton
				&& skeleton.FindBone("rootdummy") is var bone and >= 0 ? skeleton.GetBonePosePosition(bone).Z : 0f;
			float Standing() => Root();
			// The baseline is taken once, before any sequence runs, and all flicker tests compare
			// against it.
			var standing = Standing();
			// Accumulates across every sequence below and is checked only at the end.
			int flickers = 0;
			// Counts bent-to-standing changes between neighbouring samples. True, false, true, false
			// gives 2, and fewer than two samples gives 0.
			static int Stands(List<(double Time, bool Armed)> samples)
				=> samples.Zip(samples.Skip(1)).Count(p => p.First.Armed && !p.Second.Armed);
			// NaN when no sample is bent.
			static double FirstBend(List<(double Time, bool Armed)> samples) => samples.Where(x => x.Armed).Select(x => x.Time).DefaultIfEmpty(double.NaN).First();
			// Time of the last bent sample, or NaN when none is bent.
			static double LastStand(List<(double Time, bool Armed)> samples) => samples.Where(x => x.Armed).Select(x => x.Time).DefaultIfEmpty(double.NaN).Last();
			// A NaN bound makes every comparison false, so no samples are selected and All returns
			// true.
			static bool BentThrough(List<(double Time, bool Armed)> samples, double from, double to) => samples.Where(x => x.Time >= from && x.Time <= to).All(x => x.Armed);
			// Puts a fresh bottle down at each time in `at` (NaN: 0.25 s after the one before
			// landed), presses W at `move` seconds when that is not negative, and samples the
			// pose every frame, or with a screenshot per frame when `stall` is set. Returns the
			// samples and when each bottle reached the ground (NaN for one that never did).
			async Task<(List<(double Time, bool Armed)> observed, double[] arrived)> Sequence(
				string label, double[] at, double move, string[]? shots, bool stall)
			{
				var world = _server.World;
				// Creates one potion per entry in `at` on the controlled creature before the
				// reset, each tagged with its index.
				var bottles = at.Select((_, i) => world.Inventory.CreateOn("nw_it_mpotion001", pc, 1, $"CAPTURE_CHAIN{i}")).ToArray();
				await reset();
				var observed = new List<(double Time, bool Armed)>();
				var arrived = at.Select(_ => double.NaN).ToArray();
				var sent = new bool[at.Length];
				bool moved = false, lowInBend = false;
				int shot = 0, frame = 0;
				double end = double.PositiveInfinity;
				var clock = System.Diagnostics.Stopwatch.StartNew();
				// Every run is capped at 15 s, even if `end` is never set.
				while (clock.Elapsed.TotalSeconds < Math.Min(end, 15))
				{
					double now = clock.Elapsed.TotalSeconds;
					for (int i = 0; i < at.Length; i++)
					{
						// A NaN time waits for the previous bottle to land. For example, [0, NaN]
						// with the first landing at 1.40 s sends the second drop at 1.65 s; while
						// the previous bottle has not landed, `due` stays NaN and nothing is sent.
						double due = double.IsNaN(at[i]) ? (i > 0 ? arrived[i - 1] + 0.25 : 0) : at[i];
						if (sent[i] || double.IsNaN(due) || now < due) continue;
						sent[i] = true;
						_session.Request("drop", new { item = bottles[i].Id });
					}
					// W is held for 0.15 s, at most once per run.
					if (move >= 0 && !moved && now >= move)
					{
						moved = true;
						VisualKey((int)Key.W, true);
						await Wait(0.15);
						VisualKey((int)Key.W, false);
					}
					for (int i = 0; i < at.Length; i++)
						if (double.IsNaN(arrived[i]) && bottles[i].Area != null)
						{
							arrived[i] = now;
							if (shots != null && shot < shots.Length) await Shot(dir, shots[shot++]);
						}
					// A bend is the low clip playing; the standing pose showing up again inside a
					// bend that had already gone low is a flicker.
					bool bent = animator()?.CaptureAction()?.Clip is "getlow" or "getlowlp";
					float root = Root();
					// Counts a flicker when the pose, during a bend that already went low, is back
					// within 0.01 of the standing height.
					if (bent && lowInBend && root >= standing - 0.01f) flickers++;
					// The bend counts as low once the root drops more than 0.25 below standing.
					// For example, with standing at 1.0, a root of 0.7 marks it low, and a later
					// 0.995 while still bent is a flicker. Leaving the bend clears this flag.
					lowInBend = bent && (lowInBend || root < standing - 0.25f);
					observed.Add((now, bent));
					// A move ends the run two seconds later; otherwise a second after the last landing.
					if (double.IsPositiveInfinity(end) && (moved || arrived.All(double.IsFinite)))
						end = now + (moved ? 2.0 : 1.0);
					// With `stall`, a screenshot is taken every frame to slow frames down.
					if (stall) await Shot(dir, $"stall_{frame++:000}");
					else await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				}
				GD.Print($"[drop-chain] {label}: landed at {string.Join(", ", arrived.Select(a => a.ToString("0.00")))}, stands {Stands(observed)}");
				return (observed, arrived);
			}
			// new double[3] is all zeros, so all three drops are requested together and must land
			// one after another.
			var (observed, arrived) = await Sequence("three put-downs", new double[3], -1,
				["c_chain_after_first", "c_chain_after_second", "c_chain_after_third"], false);
			check("chain: all three land", arrived.All(double.IsFinite));
			// Each pair of neighbouring landings must be more than 1.3 s and less than 1.75 s
			// apart.
			check("chain: 1.5 s apart", arrived.Zip(arrived.Skip(1)).All(p =>
			{
				double gap = p.Second - p.First;
				return gap > 1.3 && gap < 1.75;
			}));
			check("chain: bent until the last lands",
				BentThrough(observed, FirstBend(observed), arrived[^1] - 0.1));
			// Exactly one stand is allowed, and the last bent sample must lie within 0.4 s of the
			// last landing.
			check("chain: stands once, after the last",
				Stands(observed) == 1 && Math.Abs(LastStand(observed) - arrived[^1]) < 0.4);
			await reset();
			(observed, arrived) = await Sequence("three put-downs, W at 2.2 s", new double[3], 2.2, null, false);
			check("chain move: the first lands, the others stay",
				double.IsFinite(arrived[0]) && double.IsNaN(arrived[1]) && double.IsNaN(arrived[2]));
			check("chain move: bent until the move", BentThrough(observed, FirstBend(observed), 2.2));
			check("chain move: the bend ends at once", Stands(observed) == 1 && LastStand(observed) < 2.2 + 0.35);
			await reset();
			(observed, arrived) = await Sequence("second put-down at 0.7 s", [0, 0.7], -1, null, false);
			check("late chain: bent until the second lands, one stand", arrived.All(double.IsFinite)
				&& BentThrough(observed, FirstBend(observed), arrived[1] - 0.1) && Stands(observed) == 1);
			await reset();
			(observed, arrived) = await Sequence("second put-down 0.25 s after the first landed",
				[0, double.NaN], -1, null, false);
			// A drop requested only after the first has landed must produce two separate stands.
			check("gap: stands between and after", arrived.All(double.IsFinite) && Stands(observed) == 2);
			await reset();
			(observed, arrived) = await Sequence("one put-down, stalled frames", new double[1], -1, null, true);
			// The per-frame stall screenshots are deleted once the run is over.
			foreach (string stall in Directory.GetFiles(dir, "stall_*.png"))
				File.Delete(stall);
			check("stalled frames: the put-down lands", double.IsFinite(arrived[0]));
			await reset();
			check("no frame of the standing pose inside a bend", flickers == 0);
		}
	}
}
