namespace D2.Data.Import;

/// <summary>Общее для разовой сборки данных.</summary>
public sealed class ImportContext
{
    public ImportContext(string gameDir, string outRoot, IImageEncoder encoder)
    {
        ArgumentException.ThrowIfNullOrEmpty(gameDir);
        ArgumentException.ThrowIfNullOrEmpty(outRoot);
        ArgumentNullException.ThrowIfNull(encoder);
        // Paths are resolved once, against the working directory at construction time.
        GameDir = Path.GetFullPath(gameDir);
        OutRoot = Path.GetFullPath(outRoot);
        Encoder = encoder;
    }

    /// <summary>Установка игры — в ней лежат и <c>Dat/</c>, и <c>Imgs/</c>.</summary>
    public string GameDir { get; }
    /// <summary>Где <c>.dbd</c> в 1251; если не задано, <see cref="L10n"/> даёт <c>null</c>.</summary>
    public string? L10nDir { get; init; }
    /// <summary>Куда класть результат: сюда сборка дописывает <c>data/</c> и собирает <c>assets/</c>.</summary>
    public string OutRoot { get; }
    public IImageEncoder Encoder { get; }
    /// <summary>Где искать <c>ffmpeg</c>/<c>ffprobe</c>.</summary>
    public string? Ffmpeg { get; init; }
    public string? Ffprobe { get; init; }
    public IProgress<ImportProgress>? Progress { get; init; }
    public CancellationToken Cancel { get; init; }
    /// <summary>Дополнительные <c>.dlg</c> поверх установки.</summary>
    public IReadOnlyList<string> ExtraDlgs { get; init; } = [];
    /// <summary><c>min(ядра, 16)</c>.</summary>
    public int Threads { get; init; } = Math.Clamp(Environment.ProcessorCount, 1, 16);
    /// <summary>Построчный журнал. Пустой по умолчанию — библиотека ничего не решает о месте лога.</summary>
    public TextWriter Log { get; init; } = TextWriter.Null;

    /// <summary>Каталог данных клиента.</summary>
    public string DataDir => Path.Combine(OutRoot, "data");
    /// <summary>Готовые файлы клиента: WebP, OGG и WEBM.</summary>
    public string AssetsDir => Path.Combine(OutRoot, "assets");
    /// <summary>
    /// Path.Combine drops GameDir if any part is rooted.
    /// </summary>
    public string Game(params string[] parts)
    {
        ReadOnlySpan<string> head = [GameDir];
        return Path.Combine([.. head, .. parts]);
    }
    public string? L10n(params string[] parts) => L10nDir is null ? null : Path.Combine([L10nDir, .. parts]);
    /// <summary>Сообщить о ходе шага; <paramref name="total"/> — ожидаемый итог или <c>-1</c>, если он пока неизвестен.</summary>
    public void Report(string step, int done, int total, string? note = null) => Progress?.Report(new ImportProgress(step, done, total, note));
    /// <summary>
    /// Render reports progress through Interlocked, so threads may call in at once. The lock keeps
    /// their lines from interleaving.
    /// </summary>
    public void Say(string line) { lock (Log) Log.WriteLine(line); }
}

/// <summary>Один шаг готов: сколько уже всего и о чём шаг сейчас.</summary>
public readonly record struct ImportProgress(string Step, int Done, int Total, string? Note);
