using System.Diagnostics;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace D2.Data.Diagnostics;

/// <summary>
/// The port's own run journal: one JSON object per line, <c>{"ev":…,"seq":…,"t":…,…}</c>, where
/// <c>seq</c> counts the lines from 1 and <c>t</c> is milliseconds since the journal opened, the
/// shape <see cref="AvJournal.ParseLine"/> reads. Every write goes to disk at once, so a crash loses
/// nothing already written. Writers may call from any thread (the engine logger does).
/// </summary>
public sealed class PortJournal
{
    private static readonly JsonSerializerOptions Options = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly object _gate = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly StreamWriter _writer;
    private long _seq;
    private bool _closed;

    /// <summary>Creates (or overwrites) the journal file; other processes may read it while it is written.</summary>
    public PortJournal(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        Path = System.IO.Path.GetFullPath(path);
        _writer = new StreamWriter(new FileStream(Path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false));
    }

    /// <summary>The journal file's full path.</summary>
    public string Path { get; }

    /// <summary>
    /// One line of kind <paramref name="ev"/> with the fields in their order. Values are written as
    /// JSON (strings, numbers, booleans, null, arrays). After <see cref="Close"/> the line is dropped.
    /// </summary>
    public void Write(string ev, IReadOnlyDictionary<string, object?> fields)
    {
        ArgumentNullException.ThrowIfNull(ev);
        ArgumentNullException.ThrowIfNull(fields);
        lock (_gate)
        {
            if (_closed) return;
            var buffer = new MemoryStream();
            using (var json = new Utf8JsonWriter(buffer, new JsonWriterOptions { Encoder = Options.Encoder }))
            {
                json.WriteStartObject();
                json.WriteString("ev", ev);
                json.WriteNumber("seq", ++_seq);
                json.WriteNumber("t", _clock.ElapsedMilliseconds);
                foreach (var (name, value) in fields)
                {
                    json.WritePropertyName(name);
                    if (value is null) json.WriteNullValue();
                    else JsonSerializer.Serialize(json, value, value.GetType(), Options);
                }
                json.WriteEndObject();
            }
            _writer.WriteLine(Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length));
            _writer.Flush();
        }
    }

    /// <summary>A failure: its kind, text, the first project line of its stack, and the stack itself when known.</summary>
    public void Error(string kind, string message, string? where, string? stack = null)
        => Write("error", new Dictionary<string, object?>
        {
            ["kind"] = kind, ["message"] = message, ["where"] = where, ["stack"] = stack,
        });

    /// <summary>A text the engine printed; <paramref name="error"/> when it went to the error stream.</summary>
    public void Message(string text, bool error)
        => Write("log", new Dictionary<string, object?>
        {
            ["text"] = text, ["error"] = error,
        });

    /// <summary>
    /// Writes the closing line with how the run ended and closes the file. Only the first call
    /// counts; later ones, like later writes, do nothing.
    /// </summary>
    public void Close(string how)
    {
        lock (_gate)
        {
            if (_closed) return;
            Write("close", new Dictionary<string, object?> { ["how"] = how });
            _closed = true;
            _writer.Dispose();
        }
    }
}
