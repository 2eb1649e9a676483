using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Kaitai;

namespace D2.Data.Sg;

/// <summary>
/// Декодированный сценарий (карта Disciples II), разобранный Kaitai-структурой <see cref="Kaitai.Sg"/>.
/// </summary>
public sealed class SgFile
{
    /// <summary>
    /// Записи кэша по полному пути, времени записи и размеру файла; чтение одного файла
    /// идёт под замком записи.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Entry> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Обёртки разобранных экземпляров <see cref="Kaitai.Sg"/>: пока разбор жив, для него
    /// возвращается та же обёртка (<see cref="ConditionalWeakTable{TKey,TValue}"/> ключ не держит).
    /// </summary>
    private static readonly ConditionalWeakTable<Kaitai.Sg, SgFile> Wrappers = new();

    /// <summary>
    /// Registers the code-page encodings so they are available while the file is parsed.
    /// </summary>
    static SgFile() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    private SgFile(Kaitai.Sg raw)
    {
        Raw = raw;
        // Single throws if the file has no scenario info object or more than one.
        var info = raw.Objects.Select(o => o.Data).OfType<Kaitai.Sg.ScenarioInfo>().Single();
        ScenarioName = info.Name.String;
        MapSize = (int)info.MapSize.Value;
        PlayerCount = raw.Objects.Count(o => o.Data is Kaitai.Sg.MidPlayer);
        StackCount = raw.Objects.Count(o => o.Data is Kaitai.Sg.MidStack);
    }

    public Kaitai.Sg Raw { get; }
    public string ScenarioName { get; }
    public int MapSize { get; }
    public int PlayerCount { get; }
    public int StackCount { get; }

    public static SgFile Open(string path)
    {
        var full = Path.GetFullPath(path);
        var fi = new FileInfo(full);
        // Write time and size are in the key, so a changed file gets a fresh entry. Superseded
        // entries stay in the dictionary. A missing file is keyed by path alone, and ReadAllBytes
        // throws in Get.
        var key = fi.Exists ? $"{full}|{fi.LastWriteTimeUtc.Ticks}|{fi.Length}" : full;
        // GetOrAdd may run the factory more than once under contention, but only one Entry is
        // kept, and the factory only stores the path.
        return Cache.GetOrAdd(key, _ => new Entry(full)).Get();
    }

    /// <summary>
    /// Bypasses the cache, so each call parses anew.
    /// </summary>
    public static SgFile Load(byte[] data) => new(new Kaitai.Sg(new KaitaiStream(data)));

    private sealed class Entry(string full)
    {
        private readonly object _gate = new();
        private WeakReference<Kaitai.Sg>? _raw;

        public SgFile Get()
        {
            lock (_gate)
            {
                // Both the weak reference and the wrapper table must still hold the parse. Once it
                // is collected, the file is read again.
                if (_raw?.TryGetTarget(out var sg) == true && Wrappers.TryGetValue(sg, out var cached))
                    return cached;
                var f = Load(File.ReadAllBytes(full));
                Wrappers.AddOrUpdate(f.Raw, f);
                _raw = new WeakReference<Kaitai.Sg>(f.Raw);
                return f;
            }
        }
    }
}
