using Godot;

namespace WelleDex.Client.Preferences;

/// <summary>
/// The fixed bus tree under Master: the five user categories own a listener-relative
/// (2d) bus, and the three sound categories also own a spatial (3d) one, so both
/// ride the same slider.
/// </summary>
public static class AudioBuses {
	/// <summary>
	/// Godot's built-in root bus; the other buses send to it.
	/// </summary>
	public const string Master = "Master";
	public const string Music = "Music";
	public const string Ambient = "Ambient";
	public const string Effects = "Effects";
	public const string Voice = "Voice";
	public const string Interface = "Interface";
	public const string Ambient3D = "Ambient3D";
	public const string Effects3D = "Effects3D";
	public const string Voice3D = "Voice3D";

	private static readonly string[] Children =
		[Music, Ambient, Effects, Voice, Interface, Ambient3D, Effects3D, Voice3D];

	// Adds every missing bus, sending to Master.
	public static void Ensure() {
		foreach (var bus in Children) {
			if (AudioServer.GetBusIndex(bus) >= 0) {
				continue;
			}
			// AddBus appends at the end, so the new bus is always the last index.
			AudioServer.AddBus();
			var index = AudioServer.BusCount - 1;
			AudioServer.SetBusName(index, bus);
			AudioServer.SetBusSend(index, Master);
		}
	}

	/// <summary>The user's sliders onto the buses.</summary>
	public static void Apply(AudioSettings a, bool focused) {
		// 0..1 linear, squared, times the gain; a missing bus is skipped.
		void ApplyBus(string bus, float v, float gain) {
			var index = AudioServer.GetBusIndex(bus);
			if (index < 0) {
				return;
			}

			// Near-zero sliders mute outright. The unfocused mute is applied only to Master, which
			// silences every child that sends to it.
			var mute = v <= 0.001f || (bus == Master && !focused && a.MuteWhenUnfocused);
			AudioServer.SetBusMute(index, mute);
			// -80 dB is Godot's volume floor.
			AudioServer.SetBusVolumeDb(index, mute ? -80f : Mathf.LinearToDb(v * v * gain));
		}
		// Master and Music stay 1:1; the other 2d buses take the non-spatial gain.
		foreach (var (bus, _) in AudioSettings.Buses) {
			ApplyBus(bus, a.Get(bus), bus is Master or Music ? 1f : a.SpatialGain(false));
		}

		// Each 3d bus reuses its 2d sibling's slider, with the spatial gain.
		ApplyBus(Ambient3D, a.Ambient, a.SpatialGain(true));
		ApplyBus(Effects3D, a.Effects, a.SpatialGain(true));
		ApplyBus(Voice3D, a.Voice, a.SpatialGain(true));
	}
}
