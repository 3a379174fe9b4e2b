/*
 * Parses INI text into case-insensitive section and key dictionaries, then answers typed lookups
 * with fallbacks.
 */
using System.Globalization;
using System.Text;

namespace WelleDex.Aurora.Formats;

/// <summary>A tolerant INI reader: lines before any section and unparsable pairs are skipped,
/// never an exception. Section and key lookups ignore case.</summary>
public sealed class Ini
{
    private readonly Dictionary<string, Dictionary<string, string>> _sections =
        new(StringComparer.OrdinalIgnoreCase);

    public static Ini Parse(byte[] buf)
    {
        var ini = new Ini();
        Dictionary<string, string>? section = null;
        // Carriage returns are dropped, so LF and CRLF files split into the same lines.
        foreach (var raw in Bin.Text.GetString(buf).Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == ';') continue;   // ';' starts a comment line
            // A repeated section header replaces the earlier section's keys rather than merging
            // them.
            if (line[0] == '[' && line[^1] == ']')
                ini._sections[line[1..^1].Trim()] = section = new(StringComparer.OrdinalIgnoreCase);
            else
            {
                // Only the first '=' splits the line, so "a=b=c" stores key a with value b=c. The
                // eq > 0 test skips lines with no key, a repeated key keeps the last value, and an
                // inline ';' stays part of the value.
                int eq = line.IndexOf('=');
                if (eq > 0 && section is not null)
                    section[line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }
        return ini;
    }

    public bool HasSection(string section) => _sections.ContainsKey(section);
    public string Get(string section, string key, string fallback = "") =>
        _sections.TryGetValue(section, out var s) && s.TryGetValue(key, out var v) ? v : fallback;
    /// <summary>
    /// Parsed with the current culture, unlike GetFloat, which uses the invariant culture.
    /// </summary>
    public int GetInt(string section, string key, int fallback = 0) =>
        int.TryParse(Get(section, key), out var v) ? v : fallback;
    public float GetFloat(string section, string key, float fallback = 0) =>
        float.TryParse(Get(section, key), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;
    /// <summary>
    /// A missing section gives a new empty dictionary whose keys are case-sensitive.
    /// </summary>
    public IReadOnlyDictionary<string, string> Section(string section) =>
        _sections.TryGetValue(section, out var s) ? s : new Dictionary<string, string>();
}
