/*
 * Carries one script event's fields. Caster and Target share the same nonzero default, and
 * Location starts at Location.Invalid.
 */
using System.Numerics;
using WelleDex.Game.Objects;

namespace WelleDex.Game.Scripting;

public sealed class ScriptEvent
{
    public int Type;
    public uint Caster = 0x7F000000u;
    public uint Target = 0x7F000000u;
    public int UserDefinedNumber;
    public Location Location = Location.Invalid;
    public int SpellId;
    public bool Harmful;
    public Vector3 Position = default;
}
