using Solvafen.Core.Lingue;
using Solvafen.Core.Physics;
using Solvafen.Core.Specs;

namespace Solvafen.Core.Games.Solvafen;

/// <summary>Regole punteggio e valutazione tiri (FIBiS, art. 12).</summary>
public static class SolvafenRules
{
    /// <summary>Soglia sotto cui una sponda della battente non conta; anche tolleranza di contatto tra bilie.</summary>
    private const double FrozenContactTime = 0.0005;

    /// <summary>Valore di un birillo abbattuto secondo tipo e variante.</summary>
    public static int PinValue(PinKind kind, bool redAlone, Variant v)
    {
        // The red pin alone pays triple the red with others: 30 vs 10 in Solvafen, 60 vs 20 in
        // TuttiDoppi; Italiana pays 10 alone, 4 with others, and 2 for every other pin.
        return (kind, v) switch
        {
            (PinKind.Esterno, Variant.Solvafen) => 2,
            (PinKind.Interno, Variant.Solvafen) => 8,
            (PinKind.Centrale, Variant.Solvafen) => redAlone ? 30 : 10,
            (PinKind.Esterno, Variant.TuttiDoppi) => 4,
            (PinKind.Interno, Variant.TuttiDoppi) => 16,
            (PinKind.Centrale, Variant.TuttiDoppi) => redAlone ? 60 : 20,
            (PinKind.Esterno, Variant.Italiana) => 2,
            (PinKind.Interno, Variant.Italiana) => 2,
            (PinKind.Centrale, Variant.Italiana) => redAlone ? 10 : 4,
            _ => 0,
        };
    }

    /// <summary>Valuta il tiro appena simulato (art. 12, sponda art. 7.3).</summary>
    public static ShotResult Evaluate(ShotContext ctx, IReadOnlyList<SimEvent> events,
                                      Simulation sim, Variant variant)
    {
        int s = ctx.Shooter;
        int o = 1 - ctx.Shooter;
        int pal = BallIds.Pallino;
        var notes = new List<string>();

        // Every "first event" search below depends on this time ordering; the sentinels use
        // infinity or -1 so that an absent event fails every comparison with tOpp.
        var ev = events.OrderBy(e => e.Time).ToList();

        // Bilia avversaria colpita.
        var sOpp = ev.FirstOrDefault(e => BallBallBetween(e, s, o),
                                     new SimEvent(double.PositiveInfinity, SimEventType.BallBall, -1, -1, -1, 0, 0));
        // With no contact on the opponent's ball, tOpp stays positive infinity, so every "before
        // the opponent" test below matches events anywhere in the shot.
        double tOpp = sOpp.Time;
        bool oppHit = !double.IsPositiveInfinity(tOpp);

        // Sponde della bilia battente (esclusi i contatti iniziali).
        var cush = ev.Where(e => e.Type == SimEventType.BallCushion && e.A == s && e.Time > FrozenContactTime).ToList();
        // The doubling needs a cushion strictly before the first contact with the opponent's ball;
        // cushions after it never double.
        bool shooterCushionFirst = oppHit && cush.Any(e => e.Time < tOpp);

        var fouls = new List<(double t, int pen, string why)>();
        // TuttiDoppi doubles the base penalty, 4 instead of 2.
        int penFull = variant == Variant.TuttiDoppi ? 4 : 2;

        if (ev.Any(e => e.Type == SimEventType.Miscue))
            fouls.Add((0, penFull, L.T("steccata (cuoio fuori dal punto di presa)")));

        if (!oppHit)
            fouls.Add((double.MaxValue, penFull,
                       L.T("la bilia {0} non colpisce la bilia avversaria", BallIds.Name(s))));

        // Contatto della battente con il pallino prima dell'avversaria: fallo da 4 punti.
        var sPal = ev.FirstOrDefault(e => BallBallBetween(e, s, pal) && e.Time < tOpp);
        // sPal.A >= 0 rejects the default struct that FirstOrDefault returns when no event
        // matches; the pallino-first penalty is 4 in both variants (2 + 2, or a flat 4).
        if (sPal.Type == SimEventType.BallBall && sPal.A >= 0 && BallBallBetween(sPal, s, pal))
            fouls.Add((sPal.Time, variant == Variant.TuttiDoppi ? 4 : penFull + 2,
                       L.T("la battente colpisce il pallino prima della bilia avversaria")));

        // Birillo abbattuto dalla bilia battente prima che questa abbia toccato l'avversaria.
        var firstShooterPinTouch = new Dictionary<int, double>();
        // TryAdd keeps only the shooter's first contact with each pin, because events are already
        // sorted by time.
        foreach (var b in ev.Where(e => e.Type == SimEventType.BallPin && e.A == s))
            firstShooterPinTouch.TryAdd(b.B, b.Time);

        var pinDowns = ev.Where(e => e.Type == SimEventType.PinDown).ToList();
        // A fall only counts as a foul when the shooter touched that pin before reaching the
        // opponent's ball; a later touch falls under the shooterKnocked rule, with no foul.
        var shooterDown = pinDowns.FirstOrDefault(d => d.Agent == s && firstShooterPinTouch.TryGetValue(d.A, out var t)
                                                       && t < tOpp, new SimEvent(-1, SimEventType.PinDown, -1, -1, -1, 0, 0));
        if (shooterDown.A >= 0)
            fouls.Add((firstShooterPinTouch[shooterDown.A], penFull,
                       L.T("la battente abbatte birilli prima di colpire la bilia avversaria")));

        // Salto del castello dalla battente prima dell'avversaria.
        var jump = ev.FirstOrDefault(e => e.Type == SimEventType.BallJumpOverCastello
                                          && e.A == s && e.Time < tOpp, new SimEvent(-1, SimEventType.Miscue, -1, -1, -1, 0, 0));
        if (jump.A >= 0)
            fouls.Add((jump.Time, penFull, L.T("la battente salta il castello prima di colpire la bilia avversaria")));

        // Bilia andata fuori dal biliardo.
        foreach (var off in ev.Where(e => e.Type == SimEventType.BallOffTable))
            fouls.Add((off.Time, penFull, L.T("la bilia {0} esce dal biliardo", BallIds.Name(off.A))));

        // Da bilia libera la battente non deve toccare una sponda nella propria meta' prima dell'avversaria.
        if (ctx.FromHand)
        {
            // Math.Sign(e.X) is compared with ShooterSide, so the half of the table is given by
            // the sign of X; a cushion at X = 0 has sign 0 and counts for neither side.
            var bad = cush.FirstOrDefault(e => e.Time < tOpp && Math.Sign(e.X) == ctx.ShooterSide,
                                          new SimEvent(-1, SimEventType.BallCushion, -1, -1, -1, 0, 0));
            if (bad.A >= 0)
                fouls.Add((bad.Time, penFull,
                           L.T("dalla bilia libera la battente tocca una sponda nel proprio quadrato di battuta")));
        }

        bool foul = fouls.Count > 0;
        // Only the earliest foul decides whether a shooter cushion came before it (see
        // cushionBeforeFoul); the penalty itself is the largest among the fouls, not their sum.
        double tFoul = foul ? fouls.Min(f => f.t) : double.MaxValue;

        // Valore dei birilli abbattuti.
        var knocked = pinDowns.Select(d => d.A).Distinct().ToList();
        // Redalone needs exactly one distinct pin down, and that pin must be the central one.
        bool redAlone = knocked.Count == 1 && sim.Castello[knocked[0]].Kind == PinKind.Centrale;
        int pinValue = 0;
        bool shooterKnocked = false;
        // Each pin counts once, and its earliest fall decides who knocked it down.
        foreach (var d in knocked.Select(i => pinDowns.First(d => d.A == i)))
        {
            var kind = sim.Castello[d.A].Kind;
            pinValue += PinValue(kind, redAlone, variant);
            if (d.Agent == s) shooterKnocked = true;
        }

        // Pallino: toccato dopo l'avversaria o a contatto con una bilia a fine tiro.
        bool shooterPallinoFirst = PallinoFirstByShooter(ev, sim, s, o, tOpp);
        // The pallino scores when touched after the opponent's ball, or when it ends touching one
        // of the balls, but only if the opponent's ball was hit.
        bool pallinoTouched = ev.Any(e => (BallBallBetween(e, o, pal) || BallBallBetween(e, s, pal)) && e.Time > tOpp)
            || (oppHit && sim.Balls[pal].OnTable && (BallsInContact(sim, o, pal) || BallsInContact(sim, s, pal)));
        // Broader than pallinoTouched: any contact with the pallino at any moment makes it count in
        // the foul award.
        bool pallinoCountsInFoul = pallinoTouched || ev.Any(e => BallBallBetween(e, s, pal) || BallBallBetween(e, o, pal));

        int pallinoValue = variant switch
        {
            Variant.TuttiDoppi => 12,
            Variant.Italiana => shooterPallinoFirst ? 4 : 3,
            _ => 6,
        };

        // Only Solvafen doubles after a cushion; elsewhere mult = 1, so the cushion changes
        // nothing.
        int mult = variant == Variant.Solvafen ? 2 : 1; // doppio per tiro di sponda

        if (foul)
        {
            bool cushionBeforeFoul = cush.Any(e => e.Time < tFoul);
            // On a foul the pins go to the opponent, doubled if a shooter cushion came before the
            // earliest foul; for example 8 + 2 with a cushion gives 20.
            int pinPoints = pinValue * (cushionBeforeFoul ? mult : 1);
            int pallinoPointsToOpponent = pallinoCountsInFoul
                ? (variant == Variant.TuttiDoppi ? 4 : 2) : 0;
            int penalty = fouls.Max(f => f.pen);
            foreach (var f in fouls) notes.Add(L.T("FALLO: ") + f.why);
            if (pinValue > 0) notes.Add(L.T("birilli all'avversario: {0}", pinPoints));
            if (pallinoPointsToOpponent > 0) notes.Add(L.T("pallino (in fallo): {0}", pallinoPointsToOpponent));
            notes.Add(L.T("penalità: {0} + bilia libera all'avversario", penalty));
            return new ShotResult
            {
                PointsToOpponent = penalty + pinPoints + pallinoPointsToOpponent,
                Foul = true,
                BallInHand = true,
                Indirect = false,
                Notes = notes,
            };
        }

        int pinMult = shooterCushionFirst ? mult : 1; // doppio solo con la sponda prima dell'avversaria
        // The pallino is doubled along with the pins; for example an inner pin plus pallino after
        // a cushion in Solvafen gives (8 + 6) * 2 = 28.
        int total = pinValue * pinMult + (pallinoTouched ? pallinoValue * pinMult : 0);
        if (shooterCushionFirst)
            notes.Add(variant == Variant.Solvafen
                ? L.T("tiro indiretto (di sponda): punti doppi")
                : L.T("tiro di sponda"));
        if (pinValue > 0)
            notes.Add(L.T("birilli: {0}", pinValue * pinMult) + (redAlone ? L.T(" (rosso da solo!)") : ""));
        if (pallinoTouched)
            notes.Add(L.T("pallino: {0}", pallinoValue * pinMult));
        if (total == 0)
        {
            notes.Add(L.T("tiro regolare, nessun punto"));
            return new ShotResult { Indirect = shooterCushionFirst, Notes = notes };
        }

        // Checked before acchito: points from pins knocked by the shooter go to the opponent in
        // every case, with no ball in hand.
        if (shooterKnocked)
        {
            notes.Add(L.T("la battente ha abbattuto birilli: tutti i punti all'avversario (art. 7.6, 8.4)"));
            return new ShotResult { PointsToOpponent = total, Indirect = shooterCushionFirst, Notes = notes };
        }
        if (ctx.IsAcchito)
        {
            notes.Add(L.T("acchito: i punti vanno all'avversario senza bilia libera (art. 11.4)"));
            return new ShotResult { PointsToOpponent = total, Indirect = shooterCushionFirst, Notes = notes };
        }

        return new ShotResult { PointsToShooter = total, Indirect = shooterCushionFirst, Notes = notes };
    }

    /// <summary>
    /// Vero se, dopo il contatto con l'avversaria, il primo contatto bilia-pallino e' con la
    /// bilia del tiratore; senza contatti, se il pallino e' a contatto solo con la bilia del tiratore.
    /// </summary>
    private static bool PallinoFirstByShooter(List<SimEvent> ev, Simulation sim, int s, int o, double tOpp)
    {
        int pal = BallIds.Pallino;
        var first = ev.FirstOrDefault(e => e.Type == SimEventType.BallBall && e.Time > tOpp
                                           && (e.A == pal || e.B == pal),
                                      new SimEvent(-1, SimEventType.Miscue, -1, -1, -1, 0, 0));
        if (first.Type == SimEventType.BallBall)
            return first.A == s || first.B == s;

        // With no pallino contact after the opponent's ball, the final rest positions decide: the
        // pallino must touch only the shooter's ball.
        return BallsInContact(sim, s, pal) && !BallsInContact(sim, o, pal);
    }

    /// <summary>Vero se due bilie sul biliardo sono a contatto, entro una piccola tolleranza.</summary>
    public static bool BallsInContact(Simulation sim, int a, int b)
    {
        if (!sim.Balls[a].OnTable || !sim.Balls[b].OnTable) return false;
        // The tolerance is added to the sum of two radii, i.e. one diameter, so contact means
        // center distance < Diameter + 0.0005.
        return (sim.Balls[a].Position - sim.Balls[b].Position).Length
            < sim.BallSpec.Diameter + FrozenContactTime;
    }

    internal static bool BallBallBetween(SimEvent e, int x, int y) =>
        e.Type == SimEventType.BallBall && ((e.A == x && e.B == y) || (e.A == y && e.B == x));
}
