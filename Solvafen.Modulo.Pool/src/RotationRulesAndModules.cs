using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Solvafen.Core;
using Lingue = Solvafen.Core.Lingue;
using Solvafen.Core.Games;
using Solvafen.Core.Geometry;
using Solvafen.Core.Physics;
using Solvafen.Core.Specs;

namespace Solvafen.Modulo.Pool;

/// <summary>
/// State of a pool rotation attempt (9-ball or 10-ball).
/// </summary>
public sealed record RotationState(
    int Shooter,
    bool Break,
    int MoneyBall,
    bool MoneyOnBreakWins,
    bool PushOut = false
);

/// <summary>
/// Rule set for pool rotation games (9-ball, 10-ball — WPA rotation rules).
/// </summary>
public static class RotationRules
{
    /// <summary>
    /// Judge the result of a shot according to the rotation rules.
    /// </summary>
    public static PoolVerdict Judge(RotationState st, IReadOnlyList<SimEvent> events, Simulation sim)
    {
        int shooter = st.Shooter, money = st.MoneyBall;
        var notes = new List<string>();
        var potted = new List<int>();        // balls that entered a pocket
        var offTable = new List<int>();      // balls that fell off the table
        bool scratch = false;

        foreach (var e in events)
        {
            if (e.Type is SimEventType.BallPocket or SimEventType.BallOffTable)
            {
                // Ball 0 is the cue ball; leaving the table or falling into a pocket both count as
                // a scratch.
                if (e.A == 0) scratch = true;
                else
                {
                    var list = e.Type == SimEventType.BallPocket ? potted : offTable;
                    // A ball is recorded once even if several events report it.
                    if (!list.Contains(e.A)) list.Add(e.A);
                }
            }
        }
        var gone = potted.Concat(offTable).ToList();

        // Lowest-numbered ball that was on the table at the start of the shot: balls still on the
        // table plus those that left it during this shot. If none qualify, the money ball is used.
        int first = Enumerable.Range(1, sim.Balls.Length - 1)
            .Where(b => sim.Balls[b].OnTable || gone.Contains(b)).DefaultIfEmpty(money).Min();

        double tContact = double.PositiveInfinity; int firstHit = -1;
        foreach (var e in events)
            if (e.Type == SimEventType.BallBall && (e.A == 0 || e.B == 0))
            { tContact = e.Time; firstHit = e.A == 0 ? e.B : e.A; break; }
        // Only cushion hits at or after the first cue-ball contact count; with no contact tContact
        // stays infinite and this is false.
        bool rail = events.Any(e => e.Type == SimEventType.BallCushion && e.Time >= tContact);

        string? foul = null;
        if (scratch) foul = Lingue.L.T("bianca in buca o fuori");
        else if (offTable.Count > 0) foul = Lingue.L.T("palla fuori dal tavolo ({0})", string.Join(", ", offTable));
        else if (!st.PushOut)
        {
            if (firstHit < 0) foul = Lingue.L.T("nessuna palla colpita");
            else if (firstHit != first) foul = Lingue.L.T("prima palla colpita: la {0}, non la {1}", firstHit, first);
            else if (st.Break)
            {
                // Counts distinct object balls, not cushion hits, that reached a cushion during
                // the shot.
                int rails = events.Where(e => e.Type == SimEventType.BallCushion && e.A != 0).Select(e => e.A).Distinct().Count();
                if (potted.Count == 0 && rails < 4) foul = Lingue.L.T("apertura non valida ({0} palle in sponda, nessuna in buca)", rails);
            }
            else if (gone.Count == 0 && !rail) foul = Lingue.L.T("nessuna sponda dopo il contatto");
        }

        bool isFoul = foul != null;
        if (isFoul) notes.Add(Lingue.L.T("fallo: ") + foul);
        if (st.PushOut) notes.Add(Lingue.L.T("push-out"));
        var otherPotted = potted.Where(b => b != money).ToList();
        if (otherPotted.Count > 0) notes.Add(Lingue.L.T("in buca: {0}", string.Join(", ", otherPotted)));

        bool moneyGone = gone.Contains(money);
        // The money ball wins only if it was pocketed (not knocked off the table) on a legal
        // non-push shot; on the break it wins only when MoneyOnBreakWins is set.
        if (moneyGone && !isFoul && !st.PushOut && potted.Contains(money) && (!st.Break || st.MoneyOnBreakWins))
        {
            notes.Add(Lingue.L.T("la {0} in buca: rack vinto!", money));
            return new PoolVerdict { Pocketed = gone, RackWinner = shooter, Notes = notes };
        }
        int? respot = null;
        // Any other exit of the money ball, foul or not, puts it back on the foot spot and the
        // rack goes on.
        if (moneyGone) { respot = money; notes.Add(Lingue.L.T("la {0} torna sul punto di piede", money)); }
        return new PoolVerdict
        {
            Foul = isFoul, FoulReason = foul, Pocketed = gone,
            CueScratch = scratch, Respot = respot,
            Continue = !isFoul && !st.PushOut && potted.Count > 0,
            Notes = notes
        };
    }
}

/// <summary>
/// Game module for 8-ball pool.
/// </summary>
public sealed class PoolModule : IGameModule
{
    public string Id => "pool";
    public string Name => Lingue.L.T("8-ball (pool)");
    public string Description => Lingue.L.T("Pool americano, regole WPA: dopo l'apertura il tavolo è aperto, la prima palla imbucata in regola dà piene o rigate; vince il rack chi imbuca la nera dopo il proprio gruppo.");
    public bool Available => true;

    /// <summary>
    /// La sessione gioca su una simulazione del tavolo da pool con l'ambiente e la fisica dati.
    /// </summary>
    public IGameSession CreateSession(TableEnvironment environment, PhysicsParams physics)
        => new PoolSession(new Simulation(PoolSpecs.Table, PoolSpecs.Ball, new PinSpec(), physics, environment,
            [], PoolSpecs.Balls), this);

    public IReadOnlyList<(string Title, string Text)> Rules => [
        (Lingue.L.T("8-ball (WPA)"), Lingue.L.T("Palle da 1 a 7 piene, da 9 a 15 rigate, la 8 nera. Apertura dalla linea di testa: è valida se va in buca una palla ")
            + Lingue.L.T("o almeno 4 toccano le sponde, altrimenti si rifà il triangolo e apre l'avversario; la nera in buca in apertura torna sul punto di piede. ")
            + Lingue.L.T("Dopo l'apertura il tavolo è aperto: la prima palla imbucata in regola assegna il gruppo. Si continua finché si imbuca una palla del proprio gruppo. ")
            + Lingue.L.T("Finito il gruppo si tira la nera: imbucata in regola vince il rack; prima del tempo, con un fallo o fuori dal tavolo lo perde.")),
        (Lingue.L.T("Falli: palla in mano all'avversario"),
            Lingue.L.T("Bianca in buca o fuori - non colpire nessuna palla - colpire per prima una palla che non è un proprio bersaglio (a tavolo aperto la nera non lo è, a gruppo finito lo è solo lei) - ")
            + Lingue.L.T("dopo il contatto nessuna palla in buca e nessuna in sponda - palla fuori dal tavolo. Dopo un fallo in apertura la bianca va dietro la linea di testa.")),
    ];

    public IEnumerable<AssetCatalog.AssetDef> Assets => PoolSession.BallAssets;
}

/// <summary>
/// Game module for 9-ball pool.
/// </summary>
public sealed class NineBallModule : IGameModule
{
    /// <summary>
    /// Unique identifier for this module.
    /// </summary>
    public string Id => "pool9";

    /// <summary>
    /// Display name.
    /// </summary>
    public string Name => Lingue.L.T("9-ball (pool)");

    /// <summary>
    /// Brief description.
    /// </summary>
    public string Description => Lingue.L.T("Pool a rotazione, regole WPA: prima si colpisce la palla più bassa, chi imbuca la 9 vince il rack; push-out dopo l'apertura.");

    /// <summary>
    /// Content availability.
    /// </summary>
    public bool Available => true;

    /// <summary>
    /// Create a new game session.
    /// </summary>
    public IGameSession CreateSession(TableEnvironment environment, PhysicsParams physics)
        => new RotationSession(9, this, environment, physics);

    /// <summary>
    /// Rules of the game.
    /// </summary>
    public IReadOnlyList<(string Title, string Text)> Rules => RotationSession.RulesFor(9);

    /// <summary>
    /// Asset files of this module.
    /// </summary>
    public IEnumerable<AssetCatalog.AssetDef> Assets => PoolSession.BallAssets;
}

/// <summary>
/// Game module for 10-ball pool.
/// </summary>
public sealed class TenBallModule : IGameModule
{
    /// <summary>
    /// Unique identifier for this module.
    /// </summary>
    public string Id => "pool10";

    /// <summary>
    /// Display name.
    /// </summary>
    public string Name => Lingue.L.T("10-ball (pool)");

    /// <summary>
    /// Brief description.
    /// </summary>
    public string Description => Lingue.L.T("Pool a rotazione, regole WPA: prima si colpisce la palla più bassa, chi imbuca la 10 vince il rack (sull'apertura torna sul punto di piede).");

    /// <summary>
    /// Content availability.
    /// </summary>
    public bool Available => true;

    /// <summary>
    /// Create a new game session.
    /// </summary>
    public IGameSession CreateSession(TableEnvironment environment, PhysicsParams physics)
        => new RotationSession(10, this, environment, physics);

    /// <summary>
    /// Rules of the game.
    /// </summary>
    public IReadOnlyList<(string Title, string Text)> Rules => RotationSession.RulesFor(10);

    /// <summary>
    /// Asset files of this module.
    /// </summary>
    public IEnumerable<AssetCatalog.AssetDef> Assets => PoolSession.BallAssets;
}
