/*
 * Runs an automated check of the radial item menu by feeding synthetic mouse and key events to the
 * live client. For the sword and the armor in turn, it right-clicks the item and checks the menu
 * target, icon layers and art canvas size. It then opens Cast Spell and closes the menu with
 * Escape, taking screenshots along the way. Each passing check is recorded by name. The first
 * failure throws, saves a failure screenshot and trace, and quits with code 2, while a full pass
 * writes result.json and quits with 0.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.Classic;
using Godot;

namespace WelleDex.Client.UI;

/// <summary>Item-delivery probe: the spawned sword and armor are right-clicked to open the radial item menu.
/// Checks that the item art resolves at its native inventory size, that the Cast Spell submenu replaces the
/// root center and that Escape closes the menu. Screenshots and a result file go to the given directory.</summary>
public static class ItemCenterCapture
{
	public static async Task Run(string directory, ClientSession session, Camera3D camera,
		Interaction interaction, RadialMenu radial, Func<string, string, Task> shot, Func<double, Task> wait,
		Action<int> quit)
	{
		Directory.CreateDirectory(directory);
		var checks = new List<string>();
		try
		{
			// The pointer is parked at the origin while the scene settles for four seconds before
			// the first click.
			interaction.PointerOverride = Vector2.Zero;
			await wait(4.0);
			foreach (string name in new[] { "Sword", "Armor" })
			{
				// Single throws unless exactly one object has this display name, so a missing or
				// duplicated spawn fails the run.
				var target = session.Objects.Values.Single(o => o.DisplayName == "Center " + name);
				// Aims just above the object's origin, projected into screen coordinates.
				await Click(MouseButton.Right, camera.UnprojectPosition(target.GlobalPosition + Vector3.Up * 0.1f));
				Ok(radial.IsOpen && radial.Target == target, $"{name} actual item right-click");
				string[] actualIcons = radial.TargetItemIcons;
				Ok(actualIcons.Length > 0 && actualIcons.All(icon => session.Content.Textures.Get(icon) != null),
					$"{name} all authoritative art resolves");
				if (name == "Sword")
					Ok(actualIcons.SequenceEqual(["iwswls_b_061", "iwswls_m_011", "iwswls_t_011"]),
						"native composite weapon identity");
				else
					Ok(actualIcons.All(icon => icon.StartsWith("iconplt:", StringComparison.Ordinal)),
						"armor retains item palette layers");
				var art = radial.TargetItemArt;
				// The expected canvas is 32×128 for the sword and 64×96 for the armor.
				Ok(ClassicItemArt.IconSize(ClassicAssets.For(session.Content), art)
						== (name == "Sword" ? new Vector2(32, 128) : new Vector2(64, 96)),
					$"{name} native unpadded inventory canvas");
				await shot(directory, name.ToLowerInvariant() + "_root");
				// If no Cast Spell wedge exists, WedgePoint yields null and reading Value throws,
				// failing the run.
				await Click(MouseButton.Left, radial.WedgePoint("Cast Spell")!.Value);
				// A path longer than one entry means the menu has descended into the submenu.
				Ok(radial.Path.Count > 1 && radial.ParentEntry != null, $"{name} submenu replaces root center");
				await shot(directory, name.ToLowerInvariant() + "_submenu");
				Escape();
				await wait(0.3);
				Ok(!radial.IsOpen, $"{name} escape closes item context");
			}
			File.WriteAllText(Path.Combine(directory, "result.json"), JsonSerializer.Serialize(new { checks },
				new JsonSerializerOptions { WriteIndented = true }));
			GD.Print($"[item-center] {checks.Count} checks passed");
			quit(0);
		}
		catch (Exception e)
		{
			await shot(directory, "failed");
			File.WriteAllText(Path.Combine(directory, "failure.txt"), e.ToString());
			GD.PrintErr("[item-center] " + e);
			quit(2);
		}

		async Task Click(MouseButton button, Vector2 point)
		{
			interaction.PointerOverride = point;
			// A motion event comes before the press so the point is hovered first. The short waits
			// between events give frames to process each one, and the final half second lets the
			// menu react before checks read it.
			var motion = new InputEventMouseMotion { Position = point, GlobalPosition = point };
			Input.ParseInputEvent(motion);
			await wait(0.05);
			var down = new InputEventMouseButton { ButtonIndex = button, Pressed = true, Position = point, GlobalPosition = point };
			var up = new InputEventMouseButton { ButtonIndex = button, Pressed = false, Position = point, GlobalPosition = point };
			Input.ParseInputEvent(down);
			await wait(0.05);
			Input.ParseInputEvent(up);
			await wait(0.5);
		}
		void Ok(bool condition, string name)
		{
			// A failed check ends the run, and its name becomes the exception message written to
			// failure.txt.
			if (!condition) throw new InvalidOperationException(name);
			checks.Add(name);
		}
	}

	/// <summary>
	/// Sends an Escape press followed by its release through the engine's input pipeline.
	/// </summary>
	internal static void Escape()
	{
		var key = new InputEventKey { Keycode = Key.Escape, Pressed = true };
		Input.ParseInputEvent(key);
		Input.ParseInputEvent(new InputEventKey { Keycode = Key.Escape, Pressed = false });
	}
}
