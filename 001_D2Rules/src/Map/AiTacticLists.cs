using D2.Rules.Battle;

namespace D2.Rules.Map;

public static class AiTacticLists
{
  // itsLeader --------------------------------------------------------------

  /// <summary>itsLeader group classification (L7081-7085) given the stack-level
  /// answers; noble = eBnsNoble (eStealCash), rodless = eBnsToPlantRods
  /// (eStealMagicRods). Neutral stacks of any leader kind are all-attack.</summary>
  public static AiStackKind Classify(bool ownerNeutral, AiLeaderKind leader, bool leaderHasRod)
  {
    // The neutral check comes first, so a neutral owner gives Neutral whatever the leader kind or
    // rod.
    if (ownerNeutral)
    {
      return AiStackKind.Neutral;
    }
    // Noble, Rodless and RoundRobbin leaders all map to Thief; only the remaining kinds split on
    // whether the leader holds a rod.
    return leader == AiLeaderKind.Noble
      ? AiStackKind.Thief
      : leader is AiLeaderKind.Rodless or AiLeaderKind.RoundRobbin
        ? AiStackKind.Thief
        : leaderHasRod ? AiStackKind.Rod : AiStackKind.Fighter;
  }

  // itsLeaderOrder policy + asnOutStructs L5791-5817 -----------------------

  /// <summary>The shared normal-order override: a normal leader adopts the
  /// chosen aiOrder; attack/retreat orders hold.</summary>
  public static StackOrder EffectiveOrder(StackOrder order, StackOrder aiOrder)
  {
    // Only a Normal order is replaced; every other order is returned unchanged.
    return order == StackOrder.Normal ? aiOrder : order;
  }

  // itsLeaderMoveList / itsStackMoveList pushes ----------------------------

  /// <summary>DATA-authored (AD-7 §10 classification) push list for one stack kind
  /// (INTERNALS.md §14): flags mirror the C if/else gates; every ordering, dedup
  /// (M+N -1 fillers + the leader-kind overlaps) and the resume trailer reproduce
  /// the C push sequence from the .aord L3179/.aownd L3188 verification documents.</summary>
  public static IReadOnlyList<AiActionType> Build(AiStackKind kind, AiStackFlags f)
  {
    // A null flag set throws here, before any list is built.
    ArgumentNullException.ThrowIfNull(f);
    var l = new List<AiActionType>();
    switch (kind)
    {
      // Summon stacks ignore RiotCity, so they always get a non-empty list.
      case AiStackKind.Summon:
        Summon(l, f);
        break;
      // With RiotCity set, neutral and leader stacks get an empty list; any other kind also gets
      // an empty list.
      case AiStackKind.Neutral:
        if (!f.RiotCity)
        {
          Neutral(l, f);
        }
        break;
      case AiStackKind.Fighter:
      case AiStackKind.Thief:
      case AiStackKind.Rod:
        if (!f.RiotCity)
        {
          Leader(l, kind, f);
        }
        break;
    }
    return l;
  }

  /// <summary>itsLeaderMoveList L10104-10330 (4xxx byte list), census C1..C22.</summary>
  private static void Leader(List<AiActionType> l, AiStackKind kind, AiStackFlags f)
  {
    // A captured owner or an injured stack inside skips Retreat and the whole head block.
    if (!f.InjuredInside && !f.OwnerCaptured)
    {
      l.Add(AiActionType.Retreat);
      if (f.LeaderAlive)
      {
        LeaderHead(l, kind, f);
      }
    }
    l.Add(AiActionType.AttackStackBezerk);
    if (!f.OwnerCaptured)
    {
      // Rod stacks never get AttackParty.
      if (kind != AiStackKind.Rod)
      {
        l.Add(AiActionType.AttackParty);
      }
      l.AddRange([
        AiActionType.AttackStackRoam,
        AiActionType.MoveToLocation,
        AiActionType.Guard,
        AiActionType.DefendParty,
        AiActionType.DefendLocation,
      ]);
    }
    if (!f.WaterOnly)
    {
      l.AddRange([AiActionType.AssistMove, AiActionType.GiveItems]);
      if (f.LeaderAlive)
      {
        l.Add(AiActionType.AttackCityBezerk);
        // A captured owner stops here. Example: a captured Fighter with a live leader off water
        // gets only AttackStackBezerk, AssistMove, GiveItems and AttackCityBezerk.
        if (f.OwnerCaptured)
        {
          return;
        }
        l.AddRange([AiActionType.AttackCityRoam, AiActionType.SecureCity]);
      }
    }
    // This covers a captured owner whose stack is water-only or has no live leader, which skips
    // the return above.
    if (f.OwnerCaptured)
    {
      return;
    }
    if (!f.InjuredInside)
    {
      if (!f.WaterOnly)
      {
        l.Add(AiActionType.HealRevive);
        // Rod stacks never get DefendCity.
        if (kind != AiStackKind.Rod)
        {
          l.Add(AiActionType.DefendCity);
        }
      }
      // Rod stacks never get TakeBag, and Thief stacks get it only with Steal.
      if (kind == AiStackKind.Fighter
        || kind == AiStackKind.Thief && f.Steal)
      {
        l.Add(AiActionType.TakeBag);
      }
    }
    // StayInside is always the last entry when present.
    if (f.Inside)
    {
      l.Add(AiActionType.StayInside);
    }
  }

  /// <summary>itsLeaderMoveList head block L10131-10260: rod overwrites fighter,
  /// noble overwrites both; kept as separately-authored actions (I-12).</summary>
  private static void LeaderHead(List<AiActionType> l, AiStackKind kind, AiStackFlags f)
  {
    // This is only reached with a live leader and neither an injured stack inside nor a captured
    // owner.
    switch (kind)
    {
      case AiStackKind.Fighter:
        l.AddRange([AiActionType.AttackStack, AiActionType.MoveToStack]);
        if (!f.WaterOnly)
        {
          l.AddRange([
            AiActionType.AttackCity,
            AiActionType.VisitRuin,
            AiActionType.HireUnit,
            AiActionType.HireMercs,
            AiActionType.VisitMage,
            AiActionType.VisitMerchant,
            AiActionType.VisitTemple,
            AiActionType.VisitTrainer,
          ]);
        }
        break;
      case AiStackKind.Rod:
        // A water-only Rod or Thief adds nothing here, while a water-only Fighter still gets
        // AttackStack and MoveToStack.
        if (f.WaterOnly)
        {
          break;
        }
        l.AddRange([
          AiActionType.PlantRod,
          AiActionType.AttackRod,
          AiActionType.HireUnit,
          AiActionType.VisitMage,
          AiActionType.VisitTemple,
        ]);
        break;
      case AiStackKind.Thief:
        if (f.WaterOnly)
        {
          break;
        }
        l.AddRange([AiActionType.NobleStack, AiActionType.NobleCity]);
        if (f.Steal)
        {
          l.Add(AiActionType.NobleMerchant);
        }
        l.Add(AiActionType.VisitTemple);
        break;
    }
  }

  /// <summary>itsStackMoveList L10342-10591 (single malloc), census C1..C19.</summary>
  private static void Neutral(List<AiActionType> l, AiStackFlags f)
  {
    // Unlike leader stacks, neutral stacks have no Retreat and add AttackCity ahead of the stack
    // attacks.
    if (!f.InjuredInside && !f.OwnerCaptured && f.LeaderAlive)
    {
      if (!f.WaterOnly)
      {
        l.Add(AiActionType.AttackCity);
      }
      l.AddRange([AiActionType.AttackStack, AiActionType.MoveToStack]);
    }
    l.Add(AiActionType.AttackStackBezerk);
    if (!f.OwnerCaptured)
    {
      l.AddRange([
        AiActionType.AttackParty,
        AiActionType.AttackStackRoam,
        AiActionType.MoveToLocation,
        AiActionType.Guard,
        AiActionType.DefendParty,
        AiActionType.DefendLocation,
        AiActionType.EnterCityRoam,
      ]);
    }
    if (!f.WaterOnly && f.LeaderAlive)
    {
      l.Add(AiActionType.AttackCityBezerk);
      // This early return mirrors the captured exit in the leader list.
      if (f.OwnerCaptured)
      {
        return;
      }
      l.AddRange([AiActionType.AttackCityRoam, AiActionType.SecureCity]);
    }
    if (f.OwnerCaptured)
    {
      return;
    }
    if (!f.InjuredInside)
    {
      if (!f.WaterOnly)
      {
        l.Add(AiActionType.DefendCity);
      }
      l.AddRange([AiActionType.TakeBag, AiActionType.TakeBagRoam]);
    }
    if (f.Inside)
    {
      l.Add(AiActionType.StayInside);
    }
  }

  private static void Summon(List<AiActionType> l, AiStackFlags f)
  {
    l.AddRange([
      AiActionType.AttackParty, AiActionType.AttackStackBezerk,
      AiActionType.AttackStackRoam,
    ]);
    if (!f.WaterOnly)
    {
      l.AddRange([
        AiActionType.AttackCityBezerk, AiActionType.AttackCityRoam,
        AiActionType.SecureCity, AiActionType.DefendCity,
      ]);
    }
    l.AddRange([
      AiActionType.MoveToLocation, AiActionType.Guard, AiActionType.DefendParty,
      AiActionType.DefendLocation, AiActionType.SummonAttack,
    ]);
    // AttackCity and MoveToStack come after SummonAttack, so they are the last entries for
    // summons.
    if (!f.WaterOnly)
    {
      l.Add(AiActionType.AttackCity);
    }
    l.Add(AiActionType.MoveToStack);
  }
}

/// <summary>My d2_89 attack-frame defender.c_str() (L5385-5397 tail, AD-18
/// = D8_ATKTW, DATA.md sec4.2 AiDefenderEntry as data).</summary>
public sealed record AiDefender(
  string Id,
  StackOrder EffectiveOrder,
  string Target,
  bool TargetOwn = true);

/// <summary>My d2_8c per-defender order change (L6309-6356, AD-18 = D8_NTROR,
/// DATA.md sec4.3).</summary>
public sealed record AiOrderChange(
  string Stack,
  StackOrder Order,
  string Target);

/// <summary>itsLeader*Move per-stack group key (L7084-7099): 1000 + add for the
/// neutral group, 2000 + add / 3000 + add otherwise; add = roam 5 | mage 2 |
/// itsLeaderIdx (INTERNALS.md §14).</summary>
public sealed record AiQueued(
  string Id,
  uint Key,
  AiStackGroup Group,
  string AssistTarget = "");
