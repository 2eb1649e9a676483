namespace D2.Rules.Units;

/// <summary>Бонус опыта за бой: прибавка человеку на лёгкой сложности и процент ИИ.</summary>
public sealed record XpBoost(bool HumanOnEasy, int AiPercent)
{
	/// <summary>Без бонусов.</summary>
	public static readonly XpBoost None = new(false, 100);
}
