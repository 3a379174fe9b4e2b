using WelleDex.Game.Objects;
using WelleDex.Game.Skills;

namespace WelleDex.Game.Nwnx.Plugins;

/// <summary>Port of NWNX_Reveal: reveals a hidden creature to an observer, or to the members of its party.</summary>
internal static class RevealPlugin
{
	private const string P = "Reveal";

	[NwnxFunc(P, "RevealTo")]
	private static void RevealTo(NwnxCall n)
	{
		var observer = n.PopObject<Creature>();
		var target = n.PopObject<Creature>();
		var mode = n.PopInt();
		// All arguments are popped before the null check, so a missing creature still consumes
		// them.
		if (observer is not null && target is not null)
			n.World.System<SkillSystem>().RevealTo(observer, target, mode == 1 ? 1 : 0);
	}

	[NwnxFunc(P, "SetRevealToParty")]
	private static void SetRevealToParty(NwnxCall n)
	{
		var revealer = n.PopObject<Creature>();
		var bReveal = n.PopInt() != 0;
		var mode = n.PopInt();
		if (revealer is not null)
			n.World.System<SkillSystem>().SetRevealToParty(revealer, bReveal, mode == 1 ? 1 : 0);
	}
}
