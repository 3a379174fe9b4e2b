using System.Globalization;
using System.Text;

namespace WelleDex.Aurora.Formats;

/// <summary>
/// A <c>2DA</c> table: a header row of column names followed by labelled rows of string cells.
/// Cells are reached by column name and row index. Cells may be empty.
/// </summary>
public sealed class TwoDA
{
    private const int MaxRowLabel = 1 << 20;

    /// <summary>An empty table; every lookup falls back to its default.</summary>
    public static readonly TwoDA Empty = new();

    /// <summary>Column names, exactly as they appear in the file.</summary>
    public string[] Columns { get; private set; } = Array.Empty<string>();

    public int RowCount => _rows.Count;

    private readonly Dictionary<string, int> _colIndex = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string[]> _rows = new();

    public static TwoDA Parse(byte[] buf)
    {
        var table = new TwoDA();
        // Removing '\r' lets CRLF files split cleanly on '\n'.
        string text = Bin.Text.GetString(buf).Replace("\r", "");
        string[] lines = text.Split('\n');

        bool headerRead = false;
        // Starts at 1, so the first line is always skipped without being checked.
        for (int i = 1; i < lines.Length; i++)
        {
            List<string> tokens = Tokenize(lines[i]);
            if (tokens.Count == 0) continue;

            if (!headerRead)
            {
                // A DEFAULT line is skipped only before the header; after the header it would be
                // parsed as a row.
                if (tokens[0].StartsWith("DEFAULT", StringComparison.OrdinalIgnoreCase))
                    continue;

                table.Columns = tokens.ToArray();
                // With case-insensitive duplicate names the first column wins lookups, while
                // Columns still lists every name.
                for (int c = 0; c < tokens.Count; c++) table._colIndex.TryAdd(tokens[c], c);
                headerRead = true;
                continue;
            }

            // First token is the row label (normally its index). An unusable label falls back
            // to the ordinal number of the row.
            int label;
            // An out-of-range or non-numeric label appends the row. The cap keeps a large label
            // from padding the list with millions of rows.
            if (!(int.TryParse(tokens[0], out label) && label >= 0 && label < MaxRowLabel))
                label = table._rows.Count;

            // Tokens after the label fill cells in order. Missing cells become "", extra tokens
            // are dropped, and "****" means empty.
            var cells = new string[table.Columns.Length];
            for (int c = 0; c < cells.Length; c++)
            {
                string v = c + 1 < tokens.Count ? tokens[c + 1] : "";
                cells[c] = v == "****" ? "" : v;
            }

            while (table._rows.Count < label) table._rows.Add(Array.Empty<string>());
            if (label == table._rows.Count) table._rows.Add(cells);
            else table._rows[label] = cells;
        }

        return table;
    }

    /// <summary>Column index (case-insensitive), or -1 when the column is absent.</summary>
    public int ColumnIndex(string column) => _colIndex.TryGetValue(column, out int i) ? i : -1;

    public string Get(int row, string column)
    {
        int c = ColumnIndex(column);
        return Get(row, c);
    }

    public string Get(int row, int column)
    {
        if (!(row >= 0 && row < _rows.Count) || column < 0) return "";
        var cells = _rows[row];
        // Placeholder rows have no cells, so every column reads as "".
        return column >= cells.Length ? "" : cells[column] ?? "";
    }

    /// <summary>Integer cell with base inference (<c>0x</c> hex, otherwise decimal); floats truncate.</summary>
    public int GetInt(int row, string column, int fallback = 0)
    {
        string s = Get(row, column);
        if (s.Length == 0) return fallback;

        // "0x1F" gives 31. If the hex parse fails, the decimal and float attempts still run.
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(s.AsSpan(2), NumberStyles.HexNumber, null, out int hex)) return hex;

        if (int.TryParse(s, out int n)) return n;
        // Fractions truncate toward zero, so "2.7" gives 2 and "-2.7" gives -2.
        if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) return (int)f;
        return fallback;
    }

    public float GetFloat(int row, string column, float fallback = 0f)
    {
        string s = Get(row, column);
        return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : fallback;
    }

    /// <summary>True when the cell is absent or blank.</summary>
    public bool IsEmpty(int row, string column) => Get(row, column).Length == 0;

    /// <summary>First row whose <paramref name="column"/> equals <paramref name="value"/> (case-insensitive), or -1.</summary>
    public int Find(string column, string value)
    {
        int col = ColumnIndex(column);
        if (col < 0) return -1;
        for (int r = 0; r < _rows.Count; r++)
            if (string.Equals(Get(r, col), value, StringComparison.OrdinalIgnoreCase)) return r;
        return -1;
    }

    /// <summary>
    /// Splits a row into tokens, treating double quotes as a single token (which may contain spaces).
    /// </summary>
    private static List<string> Tokenize(string line)
    {
        var tokens = new List<string>();
        int i = 0, n = line.Length;

        while (i < n)
        {
            while (i < n && char.IsWhiteSpace(line[i])) i++;
            if (i >= n) break;

            if (line[i] == '"')
            {
                // An unclosed quote runs to the end of the line. A pair of quotes with nothing
                // between them yields an empty token.
                int close = line.IndexOf('"', i + 1);
                if (close < 0) close = n;
                tokens.Add(line[(i + 1)..close]);
                i = close + 1;
            }
            else
            {
                int start = i;
                while (i < n && !char.IsWhiteSpace(line[i])) i++;
                tokens.Add(line[start..i]);
            }
        }
        return tokens;
    }
}
