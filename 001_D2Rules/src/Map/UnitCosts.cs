namespace D2.Rules.Map;

/// <summary>Цена возрождения, лечения и обучения юнита и опыт до следующего уровня.</summary>
public sealed record UnitCosts(string UnitId, Bank Revive, Bank Heal, Bank Training, int XpNext);
