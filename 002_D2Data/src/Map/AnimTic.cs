namespace D2.Data.Map;

/// <summary>The preference values (<c>prefjeu.ref</c>) of the clock group choices.</summary>
public static class AnimClock
{
    /// <summary>The default period of the slower group, in milliseconds (<c>timaj.ref</c> kerDelai, case 0 = default).</summary>
    public const int SlowMs = 66;

    /// <summary>The default period of the faster group, in milliseconds (<c>timaj.ref</c> kerDelai, case 0 = default).</summary>
    public const int FastMs = 33;

    /// <summary>The stack strip's walk/ripple one-shot: the faster "Smooth scroll" group when
    /// <c>stack_smoothed_scroll</c> is on (<c>prefjeu.ref</c> GetPrefStripSmoothedScroll sets
    /// <c>KerSeqUnit[3].iTimUnit=5</c>), the slower group otherwise.</summary>
    public const AnimGroup SmoothScroll = AnimGroup.Fast;

    /// <summary>A group's period, in milliseconds.</summary>
    public static int PeriodMs(AnimGroup group) => group == AnimGroup.Fast ? FastMs : SlowMs;

    /// <summary>The stack strip's walk/ripple clock group for the given <c>stack_smoothed_scroll</c>
    /// preference: the fast "Smooth scroll" group when smooth, the slow one otherwise.</summary>
    public static AnimGroup StackWalk(bool stackSmoothScroll) => stackSmoothScroll ? AnimGroup.Fast : AnimGroup.Slow;
}

/// <summary>A free-running clock ticking once per its group's period: the port pace for
/// animations frame-stepped by the original game. Render-only state; ticks that elapse while
/// nothing redraws are skipped—the shell re-arms timers from zero.</summary>
public sealed class AnimTicker
{
    /// <summary>
    /// Milliseconds gathered since the last tick or reset. Never negative.
    /// </summary>
    private double _sinceMs;

    /// <summary>A ticker pacing at <paramref name="group"/>'s period.</summary>
    public AnimTicker(AnimGroup group) => Group = group;

    /// <summary>The clock group paced.</summary>
    public AnimGroup Group { get; set; }

    /// <summary>The pacing period, in milliseconds.</summary>
    public int PeriodMs => AnimClock.PeriodMs(Group);

    /// <summary>Folds elapsed time in; true when at least one tick fell due (then restarting from zero).</summary>
    /// <param name="deltaMs">Milliseconds since the last advance; negatives clamp to zero.</param>
    public bool Advance(double deltaMs)
    {
        // Clamping stops a backward time step from pushing the sum below zero and delaying later
        // ticks.
        _sinceMs += Math.Max(0, deltaMs);
        // Example on the fast 33 ms clock: deltas of 20 then 20 sum to 40, so the second call
        // ticks.
        if (_sinceMs < PeriodMs) return false;
        // Excess over the period is dropped rather than carried. A 100 ms gap on the 33 ms clock
        // gives one tick, not three, and the next tick needs a full period again.
        _sinceMs = 0; // One step per frame, restarted clean.
        return true;
    }

    /// <summary>Restarts from zero, as an animation re-entry does (<c>timaj.ref</c>: kerTask[].iStartTime=0).</summary>
    public void Reset() => _sinceMs = 0;
}
