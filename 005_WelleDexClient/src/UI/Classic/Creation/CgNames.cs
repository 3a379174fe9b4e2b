/*
 * Generates random names from Ltr tables read from a ClientContent's resources. Table parses each
 * resref once per content object and caches the result, a null included, in a weak table keyed by
 * that content. Random draws one name from a single table, and Character builds a first and last
 * name by falling through several tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using WelleDex.Client.Views;

namespace WelleDex.Client.UI.Classic.Creation;

public static class CgNames
{
    /// <summary>
    /// Keys are held weakly, so a cached dictionary does not keep its ClientContent alive.
    /// </summary>
    private static readonly ConditionalWeakTable<ClientContent, Dictionary<string, Ltr>>
        Cache = new();

    private static Ltr Table(ClientContent content, string resref)
    {
        var parsed = Cache.GetValue(content, _ => new Dictionary<string, Ltr>(StringComparer.OrdinalIgnoreCase));
        if (parsed.TryGetValue(resref, out var found)) return found;
        Ltr table = null;
        var raw = content.Resources.Read(resref, ResType.Ltr);
        if (raw != null)
        {
            try { table = Ltr.Parse(raw); }
            catch (System.IO.InvalidDataException) { }
        }
        // A null result is cached as well, so a missing or unparseable table is not read again.
        // Lookups ignore case, so "Human" and "human" share one entry.
        return parsed[resref] = table;
    }

    /// <summary>
    /// A missing or invalid table yields "" rather than null.
    /// </summary>
    public static string Random(ClientContent content, string table)
        => Table(content, table)?.Generate(System.Random.Shared, 3, 12) ?? "";

    // Tries the given tables in random order with a gender ("m"/"f") or last-name ("l")
    // suffix, then the human table; the first non-empty name wins.
    public static (string First, string Last) Character(ClientContent content,
        IReadOnlyList<string> tables, int gender)
    {
        if (tables.Count == 0) tables = ["human"];
        // Gender 1 selects the "f" tables and any other value selects "m".
        string First() => gen(gender == 1 ? "f" : "m");
        string Last() => gen("l");
        return (First(), Last());
        string gen(string suffix)
        {
            // The list is reshuffled on each call, so the first and last names can come from
            // different tables. With ["elf","dwarf"] and gender 1, the order is "elff" and
            // "dwarff" in random order, then "humanf".
            foreach (string t in tables.OrderBy(_ => System.Random.Shared.Next()).Select(t => t + suffix)
                         .Append("human" + suffix))
            {
                string s = Random(content, t);
                if (s is { Length: > 0 }) return s;
            }
            return "";
        }
    }
}
