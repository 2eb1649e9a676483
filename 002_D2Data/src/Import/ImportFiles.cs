using System.Text;

namespace D2.Data.Import;

/// <summary>Запись выходных файлов атомарно; переводы строк — только LF.</summary>
public static partial class ImportFiles
{
    /// <summary>
    /// No BOM.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false);

    /// <summary>
    /// JSON-метаданные — только LF: исходники и данные не должны менять вид от того, с какой
    /// машины собирали. Временный файл в том же каталоге, затем <see cref="File.Move(string,string,bool)"/>:
    /// прерванная запись не должна оставить клиент с наполовину написанным файлом.
    /// </summary>
    public static void WriteText(string path, string text)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(text);
        // CRLF and lone CR both become LF.
        WriteBytes(path, Utf8.GetBytes(text.ReplaceLineEndings("\n")));
    }

    public static void WriteBytes(string path, byte[] data)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(data);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary file is in the same folder, so the move is a rename. A .tmp left by a
        // crash is overwritten next time.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, data);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Пустой каталог для сборки: прежнее его содержимое удаляется.</summary>
    public static string Fresh(string dir)
    {
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Прерванная замена оставляет <c>.old</c>: если готового каталога нет, вернуть его.</summary>
    public static void Recover(string final)
    {
        var old = final + ".old";
        // When both folders exist, ".old" is left alone, and the next Swap deletes it.
        if (!Directory.Exists(final) && Directory.Exists(old)) Rename(old, final);
    }

    /// <summary>Поставить собранный каталог на место готового; прежний уходит в <c>.old</c> и удаляется.</summary>
    public static void Swap(string built, string final)
    {
        var old = final + ".old";
        // A stale ".old" would stop the rename below.
        if (Directory.Exists(old)) Directory.Delete(old, recursive: true);
        // From here until the next rename, the final folder is missing. Recover repairs that if
        // the run stops in between.
        if (Directory.Exists(final)) Rename(final, old);
        Rename(built, final);
        if (Directory.Exists(old)) Directory.Delete(old, recursive: true);
    }

    /// <summary>
    /// Переименование каталога. Антивирус или индексатор может ненадолго держать файл внутри,
    /// поэтому неудача повторяется несколько раз с паузой; последняя ошибка уходит наружу.
    /// </summary>
    private static void Rename(string from, string to)
    {
        const int Attempts = 5;
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                Directory.Move(from, to);
                return;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException && attempt < Attempts)
            {
                Thread.Sleep(100 * attempt);
            }
        }
    }
}
