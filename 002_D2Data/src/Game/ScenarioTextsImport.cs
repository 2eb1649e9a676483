using System.Text.RegularExpressions;

using D2.Data.Play;
using D2.Data.Sg;

namespace D2.Data.Game;

/// <summary>
/// Сверяет то, что Русобит взял у игры, с тем, что есть по факту, и отдаёт то, чего недостаёт.
/// </summary>
public static partial class ScenarioTextsImport
{
	/// <summary>Слой Русобита относительно каталога игры.</summary>
	public static string DefaultRoot => Path.GetFullPath(Path.Combine(GamePaths.GameDir, "..", "..", "disciples-vanilla", "l10n", "russobit"));

	/// <summary>Есть ли что сверять: слой может быть и не развёрнут.</summary>
	public static bool IsAvailable(string root) => Directory.Exists(Path.Combine(root, "Exports")) || Directory.Exists(Path.Combine(root, "Scens"));

	/// <summary>
	/// Для каждого сценария — языковой файл из переводов слоя и ключи, для которых перевода не нашлось.
	/// </summary>
	/// <param name="scenariosDir">Каталог с файлами сценариев (*.json).</param>
	/// <param name="gameDir">Каталог игры: из него берутся исходные Scens.</param>
	/// <param name="layerRoot">
	/// Слой Русобита — свой корень со своими Scens и Exports.
	/// </param>
	public static IReadOnlyList<Result> Read(string scenariosDir, GameCatalog catalog, string gameDir, string layerRoot, string language, string source, Func<string, IReadOnlyDictionary<string, string>>? existing = null)
	{
		ArgumentNullException.ThrowIfNull(catalog);

		string layerScens = Path.Combine(layerRoot, "Scens");
		string gameScens = Path.Combine(gameDir, "Scens");

		// Tables are loaded only when both Scens directories exist, game first, then layer.
		// Otherwise only exports can supply a translation.
		var sagas = Directory.Exists(layerScens) && Directory.Exists(gameScens) ? ScensTables.Load(new[] { gameScens, layerScens }) : null;
		// Ids are matched ignoring case.
		var vanilla = new HashSet<string>(sagas?.Scenarios ?? [], StringComparer.OrdinalIgnoreCase);

		var results = new List<Result>();

		// Ordinal sorting keeps the result order stable across runs.
		foreach (string path in Directory.GetFiles(scenariosDir, "*.json").Order(StringComparer.Ordinal))
		{
			var raw = ScenarioFile.Read(path);
			string id = raw.Id;
			ScenarioInfo? info = catalog.Scenario(id);
			var reference = Texts(raw, info);

			ScenarioData? win = null;
			ScenarioInfo? winInfo = null;

			// A ready export in Exports takes precedence over building the scenario from the Scens
			// tables.
			string exported = Path.Combine(layerRoot, "Exports", id + ".sg");
			if (File.Exists(exported))
			{
				win = ScenarioFile.FromSg(exported);
				winInfo = GameImport.ScenarioOf(SgFile.Open(exported), id, "", catalog.Races);
			}
			else if (sagas is not null && vanilla.Contains(id))
			{
				var built = SgFile.Load(SagaSg.Build(sagas, id));
				win = ScenarioFile.FromSg(id, built);
				winInfo = GameImport.ScenarioOf(built, id, "", catalog.Races);
			}

			if (win is null)
			{
				// Сценария нет в слое: переводить нечем, недостаёт всех ключей.
				results.Add(new Result(id, null, [.. reference.Select(p => p.Key)], []));
				continue;
			}

			var wordsOfGame = new Dictionary<string, string>(StringComparer.Ordinal);
			// TryAdd keeps the first value for a key. Texts lists catalog texts before scenario
			// texts, so catalog ones win. Layer catalog texts are taken only when the original has
			// catalog info, so both sides offer the same kinds of keys.
			foreach ((string k, string v) in Texts(win, info is null ? null : winInfo)) wordsOfGame.TryAdd(k, v);

			// Ключи самого сценария: всё, что есть в слое сверх них, уходит в Extra.
			var known = reference.Select(p => p.Key).ToHashSet(StringComparer.Ordinal);

			var pairs = new List<KeyValuePair<string, string>>();
			var left = new List<string>();
			// If there is no callback, or it returns null, there are no earlier texts.
			var returned = existing is null ? D2.Data.Play.ScenarioTexts.None : existing(id) ?? D2.Data.Play.ScenarioTexts.None;

			foreach ((string key, string word) in reference)
			{
				// A layer text counts as a translation only if it differs from the original and is
				// not a leftover field name. Otherwise a non-empty earlier text is reused under
				// the same rules, and failing both the key goes to Missing.
				if (wordsOfGame.TryGetValue(key, out string? gameWord) && gameWord != word && !FieldName().IsMatch(gameWord))
					pairs.Add(new KeyValuePair<string, string>(key, gameWord));
				else if (returned.TryGetValue(key, out string? had) && had is { Length: > 0 } && had != word && !FieldName().IsMatch(had))
					pairs.Add(new KeyValuePair<string, string>(key, had));
				else
					left.Add(key);
			}

			results.Add(new Result(id,
				new ScenarioTexts.LangFile(id, language, source, pairs),
				left,
				[.. wordsOfGame.Keys.Where(k => !known.Contains(k))]));
		}

		return results;
	}

	// Имя поля, оставшееся вместо слова: «ARCANE_FORBIDDANCE», «ORDER_CAT_1».
	[GeneratedRegex("^[A-Z][A-Z0-9]*_[A-Z0-9_]+$")]
	private static partial Regex FieldName();

	/// <summary>
	/// Тексты сценария: сначала из сведений каталога, если они есть, затем из данных самого сценария.
	/// </summary>
	private static List<KeyValuePair<string, string>> Texts(ScenarioData scenario, ScenarioInfo? info)
	{
		var words = new List<KeyValuePair<string, string>>();
		words.AddRange(info is null ? [] : ScenarioTexts.Extract(info));
		words.AddRange(ScenarioTexts.Extract(scenario));
		return words;
	}

	/// <summary>
	/// <paramref name="File"/> — null, когда сценария нет в слое: тогда и языкового файла нет.
	/// </summary>
	public sealed record Result(string Id, ScenarioTexts.LangFile? File, IReadOnlyList<string> Missing, IReadOnlyList<string> Extra);
}
