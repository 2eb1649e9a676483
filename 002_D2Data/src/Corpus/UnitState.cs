using System.Collections.Generic;

namespace D2.Data.Corpus;

/// <summary>
/// One unit snapshot: a give_hp/give_xp/update_st/st2/unknown_pkt2. The unknown fields carry through so the reducer can emit them.
/// </summary>
public sealed record UnitState(string Id, long Hp, long Xp, long St, long St2, long Flags, long Shattered, long Fort, string Type, long? Level, long? HpMax)
{
  /// <summary>
  /// 1L keeps the mask at bit 31 alone; an int shift would sign-extend and also match bits 32-63.
  /// </summary>
  public bool Defend => (St & (1L << 31)) != 0;
  public bool Dead => (St & (1L << 1)) != 0;
  public bool Paralyzed => (St & ((1L << 2) | (1L << 3))) != 0;
  public bool Retreating => (St & ((1L << 28) | (1L << 29))) != 0;

  /// <summary>Boosted-damage level 1-4 read straight off st bits 5-8.</summary>
  public IEnumerable<int> BoostDamageLevels => SetLevels(5, 4);

  /// <summary>Lowered-damage level 1-2 read straight off st bits 10-11.</summary>
  public IEnumerable<int> LowerDamageLevels => SetLevels(10, 2);

  /// <summary>
  /// Yields every set bit as a 1-based level, so bits 5 and 7 give 1 and 3, and no set bits give
  /// nothing.
  /// </summary>
  private IEnumerable<int> SetLevels(int firstBit, int count)
  {
    for (int i = 0; i < count; i++)
      if ((St & (1L << (firstBit + i))) != 0) yield return i + 1;
  }
}

/// <summary>The static facts on a give_* event used to fill in a never-snapshotted unit.</summary>
public sealed record UnitIdentity(string Id, string Type, long? Level, long? HpMax);

/// <summary>One entry of the parsed kills-this-level order.</summary>
public sealed record OrderEntry(string Id, long Attacks);
