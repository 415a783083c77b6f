using Solvafen.Core.Mathematics;
using Solvafen.Core.Physics;
using Solvafen.Core.Specs;

namespace Solvafen.Core.Games.Ai;

/// <summary>
/// Motore di ricerca del colpo. Genera candidati geometrici, li verifica con una
/// replica della fisica e sceglie quello col miglior valore atteso:
///   1. candidati larghi (diretti, di sponda, difensivi, massè);
///   2. ogni tiro provato più volte con rumore di esecuzione, valutato col rischio
///      (punti al netto della dispersione) e col *pericolo del lascito*;
///   3. il candidato migliore scelto e rifinito col rumore dello stesso esecutore.
/// </summary>
public static class ShotPlanner
{
    public static int MaxThreads { get; set; } = Math.Max(1, Environment.ProcessorCount - 2);

    public static PlannedShot Plan(Simulation snapshot, ShotContext ctx, Func<Simulation, ShotContext, ShotResult> evaluate,
        AiLevel level, int seed, CancellationToken ct = default)
    {
        // Level selects the whole profile: number of samples, refinements, powers, leave weight
        // and noise all come from it.
        var profile = AiProfile.For(level);
        // One seeded generator drives perception, sampling, refinement and execution noise, so the
        // same seed and table give the same planned shot.
        var rnd = new Random(seed);
        int sims = 0;
        (double X, double Z)? handChoice = null;

        // Percezione unica: lo stesso errore vale per tutta la scelta.
        snapshot = snapshot.Clone();
        // The clone is perturbed once, before any search, so every candidate and every hand spot
        // is judged against the same misread table and the comparison between them stays fair.
        Perceive(snapshot.Params, profile.PerceptionError, rnd);

        Simulation table = snapshot;
        if (ctx.FromHand)
        {
            // Bilia in mano: ogni posizione candidata è valutata con una ricerca ridotta;
            // vince quella col miglior colpo, altrimenti la prima posizione proposta.
            var spots = HandSpots(snapshot, ctx, profile.HandPositions, rnd);
            // Hand spots use a reduced search: one replica, no refinement, no reply and only the
            // first three powers, since this search is repeated for every spot.
            var cheapProfile = profile with
            {
                RobustnessSamples = 1,
                Refinements = 0,
                LookAhead = false,
                Powers = profile.Powers.Take(3).ToArray()
            };
            // Starts at negative infinity so the first spot with any candidate wins even if its
            // best value is negative.
            var bestValue = double.NegativeInfinity;
            foreach (var (x, z) in spots)
            {
                ct.ThrowIfCancellationRequested();
                var trial = snapshot.Clone(); trial.PlaceBall(ctx.Shooter, x, z);
                // Each spot is capped at 25 candidates, which keeps Search off the staged path
                // reserved for budgets of 100 or more.
                var ranked = Search(trial, ctx, evaluate, cheapProfile, rnd, ct, ref sims, 25);
                if (ranked.Count > 0 && ranked[0].Value > bestValue)
                {
                    bestValue = ranked[0].Value;
                    handChoice = (x, z);
                }
            }
            // If no spot produced a candidate, the spot closest to the square's centre is used;
            // when no spot is free at all handChoice stays null and the ball is not moved.
            if (spots.Count > 0) handChoice ??= spots[0];
            table = snapshot.Clone();
            if (handChoice.HasValue) table.PlaceBall(ctx.Shooter, handChoice.Value.X, handChoice.Value.Z);
        }

        var scored = Search(table, ctx, evaluate, profile, rnd, ct, ref sims, profile.MaxCandidates);

        if (scored.Count == 0) // tavolo bloccato o biglia incastrata: colpo diretto alla cieca
        {
            // Fallback when nothing survives generation: aim at the opponent's ball with a slight
            // elevation, no spin and a fixed speed of 1.5.
            var shot = new CueShot(AimAt(table, ctx.Shooter, 1 - ctx.Shooter), 0.05, 0, 0, 1.5);
            var (blindScale, blindLucky) = AiTuning.Roll(level, rnd);
            return new PlannedShot(Execute(shot, profile, rnd, blindScale), shot, handChoice, 0, "diretto", sims, blindLucky);
        }

        // Seconda semi-mossa: i profili con LookAhead leggono anche la risposta, ma solo
        // sui primi candidati (costerebbe |candidati| × |risposte| simulazioni).
        if (profile.LookAhead)
        {
            // The reply profile is chosen by level, and its leave weight is zero, so the reply
            // score is pure points with no dispersion penalty.
            var reply = profile.Level <= AiLevel.Asso
                ? AiProfile.For(AiLevel.Dilettante) with { Refinements = 0, LeaveWeight = 0, Powers = new[] { 0.9, 1.2, 1.6 } }
                : AiProfile.For(AiLevel.Esperto) with { Refinements = 0, LeaveWeight = 0, RobustnessSamples = 1 };
            // Only the first six candidates that kept an end state are rescored; the end state and
            // result come from the exact replica in Score.
            var top = scored.Take(6).Where(s => s.End is not null && s.Result is not null).ToList();
            var rescored = new List<Scored>();
            foreach (var s in top)
            {
                ct.ThrowIfCancellationRequested();
                var opp = OpponentBest(s.End!, s.Result!, ctx, evaluate, reply, rnd, ct, ref sims);
                // Half the leave danger is added back here because the leave term was removed when
                // Value was replaced with Points.
                var danger = 0.5 * profile.LeaveWeight * LeaveDanger(s.End!, ctx, s.Result!);
                // Opponent points below zero are ignored, so a reply that only fouls never raises
                // this shot's value.
                rescored.Add(s with { Value = s.Points - 0.9 * Math.Max(0, opp) - danger });
            }
            // Rescored candidates are merged with the rest and sorted again, so a top candidate
            // can drop below one that was never rescored.
            scored = rescored.Concat(scored.Skip(top.Count)).OrderByDescending(s => s.Value).ToList();
        }

        var best = scored[0];
        var (errorScale, lucky) = AiTuning.Roll(level, rnd);
        return new PlannedShot(Execute(best.C.Shot, profile, rnd, errorScale), best.C.Shot, handChoice, best.Value, best.C.Kind, sims, lucky);
    }

    /// <summary>Una valutazione della scelta, ordinata per valore decrescente. Riusata dal
    /// turno reale e dalla ricorsione della risposta simulata.</summary>
    private static List<Scored> Search(Simulation table, ShotContext ctx, Func<Simulation, ShotContext, ShotResult> evaluate,
        AiProfile profile, Random rnd, CancellationToken ct, ref int sims, int maxCandidates)
    {
        var candidates = Generate(table, ctx, profile, rnd);

        // Profili alti con budget pieno: ricerca a stadi per linea. Altrimenti difensivi
        // sempre inclusi nel budget, poi il resto a campione casuale.
        if (profile.Level >= AiLevel.Esperto && maxCandidates >= 100)
            return SearchByLines(table, ctx, evaluate, profile, candidates, rnd, ct, ref sims);

        if (candidates.Count > maxCandidates)
        {
            // Defensive shots are kept whole, so when they alone exceed the budget the result is
            // longer than maxCandidates and no other shot survives.
            var defences = candidates.Where(c => c.Kind.StartsWith("difesa")).ToList();
            // Sorting by a random key gives a shuffle driven by the shared generator, so the
            // sample repeats for the same seed.
            var others = candidates.Where(c => !c.Kind.StartsWith("difesa"))
                .OrderBy(_ => rnd.Next()).Take(Math.Max(0, maxCandidates - defences.Count)).ToList();
            candidates = defences.Concat(others).ToList();
        }

        var scored = Score(table, ctx, evaluate, profile, candidates, rnd.Next(), ct, ref sims);

        // Finalista: rifinisci intorno ai migliori col rumore dello stesso esecutore.
        if (profile.Refinements > 0 && scored.Count > 0)
        {
            var refined = new List<Candidate>();
            // Refinement budget is spread as eight variants per finalist, on at least one
            // finalist: with Refinements = 20, two finalists and eight plus eight variants.
            foreach (var s in scored.Take(Math.Max(1, profile.Refinements / 8)))
            {
                for (int i = 0; i < 8 && refined.Count < profile.Refinements; i++)
                {
                    refined.Add(s.C with
                    {
                        Shot = s.C.Shot with
                        {
                            Yaw = s.C.Shot.Yaw + Gauss(rnd) * 0.6 * Math.PI / 180.0,
                            CueSpeed = Math.Clamp(s.C.Shot.CueSpeed * (1 + Gauss(rnd) * 0.12), 0.4,
                                s.C.Kind.Contains("colpo forte") || table.PinCount == 0 ? 7.0 : profile.MaxCueSpeed),
                            TipHeight = Math.Clamp(s.C.Shot.TipHeight + Gauss(rnd) * 0.1, -0.5, 0.5),
                        },
                    });
                }
            }
            // Refined variants are scored together with the originals, so a variant only wins if
            // it actually beats its parent.
            scored = scored.Concat(Score(table, ctx, evaluate, profile, refined, rnd.Next(), ct, ref sims))
                .OrderByDescending(s => s.Value).ToList();
        }

        return scored;
    }

    /// <summary>
    /// Ricerca a stadi per i profili alti:
    ///   1. candidati raggruppati per linea (tipo e direzione arrotondata), con un
    ///      rappresentante per linea;
    ///   2. passata larga (una replica) sui rappresentanti;
    ///   3. passata di precisione su tutte le varianti delle linee migliori, dirette e difensive;
    ///   4. i migliori rivalutati con più repliche;
    ///   5. varianti di esecuzione (direzione e potenza) sui migliori colpi a punti.
    /// </summary>
    private static List<Scored> SearchByLines(Simulation table, ShotContext ctx, Func<Simulation, ShotContext, ShotResult> evaluate,
        AiProfile profile, List<Candidate> all, Random rnd, CancellationToken ct, ref int sims)
    {
        // 1) Rappresentante per linea: potenza più vicina a quella misurata, effetto minimo.
        var groups = all.GroupBy(ShotKey).ToList();
        // The representative is the variant whose speed ratio to the measured speed is closest to
        // 1 with the least spin; the floor of 0.3 avoids dividing by a tiny measured speed.
        var representatives = groups
            .Select(g => g.OrderBy(c => Math.Abs(c.Shot.CueSpeed / Math.Max(c.Measured, 0.3) - 1.0)
                + Math.Abs(c.Shot.TipSide) + Math.Abs(c.Shot.TipHeight)).First())
            .ToList();

        // 2-3) Passata larga sui rappresentanti, poi precisione sulle linee scelte.
        var wide = Score(table, ctx, evaluate, profile with { RobustnessSamples = 1 }, representatives, rnd.Next(), ct, ref sims);
        // Number of point lines kept for the precision pass; half as many defensive lines are
        // added.
        int lines = profile.Level > AiLevel.Asso ? 16 : profile.Level == AiLevel.Asso ? 12 : 9;
        var chosen = wide.Where(sc => !sc.C.Kind.StartsWith("difesa")).Take(lines)
            .Concat(wide.Where(sc => sc.C.Kind.StartsWith("difesa")).Take(lines / 2))
            .Select(sc => ShotKey(sc.C)).ToHashSet();
        var precision = groups.Where(g => chosen.Contains(g.Key)).SelectMany(g => g).ToList();
        // Precision scores every variant of the chosen lines with at most two replicas.
        var preciseScored = Score(table, ctx, evaluate, profile with { RobustnessSamples = Math.Min(2, profile.RobustnessSamples) }, precision, rnd.Next(), ct, ref sims);

        // 4) Top di precisione alla robustezza piena.
        const int finalCount = 12;
        // Only profiles with more than two samples rescore the top twelve, with one replica beyond
        // the profile; lines dropped after the wide pass remain in the list with their
        // single-replica score.
        var scored = (profile.RobustnessSamples > 2
                ? Score(table, ctx, evaluate, profile with { RobustnessSamples = profile.RobustnessSamples + 1 }, preciseScored.Take(finalCount).Select(x => x.C).ToList(), rnd.Next(), ct, ref sims)
                : preciseScored.Take(finalCount).ToList())
            .Concat(preciseScored.Skip(finalCount))
            .Concat(wide.Where(sc => !chosen.Contains(ShotKey(sc.C)))).OrderByDescending(sc => sc.Value).ToList();

        // 5) Varianti di esecuzione sui migliori colpi a punti: più varianti quando la
        // bilia avversaria è vicina al centro o al pallino.
        var oppPos = table.Balls[1 - ctx.Shooter].Position.Horizontal;
        // Risk: the opponent's ball within 0.35 of the centre, or within 0.25 of the red.
        var risk = oppPos.Length < 0.35 || (table.Balls[BallIds.Pallino].OnTable && (oppPos - table.Balls[BallIds.Pallino].Position.Horizontal).Length < 0.25);
        // Number of point shots that get execution variants: higher levels and risky positions get
        // more, and below Asso none unless risky.
        int fine = profile.Level > AiLevel.Asso ? (risk ? 4 : 2) : profile.Level == AiLevel.Asso ? (risk ? 3 : 1) : (risk ? 1 : 0);
        if (fine > 0)
        {
            var fineTuned = new List<Candidate>();
            foreach (var s in scored.Where(x => x.Points > 0).OrderByDescending(x => x.Points).Take(fine))
            {
                var yawOffsets = profile.Level > AiLevel.Asso
                    ? new[] { -0.2, -0.12, -0.06, -0.03, 0.0, 0.03, 0.06, 0.12, 0.2 }
                    : new[] { -0.3, -0.2, -0.1, 0.0, 0.1, 0.2, 0.3 };
                var speedScalings = new[] { 0.94, 1.0, 1.06 };
                foreach (var dy in yawOffsets)
                    foreach (var ds in speedScalings)
                        if (dy != 0 || ds != 1)
                            fineTuned.Add(s.C with
                            {
                                Shot = s.C.Shot with
                                {
                                    Yaw = s.C.Shot.Yaw + dy * Math.PI / 180.0,
                                    CueSpeed = Math.Min(s.C.Kind.Contains("colpo forte") || table.PinCount == 0 ? 7.0 : profile.MaxCueSpeed, s.C.Shot.CueSpeed * ds),
                                },
                            });
            }
            if (fineTuned.Count > 0)
                scored = scored.Concat(Score(table, ctx, evaluate, profile, fineTuned, rnd.Next(), ct, ref sims))
                    .OrderByDescending(sc => sc.Value).ToList();
        }
        return scored;
    }

    /// <summary>Valuta ogni candidato con N repliche: la prima col colpo esatto, le altre
    /// con rumore di esecuzione. Robustezza = media meno penalità per la dispersione;
    /// stato finale ed esito vengono dalla prima replica.</summary>
    private static List<Scored> Score(Simulation table, ShotContext ctx, Func<Simulation, ShotContext, ShotResult> evaluate,
        AiProfile profile, List<Candidate> candidates, int seed, CancellationToken ct, ref int sims)
    {
        // Results are written into an array by index, so the order does not depend on thread
        // timing.
        var results = new Scored[candidates.Count];
        int local = 0;
        Parallel.For(0, candidates.Count, new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = MaxThreads }, i =>
        {
            // Each candidate gets its own generator from the seed and its index, with 7919 as the
            // step: results stay reproducible whatever the thread count.
            var crnd = new Random(seed + i * 7919);
            double sum = 0, sum2 = 0, points = 0;
            Simulation? firstEnd = null;
            ShotResult? firstRes = null;
            for (int r = 0; r < profile.RobustnessSamples; r++)
            {
                // Replica 0 is the exact shot, so the end state and result kept for the reply
                // search are not blurred by noise.
                var shot = r == 0 ? candidates[i].Shot : Execute(candidates[i].Shot, profile, crnd);
                var (v, p, end, rres) = Simulate(table, ctx, evaluate, profile, shot, candidates[i].Measured);
                sum += v; sum2 += v * v; points += p;
                if (r == 0) { firstEnd = end; firstRes = rres; }
                // Simulations are counted in a shared local and added to the ref counter after the
                // loop, since a ref parameter cannot be used inside the lambda.
                Interlocked.Increment(ref local);
            }
            int n = profile.RobustnessSamples;
            double mean = sum / n;
            // Population standard deviation; the floor at zero guards against a slightly negative
            // variance from rounding.
            double std = n > 1 ? Math.Sqrt(Math.Max(0, sum2 / n - mean * mean)) : 0;
            // Spread is penalised in proportion to the leave weight, so profiles with zero leave
            // weight use only the mean.
            double disp = 0.5 * profile.LeaveWeight;
            results[i] = new Scored(candidates[i], mean - disp * std, points / n, firstEnd, firstRes);
        });
        sims += local;
        // Null entries only occur if the parallel loop was stopped; the cancellation is thrown
        // anyway.
        return results.Where(s => s is not null).OrderByDescending(s => s.Value).ToList();
    }

    /// <summary>
    /// Esegue un colpo su una copia del tavolo fino allo stop. Restituisce il valore
    /// (punti miei − punti suoi − 3 se fallo, meno pericolo del lascito e penalità per
    /// i colpi troppo forti) e i punti netti.
    /// </summary>
    private static (double Value, double Points, Simulation End, ShotResult Result) Simulate(Simulation table, ShotContext ctx,
        Func<Simulation, ShotContext, ShotResult> evaluate, AiProfile profile, CueShot shot, double measured)
    {
        var sim = table.Clone();
        // Cap on the simulated time of each trial shot.
        sim.Params.MaxShotDuration = 12;
        sim.BeginShot();
        sim.Strike(ctx.Shooter, shot);
        sim.RunToRest();
        var res = evaluate(sim, ctx);
        // A foul costs 3 points on top of any points given away.
        var points = res.PointsToShooter - res.PointsToOpponent - (res.Foul ? 3 : 0);
        var danger = profile.LeaveWeight > 0 ? LeaveDanger(sim, ctx, res) * profile.LeaveWeight : 0;
        // The strong-shot penalty applies only on tables with pins: 4 per unit of speed ratio
        // above 1.3 and 6 per unit of speed above 3. Example: measured 1.0, speed 2.0 gives 4 ×
        // 0.7 = 2.8 before the leave weight.
        double sloppy = table.PinCount == 0 ? 0 :
            profile.LeaveWeight * (4 * Math.Max(0, shot.CueSpeed / Math.Max(measured, 0.3) - 1.3) + 6 * Math.Max(0, shot.CueSpeed - 3));
        return (points - danger - sloppy, points, sim, res);
    }

    /// <summary>
    /// Pericolo del lascito: quanto è facile, dalla posizione in cui finisce il tiro,
    /// che chi tocca dopo faccia punti. Cresce con la vicinanza della mia bilia al
    /// centro, al pallino e alla bilia avversaria; cala se la linea è coperta o se le
    /// bilie stanno su sponda; aumenta se l'avversario ha la bilia in mano.
    /// </summary>
    public static double LeaveDanger(Simulation sim, ShotContext ctx, ShotResult result)
    {
        // Without pins the leave counts for nothing: carom scoring does not use it.
        if (sim.PinCount == 0) return 0;
        var me = sim.Balls[ctx.Shooter];
        var opp = sim.Balls[1 - ctx.Shooter];
        var red = sim.Balls[BallIds.Pallino];
        // A ball off the table gives a fixed danger of 10.
        if (!me.OnTable || !opp.OnTable) return 10; // bilia fuori dal tavolo
        var m = me.Position.Horizontal;
        var o = opp.Position.Horizontal;
        double R = sim.BallSpec.Radius;
        double CushionGap(Vec3 p) =>
            Math.Min(sim.Table.HalfLength - Math.Abs(p.X), sim.Table.HalfWidth - Math.Abs(p.Z)) - R;

        double gap = m.Length;
        // 9 is a distance larger than the table, so the red term is almost zero when the red is
        // not on the table.
        double redGap = red.OnTable ? (m - red.Position.Horizontal).Length : 9;
        double oppGap = (m - o).Length;
        // Decaying terms plus a base of 4: for example my ball at the centre, far from red and
        // opponent, gives 25 + 4 = 29.
        double danger = 25 * Math.Exp(-gap / 0.35) + 8 * Math.Exp(-redGap / 0.25) + 8 * Math.Exp(-oppGap / 0.6) + 4;
        // Cover only counts when the opponent does not have ball in hand.
        if (!result.BallInHand && IsCovered(sim, o, m)) danger *= 0.25; // linea coperta da pallino o birilli
        if (CushionGap(m) < 0.02) danger *= 0.7;                        // la mia bilia su sponda
        if (CushionGap(o) < 0.03) danger *= 0.75;                       // bilia avversaria su sponda
        if (oppGap > 1.6) danger *= 0.8;
        // The ball-in-hand bonus is added after the multipliers, so it is never reduced.
        if (result.BallInHand) danger += 10; // fallo: bilia in mano all'avversario
        return danger;
    }

    /// <summary>
    /// Il segmento tra le due posizioni è coperto? Pallino entro due raggi dal segmento,
    /// oppure un birillo in piedi entro un raggio (più 5 mm).
    /// </summary>
    public static bool IsCovered(Simulation sim, Vec3 from, Vec3 to)
    {
        double R = sim.BallSpec.Radius;
        var red = sim.Balls[BallIds.Pallino];
        // The red blocks within two radii because it is a ball the size of mine; a pin only within
        // one radius plus 5 mm.
        if (red.OnTable && SegmentDistance(from, to, red.Position.Horizontal) < 2 * R) return true;
        for (int i = 0; i < sim.PinCount; i++)
            if (sim.Pins[i].OnTable && SegmentDistance(from, to, sim.PinSpotWorld(i)) < R + 0.005) return true;
        return false;
    }

    private static double SegmentDistance(Vec3 a, Vec3 b, Vec3 p)
    {
        var d = b - a;
        // The floor on the squared length avoids division by zero when the two ends coincide; then
        // the distance is from the endpoint.
        double t = Math.Clamp(Vec3.Dot(p - a, d) / Math.Max(d.LengthSquared, 1e-12), 0, 1);
        return (a + d * t - p).Length;
    }

    /// <summary>Risposta simulata: birilli fermati e rimessi in piedi, poi la ricerca
    /// dell'avversario col profilo di risposta. Restituisce i punti migliori attesi
    /// dell'avversario.</summary>
    private static double OpponentBest(Simulation end, ShotResult myResult, ShotContext myCtx,
        Func<Simulation, ShotContext, ShotResult> evaluate, AiProfile reply, Random rnd, CancellationToken ct, ref int sims)
    {
        // After a foul the reply is not searched: a fixed value of 12 is returned.
        if (myResult.BallInHand) return 12; // fallo: l'avversario ha la bilia in mano
        var sim = end.Clone();
        // Pins are stopped and fallen ones raised, so the reply search starts from a table with
        // every pin standing. The clone starts with PinDown empty, so the fallen pins are read
        // from the end state itself.
        foreach (var pin in sim.Pins) pin.Velocity = pin.AngularVelocity = Vec3.Zero;
        for (int p = 0; p < sim.PinCount; p++)
            if (end.PinDown[p] || !sim.Pins[p].OnTable) sim.PlacePin(p);
        // The reply never has ball in hand.
        var replyCtx = new ShotContext(1 - myCtx.Shooter, false, false, 0);
        var ranked = Search(sim, replyCtx, evaluate, reply, rnd, ct, ref sims, maxCandidates: 25);
        return ranked.Count > 0 ? ranked[0].Points : 0;
    }

    // ───────────────────────────── generazione ─────────────────────────────

    private static List<Candidate> Generate(Simulation table, ShotContext ctx, AiProfile profile, Random rnd)
    {
        // Without pins, a separate carom generator.
        if (table.PinCount == 0) return GenerateCarom(table, ctx, profile);

        var list = new List<Candidate>();
        int me = ctx.Shooter;
        int opp = 1 - me;
        var A = table.Balls[me].Position.Horizontal;
        var O = table.Balls[opp].Position.Horizontal;
        var red = table.Balls[BallIds.Pallino];
        double R = table.BallSpec.Radius;
        double hl = table.Table.HalfLength - R, hw = table.Table.HalfWidth - R;
        var cloth = EffectiveCloth.Compute(table.Params, table.Environment);

        // obiettivi: pieno sull'avversaria, poi (se il profilo taglia verso un obiettivo)
        // il castello, i birilli interni, i birilli esterni in fila oltre il centro per i
        // profili alti, e il pallino.
        var targets = new List<(Vec3 G, string Name)>();
        if (profile.CutsToTargets)
        {
            targets.Add((Vec3.Zero, "sul castello"));
            foreach (var c in table.Castello.Where(c => c.Kind == PinKind.Interno))
                targets.Add((new Vec3(c.PositionXZ.X, 0, c.PositionXZ.Y), "sui birilli interni"));
            if (profile.Level >= AiLevel.Esperto)
                foreach (var p in table.Castello.Where(c => c.Kind == PinKind.Esterno))
                {
                    var dir = new Vec3(p.PositionXZ.X, 0, p.PositionXZ.Y).Normalized();
                    // Direction from the centre towards the opponent's ball.
                    var towardOpp = (O - Vec3.Zero).Normalized();
                    // Below −0.85 the outer pin lies roughly on the opposite side of the centre
                    // from the opponent's ball.
                    if (Vec3.Dot(dir, towardOpp) < -0.85) // dalla parte opposta all'avversaria rispetto al centro
                        targets.Add((new Vec3(p.PositionXZ.X, 0, p.PositionXZ.Y), "in fila (filotto)"));
                }
            if (red.OnTable) targets.Add((red.Position.Horizontal, "sul pallino"));
        }
        var intended = new List<(Vec3 G, string Name)> { (O, "pieno") };
        foreach (var (g, name) in targets)
        {
            var toT = (g - O).Normalized();
            // A target on the opponent's ball gives a zero vector after normalising and is
            // skipped.
            if (toT.LengthSquared < 0.5) continue;
            // Aim point two radii behind the opponent's ball, on the line away from the target:
            // hitting it there sends the ball towards the target.
            intended.Add((O - toT * 2 * R, name));
        }

        // Geometria dell'ultimo tratto verso un obiettivo: distanza che la bilia
        // avversaria deve percorrere e coseno del taglio rispetto alla direzione di arrivo.
        (double Distance, double Cosine) ArrivalGeometry(Vec3 g, Vec3 arrival, string name)
        {
            // Full ball: fixed distance 0.5 and no cut.
            if (name == "pieno") return (0.5, 1.0);
            // The target is found again by name and by recomputing the aim point, to within 1e-6.
            var target = targets.FirstOrDefault(t => t.Name == name && (O - (t.G - O).Normalized() * 2 * R - g).Length < 1e-6);
            var toTarget = (target.G - O).Normalized();
            var incoming = (g - arrival).Normalized();
            // Cosine floor at 0.15 keeps the speed estimate finite for very thin cuts.
            return ((target.G - O).Length, Math.Max(0.15, Vec3.Dot(incoming, toTarget)));
        }

        foreach (var (g, name) in intended)
        {
            // The cut is always measured from the direct arrival at A, including for cushion
            // shots.
            var (distB, cosCut) = ArrivalGeometry(g, A, name);
            AddShots(list, profile, table, me, cloth, Yaw(A, g), PathLength(A, g), distB, cosCut,
                $"diretto {name}", 0);

            // Mirrored images give the aim points for one, two and three cushions; the same
            // cushion is never used twice in a row.
            if (profile.MaxCushions >= 1)
                foreach (var m1 in Mirrors(g, hl, hw))
                {
                    AddShots(list, profile, table, me, cloth, Yaw(A, m1.P), PathLength(A, m1.P), distB, cosCut,
                        $"una sponda {name}", 1);
                    if (profile.MaxCushions >= 2)
                        foreach (var m2 in Mirrors(m1.P, hl, hw).Where(m => m.Cushion != m1.Cushion))
                        {
                            AddShots(list, profile, table, me, cloth, Yaw(A, m2.P), PathLength(A, m2.P), distB, cosCut,
                                $"due sponde {name}", 2);
                            // Three cushions only for the full-ball shot.
                            if (profile.MaxCushions >= 3 && name == "pieno")
                                foreach (var m3 in Mirrors(m2.P, hl, hw).Where(m => m.Cushion != m2.Cushion))
                                    AddShots(list, profile, table, me, cloth, Yaw(A, m3.P), PathLength(A, m3.P), distB, cosCut,
                                        "tre sponde", 3);
                        }
                }
        }

        // Difensivo: tocchi di lato sulla bilia avversaria a varie frazioni di taglio,
        // potenze ed effetti verticali.
        if (profile.Defence)
        {
            var toO = (O - A).Normalized();
            var off = new Vec3(-toO.Z, 0, toO.X);
            bool deep = profile.Level >= AiLevel.Asso;
            var biases = deep ? new[] { -0.9, -0.75, -0.55, -0.3, 0.3, 0.55, 0.75, 0.9 } : new[] { -0.85, -0.6, 0.6, 0.85 };
            var defencePowers = deep ? new[] { 0.7, 0.9, 1.1, 1.4 } : new[] { 0.8, 1.0, 1.3 };
            var tips = deep ? new[] { 0.0, 0.3, -0.3 } : new[] { 0.0 };
            foreach (var bb in biases)
            {
                // Contact point for a lateral fraction bb: along the line it is reduced by
                // √(1−bb²), sideways it is moved by 2R·bb.
                var end = O - toO * (2 * R * Math.Sqrt(Math.Max(0, 1 - bb * bb))) + off * (2 * R * bb);
                double kv = MeasuredCueSpeed(cloth, table, PathLength(A, end), 0.4, 1 - bb * bb, 0);
                foreach (var w in defencePowers)
                    foreach (var tZ in tips)
                        Add(list, table, me, new CueShot(Yaw(A, end), 0.05, 0, tZ, Math.Min(profile.MaxCueSpeed, kv * w)),
                            "difesa: nasconde le bilie", kv);
            }
        }

        // Massè: stecca alzata ed effetto laterale, il tiro curva sul panno. Il profilo
        // più alto, se la linea diretta verso l'avversaria non è libera, prova massè
        // ampi con più angoli di stecca; altrimenti pochi massè di base.
        if (profile.Masse)
        {
            double yawBase = Yaw(A, O);
            // Base massè speed: path 1.2 times longer for the curve, then 1.4 times the estimate.
            double kvBase = MeasuredCueSpeed(cloth, table, PathLength(A, O) * 1.2, 0.5, 1.0, 0) * 1.4;
            bool unsafeBase = !SafePath(table, me, yawBase, PathLength(A, O));
            if (profile.Level > AiLevel.Asso && unsafeBase)
                foreach (var dO in new[] { -20.0, -14, -9, -5, 5, 9, 14, 20 })
                    foreach (var elevDeg in new[] { 15.0, 25, 38 })
                        foreach (var dir in new[] { -0.42, 0.42 })
                        {
                            var label = $"massè {elevDeg:0}° {(dir < 0 ? "effetto sx" : "effetto dx")}";
                            // Wide massè shots may go up to 1.25 times the profile's maximum
                            // speed.
                            var longShot = new CueShot(yawBase + dO * Math.PI / 180.0, elevDeg * Math.PI / 180.0, dir, -0.10, Math.Min(profile.MaxCueSpeed * 1.25, kvBase * (1 + elevDeg / 60.0)), 0);
                            Add(list, table, me, longShot, label, kvBase);
                        }
            else
                foreach (var dO in new[] { -10.0, -6, 6, 10 })
                    foreach (var elevDeg in new[] { 18.0, 28 })
                        Add(list, table, me, new CueShot(yawBase + dO * Math.PI / 180.0, elevDeg * Math.PI / 180.0, -Math.Sign(dO) * 0.4, -0.10, Math.Min(profile.MaxCueSpeed, kvBase)),
                            "massè", kvBase);
        }

        // Profili alti: colpo forte sui primi tiri diretti.
        if (profile.Level >= AiLevel.Asso)
            foreach (var c in list.Where(c => c.Kind.StartsWith("diretto")).Take(4).ToList())
            {
                var s = c.Shot with { CueSpeed = Math.Min(7.0, c.Measured * 2.6) };
                Add(list, table, me, s, c.Kind + " (colpo forte)", c.Measured);
            }
        return list;
    }

    /// <summary>
    /// Carambola libera (niente castello): prima la bilia avversaria o la rossa.
    /// </summary>
    private static List<Candidate> GenerateCarom(Simulation table, ShotContext ctx, AiProfile profile)
    {
        var list = new List<Candidate>();
        int me = ctx.Shooter;
        var A = table.Balls[me].Position.Horizontal;
        double R = table.BallSpec.Radius;
        double[] cuts = profile.Level switch
        {
            AiLevel.Principiante => new[] { 0.0 },
            AiLevel.Dilettante => new[] { -0.5, 0.0, 0.5 },
            AiLevel.Esperto => new[] { -0.75, -0.5, -0.25, 0.0, 0.25, 0.5, 0.75 },
            _ => new[] { -0.9, -0.8, -0.7, -0.6, -0.5, -0.4, -0.3, -0.2, -0.1, 0.0, 0.1, 0.2, 0.3, 0.4, 0.5, 0.6, 0.7, 0.8, 0.9 },
        };
        double[] powers = profile.Level switch
        {
            AiLevel.Principiante => new[] { 4.5 },
            AiLevel.Dilettante => new[] { 3.0, 4.5, 6.0 },
            AiLevel.Esperto => new[] { 3.0, 4.0, 5.0, 6.0 },
            _ => new[] { 2.5, 3.5, 4.5, 5.5, 6.5 },
        };
        double[] sides = profile.Level switch
        {
            AiLevel.Principiante => new[] { 0.0 },
            AiLevel.Dilettante => new[] { -0.3, 0.0, 0.3 },
            _ => new[] { -0.4, -0.25, 0.0, 0.25, 0.4 },
        };
        double[] tips = profile.Level <= AiLevel.Dilettante ? new[] { 0.0 } : new[] { 0.0, 0.25, -0.2 };

        // Tries the opponent's ball first, then the red (index 2).
        foreach (var targetIdx in new[] { 1 - me, BallIds.Pallino })
        {
            if (!table.Balls[targetIdx].OnTable) continue;
            var tgt = table.Balls[targetIdx].Position.Horizontal;
            var axis = (tgt - A).Normalized();
            var off = new Vec3(-axis.Z, 0, axis.X);
            var name = targetIdx == BallIds.Pallino ? "rossa" : "avversaria";
            foreach (var cut in cuts)
            {
                var end = tgt - axis * (2 * R * Math.Sqrt(Math.Max(0, 1 - cut * cut))) + off * (2 * R * cut);
                var yaw = Yaw(A, end);
                foreach (var side in sides)
                    foreach (var p in powers)
                        foreach (var tZ in tips)
                            Add(list, table, me,
                                new CueShot(yaw, 0.05, side, tZ, p),
                                $"prima la {name}, taglio {cut:+0.00;-0.00;0}{(side == 0 ? "" : side < 0 ? ", effetto sx" : ", effetto dx")}", 4.5);
            }
        }
        return list;
    }

    /// <summary>
    /// Velocità di stecca stimata perché la bilia colpita percorra il tratto voluto:
    /// velocità della bilia colpita (corretta per il taglio), poi quella della propria
    /// bilia lungo il percorso (con perdita per ogni sponda), infine il trasferimento
    /// stecca→bilia.
    /// </summary>
    private static double MeasuredCueSpeed(EffectiveCloth cloth, Simulation table, double cuePath, double targetPath, double cosCut, int cushions)
    {
        double g = table.Params.Gravity, mu = cloth.Rolling;
        // 5/7 is the speed ratio after a rolling start; the cut is floored at 0.45, and 0.97
        // stands for the loss in the impact. 0.25 is added to the target path.
        double vBalls = Math.Sqrt(2 * mu * g * (targetPath + 0.25)) / (5.0 / 7.0) / Math.Max(0.45, cosCut) / 0.97;
        // Each cushion takes a quarter of the speed.
        double vCue = Math.Sqrt(vBalls * vBalls + 2 * mu * g * cuePath) / (5.0 / 7.0) / Math.Pow(0.75, cushions);
        // Speed transfer from cue to ball according to mass and tip restitution.
        double transfer = (1 + table.Params.CueTipRestitution) * table.Params.CueMass / (table.Params.CueMass + table.BallSpec.Mass);
        return Math.Clamp(vCue / transfer, 0.3, 7.0);
    }

    private static void AddShots(List<Candidate> list, AiProfile profile, Simulation table, int me,
        EffectiveCloth cloth, double yaw, double pathLength, double targetPath, double cosCut, string kind, int cushions)
    {
        // Esperto and higher levels drop lines obstructed from the start, before the speed is
        // worked out.
        if (profile.Level >= AiLevel.Esperto && !SafePath(table, me, yaw, pathLength)) return;
        double measured = MeasuredCueSpeed(cloth, table, pathLength, targetPath, cosCut, cushions);
        foreach (var p in profile.Powers)
            foreach (var (tZ, tY) in profile.Tips)
            {
                // No side spin on direct shots.
                if (cushions == 0 && tZ != 0) continue; // effetto laterale solo nei tiri di sponda
                Add(list, table, me, new CueShot(yaw, 0.05, tZ, tY, Math.Min(profile.MaxCueSpeed, measured * p)), kind, measured);
            }
    }

    /// <summary>Il percorso dritto (con i rimbalzi sulle sponde, fino a cinque tratti)
    /// è libero da birilli in piedi e dal pallino per tutta la lunghezza indicata?</summary>
    public static bool SafePath(Simulation table, int me, double yaw, double length)
    {
        double R = table.BallSpec.Radius, hl = table.Table.HalfLength - R, hw = table.Table.HalfWidth - R;
        var start = table.Balls[me].Position.Horizontal;
        var dir = new Vec3(Math.Cos(yaw), 0, Math.Sin(yaw));
        // The length is shortened by one radius, so the check stops at the contact instead of the
        // centre of the target.
        double remaining = length - R;
        var red = table.Balls[BallIds.Pallino];
        for (int seg = 0; seg < 5 && remaining > 1e-4; seg++)
        {
            // Time to the next cushion on each axis; a component close to zero never reaches it.
            double tx = dir.X > 1e-9 ? (hl - start.X) / dir.X : dir.X < -1e-9 ? (-hl - start.X) / dir.X : double.PositiveInfinity;
            double tz = dir.Z > 1e-9 ? (hw - start.Z) / dir.Z : dir.Z < -1e-9 ? (-hw - start.Z) / dir.Z : double.PositiveInfinity;
            double t = Math.Min(Math.Min(tx, tz), remaining);
            var end = start + dir * t;
            for (int p = 0; p < table.PinCount; p++)
                if (table.Pins[p].OnTable && SegmentDistance(start, end, table.PinSpotWorld(p)) < R + 0.006) return false;
            if (red.OnTable && SegmentDistance(start, end, red.Position.Horizontal) < 2 * R) return false;
            remaining -= t;
            start = end;
            // The exact match with tx or tz decides the bounce; if remaining was the minimum, no
            // reflection happens and the loop ends.
            if (t == tx) dir = new Vec3(-dir.X, 0, dir.Z);
            else if (t == tz) dir = new Vec3(dir.X, 0, -dir.Z);
        }
        return true;
    }

    private static void Add(List<Candidate> list, Simulation table, int me, CueShot shot, string kind, double measured)
    {
        // Stecca alzata: se l'inclinazione minima per passare sopra gli ostacoli supera
        // i 40° (e quella richiesta), il colpo viene scartato.
        double elev = CueClearance.MinElevation(table, me, shot.Yaw, shot.TipSide, shot.TipHeight, shot.Elevation);
        // Discarded if the elevation needed goes above 40° and above the one requested; below that
        // the shot is kept with the raised elevation.
        if (elev > Math.Max(40 * Math.PI / 180.0, shot.Elevation + 1e-6)) return;
        if (elev > shot.Elevation + 1e-6) kind += $" (stecca alzata {elev * 180 / Math.PI:0}°)";
        list.Add(new Candidate(shot with { Elevation = elev }, kind, measured));
    }

    private static double Yaw(Vec3 from, Vec3 to) => Math.Atan2(to.Z - from.Z, to.X - from.X);
    private static double AimAt(Simulation sim, int from, int to) => Yaw(sim.Balls[from].Position, sim.Balls[to].Position);

    private static IEnumerable<(Vec3 P, int Cushion)> Mirrors(Vec3 p, double hl, double hw)
    {
        // Mirrors across the four cushions; the index tells the cushion used, so it is not
        // repeated straight away.
        yield return (new Vec3(2 * hl - p.X, 0, p.Z), 0);
        yield return (new Vec3(-2 * hl - p.X, 0, p.Z), 1);
        yield return (new Vec3(p.X, 0, 2 * hw - p.Z), 2);
        yield return (new Vec3(p.X, 0, -2 * hw - p.Z), 3);
    }

    /// <summary>Posizioni candidate per la bilia in mano nella metà del tiratore: una
    /// griglia di profondità e scarti laterali, tenendo solo i punti liberi. La prima è
    /// la più vicina al centro del quadrato, le altre sono scelte a caso.</summary>
    private static List<(double X, double Z)> HandSpots(Simulation sim, ShotContext ctx, int count, Random rnd)
    {
        // Side 0 is treated as the negative half.
        int side = ctx.ShooterSide == 0 ? -1 : ctx.ShooterSide;
        double R = sim.BallSpec.Radius;
        double hl = sim.Table.HalfLength, hw = sim.Table.HalfWidth;
        var points = new List<(double X, double Z)>();
        foreach (double depth in new[] { 0.30, 0.50, 0.70, 0.90 })
            foreach (double lateral in new[] { -0.7, -0.35, 0.0, 0.35, 0.7 })
            {
                // Depth from 30% to 90% of the half, measured from one radius past the centre
                // line.
                double x = side * (R + depth * (hl - 2 * R));
                double z = lateral * (hw - R);
                if (FreeSpot(sim, ctx.Shooter, x, z)) points.Add((x, z));
            }
        var centre = Spots.CentroQuadrato(sim.Table, side);
        // Sorted by distance from the square's centre, so the first point is the most central.
        points = points.OrderBy(p => Math.Abs(p.X - centre.X) + Math.Abs(p.Z)).ToList();
        if (count <= 1) return points.Take(1).ToList();
        return points.Take(1).Concat(points.Skip(1).OrderBy(_ => rnd.Next()).Take(count - 1)).ToList();
    }

    private static bool FreeSpot(Simulation sim, int shooter, double x, double z)
    {
        double R = sim.BallSpec.Radius;
        var c = new Vec3(x, R, z);
        for (int i = 0; i < 3; i++)
            if (i != shooter && sim.Balls[i].OnTable && (sim.Balls[i].Position - c).Length < 2 * R + 2e-3) return false;
        for (int i = 0; i < sim.PinCount; i++)
            if ((sim.PinSpotWorld(i) - c.Horizontal).Length < R + 0.01) return false;
        return true;
    }

    /// <summary>Errore percettivo sui parametri fisici letti dal tavolo: attriti del
    /// panno e della sponda, rimbalzo della sponda.</summary>
    private static void Perceive(PhysicsParams p, double error, Random rnd)
    {
        if (error <= 0) return;
        // Each factor has a floor at 0.5, so a friction never goes negative or close to zero.
        double disp(double x) => Math.Max(0.5, 1 + Gauss(rnd) * error);
        p.ClothSlidingFriction *= disp(0);
        p.ClothRollingResistance *= disp(0);
        p.ClothSpinFriction *= disp(0);
        p.CushionFriction *= disp(0);
        // Restitution gets 30% of the error and stays between 0.5 and 0.97.
        p.CushionRestitution = Math.Clamp(p.CushionRestitution * (1 + Gauss(rnd) * error * 0.3), 0.5, 0.97);
    }

    /// <summary>Rumore di esecuzione del giocatore simulato su direzione, potenza,
    /// punto di contatto e inclinazione della stecca.</summary>
    public static CueShot Execute(CueShot s, AiProfile p, Random rnd, double scale = 1)
    {
        return s with
        {
            Yaw = s.Yaw + Gauss(rnd) * p.YawErrorDeg * scale * Math.PI / 180.0,
            CueSpeed = Math.Clamp(s.CueSpeed * (1 + Gauss(rnd) * p.PowerError * scale), 0.2, 8.0),
            TipSide = Math.Clamp(s.TipSide + Gauss(rnd) * p.TipError * scale, -0.5, 0.5),
            TipHeight = Math.Clamp(s.TipHeight + Gauss(rnd) * p.TipError * scale, -0.5, 0.5),
            Elevation = Math.Max(0.0, s.Elevation + Gauss(rnd) * p.ElevationErrorDeg * scale * Math.PI / 180.0),
        };
    }

    private static double Gauss(Random r)
    {
        // Box–Muller; 1 − NextDouble lies in (0, 1], so the logarithm is never of zero.
        double u1 = 1.0 - r.NextDouble(), u2 = r.NextDouble();
        return Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
    }

    /// <summary>
    /// The line key rounds yaw to 1e-4 radians, so variants of the same aim that differ only in
    /// power or spin fall in one group.
    /// </summary>
    private static (string Kind, long Yaw) ShotKey(Candidate c) => (c.Kind, (long)Math.Round(c.Shot.Yaw * 10000.0));

    internal static double PathLength(Vec3 a, Vec3 b) => (a - b).Length;

    private sealed record Candidate(CueShot Shot, string Kind, double Measured);

    private sealed record Scored(Candidate C, double Value, double Points, Simulation? End, ShotResult? Result);
}
