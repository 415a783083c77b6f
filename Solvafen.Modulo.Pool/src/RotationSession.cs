/*
 * Runs a rotation pool game, nine-ball or ten-ball depending on the money ball, as a game session.
 * It racks the balls, tracks turns, ball in hand, push-out, consecutive fouls and racks won. A
 * turn goes NewGame/StartRack, then optional cue placement, then Shoot, which stores the rule
 * state in _shotState and strikes the cue ball. Update or FinishShotImmediately then advance the
 * simulation to rest and call EndShot, which judges the shot with RotationRules.Judge against that
 * stored state and applies scoring, respots and the change of turn. SaveState and LoadState
 * round-trip the session through JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using Solvafen.Core.Games;
using Solvafen.Core.Games.Ai;
using Solvafen.Core.Lingue;
using Solvafen.Core.Mathematics;
using Solvafen.Core.Physics;
using Solvafen.Core.Specs;

namespace Solvafen.Modulo.Pool;

/// <summary>
/// Nine-ball e ten-ball (regole WPA): si colpisce sempre per prima la palla più bassa sul tavolo.
/// </summary>
public sealed partial class RotationSession : IGameSession
{
    public IGameModule Module { get; }
    public Simulation Sim { get; }

    /// <summary>
    /// The argument matches the ball count the simulation is built with: the money ball plus the
    /// cue, so 10 for nine-ball and 11 for ten-ball.
    /// </summary>
    private static readonly SessionVisuals Visuals9 = PoolSession.VisualsFor(10);
    private static readonly SessionVisuals Visuals10 = PoolSession.VisualsFor(11);
    // le gare si fanno a giri: 1, 3, 5... rack
    private static readonly string[] RackChoices = ["1", "3", "5", "7", "9", "11"];

    public string[] PlayerNames { get; } = [L.T("Giocatore 1"), L.T("Giocatore 2")];
    public int[] Scores { get; } = new int[2];
    public int TargetScore { get; set; } = 5;
    public List<string> History { get; } = [];
    public int[] Fouls { get; } = new int[2];

    public RotationSession(int moneyBall, IGameModule module,
        TableEnvironment? environment = null, PhysicsParams? physics = null)
    {
        MoneyBall = moneyBall;
        Module = module;
        // Builds moneyBall + 1 pool balls. Index 0 is the cue ball and indices 1..MoneyBall are
        // the object balls, which is the numbering used by Lowest, CanPlaceShooter and the save
        // code.
        Sim = new Simulation(PoolSpecs.Table, PoolSpecs.Ball, new PinSpec(), physics, environment,
            [], [.. Enumerable.Repeat(PoolSpecs.Ball, moneyBall + 1)]);
        // Any money ball other than 9 gets the ten-ball visuals.
        Visuals = moneyBall == 9 ? Visuals9 : Visuals10;
        _shotState = State;
        NewGame();
    }

    private int _rack, _breaker;

    public GamePhase Phase { get; private set; }
    public int CurrentPlayer { get; private set; }
    public int MoneyBall { get; }
    public bool IsBreak { get; private set; }
    public bool BallInHand { get; private set; }
    public bool KitchenOnly { get; private set; }
    public int? Winner { get; private set; }
    public ShotResult? LastResult { get; private set; }

    IReadOnlyList<string> IGameSession.History => History;

    /// <summary>
    /// These members give the generic session contract fixed values: the cue is always ball 0 and
    /// ShooterSide is -1.
    /// </summary>
    public bool IsAcchito => IsBreak;
    public int ShooterBall => 0;
    public ShotContext CurrentContext => new(0, BallInHand, IsBreak, ShooterSide: -1);
    public SessionVisuals Visuals { get; }
    public bool TargetScoreEditable => false;
    public bool AcceptsTable(Solvafen.Core.Geometry.TableSet set)
        => set.HasPockets && set.Suffix.StartsWith("_Pool", StringComparison.OrdinalIgnoreCase);
    public LagSetup? Lag => null;

    // ciclo di opzioni
    private IReadOnlyList<GameOption>? _options;
    /// <summary>
    /// Built once on first read. The getter maps TargetScore to its index, e.g. 5 gives index 2. A
    /// score not in RackChoices makes IndexOf return -1, which Math.Max turns into 0, the "1"
    /// choice.
    /// </summary>
    public IReadOnlyList<GameOption> Options => _options ??= [
        new GameOption(L.T("Rack per vincere"), RackChoices,
            () => Math.Max(0, Array.IndexOf(RackChoices, TargetScore.ToString())),
            i => TargetScore = int.Parse(RackChoices[i]))];

    /// <summary>Push-out disponibile: solo sul tiro subito dopo un'apertura senza fallo.</summary>
    public bool PushOutAvailable { get; private set; }
    public bool PushOutDeclared { get; private set; }
    public bool CanPassBack { get; private set; }   // l'avversario può ripassare il tiro

    private RotationState _shotState;

    /// <summary>Lo stato attuale con cui si giudica il tiro, push-out dichiarato compreso.</summary>
    public RotationState State => new(CurrentPlayer, IsBreak, MoneyBall, MoneyBall == 9, PushOutDeclared);

    // ---------- la palla su cui si tira ----------

    /// <summary>La più bassa ancora in gioco: l'unica che si deve colpire per prima.</summary>
    public int Lowest => Enumerable.Range(1, MoneyBall).Where(b => Sim.Balls[b].OnTable)
        .DefaultIfEmpty(MoneyBall).Min();

    public int OpponentBall => Lowest;

    // ---------- le azioni del tiro ----------

    public IReadOnlyList<(string Label, Action Run)> SpecialActions
    {
        get
        {
            // Special actions are offered only before the shot is taken, never while balls roll or
            // after game over.
            if (Phase is not (GamePhase.PlacingBall or GamePhase.Aiming))
                return [];
            var actions = new List<(string, Action)>();
            if (PushOutAvailable && !PushOutDeclared)
                actions.Add((L.T("Dichiara il push-out"), () => PushOutDeclared = true));
            if (CanPassBack)
                actions.Add((L.T("Ripassa il tiro all'avversario"), PassBack));
            return actions;
        }
    }

    /// <summary>
    /// Flips CurrentPlayer first, so the history line names 1 - CurrentPlayer, the player who
    /// passed. For example, if player 0 passes, the turn goes to 1 and the log names player 0.
    /// </summary>
    private void PassBack()
    {
        if (!CanPassBack)
            return;
        CanPassBack = false;
        CurrentPlayer = 1 - CurrentPlayer;
        History.Add(L.T("{0} ripassa il tiro dopo il push-out", PlayerNames[1 - CurrentPlayer]));
    }

    // ---------- rack ----------

    public void NewGame()
    {
        // Scores, history and the rack counter restart, and player 0 always breaks the first rack.
        Array.Clear(Scores);
        History.Clear();
        Winner = null;
        LastResult = null;
        _rack = 0;
        StartRack(0);
    }

    private void StartRack(int breaker)
    {
        _breaker = breaker;
        Sim.BeginShot();
        // Every ball is first taken off the table and stopped, so only the balls placed below are
        // in play.
        foreach (var b in Sim.Balls)
        {
            b.OnTable = false;
            b.InPocket = -1;
            b.Velocity = b.AngularVelocity = Vec3.Zero;
        }
        // Both seeds depend only on _rack, so a given rack number always produces the same layout
        // and ball orientations.
        var rnd = new Random(2000 + _rack);
        foreach (var (id, x, z) in PoolSpecs.RotationRack(MoneyBall, 1000 + _rack))
        {
            Sim.PlaceBall(id, x, z);
            // Yaw is 90 degrees plus or minus 35, and pitch is plus or minus 20 degrees. This only
            // turns each ball visually on its spot.
            double yaw = (90 + (rnd.NextDouble() - 0.5) * 70) * Math.PI / 180;
            double pitch = (rnd.NextDouble() - 0.5) * 40 * Math.PI / 180;
            Sim.Balls[id].Orientation = Quat.FromAxisAngle(new Vec3(0, 1, 0), yaw)
                * Quat.FromAxisAngle(new Vec3(0, 0, 1), pitch);
        }
        var head = PoolSpecs.HeadSpot;
        Sim.PlaceBall(0, head.X, head.Y);
        // Consecutive foul counts restart with each rack.
        Array.Clear(Fouls);

        // apertura dalla linea di testa, con la bianca in mano
        CurrentPlayer = breaker;
        IsBreak = true;
        // The break is played with ball in hand but limited to the kitchen. KitchenOnly stays set
        // until the first EndShot.
        BallInHand = KitchenOnly = true;
        PushOutAvailable = PushOutDeclared = CanPassBack = false;
        Phase = GamePhase.PlacingBall;
    }

    public string? Hint
    {
        get
        {
            var p = PlayerNames[CurrentPlayer];
            if (Phase == GamePhase.GameOver)
                return Winner is { } w ? L.T("Vince {0}!", PlayerNames[w]) : null;
            if (Phase == GamePhase.Rolling)
                return null;
            if (IsBreak)
                return L.T("{0}: apertura. Metti la bianca dietro la linea di testa (clic sul panno) e tira forte sulla 1", p);
            string ball = BallInHand ? L.T(" Palla in mano: metti la bianca dove vuoi (clic sul panno).") : "";
            string go = PushOutDeclared
                ? L.T("push-out dichiarato: tira dove vuoi, poi l'avversario sceglie se giocare")
                : L.T("colpisci per prima la {0}", Lowest);
            string action = PushOutAvailable && !PushOutDeclared ? L.T(" Puoi dichiarare il push-out.")
                : CanPassBack ? L.T(" Puoi tirare o ripassare il tiro.") : "";
            // Warns only at exactly two fouls. A third foul is handled in EndShot as a lost rack.
            string foul = Fouls[CurrentPlayer] == 2 ? L.T(" Attenzione: due falli di fila, al terzo perdi il rack.") : "";
            // The pieces are concatenated in order, e.g. "Name: colpisci per prima la 3. Puoi
            // dichiarare il push-out."
            return $"{p}: {go}.{ball}{action}{foul}";
        }
    }

    // ---------- piazzamento: di nuovo tutto il tavolo ----------

    public bool CanPlaceShooter(double x, double z)
    {
        double r = PoolSpecs.Ball.Radius;
        // Rejects a centre closer than one radius plus 2 mm to either cushion line.
        if (Math.Abs(x) > Sim.Table.HalfLength - r - 0.002
            || Math.Abs(z) > Sim.Table.HalfWidth - r - 0.002)
            return false;
        // The kitchen is the side with x at or below HeadString.
        if (KitchenOnly && x > PoolSpecs.HeadString)
            return false;
        var p = new Vec3(x, r, z);
        if (Sim.Geometry.NearPocket(p, 0.01))
            return false;
        // Checks overlap only against object balls, index 1 and up, since ball 0 is the one being
        // placed. A 0.1 mm tolerance is added to the two-radius contact distance.
        for (int i = 1; i < Sim.Balls.Length; i++)
            if (Sim.Balls[i].OnTable && (Sim.Balls[i].Position - p).Length < 2 * r + 0.0001)
                return false;
        return true;
    }

    public bool PlaceShooter(double x, double z)
    {
        // Placement can be repeated any number of times while in PlacingBall. Each call moves the
        // cue ball again.
        if (Phase != GamePhase.PlacingBall || !CanPlaceShooter(x, z))
            return false;
        Sim.PlaceBall(0, x, z);
        return true;
    }

    public void ConfirmPlacement()
    {
        if (Phase == GamePhase.PlacingBall)
            Phase = GamePhase.Aiming;
    }

    // ---------- colpo ----------

    public void Shoot(CueShot shot)
    {
        // Shooting is allowed straight from PlacingBall, so ConfirmPlacement is optional.
        if (Phase is not (GamePhase.PlacingBall or GamePhase.Aiming))
            return;
        // Captured before the strike because EndShot must judge with the shooter and push-out flag
        // as they were when the cue was hit.
        _shotState = State;      // lo stato al momento del tiro, push-out compreso
        Sim.BeginShot();
        Sim.Strike(0, shot);
        Phase = GamePhase.Rolling;
    }

    public bool Update(double simSeconds)
    {
        if (Phase != GamePhase.Rolling)
            return false;
        // A true result from Advance keeps the shot rolling. Update returns true only on the call
        // where the shot ends and EndShot runs.
        if (Sim.Advance(simSeconds))
            return false;
        EndShot();
        return true;
    }

    public void FinishShotImmediately()
    {
        if (Phase != GamePhase.Rolling)
            return;
        Sim.RunToRest();
        EndShot();
    }

    public PoolVerdict Judge(Simulation sim)
    {
        sim.FinalizeShot();
        // Judges with the live State rather than _shotState, so it suits evaluating a hypothetical
        // shot on another simulation.
        return RotationRules.Judge(State, sim.Events, sim);
    }
    public ShotResult EvaluateShot(Simulation sim, ShotContext context) => ToResult(Judge(sim));

    public Func<CancellationToken, PlannedShot> ComputerPlan(
        Simulation snapshot, AiLevel level, int seed)
    {
        // Clears the pass-back option when the computer plans, which means the computer never
        // passes the shot back.
        CanPassBack = false;
        // The only legal first target given to the planner is the current lowest ball.
        var sit = new PoolSituation(CurrentPlayer, [Lowest], IsBreak, BallInHand, CanPlaceShooter,
            0, 0, MoneyBall);
        // The state is copied now, so every candidate shot the planner tries is judged against the
        // rules as they stand at planning time.
        var state = State;
        return ct => PoolPlanner.Plan(snapshot, sit, sim =>
        {
            sim.FinalizeShot();
            return RotationRules.Judge(state, sim.Events, sim);
        }, level, seed, ct);
    }

    private void EndShot()
    {
        Sim.FinalizeShot();
        var judged = RotationRules.Judge(_shotState, Sim.Events, Sim);
        int shooter = _shotState.Shooter;
        int other = 1 - shooter;

        var notes = judged.Notes.ToList();
        int? rackWinner = judged.RackWinner;
        if (judged.Foul)
        {
            // A foul raises the shooter's streak, and a legal shot resets it to 0. For example, a
            // streak of 2 plus one more foul reaches 3, and the rack goes to the opponent whatever
            // the judge decided.
            Fouls[shooter]++;
            if (Fouls[shooter] >= 3)
            {
                notes.Add(L.T("terzo fallo di fila: rack perso"));
                rackWinner = other;
            }
            else if (Fouls[shooter] == 2)
                notes.Add(L.T("secondo fallo di fila"));
        }
        else
            Fouls[shooter] = 0;

        // Exactly one point is awarded, to whichever side won the rack. Neither side scores when
        // the rack continues.
        LastResult = ToResult(judged) with
        {
            PointsToShooter = rackWinner == shooter ? 1 : 0,
            PointsToOpponent = rackWinner == other ? 1 : 0,
            Notes = notes,
        };
        History.Add($"{PlayerNames[shooter]}: " + (notes.Count > 0 ? string.Join("; ", notes) : L.T("niente in buca")));

        if (rackWinner is { } w)
        {
            Scores[w]++;
            History.Add(L.T("Rack a {0} ({1} - {2})", PlayerNames[w], Scores[0], Scores[1]));
            // For example, with TargetScore 5 and scores 4-2, a rack won by player 0 brings the
            // score to 5 and ends the game.
            if (Scores[w] >= TargetScore)
            {
                Winner = w;
                Phase = GamePhase.GameOver;
                return;
            }
            _rack++;
            // The next breaker alternates with the previous breaker, regardless of who won the
            // rack.
            StartRack(1 - _breaker);
            return;
        }

        if (judged.Respot is { } ball)
            RespotOnFoot(ball);

        bool wasBreak = IsBreak;
        bool pushOutWasDeclared = _shotState.PushOut;
        IsBreak = false;
        // A push-out is offered only on the shot right after a break without a foul. Any later
        // shot clears it again.
        PushOutAvailable = wasBreak && !judged.Foul;   // uno solo, sul tiro subito dopo l'apertura
        PushOutDeclared = false;
        CanPassBack = false;
        KitchenOnly = false;

        if (judged.Foul)
        {
            CurrentPlayer = other;
            BallInHand = true;
            PushOutAvailable = false;
            // After a foul the opponent gets ball in hand anywhere, since KitchenOnly is already
            // false. The cue ball is moved only if it was pocketed or its current spot fails
            // CanPlaceShooter.
            if (!Sim.Balls[0].OnTable || !CanPlaceShooter(Sim.Balls[0].Position.X, Sim.Balls[0].Position.Z))
                PlaceCueSomewhere();
            Phase = GamePhase.PlacingBall;
            return;
        }

        BallInHand = false;
        // After a declared push-out the turn passes regardless of the result, and the new player
        // may pass it back.
        if (pushOutWasDeclared)
        {
            CurrentPlayer = other;          // tocca all'avversario
            CanPassBack = true;             // oppure ripassa
        }
        else if (!judged.Continue)
            CurrentPlayer = other;
        Phase = GamePhase.Aiming;
    }

    /// <summary>Ripone la palla sul punto di piede, o quanto più vicino possibile.</summary>
    private void RespotOnFoot(int ball)
    {
        var foot = PoolSpecs.FootSpot;
        double r = PoolSpecs.Ball.Radius;
        // Walks from the foot spot toward the foot cushion in 1 cm steps along the long axis and
        // takes the first point clear of every other ball on the table. If no point is clear, the
        // ball is not placed at all.
        for (double x = foot.X; x < Sim.Table.HalfLength - r; x += 0.01)
        {
            var p = new Vec3(x, r, foot.Y);
            if (Enumerable.Range(0, Sim.Balls.Length)
                .All(i => i == ball || !Sim.Balls[i].OnTable
                        || (Sim.Balls[i].Position - p).Length > 2 * r + 0.0001))
            {
                Sim.PlaceBall(ball, x, foot.Y);
                Sim.Balls[ball].InPocket = -1;
                return;
            }
        }
    }

    /// <summary>La bianca torna sul punto di testa o, se occupato, lungo la sua trasversale.</summary>
    private void PlaceCueSomewhere()
    {
        var head = PoolSpecs.HeadSpot;
        // Tries the head spot, then points at ±0.03, ±0.06 and so on across the table up to 0.5.
        // Each candidate is checked with CanPlaceShooter.
        for (double z = 0; z < 0.5; z += 0.03)
            foreach (double oz in new[] { z, -z })
                if (CanPlaceShooter(head.X, oz))
                {
                    Sim.PlaceBall(0, head.X, oz);
                    return;
                }
        // The head spot is used even if it overlaps another ball.
        Sim.PlaceBall(0, head.X, 0);   // ultima spiaggia: sul punto di testa
    }

    // ---------- salvataggio ----------

    private sealed record SavedBall(double X, double Z, bool OnTable, int InPocket);
    /// <summary>
    /// Balls are saved by position, table flag and pocket only. Velocities and orientation are not
    /// stored.
    /// </summary>
    private sealed record SavedRotation(int TargetScore, int[] Scores, int CurrentPlayer,
        GamePhase Phase, bool IsBreak, bool BallInHand, bool KitchenOnly, int? Winner,
        int Rack, int Breaker, int[] Fouls, bool PushOutAvailable, bool PushOutDeclared,
        bool CanPassBack, List<string> History, SavedBall[] Balls);

    public string SaveState()
    {
        // A shot in progress is run to rest first, so the save never holds moving balls; LoadState
        // also turns a stored Rolling phase into Aiming.
        if (Phase == GamePhase.Rolling)
            FinishShotImmediately();
        // The arrays and the history are copied, so the saved record does not change with the live
        // session.
        var s = new SavedRotation(TargetScore, Scores.ToArray(), CurrentPlayer, Phase, IsBreak,
            BallInHand, KitchenOnly, Winner, _rack, _breaker, Fouls.ToArray(),
            PushOutAvailable, PushOutDeclared, CanPassBack, [.. History],
            Sim.Balls.Select(b => new SavedBall(b.Position.X, b.Position.Z, b.OnTable, b.InPocket)).ToArray());
        return JsonSerializer.Serialize(s);
    }

    public void LoadState(string json)
    {
        // A JSON null becomes an InvalidDataException rather than a null reference later.
        var s = JsonSerializer.Deserialize<SavedRotation>(json) ?? throw new InvalidDataException(L.T("salvataggio vuoto"));
        TargetScore = s.TargetScore;
        // Copies exactly two entries, so the saved arrays must hold at least two.
        Array.Copy(s.Scores, Scores, 2);
        Array.Copy(s.Fouls, Fouls, 2);
        CurrentPlayer = s.CurrentPlayer;
        Phase = s.Phase == GamePhase.Rolling ? GamePhase.Aiming : s.Phase;
        IsBreak = s.IsBreak;
        BallInHand = s.BallInHand;
        KitchenOnly = s.KitchenOnly;
        Winner = s.Winner;
        _rack = s.Rack;
        _breaker = s.Breaker;
        PushOutAvailable = s.PushOutAvailable;
        PushOutDeclared = s.PushOutDeclared;
        CanPassBack = s.CanPassBack;
        History.Clear();
        History.AddRange(s.History);
        // Restores only as many balls as both the simulation and the save contain. Extra entries
        // on either side are left alone.
        for (int i = 0; i < Sim.Balls.Length && i < s.Balls.Length; i++)
        {
            Sim.PlaceBall(i, s.Balls[i].X, s.Balls[i].Z);
            Sim.Balls[i].OnTable = s.Balls[i].OnTable;
            Sim.Balls[i].InPocket = s.Balls[i].InPocket;
        }
        // The last shot result is not saved, so it is cleared to avoid showing a result from
        // before the load.
        LastResult = null;
    }

    public LivePoint? LivePoints(int index) => null;

    // ---------- regole ----------

    public static IReadOnlyList<(string Title, string Text)> RulesFor(int money) => [
        (L.T("{0}-ball (WPA)", money), L.T("Si gioca con le palle da 1 a {0}. Apertura dalla linea di testa, piena sulla 1: è valida se va in buca una palla ", money)
            + L.T("o almeno 4 toccano le sponde, altrimenti è fallo. In ogni tiro la prima palla colpita deve essere la più bassa sul tavolo; ")
            + L.T("ogni palla imbucata in regola fa continuare, in qualunque ordine. ")
            + (money == 9 ? L.T("Chi imbuca la 9 in regola vince il rack, anche sull'apertura.")
                : L.T("Chi imbuca la 10 in regola vince il rack; sull'apertura la 10 torna sul punto di piede."))
            + L.T(" L'apertura si alterna.")),
        (L.T("Falli: palla in mano all'avversario, su tutto il tavolo"),
            L.T("Bianca in buca o fuori - non colpire nessuna palla - colpire per prima una palla che non è la più bassa - ")
            + L.T("dopo il contatto nessuna palla in buca e nessuna in sponda - palla fuori dal tavolo. La {0} imbucata con un fallo ", money)
            + L.T("torna sul punto di piede. Tre falli di fila: rack perso.")),
        (L.T("Push-out"), L.T("Sul tiro subito dopo l'apertura si può dichiarare il push-out (azioni del tiro): si tira dove si vuole, senza obbligo ")
            + L.T("di colpire la più bassa né di toccare una sponda. Poi l'avversario sceglie se tirare o ripassare il tiro.")),
        (L.T("Semplificazione"), L.T("Non serve dichiarare la buca: vale qualunque buca.")),
    ];
}
