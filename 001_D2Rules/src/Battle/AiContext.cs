using D2.Rules.Rng;
using D2.Rules.Units;

namespace D2.Rules.Battle;

public sealed record AiContext(BattleState State, IRng Rng, RulesConstants Constants)
{
    public int SummonSlot { get; set; } = -1;

    /// A tie resolves with a coin: an equal pair counts half of the time.
    public bool Tie(int a, int b) => a == b && Rng.Next(2) == 1;
    /// <summary>
    /// A draw is made only on exact equality, so unequal pairs consume no random number.
    /// </summary>
    public bool Tie(double a, double b) => a == b && Rng.Next(2) == 1;

    /// Alive: hp plus hp times armor% / 100; dead: 0.
    public int EffectiveHp(BattleUnit u) => u.Hp > 0 ? u.Hp + u.Hp * Formulas.Armor(u, Constants) / 100 : 0;
}
