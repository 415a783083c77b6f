using Solvafen.Core.Lingue;
using Solvafen.Core.Physics;

namespace Solvafen.Modulo.Pool;

/// <summary>Stato dell'8-ball su cui l'arbitro giudica un tiro: i gruppi dei due giocatori
/// (0 tavolo aperto, 1 piene, 2 rigate), se è l'apertura e chi tira.</summary>
public sealed record PoolState(int[] Groups, bool Break, int Shooter);

/// <summary>L'esito di un tiro di pool (8-ball o rotazione).</summary>
public sealed record PoolVerdict
{
    /// <summary>Vero se il tiro è fallo: l'avversario ha palla in mano.</summary>
    public bool Foul { get; init; }
    /// <summary>Il motivo del fallo, leggibile; null se il tiro è valido.</summary>
    public string? FoulReason { get; init; }
    /// <summary>Le palle andate in buca o fuori dal tavolo, bianca esclusa.</summary>
    public IReadOnlyList<int> Pocketed { get; init; } = Array.Empty<int>();
    /// <summary>Chi vince il rack con questo tiro; null se il rack continua.</summary>
    public int? RackWinner { get; init; }
    /// <summary>Vero se la bianca è andata in buca o fuori.</summary>
    public bool CueScratch { get; init; }
    /// <summary>La palla da rimettere sul punto di piede (rotazione).</summary>
    public int? Respot { get; init; }
    /// <summary>Vero se chi tira resta al tavolo.</summary>
    public bool Continue { get; init; }
    /// <summary>Apertura non valida: si rifà il triangolo e apre l'avversario.</summary>
    public bool Rebreak { get; init; }
    /// <summary>La nera in buca in apertura: torna sul punto di piede.</summary>
    public bool EightOnBreak { get; init; }
    /// <summary>Il gruppo assegnato a chi tira (1 piene, 2 rigate); 0 se nessuno.</summary>
    public int AssignedGroup { get; init; }
    /// <summary>Note leggibili sul tiro.</summary>
    public List<string> Notes { get; init; } = new();
}

/// <summary>
/// L'arbitro dell'8-ball (regole WPA, senza chiamata della buca): tavolo aperto dopo l'apertura,
/// gruppi assegnati dalla prima imbucata in regola, la nera a gruppo finito vince il rack.
/// </summary>
public static class PoolRules
{
    public static PoolVerdict Judge(PoolState st, IReadOnlyList<SimEvent> events, Simulation sim)
    {
        int shooter = st.Shooter, group = st.Groups[shooter];
        var notes = new List<string>();
        var potted = new List<int>();        // in buca, nell'ordine in cui ci sono andate
        var offTable = new List<int>();      // cadute fuori dal tavolo
        bool scratch = false;
        foreach (var e in events)
        {
            if (e.Type is not (SimEventType.BallPocket or SimEventType.BallOffTable)) continue;
            if (e.A == 0) scratch = true;
            else
            {
                var list = e.Type == SimEventType.BallPocket ? potted : offTable;
                if (!list.Contains(e.A)) list.Add(e.A);
            }
        }
        var gone = potted.Concat(offTable).ToList();

        // I bersagli di inizio tiro: le palle del proprio gruppo (a tavolo aperto tutte tranne la
        // nera) che erano sul tavolo; finito il gruppo resta solo la nera.
        var own = Enumerable.Range(1, 15).Where(b => b != PoolSpecs.Eight
            && (sim.Balls[b].OnTable || gone.Contains(b)) && (group == 0 || PoolSpecs.Group(b) == group)).ToList();
        bool onEight = own.Count == 0;

        double tContact = double.PositiveInfinity; int firstHit = -1;
        foreach (var e in events)
            if (e.Type == SimEventType.BallBall && (e.A == 0 || e.B == 0))
            { tContact = e.Time; firstHit = e.A == 0 ? e.B : e.A; break; }
        bool rail = events.Any(e => e.Type == SimEventType.BallCushion && e.Time >= tContact);
        // Apertura valida: almeno una palla in buca o quattro palle diverse in sponda.
        int rails = events.Where(e => e.Type == SimEventType.BallCushion && e.A != 0).Select(e => e.A).Distinct().Count();
        bool rebreak = st.Break && potted.Count == 0 && rails < 4;

        string? foul = null;
        if (scratch) foul = L.T("bianca in buca o fuori");
        else if (offTable.Count > 0) foul = L.T("palla fuori dal tavolo ({0})", string.Join(", ", offTable));
        else if (firstHit < 0) foul = L.T("nessuna palla colpita");
        else if (rebreak) foul = L.T("apertura non valida ({0} palle in sponda, nessuna in buca)", rails);
        else if (!st.Break && (onEight ? firstHit != PoolSpecs.Eight : !own.Contains(firstHit)))
            foul = L.T("prima palla colpita: la {0}, che non è un tuo bersaglio", firstHit);
        else if (!st.Break && gone.Count == 0 && !rail) foul = L.T("nessuna sponda dopo il contatto");

        bool isFoul = foul != null;
        if (isFoul) notes.Add(L.T("fallo: ") + foul);
        if (rebreak) notes.Add(L.T("si rifà il triangolo: apre l'avversario"));
        var others = potted.Where(b => b != PoolSpecs.Eight).ToList();
        if (others.Count > 0) notes.Add(L.T("in buca: {0}", string.Join(", ", others)));

        bool eightGone = gone.Contains(PoolSpecs.Eight);
        if (eightGone && !st.Break)
        {
            // La nera in buca in regola e a gruppo finito vince il rack; prima del tempo, con un
            // fallo o fuori dal tavolo lo perde.
            if (!isFoul && onEight && potted.Contains(PoolSpecs.Eight))
            {
                notes.Add(L.T("la nera in buca: rack vinto!"));
                return new PoolVerdict { Pocketed = gone, RackWinner = shooter, Notes = notes };
            }
            notes.Add(isFoul ? L.T("la nera in buca con un fallo: rack perso") : L.T("la nera in buca prima del tempo: rack perso"));
            return new PoolVerdict
            {
                Foul = isFoul, FoulReason = foul, Pocketed = gone, CueScratch = scratch,
                RackWinner = 1 - shooter, Notes = notes
            };
        }
        bool eightOnBreak = st.Break && eightGone;
        if (eightOnBreak) notes.Add(L.T("la nera in buca in apertura: torna sul punto di piede"));

        // A tavolo aperto il gruppo lo decide la prima palla imbucata in regola dopo l'apertura.
        int assigned = !isFoul && !st.Break && group == 0
            ? potted.Select(PoolSpecs.Group).FirstOrDefault(g => g != 0) : 0;
        if (assigned != 0) notes.Add(L.T("gruppo: {0}", PoolSpecs.GroupName(assigned)));
        int mine = group != 0 ? group : assigned;
        // Si resta al tavolo imbucando in regola: in apertura qualunque palla, poi una del proprio gruppo.
        bool cont = !isFoul && (st.Break ? potted.Count > 0 : mine != 0 && potted.Any(b => PoolSpecs.Group(b) == mine));
        return new PoolVerdict
        {
            Foul = isFoul, FoulReason = foul, Pocketed = gone, CueScratch = scratch,
            Continue = cont, Rebreak = rebreak, EightOnBreak = eightOnBreak,
            AssignedGroup = assigned, Notes = notes
        };
    }
}
