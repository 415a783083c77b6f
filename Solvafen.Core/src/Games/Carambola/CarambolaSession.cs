/*
 * Runs one two-player carom game on a shared Simulation. NewGame spots the three balls and opens
 * the break shot. Shoot strikes the shooter's ball, then Update or FinishShotImmediately moves the
 * simulation until the balls stop. EndShot then scores the shot with CarambolaRules, updates the
 * run, history and turn, and respots balls that left the table. A player's index is also the index
 * of their cue ball. SaveState and LoadState carry this state as JSON.
 */
using System.Numerics;
using System.Text.Json;
using Solvafen.Core.Lingue;
using Solvafen.Core.Mathematics;
using Solvafen.Core.Physics;
using Solvafen.Core.Specs;

namespace Solvafen.Core.Games.Carambola;

/// <summary>Sessione di una partita di carambola: due giocatori (bianco e giallo),
/// punteggio fino al traguardo, serie e cambio di turno dopo un tiro senza punto.</summary>
public sealed class CarambolaSession : IGameSession {
    public IGameModule Module { get; }
    public Simulation Sim { get; }
    public CaromVariant Variant { get; set; } = CaromVariant.TreSponde;
    public int TargetScore { get; set; } = 25;
    public string[] PlayerNames { get; } = { L.T("Bianco"), L.T("Giallo") };
    /// <summary>Punteggi 0 = bianca, 1 = gialla.</summary>
    public int[] Scores { get; } = new int[2];
    public int CurrentPlayer { get; private set; }
    public GamePhase Phase { get; private set; }
    public List<string> History { get; } = new();
    public bool IsAcchito { get; private set; }
    public bool BallInHand => false;
    public int? Winner { get; private set; }
    public ShotResult? LastResult { get; private set; }
    IReadOnlyList<string> IGameSession.History => History;

    /// <summary>
    /// The shooter's ball is the current player's index, so changing turn also changes ball; 1 - x
    /// gives the other of balls 0 and 1.
    /// </summary>
    public int ShooterBall => CurrentPlayer;
    public int OpponentBall => 1 - CurrentPlayer;
    /// <summary>
    /// Counts consecutive scoring shots in the current turn. It resets to 0 on the first shot that
    /// does not let the shooter continue.
    /// </summary>
    private int _run;
    private IReadOnlyList<GameOption>? _options;

    /// <summary>
    /// Built once, on first read. The label index is the enum's integer value in both directions.
    /// </summary>
    public IReadOnlyList<GameOption> Options => _options ??= new[] {
        new GameOption(L.T("Variante"), new[] { L.T("Tre sponde"), L.T("Una sponda"), L.T("Libera") },
            () => (int)Variant, i => Variant = (CaromVariant)i)
    };
    public IReadOnlyList<(string Label, Action Run)> SpecialActions => Array.Empty<(string, Action)>();
    public SessionVisuals Visuals => SessionVisuals.Torneo;

    public CarambolaSession(Simulation? sim = null, IGameModule? module = null) {
        Sim = sim ?? new Simulation(null, null, null, null, null, Array.Empty<PinSpot>(), null);
        Module = module ?? new CarambolaModule();
        NewGame();
    }

    public void NewGame() => NewGame(0);

    public void NewGame(int starter) {
        Array.Clear(Scores);
        History.Clear();
        Winner = null; LastResult = null;
        CurrentPlayer = starter;
        _run = 0;
        var t = Sim.Table;
        var upper = Spots.CentroQuadrato(t, +1);
        var lower = Spots.CentroQuadrato(t, -1);
        Sim.PlaceBall(BallIds.Pallino, upper.X, upper.Y);
        // The opponent's ball goes on the lower spot and the starter's ball 0.182 further along Y.
        // With starter 0, ball 1 sits on the spot and ball 0 sits beside it.
        Sim.PlaceBall(1 - starter, lower.X, lower.Y);
        Sim.PlaceBall(starter, lower.X, lower.Y + 0.182);
        IsAcchito = true;
        Phase = GamePhase.Aiming;
    }

    public bool CanPlaceShooter(double x, double z) => false;
    public bool PlaceShooter(double x, double z) => false;
    public void ConfirmPlacement() { }
    public ShotContext CurrentContext => new(ShooterBall, false, IsAcchito, -1);

    public LivePoint? LivePoints(int index) {
        var events = Sim.Events;
        if (index < 0 || index >= events.Count) return null;
        var e = events[index];
        int me = ShooterBall;
        // Only contacts between the shooter's ball and another ball can score.
        if (e.Type != SimEventType.BallBall || e.A != me && e.B != me) return null;
        int obj = e.A == me ? e.B : e.A;
        int first = -1;
        for (int i = 0; i < index; i++) {
            var past = events[i];
            if (past.Type != SimEventType.BallBall) continue;
            if (past.A != me && past.B != me) continue;
            int other = past.A == me ? past.B : past.A;
            if (first < 0) first = other;
            // The shooter has already touched two different balls, so any point came from an
            // earlier event. This keeps the marker on the first contact with the second ball only.
            if (other != first) return null;
        }
        // No earlier contact, or a repeat contact with the first ball, is not a carom.
        if (first < 0 || obj == first) return null;
        int cushions = 0;
        for (int i = 0; i < index; i++) {
            var c = events[i];
            // Counts only the shooter's cushion contacts before this event. Contacts at time
            // 0.0005 or earlier are ignored. Example: for a three-cushion variant, hitting ball 1,
            // then three cushions, then ball 2 qualifies at the ball-2 event.
            if (c.Type == SimEventType.BallCushion && c.A == me && c.Time > 0.0005) cushions++;
        }
        if (cushions < CarambolaRules.CushionsRequired(Variant)) return null;
        // Places the marker 0.05 above where the object ball is now, not where the contact
        // happened.
        var p = Sim.Balls[obj].Position + new Vec3(0, 0.05, 0);
        return new LivePoint(1, true, "+1", p);
    }

    public ShotResult EvaluateShot(Simulation sim, ShotContext context) {
        sim.FinalizeShot();
        return CarambolaRules.Evaluate(context, sim.Events, sim, Variant);
    }

    public void Shoot(CueShot shot) {
        // A Shoot call while balls are rolling or after game over is ignored.
        if (Phase != GamePhase.Aiming) return;
        Sim.BeginShot();
        Sim.Strike(ShooterBall, shot);
        Phase = GamePhase.Rolling;
    }

    public bool Update(double simSeconds) {
        if (Phase != GamePhase.Rolling) return false;
        // Returns true only on the call that ends the shot.
        if (!Sim.Advance(simSeconds)) { EndShot(); return true; }
        return false;
    }

    public void FinishShotImmediately() {
        if (Phase != GamePhase.Rolling) return;
        Sim.RunToRest();
        EndShot();
    }

    private void EndShot() {
        // Takes the context before the turn can change, so the shot is judged for the player who
        // made it.
        var context = CurrentContext;
        var result = EvaluateShot(Sim, context);
        LastResult = result;
        int player = CurrentPlayer;
        Scores[player] += result.PointsToShooter;
        _run = result.ShooterContinues ? _run + 1 : 0;
        // Builds the history entry, for example "+1 (serie 3)" on the third scoring shot in a row.
        string pts = result.PointsToShooter > 0 ? L.T("+1 (serie {0})", _run)
                    : result.Foul ? L.T("fallo") : "0";
        History.Add($"{PlayerNames[player]}: {pts}  - {string.Join("; ", result.Notes)}");

        RespotOutBalls();
        IsAcchito = false;

        // The win is checked before the turn passes, so Winner is the shooter.
        if (Scores[player] >= TargetScore) {
            Winner = player; Phase = GamePhase.GameOver; return;
        }
        if (!result.ShooterContinues) CurrentPlayer = 1 - CurrentPlayer;
        Phase = GamePhase.Aiming;
    }

    /// <summary>Rimette sul tavolo ogni bilia uscita: la bilia 2 sul centro
    /// quadrato superiore, le altre su quello inferiore; se occupato si prova
    /// il centro del tavolo e poi l'altro centro quadrato.</summary>
    private void RespotOutBalls() {
        var t = Sim.Table;
        // Respots in this order; each ball already placed counts as occupying its spot for the
        // balls after it.
        int[] order = { 2, 0, 1 };
        for (int i = 0; i < order.Length; i++) {
            int id = order[i];
            if (Sim.Balls[id].OnTable) continue;
            var options = id == BallIds.Pallino
                ? new[] { Spots.CentroQuadrato(t, +1), Vector2.Zero, Spots.CentroQuadrato(t, -1) }
                : new[] { Spots.CentroQuadrato(t, -1), Vector2.Zero, Spots.CentroQuadrato(t, +1) };
            // A spot counts as free when every other ball on the table has its horizontal centre
            // more than one diameter away. First throws if no listed spot is free.
            var free = options.First(s => Sim.Balls.Where(b => b.OnTable && b.Index != id).All(b =>
                (b.Position.Horizontal - new Vec3(s.X, 0, s.Y)).Length > Sim.BallSpec.Diameter));
            Sim.PlaceBall(id, free.X, free.Y);
        }
    }

    /// <summary>Salvataggio in JSON: punteggi, battuta e posizioni.</summary>
    public string SaveState()
    {
        // Settles a moving shot first, which also scores it, so the saved phase is never Rolling.
        if (Phase == GamePhase.Rolling) FinishShotImmediately();
        return JsonSerializer.Serialize(new SavedGame(Variant, TargetScore,
            Scores.ToArray(), PlayerNames.ToArray(), CurrentPlayer, Phase, IsAcchito, Winner, _run,
            History.ToList(), Sim.Balls.Select(b => new SavedBall(b.Position.X, b.Position.Z,
            b.OnTable)).ToArray()));
    }

    public void LoadState(string json)
    {
        // Deserializing the JSON literal null yields null and is rejected.
        var s = JsonSerializer.Deserialize<SavedGame>(json)
            ?? throw new InvalidDataException(L.T("salvataggio vuoto"));
        Variant = s.Variant;
        TargetScore = s.TargetScore;
        // Copies exactly two entries, so saved arrays must hold at least two.
        Array.Copy(s.Scores, Scores, 2);
        Array.Copy(s.Names, PlayerNames, 2);
        CurrentPlayer = s.CurrentPlayer;
        // A shot that was still rolling when saved is restored as a new aim.
        Phase = s.Phase == GamePhase.Rolling ? GamePhase.Aiming : s.Phase;
        IsAcchito = s.IsAcchito;
        Winner = s.Winner;
        _run = s.Run;
        History.Clear();
        History.AddRange(s.History);
        // Restores only as many balls as both the simulation and the save contain.
        for (int i = 0; i < Sim.Balls.Length && i < s.Balls.Length; i++)
        {
            Sim.PlaceBall(i, s.Balls[i].X, s.Balls[i].Z);
            // Set after PlaceBall so a ball saved off the table stays off.
            Sim.Balls[i].OnTable = s.Balls[i].OnTable;
        }
        LastResult = null;
    }

    private sealed record SavedBall(double X, double Z, bool OnTable);

    private sealed record SavedGame(CaromVariant Variant, int TargetScore, int[] Scores,
        string[] Names, int CurrentPlayer, GamePhase Phase, bool IsAcchito,
        int? Winner, int Run, List<string> History, SavedBall[] Balls);
}
