using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using D2.Data.Ui;

namespace D2.Godot;

/// <summary>
/// Состояние экрана, снятое с оригинала (<c>--state файл.json</c> у отрисовки экрана из командной
/// строки): тексты, кадры картинок, выключенные, скрытые и отмеченные элементы, строки списков и
/// фон. Ключи JSON — имена свойств в нижнем регистре первой буквы, например
/// <c>{"texts":{"TXT_NAME":"Лорд"},"disabled":["BTN_OK"],"lists":{"TLBOX_X":["a","b"]}}</c>.
/// </summary>
public sealed record UiShotState
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public string? Background { get; init; }
    public string? Underlay { get; init; }
    public Dictionary<string, string> Texts { get; init; } = [];
    /// <summary>Кадры картинок; null снимает картинку.</summary>
    public Dictionary<string, string?> Images { get; init; } = [];
    public List<string> Disabled { get; init; } = [];
    public List<string> Hidden { get; init; } = [];
    public List<string> Checked { get; init; } = [];
    public Dictionary<string, List<string>> Lists { get; init; } = [];
    /// <summary>Выбранная строка списка.</summary>
    public Dictionary<string, int> Selected { get; init; } = [];

    /// <summary>Читает файл; пустой документ — FormatException, битый JSON — JsonException.</summary>
    public static UiShotState Load(string path) =>
        JsonSerializer.Deserialize<UiShotState>(File.ReadAllText(path), Json)
        ?? throw new FormatException($"{path}: пустое состояние экрана");

    /// <summary>Кладёт снятое на экран; элемент, которого на экране нет, — KeyNotFoundException.</summary>
    public void ApplyTo(UiScreenState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (Background != null) state.SetBackground(Background);
        if (Underlay != null) state.SetUnderlay(Underlay);
        foreach (var (id, text) in Texts) state.SetText(id, text);
        foreach (var (id, frame) in Images) state.SetImage(id, frame);
        foreach (var id in Disabled) state.SetEnabled(id, false);
        foreach (var id in Hidden) state.SetHidden(id, true);
        foreach (var id in Checked) state.SetChecked(id, true);
        foreach (var (id, items) in Lists) state.SetItems(id, items);
        // Selection goes last, so it lands on the rows just set.
        foreach (var (id, index) in Selected) state.Select(id, index);
    }
}
