/*
 * Lets a settings object be changed inline and returned for chaining.
 */
using WelleDex.Client.Preferences;

namespace WelleDex.Client;

internal static class SettingsExtensions
{
	public static GameSettings Also(
		this GameSettings settings,
		Action<GameSettings> change
	)
	{
		change(settings);
		return settings;
	}
}
