using System.Linq;
using WelleDex.Content;

namespace WelleDex.Client.UI;

/// <summary>The closed list of actions that are not the player's own NWN abilities: simple, stateless
/// actions the server resolves. (Stance is not one of them, it toggles a mode, so the client tracks it
/// locally like combat mode.) Everything else a player can use, is data the client reads from the
/// controlled creature. Each carries a default glyph for when nothing better is to hand.
/// Shared by the Command slot type and the Menu's command list.</summary>
public static class BarCatalog
{
	/// <summary>Voice strings the associates react to, so a command gets an answer in character.
	/// Follow and stand ground are answered on the server, where they also set who acts.</summary>
	public static int AssociateVoice(string command) => command switch
	{
		"attacknearest" => 0,
		"follow" => 22,
		"standground" => 10,
		"guardme" => 9,
		"healme" => 4,
		_ => -1,
	};

	/// <summary>
	/// Ids here are the keys AbilityUser.Command switches on. The five associate ids must also
	/// appear in AssociateVoice, because an id with no case and no voice sends nothing at all.
	/// </summary>
	public static readonly (string Id, string Name, string Icon, string Desc)[] Commands =
	{
		("attack", "Attack", "attack", "Attack a creature or object"),
		("rest", "Rest", "rest", "Rest to recover hit points, spells and feat uses"),
		("examine", "Examine", "eye", "Examine a creature or object"),
		("talk", "Talk", "talk", "Talk to a creature"),
		("stance", "Combat stance", "combat", "Draw or sheathe your weapons"),
		("barter", "Barter", "party", "Barter with another player"),
		("craft", "Crafting Skills", "use", "Craft a trap, potion, scroll or wand"),
		("attacknearest", "Attack Nearest", "party", "Your associates attack the nearest enemy"),
		("follow", "Follow", "party", "Your associates follow you"),
		("standground", "Stand Your Ground", "party", "Your associates hold their ground"),
		("guardme", "Guard Me", "party", "Your associates guard you"),
		("healme", "Heal Me", "party", "Your associates heal you"),
	};

	/// <summary>
	/// An unknown id gives the default tuple, with every field null. Callers must fall back on
	/// their own values, as Look does with the slot's Arg and the "cog" glyph.
	/// </summary>
	public static (string Id, string Name, string Icon, string Desc) Command(string c)
		=> Commands.FirstOrDefault(x => x.Id == c);

	/// <summary>An emote's display name, read from the game's table, not the wire key, ("tabletaunt"
	/// reads as "Table taunt"). An unknown key shows as itself.</summary>
	public static string EmoteName(string key)
		=> Emotes.Find(key)?.Name ?? key;

	/// <summary>The drawn-forever glyph for a small set of mode toggles. They are not abilities of the
	/// game's, so they have no icon to hand, and a letter reads oddly for them.</summary>
	public static string ModeGlyph(int mode) => mode switch
	{
		0 => "search",   // seek
		1 => "stealth",
		2 => "shield",   // defend
		10 => "magic",   // dispel
		_ => "aura",     // detect
	};
}
