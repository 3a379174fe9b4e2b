using WelleDex.Aurora.Formats;
using WelleDex.Game.Objects;
using System.Globalization;
using System.Text;

namespace WelleDex.Game.Nwnx;

/// The plugin value store: per-object typed values NWNX scripts keep across
/// calls, with a persistent form written as text into the object's GFF (the
/// NWNX_POS field).
public sealed class NwnxPluginValues
{
    /// The saved text when it could not be parsed; written back untouched
    /// until a script changes the values.
    internal string? Unread;

    /// Newest first; a persistent entry a script has not rewritten survives
    /// the save as it was loaded.
    internal readonly List<(string Name, NwnxValue Value, bool Persist)> Entries = [];
}

/// The POS text: up to three counted tables (ints, floats, strings), each
/// entry a counted key, " = ", its value and ';'.
public static class NwnxPersistence
{
    /// The GFF field the text is saved in.
    public const string Field = "NWNX_POS";

    /// The object's values, loading the template's saved text on first use.
    public static NwnxPluginValues Values(GameObject o)
    {
        // The store is built and loaded once per object, then reused.
        if (o.PluginValues is { } v)
        {
            return v;
        }
        // Assigned before loading. When the text fails to parse, the store stays empty with Unread
        // set.
        o.PluginValues = v = new NwnxPluginValues();
        // An object without a template, or whose template has no text,
        // loads nothing.
        if (TemplateAccess.TemplateOf(o)?.GetString(Field, "") is { Length: > 0 } pos)
        {
            Load(v, pos);
        }
        return v;
    }

    public static NwnxValue? Get(GameObject o, string key)
    {
        foreach ((string name, NwnxValue value, _) in Values(o).Entries)
        {
            if (name == key)
            {
                return value;
            }
        }
        return null;
    }

    /// Adds or replaces the value at the top of the table.
    public static void Set(GameObject o, string key, NwnxValue value, bool persist)
    {
        NwnxPluginValues v = Values(o);
        // Removing every match keeps keys unique and puts the newest first, which is what Get
        // finds.
        v.Entries.RemoveAll(e => e.Name == key);
        v.Entries.Insert(0, (key, value, persist));
        // Any script change drops unparsed text. From then on only the entries are written.
        v.Unread = null;
    }

    public static bool Delete(GameObject o, string key)
    {
        NwnxPluginValues v = Values(o);
        // Deleting an absent key changes nothing, so unparsed text survives.
        if (v.Entries.RemoveAll(e => e.Name == key) == 0)
        {
            return false;
        }
        v.Unread = null;
        return true;
    }

    public static List<string> Keys(GameObject o) => [.. Values(o).Entries.Select(e => e.Name)];

    /// The POS text of the persistent values only; script-local ones are
    /// never saved.
    public static string Write(GameObject o)
    {
        NwnxPluginValues v = Values(o);
        // Text that could not be parsed is written back as it was read.
        if (v.Unread != null)
        {
            return v.Unread;
        }
        StringBuilder sb = new();
        // Tables go in a fixed order, and empty tables are left out. Example: a persistent int
        // "hp" of 5 writes "[INTMAP:1]<2>hp = 5;". With nothing persistent the text is empty.
        Table("INTMAP", NwnxType.Int, x => ((int)x.Value!).ToString(CultureInfo.InvariantCulture));
        Table("FLTMAP", NwnxType.Float, x => FormatFloat((float)x.Value!));
        Table("STRMAP", NwnxType.String, x =>
        {
            string s = (string)x.Value!;
            // Strings are counted, so a value may hold ';' or " = ".
            return "<" + s.Length + ">" + s;
        });
        return sb.ToString();

        void Table(string name, NwnxType type, Func<NwnxValue, string> text)
        {
            List<(string Name, NwnxValue Value, bool Persist)> rows =
                [.. v.Entries.Where(e => e.Persist && e.Value.Type == type)];
            if (rows.Count == 0)
            {
                return;
            }
            sb.Append('[').Append(name).Append(':').Append(rows.Count).Append(']');
            foreach ((string key, NwnxValue value, _) in rows)
            {
                sb.Append('<').Append(key.Length).Append('>').Append(key)
                    .Append(" = ").Append(text(value)).Append(';');
            }
        }
    }

    /// Replaces the persistent values with the ones the text holds, leaving
    /// script-local values in place. Returns false, changing nothing, when
    /// the text does not parse.
    public static bool Read(GameObject o, string text)
    {
        List<(string Name, NwnxValue Value)>? parsed = Parse(text);
        if (parsed == null)
        {
            return false;
        }
        NwnxPluginValues v = Values(o);
        // Only persistent entries are replaced. The parsed ones go on top, ahead of script-local
        // values.
        v.Entries.RemoveAll(e => e.Persist);
        v.Entries.InsertRange(0, parsed.Select(p => (p.Name, p.Value, true)));
        v.Unread = null;
        return true;
    }

    private static void Load(NwnxPluginValues v, string text)
    {
        List<(string Name, NwnxValue Value)>? parsed = Parse(text);
        if (parsed != null)
        {
            // The store is empty here, so appending and inserting come to the same thing.
            v.Entries.AddRange(parsed.Select(p => (p.Name, p.Value, true)));
        }
        else
        {
            v.Unread = text;
        }
    }

    /// Writes the POS text into a saved struct. An object no plugin touched,
    /// whose template has no such field, writes nothing, or an empty field
    /// when always is set and the struct has none.
    public static void WriteField(GameObject o, GffStruct s, bool always = false)
    {
        // Nothing loaded and no template field means there is nothing to carry over.
        if (o.PluginValues == null && TemplateAccess.TemplateOf(o)?.Has(Field) != true)
        {
            if (always && !s.Has(Field))
            {
                s.SetString(Field, "");
            }
            return;
        }
        s.SetString(Field, Write(o));
    }

    /// Loads the POS text saved with an object that has no template; text
    /// that does not parse is kept to be written back unchanged.
    public static void ReadField(GameObject o, GffStruct s)
    {
        // Objects with a template load from the template in Values instead. An empty field loads
        // nothing.
        if (TemplateAccess.TemplateOf(o) != null || s.GetString(Field, "") is not { Length: > 0 } pos)
        {
            return;
        }
        NwnxPluginValues v = Values(o);
        if (!Read(o, pos))
        {
            // Read leaves the store as it was, so the text is kept to be written back.
            v.Unread = pos;
        }
    }

    /// The pairs, or null when the text is malformed: an unknown table, a
    /// bad count, or a counted string running off the end.
    public static List<(string Name, NwnxValue Value)>? Parse(string text)
    {
        List<(string Name, NwnxValue Value)> pairs = [];
        int i = 0;
        while (i < text.Length)
        {
            // Each table must start where the last one ended. Empty text parses to no pairs.
            if (text[i] != '[') return null;
            int colon = text.IndexOf(':', i);
            // A ']' before the ':' fails the check below rather than being read as the count.
            int close = text.IndexOf(']', i);
            if (colon < 0 || close < colon || !int.TryParse(text.AsSpan(colon + 1, close - colon - 1),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out int count))
            {
                return null;
            }
            // Tables and keys may repeat. Pairs keep text order, so Get finds the first
            // occurrence.
            string type = text[(i + 1)..colon];
            if (type is not ("INTMAP" or "FLTMAP" or "STRMAP"))
            {
                return null;
            }
            i = close + 1;
            for (int n = 0; n < count; n++)
            {
                string? key = ReadCounted(text, ref i);
                if (key == null || !text.AsSpan(i).StartsWith(" = "))
                {
                    return null;
                }
                i += 3;
                NwnxValue value;
                if (type == "STRMAP")
                {
                    string? s = ReadCounted(text, ref i);
                    if (s == null)
                    {
                        return null;
                    }
                    value = NwnxValue.String(s);
                }
                else
                {
                    // A number runs to the next ';'. The position stays on it for the shared check
                    // below.
                    int semi = text.IndexOf(';', i);
                    if (semi < 0)
                    {
                        return null;
                    }
                    string scalar = text[i..semi];
                    i = semi;
                    if (type == "INTMAP" && int.TryParse(scalar, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int iv))
                    {
                        value = NwnxValue.Int(iv);
                    }
                    else if (type == "FLTMAP" && float.TryParse(scalar, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out float fv))
                    {
                        value = NwnxValue.Float(fv);
                    }
                    else
                    {
                        return null;
                    }
                }
                if (i >= text.Length || text[i] != ';')
                {
                    return null;
                }
                i++;
                pairs.Add((key, value));
            }
        }
        return pairs;
    }

    /// <c>&lt;length&gt;</c> then that many characters, advancing past both;
    /// null when malformed or running off the end.
    private static string? ReadCounted(string text, ref int at)
    {
        if (at >= text.Length || text[at] != '<')
        {
            return null;
        }
        int close = text.IndexOf('>', at);
        if (close < 0 || !int.TryParse(text.AsSpan(at + 1, close - at - 1),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out int len))
        {
            return null;
        }
        int start = close + 1;
        // Compared by subtraction so a huge length cannot overflow. A count past the end returns
        // null instead of throwing.
        if (len < 0 || len > text.Length - start)
        {
            return null;
        }
        at = start + len;
        return text.Substring(start, len);
    }

    /// Six significant digits, with a signed exponent of at least two digits.
    private static string FormatFloat(float f)
    {
        // Example: 1234567 gives "1.23457E+06", written "1.23457e+06". The sign is always written.
        string s = f.ToString("G6", CultureInfo.InvariantCulture);
        int e = s.IndexOf('E');
        if (e < 0)
        {
            return s;
        }
        return s[..e] + "e" + (s[e + 1] == '-' ? '-' : '+') + s[(e + 1)..].TrimStart('+', '-').PadLeft(2, '0');
    }
}
