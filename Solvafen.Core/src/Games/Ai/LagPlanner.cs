using Solvafen.Core.Mathematics;
using Solvafen.Core.Physics;

namespace Solvafen.Core.Games.Ai;

/// <summary>
/// Il CPU al lag: si simula il tiro senza la palla avversaria, scartando i
/// tiri fallosi, e si sceglie la velocità che lascia la palla più vicina alla
/// sponda, penalizzando i cuscini in eccesso.
/// </summary>
public static class LagPlanner
{
    private static (double yaw, double pw) Hand(AiLevel level)
    {
        var t = AiTuning.Get(level);
        return (t.YawErrorDeg, t.PowerError);
    }

    /// <summary>byHand decide la velocità massima provata e l'effetto
    /// della stecca.</summary>
    public static PlannedShot Plan(Simulation snapshot, int ball, int other,
        bool byHand, AiLevel level, int seed,
        CancellationToken ct = default)
    {
        var sims = 0;

        // Prima classifica a scalini di un decimo, poi due raffinamenti
        // intorno ai tre migliori, ciascuno con uno scalino cinque volte più
        // piccolo.
        var candidates = new List<double>();
        // The 1e-9 keeps the last step despite rounding in the repeated 0.1 additions. This gives
        // 60 speeds by hand, 70 otherwise.
        for (double v = 0.6; v <= (byHand ? 6.5 : 7.5) + 1e-9; v += 0.1)
            candidates.Add(v);
        var coarse = Evaluate(candidates);

        // ToList makes a snapshot because coarse grows inside the loop.
        foreach (var (center0, _) in coarse.OrderBy(x => x.value).Take(3).ToList())
        {
            var center = center0;
            var step = 0.1;
            for (var pass = 0; pass < 2; pass++)
            {
                // Steps go 0.02 then 0.004, with 11 points covering ±5 steps around the current
                // best.
                step /= 5;
                var fine = Enumerable.Range(-5, 11)
                    .Select(k => Math.Max(0.3, center + k * step)).ToList();
                var evaluated = Evaluate(fine);
                // Refined results join the coarse list, so the final pick is the minimum over
                // every speed tried.
                coarse.AddRange(evaluated);
                center = evaluated.MinBy(x => x.value).cueSpeed;
            }
        }

        var idonei = coarse.MinBy(x => x.value);
        var cueSpeed = idonei.cueSpeed;

        var (yaw0, pw0) = Hand(level);
        var rnd = new Random(seed);
        var planned = CueShot(cueSpeed);
        // Roll must draw before the two Gauss calls. Changing the order changes the shot produced
        // by a given seed.
        var (k, lucky) = AiTuning.Roll(level, rnd);
        var shot = planned with
        {
            Yaw = Gauss(rnd) * yaw0 * k * Math.PI / 180.0,
            CueSpeed = cueSpeed * (1.0 + Gauss(rnd) * pw0 * k),
        };

        var t = snapshot.Balls[ball].Position;
        return new PlannedShot(shot, planned,
            (t.X, t.Z), -idonei.value, "accosto alla sponda", sims, lucky);

        List<(double cueSpeed, double value)> Evaluate(List<double> speeds)
        {
            // Ogni velocità vale la media di tre simulazioni: se stessa e
            // mezzo punto percentuale in meno e in più.
            var partials = new double[speeds.Count];
            // Cancelling ct makes Parallel.For throw OperationCanceledException out of Plan.
            Parallel.For(0, speeds.Count, new ParallelOptions { CancellationToken = ct }, i =>
            {
                partials[i] = (sim(speeds[i] * 0.995) + sim(speeds[i]) + sim(speeds[i] * 1.005)) / 3.0;
            });
            return speeds.Select((v, i) => (v, partials[i])).ToList();
        }

        double sim(double speed)
        {
            var r = snapshot.Clone();
            r.RemoveBall(other);
            r.BeginShot();
            LagSession.Launch(r, ball, CueShot(speed), byHand);
            r.RunToRest();
            r.FinalizeShot();
            // Simulations run in parallel, so the counter is shared and needs an atomic increment.
            Interlocked.Increment(ref sims);

            if (LagSession.Fault(r, ball, other, false) is not null)
                return 10.0 + speed;
            var cushions = r.Events.Count(e =>
                e.Type == SimEventType.BallCushion && e.A == ball && e.B is >= 0 and <= 1);
            // Exactly two cushions add a 0.002 tie-breaker. Each cushion past two adds 0.5, so
            // four cushions add 1.002.
            return LagSession.Distance(r, ball) + (cushions >= 2 ? 0.002 : 0) + 0.5 * Math.Max(0, cushions - 2);
        }

        CueShot CueShot(double speed) =>
            new(0.0, byHand ? 0.0 : 0.05, 0.0, 0.3, speed, 0.0);
    }

    /// <summary>Box-Muller, con lo stesso generatore del Roll: il tiro
    /// resta riproducibile dal seme.</summary>
    private static double Gauss(Random r)
    {
        // This keeps a in (0,1], so Math.Log never receives zero.
        var a = 1 - r.NextDouble();
        var b = r.NextDouble();
        return Math.Sqrt(-2 * Math.Log(a)) * Math.Cos(2 * Math.PI * b);
    }
}
