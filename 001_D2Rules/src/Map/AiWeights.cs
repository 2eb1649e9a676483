namespace D2.Rules.Map;

/// <summary>
/// Веса выбора приоритетов целей ИИ.
/// </summary>
public sealed record AiWeights(
    int Category,
    int CitiesN, int CitiesR, int CitiesP,
    int StacksN, int StacksR, int StacksP,
    int Bags, int Ruins, int Towers, int Merchant,
    int HireUnits, int HireMercs, int Heal, int PlantRod, int AttackRod,
    int NeutralCities, int NeutralStacks, int Trainer);
