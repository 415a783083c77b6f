using System.Numerics;
using System.Text.Json;
using Solvafen.Core.Games;
using Solvafen.Core.Physics;
using Solvafen.Core.Geometry;
using Solvafen.Core.Mathematics;
using Solvafen.Core.Games.Ai;
using Solvafen.Core.Specs;
using Solvafen.Core.Lingue;

namespace Solvafen.Modulo.Pool;

/// <summary>
/// Una partita di pool americano (8-ball), interamente su Physics.Simulation.
/// La fisica va avanzata con <see cref="Update"/> (a passo fisso).
/// </summary>
public sealed class PoolSession : IGameSession
{
    public IGameModule Module { get; }
    /// <summary>La simulazione fisica: la GameView la legge.</summary>
    public Simulation Sim { get; }

    /// <summary>Fase della partita (PlacingBall/Aiming/Rolling/GameOver).</summary>
    public GamePhase Phase { get; private set; } = GamePhase.PlacingBall;
    public string[] PlayerNames { get; } = new[] { L.T("Giocatore 1"), L.T("Giocatore 2") };
    public int[] Scores { get; } = new int[2];
    public int TargetScore { get; set; } = 3;
    /// <summary>0 tavolo aperto, 1 pieni, 2 mezzi.</summary>
    public int[] Groups { get; } = new int[2];
    public int CurrentPlayer { get; private set; }
    public bool IsBreak { get; private set; } = true;
    public bool BallInHand { get; private set; } = true;
    public bool KitchenOnly { get; private set; } = true;
    public int? Winner { get; private set; }
    public List<string> History { get; } = new();

    public ShotResult? LastResult { get; private set; }
    IReadOnlyList<string> IGameSession.History => History;
    public IReadOnlyList<(string Label, Action Run)> SpecialActions => Array.Empty<(string Label, Action Run)>();
    // L'acchito coincide con l'apertura del rack.
    public bool IsAcchito => IsBreak;
    public int ShooterBall => 0;
    public ShotContext CurrentContext => new ShotContext(0, BallInHand, IsBreak, -1);

    public SessionVisuals Visuals => PoolVisuals;
    public bool TargetScoreEditable => false;
    public bool AcceptsTable(TableSet set) =>
        set.HasPockets && set.Suffix.StartsWith("_Pool", StringComparison.OrdinalIgnoreCase);
    public LagSetup? Lag => null;
    /// <summary>
    /// Pianifica il tiro del computer per il giocatore di turno, con lo stato attuale della partita.
    /// </summary>
    public Func<CancellationToken, PlannedShot> ComputerPlan(Simulation snapshot, AiLevel level, int seed)
    {
        int p = CurrentPlayer;
        var sit = new PoolSituation(p, Targets(p), IsBreak, BallInHand, CanPlaceShooter, Groups[p], Groups[1 - p]);
        // Il planner simula sullo snapshot ricevuto, non sulla simulazione della partita.
        return ct => PoolPlanner.Plan(snapshot, sit, Judge, level, seed, ct);
    }

    private PoolState _shotState = new(new int[2], true, 0);
    /// <summary>Rack disputato (per l'alternanza del break) e chi l'ha aperto.</summary>
    private int _rack, _breaker;
    private static readonly string[] RackChoices = { "1", "2", "3", "5", "7", "9" };

    /// <summary>Senza simulazione ne crea una per il tavolo da pool.</summary>
    public PoolSession(Simulation? sim = null, IGameModule? module = null)
    {
        Sim = sim ?? new Simulation(PoolSpecs.Table, PoolSpecs.Ball, new PinSpec(), null, null, Array.Empty<PinSpot>(), PoolSpecs.Balls);
        Module = module ?? new PoolModule();
        NewGame();
    }

    /// <summary>La scelta della regola di chiusura — quanti rack decidono la partita.</summary>
    public IReadOnlyList<GameOption> Options => _options ??= new[]
    {
        new GameOption(L.T("Rack per vincere"), RackChoices,
            () => Math.Max(0, Array.IndexOf(RackChoices, TargetScore.ToString())),
            i => TargetScore = int.Parse(RackChoices[i])),
    };
    private IReadOnlyList<GameOption>? _options;

    /// <summary>Lo stato su cui l'arbitro giudica un tiro.</summary>
    public PoolState State => new (Groups.ToArray(), IsBreak, CurrentPlayer);

    /// <summary>Le biglie su cui chi tira può imbucare senza fallo.</summary>
    public IReadOnlyList<int> Targets(int player)
    {
        int g = Groups[player];
        var own = Enumerable.Range(1, 15).Where(b =>
            Sim.Balls[b].OnTable && b != PoolSpecs.Eight && (g == 0 || PoolSpecs.Group(b) == g)).ToList();
        return own.Count > 0 ? own : (Sim.Balls[PoolSpecs.Eight].OnTable ? new List<int> { PoolSpecs.Eight } : new List<int>());
    }

    /// <summary>La biglia bersaglio più vicina alla bianca.</summary>
    public int OpponentBall
    {
        get
        {
            Vec3 cue = Sim.Balls[0].Position;
            var targets = Targets(CurrentPlayer);
            return targets.Count > 0 ? targets.MinBy(b => (Sim.Balls[b].Position - cue).LengthSquared) : PoolSpecs.Eight;
        }
    }

    /// <summary>Azzera punteggi e storico e apre il primo rack.</summary>
    public void NewGame()
    {
        Array.Clear(Scores);
        History.Clear();
        Winner = null;
        LastResult = null;
        _rack = 0;
        _breaker = 0;
        StartRack(0);
    }

    private void StartRack(int breaker)
    {
        _breaker = breaker;
        Sim.BeginShot();
        // Every ball is cleared first so balls not in the rack layout stay off the table, with
        // pocket -1 meaning in no pocket.
        foreach (var b in Sim.Balls)
        {
            b.OnTable = false;
            b.InPocket = -1;
            b.Velocity = b.AngularVelocity = Vec3.Zero;
        }
        // Seeds depend only on the rack number, so the same rack in any match gets the same layout
        // and orientations; rack 0 uses 1000 for the layout and 2000 for the spin.
        var rng = new Random(2000 + _rack);
        foreach (var (n, x, z) in PoolSpecs.Rack(1000 + _rack))
        {
            Sim.PlaceBall(n, x, z);
            // Orientamento casuale, ma riproducibile per ogni rack.
            double yaw = (90 + (rng.NextDouble() - 0.5) * 70) * Math.PI / 180;
            double pitch = (rng.NextDouble() - 0.5) * 40 * Math.PI / 180;
            Sim.Balls[n].Orientation = Quat.FromAxisAngle(new Vec3(0, 1, 0), yaw) *
                                       Quat.FromAxisAngle(new Vec3(0, 0, 1), pitch);
        }
        var h = PoolSpecs.HeadSpot;
        Sim.PlaceBall(0, h.X, h.Y);
        Array.Clear(Groups);
        CurrentPlayer = breaker;
        IsBreak = true;
        BallInHand = true;
        KitchenOnly = true;
        Phase = GamePhase.PlacingBall;
    }

    // ---------------- API per la GameView / IA ----------------
    public string? Hint
    {
        get
        {
            string me = PlayerNames[CurrentPlayer];
            if (Phase == GamePhase.GameOver)
                return Winner is int w ? L.T("Vince {0}!", PlayerNames[w]) : null;
            if (Phase == GamePhase.Rolling)
                return null;
            if (IsBreak)
                return L.T("{0}: apertura. Metti la bianca dietro la linea di testa (clic sul panno) e tira forte sul triangolo", me);
            var inHand = BallInHand
                ? (KitchenOnly ? L.T(" Palla in mano dietro la linea di testa.") : L.T(" Palla in mano: metti la bianca dove vuoi (clic sul panno)."))
                : "";
            var targets = Targets(CurrentPlayer);
            var what = targets.Count == 1 && targets[0] == PoolSpecs.Eight
                ? L.T("tocca alla nera")
                : Groups[CurrentPlayer] == 0
                    ? L.T("tavolo aperto: imbuca una palla e il suo gruppo è tuo")
                    : L.T("{0} (ne restano {1})", PoolSpecs.GroupName(Groups[CurrentPlayer]), targets.Count);
            return $"{me}: {what}.{inHand}";
        }
    }

    /// <summary>
    /// Keeps a 2 mm margin from the cushions beyond the ball radius and 0.1 mm beyond touching any
    /// object ball; the cue ball itself is skipped so it can be moved.
    /// </summary>
    public bool CanPlaceShooter(double x, double z)
    {
        double R = PoolSpecs.Ball.Radius;
        if (Math.Abs(x) > Sim.Table.HalfLength - R - 0.002 ||
            Math.Abs(z) > Sim.Table.HalfWidth - R - 0.002) return false;
        // In the kitchen only x at or behind the head string is legal.
        if (KitchenOnly && x > PoolSpecs.HeadString) return false;
        var p = new Vec3(x, R, z);
        if (Sim.Geometry.NearPocket(p, 0.01)) return false;
        for (int n = 1; n < Sim.Balls.Length; n++)
            if (Sim.Balls[n].OnTable && (Sim.Balls[n].Position - p).Length < 2 * R + 0.0001) return false;
        return true;
    }

    public bool PlaceShooter(double x, double z)
    {
        if (Phase != GamePhase.PlacingBall || !CanPlaceShooter(x, z)) return false;
        Sim.PlaceBall(0, x, z);
        return true;
    }

    /// <summary>Conferma la posizione della bianca e passa alla mira.</summary>
    public void ConfirmPlacement()
    {
        if (Phase == GamePhase.PlacingBall) Phase = GamePhase.Aiming;
    }

    public void Shoot(CueShot shot)
    {
        if (Phase != GamePhase.PlacingBall && Phase != GamePhase.Aiming) return;
        // Lo stato va fotografato prima del tiro: l'arbitro giudica il colpo su quello.
        _shotState = State;
        Sim.BeginShot();
        Sim.Strike(0, shot);
        Phase = GamePhase.Rolling;
    }

    /// <summary>Esegue un passo fisso di simulazione mentre la fase è Rolling (lo chiama la UI ogni tick).</summary>
    public bool Update(double simSeconds)
    {
        if (Phase != GamePhase.Rolling) return false;
        if (Sim.Advance(simSeconds)) return false;
        EndShot();
        return true;
    }

    public void FinishShotImmediately()
    {
        if (Phase != GamePhase.Rolling) return;
        Sim.RunToRest();
        EndShot();
    }

    /// <summary>Giudica un tiro simulato, senza toccare lo stato della partita.</summary>
    public PoolVerdict Judge(Simulation sim)
    {
        sim.FinalizeShot();
        return PoolRules.Judge(State, sim.Events, sim);
    }

    public ShotResult EvaluateShot(Simulation sim, ShotContext context) => ToResult(Judge(sim));
    private static ShotResult ToResult(PoolVerdict v) => RotationSession.ToResult(v);

    /// <summary>
    /// Order matters: a rack win is checked first (it can end the match or start a new rack), then
    /// a re-break, and only then the eight is respotted, groups assigned and the turn handed over.
    /// </summary>
    private void EndShot()
    {
        Sim.FinalizeShot();
        var v = PoolRules.Judge(_shotState, Sim.Events, Sim);
        int shooter = _shotState.Shooter;
        int opp = 1 - shooter;
        // I punti del risultato contano i rack vinti.
        LastResult = ToResult(v) with
        {
            PointsToShooter = v.RackWinner == shooter ? 1 : 0,
            PointsToOpponent = v.RackWinner == opp ? 1 : 0,
        };

        History.Add(PlayerNames[shooter] + ": " + (v.Notes.Count > 0 ? string.Join("; ", v.Notes) : L.T("niente in buca")));

        if (v.RackWinner is int won)
        {
            Scores[won]++;
            History.Add(L.T("Rack a {0} ({1} - {2})", PlayerNames[won], Scores[0], Scores[1]));
            if (Scores[won] >= TargetScore)
            {
                Winner = won;
                Phase = GamePhase.GameOver;
                return;
            }
            _rack++;
            // The break alternates by rack, not by who won it: the player who did not break this
            // rack breaks the next.
            StartRack(1 - _breaker);
            return;
        }

        if (v.Rebreak)
        {
            _rack++;
            // On a re-break the opponent of the shooter opens the new rack, which may differ from
            // the usual alternation.
            StartRack(opp);
            return;
        }

        if (v.EightOnBreak) RespotEight();
        // Groups are 1 and 2, so 3 - g gives the other group: assigning 1 to the shooter gives 2
        // to the opponent.
        if (v.AssignedGroup != 0) { Groups[shooter] = v.AssignedGroup; Groups[opp] = 3 - v.AssignedGroup; }

        bool wasBreak = IsBreak;
        IsBreak = false;
        if (v.Foul)
        {
            // Un fallo passa il turno all'avversario, con palla in mano.
            CurrentPlayer = opp;
            BallInHand = true;
            // Dopo un fallo in apertura la bianca va dietro la linea di testa.
            KitchenOnly = wasBreak;
            // The cue stays where it stopped only if it is still on the table and on a legal spot;
            // otherwise it is moved near the head spot.
            if (!Sim.Balls[0].OnTable || !CanPlaceShooter(Sim.Balls[0].Position.X, Sim.Balls[0].Position.Z)) PlaceCueSomewhere();
            Phase = GamePhase.PlacingBall;
        }
        else
        {
            BallInHand = KitchenOnly = false;
            if (!v.Continue) CurrentPlayer = opp;
            Phase = GamePhase.Aiming;
        }
    }

    /// <summary>Nera in buca in apertura: torna sul punto di rimessa, o subito dietro.</summary>
    private void RespotEight()
    {
        var f = PoolSpecs.FootSpot;
        double R = PoolSpecs.Ball.Radius;
        for (double x = f.X; x < Sim.Table.HalfLength - R; x += 0.01)
        {
            var p = new Vec3(x, R, f.Y);
            // Ball 8 is skipped so its own old position never blocks the search.
            if (Enumerable.Range(0, PoolSpecs.BallCount).All(i =>
                    i == PoolSpecs.Eight || !Sim.Balls[i].OnTable || (Sim.Balls[i].Position - p).Length > 2 * R + 0.0001))
            { Sim.PlaceBall(PoolSpecs.Eight, x, f.Y); return; }
        }
    }

    /// <summary>Mette la bianca all'altezza del punto di testa, il più vicino possibile al centro;
    /// se non c'è posto, al centro.</summary>
    private void PlaceCueSomewhere()
    {
        var h = PoolSpecs.HeadSpot;
        for (double z = 0; z < 0.5; z += 0.03)
            foreach (double dz in new[] { z, -z })
                if (CanPlaceShooter(h.X, dz)) { Sim.PlaceBall(0, h.X, dz); return; }
        Sim.PlaceBall(0, h.X, 0);
    }

    // ---------------- salvataggio ----------------
    public string SaveState()
    {
        // A shot in flight is run to rest and judged before saving, so the JSON never holds moving
        // balls or a half-judged turn.
        if (Phase == GamePhase.Rolling) FinishShotImmediately();
        return JsonSerializer.Serialize(new SavedPool(
            TargetScore, Scores.ToArray(), CurrentPlayer, Phase, Groups.ToArray(),
            IsBreak, BallInHand, KitchenOnly, Winner, _rack, _breaker, History.ToList(),
            Sim.Balls.Select(b => new SavedBall(b.Position.X, b.Position.Z, b.OnTable, b.InPocket)).ToArray()));
    }
    /// <summary>
    /// Restoring never resumes mid-shot: a saved Rolling phase becomes Aiming, though SaveState
    /// already settles any running shot first. Balls are placed by index up to the shorter of the
    /// two arrays, so a save with fewer balls leaves the rest as they were.
    /// </summary>
    public void LoadState(string json)
    {
        var s = JsonSerializer.Deserialize<SavedPool>(json) ?? throw new InvalidDataException(L.T("salvataggio vuoto"));
        TargetScore = s.TargetScore;
        Array.Copy(s.Scores, Scores, 2);
        Array.Copy(s.Groups, Groups, 2);
        CurrentPlayer = s.CurrentPlayer;
        Phase = s.Phase == GamePhase.Rolling ? GamePhase.Aiming : s.Phase;
        IsBreak = s.IsBreak; BallInHand = s.BallInHand; KitchenOnly = s.KitchenOnly;
        Winner = s.Winner;
        _rack = s.Rack;
        _breaker = s.Breaker;
        History.Clear(); History.AddRange(s.History);
        for (int i = 0; i < Sim.Balls.Length && i < s.Balls.Length; i++)
        {
            Sim.PlaceBall(i, s.Balls[i].X, s.Balls[i].Z);
            Sim.Balls[i].OnTable = s.Balls[i].OnTable;
            Sim.Balls[i].InPocket = s.Balls[i].InPocket;
        }
        LastResult = null;
    }
    public LivePoint? LivePoints(int index) => null;
    private sealed record SavedBall(double X, double Z, bool OnTable, int InPocket);
    private sealed record SavedPool(int TargetScore, int[] Scores, int CurrentPlayer, GamePhase Phase, int[] Groups,
        bool IsBreak, bool BallInHand, bool KitchenOnly, int? Winner, int Rack, int Breaker, List<string> History, SavedBall[] Balls);

    // ---------------- visuale ----------------
    /// <summary>Converte un colore sRGB in lineare.</summary>
    private static Vector4 Lin(int r, int g, int b) => new(
        MathF.Pow(r / 255f, 2.2f), MathF.Pow(g / 255f, 2.2f), MathF.Pow(b / 255f, 2.2f), 1);

    private static readonly Vector4[] BallColors =
    {
        Lin(242, 238, 225), Lin(247, 196, 0), Lin(20, 60, 170), Lin(205, 30, 30),
        Lin(90, 35, 140), Lin(240, 110, 20), Lin(20, 120, 60), Lin(120, 30, 25), Lin(15, 15, 15),
    };

    /// <summary>Materiali delle bilie: dalla 9 in poi ripetono i colori della 1-8.</summary>
    public static SessionVisuals VisualsFor(int count)
    {
        var materials = new List<(string, Material)>();
        materials.AddRange(Enumerable.Range(0, count).Select(i =>
            ($"Bilia_Pool_{i}", new Material($"Bilia_Pool_{i}", BallColors[i <= 8 ? i : i - 8], 0.08f))));
        return new SessionVisuals(materials, "Birillo_Bianco", "Birillo_Rosso", "_Pool",
            new[] { PoolSpecs.HeadSpot, PoolSpecs.FootSpot }, new[] { (float)PoolSpecs.HeadString })
        { SecondPlayerColor = new Vector4(0.40f, 0.68f, 1f, 1f), Numbered = i => i != 0 };
    }
    public static SessionVisuals PoolVisuals { get; } = VisualsFor(PoolSpecs.BallCount);
    /// <summary>Le sedici bilie del pool per il catalogo degli asset.</summary>
    public static IEnumerable<AssetCatalog.AssetDef> BallAssets
    {
        get
        {
            float d = (float)PoolSpecs.Ball.Diameter;
            return Enumerable.Range(0, PoolSpecs.BallCount).Select(i =>
                new AssetCatalog.AssetDef($"Bilia_Pool_{i}", new Vector3(d, d, d), Materials.BiliaBianca, "centro della sfera"));
        }
    }
}
