using System.Buffers.Binary;
using System.Collections.Frozen;
using D2.Data.Artifacts;
using D2.Rules;
using D2.Rules.Abilities;
using D2.Rules.Ai;
using D2.Rules.Combat;
using D2.Rules.Consts;
using D2.Rules.Events;
using D2.Rules.Heroes;
using D2.Data.Dsl;
using D2.Rules.Items;
using D2.Rules.Map;
using D2.Rules.Mercenaries;
using D2.Rules.Model;
using D2.Rules.Monsters;
using D2.Rules.Resources;
using D2.Rules.Rng;
using D2.Rules.Specialties;
using D2.Rules.Tactical;
using D2.Rules.Town;
using D2.Rules.Unit;

namespace D2.Data.Play;

/// <summary>
/// One open game of the console client (D2D.txt §4 modal UI walk,
/// §7 client modes). Pure state + actions — no I/O; the console shell
/// renders whatever this exposes. Every transition is validated through the
/// owning rule (never written directly — D2D.txt §5 external rules; U15 /
/// bootstrap §A.1), and an action the rules refuse returns the rule's own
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

    /// <summary>One engine step of an Auto run's player: where the
    /// hero went, which events fired when it landed, and whether the
    /// step cut the path (hero ended there with pts left); otherwise
    /// what the hero did in place — attack the named enemy stack, or
    /// nothing.</summary>
    private readonly record struct AiStep(
        IReadOnlyList<PathPoint> Today, IReadOnlyList<EventFiring> Fired,
        bool Cut, string? Attack, StackPath Path);

}
