using D2.Rules.Map;

namespace D2.Data.Play;

/// <summary>
/// A tap on the computer's own decisions: every pick it makes and every step
/// it takes, per day and player.
/// </summary>
public interface IAiTrace
{
    /// <summary>
    /// One call per pick, with its score and the number of candidates it was chosen among.
    /// </summary>
    void Picked(string playerId, int day, AiTacticOption action, double score, int candidates);
    void Stepped(string playerId, int day, AiExecuted step, int number);
    void TurnEnded(string playerId, int day, long ms, int steps, int picks);
}
