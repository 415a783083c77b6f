using System.IO;
using System.Numerics;
using System.Text.Json;
using Solvafen.Core.Games;
using Solvafen.Core.Games.Ai;
using Solvafen.Core.Geometry;
using Solvafen.Core.Mathematics;
using Solvafen.Core.Physics;
using Solvafen.Core.Specs;
using Solvafen.Core.Lingue;

namespace Solvafen.Modulo.Boccette;

/// <summary>Una partita di boccette a tappeto, con tutto lo stato della partita: messa in
/// gioco del pallino, acchito, giocate con accosto finale e punteggio fino al traguardo.</summary>
public sealed class BoccetteSession : IGameSession
{
    /// <summary>
    /// Ball index 8 is the pallino. Indices 0–3 belong to player 0 and 4–7 to player 1.
    /// </summary>
    private const int Pal = 8;
    private const int PerPlayer = 4;

    private BoccetteTurn? _turn;
    private Snapshot _before = new();
    private int _giocataStarter;
    private int _lastShooter;

    public BoccetteSession(Simulation sim, IGameModule module)
    {
        Sim = sim;
        Module = module;
        // L'aspetto segue gli asset del modulo: quattro boccette bianche, quattro rosse e il
        // pallino blu; birilli delle boccette, panno con le buche, birilli e punti di penitenza,
        // mezzeria e riga di rilascio.
        var look = module.Assets.ToDictionary(a => a.Name, a => a.DefaultMaterial);
        string Ball(int i) => i < PerPlayer ? "Boccetta_Bianca" : i < Pal ? "Boccetta_Rossa" : "Pallino_Blu";
        Visuals = new SessionVisuals([.. Enumerable.Range(0, BoccetteSpecs.BallCount).Select(i => (Ball(i), look[Ball(i)]))],
            "Birillo_Boccette_Bianco", "Birillo_Boccette_Rosso", "_Buche",
            [.. sim.Castello.Select(c => c.PositionXZ), .. BoccetteSpecs.Penitenze(sim.Table)],
            [0f, (float)BoccetteSpecs.PallinoReleaseLine]);
        NewGame();
    }

    public IGameModule Module { get; }
    public Simulation Sim { get; }
    public GamePhase Phase { get; private set; } = GamePhase.PlacingBall;
    public string[] PlayerNames { get; } =
        [L.T("Boccette Chiaro"), L.T("Boccette Scuro")];
    public int[] Scores { get; } = new int[2];

    public int TargetScore { get; set; } = 11;
    public int CurrentPlayer { get; private set; }
    public BoccetteStage Stage { get; private set; }
    public bool SimpleValues { get; private set; }
    /// <summary>Boccette già lanciate per ciascun giocatore.</summary>
    public bool[] Played { get; } = new bool[8];
    public int? Winner { get; private set; }

    public ShotResult? LastResult { get; private set; }
    public List<string> History { get; } = [];
    IReadOnlyList<string> IGameSession.History => History;

    public IReadOnlyList<GameOption> Options => Array.Empty<GameOption>();
    public IReadOnlyList<(string Label, Action Run)> SpecialActions =>
        Array.Empty<(string, Action)>();

    // Tiro a mano.
    public bool ThrowsByHand => true;
    /// <summary>Prima del tiro la boccetta (o il pallino) si può riposizionare.</summary>
    public bool BallInHand => Phase == GamePhase.PlacingBall;

    /// <summary>Vero finché non si è in gioco normale (messa in gioco del pallino o acchito).</summary>
    public bool IsAcchito => Stage != BoccetteStage.Gioco;

    /// <summary>Numero canonico della boccetta del giocatore corrente (la prossima in
    /// gioco; nella messa in gioco il pallino).</summary>
    public int ShooterBall => Stage == BoccetteStage.PallinoPlacement ? Pal : NextBoccetta(CurrentPlayer);
    /// <summary>Bilia avversaria di riferimento: il pallino.</summary>
    public int OpponentBall => Pal;

    public ShotContext CurrentContext => new(ShooterBall, FromHand: true, IsAcchito: IsAcchito, -1);

    public SessionVisuals Visuals { get; }

    /// <summary>Solo tappeti con buche il cui suffisso comincia con «_Buche».</summary>
    public bool AcceptsTable(TableSet set) =>
        set.HasPockets && set.Suffix.StartsWith("_Buche", StringComparison.OrdinalIgnoreCase);

    /// <summary>Tiro d'inizio con una boccetta per giocatore e il pallino sul punto di
    /// penitenza.</summary>
    public LagSetup? Lag => new([0, 4], Spots.Penitenza(Sim.Table, -1).X, HalfIsStrict: true,
        Prepare: sim =>
        {
            foreach (var b in sim.Balls) b.OnTable = false;
            var p = Spots.Penitenza(sim.Table, -1);
            sim.PlaceBall(Pal, p.X, p.Y);
        });

    public Func<CancellationToken, PlannedShot> ComputerPlan(Simulation snapshot, AiLevel level, int seed)
    {
        // Player, turn and shooter are captured now, so the plan uses this turn even if the
        // session moves on before the delegate runs.
        int player = CurrentPlayer;
        var turn = MakeTurn();
        int shooter = ShooterBall;
        var sit = new BoccetteSituation(player, shooter, Stage,
            Left(player) - (shooter != Pal ? 1 : 0), Left(1 - player));
        return ct => BoccettePlanner.Plan(snapshot, sit, sim => EvaluateShot(sim, turn), level, seed, ct);
    }

    public string? Hint => Phase switch
    {
        GamePhase.PlacingBall when Stage == BoccetteStage.PallinoPlacement =>
            L.T("Messa in gioco del pallino: scegli da dove lasciarlo (prima della riga a 20 cm), poi tira oltre la mezzeria"),
        GamePhase.PlacingBall =>
            L.T("{0}: scegli da dove lasciare la boccetta ({1} in mano)", PlayerNames[CurrentPlayer], Left(CurrentPlayer)),
        GamePhase.Aiming when Stage == BoccetteStage.Acchito =>
            L.T("Bocciata d'acchito: colpisci il pallino direttamente"),
        GamePhase.Aiming =>
            L.T("{0}: accosto o bocciata ({1} in mano)", PlayerNames[CurrentPlayer], Left(CurrentPlayer)),
        _ => null
    };

    public void NewGame() => NewGame(starter: 0);

    public void NewGame(int starter)
    {
        Array.Clear(Scores);
        History.Clear();
        Winner = null;
        LastResult = null;
        StartGiocata(starter);
    }

    private void StartGiocata(int starter)
    {
        _giocataStarter = starter;
        foreach (var b in Sim.Balls)
        { b.OnTable = false; b.InPocket = -1; b.Velocity = b.AngularVelocity = Vec3.Zero; }
        Sim.ResetPins();
        Array.Clear(Played);
        Stage = BoccetteStage.PallinoPlacement;
        SimpleValues = false;
        CurrentPlayer = starter;
        _lastShooter = starter;
        BeginTurn();
    }

    private void BeginTurn()
    {
        // La bilia di chi tira va nella posizione di rilascio predefinita.
        var (x, z) = DefaultRelease();
        Sim.PlaceBall(ShooterBall, x, z);
        Phase = GamePhase.PlacingBall;
    }

    /// <summary>Default di pre-tiro: la prima posizione libera tra quelle candidate dietro
    /// la riga di rilascio.</summary>
    private (double X, double Z) DefaultRelease()
    {
        // Candidates are tried from the centre line outward in z, and x is tried near -0.9 m
        // first, so the first free spot stays close to the usual release area.
        foreach (double z in new[] { 0.0, 0.15, -0.15, 0.30, -0.30, 0.45, -0.45 })
            foreach (double x in new[] { -0.9, -1.1, -0.7, -1.25, -0.5 })
                if (CanPlaceShooter(x, z)) return (x, z);
        // This fallback is returned without a check. It may overlap a ball if every candidate spot
        // is taken.
        return (-0.9, 0);
    }

    /// <summary>Boccette del giocatore ancora da giocare nella coppia.</summary>
    public int Left(int player) => Enumerable.Range(player * PerPlayer, PerPlayer).Count(i => !Played[i]);

    /// <summary>Numero canonico della prossima boccetta (in ordine) del giocatore.</summary>
    private int NextBoccetta(int player)
    {
        for (int i = player * PerPlayer; i < (player + 1) * PerPlayer; i++)
            if (!Played[i]) return i;
        // When the player has no boccette left, the first one is returned so ShooterBall still
        // names a valid ball.
        return player * PerPlayer;
    }

    /// <summary>Posizione di pre-tiro valida? Dietro la riga di rilascio, dentro il campo e
    /// senza toccare altre bilie.</summary>
    public bool CanPlaceShooter(double x, double z) =>
        CanRelease(Sim, ShooterBall, x, z);

    /// <summary>Come <see cref="CanPlaceShooter"/> ma per una boccetta qualsiasi.</summary>
    public static bool CanRelease(Simulation sim, int ball, double x, double z)
    {
        double r = sim.Balls[ball].Radius;
        double hl = sim.Table.HalfLength, hw = sim.Table.HalfWidth;
        // The release point must be at least 0.2 m plus one radius behind the centre line, and 3
        // mm inside the cushions at both ends and both sides.
        if (x > BoccetteSpecs.PallinoReleaseLine - r || x < -hl + r + 3e-3 ||
            Math.Abs(z) > hw - r - 3e-3) return false;
        var p = new Vec3(x, r, z);
        for (int i = 0; i < sim.Balls.Length; i++)
            if (i != ball && sim.Balls[i].OnTable &&
                (sim.Balls[i].Position - p).Length < r + sim.Balls[i].Radius + 1e-4) return false;
        return true;
    }

    /// <summary>Posiziona la boccetta corrente prima del rilascio (pallino di messa in
    /// gioco compreso).</summary>
    public bool PlaceShooter(double x, double z)
    {
        // Placement is refused once the shot has started, and any spot that fails CanPlaceShooter
        // is rejected, so the ball is never moved to an illegal release point.
        if (Phase != GamePhase.PlacingBall || !CanPlaceShooter(x, z)) return false;
        Sim.PlaceBall(ShooterBall, x, z);
        return true;
    }

    public void ConfirmPlacement()
    {
        if (Phase == GamePhase.PlacingBall) Phase = GamePhase.Aiming;
    }

    public void Shoot(CueShot shot)
    {
        if (Phase is not (GamePhase.PlacingBall or GamePhase.Aiming)) return;
        // The turn record and the snapshot are both taken before BeginShot and the throw. They
        // hold the layout before the shot, which is what an irregular shot restores in EndShot.
        _turn = MakeTurn();
        _before = Snapshot.Take(Sim);
        Sim.BeginShot();
        HandThrow.Throw(Sim, ShooterBall, shot);
        // Only boccette are marked as played. The pallino throw during placement leaves Played
        // unchanged, so Left still counts all four per player.
        if (ShooterBall != Pal) Played[ShooterBall] = true;
        Phase = GamePhase.Rolling;
    }

    private BoccetteTurn MakeTurn()
    {
        int shooter = ShooterBall;
        return new BoccetteTurn(CurrentPlayer, shooter, Stage, SimpleValues,
            Sim.Balls.Select(b => b.Position).ToArray(),
            Sim.Balls.Select(b => b.OnTable).ToArray(),
            Sim.Balls[shooter].Position.Z);
    }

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

    /// <summary>Regole di gioco sul tiro appena simulato, per il turno di adesso (il pianificatore
    /// usa il turno fissato in ComputerPlan).</summary>
    // MakeTurn reads the session's current state, not the stage of the simulation passed in.
    public ShotResult EvaluateShot(Simulation sim, ShotContext context) => EvaluateShot(sim, MakeTurn());

    private static ShotResult EvaluateShot(Simulation sim, BoccetteTurn turn)
    {
        sim.FinalizeShot();
        return ToResult(BoccetteRules.Evaluate(turn, sim.Events, sim));
    }

    private static ShotResult ToResult(BoccetteVerdict v) => new()
    {
        PointsToShooter = v.ToShooter, PointsToOpponent = v.ToOpponent,
        Foul = v.Irregular || v.Burn || v.PlacementFailed, Notes = v.Notes
    };

    private void EndShot()
    {
        // FinalizeShot returns the pins that must be put back even if they are still standing.
        // RestorePins treats those like fallen pins.
        var partial = Sim.FinalizeShot(); // indici dei birilli da rimettere
        var t = _turn!;
        var v = BoccetteRules.Evaluate(t, Sim.Events, Sim);
        LastResult = ToResult(v);
        int p = t.Player, opp = 1 - p;
        Scores[p] += v.ToShooter;
        Scores[opp] += v.ToOpponent;
        string delta = v.ToShooter > 0 ? $"+{v.ToShooter} {PlayerNames[p]}"
            : v.ToOpponent > 0 ? $"+{v.ToOpponent} {PlayerNames[opp]}" : "0";
        History.Add($"{PlayerNames[p]} ({BoccetteRules.Name(t.Battente)}): {delta}  - {string.Join("; ", v.Notes)}");
        _lastShooter = p;

        // An irregular shot rolls the whole table back to the snapshot, which also undoes any
        // fallen pins. Otherwise only the pins are re-spotted.
        if (v.Irregular) _before.Restore(Sim); else RestorePins(partial);
        if (v.Burn) { Sim.Balls[t.Battente].OnTable = false; Sim.Balls[t.Battente].InPocket = -1; }
        // Pallino da rimettere: a penitenza se richiesto, oppure se è uscito dal campo.
        if (v.PallinoToPenitenza) RespotPallino(fromTop: true);
        else if (!Sim.Balls[Pal].OnTable)
        {
            int pocket = Sim.Balls[Pal].InPocket;
            // A pallino that left the table without a pocket, or fell into pocket 2 or 3, is
            // re-spotted from the start of the spot list. Any other pocket uses the reverse order.
            RespotPallino(fromTop: pocket < 0 || pocket is 2 or 3);
        }

        // Both scores are checked because points can go to the opponent. If both reach the target
        // on the same shot, the shooter is declared the winner.
        if (Scores[p] >= TargetScore || Scores[opp] >= TargetScore)
        {
            Winner = Scores[p] >= TargetScore ? p : opp;
            Phase = GamePhase.GameOver;
            return;
        }

        if (t.Stage == BoccetteStage.PallinoPlacement)
        {
            // After a failed pallino placement the acchito is skipped and the giocata goes
            // straight to normal play with SimpleValues set. The same player shoots next in either
            // case.
            Stage = v.PlacementFailed ? BoccetteStage.Gioco : BoccetteStage.Acchito;
            SimpleValues = v.PlacementFailed;
            CurrentPlayer = p;
            BeginTurn();
            return;
        }
        if (t.Stage == BoccetteStage.Acchito)
        {
            Stage = BoccetteStage.Gioco;
            // After the acchito the opponent replies if they still hold a boccetta. Otherwise
            // normal turn order decides who plays.
            if (Left(opp) > 0) { CurrentPlayer = opp; BeginTurn(); return; }
            // l'avversario non ha più boccette: si prosegue col gioco normale
        }
        NextTurnOrEndGiocata();
    }

    private void NextTurnOrEndGiocata()
    {
        int left0 = Left(0), left1 = Left(1);
        if (left0 == 0 && left1 == 0) { EndGiocata(); return; }
        if (left0 == 0) CurrentPlayer = 1;
        else if (left1 == 0) CurrentPlayer = 0;
        else
        {
            double d0 = BestDistance(0), d1 = BestDistance(1);
            // The player whose best played boccetta is farther from the pallino shoots next.
            // Distances within 0.5 mm count as a tie, and a tie goes to whoever shot last. If both
            // are infinite the difference is NaN, both comparisons are false, and player 1 is
            // chosen.
            CurrentPlayer = Math.Abs(d0 - d1) < 5e-4 ? _lastShooter : d0 > d1 ? 0 : 1;
        }
        BeginTurn();
    }

    /// <summary>Distanza (in metri) dalla boccetta giocata più vicina del giocatore al
    /// pallino; infinito se non ha boccette giocate in campo o il pallino è fuori.</summary>
    public double BestDistance(int player)
    {
        var pal = Sim.Balls[Pal];
        if (!pal.OnTable) return double.PositiveInfinity;
        double best = double.PositiveInfinity;
        for (int i = player * PerPlayer; i < (player + 1) * PerPlayer; i++)
        {
            var b = Sim.Balls[i];
            if (!b.OnTable || !Played[i]) continue;
            // This is the gap between ball surfaces, since both radii are subtracted. Accosto
            // instead compares centre distances.
            best = Math.Min(best, (b.Position - pal.Position).Length - b.Radius - pal.Radius);
        }
        return best;
    }

    /// <summary>Accosto di fine giocata: vince chi ha la boccetta giocata più vicina al
    /// pallino; i punti dipendono da quante sue boccette sono più vicine della migliore
    /// avversaria (al massimo 4). Pallino fuori campo o distanze pari: nessun punto.</summary>
    /// <returns>Il calcolo unico dell'accosto: vincitore (−1 se pari), punti e numero di
    /// boccette contate.</returns>
    public (int Winner, int Points, int Count) Accosto()
    {
        var pal = Sim.Balls[Pal];
        if (!pal.OnTable) return (-1, 0, 0);
        var sides = new List<List<double>>();
        for (int p = 0; p < 2; p++)
        {
            var d = Enumerable.Range(p * PerPlayer, PerPlayer).Where(i => Sim.Balls[i].OnTable && Played[i])
                .Select(i => (Sim.Balls[i].Position - pal.Position).Length).ToList();
            sides.Add(d);
        }
        double a = sides[0].Count > 0 ? sides[0].Min() : double.PositiveInfinity;
        double b = sides[1].Count > 0 ? sides[1].Min() : double.PositiveInfinity;
        // No points are given if neither side has a played boccetta on the table, or if the two
        // best distances differ by less than 0.5 mm.
        if (double.IsPositiveInfinity(a) && double.IsPositiveInfinity(b) || Math.Abs(a - b) < 5e-4)
            return (-1, 0, 0);
        int winner = a < b ? 0 : 1;
        var near = sides[winner];
        double other = winner == 0 ? b : a;
        // Only the winner's boccette strictly closer than the opponent's best are counted. If the
        // opponent has none on the table, all of the winner's count. Example: winner at 0.05, 0.12
        // and 0.30 m, opponent's best at 0.20 m, gives n = 2. The count is capped at 4 so it can
        // index AccostoPoints.
        int n = Math.Min(near.Count(d => d < other), 4);
        return (winner, BoccetteSpecs.AccostoPoints[n], n);
    }

    private void EndGiocata()
    {
        var (winner, points, n) = Accosto();
        if (winner >= 0)
        {
            Scores[winner] += points;
            History.Add(L.T("Fine giocata: accosto {0} con {1} boccett{2}: +{3}",
                PlayerNames[winner], n, n == 1 ? "a" : "e", points));
            LastResult = new ShotResult
            {
                PointsToShooter = points,
                Notes = [L.T("accosto {0}: +{1}", PlayerNames[winner], points)]
            };
        }
        else History.Add(L.T("Fine giocata: accosto pari, nessun punto"));
        if (Scores[0] >= TargetScore || Scores[1] >= TargetScore)
        {
            // After the accosto only the winner can have gained points. An exact tie in score
            // still goes to player 0.
            Winner = Scores[0] < Scores[1] ? 1 : 0;
            Phase = GamePhase.GameOver;
            return;
        }
        // La giocata successiva parte col vincitore dell'accosto (pareggio: l'altro giocatore).
        StartGiocata(winner >= 0 ? winner : 1 - _giocataStarter);
    }

    /// <summary>Rimette il pallino sul primo punto di penitenza libero, nell'ordine dato o
    /// in quello inverso.</summary>
    private void RespotPallino(bool fromTop)
    {
        var spots = BoccetteSpecs.Penitenze(Sim.Table);
        var ordered = fromTop ? spots : spots.Reverse().ToList();
        var pal = Sim.Balls[Pal];
        // Spots are tried in order. A spot needs 1 mm of clearance from every ball on the table.
        // If no spot is free, the pallino stays off the table.
        foreach (var s in ordered)
        {
            var pos = new Vec3(s.X, pal.Radius, s.Y);
            if (Sim.Balls.Where(b => b != pal && b.OnTable)
                .All(b => (b.Position - pos).Length > b.Radius + pal.Radius + 1e-3))
            { Sim.PlaceBall(Pal, s.X, s.Y); return; }
        }
    }

    /// <summary>Rimette al loro posto i birilli abbattuti, fuori dal tappeto o elencati in
    /// <paramref name="partial"/>, se il posto è libero da boccette; altrimenti restano
    /// fuori.</summary>
    private void RestorePins(List<int> partial)
    {
        for (int k = 0; k < Sim.PinCount; k++)
        {
            // Standing pins still on the table are skipped unless FinalizeShot listed them. Every
            // other pin goes back to its spot, or stays off if a ball covers the pin base.
            if (!Sim.PinDown[k] && Sim.Pins[k].OnTable && !partial.Contains(k)) continue;
            var spot = Sim.PinSpotWorld(k);
            if (Sim.Balls.Any(b => b.OnTable &&
                (b.Position.Horizontal - spot).Length < b.Radius + Sim.PinGeometry.Spec.BaseDiameter / 2))
                Sim.Pins[k].OnTable = false;
            else Sim.PlacePin(k);
        }
    }

    /// <summary>Punti dell'evento del tiro per il tabellone: birillo abbattuto (valore del
    /// birillo) o boccetta in buca (+2), con la posizione dove mostrarli.</summary>
    /// <returns>Punti dell'evento, marcati se vanno a chi tira; null se l'evento non ne dà.</returns>
    public LivePoint? LivePoints(int index)
    {
        var events = Sim.Events;
        if (_turn == null || index < 0 || index >= events.Count) return null;
        var e = events[index];
        if (e.Type == SimEventType.PinDown)
        {
            int v = BoccetteRules.PinValue(Sim.Castello[e.A].Kind, false, false);
            // A pin felled with no agent, or by a ball the current player does not own, is marked
            // as going to the shooter.
            bool toShooter = e.Agent < 0 || BoccetteSpecs.Owner(e.Agent) != _turn.Player;
            return new LivePoint(v, toShooter, $"+{v}", Sim.PinSpotWorld(e.A) + new Vec3(0, 0.03, 0));
        }
        // A pallino falling into a pocket scores nothing here. Only boccette in a pocket show +2.
        if (e.Type == SimEventType.BallPocket && e.A != Pal)
        {
            bool toShooter = BoccetteSpecs.Owner(e.A) != _turn.Player;
            var c = Sim.Geometry.Holes[e.B].Center;
            return new LivePoint(2, toShooter, "+2", c + new Vec3(0, 0.05, 0));
        }
        return null;
    }

    /// <summary>
    /// Stato di gioco corrente per ripresa/salvataggio. Il tiro in corso viene prima
    /// portato a termine.
    /// </summary>
    /// <returns>JSON dello stato.</returns>
    public string SaveState()
    {
        // Finishing a moving shot first means the saved positions are at rest and its points are
        // already applied.
        if (Phase == GamePhase.Rolling) FinishShotImmediately();
        return JsonSerializer.Serialize(new SavedGame(
            TargetScore, Scores.ToArray(), PlayerNames.ToArray(), CurrentPlayer, Phase,
            Stage, SimpleValues, Played.ToArray(), _giocataStarter, _lastShooter, Winner,
            History.ToList(),
            Sim.Balls.Select(b => new SavedBall(b.Position.X, b.Position.Z, b.OnTable, b.InPocket)).ToArray(),
            Sim.Pins.Select(p => p.OnTable).ToArray()), new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Ripristina uno stato salvato.
    /// </summary>
    /// <param name="json">JSON prodotto da SaveState.</param>
    /// <exception cref="InvalidDataException">Il salvataggio è vuoto.</exception>
    public void LoadState(string json)
    {
        var s = JsonSerializer.Deserialize<SavedGame>(json)
            ?? throw new InvalidDataException(L.T("salvataggio vuoto"));
        TargetScore = s.TargetScore;
        Array.Copy(s.Scores, Scores, 2);
        Array.Copy(s.Names, PlayerNames, 2);
        CurrentPlayer = s.CurrentPlayer;
        // A saved Rolling phase cannot be resumed, because no shot is running after a load. It
        // becomes Aiming instead.
        Phase = s.Phase == GamePhase.Rolling ? GamePhase.Aiming : s.Phase;
        Stage = s.Stage;
        SimpleValues = s.SimpleValues;
        Array.Copy(s.Played, Played, Played.Length);
        _giocataStarter = s.GiocataStarter;
        _lastShooter = s.LastShooter;
        Winner = s.Winner;
        History.Clear(); History.AddRange(s.History);
        for (int i = 0; i < Sim.Balls.Length && i < s.Balls.Length; i++)
        {
            // PlaceBall sets the position first, and the saved flags then override it. This keeps
            // balls that were pocketed or off the table out of play.
            Sim.PlaceBall(i, s.Balls[i].X, s.Balls[i].Z);
            Sim.Balls[i].OnTable = s.Balls[i].OnTable;
            Sim.Balls[i].InPocket = s.Balls[i].InPocket;
        }
        for (int k = 0; k < Sim.PinCount && k < s.PinsOnTable.Length; k++)
        {
            // Each pin is re-spotted upright before its on-table flag is applied. Fallen pin poses
            // are therefore not kept across a save.
            Sim.PlacePin(k);
            Sim.Pins[k].OnTable = s.PinsOnTable[k];
        }
        LastResult = null;
    }

    private sealed record SavedGame(int TargetScore, int[] Scores, string[] Names,
        int CurrentPlayer, GamePhase Phase, BoccetteStage Stage, bool SimpleValues,
        bool[] Played, int GiocataStarter, int LastShooter, int? Winner,
        List<string> History, SavedBall[] Balls, bool[] PinsOnTable);

    private sealed record SavedBall(double X, double Z, bool OnTable, int InPocket);

    private sealed class Snapshot
    {
        private (Vec3 P, Quat Q, bool Table, int Pocket)[] _balls = Array.Empty<(Vec3, Quat, bool, int)>();
        private (Vec3 P, Quat Q, bool Table)[] _pins = Array.Empty<(Vec3, Quat, bool)>();

        public static Snapshot Take(Simulation s) => new()
        {
            _balls = s.Balls.Select(b => (b.Position, b.Orientation, b.OnTable, b.InPocket)).ToArray(),
            _pins = s.Pins.Select(p => (p.Position, p.Orientation, p.OnTable)).ToArray()
        };

        public void Restore(Simulation s)
        {
            for (int i = 0; i < s.Balls.Length; i++)
            {
                var b = s.Balls[i];
                (b.Position, b.Orientation, b.OnTable, b.InPocket) = _balls[i];
                b.Velocity = b.AngularVelocity = Vec3.Zero;
            }
            for (int i = 0; i < s.Pins.Length; i++)
            {
                var p = s.Pins[i];
                (p.Position, p.Orientation, p.OnTable) = _pins[i];
                p.Velocity = p.AngularVelocity = Vec3.Zero;
                // Restored pins are put to sleep with zero velocity so they stay at rest when the
                // simulation next runs.
                p.Asleep = true;
            }
        }
    }
}
