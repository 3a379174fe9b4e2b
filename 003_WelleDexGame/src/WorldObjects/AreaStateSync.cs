using System;
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;
using WelleDex.Net;

namespace WelleDex.Game.WorldObjects;

/// <summary>
/// Resends a PC's current area's ambient state (audio bed, weather, fog, skybox, wind, custom-sun angle) when they enter it.
/// </summary>
public sealed class AreaStateSync : IWorldSystem
{
	private readonly World _world;

	public int Order => 40;

	public AreaStateSync(World world)
	{
		_world = world;
		world.ObjectAdded += o =>
		{
			// The send is deferred rather than run inline, so by the time it runs the PC may have
			// been destroyed or moved to another area. Send checks for both before doing anything.
			if (o is Creature pc && pc.IsPC && pc.Area is { } area) world.After(0, () => Send(pc, area), true);
		};
	}

	public void Step(float dt)
	{
	}

	/// <summary>
	/// Sends the area's environment, then each object's current visual state, to this PC only.
	/// </summary>
	private void Send(Creature pc, Area area)
	{
		// Nothing is sent unless the PC still exists, is still in the area that queued this, and
		// the world has an output.
		if (pc.IsDestroyed || !ReferenceEquals(pc.Area, area) || _world.Output is not { } output) return;
		var a = area.Environment;
		if (a is not null)
		{
			output.Notify("area-audio", area, SoundService.AudioData(a), pc);
			output.Notify("weather", area, WeatherSystem.Data(area, a), pc);
			output.Notify("area-fog", area, new { sun = a.SunFog, moon = a.MoonFog }, pc);
			output.Notify("area-skybox", area, new { skybox = a.SkyBox }, pc);
			output.Notify("area-wind", area, new { Direction = SoundService.Vec(a.WindDirection), Magnitude = a.WindMagnitude, Yaw = a.WindYaw, Pitch = a.WindPitch, Scripted = a.WindScripted }, pc);
			// Type 1 is the sun and 0 the moon. A direction is sent only when one has been set,
			// and Fade 0 applies it with no blend.
			if (a.SunDirectionSet) output.Notify("area-light-direction", area, new { Type = 1, Direction = SoundService.Vec(a.SunDirection), Fade = 0f }, pc);
			if (a.MoonDirectionSet) output.Notify("area-light-direction", area, new { Type = 0, Direction = SoundService.Vec(a.MoonDirection), Fade = 0f }, pc);
			// Grass is authored per area, so an area that turns it off elsewhere isn't dragged here.
			if (a.DefaultGrassDisabled) output.Notify("area-grass", area, new { defaultDisabled = true }, pc);
			// Overrides go out after the area-wide grass default.
			foreach (var g in a.GrassOverrides.Values) output.Notify("area-grass", area, g, pc);
			// What they've explored here on earlier visits.
			if (a.Explored.TryGetValue(pc.Id, out var ex))
				for (int i = 0; i < ex.Length; i++)
					if (ex[i]) output.Notify("tile-explored", area, new TileExploredNotice(area.Id, i % area.Width, i / area.Width, true), pc);
		}
		// Object state goes out even for an area with no environment.
		foreach (var o in area.Objects)
		{
			// The area's current state rides on the object — fired one-shots and spawn scripts mutate it, so a fresh client must get it too; everything of these replaces the original.
			if (o.VisualTransforms is not null)
				foreach (var (part, v) in o.VisualTransforms) output.Notify("visual-transform", o, new { Scope = part.Item2, Transform = part.Item1, v.From, Value = v.To, Lerp = v.LerpType, Duration = v.LerpDuration, v.PauseWithGame, v.Behavior, v.Repeats, Elapsed = _world.Time - v.StartTime }, pc);
			if (o.TextureReplacements is not null)
				foreach (var (original, replacement) in o.TextureReplacements) output.Notify("object-texture", o, new { old = original, @new = replacement }, pc);
			if (o.AnimationReplacements is not null)
				foreach (var (original, replacement) in o.AnimationReplacements) output.Notify("object-animation", o, new { old = original, @new = replacement }, pc);
			if (o.SellarenlUniforms is not null)
				foreach (var ((model, sellarenl), u) in o.SellarenlUniforms) output.Notify("sellarenl-uniform", o, u.Data(model, sellarenl), pc);
			// Only traps this PC currently sees are reported.
			if (o is ITrappable && TrapSystem.Shows(_world, o, pc)) output.Notify("trap-detected", o, TrapSystem.DetectedData(_world, o, pc, true), pc);
			// A hidden pin goes out disabled, with its text, until a script turns it on.
			if (o is Waypoint w && w.HasMapNote && !w.MapNoteEnabled) output.Notify("map-pin", w, new { Enabled = false, Text = w.MapNote.Resolve(_world.Resources.Talk, 0), Position = SoundService.Vec(w.Position) }, pc);
		}
	}
}
