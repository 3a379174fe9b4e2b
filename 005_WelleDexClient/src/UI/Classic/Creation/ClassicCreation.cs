using System;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Game;
using WelleDex.Content;

namespace WelleDex.Client.UI.Classic.Creation;
using WelleDex.Client.UI.CharGen;

/// <summary>Hooks the classic character creation and level-up overlays into the
/// client, choosing the interface at the point of use.</summary>
public static class ClassicCreation
{
	public static ClassicCharGen CharGen { get; private set; }
	public static ClassicLevelUp LevelUp { get; private set; }

	/// <summary>Build the overlays, add them to the HUD and route new-character
	/// requests to the interface the player chose.</summary>
	public static void Wire(Hud hud, ClientSession session, CharacterSelectPanel select,
		CharGenWindow modern, bool singlePlayer)
	{
		CharGen = ClassicCharGen.Create(session);
		hud.AddChild(CharGen);
		CharGen.Cancelled = () =>
		{
			// Return to character select only when no character is controlled yet.
			if (session.ControlledId == 0) select.Reopen();
		};

		LevelUp = ClassicLevelUp.Create(session, singlePlayer);
		hud.AddChild(LevelUp);

		select.NewCharacterRequested = () =>
		{
			// The classic screen needs the session content, so it falls back to the modern window
			// until content is loaded.
			if (Settings.Current.Interface.Classic && session.Content != null) CharGen.Open();
			else modern.Open();
		};
	}

	/// <summary>Open level-up in the interface the player chose.</summary>
	public static void OpenLevelUp(Action modern)
	{
		// LevelUp is null before Wire runs and may have been freed since. Either way the modern
		// screen opens instead.
		if (Settings.Current.Interface.Classic && LevelUp != null && GodotObject.IsInstanceValid(LevelUp)) LevelUp.Open();
		else modern();
	}
}
