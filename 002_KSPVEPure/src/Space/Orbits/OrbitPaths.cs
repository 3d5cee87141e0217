namespace KSPVE.Pure.Space.Orbits;

using System;
using System.Collections.Generic;
using KSPVE.Pure.Numerics;

/// <summary>
/// Where one body is, for <see cref="OrbitPaths"/>: its gravitational parameter, where it is,
/// and how fast, each relative to its parent's origin.
/// </summary>
public readonly struct PathBody {
    public readonly int Parent;                 // -1 for the body the line is drawn around
    public readonly double Mu;
    public readonly Double3 Position;           // relative to the parent's origin
    public readonly Double3 Velocity;

    public PathBody(int parent, double muM3PerS2,
                    Double3 positionFromParentMeters, Double3 velocityFromParentMetersPerSecond) {
        Parent = parent;
        Mu = muM3PerS2;
        Position = positionFromParentMeters;
        Velocity = velocityFromParentMetersPerSecond;
    }
}

/// <summary>
/// One conic, and what it pivots about. <see cref="CentreBodies"/> lists the bodies whose
/// common centre of mass the line is drawn about.
/// <see cref="CentreWholeSystems"/> says which of those bodies came whole - standing for the
/// barycentre of the body and everything below it rather than for the body alone.
/// </summary>
public sealed class OrbitPath {
    public int Body;
    public int[] CentreBodies;
    public bool[] CentreWholeSystems;
    public Double3[] Points;
    public double Seconds;       // simulated time the line's integration covered
    public bool FullLap;         // enough history to join end to end
}

/// <summary>
/// Every conic a body draws about each thing it can pivot on.
///
/// For every body with children, its children are drawn about it and about the heavier
/// siblings inside their own orbits, and at the root the heaviest companion is also drawn
/// against the root. Each line comes from an N-body integration of the level, grouped into
/// tiers of similar periods.
/// </summary>
public static class OrbitPaths {
    /// <summary>
    /// One sample every 2 degrees of swept angle.
    /// </summary>
    public const int SamplesPerLap = 180;
    /// <summary>
    /// A tier's step is its shortest period divided by this.
    /// </summary>
    private const int StepsPerLap = 96;
    /// <summary>
    /// Lines whose periods are within this factor of a tier's shortest share its integration. With
    /// periods of 1, 50 and 100 hours, the first two share a run at 1/96 hour steps, and the third
    /// starts a new tier.
    /// </summary>
    private const double TierPeriodRatio = 64;
    // Minimum mass, as a fraction of the centre's, for a sibling to count as part of a
    // child's centre, and for the root's heaviest child to get a line of its own.
    private const double HeavySibling = 1e-3;
    private const double HeavyCompanion = 1e-1;
    // A line stops after this many of its own periods even if it has not closed a full turn.
    private const double LapAllowance = 1.3;

    public static OrbitPath[] Compute(IReadOnlyList<PathBody> bodies) {
        int n = bodies.Count;
        var children = new List<int>[n];
        for (int i = 0; i < n; i++) children[i] = new List<int>();
        // Only the first body without a valid parent becomes the root. Bodies not reachable from
        // it get no place and no lines.
        int root = -1;                          // first body with no parent of its own
        for (int i = 0; i < n; i++) {
            int parent = bodies[i].Parent;
            if (parent >= 0 && parent < n && parent != i) children[parent].Add(i);
            else if (root < 0) root = i;
        }

        var paths = new List<OrbitPath>();
        // No root, which includes an empty list, gives no lines.
        if (root < 0) return paths.ToArray();

        // Every body's place about the line's root, accumulated down the tree: the root
        // about itself is nothing, and a body's is its parent's place plus what the parent
        // says about it.
        var pos = new Double3[n];
        var vel = new Double3[n];
        var mu = new double[n];
        var queue = new List<int> { root };
        for (int i = 0; i < queue.Count; i++) {
            int k = queue[i];
            foreach (int c in children[k]) {
                pos[c] = pos[k] + bodies[c].Position;
                vel[c] = vel[k] + bodies[c].Velocity;
                queue.Add(c);
            }
        }
        // The floor keeps the divisions by system mass below finite when a body reports zero or
        // negative mu.
        for (int i = 0; i < n; i++) mu[i] = Math.Max(bodies[i].Mu, 1e-30);

        // What each body's barycentre is worth at the level above it, as mass, momentum and
        // mass-weighted position. Accumulated up the tree which the BFS above built parents-first:
        // reversing it guarantees every node has folded its subtree in before it hands the total
        // to its own parent.
        var sysMu = (double[])mu.Clone();
        var sysPos = new Double3[n];            // mass-weighted position, then barycentre
        var sysVel = new Double3[n];            // momentum, then barycentre velocity
        for (int i = 0; i < n; i++) {
            sysPos[i] = pos[i] * mu[i];
            sysVel[i] = vel[i] * mu[i];
        }
        // Stops before index 0, the root, which has no parent to pass its total to.
        for (int i = queue.Count - 1; i > 0; i--) {
            int k = queue[i];
            int parent = bodies[k].Parent;
            sysMu[parent] += sysMu[k];
            sysPos[parent] += sysPos[k];
            sysVel[parent] += sysVel[k];
        }
        // Only bodies reached from the root are turned into barycentres.
        foreach (int i in queue) {
            sysPos[i] /= sysMu[i];
            sysVel[i] /= sysMu[i];
        }

        // Only bodies with children get a level; a leaf's line is traced within its parent's
        // level.
        foreach (int k in queue) if (children[k].Count > 0) Level(k, k == root,
            bodies, children, pos, vel, mu, sysMu, sysPos, sysVel, paths);

        return paths.ToArray();
    }

    // One level: the node, its children as whole systems, and every ancestor with its other
    // children, integrated together; the children's lines are traced about their centres.
    private static void Level(int node, bool isRoot,
        IReadOnlyList<PathBody> bodies, List<int>[] kids,
        Double3[] pos, Double3[] vel, double[] mu,
        double[] sysMu, Double3[] sysPos, Double3[] sysVel,
        List<OrbitPath> paths) {
        var order = new List<int> { node };
        var isWholeSystem = new List<bool> { false };      // true where the entry stands for a whole subsystem
        foreach (int c in kids[node]) { order.Add(c); isWholeSystem.Add(true); }
        int siblingBodies = kids[node].Count;
        // Climbs to the top of the tree, adding each ancestor alone and its other children as
        // whole systems, so outside perturbers act on the level. A parent outside the list, or a
        // body that is its own parent, ends the walk.
        for (int k = node, p = bodies[node].Parent; p >= 0 && p < bodies.Count && p != k; k = p, p = bodies[p].Parent) {
            order.Add(p); isWholeSystem.Add(false);
            foreach (int c in kids[p]) if (c != k) { order.Add(c); isWholeSystem.Add(true); }
            if (bodies[p].Parent == p) break;
        }
        int n = order.Count;
        var x0 = new Double3[n]; var v0 = new Double3[n]; var gm = new double[n];
        for (int i = 0; i < n; i++) {
            // Children and uncles stand for their subtree's barycentre. The node and its ancestors
            // stand for the body alone, because their children are listed separately.
            x0[i] = isWholeSystem[i] ? sysPos[order[i]] : pos[order[i]];
            v0[i] = isWholeSystem[i] ? sysVel[order[i]] : vel[order[i]];
            gm[i] = isWholeSystem[i] ? sysMu[order[i]] : mu[order[i]];
        }

        // Each child is drawn about the node together with every heavy sibling that lies
        // closer to the node than the child does.
        var tracked = new List<Tracked>();
        // The node's children occupy local indices 1 to siblingBodies, right after the node at 0.
        for (int i = 1; i <= siblingBodies; i++) {
            double dist = (x0[i] - x0[0]).Length;
            var field = new List<int> { 0 };
            for (int q = 1; q <= siblingBodies; q++)
                if (q != i && gm[q] > HeavySibling * gm[0] && (x0[q] - x0[0]).Length < dist) field.Add(q);
            tracked.Add(NewTracked(i, order[i], field.ToArray(), x0, v0, gm));
        }
        if (isRoot) {
            // At the root, a heavy enough companion also gets the root's own line about the
            // pair's common centre.
            int heavy = 0;
            // Picks the child with the largest system mu; on a tie the earlier child is kept.
            for (int i = 1; i <= siblingBodies; i++)
                if (heavy == 0 || gm[i] > gm[heavy]) heavy = i;
            if (heavy > 0 && gm[heavy] > HeavyCompanion * gm[0])
                tracked.Add(NewTracked(0, node, new[] { 0, heavy }, x0, v0, gm));
        }
        // No period means there is no line to draw, and no tier or run length to attach it to.
        tracked.RemoveAll(t => t.Period <= 0 || double.IsNaN(t.Period));
        // Fastest first, so bodies merged after one tier stay merged for every slower tier.
        tracked.Sort((a, b) => a.Period.CompareTo(b.Period));

        // One integration per stretch of periods within TierPeriodRatio of the shortest; bodies
        // already traced in a faster tier are merged into the centre for the slower ones.
        var merged = new bool[n];
        int t = 0;
        while (t < tracked.Count) {
            double period = tracked[t].Period;
            int last = t;
            while (last + 1 < tracked.Count && tracked[last + 1].Period <= TierPeriodRatio * period) last++;
            Integrate(tracked, t, last, x0, v0, gm, merged, period / StepsPerLap);
            // Local 0 is the node itself, which is already the merge target, so it is never
            // flagged.
            for (int i = t; i <= last; i++) if (tracked[i].Local > 0) merged[tracked[i].Local] = true;
            t = last + 1;
        }

        foreach (var p in tracked) {
            var cb = new int[p.Centre.Length];
            var cw = new bool[p.Centre.Length];
            // Local indices are mapped back to caller body indices.
            for (int i = 0; i < p.Centre.Length; i++) { cb[i] = order[p.Centre[i]]; cw[i] = isWholeSystem[p.Centre[i]]; }
            paths.Add(new OrbitPath { Body = p.Body, CentreBodies = cb, CentreWholeSystems = cw,
                Points = p.Points.ToArray(), Seconds = p.Seconds, FullLap = p.FullLap });
        }
    }

    private static Tracked NewTracked(int local, int body, int[] centre,
                                      Double3[] x, Double3[] v, double[] gm) {
        double m = 0;
        var s  = Double3.Zero;
        var sv = Double3.Zero;
        // The tracked body is left out of its own centre. For the root's line, centre {0, heavy}
        // with local 0 means only the companion counts.
        foreach (int i in centre) if (i != local) { m += gm[i]; s += x[i] * gm[i]; sv += v[i] * gm[i]; }
        var t = new Tracked { Local = local, Body = body, Centre = centre };
        // Period stays 0, so the line is dropped before integration.
        if (m <= 0) return t;

        var rel   = x[local] - s  / m;
        var relV  = v[local] - sv / m;
        double r  = rel.Length;
        // Relative motion in a two-body problem is governed by the combined mu.
        double mu = m + gm[local];
        if (r <= 0) return t;
        double specificEnergy = 0.5 * relV.LengthSquared - mu / r;
        if (specificEnergy < 0) {
            // Example: mu 1, r 1 and speed 1 give energy -0.5, a = 1 and a period of 2*pi.
            double a = -mu / (2.0 * specificEnergy);
            t.Period = 2.0 * Math.PI * Math.Sqrt(a * a * a / mu);
            t.Bound = true;
        } else {
            // Unbound: keep a finite length scale so the run below can end.
            t.Period = 2.0 * Math.PI * Math.Sqrt(r * r * r / mu);
        }
        return t;
    }

    /// <summary>
    /// A body's place relative to the mass-weighted centre of its centre bodies. Bodies merged
    /// into entry 0 are counted once, as entry 0.
    /// </summary>
    private static Double3 Relative(Tracked t, Double3[] x, double[] gm, bool[] merged) {
        double m = 0;
        var s = Double3.Zero;
        bool one = false;
        foreach (int i in t.Centre) {
            int c = merged[i] ? 0 : i;
            if (c == 0) { if (one) continue; one = true; }
            m += gm[c]; s += x[c] * gm[c];
        }
        return x[t.Local] - s / m;
    }

    // Integrates the level's bodies and traces the lines tracked[first..last] until each has
    // closed a turn or run out of its allowance.
    private static void Integrate(List<Tracked> tracked, int first, int last,
        Double3[] x0, Double3[] v0, double[] gm0, bool[] merged, double dt) {
        int n = x0.Length;
        // Copies are used, so every tier starts from the same initial state and the caller's
        // arrays are untouched.
        var x = (Double3[])x0.Clone();
        var v = (Double3[])v0.Clone();
        var gm = (double[])gm0.Clone();

        // Bodies traced in a faster tier are folded into entry 0, keeping mass and momentum.
        var p = x[0] * gm[0];
        var q = v[0] * gm[0];
        for (int i = 1; i < n; i++) {
            if (!merged[i]) continue;
            p += x[i] * gm[i];
            q += v[i] * gm[i];
            gm[0] += gm[i];
        }
        x[0] = p / gm[0];
        v[0] = q / gm[0];

        var live = new List<int>();
        // Merged bodies neither move nor attract; their mass and momentum now live in entry 0.
        for (int i = 0; i < n; i++) if (!merged[i]) live.Add(i);

        double lapAllowance = 0;
        for (int i = first; i <= last; i++) {
            var t = tracked[i];
            t.Last = Relative(t, x, gm, merged);
            t.Points.Add(t.Last);
            lapAllowance = Math.Max(lapAllowance, t.Period * LapAllowance);
        }
        // Example: periods of 1 and 50 give dt = 1/96 and ceil(1.3 * 50 * 96) = 6240 steps.
        int steps = (int)Math.Ceiling(lapAllowance / dt);

        // One sample per SamplesPerLap-th of a turn.
        const double sampleEvery = 2 * Math.PI / SamplesPerLap;

        var a = new Double3[n];
        // Yoshida's fourth-order composition: four drifts and three kicks per step.
        double w = 1 / (2 - Math.Pow(2, 1.0 / 3));
        // w is about 1.3512 and c3 about -1.7024, so the middle drift and kick run backwards. Both
        // c and d sum to 1, so each step advances exactly dt.
        double c0 = w, c3 = 1 - 2 * w;
        var c = new[] { c0 / 2, (c3 + c0) / 2, (c3 + c0) / 2, c0 / 2 };
        var d = new[] { c0, c3, c0 };

        // Stops early once every line in the run is done.
        int remaining = last - first + 1;
        for (int step = 1; step <= steps && remaining > 0; step++) {
            for (int stage = 0; stage < 4; stage++) {
                double dtp = c[stage] * dt;
                foreach (int i in live) x[i] += v[i] * dtp;

                if (stage == 3) break;               // the last stage only drifts

                Accelerations(live, x, gm, a);
                double dtv = d[stage] * dt;
                foreach (int i in live) v[i] += a[i] * dtv;
            }

            for (int u = first; u <= last; u++) {
                var t = tracked[u];
                if (t.Done) continue;
                var curr = Relative(t, x, gm, merged);

                // Angle swept since the last step, about the line's own centre.
                double angle = Math.Atan2(Double3.Cross(t.Last, curr).Length, Double3.Dot(t.Last, curr));
                t.Angle += angle; t.SinceSample += angle; t.Last = curr; t.Seconds = step * dt;

                bool complete = t.Angle >= 2 * Math.PI;
                if (t.SinceSample >= sampleEvery || complete) { t.Points.Add(curr); t.SinceSample = 0; }

                // A line ends once it has swept a full turn or used up its allowance.
                if (complete || step * dt >= t.Period * LapAllowance) {
                    if (!complete) t.Points.Add(curr);   // else the final sample is the join
                    t.Done     = true;
                    // An unbound line that has swept a full turn is still not a closed lap.
                    t.FullLap  = complete && t.Bound;
                    remaining--;
                }
            }
        }

        for (int i = first; i <= last; i++) tracked[i].Done = true;
    }

    /// <summary>Inverse-square acceleration from every live body onto every other, pairwise once.</summary>
    private static void Accelerations(List<int> live, Double3[] x, double[] gm, Double3[] a) {
        foreach (int i in live) a[i] = Double3.Zero;
        for (int s = 0; s < live.Count; s++) {
            int i = live[s];
            for (int u = s + 1; u < live.Count; u++) {
                int j = live[u];
                var d = x[j] - x[i];
                double r2 = d.LengthSquared;
                // Coincident bodies skip each other instead of dividing by zero.
                if (r2 <= 0) continue;
                double f = 1.0 / (r2 * Math.Sqrt(r2));
                // Each pair is visited once, and the equal and opposite terms conserve total
                // momentum.
                a[i] += d * (gm[j] * f);
                a[j] -= d * (gm[i] * f);
            }
        }
    }

    private sealed class Tracked {
        public int Local;
        public int Body;
        public int[] Centre;
        public double Period;
        public bool Bound;
        public double Angle;
        public double SinceSample;
        public double Seconds;     // simulated time this line's own integration ran
        public Double3 Last;
        public bool Done;
        public bool FullLap;
        public List<Double3> Points = new List<Double3>();
    }
}
