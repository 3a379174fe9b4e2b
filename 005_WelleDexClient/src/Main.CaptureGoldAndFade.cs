/*
 * Runs two scripted capture routines against the live client and writes their results into a given
 * directory. The gold routine sets 198 gold, drops it through whichever inventory UI is active,
 * cancels one carry with escape and places a second on terrain, recording named pass/fail checks
 * and screenshots. The fade routine writes camera and faded-tile text, a downsampled tile-identity
 * image, and screenshots with fading forced off and fully on.
 */
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Views;
using WelleDex.Game.Objects;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Vector3 = System.Numerics.Vector3;

namespace WelleDex.Client;

public partial class Main : Node3D
{
	private async Task CaptureGoldPlacement(
		string dir
	)
	{
		var checks=new List<object>();
		var succeeded=false;

		// Each check only records a name and result; a failed check does not stop the sequence.
		void expect(string name,bool passed)=>checks.Add(
			new{name,passed}
		);

		try
		{
			await Wait(3);

			var world=_server.World;
			var player=world.Get<Creature>(_session.ControlledId);

			// A known amount makes later checks exact: 198 must hold until the drop completes,
			// then become 0 with a pile of 198.
			player.Gold=198;
			_input.ToggleInventory?.Invoke();
			await Wait(1);

			var classic=WelleDex.Client.UI.Classic.ClassicInventory.Current;
			// The classic UI exposes the button by name; otherwise it is found by tooltip, and
			// First throws if none matches, ending the run through the catch.
			var goldButton=classic is null
				?Descendants<Godot.Control>(Inventory).First(
					value=>value.TooltipText=="Drop gold"
				)
				:classic.Inventory.Panel.Get<WelleDex.Client.UI.Classic.GuiButton>("GoldButton");
			// The screen point differs per UI so it lies outside the open inventory; Value throws
			// if no ground is picked there.
			var terrain=classic is null
				?new Godot.Vector2(150,300)
				:new Godot.Vector2(1050,370);
			var point=_interaction.PickGround(terrain)!.Value;

			// Used by both the cancel and placement passes: confirms the full amount through
			// either UI's dialog, checks gold follows the pointer unspent, then drags toward the
			// terrain point.
			async Task ConfirmGoldDrop()
			{
				Click(goldButton,Godot.MouseButton.Left,false);
				await Wait(.2);
				if (classic!=null)
				{
					Click(classic.Split.Panel.Get<WelleDex.Client.UI.Classic.GuiButton>("AllButton"),Godot.MouseButton.Left,false);
					await Wait(.1);
					Click(classic.Split.Panel.Get<WelleDex.Client.UI.Classic.GuiButton>("OkButton"),Godot.MouseButton.Left,false);
				}
				else
				{
					var overlay=Descendants<WelleDex.Client.UI.Kit.ConfirmOverlay>(Inventory).Single();
					Click(Descendants<Godot.Button>(overlay).First(b=>b.Text=="Drop"),Godot.MouseButton.Left,false);
				}
				await Wait(.2);
				expect("confirmed gold follows pointer without spending",
					GetViewport().GuiIsDragging()&&player.Gold==198);
				await MovePushed(Center(goldButton),terrain,false,3);
			}

			expect(
				"terrain point outside inventory and beyond reach",
				Vector3.Distance(point,player.Position)>2
			);

			await Shot(dir,"a_ready");
			await ConfirmGoldDrop();
			// Press and release of key 27, which the next check treats as escape.
			VisualKey(27,true);
			VisualKey(27,false);
			await Wait(.2);
			expect(
				"escape cancels carry without action or spending",
				!GetViewport().GuiIsDragging()
				&&player.Gold==198
				&&!player.Actions.OfType<
					WelleDex.Game.Inventory.DropGoldAction
				>().Any()
			);
			await Shot(dir,"a_cancelled");

			await ConfirmGoldDrop();
			await Shot(dir,"b_carrying");
			Button(terrain,Godot.MouseButton.Left,true);
			await Wait(.05);
			Button(terrain,Godot.MouseButton.Left,false);
			await Wait(.2);

			var action=player.Actions
				.OfType<WelleDex.Game.Inventory.DropGoldAction>()
				.FirstOrDefault();

			expect(
				"terrain release queues selected point",
				action?.Destination is{} destination
				&&Vector3.Distance(destination.Position,point)<.02f
			);
			expect(
				"approach runs without spending",
				player.Gold==198
				&&!player.WalkRequested
			);
			await Shot(dir,"b_approaching");

			await Wait(5);

			// SingleOrDefault throws if two matching items exist, so this assumes only the drop
			// created one.
			var pile=player.Area.Objects.OfType<Item>().SingleOrDefault(
				value=>value.BaseItem==76
			);

			expect(
				"completed drop spends exact amount",
				player.Gold==0
				&&pile?.StackSize==198
			);
			expect(
				"pile uses native zero facing",
				pile?.FacingDegrees==0
			);
			expect(
				"pile stays at selected terrain point",
				pile is not null
				&&Vector3.Distance(pile.Position,point)<.02f
			);
			expect(
				"player stops one metre from pile",
				Math.Abs(
					Vector3.Distance(player.Position,point)-1
				)<.02f
			);
			expect(
				"open inventory gold updates",
				(classic?.Data.Gold??Inventory.Gold)==0
			);

			await Shot(dir,"c_finished");
			// Set only when every step ran without throwing; failed checks alone still give exit
			// code 0.
			succeeded=true;
			GD.Print("VISUAL|done");
		}
		catch (Exception exception)
		{
			GD.PrintErr(exception);
		}
		finally
		{
			// Runs even after an exception, so the JSON holds every check recorded so far.
			File.WriteAllText(
				Path.Combine(dir,"gold-placement.json"),
				JsonSerializer.Serialize(
					checks,
					new JsonSerializerOptions{WriteIndented=true}
				)
			);
			GetTree().Quit(succeeded?0:1);
		}
	}

	private async Task FadeShots(
		string dir,
		string name
	)
	{
		var camera=GetViewport().GetCamera3D();
		var area=_session.Area;
		var space=camera?.GetWorld3D()?.DirectSpaceState;

		// Without camera, physics space or area, nothing is written.
		if (camera is null||space is null||area is null)
			return;

		var culture=CultureInfo.InvariantCulture;
		var feet=(camera as OrbitCamera)?.Target?.GlobalPosition??Godot.Vector3.Zero;
		var report=new StringBuilder();
		var cameraLocal=area.ToLocal(camera.GlobalPosition);
		var feetLocal=area.ToLocal(feet);

		report.AppendLine(string.Create(
			culture,
			$"camera {cameraLocal.X:F3} {cameraLocal.Y:F3} {cameraLocal.Z:F3} feet {feetLocal.X:F3} {feetLocal.Y:F3} {feetLocal.Z:F3} width {area.Info.Width} height {area.Info.Height}"
		));

		var fades=area.TileFadeAmounts;

		// Indices are row-major: with width 10, index 23 is reported as tile 3 2.
		for (var i=0;i<fades.Count;i++)
		{
			if (fades[i]>0)
				report.AppendLine(string.Create(
					culture,
					$"faded {i%area.Info.Width} {i/area.Info.Width} {fades[i]:F2}"
				));
		}

		File.WriteAllText(Path.Combine(dir,name+".fade.txt"),report.ToString());

		var size=GetViewport().GetVisibleRect().Size;
		// One sample per 4x4 block at its centre: a 1280x720 viewport gives a 320x180 image whose
		// pixel (0,0) samples (2,2).
		var width=(int)size.X/4;
		var height=(int)size.Y/4;
		var image=Image.CreateEmpty(width,height,false,Image.Format.Rgb8);

		for (var row=0;row<height;row++)
		{
			for (var column=0;column<width;column++)
			{
				var pixel=new Godot.Vector2(column*4+2,row*4+2);
				var origin=camera.ProjectRayOrigin(pixel);
				var end=origin+camera.ProjectRayNormal(pixel)*200f;
				var query=PhysicsRayQueryParameters3D.Create(origin,end,1048576u,null);

				query.HitBackFaces=true;

				var hit=space.IntersectRay(query);

				if (hit.Count==0)
					continue;

				// If this second mask hits more than 0.05 nearer than the first hit, the pixel
				// stays unset.
				var blockerQuery=PhysicsRayQueryParameters3D.Create(origin,end,524288u,null);

				blockerQuery.HitBackFaces=true;

				var blocker=space.IntersectRay(blockerQuery);
				var distance=origin.DistanceTo(hit["position"].AsVector3());

				if (blocker.Count>0
					&&origin.DistanceTo(blocker["position"].AsVector3())<distance-0.05f)
					continue;

				var tile=area.FadeTileOf(hit["collider"].AsGodotObject());

				// Red holds tile+1 so zero means no tile; green and blue hold column and row, so
				// tile 23 at width 10 gives (24,3,2).
				if (tile>=0)
					image.SetPixel(
						column,
						row,
						Color.Color8(
							(byte)(tile+1),
							(byte)(tile%area.Info.Width),
							(byte)(tile/area.Info.Width),
							255
						)
					);
			}
		}

		image.SavePng(Path.Combine(dir,name+".fadeid.png"));

		foreach (var (amount,suffix) in new[]{(0f,".nofade"),(1f,".allfade")})
		{
			AreaView.FadeOverride=amount;

			// Three frames pass before each shot so the view can apply the override.
			for (var i=0;i<3;i++)
				await ToSignal(GetTree(),SceneTree.SignalName.ProcessFrame);

			await Shot(dir,name+suffix);
		}

		// Reset so the override does not outlast these captures.
		AreaView.FadeOverride=null;
	}
}
