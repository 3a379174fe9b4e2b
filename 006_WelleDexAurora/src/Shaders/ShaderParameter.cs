/*
 * Describes one shader parameter as an immutable positional record with value equality.
 */
namespace WelleDex.Aurora.Shaders;

public sealed record ShaderParameter(string Name, string Type, int ArraySize, bool Engine);
