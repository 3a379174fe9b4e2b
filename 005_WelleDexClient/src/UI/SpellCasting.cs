using System.Collections.Generic;
using System.Numerics;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Views;
using WelleDex.Net;
using WelleDex.Net.Nwn;

namespace WelleDex.Client.UI;

/// <summary>
/// One row of the spellbook: the spell id with its name, icon, targeting mode and whether it is hostile.
/// </summary>
public sealed record SpellInfo(int Spell, string Name, string Icon, int TargetType, bool Hostile);

/// <summary>
/// Casts a spell at the targeting mode the native spell table assigns it: self-cast needs no
/// target, object and location spells put the client into a targeting mode.
/// </summary>
public sealed class SpellCasting
{
    /// <summary>Every spell the character knows, indexed by spell id (spells.2da).</summary>
    public readonly Dictionary<int, SpellInfo> Info = new();

    public required ClientSession Session;
    public required Interaction Interaction;

    /// <summary>
    /// Casts spell. cls and meta are passed to the server unchanged.
    /// </summary>
    public void Cast(int spell, int cls = -1, int meta = 255)
    {
        // A spell missing from Info leaves info null and is cast at once without a target.
        SpellInfo info = null;
        Info.TryGetValue(spell, out info);

        // Types 0 and 1 need no target; every other type waits for a pick.
        if (info == null || info.TargetType is 0 or 1)
        {
            Session.Request("cast-spell", new { spell, @class = cls, meta }); return;
        }

        // Object and location spells have to be pointed at. Location travels as three floats.
        Interaction.Targeting = (target, ground) =>
        {
            // Cleared first so one pick casts once; casting again needs another Cast.
            Interaction.Targeting = null;

            // A picked object wins; a ground point is sent only when bit 4 is set, otherwise the
            // pick sends nothing.
            if (target != null)
            {
                Session.Request("cast-spell", new { spell, @class = cls, meta, target = target.ObjectId });
            }
            else if (ground is Vector3 position && (info.TargetType & 4) != 0)
            {
                Session.Request("cast-spell", new { spell, @class = cls, meta, pos = new float[] { position.X, position.Y, position.Z } });
            }
        };
        // Bit 8 adds item targeting beside the object and ground handler.
        if ((info.TargetType & 8) != 0)
        {
            Interaction.ItemTargeting = item => Session.Request("cast-spell", new { spell, @class = cls, meta, target = item });
        }
    }
}
