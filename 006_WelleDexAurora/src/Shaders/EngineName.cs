/*
 * Immutable record pairing a name with an EngineSource and a type string, plus optional text
 * fields and an array size that defaults to zero.
 */
using System;

namespace WelleDex.Aurora.Shaders;

public sealed record EngineName(
    string Name,
    EngineSource Source,
    string Type,
    string? Default = null,
    string? Hint = null,
    string? Vertex = null,
    string? Fragment = null,
    int ArraySize = 0);
