using System.Collections.Concurrent;
using System.Diagnostics;
using Godot;

namespace WelleDex.Client.Playtest;

/// <summary>
/// One line of text captured from anywhere in the client: the C# console, the Godot
/// console, or the playtest itself.
/// </summary>
public readonly record struct LogLine(double Time, string Source, string Text, bool Error, bool Warning);

/// <summary>
/// Everything the game and the engine log, in one place, with a timestamp relative to
/// game start and an echo into a file. The playtest attaches a ring to it so a bug
/// report shows the lines around the failure instead of all of time.
/// </summary>
public sealed partial class PlaytestLog
{
    private readonly ConcurrentQueue<LogLine> _recent = new();
    private readonly ConcurrentQueue<LogLine> _pending = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly object _fileLock = new();
    private StreamWriter _file;

    public double Now => _clock.Elapsed.TotalSeconds;

    public void OpenFile(string path)
    {
        // The file is overwritten, written as UTF-8 without a byte-order mark, and flushed after
        // every line, so the lines written so far stay on disk if the process dies.
        lock (_fileLock)
            _file = new StreamWriter(path, false, new System.Text.UTF8Encoding(false)) { AutoFlush = true };
    }

    public void Close()
    {
        lock (_fileLock)
        {
            _file?.Dispose();
            _file = null;
        }
    }

    public void Add(string source, string text, bool error = false, bool warning = false)
    {
        // Blank or whitespace-only text is dropped and reaches neither the ring, the drain queue
        // nor the file.
        if (string.IsNullOrWhiteSpace(text)) return;
        var line = new LogLine(Now, source, text.TrimEnd(), error, warning);
        _recent.Enqueue(line);
        // This keeps the ring at about 400 lines. Concurrent adds can overshoot the limit for a
        // moment. The TryDequeue guard ends the loop if another thread has already emptied the
        // queue.
        while (_recent.Count > 400 && _recent.TryDequeue(out _)) { }
        // The pending queue has no cap. It only shrinks when Drain is called.
        _pending.Enqueue(line);
        lock (_fileLock)
            _file?.WriteLine($"{line.Time,8:0.0} [{source}] {(error ? "ERROR " : warning ? "WARN " : "")}{line.Text}");
    }

    /// <summary>What arrived since the last call, for logging into the report as events.</summary>
    public IEnumerable<LogLine> Drain()
    {
        while (_pending.TryDequeue(out var l)) yield return l;
    }

    /// <summary>The last lines, for attaching to a bug.</summary>
    public List<string> Tail(int count = 25)
        => _recent.ToArray()
            .TakeLast(count)
            .Select(l => $"{l.Time,7:0.0} [{l.Source}] {l.Text}")
            .ToList();

    /// <summary>
    /// Godot's own error/warning console, delivered through a Logger.
    /// </summary>
    public sealed partial class GodotSink : Logger
    {
        public PlaytestLog Log;

        public override void _LogMessage(string message, bool error) => Log.Add("godot", message, error);

        public override void _LogError(string function, string file, int line, string code,
            string rationale, bool editorNotify, int errorType,
            Godot.Collections.Array<ScriptBacktrace> scriptBacktraces)
        {
            // Prefers the rationale and falls back to the code. When both are present and differ,
            // the result is "rationale (code)".
            var text = rationale.Length > 0 ? rationale : code;
            if (code.Length > 0 && rationale.Length > 0 && code != rationale) text = rationale + " (" + code + ")";
            // errorType 1 is a warning; everything else is reported as an error.
            var warning = errorType == 1;
            Log.Add("godot", $"{text}  at {function} ({Path.GetFileName(file)}:{line})", !warning, warning);
        }
    }

    /// <summary>
    /// Mirrors the game's Console.WriteLine output into the log.
    /// </summary>
    public sealed class ConsoleTee : TextWriter
    {
        private readonly TextWriter _inner;
        private readonly PlaytestLog _log;
        private readonly System.Text.StringBuilder _line = new();
        public ConsoleTee(TextWriter inner, PlaytestLog log) { _inner = inner; _log = log; }
        public override System.Text.Encoding Encoding => _inner.Encoding;
        public override void Write(char value)
        {
            _inner.Write(value);
            // Console writes can come from several threads, so the partial line is guarded. A line
            // reaches the log only at '\n'. '\r' is dropped, so CRLF yields one line and not an
            // empty extra one.
            lock (_line)
            {
                if (value == '\n') { _log.Add("console", _line.ToString()); _line.Clear(); }
                else if (value != '\r') _line.Append(value);
            }
        }
        /// <summary>
        /// Every string goes through Write(char), so line splitting happens in one place. A null
        /// string writes nothing.
        /// </summary>
        public override void Write(string value) { if (value == null) return; foreach (var c in value) Write(c); }
        public override void WriteLine(string value) { Write(value); Write('\n'); }
        public override void Flush() => _inner.Flush();
    }
}
