/*
 * Runs a multi-frame snooker match on a shared Simulation. Each frame is racked, the cue ball is
 * placed in the D and struck, and once the balls stop the events go to SnookerRules.Judge along
 * with the turn state captured at the strike. EndShot turns that verdict into points, respots
 * colours, advances the red/colour/sequence target and either keeps or passes the turn. EndFrame
 * settles ties with a re-spotted black and counts frames toward TargetScore. A turn goes through
 * PlaceShooter and ConfirmPlacement while the cue ball is in hand, then Shoot, then Update or
 * FinishShotImmediately; the computer plans on a snapshot judged the same way, and
 * SaveState/LoadState round-trip everything as JSON.
 */
using System.Linq;
using System.Numerics;
using System.Text.Json;
using Solvafen.Core.Games;
using Solvafen.Core.Games.Ai;
using Solvafen.Core.Geometry;
using Solvafen.Core.Lingue;
using Solvafen.Core.Mathematics;
using Solvafen.Core.Physics;
using Solvafen.Core.Specs;

namespace Solvafen.Modulo.Snooker;

/// <summary>Una partita a snooker su più frame: sessione,
/// fisica, regole, punteggio del frame e dei frame, computer, salvataggio.</summary>
public sealed class SnookerSession : IGameSession
{
    public SnookerSession(Simulation? sim = null, IGameModule? module = null)
    {
        // Without a simulation, one is built from the snooker table, ball and ball list, with an
        // empty pin spec and no pin spots.
        Sim = sim ?? new Simulation(SnookerSpecs.Table, SnookerSpecs.Ball, new PinSpec(), null, null,
                                    Array.Empty<PinSpot>(), SnookerSpecs.Balls);
        Module = module ?? new SnookerModule();
        // Gives _shotState a value before any shot is played; NewGame then racks the first frame
        // with player 0 breaking.
        _shotState = State;
        NewGame();
    }

    public IGameModule Module { get; }
    public Simulation Sim { get; }
    public GamePhase Phase { get; private set; } = GamePhase.PlacingBall;
    public int CurrentPlayer { get; private set; }

    /// <summary>Punti nel frame dei due giocatori.</summary>
    public int[] Scores { get; } = new int[2];
    /// <summary>
    /// Frames won by each player in the match, indexed like Scores; cleared only by NewGame.
    /// </summary>
    public int[] Frames { get; } = new int[2];
    public SnookerTarget Target { get; private set; } = SnookerTarget.Red;
    public int SequenceColour { get; private set; } = SnookerSpecs.Yellow;
    public bool FreeBall { get; private set; }
    public bool RespottedBlack { get; private set; }
    public bool BallInHand { get; private set; }
    public bool IsBreakOff { get; private set; }
    public bool CanAskReplay { get; private set; }
    /// <summary>
    /// Frames a player needs to win the match; EndFrame compares Frames against it, and it is
    /// normally set through Options.
    /// </summary>
    public int TargetScore { get; set; } = 1;
    public int? Winner { get; private set; }
    public ShotResult? LastResult { get; private set; }

    public List<string> History { get; } = [];
    /// <summary>
    /// Player who committed the last foul, or -1; AskReplay hands the turn back to this player.
    /// </summary>
    private int _offender = -1;
    IReadOnlyList<string> IGameSession.History => History;
    public bool IsAcchito => IsBreakOff;          // il colpo d'inizio è quello di apertura
    public int ShooterBall => 0;                  // il battitore è la bianca
    /// <summary>
    /// The cue ball is always serial 0, so the context only varies in ball-in-hand and break-off.
    /// </summary>
    public ShotContext CurrentContext => new(0, BallInHand, IsBreakOff, -1);
    public SessionVisuals Visuals => SnookerVisuals;
    public bool TargetScoreEditable => false;

    /// <summary>Lo snooker sta solo sui tavoli con buche della famiglia snooker.</summary>
    public bool AcceptsTable(TableSet set) =>
        set.HasPockets && set.Suffix.StartsWith("_Snooker", StringComparison.OrdinalIgnoreCase);

    public LagSetup? Lag => null; // battuta alla bianca, niente lag
    public LivePoint? LivePoints(int index) => null;

    /// <summary>
    /// Index 0 and 1 match CurrentPlayer, Scores and Frames.
    /// </summary>
    public string[] PlayerNames { get; } = [L.T("Giocatore 1"), L.T("Giocatore 2")];

    /// <summary>Quanti frame servono per vincere.</summary>
    private static readonly string[] FrameChoices = ["1", "2", "3", "4", "5", "6", "9", "10"];
    /// <summary>
    /// Built lazily on first access to Options; the null! only holds until then.
    /// </summary>
    private IReadOnlyList<GameOption> _options = null!;
    /// <summary>
    /// The getter maps TargetScore back to its position in FrameChoices, falling back to index 0
    /// when the value is absent (e.g. 7 gives IndexOf -1, so the first entry "1" is shown); the
    /// setter parses the chosen string.
    /// </summary>
    public IReadOnlyList<GameOption> Options => _options ??= [new GameOption(
        L.T("Frame per vincere"), FrameChoices,
        () => Math.Max(0, Array.IndexOf(FrameChoices, TargetScore.ToString())),
        value => TargetScore = int.Parse(FrameChoices[value]))];

    /// <summary>
    /// A fresh snapshot of the turn state on every read; Shoot stores one in _shotState so the shot
    /// is judged against the state at the strike.
    /// </summary>
    public SnookerState State => new(CurrentPlayer, Target, SequenceColour, FreeBall, RespottedBlack);
    /// <summary>
    /// Asks the rules which balls are on, counting only balls currently on the table.
    /// </summary>
    public List<int> BallsOn => SnookerRules.BallsOn(State, b => Sim.Balls[b].OnTable);
    /// <summary>
    /// Reds are serials 1 to 15; true while any of them is still on the table.
    /// </summary>
    private bool RedsLeft => Enumerable.Range(1, 15).Any(b => Sim.Balls[b].OnTable);

    /// <summary>Punti ancora sul tavolo: il massimo che si può ancora fare nel frame.</summary>
    public int PointsOnTable =>
        Target == SnookerTarget.Sequence
            ? SnookerSpecs.Colours.Where(c => c >= SequenceColour).Sum(SnookerSpecs.Value)
            : Enumerable.Range(1, 15).Count(b => Sim.Balls[b].OnTable) * 8 + 27
              + (Target == SnookerTarget.AnyColour ? 7 : 0);
    public int OpponentBall
    {
        get
        {
            Vec3 cue = Sim.Balls[0].Position;
            var on = BallsOn;
            // The ball on nearest to the cue ball by squared distance; with no ball on, the black
            // is returned.
            return on.Count > 0 ? on.MinBy(b => (Sim.Balls[b].Position - cue).LengthSquared) : SnookerSpecs.Black;
        }
    }

    /// <summary>
    /// The replay offer exists only for the player just fouled against, and only before they shoot.
    /// </summary>
    public IReadOnlyList<(string Label, Action Run)> SpecialActions =>
        CanAskReplay && Phase is GamePhase.PlacingBall or GamePhase.Aiming
            ? [(L.T("Fai rigiocare l'avversario"), AskReplay)]
            : Array.Empty<(string, Action)>();

    private void AskReplay()
    {
        // Ignored unless a foul actually left someone to send back.
        if (!CanAskReplay || _offender < 0)
        {
            return;
        }

        CanAskReplay = false;
        // The turn returns to the offender as it stands, with ball in hand and positions
        // unchanged; only free ball is withdrawn.
        CurrentPlayer = _offender;
        FreeBall = false;
        History.Add(L.T("{0} fa rigiocare {1}", PlayerNames[1 - _offender], PlayerNames[_offender]));
    }

    public void NewGame()
    {
        // TargetScore and PlayerNames survive a new game; frames, history and winner do not.
        Array.Clear(Frames);
        History.Clear();
        Winner = null;
        _frame = 0;
        StartFrame(0);
    }

    private int _frame;
    private int _breaker;

    private void StartFrame(int breaker)
    {
        _breaker = breaker;
        Array.Clear(Scores);
        LastResult = null;
        // Called before racking so the new frame starts with a fresh shot.
        Sim.BeginShot();
        // Every ball is taken off the table and stopped first, so any ball that is not re-placed
        // below stays off.
        foreach (RigidBody ball in Sim.Balls)
        {
            ball.OnTable = false;
            ball.InPocket = -1;
            ball.Velocity = ball.AngularVelocity = Vec3.Zero;
        }

        foreach ((int serial, double x, double z) in SnookerSpecs.RedsRack())
        {
            Sim.PlaceBall(serial, x, z);
        }

        foreach (int colour in SnookerSpecs.Colours)
        {
            Vector2 spot = SnookerSpecs.Spot(colour);
            Sim.PlaceBall(colour, spot.X, spot.Y);
        }

        // Default cue position in the D; BallInHand lets the breaker move it before shooting.
        Sim.PlaceBall(0, SnookerSpecs.BaulkX, 0.15);
        CurrentPlayer = breaker;
        Target = SnookerTarget.Red;
        SequenceColour = SnookerSpecs.Yellow;
        RespottedBlack = CanAskReplay = false;
        FreeBall = false;
        _offender = -1;
        IsBreakOff = true;
        BallInHand = true;
        Phase = GamePhase.PlacingBall;
    }

    public string? Hint
    {
        get
        {
            if (Phase == GamePhase.GameOver)
                return Winner is int w ? L.T("Vince {0}! Frame {1}-{2}", PlayerNames[w], Frames[0], Frames[1]) : null;
            if (Phase == GamePhase.Rolling)
                return null;
            string who = PlayerNames[CurrentPlayer];
            string kind = Target switch
            {
                SnookerTarget.Red => L.T("tocca a una rossa"),
                SnookerTarget.AnyColour => L.T("tocca a un colore (vale quello che colpisci per primo)"),
                _ => RespottedBlack
                    ? L.T("nera rimessa: chi imbuca o fa fallo chiude il frame")
                    : L.T("tocca alla {0}", SnookerSpecs.Name(SequenceColour)),
            };
            string inHand = BallInHand ? L.T(" Bianca in mano: mettila nella D (clic sul panno).") : "";
            string free = FreeBall ? L.T(" Palla libera: puoi colpire per prima qualunque bilia.") : "";
            string replay = CanAskReplay ? L.T(" Puoi far rigiocare l'avversario.") : "";
            // Positive when the player to move is ahead; the format shows +5, -5 or 0.
            int diff = Scores[CurrentPlayer] - Scores[1 - CurrentPlayer];
            // PointsOnTable counts each red left as 8 plus 27 for the colours, adding 7 when a
            // colour is due after a red; with all 15 reds that gives 15*8+27 = 147.
            return L.T("{0}: {1}.{2}{3}{4} Sul tavolo {5} punti, differenza {6:+0;-0;0}. ",
                       who, kind, inHand, free, replay, PointsOnTable, diff)
                   + L.T("Frame {0}-{1} (vince chi ne fa {2}).", Frames[0], Frames[1], TargetScore);
        }
    }

    // -- piazzamento della bianca in D ----------------------------------------

    public bool CanPlaceShooter(double x, double z)
    {
        // The cue ball may only go inside the D.
        if (!SnookerSpecs.InD(x, z))
        {
            return false;
        }

        var center = new Vec3(x, SnookerSpecs.Ball.Radius, z);
        // Starts at 1 so the cue ball's own current position never blocks it; any ball on the
        // table closer than one diameter, plus a small tolerance, rejects the spot.
        for (int b = 1; b < Sim.Balls.Length; b++)
        {
            if (Sim.Balls[b].OnTable && (Sim.Balls[b].Position - center).Length < SnookerSpecs.Ball.Diameter + 0.0001)
            {
                return false;
            }
        }

        return true;
    }

    public bool PlaceShooter(double x, double z)
    {
        // Only valid while the cue ball is in hand and the spot passes CanPlaceShooter.
        if (Phase != GamePhase.PlacingBall || !CanPlaceShooter(x, z))
        {
            return false;
        }

        Sim.PlaceBall(0, x, z);
        return true;
    }

    public void ConfirmPlacement()
    {
        // Locks the placement; Shoot also accepts PlacingBall, so confirming is not strictly
        // needed before striking.
        if (Phase == GamePhase.PlacingBall)
        {
            Phase = GamePhase.Aiming;
        }
    }

    // -- colpo ------------------------------------------------------------------

    private SnookerState _shotState;    // stato al momento del colpo, per giudicare

    public void Shoot(CueShot shot)
    {
        if (Phase is not (GamePhase.PlacingBall or GamePhase.Aiming))
        {
            return;
        }

        // Captured before the strike so that EndShot judges against the turn state the shooter
        // actually faced.
        _shotState = State;
        Sim.BeginShot();
        Sim.Strike(0, shot);
        Phase = GamePhase.Rolling;
    }

    public bool Update(double simSeconds)
    {
        // Returns true only on the call in which the shot ends, so callers can react once.
        if (Phase != GamePhase.Rolling)
        {
            return false;
        }

        // A true from Advance keeps the shot rolling.
        if (Sim.Advance(simSeconds))
        {
            return false;
        }

        EndShot();
        return true;
    }

    public void FinishShotImmediately()
    {
        if (Phase != GamePhase.Rolling)
        {
            return;
        }

        // Runs the physics to rest in one call, then settles the shot exactly as Update would.
        Sim.RunToRest();
        EndShot();
    }

    public SnookerVerdict Judge(Simulation sim)
    {
        // Uses the live State, not _shotState, so it is meant for judging a candidate simulation
        // before the shot is played.
        sim.FinalizeShot();
        return SnookerRules.Judge(State, sim.Events, sim);
    }

    // -- il colpo per il giocatore di turno, umano o computer -------------------

    public ShotResult EvaluateShot(Simulation sim, ShotContext context) => ToResult(Judge(sim));

    /// <summary>
    /// A foul's penalty goes to PointsToOpponent, while Points become PointsToShooter.
    /// </summary>
    private static ShotResult ToResult(SnookerVerdict v) => new()
    {
        Foul = v.Foul,
        BallInHand = v.CueInHand,
        ShooterContinues = v.Continue,
        PointsToShooter = v.Points,
        PointsToOpponent = v.Penalty,
        Notes = v.Notes,
    };

    /// <summary>Il computer pianifica il colpo su una copia della simulazione,
    /// giudicandolo con le regole dello snooker.</summary>
    public Func<CancellationToken, PlannedShot> ComputerPlan(Simulation snapshot, AiLevel level, int seed)
    {
        CanAskReplay = false;   // si fa rigiocare solo chi ha subito il fallo
        // State and situation are captured now, so the returned planner judges against this turn
        // even if the session changes before it runs.
        var state = State;
        var sit = new SnookerSituation(CurrentPlayer, BallsOn, Target, SequenceColour, BallInHand,
                                       CanPlaceShooter, IsBreakOff, FreeBall);
        // The judge callback finalizes each trial simulation and applies the same rules EndShot
        // uses.
        return ct => SnookerPlanner.Plan(snapshot, sit, sim =>
        {
            sim.FinalizeShot();
            return SnookerRules.Judge(state, sim.Events, sim);
        }, level, seed, ct);
    }

    // -- giudizio e transizioni ---------------------------------------------------

    private void EndShot()
    {
        // Judged against _shotState, since turn fields have not changed since Shoot.
        Sim.FinalizeShot();
        SnookerState before = _shotState;
        SnookerVerdict v = SnookerRules.Judge(before, Sim.Events, Sim);
        int shooter = before.Shooter;
        int opponent = 1 - shooter;
        // A foul awards only the penalty to the opponent; otherwise the shooter gets the points.
        if (v.Foul)
        {
            Scores[opponent] += v.Penalty;
        }
        else
        {
            Scores[shooter] += v.Points;
        }

        LastResult = ToResult(v);
        History.Add($"{PlayerNames[shooter]}: {(v.Notes.Count > 0 ? string.Join("; ", v.Notes) : L.T("niente in buca"))}  ({Scores[0]} - {Scores[1]})");
        // Highest value first, so when spots clash the more valuable colour claims its own or the
        // best free spot before lower ones fall back.
        foreach (int ball in v.Respot.OrderByDescending(SnookerSpecs.Value))
        {
            RespotColour(ball);
        }

        // Free ball and the replay offer last one shot only; they are set again below only if this
        // shot was a foul.
        IsBreakOff = false;
        CanAskReplay = false;
        FreeBall = false;

        // Also covers the re-spotted black, which EndFrame sets as a sequence target on the black.
        if (before.Target == SnookerTarget.Sequence && before.SequenceColour == SnookerSpecs.Black
            && (v.Foul || v.Points > 0))
        {
            EndFrame(); // imbucare la nera in sequenza o farvi fallo chiude il frame
            return;
        }

        // Read after respotting, which only returns colours, so it reflects the reds actually
        // left.
        bool reds = RedsLeft;
        if (v.Continue)
        {
            // dopo una rossa un colore, poi di nuovo una rossa; finite le rosse, la sequenza dal giallo
            Target = before.Target switch
            {
                SnookerTarget.Red => SnookerTarget.AnyColour,
                SnookerTarget.AnyColour => reds ? SnookerTarget.Red : SnookerTarget.Sequence,
                _ => SnookerTarget.Sequence,
            };
            // The sequence advances by serial (e.g. yellow 16 to green 17, per BallLook), so
            // colour serials must stay consecutive in sequence order.
            if (before.Target == SnookerTarget.Sequence)
            {
                SequenceColour = before.SequenceColour + 1;
            }
            else if (Target == SnookerTarget.Sequence)
            {
                SequenceColour = SnookerSpecs.Yellow; // rosse finite: la sequenza parte dal giallo
            }

            BallInHand = false;
            Phase = GamePhase.Aiming;
            return;
        }

        // On a change of turn a red/colour break falls back to a red, or to the sequence from
        // yellow when reds are gone; a sequence target stays on the same colour.
        CurrentPlayer = opponent;
        if (before.Target != SnookerTarget.Sequence)
        {
            Target = reds ? SnookerTarget.Red : SnookerTarget.Sequence;
            if (!reds)
            {
                SequenceColour = SnookerSpecs.Yellow;
            }
        }

        if (v.CueInHand)
        {
            BallInHand = true;
            // Moves the cue ball to a default spot in the D; the player can still move it while in
            // PlacingBall.
            PlaceCueInD();
            Phase = GamePhase.PlacingBall;
        }
        else
        {
            BallInHand = false;
            Phase = GamePhase.Aiming;
        }

        if (v.Foul)
        {
            _offender = shooter;
            CanAskReplay = true;
            // Evaluated after the turn and target have switched and FreeBall was cleared, so
            // BallsOn and the snooker test refer to the incoming player; with the cue ball in hand
            // there is no free ball.
            FreeBall = !v.CueInHand && SnookerRules.Snookered(Sim, BallsOn);
            if (FreeBall)
            {
                History.Add(L.T("{0} è snookerato: palla libera", PlayerNames[opponent]));
            }
        }
    }

    private void EndFrame()
    {
        // Equal scores replay the black alone; otherwise the higher score takes the frame.
        if (Scores[0] == Scores[1])
        {
            // parità: la nera torna in gioco sul suo punto
            foreach (RigidBody ball in Sim.Balls)
            {
                // Every ball leaves the table, so only the black and the cue ball are placed back.
                ball.OnTable = false;
            }

            Vector2 blackSpot = SnookerSpecs.Spot(SnookerSpecs.Black);
            Sim.PlaceBall(SnookerSpecs.Black, blackSpot.X, blackSpot.Y);
            PlaceCueInD();
            RespottedBlack = true;
            Target = SnookerTarget.Sequence;
            SequenceColour = SnookerSpecs.Black;
            // The player who broke this frame takes the re-spotted black with ball in hand.
            CurrentPlayer = _breaker;
            BallInHand = true;
            CanAskReplay = FreeBall = false;
            History.Add(L.T("Parità: nera rimessa"));
            Phase = GamePhase.PlacingBall;
            return;
        }

        int winner = Scores[0] > Scores[1] ? 0 : 1;
        Frames[winner]++;
        History.Add(L.T("Frame a {0} ({1} - {2}); frame {3}-{4}", PlayerNames[winner], Scores[0], Scores[1], Frames[0], Frames[1]));
        // Reaching TargetScore ends the match; otherwise the next frame starts with the other
        // player breaking.
        if (Frames[winner] >= TargetScore)
        {
            Winner = winner;
            Phase = GamePhase.GameOver;
            return;
        }

        _frame++;
        StartFrame(1 - _breaker);
    }

    /// <summary>Il colore imbucato torna sul suo punto; se è occupato va sul punto libero
    /// del colore di valore più alto, altrimenti sul primo posto libero verso il nastro di fondo.</summary>
    private void RespotColour(int c)
    {
        // Spot of the colour itself, tried first.
        Vector2 spot = SnookerSpecs.Spot(c);
        // A point is free when every other ball on the table is more than one diameter plus
        // tolerance away horizontally; ball c itself is ignored.
        bool Free(Vector2 p) => Enumerable.Range(0, Sim.Balls.Length).All(i =>
            i == c || !Sim.Balls[i].OnTable ||
            (Sim.Balls[i].Position.Horizontal - new Vec3(p.X, 0, p.Y)).Length > SnookerSpecs.Ball.Diameter + 0.0001);
        // Falls back to the highest-valued colour spot that is free, or null when none is.
        Vector2? freeSpot = Free(spot) ? spot
            : Enumerable.Cast<Vector2?>(SnookerSpecs.Colours.OrderByDescending(SnookerSpecs.Value).Select(SnookerSpecs.Spot).Where(Free)).FirstOrDefault();
        if (freeSpot == null)
        {
            // Steps 5 mm toward the far end of the table along the colour's own line until a free
            // point turns up.
            for (float x = spot.X; x < SnookerSpecs.Table.HalfLength - SnookerSpecs.Ball.Radius; x += 0.005f)
            {
                if (Free(new(x, spot.Y)))
                {
                    freeSpot = new(x, spot.Y);
                    break;
                }
            }
        }

        // If even that walk fails, the ball goes on its own spot regardless.
        Vector2 at = freeSpot ?? spot;
        Sim.PlaceBall(c, at.X, at.Y);
        // Clears the pocket record so the colour counts as back in play.
        Sim.Balls[c].InPocket = -1;
    }

    private void PlaceCueInD()
    {
        // Tries six points just inside the baulk line, alternating sides and widening;
        // CanPlaceShooter also rejects points outside the D.
        foreach (double z in new[] { 0.15, -0.15, 0.08, -0.08, 0.22, -0.22 })
        {
            if (CanPlaceShooter(SnookerSpecs.BaulkX - 0.01, z))
            {
                Sim.PlaceBall(0, SnookerSpecs.BaulkX - 0.01, z);
                return;
            }
        }

        // Last resort, placed without any overlap check.
        Sim.PlaceBall(0, SnookerSpecs.BaulkX - 0.1, 0);
    }

    // -- salvataggio --------------------------------------------------------------

    public string SaveState()
    {
        // A shot in progress is finished first, so the saved positions and scores are the settled
        // ones.
        if (Phase == GamePhase.Rolling)
        {
            FinishShotImmediately();
        }

        // Scores, Frames and History are copied so later play does not alter the snapshot.
        var snap = new SavedSnooker(
            TargetScore, Scores.ToArray(), Frames.ToArray(), CurrentPlayer, Phase,
            Target, SequenceColour, FreeBall, RespottedBlack, BallInHand, IsBreakOff,
            CanAskReplay, _offender, Winner, _frame, _breaker, History.ToList(),
            Sim.Balls.Select(b => new SavedBall(b.Position.X, b.Position.Z, b.OnTable, b.InPocket)).ToArray());
        return JsonSerializer.Serialize(snap);
    }

    public void LoadState(string json)
    {
        // A JSON null deserializes to null and is rejected.
        var snap = JsonSerializer.Deserialize<SavedSnooker>(json) ?? throw new InvalidDataException(L.T("salvataggio vuoto"));
        TargetScore = snap.TargetScore;
        // Both arrays must hold at least two entries, one per player.
        Array.Copy(snap.Scores, Scores, 2);
        Array.Copy(snap.Frames, Frames, 2);
        CurrentPlayer = snap.CurrentPlayer;
        // A Rolling phase becomes Aiming, since ball velocities are not saved.
        Phase = snap.Phase == GamePhase.Rolling ? GamePhase.Aiming : snap.Phase;
        Target = snap.Target;
        SequenceColour = snap.SequenceColour;
        FreeBall = snap.FreeBall;
        RespottedBlack = snap.RespottedBlack;
        BallInHand = snap.BallInHand;
        IsBreakOff = snap.IsBreakOff;
        CanAskReplay = snap.CanAskReplay;
        _offender = snap.Offender;
        Winner = snap.Winner;
        _frame = snap.Frame;
        _breaker = snap.Breaker;
        History.Clear();
        History.AddRange(snap.History);
        // Copies only as many balls as both sides hold; OnTable and InPocket are set after
        // PlaceBall so the saved flags win.
        for (int b = 0; b < Sim.Balls.Length && b < snap.Balls.Length; b++)
        {
            Sim.PlaceBall(b, snap.Balls[b].X, snap.Balls[b].Z);
            Sim.Balls[b].OnTable = snap.Balls[b].OnTable;
            Sim.Balls[b].InPocket = snap.Balls[b].InPocket;
        }

        LastResult = null;
    }

    private sealed record SavedBall(double X, double Z, bool OnTable, int InPocket);
    private sealed record SavedSnooker(int TargetScore, int[] Scores, int[] Frames, int CurrentPlayer,
                                       GamePhase Phase, SnookerTarget Target, int SequenceColour,
                                       bool FreeBall, bool RespottedBlack, bool BallInHand, bool IsBreakOff,
                                       bool CanAskReplay, int Offender, int? Winner, int Frame, int Breaker,
                                       List<string> History, SavedBall[] Balls);

    // -- aspetto delle bilie ------------------------------------------------------

    private static Vector4 Lin(int r, int g, int b) =>
        new(MathF.Pow(r / 255f, 2.2f), MathF.Pow(g / 255f, 2.2f), MathF.Pow(b / 255f, 2.2f), 1f);

    /// <summary>
    /// Lin turns 0-255 sRGB channels into linear values with a 2.2 power (128 gives about 0.22);
    /// any serial not listed, i.e. the reds, falls to the red look, and the key doubles as the
    /// material name.
    /// </summary>
    private static (string Key, Material Material) BallLook(int b)
    {
        (string name, Vector4 color) = b switch
        {
            0 => ("Bianca", Lin(240, 236, 225)),
            16 => ("Gialla", Lin(240, 200, 20)),
            17 => ("Verde", Lin(0, 110, 50)),
            18 => ("Marrone", Lin(110, 55, 25)),
            19 => ("Blu", Lin(10, 50, 170)),
            20 => ("Rosa", Lin(240, 130, 160)),
            21 => ("Nera", Lin(15, 15, 15)),
            _ => ("Rossa", Lin(205, 20, 22)),
        };
        return ("Bilia_Snooker_" + name,
                new Material("Bilia_Snooker_" + name, color, Roughness: 0.06f, Metallic: 0f));
    }

    /// <summary>
    /// Built once for all sessions, with one look per ball serial; only the cue ball is unnumbered,
    /// and the D is drawn as the half circle from π/2 to 3π/2 around the baulk-line centre.
    /// </summary>
    public static SessionVisuals SnookerVisuals { get; } = new(
        [.. Enumerable.Range(0, SnookerSpecs.BallCount).Select(BallLook)],
        PinWhite: "Birillo_Bianco", PinRed: "Birillo_Rosso", TableSuffix: "_Snooker",
        // i punti dei colori e la linea di battuta
        Spots: [.. SnookerSpecs.Colours.Select(SnookerSpecs.Spot)], LinesX: [(float)SnookerSpecs.BaulkX])
    {
        SecondPlayerColor = new Vector4(0.96f, 0.78f, 0.15f, 1f),
        Numbered = b => b != 0,
        Marks = new ClothMarks([new ClothArc(new Vector2((float)SnookerSpecs.BaulkX, 0), (float)SnookerSpecs.DRadius, MathF.PI / 2, 3 * MathF.PI / 2)], true),
    };
}
