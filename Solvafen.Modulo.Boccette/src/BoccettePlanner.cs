/*
 * Picks the computer player's boccette shot by building candidate releases, simulating each one on
 * a clone of the snapshot, and ranking them with a heuristic value. Plan drives everything:
 * Generate sizes its grids from the level's search density, Score replays one candidate, and Value
 * turns the resting table plus the evaluator's ShotResult into a number. The best coarse
 * candidates are then varied in yaw and speed, and at levels with robustness samples the top ten
 * are re-ranked by averaging noisy replays. Level-dependent execution noise is added last, and all
 * randomness derives from seed.
 */
using Solvafen.Core.Games;
using Solvafen.Core.Games.Ai;
using Solvafen.Core.Mathematics;
using Solvafen.Core.Physics;

namespace Solvafen.Modulo.Boccette;

/// <summary>
/// Bocce AI: generates candidate releases and scores each one by actually
/// simulating it. Noise is applied on top.
/// </summary>
public static class BoccettePlanner
{
    /// <summary>
    /// X and Z are the release spot, Yaw is in radians, and Kind is the description reported with
    /// the plan; Elev and Height are non-zero only for lobs.
    /// </summary>
    private sealed record Candidate(double X, double Z, double Yaw, double Speed, string Kind,
                                    double Elev = 0, double Height = 0);

    /// <summary>
    /// Index of the pallino in sim.Balls; indices below it are the players' boccette, scanned as
    /// targets in Generate.
    /// </summary>
    private const int Pal = 8;
    private const double LobHeight = 0.15;

    // Per level: aim error, force error, robustness samples, search density.
    private static (double yaw, double pow, int robust, double depth) Hand(AiLevel level)
    {
        // Aim and force error come from AiTuning; only the robust and depth values are taken from
        // the Thinking table.
        var t = AiTuning.Get(level);
        var think = Thinking(level);
        return (t.YawErrorDeg, t.PowerError, think.robust, think.depth);
    }

    /// <summary>
    /// robust is the number of noisy replays per top candidate, where 0 skips that pass. depth
    /// scales the grid sizes in Generate, picks how many lateral lanes are tried, and at 0.5 or
    /// more enables lobs and the wider refinement.
    /// </summary>
    private static (double yaw, double pow, int robust, double depth) Thinking(AiLevel level) => level switch
    {
        AiLevel.Principiante => (2.0, 0.12, 0, 0.35),
        AiLevel.Dilettante => (1.0, 0.07, 0, 0.6),
        AiLevel.Esperto => (0.5, 0.04, 3, 0.8),
        AiLevel.Asso => (0.25, 0.025, 4, 1.0),
        AiLevel.Campione => (0.12, 0.015, 5, 1.0),
        AiLevel.Top => (0.06, 0.008, 6, 1.0),
        _ => (0.03, 0.004, 6, 1.0),
    };

    private const double Tip = 0.30; // strike height used for every planned release

    public static PlannedShot Plan(Simulation snapshot, BoccetteSituation sit,
        Func<Simulation, ShotResult> evaluate, AiLevel level, int seed,
        CancellationToken ct = default)
    {
        var hand = Hand(level);
        // Used only for the final execution noise; the robustness pass seeds its own generators.
        var rng = new Random(seed);
        List<Candidate> list = Generate(snapshot, sit, hand.depth);

        // Counts every simulation across all passes and is incremented with Interlocked because
        // Score runs on parallel threads.
        int sims = 0;
        // Each candidate's outcome is independent: simulate them in parallel.
        List<(Candidate c, double v)> Evaluate(List<Candidate> cs)
        {
            // Each iteration writes only its own slot, so the result keeps the order of cs without
            // locking.
            var scored = new (Candidate c, double v)[cs.Count];
            Parallel.For(0, cs.Count,
                new ParallelOptions { CancellationToken = ct },
                i => scored[i] = (cs[i], Score(cs[i], 0, 0)));
            return [.. scored];
        }
        double Score(Candidate c, double yawErr, double powErr)
        {
            // Every candidate starts from its own copy of the same snapshot, which also keeps the
            // parallel runs independent.
            var s = snapshot.Clone();
            s.PlaceBall(sit.Battente, c.X, c.Z);
            s.BeginShot();
            // yawErr is added in radians and powErr scales speed, so speed 3.4 with powErr 0.05
            // releases at 3.57.
            s.Release(sit.Battente, c.Yaw + yawErr, c.Speed * (1 + powErr),
                      HandThrow.RollFromTip(Tip), 0, c.Elev, c.Height);
            s.RunToRest();
            Interlocked.Increment(ref sims);
            return Value(s, evaluate(s), sit);
        }

        var scored = Evaluate(list);
        // Fine pass around the best coarse ones: vary the approach angle and the weight.
        // Deeper thinkers refine more of them.
        var big = hand.depth >= 0.5;
        var refine = Evaluate([.. scored.OrderByDescending(s => s.v).Take(big ? 6 : 2)
                                .Select(s => s.c).SelectMany(c =>
                                    from dy in new double[] { -0.6, -0.3, -0.15, 0.15, 0.3, 0.6 }
                                    from k in new double[] { 0.92, 1.0, 1.08 }
                                    select c with { Yaw = c.Yaw + dy * Math.PI / 180,
                                                    Speed = c.Speed * k })]);
        // Coarse and refined results are merged and sorted, so scored[0] is the highest value
        // found.
        scored = scored.Concat(refine).OrderByDescending(s => s.v).ToList();
        var (best, bestScore) = scored[0];
        // Robustness: a sharper shot may fail under realistic noise, so when hands are
        // strong, re-rank the top candidates by their average value over noisy replays.
        if (hand.robust > 0)
        {
            var top = scored.Take(10).ToList();
            var robust = new double[top.Count];
            Parallel.For(0, top.Count,
                new ParallelOptions { CancellationToken = ct }, i =>
            {
                // seed + 17 * i gives each task its own deterministic stream, so the same seed
                // yields the same pick regardless of thread order.
                var r = new Random(seed + 17 * i);
                var v = top[i].v;
                for (var j = 0; j < hand.robust; j++)
                    v += Score(top[i].c, Gauss(r) * hand.yaw * Math.PI / 180, Gauss(r) * hand.pow);
                // The clean score counts as one sample, so with robust 3 the value is the mean of
                // 4 runs.
                robust[i] = v / (hand.robust + 1);
            });
            var bi = Enumerable.Range(0, top.Count).MaxBy(i => robust[i]);
            (best, bestScore) = (top[bi].c, robust[bi]);
        }
        // The noise-free strike uses the same Tip as Score's release, so it matches what was
        // simulated.
        var strike = new CueShot(best.Yaw, best.Elev, 0, Tip, best.Speed, best.Height);
        // err scales the level's aim and force errors; the blunder flag is passed through to the
        // result.
        var (err, noviceBlunder) = AiTuning.Roll(level, rng);
        // Speed noise is multiplicative and the result is clamped to [0.1, 7.0].
        var shot = strike with { Yaw = best.Yaw + Gauss(rng) * hand.yaw * err * Math.PI / 180,
                                 CueSpeed = Math.Clamp(best.Speed * (1 + Gauss(rng) * hand.pow * err), 0.1, 7.0) };
        return new PlannedShot(shot, strike, (best.X, best.Z), bestScore, best.Kind, sims, noviceBlunder);
    }

    private static bool NeedsLob(Simulation sim, int bat, Vec3 from, Vec3 target)
    {
        // Returns true when the target is farther than 1.8 horizontally, or when another ball on
        // the table sits in the corridor swept by the battente.
        var d = (target - from).Horizontal;
        var dist = d.Length;
        if (dist > 1.8) return true; // beyond what a rolled shot reliably covers
        if (dist < 1e-6) return false;
        var dir = d / dist;
        var batR = sim.Balls[bat].Radius;
        for (var i = 0; i < sim.Balls.Length; i++)
        {
            var b = sim.Balls[i];
            if (i == bat || !b.OnTable) continue;
            var rel = (b.Position - from).Horizontal;
            var along = Vec3.Dot(rel, dir);
            // Balls behind the release or at the target distance are ignored, which also leaves
            // out the target ball itself.
            if (along <= 0 || along >= dist - 0.01) continue;
            // With dir of unit length, the Y of the cross product is the ball's perpendicular
            // offset from the line; two balls of radius 0.04 block below 0.09.
            if (Math.Abs(Vec3.Cross(dir, rel).Y) < batR + b.Radius + 0.01) return true;
        }
        return false;
    }

    private static List<Candidate> Generate(Simulation sim, BoccetteSituation sit, double density)
    {
        // Scales a grid count by density with a floor of 3, e.g. Steps(13) gives 5 at 0.35 and 13
        // at 1.0.
        int Steps(int n) => Math.Max(3, (int)Math.Round(n * density));
        var list = new List<Candidate>();
        var bat = sit.Battente;

        var playZ = new List<(double, double)>();
        // Tries one, two or three lateral lanes by density; in each lane x0 = -0.9 is tried before
        // -1.1, and only the first legal spot is kept.
        foreach (var z0 in density < 0.5 ? new[] { 0.0 }
                         : density < 0.9 ? new[] { 0.0, 0.25 } : new[] { 0.0, -0.25, 0.25 })
            foreach (var x0 in new[] { -0.9, -1.1 })
                if (BoccetteSession.CanRelease(sim, bat, x0, z0))
                {
                    playZ.Add((x0, z0));
                    break;
                }
        if (playZ.Count == 0) playZ.Add((-0.9, 0));

        if (sit.Stage == BoccetteStage.PallinoPlacement)
        {
            // Placing the pallino: aim at a few spots near the far end, over a range of weights.
            foreach (var (x0, z0) in playZ)
                foreach (var (tx, tz) in new[] { (0.95, 0.18), (0.95, -0.18), (0.75, 0.25), (0.75, -0.25),
                                                 (1.10, 0.10), (1.10, -0.10) })
                {
                    // Atan2(dz, dx) means yaw 0 points along +X, toward the far end.
                    var yaw = Math.Atan2(tz - z0, tx - x0);
                    foreach (var speed in Linspace(0.7, 2.4, Steps(8)))
                        list.Add(new Candidate(x0, z0, yaw, speed, "messa in gioco del pallino"));
                }
            return list;
        }

        var pal = sim.Balls[Pal];
        var r = sim.Balls[bat].Radius;
        var hx = sim.Table.HalfLength;
        var hz = sim.Table.HalfWidth;

        // Aim points we try to hit the battente toward.
        var targets = new List<(Vec3 pos, double radius, string label)>();
        if (pal.OnTable) targets.Add((pal.Position, pal.Radius, "pallino"));
        // Only opponent balls count as targets, and only those whose centre is at least one radius
        // past X = 0.
        if (sit.Stage == BoccetteStage.Gioco)
            for (var i = 0; i < Pal; i++)
            {
                var b = sim.Balls[i];
                if (!b.OnTable || i == bat) continue;
                if (BoccetteSpecs.Owner(i) == sit.Player) continue;
                if (b.Position.X < b.Radius) continue;
                targets.Add((b.Position, b.Radius, BoccetteRules.Name(i)));
            }

        foreach (var (x0, z0) in playZ)
        {
            var release = new Vec3(x0, 0, z0);
            foreach (var (tgt, tgtR, label) in targets)
            {
                // Direct approach toward the target…
                var directYaw = Math.Atan2(tgt.Z - z0, tgt.X - x0);
                // Direct hits: Steps(13) yaw offsets across ±6°, each at three firm speeds.
                foreach (var dy in Linspace(-6, 6, Steps(13)))
                    foreach (var speed in new[] { 2.6, 3.4, 4.4 })
                        list.Add(new Candidate(x0, z0, directYaw + dy * Math.PI / 180, speed, $"bocciata: {label}"));

                // …or driving it toward one of the walls.
                foreach (var (wall, what) in new[] { (new Vec3(2 * (hx - tgtR), 0, 0), "sponda alta"),
                                                     (new Vec3(0, 0, 2 * (hz - tgtR)), "sponda destra"),
                                                     (new Vec3(0, 0, -2 * (hz - tgtR)), "sponda sinistra") })
                {
                    // Unit direction from the target toward a fixed point on one axis, set by the
                    // table half-size less the target radius.
                    var dir = (wall - tgt.Horizontal).Normalized();
                    // Ghost-ball point: the battente's centre must touch the target at distance r
                    // + tgtR, on the side opposite the wall, to push it along dir. The point is
                    // taken relative to the release spot.
                    var ghostCenter = tgt.Horizontal - dir * (r + tgtR) - release;
                    // Cosine between the approach line and the push direction; below 0.25, an
                    // angle above about 75.5°, the cut is skipped.
                    var cut = Vec3.Dot(ghostCenter.Normalized(), dir);
                    if (cut < 0.25) continue;
                    var ghostYaw = Math.Atan2(ghostCenter.Z, ghostCenter.X);
                    foreach (var dy in Linspace(-1.2, 1.2, Steps(9)))
                        foreach (var speed in new[] { 2.6, 3.4, 4.4 })
                            list.Add(new Candidate(x0, z0, ghostYaw + dy * Math.PI / 180, speed,
                                                   $"bocciata: {label}, di {what}"));
                }
            }

            // When the path is blocked or too long for a rolled shot, try a lob.
            if (density >= 0.5)
                foreach (var (tgt, _, label) in targets)
                {
                    // Lobs are only tried toward targets that are blocked or too far, with two
                    // arch elevations at LobHeight.
                    if (!NeedsLob(sim, bat, release, tgt)) continue;
                    var lobYaw = Math.Atan2(tgt.Z - z0, tgt.X - x0);
                    foreach (var dy in new[] { -2.0, 0, 2.0 })
                        foreach (var archEleva in new[] { 0.20, 0.35 })
                            foreach (var speed in Linspace(1.0, 4.4, Steps(6)))
                                list.Add(new Candidate(x0, z0, lobYaw + dy * Math.PI / 180, speed,
                                    $"lancio a volo: {label}", Elev: archEleva, Height: LobHeight));
                }

            // Approaching the pallino.
            if (sit.Stage == BoccetteStage.Gioco && pal.OnTable)
            {
                // Approach shots use a narrower ±4° fan and softer speeds, 0.5 to 2.3, than the
                // hits.
                var approach = Math.Atan2(pal.Position.Z - z0, pal.Position.X - x0);
                foreach (var dy in Linspace(-4, 4, Steps(9)))
                    foreach (var speed in Linspace(0.5, 2.3, Steps(10)))
                        list.Add(new Candidate(x0, z0, approach + dy * Math.PI / 180, speed, "accosto"));
            }
        }
        return list;
    }

    private static double Value(Simulation after, ShotResult r, BoccetteSituation sit)
    {
        if (sit.Stage == BoccetteStage.PallinoPlacement)
        {
            // During pallino placement a foul costs 20; otherwise the value is minus the L1
            // distance from X 0.95 and |Z| 0.18, so (1.0, -0.1) scores -0.13.
            if (r.Foul) return -20;
            var palPos = after.Balls[Pal].Position;
            return -Math.Abs(palPos.X - 0.95) - Math.Abs(Math.Abs(palPos.Z) - 0.18);
        }

        // Starts from the evaluator's net points, with 2 more taken off for a foul.
        double value = r.PointsToShooter - r.PointsToOpponent - (r.Foul ? 2 : 0);
        var pal = after.Balls[Pal];
        if (!pal.OnTable) return value;

        // A player's balls occupy a contiguous block of BoccettePerPlayer indices starting at
        // player times that count; distances are sorted nearest first.
        List<double> Dists(int player) => Enumerable.Range(player * BoccetteSpecs.BoccettePerPlayer, BoccetteSpecs.BoccettePerPlayer)
            .Where(i => after.Balls[i].OnTable)
            .Select(i => (after.Balls[i].Position - pal.Position).Length)
            .Order().ToList();

        var mine = Dists(sit.Player);
        var theirs = Dists(1 - sit.Player);
        // A player with no ball on the table gets 9.0 as nearest distance, so the other side
        // counts as closer.
        var myBest = mine.Count > 0 ? mine[0] : 9.0;
        var theirBest = theirs.Count > 0 ? theirs[0] : 9.0;
        if (mine.Count == 0 && theirs.Count == 0) return value;

        // Holding the point: n counts my balls inside the opponent's nearest, capped at 4 to index
        // AccostoPoints. It gets full weight when the opponent has no balls left, otherwise 0.45.
        // The margin bonus is full at 0.1, so 0.05 against 0.10 adds 0.25.
        if (myBest < theirBest)
        {
            var n = Math.Min(mine.Count(d => d < theirBest), 4);
            var inMano = sit.OppLeft == 0;
            value += BoccetteSpecs.AccostoPoints[n] * (inMano ? 1.0 : 0.45)
                     + 0.5 * Math.Min((theirBest - myBest) / 0.1, 1.0); // breach margin
        }
        else
        {
            var n = Math.Min(theirs.Count(d => d < myBest), 4);
            var inMano = sit.MyLeft == 0;
            value -= BoccetteSpecs.AccostoPoints[n] * (inMano ? 1.0 : 0.35);
        }
        // A closing penalty of up to 0.5 for my nearest distance, capped at 1.
        return value - 0.5 * Math.Min(myBest, 1.0);
    }

    private static double Gauss(Random r)
    {
        // Box-Muller transform returning a standard normal value; 1 - NextDouble lies in (0, 1],
        // so Log never receives zero.
        var u1 = 1.0 - r.NextDouble();
        var u2 = r.NextDouble();
        return Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
    }

    /// <summary>
    /// n evenly spaced values including both ends, e.g. Linspace(-6, 6, 5) gives -6, -3, 0, 3, 6;
    /// with n = 1 only a is returned.
    /// </summary>
    internal static IEnumerable<double> Linspace(double a, double b, int n) =>
        Enumerable.Range(0, n).Select(i => a + (b - a) * i / Math.Max(1, n - 1));
}
