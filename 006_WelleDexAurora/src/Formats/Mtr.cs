/*
 * Turns .mtr text into a SellarenlData one line at a time. Text after // is cut, = and tabs become
 * spaces, and the first token, lower-cased, selects the field that the second token fills.
 * Parameter lines and the texture0 to texture5 slots have their own handling. Any other line is
 * kept, already cleaned, in Unknown. The byte overload decodes with Text.Windows1252 and then
 * hands the text to the string overload.
 */
using System.Globalization;
using System.Text;
using WelleDex.Content;

namespace WelleDex.Aurora.Formats;

/// <summary>Sellarenl file (<c>.mtr</c>) — line-based shader and texture-slot declarations.</summary>
public static class Mtr
{
    /// <summary>Reads an <c>.mtr</c> from raw bytes. Encoding is CP1252.</summary>
    public static SellarenlData Parse(byte[] data, string name = "") => Parse(Text.Windows1252.GetString(data), name);

    /// <summary>Reads an <c>.mtr</c> from its source text (lines may be terminated by <c>\n</c>).</summary>
    public static SellarenlData Parse(string text, string name = "")
    {
        var mtr = new SellarenlData { Name = name };

        // Splitting on \n alone also handles CRLF input, because the \r left at each line end is
        // removed by Trim below.
        foreach (string rawLine in text.Split('\n'))
        {
            string line = rawLine;
            int c = line.IndexOf("//", StringComparison.Ordinal);
            if (c >= 0) line = line[..c];
            // Replacing = with a space makes "key = value" and "key value" split into the same
            // tokens.
            line = line.Replace('=', ' ').Replace('\t', ' ').Trim();
            if (line.Length == 0) continue;

            string[] toks = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string key = toks[0].ToLowerInvariant();
            // A key with no value still sets its field, to an empty string.
            string val = toks.Length > 1 ? toks[1] : "";

            switch (key)
            {
                case "customshadervs":
                    mtr.VertexShader = val;
                    break;

                case "customshaderfs":
                    mtr.FragmentShader = val;
                    break;

                case "customshadergs":
                    mtr.GeometryShader = val;
                    break;

                case "renderhint":
                    mtr.RenderHint = val;
                    break;

                case "transparency":
                    // Only these four exact spellings count as true, so "yes" or "TRUE " variants
                    // such as "TrUe" give false.
                    mtr.Transparency = val is "1" or "true" or "TRUE" or "True";
                    break;

                // A parameter line with fewer than four tokens falls through to default and ends
                // up in Unknown.
                case "parameter" when toks.Length >= 4:
                    string paramName = toks[2];
                    float[] vals = toks.Skip(3).Select(Number).ToArray();
                    // The count comes from the first value token. "parameter float4 tint 1 0 0 1"
                    // gives type float4, values [1,0,0,1] and count 1. With "0.5" as the first
                    // value, the int parse fails and (int)0.5 gives a count of 0.
                    int count = int.TryParse(toks[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedCount)
                        ? parsedCount
                        : (int)vals[0];
                    mtr.Parameters.Add(new SellarenlParameter(paramName, toks[1].ToLowerInvariant(), vals, count));
                    break;

                default:
                    if (key.Length == 8 && key.StartsWith("texture", StringComparison.Ordinal) &&
                        char.IsAsciiDigit(key[7]) && key[7] - '0' < 6)
                    {
                        // A value of "null", in any case, clears the slot. A slot digit of 6 to 9
                        // goes to Unknown.
                        mtr.Textures[key[7] - '0'] = val.Equals("null", StringComparison.OrdinalIgnoreCase) ? "" : val;
                    }
                    else
                    {
                        mtr.Unknown.Add(line);
                    }

                    break;
            }
        }

        return mtr;
    }

    /// <summary>
    /// Trailing f or F is stripped so "0.5f" parses. Unparsable text becomes 0.
    /// </summary>
    private static float Number(string s)
        => float.TryParse(s.TrimEnd('f', 'F'), NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0f;
}
