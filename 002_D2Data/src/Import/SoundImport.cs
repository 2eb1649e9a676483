using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace D2.Data.Import;

/// <summary>Звуки и музыка. `Sounds/*.wdb` — записи MQRC с WAV: MP3 отдаётся как есть
/// (длительность — из чанка fact), PCM перепаковывается в 44-байтный RIFF, остальные кодеки
/// пропускаются с сообщением. `Music` — loose-файлы .wav. Оглавление WDB — запись 1, имя — 16 байт ASCII;
/// `Battle.wdt` даёт юнитам пути звуков и списки вариантов.</summary>
public static class SoundImport
{
	/// <summary>
	/// Used as the progress step name and as the subfolder name under both the assets and the data
	/// directory.
	/// </summary>
	public const string Step = "sound";
	/// <summary>
	/// Does two jobs: the length of the hex sha256 prefix in each row and the width of the name
	/// field in a WDB directory entry.
	/// </summary>
	const int ShaLength = 16;
	/// <summary>
	/// WAVE format tag for MPEG Layer 3, compared with the first field of the fmt chunk.
	/// </summary>
	const int Mp3 = 0x55;
	const int Pcm = 0x0001;
	/// <summary>
	/// Size of one SNDINFO.DAT unit record, after its 4-byte count.
	/// </summary>
	const int UnitRecord = 192;

	public static void Run(ImportContext ctx)
	{
		ArgumentNullException.ThrowIfNull(ctx);
		var sounds = ctx.Game("Sounds");
		if (!Directory.Exists(sounds))
			throw new DirectoryNotFoundException($"нет каталога звуков {sounds}");
		// Case-insensitive sorting keeps archive and manifest order independent of how the file
		// system lists entries.
		var archives = Directory.GetFiles(sounds)
			.Where(p => HasExt(p, ".wdb")).Order(StringComparer.OrdinalIgnoreCase).ToList();
		var music = ctx.Game("Music");
		// A missing Sounds directory has already thrown, so this fails only when it holds no .wdb
		// and there is no Music folder.
		if (archives.Count == 0 && !Directory.Exists(music))
			throw new DirectoryNotFoundException($"нет архивов в {sounds}");
		var outDir = Path.Combine(ctx.AssetsDir, Step);
		ImportFiles.Recover(outDir);
		// Every asset from this run goes under newDir; outDir itself is touched only by Recover
		// here and Swap at the end.
		var newDir = ImportFiles.Fresh(outDir + ".new");
		var manifests = new List<(string Name, string Text)>();
		var done = 0;
		// One step per archive, plus one for the Battle.wdt phase and one for Music. With 3
		// archives, total is 5: reports 1 to 3 come after the archives, 4 after Battle.wdt and 5
		// after Music. Both later steps are reported even when their source is absent.
		var total = archives.Count + 2;
		ctx.Report(Step, 0, total);
		foreach (var path in archives)
		{
			ctx.Cancel.ThrowIfCancellationRequested();
			var rows = BuildArchive(ctx, path, newDir);
			ctx.Report(Step, ++done, total);
			var name = Path.GetFileName(path);
			// Empty when record 1 is missing, holds no more than its 8-byte header, or every entry
			// was skipped; no manifest is added then.
			if (rows.Count == 0)
			{
				ctx.Say($"{name}: оглавление пустое — пропуск");
				continue;
			}
			manifests.Add((Path.GetFileNameWithoutExtension(path) + ".json", Manifest(name, rows)));
			// Counts rely on the codec strings ToFile sets: "mp3" or "pcm16".
			var mp3 = rows.Count(r => (string)r["codec"] == "mp3");
			var pcm = rows.Count(r => (string)r["codec"] == "pcm16");
			ctx.Say($"{name}: звуков {rows.Count} (mp3 {mp3}, pcm {pcm}), {Minutes(rows)} мин");
		}
		var script = Path.Combine(sounds, "Battle.wdt");
		if (File.Exists(script))
		{
			// UnitSounds throws on malformed data and nothing here catches it, so a broken
			// Battle.wdt aborts the whole run before Swap.
			var (text, units, lists) = UnitSounds(script);
			manifests.Add(("UnitSounds.json", text));
			ctx.Say($"Battle.wdt: юнитов {units}, списков {lists} -> data/sound/UnitSounds.json");
		}
		ctx.Report(Step, ++done, total);
		if (Directory.Exists(music))
		{
			var rows = BuildMusic(ctx, music, newDir);
			manifests.Add(("Music.json", Manifest("Music", rows)));
			ctx.Say($"Music: дорожек {rows.Count}, {Minutes(rows)} мин");
		}
		ctx.Report(Step, ++done, total);
		// Manifests go to DataDir/sound, apart from the assets, and only after the swap.
		ImportFiles.Swap(newDir, outDir);
		// JSON — рядом с данными.
		foreach (var (name, text) in manifests)
			ImportFiles.WriteText(Path.Combine(ctx.DataDir, Step, name), text);
	}

	/// <summary>
	/// Returns one row per directory entry that converted. Record 1 must be larger than 8 bytes,
	/// leaving room past the WDB header for at least part of an entry.
	/// </summary>
	static List<PyObj> BuildArchive(ImportContext ctx, string path, string outRoot)
	{
		var data = File.ReadAllBytes(path);
		var records = Records(data, path);
		var archive = Path.GetFileNameWithoutExtension(path);
		var file = Path.GetFileName(path);
		var rows = new List<PyObj>();
		// Оглавление — запись 1; без неё архив пропускается.
		if (!records.TryGetValue(1, out var toc) || toc.Size <= 8)
			return rows;
		var directory = Path.Combine(outRoot, archive);
		Directory.CreateDirectory(directory);
		// Table runs outside the try, so a malformed directory (bad magic, truncated, non-ASCII
		// name) aborts Run instead of skipping the archive.
		foreach (var row in Table(data, toc, path))
		{
			var (name, id) = row;
			byte[] raw;
			Converted conv;
			string target;
			try
			{
				// Record ids are int keys, so a directory id above int.MaxValue can never match
				// and is reported as a missing record instead of overflowing the cast.
				if (id > int.MaxValue || !records.TryGetValue((int)id, out var span))
					throw new InvalidDataException($"нет записи {id}");
				// Reads the record's unpacked size starting at its data offset, clamped by Slice
				// to the end of the file.
				raw = Slice(data, span.Offset, span.Size);
				conv = ToFile(raw);
				// Target rejects names that resolve outside the archive folder, such as "../X",
				// and the entry is then skipped through the catch below.
				target = Target(directory, name + "." + conv.Ext);
			}
			catch (Exception e) when (e is InvalidDataException or ArgumentOutOfRangeException)
			{
				// Only InvalidDataException and ArgumentOutOfRangeException become per-entry
				// skips; other exceptions, including those from the write below, end the run.
				ctx.Say($"{file}: {name} пропущен — {e.Message}");
				continue;
			}
			File.WriteAllBytes(target, conv.Body);
			// The path is relative to the step folder and uses '/' regardless of platform.
			rows.Add(Row(name, $"{archive}/{name}.{conv.Ext}", conv, raw));
		}
		return rows;
	}

	/// <summary>Путь файла внутри каталога; имя, ведущее за его пределы, — ошибка.</summary>
	static string Target(string directory, string file)
	{
		var root = Path.GetFullPath(directory);
		var full = Path.GetFullPath(Path.Combine(root, file));
		// Example: root /out/A with file "../B.wav" gives full /out/B.wav and rel "../B.wav",
		// which throws. "." means the name resolved to the folder itself, and a rooted rel means a
		// different drive.
		var rel = Path.GetRelativePath(root, full);
		if (rel == "." || rel == ".." || Path.IsPathRooted(rel)
			|| rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
			|| rel.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal))
			throw new InvalidDataException($"имя {file} вне каталога");
		return full;
	}

	static List<PyObj> BuildMusic(ImportContext ctx, string folder, string outRoot)
	{
		var directory = Path.Combine(outRoot, "Music");
		Directory.CreateDirectory(directory);
		var rows = new List<PyObj>();
		// Sorted by upper-cased file name, ordinally, so the manifest order matches the
		// upper-cased names written below.
		var tracks = Directory.GetFiles(folder).Where(p => HasExt(p, ".wav"))
			.OrderBy(p => PyCompat.Upper(Path.GetFileName(p)), StringComparer.Ordinal).ToList();
		foreach (var path in tracks)
		{
			ctx.Cancel.ThrowIfCancellationRequested();
			// Upper-cased names become both the output file name and the manifest "name".
			var name = PyCompat.Upper(Path.GetFileNameWithoutExtension(path));
			var raw = File.ReadAllBytes(path);
			Converted conv;
			try { conv = ToFile(raw); }
			catch (Exception e) when (e is InvalidDataException or ArgumentOutOfRangeException)
			{
				ctx.Say($"Music: {Path.GetFileName(path)} пропущен — {e.Message}");
				continue;
			}
			File.WriteAllBytes(Path.Combine(directory, name + "." + conv.Ext), conv.Body);
			rows.Add(Row(name, $"Music/{name}.{conv.Ext}", conv, raw));
		}
		return rows;
	}

	// sha256 — от исходного WAV, а не от выходного файла.

	// ключи — в порядке вставки; длительность округляется до трёх знаков.
	static PyObj Row(string name, string file, Converted c, byte[] wav) => new()
	{
		["name"] = name,
		["file"] = file,
		["codec"] = c.Codec,
		["rate"] = c.Rate,
		["channels"] = c.Channels,
		["samples"] = c.Samples,
		["seconds"] = c.Rate != 0 ? PyCompat.Round((double)c.Samples / c.Rate, 3) : 0.0,
		["sha256"] = Convert.ToHexStringLower(SHA256.HashData(wav)).Substring(0, ShaLength),
	};

	/// <summary>
	/// Only the archive name passes through EnsureAscii here. Each row is one compact JSON object
	/// on its own line, and an empty list gives "[\n\n]".
	/// </summary>
	static string Manifest(string archive, List<PyObj> rows) =>
		"{\"archive\":" + PyCompat.EnsureAscii(PyJson.Compact(archive)) + ",\n" +
		"\"sounds\":[\n" + string.Join(",\n", rows.Select(PyJson.Compact)) + "\n]}\n";

	/// <summary>
	/// Sums "seconds" across rows and formats minutes to one decimal with the invariant culture;
	/// rows of 90.0 s and 30.0 s give "2.0".
	/// </summary>
	static string Minutes(List<PyObj> rows) =>
		(rows.Sum(r => r["seconds"] is double s ? s : 0) / 60.0).ToString("0.0", CultureInfo.InvariantCulture);

	static bool HasExt(string path, string ext) =>
		string.Equals(Path.GetExtension(path), ext, StringComparison.OrdinalIgnoreCase);

	// --- MQDB ------------------------------------------------------------------

	/// <summary>Индекс записей: id → смещение данных и распакованный размер. Запись с отрицательной
	/// длиной — ошибка.</summary>
	internal static Dictionary<int, (int Offset, int Size)> Records(byte[] data, string path)
	{
		// Each record has a 28-byte header: "MQRC", the id at +8, the unpacked size at +12 and the
		// packed size at +16, with data following. The first header sits at 28.
		if (data.Length < 4 || !data.AsSpan(0, 4).SequenceEqual("MQDB"u8))
			throw new InvalidDataException($"{path}: не архив MQDB");
		var records = new Dictionary<int, (int, int)>();
		var pos = 28;
		// Stops at the first position that is not "MQRC" or has fewer than 28 bytes left.
		while (pos + 28 <= data.Length && data.AsSpan(pos, 4).SequenceEqual("MQRC"u8))
		{
			var rid = I32(data, pos + 8);
			var unpacked = I32(data, pos + 12);
			var pakSize = I32(data, pos + 16);
			// A negative length would move pos backwards, so it is rejected outright.
			if (pakSize < 0)
				throw new InvalidDataException($"{path}: запись {rid} с отрицательной длиной {pakSize}");
			// A duplicate id keeps the later record. The stored size is the unpacked one, while
			// the step to the next header uses the packed one; pakSize 100 at pos 28 moves to 156.
			records[rid] = (pos + 28, unpacked);
			pos += 28 + pakSize;
		}
		return records;
	}

	/// <summary>Оглавление: <c>WDB</c> 8 байт «WDB\\0», записи по 24 байта: id u4 LE,
	/// затем 16-байтовое поле имени — имя до нулевого байта (нет — всё поле); не-ASCII имя — ошибка.</summary>
	static List<(string Name, uint Id)> Table(byte[] data, (int Offset, int Size) toc, string path)
	{
		var (offset, size) = toc;
		if (offset + 4 > data.Length || !data.AsSpan(offset, 4).SequenceEqual("WDB\0"u8))
			throw new InvalidDataException($"{path}: нет оглавления WDB");
		var rows = new List<(string, uint)>();
		// Entry count is (size - 8) / 24, so size 56 gives 2 entries and a trailing partial entry
		// is ignored.
		for (var i = 0; i < (size - 8) / 24; i++)
		{
			var at = offset + 8 + i * 24;
			// Only the id and the 16-byte name must be present; the last 4 bytes of each entry are
			// never read.
			if (at + 20 > data.Length)
				throw new InvalidDataException($"{path}: оглавление WDB обрывается на записи {i}");
			var rid = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at));
			var name = data.AsSpan(at + 4, ShaLength);
			// A name with no zero byte takes all 16 bytes.
			var zero = name.IndexOf((byte)0);
			if (zero >= 0)
				name = name[..zero];
			if (name.ContainsAnyInRange((byte)128, (byte)255))
				throw new InvalidDataException($"{path}: имя записи {i} не ASCII");
			rows.Add((Encoding.ASCII.GetString(name), rid));
		}
		return rows;
	}

	/// <summary>WAV → файл ресурсов: <see cref="Pcm"/> → 44-байтный RIFF, <see cref="Mp3"/> — без
	/// перекодирования, длительность — из чанка <c>`fact`</c>; прочие форматы — ошибка.</summary>
	static Converted ToFile(byte[] wav)
	{
		var chunks = Chunks(wav);
		if (!chunks.TryGetValue("fmt ", out var fmt))
			throw new InvalidDataException("нет чанка fmt");
		// Checked against the file length, not the chunk size, so the six fmt fields are read even
		// from a short fmt chunk.
		if (fmt.Offset + 16 > wav.Length)
			throw new InvalidDataException("чанк fmt обрывается");
		var f = wav.AsSpan(fmt.Offset);
		var format = BinaryPrimitives.ReadUInt16LittleEndian(f);
		var channels = BinaryPrimitives.ReadUInt16LittleEndian(f[2..]);
		var rate = BinaryPrimitives.ReadUInt32LittleEndian(f[4..]);
		var rateBytes = BinaryPrimitives.ReadUInt32LittleEndian(f[8..]);
		var align = BinaryPrimitives.ReadUInt16LittleEndian(f[12..]);
		var bits = BinaryPrimitives.ReadUInt16LittleEndian(f[14..]);
		if (!chunks.TryGetValue("data", out var dataSpan))
			throw new InvalidDataException("нет чанка data");
		// An empty or out-of-range data chunk yields an empty array instead of throwing.
		var data = Slice(wav, dataSpan.Offset, dataSpan.Size);
		// Rejected because Converted.Rate is int and the cast below would wrap.
		if (rate > int.MaxValue)
			throw new InvalidDataException($"частота {rate}");
		if (format == Mp3)
		{
			long samples = 0;
			if (chunks.TryGetValue("fact", out var fact))
			{
				if (fact.Offset + 4 > wav.Length)
					throw new InvalidDataException("чанк fact обрывается");
				// Sample count comes from the first u32 of fact; without a fact chunk it stays 0,
				// and Row then reports 0 seconds.
				samples = BinaryPrimitives.ReadUInt32LittleEndian(wav.AsSpan(fact.Offset));
			}
			// The MP3 body is the raw data-chunk bytes with no RIFF wrapper.
			return new Converted("mp3", data, "mp3", (int)rate, channels, samples);
		}
		if (format != Pcm)
			throw new InvalidDataException($"формат 0x{format:x} не поддержан");
		// The output keeps only a 16-byte fmt chunk and the data chunk; fact, LIST and any other
		// chunks are dropped.
		var body = new byte[44 + data.Length];
		var head = body.AsSpan();
		"RIFF"u8.CopyTo(head);
		// The RIFF size excludes the 8-byte "RIFF"+size prefix, hence 36 rather than 44.
		BinaryPrimitives.WriteUInt32LittleEndian(head[4..], (uint)(36 + data.Length));
		"WAVEfmt "u8.CopyTo(head[8..]);
		BinaryPrimitives.WriteUInt32LittleEndian(head[16..], 16);
		BinaryPrimitives.WriteUInt16LittleEndian(head[20..], 1);
		BinaryPrimitives.WriteUInt16LittleEndian(head[22..], channels);
		BinaryPrimitives.WriteUInt32LittleEndian(head[24..], rate);
		BinaryPrimitives.WriteUInt32LittleEndian(head[28..], rateBytes);
		BinaryPrimitives.WriteUInt16LittleEndian(head[32..], align);
		BinaryPrimitives.WriteUInt16LittleEndian(head[34..], bits);
		"data"u8.CopyTo(head[36..]);
		BinaryPrimitives.WriteUInt32LittleEndian(head[40..], (uint)data.Length);
		data.CopyTo(head[44..]);
		// Samples = data bytes / block align, with align 0 treated as 1. 176400 bytes at align 4
		// gives 44100 samples, which Row turns into 1.0 s at 44100 Hz.
		return new Converted("wav", body, "pcm16", (int)rate, channels, data.Length / Math.Max(1, (int)align));
	}

	/// <summary>Только первое вхождение чанка.</summary>
	static Dictionary<string, (int Offset, int Size)> Chunks(byte[] wav)
	{
		if (wav.Length < 12 || !wav.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !wav.AsSpan(8, 4).SequenceEqual("WAVE"u8))
			throw new InvalidDataException("не RIFF WAVE");
		var chunks = new Dictionary<string, (int, int)>(StringComparer.Ordinal);
		// A long offset keeps a huge declared size from overflowing the loop cursor.
		var at = 12L;
		while (at + 8 <= wav.Length)
		{
			// Latin-1 maps every byte to one char, so any 4-byte id becomes a usable key.
			var id = Encoding.Latin1.GetString(wav, (int)at, 4);
			var size = BinaryPrimitives.ReadUInt32LittleEndian(wav.AsSpan((int)at + 4));
			// TryAdd keeps the first chunk of each id. Sizes are clamped to int.MaxValue, and
			// Slice later clamps them to the array.
			chunks.TryAdd(id, ((int)at + 8, (int)Math.Min(size, int.MaxValue)));
			// Odd sizes are padded to even, so a chunk at 12 with size 5 places the next chunk at
			// 26.
			at += 8L + size + (size & 1);
		}
		return chunks;
	}

	static byte[] Slice(byte[] data, int offset, int size)
	{
		// An offset past the end or a size of zero or less gives an empty array; otherwise the
		// size is cut to what the array holds.
		if (offset >= data.Length || size <= 0)
			return [];
		return data.AsSpan(offset, Math.Min(size, data.Length - offset)).ToArray();
	}

	// --- Battle.wdt ------------------------------------------------------------

	/// <summary>Battle.wdt: списки вариантов из файлов <c>.LST</c> и звуки юнитов из
	/// <c>SNDINFO.DAT</c>.</summary>
	internal static (string Text, int Units, int Lists) UnitSounds(string wdt)
	{
		// Entry names are upper-cased, so ".lst" and "sndinfo.dat" match in any case.
		using var archive = new FfArchive(wdt);
		var lists = new Dictionary<string, List<string>>(StringComparer.Ordinal);
		var units = new Dictionary<string, PyObj>(StringComparer.Ordinal);
		foreach (var entry in archive.Entries)
		{
			var blob = archive.Raw(entry);
			var name = PyCompat.Upper(entry.Name);
			if (name.EndsWith(".LST", StringComparison.Ordinal))
			{
				// Имя до нулевого байта, затем число вариантов u4 и сами варианты через нулевые байты.
				var at = Array.IndexOf(blob, (byte)0);
				// The +5 ensures the 4 count bytes fit after the zero.
				if (at < 0 || at + 5 > blob.Length)
					throw new InvalidDataException($"{wdt}: {entry.Name} без заголовка списка");
				at++;
				var k = BinaryPrimitives.ReadUInt32LittleEndian(blob.AsSpan(at));
				at += 4;
				var list = new List<string>();
				// Example: "A\0" + 02 00 00 00 + "x\0y\0" gives the list ["X","Y"].
				for (uint i = 0; i < k; i++)
				{
					var end = Array.IndexOf(blob, (byte)0, at);
					if (end < 0)
						throw new InvalidDataException($"{wdt}: {entry.Name} обрывается на варианте {i}");
					list.Add(PyCompat.Upper(Encoding.Latin1.GetString(blob, at, end - at)));
					at = end + 1;
				}
				// Keyed by the upper-cased entry name minus ".LST"; a repeated name keeps the
				// later list.
				lists[name[..^4]] = list;
			}
			else if (name == "SNDINFO.DAT")
			{
				// 4 байта счётчика, дальше по 192 байта на запись.
				var count = BinaryPrimitives.ReadUInt32LittleEndian(blob);
				// A blob shorter than 4 bytes already failed in the count read above with
				// ArgumentOutOfRangeException, which is not caught.
				for (var i = 0; i < count; i++)
				{
					var at = 4 + i * UnitRecord;
					if (at + UnitRecord > blob.Length)
						throw new InvalidDataException($"{wdt}: SNDINFO.DAT обрывается на юните {i}");
					var rec = blob.AsSpan(at, UnitRecord);
					var urid = BinaryPrimitives.ReadUInt32LittleEndian(rec);
					// The key uses the low 16 bits of the id as 4 upper-case hex digits, so
					// 0x0001002A becomes "G000UU002A" and ids sharing those bits overwrite one
					// another.
					units[$"G000UU{urid & 0xffff:X4}"] = new PyObj
					{
						["attack"] = Upper(rec, 4), ["attackFrame"] = I32(rec, 40), ["hitFrame"] = I32(rec, 44),
						["effect"] = Upper(rec, 48), ["effectFrame"] = I32(rec, 84), ["hit"] = Upper(rec, 92),
						["hurt"] = Upper(rec, 125), ["walk"] = Upper(rec, 158),
					};
				}
			}
		}
		var text = new StringBuilder("{\"units\":{\n");
		// Units and lists are sorted ordinally, one per line, with each line passed through
		// EnsureAscii; list items are joined by ", ".
		text.AppendJoin(",\n", units.OrderBy(kv => kv.Key, StringComparer.Ordinal)
			.Select(kv => PyCompat.EnsureAscii(PyJson.Compact(kv.Key) + ":" + PyJson.Compact(kv.Value))));
		text.Append("\n},\n\"lists\":{\n");
		text.AppendJoin(",\n", lists.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv =>
			PyCompat.EnsureAscii(PyJson.Compact(kv.Key) + ":[" + string.Join(", ", kv.Value.Select(PyJson.Compact)) + "]")));
		text.Append("\n}}\n");
		return (text.ToString(), units.Count, lists.Count);
	}

	static string Upper(ReadOnlySpan<byte> r, int at)
	{
		// Reads up to the first zero in the rest of the 192-byte record; with no zero the text
		// runs to the record's end, across later fields.
		var span = r[at..];
		var zero = span.IndexOf((byte)0);
		return PyCompat.Upper(Encoding.Latin1.GetString(zero >= 0 ? span[..zero] : span));
	}

	/// <summary>Знаковое 32-битное число, little-endian.</summary>
	static int I32(ReadOnlySpan<byte> data, int at) =>
		BinaryPrimitives.ReadInt32LittleEndian(data[at..]);

	/// <summary>Полезная нагрузка файла вывода: расширение, байты, кодек, частота, число каналов, длина в сэмплах.</summary>
	readonly record struct Converted(string Ext, byte[] Body, string Codec, int Rate, int Channels, long Samples);
}
