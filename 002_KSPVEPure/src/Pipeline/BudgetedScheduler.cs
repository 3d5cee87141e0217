namespace KSPVE.Pure.Pipeline;

using System.Collections.Generic;
using System;

/// <summary>
/// Where a frame's own time goes when there is more of it asked for than fits.
///
/// Each frame every job gains one unit of credit per priority point; the jobs are granted
/// largest credit first while time remains, and a granted job's credit is returned to zero.
/// A job left waiting keeps its credit and rises until it is granted. The first job of a
/// frame is always granted, so a job whose own cost exceeds the budget still makes progress.
///
/// Deterministic: the same registrations and the same budget give the same frames, and ties in
/// credit are broken by id.
/// </summary>
public sealed class BudgetedScheduler {
    private sealed class Job {
        public string Id = string.Empty;
        public double Cost;
        public int Priority;
        /// <summary>
        /// Grows by Priority every frame the job waits, and is reset to zero when the job is
        /// granted.
        /// </summary>
        public long Credit;
    }

    private readonly List<Job> _jobs = new List<Job>();
    private readonly List<Job> _sorted = new List<Job>();
    private readonly List<string> _result = new List<string>();

    public BudgetedScheduler(double budgetMsPerFrame) {
        BudgetMsPerFrame = budgetMsPerFrame;
    }

    public double BudgetMsPerFrame { get; set; }

    public int Count => _jobs.Count;

    public bool Register(string jobId, double costMs, int priority) {
        // Priority must be at least 1, so every waiting job's credit rises.
        if (jobId == null || priority < 1
            || double.IsNaN(costMs) || double.IsInfinity(costMs) || costMs < 0) return false;
        // Ids are unique under ordinal comparison, and a duplicate is refused.
        if (Find(jobId) >= 0) return false;
        _jobs.Add(new Job { Id = jobId, Cost = costMs, Priority = priority });
        return true;
    }

    public bool Unregister(string jobId) {
        int i = jobId == null ? -1 : Find(jobId);
        if (i < 0) return false;
        _jobs.RemoveAt(i);
        return true;
    }

    /// <summary>The jobs to run this frame, in order. Valid until the next call.</summary>
    public IReadOnlyList<string> NextFrame() {
        // The same list instance is cleared and refilled on every call.
        _result.Clear();
        if (_jobs.Count == 0) return _result;

        _sorted.Clear();
        foreach (Job j in _jobs) {
            j.Credit += j.Priority;
            _sorted.Add(j);
        }
        // Example: A with priority 3 and B with priority 1, where only one fits. A is granted in
        // frames 1 to 3, winning the 3-3 tie by id, and B is granted in frame 4 with credit 4.
        _sorted.Sort(CompareByCredit);

        double spent = 0;
        for (int i = 0; i < _sorted.Count; i++) {
            Job j = _sorted[i];
            // Unconditional for the first job granted, so an over-budget job is not starved.
            if (i > 0 && spent + j.Cost > BudgetMsPerFrame) break;
            spent += j.Cost;
            j.Credit = 0;
            _result.Add(j.Id);
        }
        return _result;
    }

    private int Find(string id) {
        for (int i = 0; i < _jobs.Count; i++) {
            if (string.Equals(_jobs[i].Id, id, StringComparison.Ordinal)) return i;
        }
        return -1;
    }

    private static int CompareByCredit(Job a, Job b) {
        int c = b.Credit.CompareTo(a.Credit);
        return c != 0 ? c : string.CompareOrdinal(a.Id, b.Id);
    }
}
