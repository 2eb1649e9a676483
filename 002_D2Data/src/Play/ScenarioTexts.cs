/*
 * Pulls the translatable strings out of a scenario's info and data as flat key/text pairs, keeps
 * them in per-language JSON files next to the scenarios, and later lays such dictionaries back
 * onto copies of the records. Both sides build keys the same way: bare field names for info, and
 * composite keys such as "site:<id>:name" or "event:<id>:<index>" for map and event texts. Extract
 * and Apply therefore have to stay in step. Load merges the files for one scenario across several
 * directories, and Read and Write handle the JSON shape. The catalog Apply runs the per-scenario
 * Apply with whatever dictionary the caller returns for each id.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using D2.Data.Game;
using D2.Data.Map;
using D2.Rules.Map;

namespace D2.Data.Play;

/// <summary>
/// Перевод сценариев и кампаний на другие языки: тексты хранятся в отдельных JSON-файлах,
/// сами сценарии не меняются.
/// </summary>
public static class ScenarioTexts
{
	/// <summary>
	/// Read rejects any file whose "Format" string differs from this marker.
	/// </summary>
	public const string Format = "d2-port-scenario-texts";
	/// <summary>
	/// Read refuses files with a higher version and accepts files with an equal or lower version,
	/// or with no version at all.
	/// </summary>
	public const int Version = 1;

	/// <summary>
	/// Папка переводов внутри каталога сценариев.
	/// </summary>
	public const string LangDir = "lang";

	/// <summary>
	/// Info keys have no prefix or colon, so they cannot clash with the "player:", "site:",
	/// "stack:", "template:" and "event:" keys of scenario data.
	/// </summary>
	public const string Name = "name";
	public const string Description = "description";
	public const string Briefing = "briefing";
	public const string BriefingLong = "briefingLong";
	public const string WinText = "winText";
	public const string LoseText = "loseText";

	/// <summary>
	/// Load returns this shared instance when no file exists. Both Apply overloads return their
	/// input unchanged for it because its Count is 0.
	/// </summary>
	public static readonly IReadOnlyDictionary<string, string> None = new Dictionary<string, string>(StringComparer.Ordinal);

	static readonly JsonWriterOptions WriteOptions = new() { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

	/// <summary>
	/// Файл перевода сценария на один язык: <c>&lt;scenariosDir&gt;/lang/&lt;язык&gt;/&lt;id&gt;.json</c>.
	/// </summary>
	public static string PathOf(string scenariosDir, string language, string id) => Path.Combine(scenariosDir, LangDir, language, id + ".json");

	public static IEnumerable<KeyValuePair<string, string>> Extract(ScenarioInfo info)
	{
		ArgumentNullException.ThrowIfNull(info);
		// NonEmpty drops fields that are null, empty or whitespace, so an extracted list names
		// only fields that have text.
		return NonEmpty([new(Name, info.Name), new(Description, info.Description), new(Briefing, info.Briefing), new(BriefingLong, info.BriefingLong), new(WinText, info.WinText), new(LoseText, info.LoseText)]);
	}

	public static IEnumerable<KeyValuePair<string, string>> Extract(ScenarioData scenario)
	{
		ArgumentNullException.ThrowIfNull(scenario);
		MapState map = scenario.Looks.Map;
		var texts = new List<KeyValuePair<string, string>>();
		// Keys are built from each object's Id rather than the dictionary key. Apply builds its
		// lookups in the same format.
		texts.AddRange(map.Players.Values.Select(p => Pair($"player:{p.Id}", p.Name)));
		foreach (MapSite site in map.Sites)
		{
			texts.Add(Pair($"site:{site.Id}:name", site.Name));
			texts.Add(Pair($"site:{site.Id}:desc", site.Description));
		}

		texts.AddRange(scenario.Looks.Stacks.Select(s => Pair($"stack:{s.Id}", s.LeaderName)));
		texts.AddRange(scenario.Events.Templates.Values.Select(t => Pair($"template:{t.Id}", t.Name)));
		// Effects are keyed by their position: the third effect of event "e1" becomes
		// "event:e1:2". Reordering effects therefore moves translations onto other effects.
		// Effects without text (EffectText returns null) are skipped, but their indexes are still
		// counted.
		foreach (ScenarioEvent evt in scenario.Events.Events)
			for (var i = 0; i < evt.Effects.Count; i++)
			{
				string? text = EffectText(evt.Effects[i]);
				if (text != null) texts.Add(Pair($"event:{evt.Id}:{i}", text));
			}

		return NonEmpty(texts);
	}

	static string? EffectText(EventEffect effect) => effect switch
	{
		PopupEffect popup => popup.Text,
		ChangeObjectiveEffect objective => objective.Text,
		_ => null,
	};

	/// <summary>
	/// A missing or empty text returns the effect unchanged. Effect kinds other than popup and
	/// objective stay as they are even if a key exists for them.
	/// </summary>
	static EventEffect WithText(EventEffect effect, string? text) => string.IsNullOrEmpty(text) ? effect : effect switch
	{
		PopupEffect popup => popup with { Text = text },
		ChangeObjectiveEffect objective => objective with { Text = text },
		_ => effect,
	};

	/// <summary>
	/// An entry with an empty string falls back to the original, so a blank entry in a file means
	/// "not translated". Whitespace-only text still replaces it.
	/// </summary>
	static string Pick(IReadOnlyDictionary<string, string> texts, string key, string original) => texts.TryGetValue(key, out string? text) && text.Length > 0 ? text : original;

	static KeyValuePair<string, string> Pair(string key, string text) => new(key, text);

	static IEnumerable<KeyValuePair<string, string>> NonEmpty(IEnumerable<KeyValuePair<string, string>> texts) => texts.Where(p => !string.IsNullOrWhiteSpace(p.Value));

	/// <summary>
	/// Описание сценария на языке перевода. Пустой словарь возвращает тот же экземпляр.
	/// </summary>
	public static ScenarioInfo Apply(ScenarioInfo info, IReadOnlyDictionary<string, string> texts)
	{
		ArgumentNullException.ThrowIfNull(info);
		ArgumentNullException.ThrowIfNull(texts);
		if (texts.Count == 0) return info;

		return info with
		{
			Name = Pick(texts, Name, info.Name),
			Description = Pick(texts, Description, info.Description),
			Briefing = Pick(texts, Briefing, info.Briefing),
			BriefingLong = Pick(texts, BriefingLong, info.BriefingLong),
			WinText = Pick(texts, WinText, info.WinText),
			LoseText = Pick(texts, LoseText, info.LoseText),
		};
	}

	/// <summary>
	/// Готовый сценарий на языке перевода: имена игроков, отметок, стеков и шаблонов
	/// и тексты событий.
	/// Словарь без ключа оставляет строку нетронутой, с пустым — возвращает тот же экземпляр.
	/// </summary>
	public static ScenarioData Apply(ScenarioData scenario, IReadOnlyDictionary<string, string> texts)
	{
		ArgumentNullException.ThrowIfNull(scenario);
		ArgumentNullException.ThrowIfNull(texts);
		if (texts.Count == 0) return scenario;

		MapState map = scenario.Looks.Map;
		// The players and templates dictionaries are rebuilt with case-insensitive keys, whatever
		// comparer the originals used.
		var players = map.Players.ToDictionary(p => p.Key, p => p.Value with { Name = Pick(texts, $"player:{p.Value.Id}", p.Value.Name) }, StringComparer.OrdinalIgnoreCase);
		var sites = map.Sites.Select(s => s with { Name = Pick(texts, $"site:{s.Id}:name", s.Name), Description = Pick(texts, $"site:{s.Id}:desc", s.Description) }).ToList();
		var stacks = scenario.Looks.Stacks.Select(s => s with { LeaderName = Pick(texts, $"stack:{s.Id}", s.LeaderName) }).ToList();
		var templates = scenario.Events.Templates.ToDictionary(t => t.Key, t => t.Value with { Name = Pick(texts, $"template:{t.Value.Id}", t.Value.Name) }, StringComparer.OrdinalIgnoreCase);
		var events = scenario.Events.Events.Select(e =>
		{
			var effects = new List<EventEffect>();
			// GetValueOrDefault yields null for a missing key, and WithText treats that as no
			// translation.
			effects.AddRange(e.Effects.Select((x, i) => WithText(x, texts.GetValueOrDefault($"event:{e.Id}:{i}"))));
			return e with { Effects = effects };
		}).ToList();

		// Only copies are built with "with". The input scenario, its map, its lists and its
		// dictionaries are left unmodified.
		return scenario with
		{
			Events = scenario.Events with { Events = events, Templates = templates },
			Looks = scenario.Looks with
			{
				Map = GameSession.With(map, null, null, players, null, null, null, null, sites, null, null, null, null, null, null, null, null, null),
				Stacks = stacks,
			},
		};
	}

	/// <summary>
	/// Каталог с переведёнными сценариями и сценариями глав кампаний; словарь для каждого
	/// сценария берётся по его id.
	/// </summary>
	public static GameCatalog Apply(GameCatalog catalog, Func<string, IReadOnlyDictionary<string, string>> textsOf)
	{
		ArgumentNullException.ThrowIfNull(catalog);
		ArgumentNullException.ThrowIfNull(textsOf);
		// textsOf is called once per standalone scenario and once per chapter scenario, so an id
		// used in both places is looked up twice.
		return catalog with
		{
			Scenarios = catalog.Scenarios.Select(s => Apply(s, textsOf(s.Id))).ToList(),
			Campaigns = catalog.Campaigns.Select(c => c with { Chapters = c.Chapters.Select(ch => ch with { Scenario = Apply(ch.Scenario, textsOf(ch.Scenario.Id)) }).ToList() }).ToList(),
		};
	}

	/// <summary>
	/// Словарь перевода сценария из каталогов по порядку; поздний перекрывает ранний по ключу,
	/// а не файлом целиком. Если файла нет ни в одном каталоге — пустой словарь.
	/// </summary>
	public static IReadOnlyDictionary<string, string> Load(IEnumerable<string> scenariosDirs, string language, string id)
	{
		ArgumentNullException.ThrowIfNull(scenariosDirs);
		ArgumentException.ThrowIfNullOrEmpty(language);
		ArgumentException.ThrowIfNullOrEmpty(id);

		Dictionary<string, string>? texts = null;
		// Merging is per key. If dir A has name=X, desc=Y and dir B has name=Z, the result is
		// name=Z, desc=Y.
		foreach (string dir in scenariosDirs)
		{
			string path = PathOf(dir, language, id);
			if (!File.Exists(path)) continue;
			LangFile file = Read(path);
			// The id inside the file must match the requested id, ignoring case. Otherwise a
			// misnamed file would translate the wrong scenario.
			if (!file.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException($"{path}: перевод сценария «{file.Id}», а не «{id}»");
			// The dictionary is created only once a file is found, so that None is returned when
			// there is none.
			texts ??= new Dictionary<string, string>(StringComparer.Ordinal);
			foreach ((string key, string text) in file.Texts) texts[key] = text;
		}

		return texts ?? None;
	}

	public sealed record LangFile(string Id, string Language, string Source, IReadOnlyList<KeyValuePair<string, string>> Texts);

	/// <summary>
	/// Returns "" when the property is missing or not a string, so a malformed header never yields
	/// null.
	/// </summary>
	static string Str(JsonElement root, string name) => root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

	public static LangFile Read(string path)
	{
		try
		{
			using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
			JsonElement root = doc.RootElement;
			if (Str(root, "Format") != Format) throw new InvalidDataException($"{path}: не перевод сценария");
			// GetInt32 throws InvalidOperationException for a non-number and FormatException for a
			// number outside int range. The catch below turns both into InvalidDataException.
			if (root.TryGetProperty("Version", out JsonElement version) && version.GetInt32() > Version) throw new InvalidDataException($"{path}: версия {version.GetInt32()}, сборка знает до {Version}");
			if (!root.TryGetProperty(nameof(LangFile.Texts), out JsonElement node) || node.ValueKind != JsonValueKind.Object) throw new InvalidDataException($"{path}: нет {nameof(LangFile.Texts)}");
			// A non-string value makes GetString throw, and that error is wrapped below. JSON null
			// becomes "". Duplicate keys are kept in order, and Load's indexer then keeps the last
			// one.
			var texts = node.EnumerateObject().Select(p => new KeyValuePair<string, string>(p.Name, p.Value.GetString() ?? "")).ToList();
			return new LangFile(Str(root, nameof(LangFile.Id)), Str(root, nameof(LangFile.Language)), Str(root, nameof(LangFile.Source)), texts);
		}
		catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
		{
			// JSON and shape errors surface as InvalidDataException prefixed with the path.
			// File-system errors such as a missing file propagate as they are.
			throw new InvalidDataException($"{path}: {e.Message}", e);
		}
	}

	public static void Write(string path, LangFile file)
	{
		ArgumentNullException.ThrowIfNull(file);
		// Creates the parent directory, for example lang/<language>, so the first translation for
		// a language can be written.
		Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
		using var stream = new MemoryStream();
		// The writer has to be disposed, which flushes it, before the stream is read. That is why
		// it sits in its own block ahead of ToArray.
		using (var writer = new Utf8JsonWriter(stream, WriteOptions))
		{
			writer.WriteStartObject();
			writer.WriteString("Format", Format);
			writer.WriteNumber("Version", Version);
			writer.WriteString(nameof(file.Id), file.Id);
			writer.WriteString(nameof(file.Language), file.Language);
			writer.WriteString(nameof(file.Source), file.Source);
			writer.WriteStartObject(nameof(file.Texts));
			foreach ((string key, string text) in file.Texts) writer.WriteString(key, text);
			writer.WriteEndObject();
			writer.WriteEndObject();
		}

		// UTF-8 и концы строк "\n": правки переводчика не пачкают конец строки.
		File.WriteAllText(path, Encoding.UTF8.GetString(stream.ToArray()).ReplaceLineEndings("\n") + "\n");
	}
}
