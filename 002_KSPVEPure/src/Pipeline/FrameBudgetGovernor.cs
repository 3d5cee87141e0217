namespace KSPVE.Pure.Pipeline;

using System;
using System.Collections.Generic;

/// <summary>What the governor did this frame, beyond possibly changing a level.
/// Hold is zero and therefore the default value.</summary>
public enum GovernorAction {
    Hold, Lowered, Raised, AtFloor, AtCeiling
}

/// <summary>One regulated quantity. Levels are integers and MinLevel &lt;= MaxLevel.</summary>
public sealed class GovernorKnob {
    public GovernorKnob(string id, int level, int minLevel, int maxLevel, int priority) {
        // A null id becomes empty.
        Id = id ?? string.Empty;
        MinLevel = minLevel;
        // A max below min is raised to min, and the starting level is clamped into the range.
        MaxLevel = Math.Max(minLevel, maxLevel);
        Level = Math.Max(MinLevel, Math.Min(MaxLevel, level));
        Priority = priority;
    }

    public string Id { get; }
    /// <summary>
    /// Only the governor changes levels after construction.
    /// </summary>
    public int Level { get; internal set; }
    public int MinLevel { get; }
    public int MaxLevel { get; }
    /// <summary>Smaller is more expendable, and is cut first.</summary>
    public int Priority { get; }
}

/// <summary>One Update's outcome. KnobId and Level are only meaningful for the
/// two knob-changing actions.</summary>
public readonly struct GovernorDecision {
    public GovernorDecision(GovernorAction action, string knobId, int level, double smoothedMs) {
        Action = action;
        KnobId = knobId;
        Level = level;
        SmoothedMs = smoothedMs;
    }

    public GovernorAction Action { get; }
    public string KnobId { get; }
    public int Level { get; }
    public double SmoothedMs { get; }
}

/// <summary>
/// A frame-budget governor: smooths the measured cost of a frame and walks named
/// quality knobs, staying inside a dead band so that it does not oscillate around the
/// target.
///
/// It is deliberately ignorant of what each knob controls. It is handed costs, it owns levels
/// and reports what to change; all per-knob meaning lives in the layer that builds the knobs.
/// That is what lets the whole control loop be exercised off-game.
/// </summary>
public sealed class FrameBudgetGovernor {
    private readonly List<GovernorKnob> _knobs;

    private bool _hasSample;
    /// <summary>
    /// Starts at zero, so the first change waits MinDwellFrames.
    /// </summary>
    private int _framesSinceChange;

    // Knobs in the order they were cut, restored last-cut first.
    private readonly List<GovernorKnob> _lowered = new List<GovernorKnob>();

    public FrameBudgetGovernor(double targetMs, IEnumerable<GovernorKnob>? knobs) {
        TargetMs = targetMs;
        _knobs = knobs == null ? new List<GovernorKnob>() : new List<GovernorKnob>(knobs);
        // Null knobs are dropped, so the loops below need no null checks.
        _knobs.RemoveAll(k => k == null);
    }

    public double TargetMs { get; set; }

    /// <summary>
    /// Weight given to each new sample: <c>SmoothedMs += SmoothingAlpha * (sample - SmoothedMs)</c>.
    /// </summary>
    public double SmoothingAlpha { get; set; } = 0.10;

    /// <summary>Fraction over target at which it adapts downward.</summary>
    public double HighMargin { get; set; } = 0.05;

    /// <summary>
    /// Fraction under target at which it recovers. Anywhere between <see cref="LowMargin"/>
    /// and <see cref="HighMargin"/> it will not climb back.
    /// </summary>
    public double LowMargin { get; set; } = 0.15;

    /// <summary>Frames that must pass between knob changes, and before the first one.</summary>
    public int MinDwellFrames { get; set; } = 60;

    /// <summary>The currently smoothed GPU frame time.</summary>
    public double SmoothedMs { get; private set; }

    public IReadOnlyList<GovernorKnob> Knobs => _knobs;

    /// <summary>
    /// Feed one sample and act on it. If the smoothed cost is over budget and any knob can
    /// still be cut, the most expendable one is cut; when there is headroom, the most recently
    /// cut knob is restored.
    /// </summary>
    public GovernorDecision Update(double gpuFrameMs) {
        if (double.IsNaN(gpuFrameMs) || double.IsInfinity(gpuFrameMs) || gpuFrameMs < 0) {
            // Nothing to base a decision on.
            return new GovernorDecision(GovernorAction.Hold, null, -1, SmoothedMs);
        }
        if (!_hasSample) {
            // The average is seeded with the first sample rather than climbing from zero, which
            // would read as headroom.
            SmoothedMs = gpuFrameMs;
            _hasSample = true;
        } else {
            // Alpha is clamped to [0, 1]; at 0 the average stays at the first sample.
            double a = Math.Max(0.0, Math.Min(1.0, SmoothingAlpha));
            SmoothedMs += a * (gpuFrameMs - SmoothedMs);
        }

        // Saturates rather than overflowing during a long hold.
        if (_framesSinceChange < int.MaxValue) _framesSinceChange++;
        if (_framesSinceChange < MinDwellFrames) {
            return new GovernorDecision(GovernorAction.Hold, null, -1, SmoothedMs);
        }

        // Example: with a 16.67 ms target, it cuts above 17.50 ms and restores below 14.17 ms.
        if (SmoothedMs > TargetMs * (1.0 + HighMargin)) {
            // Most expendable first; ties broken by id.
            GovernorKnob? victim = null;
            foreach (GovernorKnob k in _knobs) {
                if (k.Level <= k.MinLevel) continue;
                if (victim == null || k.Priority < victim.Priority
                    || (k.Priority == victim.Priority
                        && string.CompareOrdinal(k.Id, victim.Id) < 0)) victim = k;
            }
            // Nothing changes and the dwell is not reset, so the same test runs again next frame.
            if (victim == null) {
                return new GovernorDecision(GovernorAction.AtFloor, null, -1, SmoothedMs);
            }
            victim.Level -= 1;
            // A knob cut twice is listed twice and is restored one level per entry.
            _lowered.Add(victim);   // restore in the reverse order of cutting
            _framesSinceChange = 0;
            return new GovernorDecision(GovernorAction.Lowered, victim.Id, victim.Level, SmoothedMs);
        }

        if (SmoothedMs < TargetMs * (1.0 - LowMargin)) {
            while (_lowered.Count > 0) {
                GovernorKnob k = _lowered[_lowered.Count - 1];
                _lowered.RemoveAt(_lowered.Count - 1);
                if (k.Level < k.MaxLevel) {
                    k.Level += 1;
                    _framesSinceChange = 0;
                    return new GovernorDecision(GovernorAction.Raised, k.Id, k.Level, SmoothedMs);
                }
                // Already back at its ceiling; nothing to restore for it.
            }
            // Also returned when nothing was ever cut; the dwell is not reset.
            return new GovernorDecision(GovernorAction.AtCeiling, null, -1, SmoothedMs);
        }

        return new GovernorDecision(GovernorAction.Hold, null, -1, SmoothedMs);
    }
}
