using System.Collections.Immutable;

namespace D2.Rules.Map;

/// <summary>
/// Тип клетки карты: байт <c>Terrain | Ground&lt;&lt;3</c>.
/// </summary>
public readonly record struct Tile(byte Raw)
{
    /// <summary>Номер типа рельефа (0–7).</summary>
    public int Terrain => Raw & 7;

    /// <summary>Вид покрытия (биты 3–5 байта).</summary>
    public Ground Ground => (Ground)(Raw >> 3 & 7);

    /// <summary>Сухая земля: войти можно; цену берут от <see cref="Terrain"/>. Остальное запрещено.</summary>
    public bool Passable => Ground is Ground.Plain or Ground.Forest;
}
