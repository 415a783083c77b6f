using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using Solvafen.Core.Games;
using Solvafen.Core.Lingue;
using Solvafen.Core.Mathematics;
using Solvafen.Core.Physics;
using Solvafen.Core.Specs;

namespace Solvafen.Modulo.Snooker;

/// <summary>Stato del turno che serve al giudice.
/// <c>Target</c> dice cosa è on adesso, <c>SequenceColour</c> quale
/// colore è on nella fuga finale; <c>FreeBall</c> indica la palla libera
/// dopo un fallo; con <c>RespottedBlack</c> la nera è già stata rimessa
/// e nessuna bilia torna più sul tavolo.</summary>
public sealed record SnookerState(
    int Shooter,
    SnookerTarget Target,
    int SequenceColour = SnookerSpecs.Yellow,
    bool FreeBall = false,
    bool RespottedBlack = false);

/// <summary>L'esito di un colpo: fallo, punti, penalità e bilie da rimettere.</summary>
public sealed record SnookerVerdict
{
    /// <summary>Vero se il colpo è fallo.</summary>
    public bool Foul { get; init; }
    /// <summary>Il motivo del fallo, leggibile; null se il colpo è valido.</summary>
    public string? FoulReason { get; init; }
    /// <summary>Punti segnati dal giocatore; zero se c'è fallo.</summary>
    public int Points { get; init; }
    /// <summary>Punti dati all'avversario per il fallo.</summary>
    public int Penalty { get; init; }
    /// <summary>Le bilie andate in buca o fuori, esclusa la bianca.</summary>
    public IReadOnlyList<int> Pocketed { get; init; } = Array.Empty<int>();
    /// <summary>I colori da rimettere sul loro punto.</summary>
    public IReadOnlyList<int> Respot { get; init; } = Array.Empty<int>();
    /// <summary>Vero se la bianca è andata in buca o fuori.</summary>
    public bool CueInHand { get; init; }
    /// <summary>Il colore chiamato, cioè il primo colpito quando è on un colore; zero altrimenti.</summary>
    public int Nominated { get; init; }
    /// <summary>Vero se il giocatore resta al tavolo.</summary>
    public bool Continue { get; init; }
    /// <summary>Note leggibili sul colpo.</summary>
    public List<string> Notes { get; init; } = new();
}

public static class SnookerRules
{
    /// <summary>Le palle on in questo momento: le rosse, i colori o il
    /// colore di turno nella fuga finale.</summary>
    public static List<int> BallsOn(SnookerState st, Func<int, bool> present)
    {
        return st.Target switch
        {
            SnookerTarget.Red => Enumerable.Range(1, 15).Where(present).ToList(),
            SnookerTarget.AnyColour => SnookerSpecs.Colours.Where(present).ToList(),
            _ => present(st.SequenceColour) ? [st.SequenceColour] : [],
        };
    }

    /// <summary>Giudica un colpo dai suoi eventi: fallo, punti, penalità e
    /// bilie da rimettere.</summary>
    public static SnookerVerdict Judge(
        SnookerState st, IReadOnlyList<SimEvent> events, Simulation sim)
    {
        var notes = new List<string>();
        var gone = new List<int>();
        var cueGone = false;
        var leftTable = false;
        foreach (var e in events)
        {
            if (e.Type is not (SimEventType.BallPocket or SimEventType.BallOffTable))
            {
                continue;
            }
            // Any ball leaving the table is enough, including the cue ball.
            leftTable = leftTable || e.Type == SimEventType.BallOffTable;
            if (e.A == 0)
            {
                cueGone = true;
            }
            else if (!gone.Contains(e.A))
            {
                // A ball reported twice is counted once, so red points are not doubled.
                gone.Add(e.A);
            }
        }

        // Balls pocketed on this shot still count as present, so a red potted with the last one
        // stays on and the shot is judged as a red shot.
        var on = BallsOn(st, b => sim.Balls[b].OnTable || gone.Contains(b));
        int first = -1;
        foreach (var e in events)
        {
            if (e.Type == SimEventType.BallBall && (e.A == 0 || e.B == 0))
            {
                // Only the cue ball's first contact matters. Later contacts are ignored.
                first = e.A == 0 ? e.B : e.A;
                break;
            }
        }
        // The free ball only counts when it is hit first. It is then treated as on, both for the
        // contact and for potting it.
        bool freeHit = st.FreeBall && first > 0 && !on.Contains(first);
        // Quando è on un colore qualsiasi, il colore chiamato è il primo colpito.
        int nominated = st.Target == SnookerTarget.AnyColour
            && SnookerSpecs.IsColour(first) ? first : 0;
        // If a colour is on and the first ball hit is not a colour, nothing is nominated and this
        // is 0, so the penalty comes from 4 or the fouled balls.
        int faceValue = st.Target switch
        {
            SnookerTarget.Red => 1,
            SnookerTarget.AnyColour => nominated > 0 ? SnookerSpecs.Value(nominated) : 0,
            _ => SnookerSpecs.Value(st.SequenceColour),
        };

        string? foul = null;
        var fouled = new List<int>();
        if (first < 0)
        {
            foul = L.T("nessuna bilia colpita");
        }
        else if (!on.Contains(first) && !freeHit)
        {
            foul = L.T("prima bilia colpita: la {0}", SnookerSpecs.Name(first));
            fouled.Add(first);
        }
        // A potted ball is legal only if it is a red while reds are on, the colour hit first while
        // any colour is on, the sequence colour, or the free ball hit first. Everything else is a
        // foul pot.
        var wrongIn = gone.Where(b =>
            !(st.Target == SnookerTarget.Red && SnookerSpecs.IsRed(b) ||
              st.Target == SnookerTarget.AnyColour && b == first && SnookerSpecs.IsColour(b)
              || st.Target == SnookerTarget.Sequence && b == st.SequenceColour
              || freeHit && b == first)).ToList();
        if (foul == null && wrongIn.Count > 0)
        {
            foul = L.T("in buca la {0}, non on", SnookerSpecs.Name(wrongIn[0]));
        }
        // Foul pots add to the penalty even when an earlier reason was already recorded.
        fouled.AddRange(wrongIn);
        if (cueGone && foul == null)
        {
            foul = L.T("bianca in buca o fuori");
        }
        if (leftTable && foul == null)
        {
            foul = L.T("bilia fuori dal tavolo");
        }

        bool isFoul = foul != null;
        int points = 0, penalty = 0;
        if (isFoul)
        {
            // Example: with reds on, first hitting the pink gives max(4, 1, 6) = 6. With nothing
            // fouled, the minimum of 4 still applies.
            var fouledWorth = fouled.Select(SnookerSpecs.Value).DefaultIfEmpty(0).Max();
            penalty = Math.Max(4, Math.Max(faceValue, fouledWorth));
            notes.Add(L.T("fallo: {0} ({1} all'avversario)", foul!, penalty));
        }
        else
        {
            // Without a foul, every ball in the list is legal. With reds on, each red scores 1.
            // With any colour on, only the nominated colour can be down, so the first entry gives
            // the score.
            points = gone.Count == 0 ? 0 : st.Target switch
            {
                SnookerTarget.Red => gone.Count,
                SnookerTarget.AnyColour => SnookerSpecs.Value(gone[0]),
                _ => faceValue,
            };
            if (points > 0)
            {
                notes.Add(L.T(
                    "in buca: {0} (+{1})", string.Join(", ", gone.Select(SnookerSpecs.Name)), points));
            }
            if (freeHit)
            {
                notes.Add(L.T("palla libera"));
            }
        }

        // I colori imbucati tornano sul loro punto, tranne il colore di turno
        // imbucato validamente nella fuga finale, che resta giù.
        var respot = gone.Where(b => SnookerSpecs.IsColour(b)
            && !(st.Target == SnookerTarget.Sequence && !isFoul && b == st.SequenceColour))
            .ToList();
        // Con la nera già rimessa non si rimette più nulla.
        if (st.RespottedBlack)
        {
            // Once the black has been respotted, nothing else goes back on the table, even after a
            // foul.
            respot.Clear();
        }

        return new SnookerVerdict
        {
            Foul = isFoul,
            FoulReason = foul,
            Points = points,
            Penalty = penalty,
            Pocketed = gone,
            Respot = respot,
            CueInHand = cueGone,
            Nominated = nominated,
            Continue = !isFoul && points > 0,
            Notes = notes,
        };
    }

    /// <summary>Vero se la bianca non ha una linea libera verso entrambi i
    /// bordi di alcuna palla on: serve a dare la palla libera.</summary>
    public static bool Snookered(Simulation sim, IReadOnlyList<int> on)
    {
        // If the cue ball is off the table it will be placed again, so there is no snooker.
        var cueBall = sim.Balls[0];
        if (!cueBall.OnTable)
        {
            return false;
        }
        double r = SnookerSpecs.Ball.Radius;
        foreach (int t in on)
        {
            var o = sim.Balls[t].Position;
            var toBall = (o - cueBall.Position).Horizontal;
            if (toBall.Length < 1e-9)
            {
                // If the cue ball sits on the target, no line can be tested, so the player is not
                // considered snookered.
                return false;
            }
            // This is the unit vector perpendicular to the cue-to-target line in the horizontal
            // plane. The two points tested lie on either side of the target.
            var perp = new Vec3(-toBall.Z, 0, toBall.X) / toBall.Length;
            bool bothClear = true;
            foreach (int sign in new[] { -1, 1 })
            {
                // Each aim point sits just inside the contact distance of 2r (0.98 of it) to the
                // side, and 0.2r back towards the cue. This way the line grazes the edge of the
                // target without the target itself blocking it.
                var aim = o + perp * (sign * 2 * r * 0.98)
                    - toBall / toBall.Length * (0.2 * r);
                if (!Clear(sim, cueBall.Position, aim, t))
                {
                    bothClear = false;
                    break;
                }
            }
            // Both edges of one ball on must be clear to avoid a snooker. With no balls on, the
            // result is true.
            if (bothClear)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Vero se nessuna bilia sul tavolo, esclusi la bianca e il
    /// bersaglio, ostruisce la linea da <paramref name="from"/> a
    /// <paramref name="to"/>.</summary>
    public static bool Clear(Simulation sim, Vec3 from, Vec3 to, int target)
    {
        var d = (to - from).Horizontal;
        double len = d.Length;
        if (len < 1e-9)
        {
            // A zero-length line has no direction and is taken as clear.
            return true;
        }
        var dir = d / len;
        // Starting from 1 skips the cue ball, which travels along the line itself.
        for (int b = 1; b < sim.Balls.Length; b++)
        {
            if (b == target || !sim.Balls[b].OnTable)
            {
                continue;
            }
            var delta = (sim.Balls[b].Position - from).Horizontal;
            // The projection is clamped to the segment, so balls behind the start or beyond the
            // end are measured from the nearest end point.
            double along = Math.Clamp(Vec3.Dot(delta, dir), 0, len);
            // A ball blocks the line when its centre is closer than two radii. The 0.995 factor
            // lets balls that are only just touching the line through.
            if ((delta - dir * along).Length < 2 * SnookerSpecs.Ball.Radius * 0.995)
            {
                return false;
            }
        }
        return true;
    }
}

public sealed class SnookerModule : IGameModule
{
    public string Id => "snooker";
    public string Name => L.T("Snooker");
    public string Description => L.T(
        "Tavolo da 12 piedi, regole WPBSA: rossa e colore a turno, poi i colori in ordine; falli da 4 a 7 punti, palla libera.");
    public bool Available => true;

    public IGameSession CreateSession(TableEnvironment environment, PhysicsParams physics)
    {
        // Snooker has no pins, so it gets an empty pin spec and no pin spots.
        var sim = new Simulation(
            SnookerSpecs.Table, SnookerSpecs.Ball, new PinSpec(),
            physics, environment, Array.Empty<PinSpot>(), SnookerSpecs.Balls);
        return new SnookerSession(sim, this);
    }

    public IReadOnlyList<(string Title, string Text)> Rules =>
    [
        (L.T("Snooker (WPBSA)"),
            L.T("15 rosse (1 punto) e 6 colori: gialla 2, verde 3, marrone 4, blu 5, rosa 6, nera 7. Si alterna una rossa e un colore; ") +
            L.T("il colore imbucato torna sul suo punto. Finite le rosse, i colori si imbucano in ordine dalla gialla alla nera e restano giù. ") +
            L.T("Chi imbuca continua. Vince il frame chi ha più punti; in parità si rimette la nera. Apertura alternata, dalla D.")),
        (L.T("Falli: punti all'avversario (minimo 4)"),
            L.T("Bianca in buca o fuori - non colpire niente - colpire per prima una bilia non on - imbucare una bilia non on - bilia fuori ") +
            L.T("dal tavolo. Vale il massimo fra 4, la bilia on e le bilie del fallo. Dopo un fallo l'avversario gioca da dove è la bianca ") +
            L.T("(dalla D se è andata in buca) oppure fa rigiocare chi ha sbagliato; se è snookerato ha la palla libera.")),
        (L.T("Semplificazioni"),
            L.T("Il colore chiamato è il primo colpito. Non ci sono la regola del miss, il fallo per il salto della bianca e la bilia che tocca.")),
    ];
}
