using System.Globalization;

namespace D2.Data.Corpus;

/// <summary>Decoded <c>start</c> row - the IL2CPP probe facts (build size + probe class behind the autobattle oracle).</summary>
public sealed record StartEvent(long Seq, long Tid, long ExeSize, string? Version, string? Probe, bool Autobattle) : CorpusEvent(Seq, Tid)
{
  public string? Schema { get; init; }

  /// <summary>
  /// Needs two numeric dot parts. Null, "2" or "2.x" give false, and later parts are ignored, so
  /// "1.4.2" meets (1, 3).
  /// </summary>
  public bool SchemaAtLeast(int major, int minor)
    => Schema is { } s && s.Split('.') is [var a, var b, ..] && int.TryParse(a, CultureInfo.InvariantCulture, out int sa) && int.TryParse(b, CultureInfo.InvariantCulture, out int sb) && (sa > major || (sa == major && sb >= minor));
}
