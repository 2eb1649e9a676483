using D2.Rules.Map;

namespace D2.Rules.Magic;

/// <summary>Результат пуска посоха — <see cref="StaffRefusal"/>.</summary>
public sealed record StaffUse(bool Done, StaffRefusal Refusal, Bank Treasury);
