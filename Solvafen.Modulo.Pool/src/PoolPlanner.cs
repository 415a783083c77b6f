/*
 * Chooses the computer's cue shot for pool by simulating every candidate. Plan builds break
 * candidates or straight pots plus safeties, and scores each one on a clone of the snapshot with
 * the judge delegate and Value. It adds curve and massé shots only when the best score is poor and
 * Pots recorded blocked lines, then refines the top five and reranks the top eight by averaging
 * noisy replays. It finally perturbs the winning shot with the level's error. Pots fills the
 * blocked list that Curves reads, and the judge is called from parallel loops.
 */
namespace Solvafen.Modulo.Pool;

using System.Numerics;
using Solvafen.Core.Games.Ai;
using Solvafen.Core.Mathematics;
using Solvafen.Core.Physics;

/// <summary>
/// Pianificatore del computer per il pool: genera i candidati (apertura, imbucate, sicurezze, curve e massè),
/// li valuta simulando il colpo fino all'arresto, sceglie il più robusto all'errore di esecuzione
/// e applica infine l'imprecisione del livello.
/// </summary>
public static class PoolPlanner
{
    /// <summary>
    /// Ball radius: the ghost ball sits 2R behind a target, and Clear uses about 2R as the corridor
    /// width.
    /// </summary>
    private static readonly double R = PoolSpecs.Ball.Radius;

    /// <summary>
    /// Takes the yaw and power spread from AiTuning and only the sample count from Thinking. For
    /// example, Esperto replays each of the top candidates twice with noise.
    /// </summary>
    private static (double Yaw, double Power, int Samples) Hand(AiLevel level)
    {
        var t = AiTuning.Get(level);
        int draws = Thinking(level).Samples;
        return (t.YawErrorDeg, t.PowerError, draws);
    }

    /// <summary>
    /// With zero samples, as for the two lowest levels, Plan skips the robustness pass. The default
    /// arm covers any level beyond Top.
    /// </summary>
    private static (double Yaw, double Power, int Samples) Thinking(AiLevel level) => level switch
    {
        AiLevel.Principiante => (0.8, 0.08, 0),
        AiLevel.Dilettante => (0.4, 0.05, 0),
        AiLevel.Esperto => (0.2, 0.03, 2),
        AiLevel.Asso => (0.1, 0.02, 3),
        AiLevel.Campione => (0.05, 0.012, 4),
        AiLevel.Top => (0.03, 0.008, 5),
        _               => (0.015, 0.005, 6)
    };

    /// <summary>
    /// Given the same seed and inputs, the result is repeatable: parallel work writes to fixed
    /// slots and each noisy replay draws from its own seeded Random.
    /// </summary>
    public static PlannedShot Plan(Simulation snapshot, PoolSituation sit,
        Func<Simulation, PoolVerdict> judge, AiLevel level, int seed, CancellationToken ct = default)
    {
        var hand = Hand(level);
        var rng = new Random(seed);
        int sims = 0;
        // Works on a clone so the shared snapshot is never changed. The yaw error is in radians
        // and the power error is a relative factor on cue speed.
        double Eval(Candidate? cand, double yawErr, double powErr)
        {
            var s = snapshot.Clone();
            if (cand is { Place: { } p }) s.PlaceBall(0, p.X, p.Z);
            s.BeginShot();
            s.Strike(0, cand!.Shot with { Yaw = cand.Shot.Yaw + yawErr, CueSpeed = cand.Shot.CueSpeed * (1 + powErr) });
            s.RunToRest();
            // Eval runs inside Parallel.For, so the count of simulations must be incremented
            // atomically.
            Interlocked.Increment(ref sims);
            return Value(s, judge(s), sit);
        }
        // valutazione in parallelo
        List<(Candidate C, double V)> Score(IReadOnlyList<Candidate> list)
        {
            // Each score is stored at its index, so the pairing with list stays correct whatever
            // the thread order.
            var sc = new double[list.Count];
            Parallel.For(0, list.Count, new ParallelOptions { CancellationToken = ct },
                i => sc[i] = Eval(list[i], 0, 0));
            return list.Select((c, i) => (c, sc[i])).ToList();
        }

        // Pots fills this with pot lines that are open to the pocket but obstructed from the fixed
        // cue ball.
        var blocked = new List<(int Target, PocketHole Hole, Vec3 Ghost, Vec3 Dir, double Dist)>();
        var cands = sit.IsBreak ? Breaks(snapshot, sit) : Pots(snapshot, sit, blocked);
        // Safeties always returns at least one candidate, so scored[0] exists for a non-break
        // shot.
        if (!sit.IsBreak) cands = [.. cands, .. Safeties(snapshot, sit)];
        var scored = Score(cands).OrderByDescending(x => x.V).ToList();
        // In group play a clean pot that keeps the turn scores at least 25 (20 + 15 − 10), so a
        // best value below 15 means no such pot was found.
        if (!sit.IsBreak && level >= AiLevel.Asso && scored[0].V < 15 && blocked.Count > 0)
        {
            // curve sulle imbucate bloccate: solo come ripiego, dal livello Asso in su
            scored = scored.Concat(Score(Curves(snapshot, blocked))).OrderByDescending(x => x.V).ToList();
        }
        // raffinamento locale (direzione e potenza) intorno ai migliori candidati
        if (!sit.IsBreak)
        {
            // Twelve variants per candidate: yaw shifted by ±0.1° or ±0.2°, each at 90%, 100% or
            // 110% speed. Place and Kind are kept.
            IEnumerable<Candidate> Local((Candidate C, double V) x) =>
                from dy in new[] { -0.2, -0.1, 0.1, 0.2 }
                from k in new[] { 0.9, 1.0, 1.1 }
                select x.C with { Shot = x.C.Shot with { Yaw = x.C.Shot.Yaw + dy * Math.PI / 180, CueSpeed = x.C.Shot.CueSpeed * k } };
            // The top five candidates yield up to 60 extra simulations.
            var extra = scored.Take(5).SelectMany(Local).ToList();
            scored = scored.Concat(Score(extra)).OrderByDescending(x => x.V).ToList();
        }
        var best = scored[0];
        if (hand.Samples > 0)
        {
            // scelta per valore atteso sotto errore di esecuzione: punta all'area robusta, non alla sola cima
            var top = scored.Take(8).ToList();
            var robust = new double[top.Count];
            Parallel.For(0, top.Count, new ParallelOptions { CancellationToken = ct }, i =>
            {
                // The seed depends on the index, so the noise for a candidate does not depend on
                // scheduling.
                var lr = new Random(seed + 31 * i);
                // The noiseless score counts as one sample. At Asso, with three samples, the
                // result is (V + e1 + e2 + e3) / 4.
                double acc = top[i].V;
                for (int k = 0; k < hand.Samples; k++)
                    acc += Eval(top[i].C, Gauss(lr) * hand.Yaw * Math.PI / 180, Gauss(lr) * hand.Power);
                robust[i] = acc / (hand.Samples + 1);
            });
            int bi = Enumerable.Range(0, top.Count).MaxBy(i => robust[i]);
            // From here on, best.V holds the averaged score, not the noiseless one.
            best = (top[bi].C, robust[bi]);
        }
        var cand = best.C;

        // err scales all four final perturbations, and miss is passed on unchanged to PlannedShot.
        var (err, miss) = AiTuning.Roll(level, rng);
        var tune = AiTuning.Get(level);
        // Speed is clamped to 0.2–8.0 and both tip offsets to ±0.5 after the noise is added.
        var sh = cand.Shot with
        {
            Yaw = cand.Shot.Yaw + Gauss(rng) * hand.Yaw * err * Math.PI / 180,
            CueSpeed = Math.Clamp(cand.Shot.CueSpeed * (1 + Gauss(rng) * hand.Power * err), 0.2, 8.0),
            TipSide = Math.Clamp(cand.Shot.TipSide + Gauss(rng) * tune.TipError * err, -0.5, 0.5),
            TipHeight = Math.Clamp(cand.Shot.TipHeight + Gauss(rng) * tune.TipError * err, -0.5, 0.5)
        };
        // Returns both the perturbed shot and the intended one, plus any cue placement reduced to
        // X and Z.
        return new PlannedShot(sh, cand.Shot, cand.Place is { } pl ? (pl.X, pl.Z) : null, best.V, cand.Kind, sims, miss);
    }

    /// <summary>
    /// A null Place leaves the cue ball where it lies. Kind is the descriptive label.
    /// </summary>
    private sealed record Candidate(Vec3? Place, CueShot Shot, string Kind);

    // ---------------- CANDIDATI ----------------

    private static List<Candidate> Breaks(Simulation sim, PoolSituation sit)
    {
        var list = new List<Candidate>();
        var foot = PoolSpecs.FootSpot;
        // Five lateral spots on a line just behind the head string, skipping any the situation
        // forbids.
        foreach (double zb in new[] { 0.0, 0.12, -0.12, 0.25, -0.25 })
        {
            double x = PoolSpecs.HeadString - 0.02;
            if (!sit.CanPlace(x, zb)) continue;
            // FootSpot's Y component serves as the table Z coordinate here.
            double baseYaw = Math.Atan2(foot.Y - zb, foot.X - x);
            // Three yaw offsets times two powers give six shots per spot, up to 30 in all.
            foreach (double dy in new[] { -0.3, 0.0, 0.3 })
            foreach (double pow in new[] { 6.5, 7.5 })
            {
                var v = new CueShot(baseYaw + dy * Math.PI / 180, 0.03, 0, 0.05, pow, 0);
                // The cue ball is placed at height R so it rests on the cloth.
                list.Add(new Candidate(new Vec3(x, R, zb), v, "apertura"));
            }
        }
        return list;
    }

    private static string PocketName(PocketHole h) => h.Corner ? "nell'angolo" : "in centrale";

    private static List<Candidate> Pots(Simulation sim, PoolSituation sit,
        List<(int Target, PocketHole Hole, Vec3 Ghost, Vec3 Dir, double Dist)> blocked)
    {
        var list = new List<Candidate>();
        var cue0 = sim.Balls[0].Position;
        foreach (int ti in sit.Targets)
        {
            var target = sim.Balls[ti].Position;
            foreach (var hole in sim.Geometry.Holes)
            {
                // d is the horizontal distance from target to pocket centre and later sets the
                // object ball speed.
                var toPocket = (hole.Center - target).Horizontal;
                double d = toPocket.Length;
                var pocketDir = toPocket / d;
                // la bersaglio deve avere via libera fino a metà buca; la bianca e la bersaglio stessa non sono ostacoli
                if (!Clear(sim, target, hole.Center - pocketDir * hole.Radius * 0.5, 0, ti)) continue;
                // The ghost ball is where the cue ball's centre must be at contact to send the
                // target along pocketDir.
                var ghost = target - pocketDir * (2 * R);
                var places = new List<Vec3?>();
                // Tries three angles times two distances, six spots in all, each rotated within
                // the XZ plane around the pot line.
                if (sit.BallInHand)
                {
                    // palla in mano: posizioni dietro la palla fantasma, in linea o ruotate di ±25°
                    foreach (double deg in new[] { 0.0, 25.0, -25.0 })
                    foreach (double back in new[] { 0.25, 0.45 })
                    {
                        double a = deg * Math.PI / 180;
                        var rot = new Vec3(pocketDir.X * Math.Cos(a) - pocketDir.Z * Math.Sin(a), 0,
                            pocketDir.X * Math.Sin(a) + pocketDir.Z * Math.Cos(a));
                        var spot = ghost - rot * back;
                        if (sit.CanPlace(spot.X, spot.Z) && Clear(sim, spot, ghost, 0, ti))
                            places.Add(new Vec3(spot.X, R, spot.Z));
                    }
                }
                else places.Add(null);
                foreach (var place in places)
                {
                    var start = place ?? cue0;
                    // Placed spots were already checked for clearance, so only the fixed cue
                    // position can end up blocked.
                    if (!place.HasValue && !Clear(sim, start, ghost, 0, ti))
                    {
                        blocked.Add((ti, hole, ghost, pocketDir, d));
                        continue;
                    }
                    var aim = (ghost - start).Horizontal;
                    double dist = aim.Length;
                    if (dist < 1e-6) continue;
                    var aimDir = aim / dist;
                    // cut is the cosine between the aim and the pot line. Below 0.25 the cut is
                    // thinner than about 75.5°, and the candidate is dropped.
                    double cut = Vec3.Dot(aimDir, pocketDir);
                    if (cut < 0.25) continue;
                    double yaw = Math.Atan2(aimDir.Z, aimDir.X);
                    double objSpeed = Math.Sqrt(0.12 * (d + 0.4));
                    // Thin cuts need more speed, capped by the 0.35 floor on the divisor. With d =
                    // 1, cut = 1 and dist = 1, speed ≈ 0.516. The multipliers then give 0.6 (after
                    // clamping), 0.83 and 1.24.
                    double speed = 1.25 * Math.Sqrt(Math.Pow(objSpeed / Math.Max(cut, 0.35), 2) + 0.12 * dist) / 1.30;
                    // Three speed multipliers times three tip offsets give nine shots per cue
                    // position.
                    foreach (double m in new[] { 1.0, 1.6, 2.4 })
                    foreach (double tip in new[] { 0.0, 0.35, -0.35 })
                        list.Add(new Candidate(place, new CueShot(yaw, 0.05, 0, tip, Math.Clamp(speed * m, 0.6, 6.5), 0),
                            $"la {ti} {PocketName(hole)}"));
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Curve e massè per le imbucate bloccate: per le due più vicine alla bianca prova elevazioni,
    /// effetti laterali, deviazioni e potenze diverse. La bianca non viene mai piazzata.
    /// </summary>
    private static List<Candidate> Curves(Simulation sim,
        List<(int Target, PocketHole Hole, Vec3 Ghost, Vec3 Dir, double Dist)> blocked)
    {
        var list = new List<Candidate>();
        var cue0 = sim.Balls[0].Position;
        // Only the two blocked lines whose ghost is nearest the cue ball. The same target may
        // appear twice with different pockets.
        foreach (var b in blocked.OrderBy(b => (b.Ghost - cue0).Length).Take(2))
        {
            var (ti, hole, ghost, dir, d) = b;
            var aim = (ghost - cue0).Horizontal;
            double distLine = aim.Length;
            double baseYaw = Math.Atan2(aim.Z, aim.X);
            // The same speed estimate as in Pots, with the cut taken as straight.
            double speed = 1.25 * Math.Sqrt(0.12 * (d + 0.4) + 0.12 * distLine) / 1.30;
            // 4 × 2 × 6 × 3 = 144 shots per blocked line. Only the 25° elevation gets the "con la
            // curva" label.
            foreach (double mDeg in new[] { 25.0, 35.0, 45.0, 55.0 })
                foreach (double dy in new[] { 0.45, -0.45 })
                    foreach (double dc in new[] { 4.0, 7.0, 10.0, 14.0, 18.0, 23.0 })
                        foreach (double m in new[] { 1.2, 1.8, 2.6 })
                            list.Add(new Candidate(null, new CueShot(
                                baseYaw - Math.Sign(dy) * dc * Math.PI / 180,
                                mDeg * Math.PI / 180,
                                dy,
                                -0.25,
                                Math.Clamp(speed * m, 0.8, 6.0),
                                0), $"la {ti} {PocketName(hole)} {(mDeg > 30 ? "di massè" : "con la curva")}"));
        }
        return list;
    }

    private static List<Candidate> Safeties(Simulation sim, PoolSituation sit)
    {
        var list = new List<Candidate>();
        // palla in mano: la bianca va accanto al primo bersaglio dove il piazzamento è consentito
        var cue0 = sim.Balls[0].Position;
        Vec3? place = null;
        // Tries four spots 0.3 away from each target in Targets order and keeps the first one
        // allowed. If none is allowed, the cue ball stays put.
        if (sit.BallInHand)
        {
            foreach (int ti in sit.Targets)
            {
                var t = sim.Balls[ti].Position;
                foreach (var off in new[] { new Vec3(-0.3, 0, 0), new Vec3(0.3, 0, 0), new Vec3(0, 0, 0.3), new Vec3(0, 0, -0.3) })
                {
                    if (sit.CanPlace(t.X + off.X, t.Z + off.Z)) { place = new Vec3(t.X + off.X, R, t.Z + off.Z); break; }
                }
                if (place.HasValue) break;
            }
            if (place is { } pl) cue0 = pl;
        }
        // sicurezze di base: verso ciascun bersaglio, con piccole deviazioni e tre potenze
        foreach (int ti in sit.Targets)
        {
            var t = sim.Balls[ti].Position;
            double yaw = Math.Atan2(t.Z - cue0.Z, t.X - cue0.X);
            // Five yaw offsets times three powers give 15 shots per target.
            foreach (double dy in new[] { 0.0, 1.5, -1.5, 3.0, -3.0 })
                foreach (double p in new[] { 1.2, 2.2, 3.5 })
                    list.Add(new Candidate(place, new CueShot(yaw + dy * Math.PI / 180, 0.05, 0, 0, p, 0), $"tiro sulla {ti}"));
        }
        // With no targets this fallback keeps the list non-empty.
        if (list.Count == 0) list.Add(new Candidate(place, new CueShot(0, 0.05, 0, 0, 2, 0), "tiro"));
        return list;
    }

    // ---------------- UTILITÀ ----------------

    /// <summary>
    /// Corridoio libero da a a b: nessuna palla in tavolo, escluse quelle ignorate, a meno di 2R dal segmento.
    /// </summary>
    private static bool Clear(Simulation sim, Vec3 a, Vec3 b, int ignore1, int ignore2)
    {
        var ab = (b - a).Horizontal;
        double len = ab.Length;
        // A zero-length corridor counts as clear.
        if (len < 1e-9) return true;
        var dir = ab / len;
        for (int i = 0; i < sim.Balls.Length; i++)
        {
            if (!sim.Balls[i].OnTable || i == ignore1 || i == ignore2) continue;
            var rel = (sim.Balls[i].Position - a).Horizontal;
            // Clamping the projection to the segment measures the distance to the nearest point on
            // the segment, not on the infinite line.
            double t = Math.Clamp(Vec3.Dot(rel, dir), 0, len);
            // A 2% tolerance, a threshold of 1.96R, keeps balls that barely graze the line from
            // counting as blockers.
            if ((rel - dir * t).Length < 2 * R * 0.98) return false;
        }
        return true;
    }

    /// <summary>
    /// Valore del colpo simulato: vittoria o sconfitta della partita, punteggio di apertura,
    /// gioco a rotazione, oppure palle del proprio gruppo imbucate e posizione lasciata.
    /// </summary>
    private static double Value(Simulation after, PoolVerdict v, PoolSituation sit)
    {
        int me = sit.Player;

        // win = +1000, loss = -1000
        if (v.RackWinner == me) return 1000;
        // Players are numbered 0 and 1, so 1 - me is the opponent.
        if (v.RackWinner == 1 - me) return -1000;

        if (sit.IsBreak)
        {
            // 10 per palla imbucata (esclusa la nera e la palla decisiva), -30 se fallo, +5 se si continua, -15 se si riapre
            return 10 * v.Pocketed.Count(b => b != PoolSpecs.Eight && b != sit.MoneyBall)
                 - (v.Foul ? 30 : 0) + (v.Continue ? 5 : 0) - (v.Rebreak ? 15 : 0);
        }
        if (sit.Rotation) return RotationValue(after, v);

        // A group assigned by this shot takes priority. Zero means an open table, where every ball
        // other than the eight counts as gained.
        var mine = v.AssignedGroup != 0 ? v.AssignedGroup : sit.MyGroup;
        double val = 0;
        int gained = v.Pocketed.Count(b => b != PoolSpecs.Eight && (mine == 0 || PoolSpecs.Group(b) == mine));
        // Groups are 1 and 2, so 3 - mine is the opponent's group.
        int lost = v.Pocketed.Count(b => b != PoolSpecs.Eight && mine != 0 && PoolSpecs.Group(b) == 3 - mine);
        val += 20 * gained - 6 * lost;
        // A foul ignores position entirely: two own balls and a foul give 40 − 45 = −5.
        if (v.Foul) return val - 45;
        if (v.Continue)
        {
            int easy = EasyShots(after, mine, mine == 0);
            // Rewards runout chances. Three easy shots add 15 + 9 = 24, while none adds 5.
            val += 15 + Math.Min(easy, 5) * 3 - (easy == 0 ? 10 : 0);
        }
        else
        {
            int oppG = mine == 0 ? 0 : 3 - mine;
            // Losing the turn costs 5, plus 2 for each easy shot left to the opponent, up to five
            // of them. On an open table all groups count.
            val -= 5 + Math.Min(EasyShots(after, oppG, oppG == 0), 5) * 2;
        }
        return val;
    }

    private static double RotationValue(Simulation after, PoolVerdict v)
    {
        double val = 15 * v.Pocketed.Count(b => b != v.Respot);
        if (v.Foul) return val - 60;
        // The lowest-numbered ball still on the table, not counting the cue ball, is the next
        // legal target. If none remain, the value is 0.
        int current = Enumerable.Range(1, after.Balls.Length - 1)
            .Where(b => after.Balls[b].OnTable).DefaultIfEmpty(0).Min();
        // With a single target easy is 0 or 1, so a kept turn is worth +30 or +5 and a lost one
        // −15 or −5.
        int easy = current > 0 ? EasyShots(after, [current]) : 0;
        if (!v.Continue) return val - 5 - easy * 10;
        return val + 15 + easy * 15 - (easy == 0 ? 10 : 0);
    }

    /// <summary>numero di bersagli del gruppo con un'imbucata dritta a percorso libero (any = qualsiasi gruppo; senza bersagli conta la nera)</summary>
    private static int EasyShots(Simulation sim, int group, bool any)
    {
        var targets = Enumerable.Range(1, sim.Balls.Length - 1)
            .Where(b => sim.Balls[b].OnTable && b != PoolSpecs.Eight && (any || PoolSpecs.Group(b) == group)).ToList();
        // The eight is counted only once the group is cleared, and only if it exists and is on the
        // table.
        if (targets.Count == 0 && sim.Balls.Length > PoolSpecs.Eight && sim.Balls[PoolSpecs.Eight].OnTable) targets.Add(PoolSpecs.Eight);
        return EasyShots(sim, targets);
    }

    private static int EasyShots(Simulation sim, IReadOnlyList<int> targets)
    {
        var cue = sim.Balls[0];
        // A pocketed cue ball leaves no easy shot.
        if (!cue.OnTable) return 0;
        var cue0 = cue.Position;
        int n = 0;
        foreach (int ti in targets)
        {
            var t = sim.Balls[ti].Position;
            foreach (var h in sim.Geometry.Holes)
            {
                var toP = (h.Center - t).Horizontal;
                var dir = toP.Normalized();
                var ghost = t - dir * (2 * R);
                var aim = (ghost - cue0).Horizontal;
                // Skips a cue ball sitting on the ghost and cuts thinner than about 50°, where the
                // cosine falls below 0.64.
                if (aim.Length < 0.05 || Vec3.Dot(aim.Normalized(), dir) < 0.64) continue;
                // Each target counts at most once, at the first pocket that works. The pot line
                // must be open up to the pocket centre.
                if (Clear(sim, t, h.Center, 0, ti) && Clear(sim, cue0, ghost, 0, ti)) { n++; break; }
            }
        }
        return n;
    }

    private static double Gauss(Random r)
    {
        // Box–Muller: 1 − NextDouble lies in (0, 1], so Log never sees zero. The result is a
        // standard normal draw.
        double u1 = 1 - r.NextDouble(), u2 = r.NextDouble();
        return Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
    }
}
