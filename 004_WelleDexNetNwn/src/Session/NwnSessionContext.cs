/*
 * Hands message readers and writers the session facts they need. 2DA row counts and cells come
 * from the delegates given to the constructor. Version checks use ServerVersion, which is
 * Supported until NwnSession.Finish stores the server's version. TriggerIsTrap keeps trigger ids
 * mapped to flags that last across reads.
 */
using System.Collections.Generic;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Session;

/// <summary>The client's view of the session, consulted while reading and writing messages.</summary>
public sealed class NwnSessionContext : INwnContext
{
    private readonly Func<string, int> _rowCount;
    private readonly Func<string, int, string, string> _cell;

    public NwnVersion ServerVersion { get; set; }
    public int TwoDARowCount(string table) => _rowCount(table);
    public string TwoDA(string table, int row, string column) => _cell(table, row, column);
    /// <summary>
    /// A version check against the server's version, not the client's; before login it tests
    /// Supported.
    /// </summary>
    public bool Satisfies(int build, int patch, int postfix) => ServerVersion.Satisfies(build, patch, postfix);
    public Dictionary<uint, bool> TriggerIsTrap { get; }

    public NwnSessionContext(Func<string, int> rowCount, Func<string, int, string, string> cell)
    {
        _rowCount = rowCount;
        _cell = cell;
        ServerVersion = NwnVersion.Supported;
        TriggerIsTrap = new Dictionary<uint, bool>();
    }
}

/// <summary>A frame the client couldn't decode, kept whole.</summary>
public sealed record NwnDecodeError(byte[] Frame, string Error);
