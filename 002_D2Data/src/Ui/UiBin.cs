using System.Text.Json.Serialization;

namespace D2.Data.Ui;

/// <summary>Прямоугольник в координатах сцены: левый верхний угол и размеры.</summary>
public readonly record struct UiRect(int X, int Y, int Width, int Height) {

  /// <summary>
  /// Example: corners (10, 20) and (110, 70) give width 100 and height 50. Swapped corners give
  /// negative sizes.
  /// </summary>
  public static UiRect FromCorners(int x1, int y1, int x2, int y2) => new(x1, y1, x2 - x1, y2 - y1);

  /// <summary>
  /// These values are derived, so they are kept out of JSON.
  /// </summary>
  [JsonIgnore]
  public int Right => X + Width;
  [JsonIgnore]
  public int Bottom => Y + Height;
}

/// <summary>Спрайты состояний: обычное, наведение, нажатие, недоступно.</summary>
public sealed record UiSprites(string Normal = "", string Hover = "", string Pressed = "", string Disabled = "") {

  public string Pressed { get; init; } = Pressed;
}
