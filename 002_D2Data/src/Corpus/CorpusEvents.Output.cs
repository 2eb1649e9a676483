/*
 * Immutable event records for land growth, land rejection, site visits and spell expiry, each
 * passing its Seq and Tid to CorpusEvent; land growth also turns a cells text field into
 * coordinate pairs.
 */
namespace D2.Data.Corpus;

/*!
    \file
    \ingroup D2Rules
    \brief Исход `land.grow`, `land.reject`, `site.visit`, `spell.expire`
*/
public sealed record LandGrowEvent(
    long Seq, long Tid, long T, long X, long Y, long Quota, long Terrain, long Count,
    IReadOnlyList<(int Cx, int Cy)> Cells,
    bool Ret, long SeqEnd) : CorpusEvent(Seq, Tid)
{
    /// \brief Все клетки записи поля `cells`: `x1:y1;x2:y2;…` в порядке записи.
    public static IReadOnlyList<(int Cx, int Cy)> ParseCells(string text)
    {
        var cells = new List<(int, int)>();
        // Empty segments are skipped, so "1:2;;3:4;" gives two cells and an empty text gives an
        // empty list.
        foreach (var part in text.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            int sep = part.IndexOf(':');
            // A sep of 0 or less rejects a missing colon or an empty x; y is everything after the
            // first colon, so "1:2:3" fails.
            if (sep <= 0 || !int.TryParse(part.AsSpan(0, sep), out int cx) ||
                !int.TryParse(part.AsSpan(sep + 1), out int cy))
                throw new FormatException($"клетка \"{part}\" не вида x:y (все клетки: \"{text}\")");
            cells.Add((cx, cy));
        }
        return cells;
    }
}

public sealed record LandRejectEvent(
    long Seq, long Tid, long T, long X, long Y, long Cx, long Cy, long Quota)
    : CorpusEvent(Seq, Tid);

public sealed record SiteVisitEvent(
    long Seq, long Tid, long T, string Site, string Stack, string Owner, long MoveLeft, bool Ret)
    : CorpusEvent(Seq, Tid);

public sealed record SpellExpireEvent(
    long Seq, long Tid, long T, string Player, long Turn, bool Ret, long SeqEnd)
    : CorpusEvent(Seq, Tid);
