/*
 * Turns the time-sorted event log of one boccette shot into a BoccetteVerdict of points and notes.
 * Evaluate keeps the first PinDown per pin and branches on the turn's stage (pallino placement,
 * acchito, gioco foul checks), each able to return early. Shots that get through go to Score,
 * which prices fallen pins, pocketed and off-table balls and splits them between the two sides,
 * asking GoodPinShot whether a pin felled by another ball counts for the shooter.
 */
using Solvafen.Core.Lingue;
using System;
using System.Collections.Generic;
using System.Linq;
using Solvafen.Core.Physics;
using Solvafen.Core.Specs;

namespace Solvafen.Modulo.Boccette
{
    public static class BoccetteRules
    {
        const int Pal = 8;

        /// <summary>
        /// Reds are numbered from 1 by subtracting BoccettePerPlayer: if ball 5 belongs to player 1
        /// and there are four per player, it reads rossa 2.
        /// </summary>
        public static string Name(int ball) => ball == Pal
            ? L.T("pallino")
            : BoccetteSpecs.Owner(ball) == 0
                ? L.T("bianca {0}", ball + 1)
                : L.T("rossa {0}", ball - BoccetteSpecs.BoccettePerPlayer + 1);

        /// <summary>Points of one knocked pin.</summary>
        public static int PinValue(PinKind kind, bool redAlone, bool indirect)
        {
            // Central pin gives 4, or 5 when it is the only pin down, side pins 2, and an indirect
            // shot adds 1: a lone central pin after a rail is 6.
            int v = kind == PinKind.Centrale ? (redAlone ? 5 : 4) : 2;
            return v + (indirect ? 1 : 0);
        }

        public static BoccetteVerdict Evaluate(BoccetteTurn turn, IReadOnlyList<SimEvent> events, Simulation sim)
        {
            var ev = events.OrderBy(e => e.Time).ToList();
            var notes = new List<string>();
            int bat = turn.Battente;
            // Because events were sorted first, the earliest PinDown of each pin is kept and a pin
            // reported twice counts once.
            var down = ev.Where(e => e.Type == SimEventType.PinDown).GroupBy(e => e.A).Select(g => g.First()).ToList();

            // ----- the pallino round -----
            if (turn.Stage == BoccetteStage.PallinoPlacement)
            {
                var pal = sim.Balls[Pal];
                // The pallino is accepted only if it is on the table, wholly past the midline (X
                // at least one radius) and no pin fell; otherwise it goes to the high penalty with
                // simple points.
                if (pal.OnTable && pal.Position.X >= pal.Radius && down.Count == 0)
                    return new BoccetteVerdict(0, 0, false, false, false, false, new[] { L.T("pallino in gioco: ora la bocciata d'acchito") });
                notes.Add(down.Count > 0 ? L.T("il pallino abbatte birilli") : L.T("il pallino non supera del tutto la mezzeria"));
                notes.Add(L.T("pallino in penitenza alta: accosto o bocciata, punti semplici (art. 11)"));
                return new BoccetteVerdict(0, 0, false, false, true, true, notes);
            }

            // mine holds the battente's ball contacts in time order; with none, tBall is infinity,
            // so railFirst is true whenever the battente touched any cushion.
            var mine = ev.Where(e => Touches(e, bat)).ToList();
            double tBall = mine.Count > 0 ? mine[0].Time : double.PositiveInfinity;
            var rails = ev.Where(e => e.Type == SimEventType.BallCushion && e.A == bat).ToList();
            bool railFirst = rails.Any(e => e.Time < tBall);

            // ----- acchito, il pallino non colpito direttamente (annullato: punti all'avversario) -----
            if (turn.Stage == BoccetteStage.Acchito)
            {
                // A valid acchito needs the first contact to be the pallino with no cushion before
                // it; otherwise everything the shot scored, for either side, goes to the opponent
                // at simple values.
                if (!(mine.Count > 0 && Other(mine[0], bat) == Pal && !railFirst))
                {
                    var (shooterPoints, opponentPoints, _) = Score(turn, ev, down, sim, notes, simple: true);
                    notes.Insert(0, L.T("acchito: il pallino non è colpito direttamente; boccetta annullata, punti all'avversario (art. 16)"));
                    return new BoccetteVerdict(0, shooterPoints + opponentPoints, false, true, true, false, notes);
                }
                // a falling bocciata in the bottom hole (high end) counts 2 for the opponent (art. 11)
                var pocket = ev.FirstOrDefault(e => e.Type == SimEventType.BallPocket && e.A == bat,
                    new SimEvent(-1, SimEventType.CueStrike, -1, -1, -1, 0, 0));
                // The sentinel has A = -1, so the test fails when the battente was not pocketed;
                // holes 2 and 3 count only when their centre lies on the same Z side as the
                // release point.
                if (pocket.A == bat && (pocket.B == 2 || pocket.B == 3)
                    && Math.Sign(sim.Geometry.Holes[pocket.B].Center.Z) == Math.Sign(turn.ReleaseZ))
                {
                    notes.Add(L.T("acchito: la boccetta cade nella buca alta dalla sua parte: 2 punti all'avversario (art. 11)"));
                    return new BoccetteVerdict(0, 2, false, false, false, false, notes);
                }
            }

            // ----- the gioco fouls (art. 8/9.3): tiro irregolare – boccetta annullata, points to the opponent -----
            if (turn.Stage == BoccetteStage.Gioco)
            {
                string? foul = null;
                var shotPoints = true;
                // Only the first matching foul is reported, in this order: a long-rail touch at X
                // < 0 before any ball contact, a direct hit on a ball not fully past the midline
                // at the start, a lower-half pallino reached neither via cushion 0 nor via a
                // fully-up ball, and pins felled by the battente before it touched a ball.
                if (rails.Any(e => e.Time < tBall && (e.B == 2 || e.B == 3) && e.X < 0))
                    foul = L.T("la battente tocca una sponda lunga nel quadrato inferiore (art. 8)");
                else if (mine.Count > 0 && !railFirst && !FullyUp(turn, Other(mine[0], bat), sim))
                    foul = L.T("bocciata della {0}, non del tutto oltre la mezzeria (art. 9.3 q)", Name(Other(mine[0], bat)));
                else if (turn.StartOnTable[Pal] && turn.Start[Pal].X < 0
                    && !rails.Any(e => e.B == 0) && !mine.Any(e => FullyUp(turn, Other(e, bat), sim)))
                    foul = L.T("pallino nel quadrato inferiore: l'accosto va fatto sulla sponda corta alta (art. 9.3 p)");
                else
                {
                    var tPin = ev.FirstOrDefault(e => e.Type == SimEventType.BallPin && e.A == bat,
                        new SimEvent(double.PositiveInfinity, SimEventType.CueStrike, -1, -1, -1, 0, 0)).Time;
                    // Only this last foul clears shotPoints, so its pins are not given to the
                    // opponent; the other fouls hand the opponent everything Score counts.
                    if (down.Any(d => d.Agent == bat) && tPin < tBall)
                    {
                        foul = L.T("la battente abbatte i birilli direttamente: boccetta bruciata, punti non conteggiati (art. 9.3 e)");
                        shotPoints = false;
                    }
                }
                if (foul != null)
                {
                    notes.Add(L.T("TIRO IRREGOLARE: ") + foul);
                    int points = 0;
                    if (shotPoints)
                    {
                        var (shooterPoints, opponentPoints, _) = Score(turn, ev, down, sim, notes, turn.SimpleValues);
                        points = shooterPoints + opponentPoints;
                        if (points > 0) notes.Add(L.T("punti all'avversario: {0}", points));
                    }
                    notes.Add(L.T("si rimette il tavolo com'era, la boccetta è annullata"));
                    return new BoccetteVerdict(0, points, true, true, false, false, notes);
                }
            }

            var (toShooter, toOpponent, scored) = Score(turn, ev, down, sim, notes, turn.SimpleValues);
            if (toShooter + toOpponent == 0)
            {
                // Score adds a note for every pin, pocket or off-table ball, so this fallback only
                // appears when none of those happened.
                if (notes.Count == 0) notes.Add(mine.Count > 0 ? L.T("accosto") : L.T("nessun punto"));
                return new BoccetteVerdict(0, 0, false, false, false, false, notes);
            }

            // Scored hands over the shooter's own points too: mine 4 and theirs 2 give the
            // opponent 6.
            if (scored)
            {
                notes.Add(L.T("punti all'avversario (art. 13)"));
                return new BoccetteVerdict(0, toShooter + toOpponent, false, false, false, false, notes);
            }

            return new BoccetteVerdict(toShooter, 0, false, false, false, false, notes);
        }

        /// <summary>
        /// Uses the position at the start of the shot, not the current one; the ball must have been
        /// on the table with X at least its radius, and index -1 is rejected.
        /// </summary>
        static bool FullyUp(BoccetteTurn turn, int ball, Simulation sim)
            => ball >= 0 && turn.StartOnTable[ball] && turn.Start[ball].X >= sim.Balls[ball].Radius;

        /// <summary>Counts the pin points; also reports whether points go to the opponent.</summary>
        static (int mine, int theirs, bool scored) Score(BoccetteTurn turn, List<SimEvent> ev,
            List<SimEvent> down, Simulation sim, List<string> notes, bool simple)
        {
            int bat = turn.Battente;
            int player = turn.Player;
            int mine = 0, theirs = 0;
            bool scored = false;
            // Computes its own first-contact time; with no contact it is infinity, so any battente
            // cushion touch makes the shot indirect unless simple values apply.
            var contact = ev.FirstOrDefault(e => e.Type == SimEventType.BallBall && (e.A == bat || e.B == bat),
                      new SimEvent(double.PositiveInfinity, SimEventType.CueStrike, -1, -1, -1, 0, 0));
            double tBall = contact.Time;
            bool indirect = !simple && ev.Any(e => e.Type == SimEventType.BallCushion && e.A == bat && e.Time < tBall);
            // down holds one entry per pin, so this means exactly one pin fell and it is the
            // central one.
            bool redAlone = down.Count == 1 && sim.Castello[down[0].A].Kind == PinKind.Centrale;

            foreach (var p in down)
            {
                int v = PinValue(sim.Castello[p.A].Kind, redAlone, indirect);
                int agent = p.Agent;
                // Pins felled by any ball of the shooting player, battente included, go to the
                // opponent; a pin with negative agent counts for the shooter.
                if (agent >= 0 && BoccetteSpecs.Owner(agent) == player)
                {
                    theirs += v;
                    notes.Add(L.T("birillo ({0}) abbattuto dalla {1}: punti all'avversario", v, Name(agent)));
                }
                else if (agent < 0 || GoodPinShot(ev, bat, agent, out _))
                {
                    mine += v;
                    notes.Add(L.T("birillo: {0}", v) + (indirect ? L.T(" (tiro indiretto, +1)") : ""));
                }
                else
                {
                    GoodPinShot(ev, bat, agent, out var bad);
                    theirs += v;
                    notes.Add(L.T("birillo ({0}) con tiro {1}: punti all'avversario (art. 9.2)", v, bad));
                }
            }
            foreach (var b in ev.Where(e => e.Type == SimEventType.BallPocket))
            {
                // A pocketed pallino only adds a note; an own ball in a hole gives the opponent 2
                // and forces all points over, an opponent's ball gives the shooter 2.
                if (b.A == Pal) notes.Add(L.T("pallino in buca"));
                else if (BoccetteSpecs.Owner(b.A) == player)
                {
                    theirs += 2;
                    scored = true;
                    notes.Add(L.T("la {0} cade in buca: tutti i punti all'avversario", Name(b.A)));
                }
                else
                {
                    mine += 2;
                    notes.Add(L.T("la {0} in buca: 2", Name(b.A)));
                }
            }
            // Any ball leaving the table, the pallino and opponent balls included, gives the
            // opponent 2.
            foreach (var o in ev.Where(e => e.Type == SimEventType.BallOffTable))
            {
                theirs += 2;
                scored = true;
                notes.Add(L.T("la {0} esce dal biliardo: 2 punti all'avversario (art. 16)", Name(o.A)));
            }
            // Any opponent point, even from a pin, makes Evaluate hand over the shooter's points
            // as well.
            if (theirs > 0) scored = true;
            return (mine, theirs, scored);
        }

        /// <summary>True when the pins knocked by ball k count for the shooter: k was not touched, or after
        /// the contact it hit a rail or another ball, or it was reached by carom. Otherwise reports the kind of shot.</summary>
        static bool GoodPinShot(List<SimEvent> ev, int bat, int k, out string kind)
        {
            kind = L.T("diretto");
            var contact = ev.FirstOrDefault(e => e.Type == SimEventType.BallBall && (e.A == k || e.B == k),
                new SimEvent(-1, SimEventType.CueStrike, -1, -1, -1, 0, 0));
            if (contact.Type != SimEventType.BallBall) return true;
            int second = contact.A == k ? contact.B : contact.A;
            double tPin = ev.FirstOrDefault(e => e.Type == SimEventType.BallPin && e.A == k,
                new SimEvent(double.PositiveInfinity, SimEventType.CueStrike, -1, -1, -1, 0, 0)).Time;
            // After k's first contact, a cushion or a further ball contact before it reaches a pin
            // makes the pin count; tPin is infinity when k never touched a pin, so any later
            // cushion or contact qualifies.
            if (ev.Any(e => e.Type == SimEventType.BallCushion && e.A == k && e.Time > contact.Time && e.Time < tPin))
                return true;
            if (ev.Any(e => e.Type == SimEventType.BallBall && (e.A == k || e.B == k) && e.Time > contact.Time && e.Time < tPin))
            {
                kind = L.T("di falsa carambola");
                return true;
            }
            // k was first struck by the battente: it counts only as a carom after another ball;
            // otherwise it is traversino if the battente hit cushion 2 or 3 first, friso if not.
            if (second == bat)
            {
                if (ev.Any(e => e.Type == SimEventType.BallBall && (e.A == bat || e.B == bat) && e.A != k && e.B != k && e.Time < contact.Time))
                {
                    kind = L.T("a carambola");
                    return true;
                }
                bool rail = ev.Any(e => e.Type == SimEventType.BallCushion && e.A == bat && (e.B == 2 || e.B == 3) && e.Time < contact.Time);
                kind = rail ? L.T("di traversino") : L.T("di friso");
                return false;
            }
            // k was first struck by a ball other than the battente and reached the pins with
            // nothing in between.
            kind = L.T("fisso");
            return false;
        }

        internal static bool Touches(SimEvent e, int ball) => e.Type == SimEventType.BallBall && (e.A == ball || e.B == ball);
        /// <summary>
        /// When ball is not in the event this returns e.A, so callers pass only events that involve
        /// ball.
        /// </summary>
        internal static int Other(SimEvent e, int ball) => e.A == ball ? e.B : e.A;
    }
}
