/*
 * Picks the computer's snooker shot by building candidate cue strikes from geometry and scoring
 * each one in a cloned simulation that is run to rest and then judged. Plan gathers break-off
 * candidates, or pot and safety candidates, and scores them in parallel. It then tries small yaw
 * and speed variants of the best five. On higher levels it re-scores the best eight under random
 * aim and power errors. Level-dependent noise is added to the winner before it is returned. Value
 * scores each outcome, using NextOn and EasyShots to judge what the next visit leaves on the
 * table.
 */
using System.Numerics;
using Solvafen.Core.Games.Ai;
using Solvafen.Core.Mathematics;
using Solvafen.Core.Physics;

namespace Solvafen.Modulo.Snooker;

/// <summary>Il tiro che la macchina sceglierebbe a occhi aperti: candidati
/// geometrici sul bersaglio, valutati a freddo nel <see cref="Simulation"/>
/// vero e proprio.</summary>
public static class SnookerPlanner
{
    /// <summary>
    /// Ball radius: it gives the resting height of a placed cue ball, and 2R is the
    /// centre-to-centre distance used for ghost-ball positions.
    /// </summary>
    private static readonly double R = SnookerSpecs.Ball.Radius;

    /// <summary>
    /// The snapshot itself is never struck: every evaluation clones it. judge and Value run
    /// concurrently from Parallel.For, once per simulated shot.
    /// </summary>
    public static PlannedShot Plan(Simulation snapshot, SnookerSituation sit,
        Func<Simulation, SnookerVerdict> judge, AiLevel level, int seed,
        CancellationToken ct = default)
    {
        var hand = Hand(level);
        // This generator is used only for the final execution noise. The robust sampling below
        // seeds its own generators, so thread scheduling cannot change the outcome for a given
        // seed.
        var rng = new Random(seed);
        // Counts every simulated shot. It is incremented with Interlocked because Evaluate runs on
        // parallel threads.
        var sims = 0;
        List<Candidate> list;
        if (sit.BreakOff)
            list = BreakOffs(snapshot, sit);
        else
        {
            var pots = Pots(snapshot, sit);
            var safe = Safeties(snapshot, sit);
            list = [.. pots, .. safe];
        }
        // With no candidates, a plain shot (yaw 0, speed 2, no placement) keeps the list
        // non-empty, so scored[0] always exists.
        if (list.Count == 0)
            list.Add(new Candidate(null, new CueShot(0, 0.05, 0, 0, 2, 0), "tiro"));
        // yawErr is in radians and is added to the yaw. powErr scales cue speed relatively, so 0.1
        // means ten percent faster.
        double Evaluate(Candidate c, double yawErr, double powErr)
        {
            var sim = snapshot.Clone();
            if (c.Place is { } p)
                sim.PlaceBall(0, p.X, p.Z);
            sim.BeginShot();
            sim.Strike(0, c.Shot with { Yaw = c.Shot.Yaw + yawErr, CueSpeed = c.Shot.CueSpeed * (1 + powErr) });
            sim.RunToRest();
            Interlocked.Increment(ref sims);
            return Value(sim, judge(sim), sit);
        }
        // Each result is written into its own array slot, so candidate order survives the parallel
        // run. Cancelling ct makes Parallel.For throw instead of returning partial scores.
        List<(Candidate c, double v)> EvaluateAll(IReadOnlyList<Candidate> items)
        {
            var values = new double[items.Count];
            Parallel.For(0, items.Count,
                new ParallelOptions { CancellationToken = ct },
                i => values[i] = Evaluate(items[i], 0, 0));
            return items.Select((c, i) => (c, v: values[i])).ToList();
        }
        var scored = EvaluateAll(list)
                         .OrderByDescending(x => x.v).ToList();
        // Refinement takes the top five, with four yaw offsets (±0.1° and ±0.2°) and three speed
        // factors each, giving up to 60 variants. For example, 0.1° adds about 0.001745 rad.
        var tips = scored.Take(5)
            .SelectMany(x => new[] { -0.2, -0.1, 0.1, 0.2 }
            .SelectMany(dy => new[] { 0.9, 1.0, 1.1 }
            .Select(k => x.c with
            {
                Shot = x.c.Shot with { Yaw = x.c.Shot.Yaw + dy * Math.PI / 180,
                    CueSpeed = x.c.Shot.CueSpeed * k }
            })))
            .ToList();
        // Variants and originals are ranked together, so an unchanged candidate can still win.
        scored = scored.Concat(EvaluateAll(tips)).OrderByDescending(x => x.v).ToList();
        var chosen = scored[0];
        // The two lowest levels take the best nominal score. Otherwise each of the top eight is
        // averaged over its nominal value plus Samples noisy runs. For example, with two samples,
        // scores of 30, 10 and 20 average to 20.
        if (hand.Samples > 0)
        {
            var top = scored.Take(8).ToList();
            var robust = new double[top.Count];
            Parallel.For(0, top.Count,
                new ParallelOptions { CancellationToken = ct },
                i =>
                {
                    // A per-slot seed makes each candidate's noise reproducible whatever thread
                    // runs it.
                    var r = new Random(seed + 31 * i);
                    double sum = top[i].v;
                    for (int k = 0; k < hand.Samples; k++)
                        sum += Evaluate(top[i].c, Gauss(r) * hand.YawErrorDeg * Math.PI / 180,
                                   Gauss(r) * hand.PowerError);
                    robust[i] = sum / (hand.Samples + 1);
                });
            int best = Enumerable.Range(0, top.Count).MaxBy(i => robust[i]);
            // The reported value becomes the robust average, not the nominal score.
            chosen = (top[best].c, robust[best]);
        }
        var pick = chosen.c;
        // T multiplies every execution error below, so T = 0 leaves the chosen shot exact. miss is
        // only passed through to the result.
        var (T, miss) = AiTuning.Roll(level, rng);
        var tune = AiTuning.Get(level);
        // Speed is clamped to 0.2–7.0 and both tip offsets to ±0.5. Yaw is left unclamped.
        var shot = pick.Shot with
        {
            Yaw = pick.Shot.Yaw + Gauss(rng) * hand.YawErrorDeg * T * Math.PI / 180,
            CueSpeed = Math.Clamp(pick.Shot.CueSpeed * (1 + Gauss(rng) * hand.PowerError * T), 0.2, 7.0),
            TipSide = Math.Clamp(pick.Shot.TipSide + Gauss(rng) * tune.TipError * T, -0.5, 0.5),
            TipHeight = Math.Clamp(pick.Shot.TipHeight + Gauss(rng) * tune.TipError * T, -0.5, 0.5),
        };
        // Returns both the noisy shot and the intended one, plus the cue-ball placement as (X, Z),
        // or null when the ball was not in hand.
        return new PlannedShot(shot, pick.Shot, pick.Place is { } p ? (p.X, p.Z) : null,
            chosen.v, pick.Kind, sims, miss);
    }

    /// <summary>
    /// Aim and power errors come from AiTuning, and the sample count depends on level. Any level
    /// not listed gets 6 samples.
    /// </summary>
    private static (double YawErrorDeg, double PowerError, int Samples) Hand(AiLevel level)
    {
        var t = AiTuning.Get(level);
        return (t.YawErrorDeg, t.PowerError,
                Samples: level switch
                {
                    AiLevel.Principiante or AiLevel.Dilettante => 0,
                    AiLevel.Esperto => 2,
                    AiLevel.Asso => 3,
                    AiLevel.Campione => 4,
                    AiLevel.Top => 5,
                    _ => 6,
                });
    }

    // ------------------------------------------------------------- posti

    /// <summary>Dove posare la bianca quando è in mano: punti sulla linea di
    /// battuta e dietro, dove la regola lo consente.</summary>
    private static List<Vec3?> Starts(SnookerSituation sit)
    {
        // A single null start means the cue ball is played from where it lies. If the ball is in
        // hand and every point is refused, the list is empty, so Pots yields nothing for this
        // shot.
        if (!sit.InHand) return [null];
        var list = new List<Vec3?>();
        foreach (double x in new[] { 0.0, -0.12, -0.22 })
            foreach (double z in new[] { -0.26, -0.15, -0.05, 0.05, 0.15, 0.26 })
            {
                // There are three depths on or behind the baulk line and six widths, so at most 18
                // points, each kept only if the rules allow it.
                double bx = SnookerSpecs.BaulkX - 0.005 + x;
                if (sit.CanPlace(bx, z))
                    list.Add(new Vec3(bx, R, z));
            }
        return list;
    }

    // ------------------------------------------------------------ candidati

    private sealed record Candidate(Vec3? Place, CueShot Shot, string Kind);

    /// <summary>Apertura sulle rosse: un ventaglio di parametri tra cui
    /// sceglie il motore vero.</summary>
    private static List<Candidate> BreakOffs(Simulation sim, SnookerSituation sit)
    {
        var list = new List<Candidate>();
        // The cue ball is tried at z = +0.2 and z = −0.2. Each side can add 3 offsets × 3 speeds ×
        // 2 tips = 18 candidates.
        foreach (int side in new[] { 1, -1 })
        {
            double z = side * 0.2;
            if (!sit.CanPlace(SnookerSpecs.BaulkX - 0.005, z)) continue;
            var cue = new Vec3(SnookerSpecs.BaulkX - 0.005, R, z);
            // la rossa più avanzata, dal lato della bianca
            int pick = Enumerable.Range(1, 15).Where(b => sim.Balls[b].OnTable)
                .MaxBy(b => sim.Balls[b].Position.X * 10 + side * sim.Balls[b].Position.Z);
            // The key X·10 + side·Z mostly picks the red with the largest X. Z only decides
            // between reds at nearly the same depth, leaning toward the cue ball's side.
            var aim = sim.Balls[pick].Position;
            var along = (aim - cue).Horizontal;
            // A unit vector perpendicular to the cue-to-red line in the horizontal plane.
            var sideways = new Vec3(-along.Z, 0, along.X) / along.Length;
            foreach (double off in new[] { 0.8, 0.86, 0.92 })
            {
                // The ghost is offset sideways by 0.8–0.92 of two radii, so the cue ball only
                // clips the red instead of striking it full.
                var ghost = aim + sideways * (side * off * 2 * R);
                var dir = (ghost - cue).Horizontal;
                double yaw = Math.Atan2(dir.Z, dir.X);
                foreach (double speed in new[] { 3.8, 4.6, 5.4 })
                    foreach (double tip in new[] { 0.0, side * 0.3 })
                        list.Add(new Candidate(cue, new CueShot(yaw, 0.05, tip, 0, speed, 0),
                            "apertura"));
            }
        }
        return list;
    }

    private static string PocketName(PocketHole h) => h.Corner ? "nell'angolo" : "in centrale";

    /// <summary>Colpi sulle bilie legali, trovati per geometria: il punto
    /// fantasma per ogni buca libera, da ogni posizione di partenza. Il motore
    /// vero giudica.</summary>
    private static List<Candidate> Pots(Simulation sim, SnookerSituation sit)
    {
        var list = new List<Candidate>();
        var cue = sim.Balls[0].Position;
        var starts = Starts(sit);
        foreach (int b in sit.On)
        {
            var rb = sim.Balls[b].Position;
            foreach (var h in sim.Geometry.Holes)
            {
                // dH is the distance from the ball to the pocket centre. The clearance check stops
                // half a pocket radius short of that centre.
                var toH = (h.Center - rb).Horizontal;
                double dH = toH.Length;
                var u = toH / dH;
                if (!SnookerRules.Clear(sim, rb, h.Center - u * h.Radius * 0.5, b)) continue;
                // The ghost point sits two radii behind the ball on the line away from the pocket.
                var ghost = rb - u * (2 * R);
                foreach (Vec3? start in starts)
                {
                    var p = start ?? cue;
                    if (!SnookerRules.Clear(sim, p, ghost, b)) continue;
                    var along = (ghost - p).Horizontal;
                    double len = along.Length;
                    // This skips a start lying on the ghost point, where the direction would
                    // divide by zero.
                    if (len < 1e-6) continue;
                    var d = along / len;
                    // cut is the cosine between cue travel and ball-to-pocket direction. Below 0.3
                    // (about 72.5°) the pot is dropped.
                    double cut = Vec3.Dot(d, u);
                    if (cut < 0.3) continue;     // sul sottile non c'è colpo
                    double yaw = Math.Atan2(d.Z, d.X);
                    double gap = Math.Sqrt(0.12 * (dH + 0.4));
                    // For example, dH 0.6, cut 1 and len 0.5 give gap ≈ 0.346 and gospeed ≈ 0.408.
                    // Factors 1.0, 1.6 and 2.4 then give 0.6 (after the clamp), 0.653 and 0.979.
                    var gospeed = 1.25 * Math.Sqrt(Math.Pow(gap / Math.Max(cut, 0.35), 2) + 0.12 * len) / 1.3;
                    foreach (double k in new[] { 1.0, 1.6, 2.4 })
                        foreach (double tipHeight in new[] { 0.0, 0.35, -0.35 })
                            list.Add(new Candidate(start,
                                new CueShot(yaw, 0.05, 0, tipHeight,
                                    Math.Clamp(gospeed * k, 0.6, 6.0), 0),
                                "la " + SnookerSpecs.Name(b) + " " + PocketName(h)));
                }
            }
        }
        return list;
    }

    /// <summary>Colpi al sicuro: tocchi dolci sulle bilie legali più vicine
    /// alla bianca, con piccole deviazioni.</summary>
    private static List<Candidate> Safeties(Simulation sim, SnookerSituation sit)
    {
        var list = new List<Candidate>();
        // Only the first legal placement is used, or the current position if there is none. Each
        // of the five nearest clear balls yields 5 deviations × 3 speeds.
        var start = Starts(sit).FirstOrDefault();
        var cue = start ?? sim.Balls[0].Position;
        foreach (int b in sit.On.OrderBy(b => (sim.Balls[b].Position - cue).LengthSquared).Take(5))
        {
            Vec3 p = sim.Balls[b].Position;
            if (!SnookerRules.Clear(sim, cue, p, b)) continue;
            double yaw = Math.Atan2(p.Z - cue.Z, p.X - cue.X);
            foreach (double dev in new[] { 0.0, 1.5, -1.5, 3.0, -3.0 })
                foreach (double k in new[] { 1.0, 1.8, 2.8 })
                    list.Add(new Candidate(start,
                        new CueShot(yaw + dev * Math.PI / 180, 0.05, 0, 0, k, 0),
                        "sicurezza sulla " + SnookerSpecs.Name(b)));
        }
        return list;
    }

    /// <summary>Le bilie legali alla mossa successiva.</summary>
    private static List<int> NextOn(Simulation after, SnookerSituation sit, bool potted)
    {
        // Potting a red moves the target to any colour. A colour moves it back to red, or to the
        // sequence from yellow once the reds are gone. Potting in the sequence advances it. A miss
        // resets everything except the sequence.
        bool reds = Enumerable.Range(1, 15).Any(b => after.Balls[b].OnTable);
        var target = sit.Target;
        int seq = sit.SequenceColour;
        if (potted)
        {
            if (target == SnookerTarget.Red) target = SnookerTarget.AnyColour;
            else if (target == SnookerTarget.AnyColour)
                target = reds ? SnookerTarget.Red : SnookerTarget.Sequence;
            else seq++;
            // il passo dal libero alla sequenza comincia dalla gialla
            if (sit.Target == SnookerTarget.AnyColour && target == SnookerTarget.Sequence)
                seq = SnookerSpecs.Yellow;
        }
        else
        {
            // sul mancato si riparte dalle rosse o dalla sequenza, dalla gialla
            if (target != SnookerTarget.Sequence)
            {
                target = reds ? SnookerTarget.Red : SnookerTarget.Sequence;
                seq = SnookerSpecs.Yellow;
            }
        }
        // Passing black leaves no ball on, so nothing is easy for the next visit.
        if (seq > SnookerSpecs.Black) return [];
        return SnookerRules.BallsOn(new SnookerState(0, target, seq, false, false),
            b => after.Balls[b].OnTable);
    }

    /// <summary>
    /// A foul scores −10·penalty − 20, so a penalty of 4 gives −60.
    /// </summary>
    private static double Value(Simulation after, SnookerVerdict v, SnookerSituation sit)
    {
        if (v.Foul) return -10 * v.Penalty - 20;
        double val = 10 * v.Points;
        if (v.Continue)
        {
            var nxt = NextOn(after, sit, true);
            double lib = EasyShots(after, nxt).Sum(b => 4 + SnookerSpecs.Value(b));
            // For example, a red (1 point) leaving easy black and pink gives lib = 11 + 10 = 21,
            // so 10 + 10 + 21 = 41. No easy follow-up costs 15.
            return val + 10 + Math.Min(lib, 40) - (lib == 0 ? 15 : 0);
        }
        var oppOn = NextOn(after, sit, false);
        double opp = EasyShots(after, oppOn).Sum(b => 4 + SnookerSpecs.Value(b));
        var cue = after.Balls[0];
        double dist = 0;
        if (cue.OnTable && oppOn.Count > 0)
            dist = oppOn.Min(b => (after.Balls[b].Position - cue.Position).Length);
        // When the turn passes, each easy ball left for the opponent costs, and distance from the
        // cue ball helps. With no easy ball and a nearest ball on at 1.2, the score is −5 + 4.8 =
        // −0.2.
        return val - 5 - Math.Min(opp, 40) * 1.5 + Math.Min(dist, 2.5) * 4;
    }

    /// <summary>Le bilie tra quelle date con una buca e un tiro franchi e
    /// facili.</summary>
    private static List<int> EasyShots(Simulation sim, IReadOnlyList<int> targets)
    {
        // A ball counts once if any pocket has a cut cosine of at least 0.64 (about 50°), a ghost
        // at least 0.05 away, and clear paths from ball to pocket and from cue ball to ghost.
        var easy = new List<int>();
        var cb = sim.Balls[0];
        if (!cb.OnTable) return easy;
        var cue0 = cb.Position;
        foreach (int t in targets)
        {
            var rb = sim.Balls[t].Position;
            foreach (var h in sim.Geometry.Holes)
            {
                var toH = (h.Center - rb).Horizontal;
                var u = toH.Normalized();
                var ghost = rb - u * (2 * R);
                var along = (ghost - cue0).Horizontal;
                if (along.Length < 0.05) continue;
                if (Vec3.Dot(along.Normalized(), u) < 0.64) continue;
                if (!SnookerRules.Clear(sim, rb, h.Center, t)) continue;
                if (!SnookerRules.Clear(sim, cue0, ghost, t)) continue;
                easy.Add(t); break;
            }
        }
        return easy;
    }

    /// <summary>
    /// This is Box–Muller for a standard normal value. u1 lies in (0, 1], so Log never receives
    /// zero.
    /// </summary>
    private static double Gauss(Random r)
    {
        double u1 = 1 - r.NextDouble(), u2 = r.NextDouble();
        return Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
    }
}
