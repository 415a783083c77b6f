using Solvafen.Core.Games.Ai;
using Solvafen.Core.Geometry;
using Solvafen.Core.Mathematics;
using Solvafen.Core.Physics;
using Solvafen.Core.Specs;
using Solvafen.Core.Lingue;

namespace Solvafen.Core.Games;

/// <summary>
/// Accosto alla sponda prima di una partita a biliardo italiano: ogni concorrente
/// tira la sua bilia contro la sponda corta opposta; vince chi la fa fermare più
/// vicino alla sponda di partenza senza aver fallito. Le due bilie partono a istanti
/// diversi, in ordine casuale, e la seconda può partire prima che la prima si sia fermata.
/// Decora la sessione reale della partita (Inner), ne eredita i parametri e ne
/// prende il setup dell'accosto.
/// </summary>
public sealed partial class LagSession : IGameSession
{
    private readonly bool _halfIsStrict;
    private readonly Action<Simulation>? _prepare;
    private readonly Random _rnd;
    private readonly CueShot?[] _shots = new CueShot?[2];
    private readonly bool[] _invaded = new bool[2];
    private readonly bool[] _struck = new bool[2];

    /// Attesa prima della prima battuta, in secondi di gioco.
    public const double Prep = 1.2;

    // ---- dalla sessione della partita ----
    public IGameSession        Inner { get; }
    public Simulation          Sim        => Inner.Sim;
    public IGameModule         Module     => Inner.Module;
    public string[]            PlayerNames => Inner.PlayerNames;
    public int[]               Scores      => Inner.Scores;
    public int                 TargetScore { get => Inner.TargetScore; set => Inner.TargetScore = value; }
    public GamePhase           Phase { get; private set; }
    public int                 CurrentPlayer { get; private set; }

    // le due bilie dell'accosto, una per concorrente
    public int[] Ball { get; }

    // la linea di partenza: la bilia si piazza a non più di questa ascissa
    public double StartX    { get; }

    public int ShooterBall  => Ball[CurrentPlayer];
    public int OpponentBall => Ball[1 - CurrentPlayer];
    public bool BallInHand  => Phase == GamePhase.PlacingBall;
    public bool IsAcchito   => false;
    public int? Winner      => null;
    public ShotResult? LastResult => null;

    IReadOnlyList<string> IGameSession.History => History;

    public IReadOnlyList<GameOption>                  Options        => Array.Empty<GameOption>();
    public IReadOnlyList<(string Label, Action Run)>  SpecialActions => Array.Empty<(string, Action)>();

    /// <summary>Il contesto del tiro di chi è di turno.</summary>
    public ShotContext CurrentContext => new(ShooterBall, true, false, -1);

    public string Status
    {
        get
        {
            switch (Phase)
            {
                case GamePhase.Rolling:
                    return L.T("accosto alla sponda");
                case GamePhase.GameOver:
                    return Outcome;
                default:
                    return L.T("accosto alla sponda: tira {0}", PlayerNames[CurrentPlayer]);
            }
        }
    }

    public string Hint
    {
        get
        {
            switch (Phase)
            {
                case GamePhase.Rolling:
                    return L.T("Accosto alla sponda in corso");
                case GamePhase.PlacingBall:
                case GamePhase.Aiming:
                    return _shots[1 - CurrentPlayer].HasValue
                        ? L.T("Accosto alla sponda: tocca a {0}. Le due bilie partiranno insieme", PlayerNames[CurrentPlayer])
                        : L.T("Accosto alla sponda: {0} tira contro la sponda corta opposta; vince chi si ferma più vicino alla sponda di partenza", PlayerNames[CurrentPlayer]);
                default:
                    return Outcome;
            }
        }
    }

    public bool ThrowsByHand => Inner.ThrowsByHand;

    public SessionVisuals Visuals => Inner.Visuals;

    public bool TargetScoreEditable => Inner.TargetScoreEditable;

    /// Accetta gli stessi tavoli della sessione della partita.
    public bool AcceptsTable(TableSet set) => Inner.AcceptsTable(set);

    public LagSetup? Lag => null;

    // ---------------------------------------------------------------- partita

    public LagSession(IGameSession inner, int? seed = null)
    {
        Inner = inner;
        // With a seed, the shooting order and the delay come out the same on every run.
        _rnd  = seed.HasValue ? new Random(seed.Value) : new Random();

        var setup = inner.Lag
            ?? throw new ArgumentException(L.T("{0}: il gioco non prevede l'accosto alla sponda.", inner.Module.Name));
        Ball          = setup.Balls;
        StartX        = setup.StartX;
        _halfIsStrict = setup.HalfIsStrict;
        _prepare      = setup.Prepare;
        NewGame();
    }

    public void NewGame()
    {
        // The table is read before the inner session is reset.
        var spec = Sim.Table;
        Inner.NewGame();

        // The setup hook runs after the inner reset, so whatever it places is not undone. Both lag
        // balls are then put back on the starting line.
        _prepare?.Invoke(Sim);

        for (int i = 0; i < 2; i++)
            Sim.PlaceBall(Ball[i], StartX, Side(i) * (spec.HalfWidth - Spots.AccostoFromLongCushion));

        Array.Clear(_shots);
        Array.Clear(_struck);
        Array.Clear(Gap);
        Clock         = 0;
        LagWinner     = null;
        Outcome       = "";
        CurrentPlayer = 0;
        Phase         = GamePhase.PlacingBall;
    }

    public static int Side(int player)  => player == 0 ? 1 : -1;

    public bool Finished => Phase == GamePhase.GameOver;

    /// Chi ha vinto l'accosto; <c>null</c> se è pari.
    public int? LagWinner  { get; private set; }
    /// <summary>
    /// A finished lag with no winner means it was even and has to be replayed.
    /// </summary>
    public bool Repeat      => Finished && LagWinner is null;

    /// Secondi di gioco trascorsi dall'avvio dell'accosto.
    public double Clock { get; private set; }

    /// <summary>Il colpo che il concorrente ha chiamato e non è ancora partito.</summary>
    public CueShot? ShotOf(int player) => _shots[player];

    /// <summary>Se la stecca ha già colpito la bilia del concorrente.</summary>
    public bool Struck(int player) => _struck[player];

    public List<string> History { get; } = new();
    public string       Outcome { get; private set; } = "";

    /// <summary>
    /// Come si è accostato ciascuno: quanto la sua bilia si è fermata dalla sponda di partenza,
    /// in metri, o <c>null</c> se non è stata misurata.
    /// </summary>
    public double?[] Gap { get; } = new double?[2];

    // ---------------------------------------------------------------- piazzamento

    /// Se la bilia di chi è di turno può essere posata in (x, z), nella sua metà e dietro la linea di partenza.
    public bool CanPlaceShooter(double x, double z)
    {
        var spec = Sim.Table;
        int ball = ShooterBall;
        double r = Sim.Balls[ball].Radius;

        // The ball may not go past the starting line, apart from a 1e-9 rounding allowance. It
        // must also stay 3 mm clear of the starting short cushion.
        if (x > StartX + 1e-9 || x < -spec.HalfLength + r + 0.003)
            return false;
        // The whole ball must be inside its own half, so the centre must be at least one radius
        // from the midline. It must also keep 3 mm of clearance from the long cushion.
        if (Side(CurrentPlayer) * z < r || Math.Abs(z) > spec.HalfWidth - r - 0.003)
            return false;

        var pos = new Vec3(x, r, z);
        if (Sim.Geometry.NearPocket(pos, r))
            return false;

        for (int i = 0; i < Sim.Balls.Length; i++)
            if (i != ball && Sim.Balls[i].OnTable
                && (Sim.Balls[i].Position - pos).Length < r + Sim.Balls[i].Radius + 0.0001)
                return false;

        // Pins are compared on the horizontal plane with a 6 mm margin beyond the ball radius.
        for (int i = 0; i < Sim.PinCount; i++)
            if (Sim.Pins[i].OnTable && (Sim.PinSpotWorld(i) - pos.Horizontal).Length < r + 0.006)
                return false;

        return true;
    }

    public bool PlaceShooter(double x, double z)
    {
        if (Phase != GamePhase.PlacingBall || !CanPlaceShooter(x, z))
            return false;
        Sim.PlaceBall(ShooterBall, x, z);
        return true;
    }

    public void ConfirmPlacement()
    {
        if (Phase == GamePhase.PlacingBall)
            Phase = GamePhase.Aiming;
    }

    // ---------------------------------------------------------------- stecca

    /// Chiama il colpo di chi è di turno; il primo del giro lascia il tiro al secondo.
    public void Shoot(CueShot shot)
    {
        if (Phase != GamePhase.Aiming && Phase != GamePhase.PlacingBall)
            return;

        // The first call in a round only stores the shot and hands the turn to the other player.
        // The second call launches both.
        _shots[CurrentPlayer] = shot;

        if (!_shots[1 - CurrentPlayer].HasValue)
        {
            CurrentPlayer = 1 - CurrentPlayer;
            Phase = GamePhase.PlacingBall;
            return;
        }

        Sim.BeginShot();
        Array.Clear(_invaded);
        // The struck flags and Clock are reset here because Update uses them to schedule the two
        // strikes from zero.
        Array.Clear(_struck);
        Clock = 0;

        // Chi tira per primo è estratto a caso: parte dopo Prep,
        // l'altra bilia poco dopo, con un ritardo casuale.
        int first = _rnd.Next(2);
        StrikeAt[first]     = Prep;
        // The second ball always launches after the first, between Prep + 0.04 and Prep + 0.20
        // seconds. With Prep = 1.2 that is 1.24 to 1.40 s, so the first ball is usually still
        // rolling when the other is struck.
        StrikeAt[1 - first] = (Prep + 0.04) + 0.16 * _rnd.NextDouble();

        for (int i = 0; i < 2; i++)
            StartPos[i] = Sim.Balls[Ball[i]].Position;

        Phase = GamePhase.Rolling;
    }

    // ------------------------------------------------------- chi tira per primo

    // Istanti di battuta delle due bilie, in secondi dall'avvio dell'accosto.
    public double[] StrikeAt { get; } = new double[2];

    /// Le due bilie al via, dove sono state posate e non dove l'accosto le fa fermare.
    public Vec3[] StartPos { get; } = new Vec3[2];

    // Avversario del computer: pianifica il tiro della bilia di turno tenendo conto dell'altra.
    public Func<CancellationToken, PlannedShot> ComputerPlan(Simulation snapshot, AiLevel level, int seed)
    {
        int ball = Ball[CurrentPlayer], other = Ball[1 - CurrentPlayer];
        bool byHand = ThrowsByHand;
        // The ball indices and hand mode are captured now, so the plan stays tied to the current
        // player even if the turn changes before it runs.
        return ct => LagPlanner.Plan(snapshot, ball, other, byHand, level, seed, ct);
    }

    /// <summary>Come si batte la bilia dell'accosto, a mano o di stecca.</summary>
    public static void Launch(Simulation sim, int ball, CueShot shot, bool byHand)
    {
        if (byHand)
            HandThrow.Throw(sim, ball, shot);
        else
            sim.Strike(ball, shot);
    }

    public bool Update(double simSeconds)
    {
        if (Phase != GamePhase.Rolling)
            return false;

        double to = Clock + simSeconds;

        // Le due battute arrivano a istanti diversi; la simulazione
        // avanza fino a ciascuna prima di battere la bilia.
        while (true)
        {
            int pending = -1;
            for (int i = 0; i < 2; i++)
                if (!_struck[i] && StrikeAt[i] <= to && (pending < 0 || StrikeAt[i] < StrikeAt[pending]))
                    pending = i;
            if (pending < 0) break;

            // This advances the simulation up to the strike moment before launching. Otherwise the
            // later ball would start from the state at the end of the frame.
            Run(StrikeAt[pending] - Clock);
            Clock = StrikeAt[pending];
            Launch(Sim, Ball[pending], _shots[pending]!.Value, ThrowsByHand);
            _struck[pending] = true;
        }
        Run(to - Clock);
        Clock = to;

        // The lag ends only when both balls have been struck and the table has stopped, or the
        // maximum shot duration has passed. Until the second strike it keeps rolling even if the
        // first ball is already still.
        if (!_struck[0] || !_struck[1] || Sim.IsMoving && Sim.Time <= Sim.Params.MaxShotDuration)
            return false;

        EndLag();
        return true;
    }

    private void Run(double seconds)
    {
        // Before the first strike nothing is moving, so no steps are taken. Clock still advances
        // toward the strike times.
        if (!_struck[0] && !_struck[1])
            return;

        double done = 0;
        while (done < seconds)
        {
            // Stepping stops early once everything is still or the shot has run past
            // MaxShotDuration. The remaining time of the slice is then skipped.
            if (!Sim.IsMoving || Sim.Time > Sim.Params.MaxShotDuration)
                return;
            // A step can overshoot the requested seconds. Only the loop condition bounds it.
            done += Sim.Step();
            TrackHalves();
        }
    }

    public void FinishShotImmediately()
    {
        if (Phase != GamePhase.Rolling) return;
        // The large time span lets Update run until both strikes are made and the table stops or
        // times out.
        Update(1e6);
    }

    private void TrackHalves()
    {
        for (int i = 0; i < 2; i++)
        {
            var ball = Sim.Balls[Ball[i]];
            // Player 0 owns the positive-z half and player 1 the negative half. A ball invades as
            // soon as its centre crosses z = 0. The flag stays set until the next Shoot.
            if (ball.OnTable && Side(i) * ball.Position.Z < 0)
                _invaded[i] = true;
        }
    }

    /// <summary>
    /// Chiude l'accosto: guarda i falli di ciascuna bilia, misura le valide dalla sponda di
    /// partenza e dà il tiro a chi si è fermato più vicino; pari, o due falli, si ripete.
    /// </summary>
    private void EndLag()
    {
        // Con la metà rigorosa l'invasione è sempre fallo; altrimenti solo se le bilie si toccano.
        bool touched = Sim.Events.Any(IsLagPairHit);
        for (int p = 0; p < 2; p++)
        {
            string? fault = Fault(Sim, Ball[p], Ball[1 - p], _invaded[p] && (_halfIsStrict || touched));
            Gap[p] = fault is null ? Distance(Sim, Ball[p]) : null;
            History.Add(fault is null ? GapText(p) : L.T("{0}: la bilia {1}", PlayerNames[p], fault));
        }

        // Pari quando le distanze non si distinguono al millimetro mostrato.
        if (HasGap(0) && HasGap(1))
            LagWinner = Math.Abs(Gap[0]!.Value - Gap[1]!.Value) < 0.0005 ? null : Gap[0] < Gap[1] ? 0 : 1;
        else
            LagWinner = HasGap(0) ? 0 : HasGap(1) ? 1 : null;

        Outcome = LagWinner is int w
            ? L.T("{0} vince l'accosto e tira per primo", PlayerNames[w])
            : L.T("Accosto pari: si ripete");
        History.Add(Outcome);
        Phase = GamePhase.GameOver;
    }

    private bool IsLagPairHit(SimEvent e) => e.Type == SimEventType.BallBall && IsPair(e, Ball[0], Ball[1]);

    private static bool IsPair(SimEvent e, int a, int b) => (e.A == a && e.B == b) || (e.A == b && e.B == a);

    /// <summary>
    /// Il fallo della bilia dell'accosto, o <c>null</c> se il tiro è valido.
    /// </summary>
    public static string? Fault(Simulation sim, int ball, int other, bool invaded)
    {
        var b = sim.Balls[ball];
        if (b.InPocket >= 0)               return L.T("è finita in buca");
        if (!b.OnTable)                    return L.T("è uscita dal biliardo");
        if (sim.Events.Any(e => e.Type == SimEventType.BallPin && e.A == ball)) return L.T("ha toccato un birillo");
        // Touching the other lag ball is not a fault. Touching any other ball is.
        if (sim.Events.Any(e => e.Type == SimEventType.BallBall && (e.A == ball || e.B == ball) && !IsPair(e, ball, other)))
                                           return L.T("ha toccato un'altra bilia");

        var cushion = sim.Events.FirstOrDefault(e => e.Type == SimEventType.BallCushion && e.A == ball);
        if (cushion.Type != SimEventType.BallCushion) return L.T("non ha raggiunto la sponda corta opposta");
        // The first cushion this ball touches must be cushion 0. Any earlier cushion contact
        // counts as a fault even if cushion 0 is reached later.
        if (cushion.B != 0)                return L.T("non ha toccato per prima la sponda corta opposta");
        // Invasion is checked only after the cushion rules, so the reported fault is the first one
        // that applies in this order.
        if (invaded)                       return L.T("ha invaso la metà dell'avversario");

        return null;
    }

    /// Distanza della bilia dalla sponda corta di partenza, mai negativa.
    public static double Distance(Simulation sim, int ball)
    {
        var b = sim.Balls[ball];
        // This measures from the ball's near edge to the starting cushion. For example, with
        // HalfLength 1.42 m, radius 0.03 m and X = -1.30 m, the result is 0.09 m. Overlap would
        // give a negative value, which is clamped to 0.
        return Math.Max(0.0, b.Position.X + sim.Table.HalfLength - b.Radius);
    }

    public ShotResult EvaluateShot(Simulation sim, ShotContext _) => new ShotResult();

    public LivePoint? LivePoints(int index) => null;

    // -------------------------------------------------------------------- salvataggio

    public string SaveState()
    {
        if (Phase == GamePhase.Rolling)
            FinishShotImmediately();
        // Saving resets the inner match, so the stored state is a fresh game and nothing of the
        // lag is saved.
        Inner.NewGame();
        return Inner.SaveState();
    }

    public void LoadState(string json) => Inner.LoadState(json);

    private bool HasGap(int p) => Gap[p] is not null;

    /// <summary>
    /// Gap is stored in metres, and the text shows it in centimetres to one decimal place.
    /// </summary>
    private string GapText(int p) => L.T("{0} a {1:0.0} cm", PlayerNames[p], Gap[p] * 100);
}
