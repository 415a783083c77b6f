/*
 * Scores one shot from the simulation's event log by sorting events by time, finding the shooter's
 * first and second distinct ball contacts, collecting fouls, then comparing the shooter's cushion
 * contacts before the second contact with the variant's requirement.
 */
using Solvafen.Core.Lingue;
using Solvafen.Core.Physics;

namespace Solvafen.Core.Games.Carambola;

public static class CarambolaRules
{
    // Numero di sponde richieste prima della seconda bilia.
    public static int CushionsRequired(CaromVariant v) => v switch
    {
        CaromVariant.TreSponde => 3,
        CaromVariant.UnaSponda => 1,
        _ => 0
    };

    public static ShotResult Evaluate(ShotContext ctx, IReadOnlyList<SimEvent> events, Simulation sim, CaromVariant variant)
    {
        int s = ctx.Shooter;
        int red = BallIds.Pallino;
        var notes = new List<string>();
        // Time order matters, because first and second contact are picked by position in this
        // list.
        var ordered = events.OrderBy(e => e.Time).ToList();

        // bilie toccate dalla battente (prima sequenza BallBall coinvolgente lo shooter)
        var firstHits = ordered.Where(e => e.Type == SimEventType.BallBall && (e.A == s || e.B == s))
                               .Select(e => e.A == s ? e.B : e.A).ToList();
        int first = firstHits.Count > 0 ? firstHits[0] : -1;
        // Repeat hits on the first ball are skipped; the fallback has Time -1. Example: ball 1 at
        // 0.3, ball 1 at 0.5, red at 0.9 gives second = red at 0.9.
        var second = ordered.FirstOrDefault(e => e.Type == SimEventType.BallBall && (e.A == s || e.B == s)
                                                 && (e.A == s ? e.B : e.A) != first,
                                             new SimEvent(-1, SimEventType.BallBall, -1, -1, -1, 0, 0));

        // ---- Falli
        bool foul = false;
        if (ordered.Any(e => e.Type == SimEventType.Miscue)) { foul = true; notes.Add(L.T("FALLO: steccata")); }
        foreach (var e in ordered.Where(e => e.Type == SimEventType.BallOffTable))
        { foul = true; notes.Add(L.T("FALLO: la bilia {0} esce dal biliardo", BallIds.Name(e.A))); }
        // Applies only when some ball was hit, so a shot touching nothing is not this foul.
        if (ctx.IsAcchito && first >= 0 && first != red)
        { foul = true; notes.Add(L.T("FALLO: all'acchito la battente deve colpire prima la rossa")); }

        // ---- Punto di carambola
        bool point = false;
        // Only a real second contact has a non-negative time.
        if (second.Time >= 0)
        {
            int need = CushionsRequired(variant);
            // Cushion contacts at times up to 0.0005 are ignored. Example: three cushions with two
            // counted gives no point.
            int cush = ordered.Count(e => e.Type == SimEventType.BallCushion && e.A == s && e.Time < second.Time && e.Time > 0.0005);
            point = cush >= need;
            notes.Add(point ? L.T("carambola! ({0} sponde prima della seconda bilia)", cush) : L.T("toccate le due bilie ma solo {0} sponde su {1}: niente punto", cush, need));
        }
        else if (first < 0)
        {
            notes.Add(L.T("nessuna bilia toccata"));
        }
        else
        {
            notes.Add(L.T("toccata una sola bilia"));
        }

        // A foul discards any carom: no point and no continuation.
        if (foul) return new ShotResult { Foul = true, Notes = notes };
        return new ShotResult { PointsToShooter = point ? 1 : 0, ShooterContinues = point, Notes = notes };
    }
}
