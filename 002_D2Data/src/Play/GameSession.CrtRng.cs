using D2.Rules.Rng;

namespace D2.Data.Play;

/// <summary>
/// One open game of the console client (D2D.txt §4 modal UI walk,
/// §7 client modes). Pure state + actions — no I/O; the console shell
/// renders whatever this exposes. Every transition is validated through the
/// owning rule (never written directly — D2D.txt §5 external rules), and an
/// action the rules refuse returns the rule's own
/// reason instead of throwing, so the shell can print it.
/// </summary>
public sealed partial class GameSession
{
    /// <summary>
    /// Adapts CrtRand to IRng, so each nonzero draw consumes exactly one value from the shared crt
    /// sequence.
    /// </summary>
    private sealed class CrtRng(CrtRand crt) : IRng
    {
        /// <summary>
        /// A zero bound returns 0 without advancing crt, which also avoids a divide-by-zero.
        /// Otherwise the raw value is folded by modulo, e.g. 41 with maxValue 6 gives 5.
        /// </summary>
        public int Next(int maxValue) => maxValue == 0 ? 0 : crt.Next() % maxValue;
    }
}
