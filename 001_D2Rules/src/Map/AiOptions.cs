using D2.Rules.Magic;
using D2.Rules.Units;

namespace D2.Rules.Map;

/// <summary>One creatable leader choice with role and affordability.</summary>
public sealed record AiLeaderOption(string UnitId, AiLeaderRole Role, Bank Cost, int Move);

/// <summary>Capital upgrade view for choosing more leaders.</summary>
public sealed record AiCapitalUnit(IReadOnlyList<string> UpgradeBuildings, int Xp, int XpNext);

/// <summary>Spell metadata for AI/UI planning.</summary>
public sealed record AiSpellOption(string Id, int Level, SpellCategory Category, bool Researchable, int AiCategory = 1);
