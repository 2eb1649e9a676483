using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace D2.Data.Ui;

public sealed record UiFlowReport
{
	/// <summary>Число нажатий, вошедших в лог.</summary>
	public int Clicks { get; init; }

	/// <summary>Из них выполнились, но ничего не изменили.</summary>
	public int ClicksNoChange { get; init; }

	/// <summary>Из них не нашлось имени ни в одной таблице трансляции.</summary>
	public int ClicksUnnamed { get; init; }

	/// <summary>Повторные записи одной и той же переключающейся кнопки.</summary>
	public int ToggleDuplicates { get; init; }

	/// <summary>Групп действий, выполненных одним движком подряд.</summary>
	public int EngineBursts { get; init; }

	/// <summary>Имя из лога не сопоставилось ни с одной трансляцией.</summary>
	public int StackMismatches { get; init; }

	/// <summary>Отказов показать окно.</summary>
	public int ShowRefused { get; init; }

	/// <summary>Обнулений канвы.</summary>
	public int Clears { get; init; }

	/// <summary>Показанных окон сообщений.</summary>
	public int MsgBoxes { get; init; }

	/// <summary>Окон сообщений без пары.</summary>
	public int MsgBoxesUnpaired { get; init; }

	/// <summary>Неудачных открытий.</summary>
	public int OpenFailed { get; init; }

	public IReadOnlyList<string> SeenScreens { get; init; } = Array.Empty<string>();
	public IReadOnlyList<string> ClickedElements { get; init; } = Array.Empty<string>();
	public IReadOnlyList<string> UnknownNames { get; init; } = Array.Empty<string>();
}

/// <summary>Параметры одного начертания: файл шрифта, размер, межстрочный шаг и запасной файл.</summary>
public sealed record UiFont(string File, int Size, int Line = 0, string? Fallback = null);

/// <summary>
/// Набор начертаний окна: имя начертания по умолчанию, цвет и начертания по именам.
/// </summary>
public sealed record UiFonts
{
	static readonly System.Text.Json.JsonSerializerOptions Json = new()
	{
		WriteIndented = true,
		Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
		DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
	};

	public string Default { get; init; } = "Normal";

	public UiColor Color { get; init; } = new UiColor(255, 255, 255);

	public IReadOnlyDictionary<string, UiFont> Faces { get; init; } = new Dictionary<string, UiFont>();

	/// <summary>
	/// Расшифровывает набор начертаний окна из JSON.
	/// </summary>
	public static UiFonts FromJson(string json) =>
		System.Text.Json.JsonSerializer.Deserialize<UiFonts>(json, Json)
		?? throw new System.FormatException("пустой набор шрифтов");

	/// <summary>
	/// Читает набор начертаний из файла.
	/// </summary>
	public static UiFonts Load(string path) => FromJson(System.IO.File.ReadAllText(path));

	/// <summary>
	/// Сериализует набор начертаний обратно в JSON.
	/// </summary>
	public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, Json);

	/// <summary>
	/// Накладывает набор начертаний мода на базовый: начертания мода заменяют одноимённые,
	/// относительные пути их файлов разрешаются от <paramref name="root"/>; имя по умолчанию
	/// и цвет берутся из мода, если он их задал.
	/// </summary>
	public static UiFonts Merge(UiFonts baseSet, string overlayJson, string root)
	{
		System.ArgumentNullException.ThrowIfNull(baseSet);
		System.ArgumentNullException.ThrowIfNull(overlayJson);
		var ov = System.Text.Json.JsonSerializer.Deserialize<Layer>(overlayJson, Json)
			?? throw new System.FormatException("пустой набор шрифтов мода");
		// The copy uses a case-insensitive comparer, so a mod face named "normal" replaces a base
		// "Normal" instead of sitting beside it. If the base already holds two names that differ
		// only in case, this constructor throws.
		var faces = new System.Collections.Generic.Dictionary<string, UiFont>(
			baseSet.Faces, System.StringComparer.OrdinalIgnoreCase);
		// Only faces from the mod get their paths resolved; base faces keep their paths unchanged.
		foreach (var (name, face) in ov.Faces ?? new System.Collections.Generic.Dictionary<string, UiFont>())
			faces[name] = face with { File = InMod(face.File, root),
				Fallback = face.Fallback is null ? null : InMod(face.Fallback, root) };
		return new UiFonts {
			Default = string.IsNullOrEmpty(ov.Default) ? baseSet.Default : ov.Default,
			Color = ov.Color ?? baseSet.Color, Faces = faces };
	}

	/// <summary>
	/// Rooted paths stay as given. Relative ones switch '/' to the platform separator, join the
	/// root and collapse "..". For example, root "/mods/a" with "fonts/x.ttf" becomes
	/// "/mods/a/fonts/x.ttf".
	/// </summary>
	static string InMod(string file, string root) => System.IO.Path.IsPathRooted(file)
		? file : System.IO.Path.GetFullPath(System.IO.Path.Combine(root, file.Replace('/', System.IO.Path.DirectorySeparatorChar)));

	/// <summary>
	/// Параметры начертания по имени без учета регистра; неизвестное или пустое имя
	/// дает начертание <see cref="Default"/>.
	/// </summary>
	public UiFont Resolve(string key) =>
		Find(key) ?? Find(Default)
		?? throw new System.FormatException($"в наборе шрифтов нет начертания по умолчанию «{Default}»");

	/// <summary>
	/// Объявлено ли в наборе начертание этого имени; пустое имя считается известным.
	/// </summary>
	public bool Knows(string key) => string.IsNullOrEmpty(key) || Find(key) is not null;

	/// <summary>
	/// A linear scan because the deserialized Faces dictionary compares keys by case. If names
	/// differ only in case, the first one enumerated wins. An empty key yields null, so Resolve
	/// falls back to Default and throws when Default is empty too.
	/// </summary>
	UiFont? Find(string key) => string.IsNullOrEmpty(key) ? null
		: Faces.FirstOrDefault(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value;

	/// <summary>
	/// Every member is nullable, so a missing Default, Color or Faces in the mod JSON means the
	/// base value is kept.
	/// </summary>
	private sealed record Layer(string? Default, UiColor? Color,
		System.Collections.Generic.Dictionary<string, UiFont>? Faces);
}
