using System;

namespace WelleDex.Client.UI.FrontEnd;

/// <summary>One saved game as listed in the front end.</summary>
public sealed record SaveEntry(
    string Folder,
    string Name,
    string Kind,
    DateTime SavedAt,
    string Area,
    string Player,
    double Played,
    string Module,
    bool HasScreen,
    string ModulePath = "");
