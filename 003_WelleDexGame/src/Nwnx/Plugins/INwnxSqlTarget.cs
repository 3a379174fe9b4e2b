/*
 * Disposable SQL backend: Prepare reports the parameter count, Execute takes the binds and returns
 * rows and the affected count, and failures return false with an error.
 */
namespace WelleDex.Game.Nwnx.Plugins;

public interface INwnxSqlTarget : IDisposable
{
    string Type { get; }
    bool Prepare(string query, out int parameterCount, out string error);
    bool Execute(IReadOnlyList<NwnxSqlValue?> binds, out List<object[]> rows, out int affected, out string error);
    void DestroyPrepared();
    bool NextQueryBinary { get; set; }
}
