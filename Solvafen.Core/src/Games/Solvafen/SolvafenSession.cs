using System.Numerics;
using Solvafen.Core;
using Solvafen.Core.Games;
using Solvafen.Core.Lingue;
using Solvafen.Core.Mathematics;
using Solvafen.Core.Physics;
using Solvafen.Core.Specs;

namespace Solvafen.Core.Games.Solvafen;

/// <summary>
/// Solvafen session: rules on top of the shared physics core.
/// </summary>
public sealed class SolvafenSession : IGameSession
{
    public int TargetScore { get; set; } = 400;
    public Variant Variant { get; set; }
    public string[] PlayerNames { get; } = { L.T("Bianco"), L.T("Giallo") };
    public int[] Scores { get; } = new int[2];
    public List<string> History { get; } = new();

    IReadOnlyList<string> IGameSession.History => History;

    public IGameModule Module { get; }

    /// <summary>Opzioni della partita (la variante), costruite alla prima richiesta;
    /// nessuna opzione per la variante Italiana.</summary>
    public IReadOnlyList<GameOption> Options => Variant != Variant.Italiana
        ? _options ??= new[]
        {
            new GameOption(L.T("Variante"),
                new[] { L.T("Solvafen"), L.T("Tutti doppi") },
                () => (int)Variant,
                i => Variant = (Variant)i),
        }
        : Array.Empty<GameOption>();

    /// <summary>Special actions available right now; present only while the striker
    /// places her ball by hand after a foul.</summary>
    public IReadOnlyList<(string Label, Action Run)> SpecialActions =>
        BallInHand && !IsAcchito && Phase == GamePhase.PlacingBall
            ? new[]
            {
                (L.T("Avversaria sul punto di acchito (art. 18.5)"), (Action)RespotOpponentToAcchito),
            }
            : Array.Empty<(string, Action)>();

    private IReadOnlyList<GameOption>? _options;

    public Simulation Sim { get; }
    public int CurrentPlayer { get; private set; }
    public GamePhase Phase { get; private set; }

    /// <summary>True for the opening shot of a game (acchito).</summary>
    public bool IsAcchito { get; private set; }

    /// <summary>True when the striker places her ball by hand.</summary>
    public bool BallInHand { get; private set; }

    /// <summary>Half of the table where the striker may place her ball:
    /// -1 or +1, the sign of the x coordinate.</summary>
    public int HandSide { get; private set; }

    public int? Winner { get; private set; }

    /// <summary>Outcome of the last resolved shot. Cleared by a new game or a load.</summary>
    public ShotResult? LastResult { get; private set; }

    private ShotContext _ctx;

    public int ShooterBall => CurrentPlayer;
    public int OpponentBall => 1 - CurrentPlayer;

    /// <summary>The striker's point of view of the current position.</summary>
    public ShotContext CurrentContext =>
        new(ShooterBall, BallInHand, IsAcchito, HandSide);

    public SolvafenSession(Simulation? sim = null, IGameModule? module = null)
    {
        Sim = sim ?? new Simulation();
        Module = module ?? new SolvafenModule();
        NewGame();
    }

    public void NewGame() => NewGame(0);

    /// <summary>Starts a new game with <paramref name="starter"/> as the first shooter.</summary>
    public void NewGame(int starter)
    {
        var spec = Sim.Table;
        Array.Clear(Scores);
        History.Clear();
        Winner = null;
        LastResult = null;
        CurrentPlayer = starter;
        Sim.ResetPins();
        Sim.PlaceBall(BallIds.Pallino, Spots.CentroQuadrato(spec, 1).X, Spots.CentroQuadrato(spec, 1).Y);
        Sim.PlaceBall(OpponentBall,
            Spots.Penitenza(spec, 1).X, Spots.Penitenza(spec, 1).Y);
        Sim.PlaceBall(ShooterBall,
            Spots.CentroQuadrato(spec, -1).X, Spots.CentroQuadrato(spec, -1).Y);
        IsAcchito = true;
        BallInHand = true;
        HandSide = -1;
        Phase = GamePhase.PlacingBall;
    }

    /// <summary>Serializza la partita per il salvataggio.</summary>
    public string SaveState()
    {
        // A save taken mid-roll first plays the shot out and scores it, so saving can change
        // scores, turn and phase as a side effect.
        if (Phase == GamePhase.Rolling)
            FinishShotImmediately(); // snapshot a palle ferme, niente tiro a meta'
        return System.Text.Json.JsonSerializer.Serialize(new SavedGame(
            Variant, TargetScore, Scores.ToArray(), PlayerNames.ToArray(),
            CurrentPlayer, Phase, IsAcchito, BallInHand, HandSide, Winner,
            History.ToList(),
            Sim.Balls.Select(b => new SavedBall(b.Position.X, b.Position.Z,
                b.OnTable)).ToArray(),
            Sim.Pins.Select(p => p.OnTable).ToArray()),
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Ripristina posizioni, punteggi e fase dal JSON di <see cref="SaveState"/>.</summary>
    public void LoadState(string json)
    {
        var g = System.Text.Json.JsonSerializer.Deserialize<SavedGame>(json)
            ?? throw new InvalidDataException(L.T("salvataggio vuoto"));
        Variant = g.Variant;
        TargetScore = g.TargetScore;
        // Array.Copy throws if the saved arrays hold fewer than two entries; longer arrays are cut
        // to two.
        Array.Copy(g.Scores, Scores, 2);
        Array.Copy(g.Names, PlayerNames, 2);
        CurrentPlayer = g.CurrentPlayer;
        // A roll cannot be resumed from a save, so a stored Rolling phase is reopened as Aiming.
        Phase = g.Phase == GamePhase.Rolling ? GamePhase.Aiming : g.Phase;
        IsAcchito = g.IsAcchito;
        BallInHand = g.BallInHand;
        HandSide = g.HandSide;
        Winner = g.Winner;
        History.Clear();
        History.AddRange(g.History);
        // Only the balls and pins present in both the save and the simulation are restored; any
        // others keep their current state.
        for (int i = 0; i < Sim.Balls.Length && i < g.Balls.Length; i++)
        {
            Sim.PlaceBall(i, g.Balls[i].X, g.Balls[i].Z);
            Sim.Balls[i].OnTable = g.Balls[i].OnTable;
        }
        for (int i = 0; i < Sim.PinCount && i < g.PinsOnTable.Length; i++)
        {
            // PlacePin stands the pin on its spot before the saved on-table flag is applied, so a
            // pin saved as fallen ends up off the table.
            Sim.PlacePin(i);
            Sim.Pins[i].OnTable = g.PinsOnTable[i];
        }
        LastResult = null;
    }

    /// <summary>Punto dal vivo dell'<paramref name="index"/>-esimo evento di
    /// <c>Simulation.Events</c>, da mostrare durante il colpo; null se l'evento
    /// non assegna punti, oppure indice fuori range.</summary>
    public LivePoint? LivePoints(int index)
    {
        var ev = Sim.Events;
        if (index < 0 || index >= ev.Count) return null;
        var e = ev[index];
        // The shooter comes from the context captured at Shoot, not from CurrentPlayer, which
        // EndShot has already switched to the opponent.
        int shooter = _ctx.Shooter, opponent = 1 - shooter;

        // Tempo del primo incontro tiratore-avversaria: decide se il punto vale
        // e se va raddoppiato (sponda prima dell'avversaria).
        double strikerMeetsOpponentTime = double.PositiveInfinity;
        // Only events up to the requested index are scanned, so the preview uses only what has
        // happened by that moment of the roll.
        for (int i = 0; i <= index; i++)
        {
            var o = ev[i];
            if (o.Type == SimEventType.BallBall && ((o.A == shooter && o.B == opponent) ||
                (o.A == opponent && o.B == shooter)))
            { strikerMeetsOpponentTime = o.Time; break; }
        }
        bool strikerCushionFirst = false;
        for (int i = 0; i <= index; i++)
        {
            var o = ev[i];
            // Cushion contacts in the first 5e-4 s are ignored so a ball starting against the
            // cushion does not count as a cushion-first shot.
            if (o.Type == SimEventType.BallCushion && o.A == shooter && o.Time > 5e-4 &&
                o.Time < strikerMeetsOpponentTime)
            { strikerCushionFirst = true; break; }
        }
        bool strikerHitOpponent = !double.IsPositiveInfinity(strikerMeetsOpponentTime);
        // Doubling applies only in the Solvafen variant, and only when the shooter reached a
        // cushion before first meeting the opponent.
        int doublingFactor = strikerCushionFirst && strikerHitOpponent && Variant == Variant.Solvafen
            ? 2 : 1;

        if (e.Type == SimEventType.PinDown)
        {
            int raw = SolvafenRules.PinValue(Sim.Castello[e.A].Kind, false, Variant);
            // A pin felled by a ball other than the shooter's only counts as a tip once the
            // opponent has been hit, and never on the acchito.
            bool wouldBeTip = strikerHitOpponent && e.Agent != shooter && !_ctx.IsAcchito;
            int delta = wouldBeTip ? raw * doublingFactor : raw;
            // The label is lifted 3 cm above the pin spot so it sits over the pin.
            Vec3 worldAt = Sim.PinSpotWorld(e.A) + new Vec3(0, 0.03, 0);
            return new LivePoint(delta, wouldBeTip, $"+{delta}", worldAt);
        }

        // Contacts with ball 2 before the shooter met the opponent score nothing.
        if (e.Type == SimEventType.BallBall && (e.A == BallIds.Pallino || e.B == BallIds.Pallino) && strikerHitOpponent &&
            e.Time >= strikerMeetsOpponentTime)
        {
            // Conta solo il primo contatto con la pallina 3 dopo l'incontro
            // tiratore-avversaria.
            for (int i = 0; i < index; i++)
            {
                var prev = ev[i];
                // Any earlier ball-2 contact after that meeting means this contact was already
                // scored, so it is skipped.
                bool alreadyCounted = prev.Type == SimEventType.BallBall &&
                    (prev.A == BallIds.Pallino || prev.B == BallIds.Pallino) &&
                    prev.Time >= strikerMeetsOpponentTime;
                if (alreadyCounted) return null;
            }
            int delta;
            switch (Variant)
            {
                case Variant.TuttiDoppi:
                    delta = 12;
                    break;
                case Variant.Italiana:
                    // In the Italiana variant a contact with the shooter's own ball is worth 4 and
                    // one with the opponent's ball 3.
                    delta = (e.A == shooter || e.B == shooter) ? 4 : 3;
                    break;
                default:
                    // For example 6 points, or 12 with a cushion first.
                    delta = 6 * doublingFactor;
                    break;
            }
            bool wouldBeTip = !_ctx.IsAcchito;
            return new LivePoint(delta, wouldBeTip, $"+{delta}",
                Sim.Balls[BallIds.Pallino].Position + new Vec3(0, 0.05, 0));
        }

        return null;
    }

    /// <summary>Ball in hand: the striker may place the ball on her half, inside
    /// the cushions, clear of the other balls and of the standing pins.</summary>
    public bool CanPlaceShooter(double x, double z)
    {
        var spec = Sim.Table;
        double r = Sim.BallSpec.Radius;
        double len = spec.HalfLength, wid = spec.HalfWidth;
        // HandSide times x must be at least one radius, so the ball lies wholly in its half: with
        // HandSide -1, x must be -r or less.
        if (HandSide * x < r) return false;                 // correct half
        if (Math.Abs(x) > len - r || Math.Abs(z) > wid - r) return false;
        var point = new Vec3(x, r, z);
        for (int i = 0; i < 3; i++)
        {
            if (i == ShooterBall || !Sim.Balls[i].OnTable) continue;
            // Balls closer than two radii plus 0.1 mm would overlap or touch.
            if ((Sim.Balls[i].Position - point).Length < 2 * r + 1e-4) return false;
        }
        for (int i = 0; i < Sim.PinCount; i++)
            if (Sim.Pins[i].OnTable &&
                (Sim.PinSpotWorld(i) - point.Horizontal).Length < r + 6e-3) return false;
        return true;
    }

    public bool PlaceShooter(double x, double z)
    {
        if (Phase != GamePhase.PlacingBall || !CanPlaceShooter(x, z)) return false;
        Sim.PlaceBall(ShooterBall, x, z);
        return true;
    }

    public void ConfirmPlacement()
    {
        if (Phase == GamePhase.PlacingBall) Phase = GamePhase.Aiming;
    }

    /// <summary>Art. 18.5: with ball in hand, the opponent's ball goes on the acchito spot.</summary>
    public void RespotOpponentToAcchito()
    {
        if (!BallInHand || IsAcchito) return;
        var spec = Sim.Table;
        var spot = Spots.Penitenza(spec, 1);
        // If ball 2 blocks the +1 penitenza spot, the opposite one is used.
        if (!BallFree(spot, BallIds.Pallino)) spot = Spots.Penitenza(spec, -1);
        Sim.PlaceBall(OpponentBall, spot.X, spot.Y);
        // The striker plays from the half opposite the opponent's new spot.
        HandSide = -Math.Sign(spot.X);
        var p = Sim.Balls[ShooterBall].Position;
        // A shooter ball left on the other half is moved to the centre of the quadrato on the new
        // side.
        if (!CanPlaceShooter(p.X, p.Z))
        {
            var c = Spots.CentroQuadrato(spec, HandSide);
            Sim.PlaceBall(ShooterBall, c.X, c.Y);
        }
    }

    private bool BallFree(Vector2 spot, int other)
    {
        if (!Sim.Balls[other].OnTable) return true;
        // The spot counts as free only when the ball is more than one diameter away, so the two
        // balls cannot overlap.
        return (Sim.Balls[other].Position.Horizontal -
                new Vec3(spot.X, 0, spot.Y)).Length > Sim.BallSpec.Diameter;
    }

    public void Shoot(CueShot shot)
    {
        if (Phase != GamePhase.Aiming && Phase != GamePhase.PlacingBall) return;
        // The context is frozen here so scoring and live previews use the striker's situation from
        // before the shot.
        _ctx = new ShotContext(ShooterBall, BallInHand, IsAcchito, HandSide);
        Sim.BeginShot();
        Sim.Strike(ShooterBall, shot);
        Phase = GamePhase.Rolling;
    }

    /// <summary>
    /// Advances the rolling shot by <paramref name="simSeconds"/>; returns true when
    /// the balls have stopped and the shot has been scored.
    /// </summary>
    public bool Update(double simSeconds)
    {
        if (Phase != GamePhase.Rolling) return false;
        // Advance returns true while balls are still moving.
        if (Sim.Advance(simSeconds)) return false;
        EndShot();
        return true;
    }

    /// <summary>Evaluation-only helper (no rendering): runs the shot to rest.</summary>
    public void FinishShotImmediately()
    {
        if (Phase != GamePhase.Rolling) return;
        Sim.RunToRest();
        EndShot();
    }

    /// <summary>Valuta il colpo simulato in <paramref name="sim"/> con il contesto
    /// dato, senza toccare punteggi e turno della partita.</summary>
    public ShotResult EvaluateShot(Simulation sim, ShotContext context)
    {
        // FinalizeShot runs on the passed simulation, so evaluation still changes that
        // simulation's state.
        sim.FinalizeShot();
        return SolvafenRules.Evaluate(context, sim.Events, sim, Variant);
    }

    private void EndShot()
    {
        // The pins listed by FinalizeShot are needed later by RestorePins.
        var drifted = Sim.FinalizeShot();
        var result = SolvafenRules.Evaluate(_ctx, Sim.Events, Sim, Variant);
        LastResult = result;

        int s = CurrentPlayer, o = 1 - CurrentPlayer;
        Scores[s] += result.PointsToShooter;
        Scores[o] += result.PointsToOpponent;
        string who = result.PointsToShooter > 0
            ? $"+{result.PointsToShooter} {PlayerNames[s]}"
            : result.PointsToOpponent > 0
                ? $"+{result.PointsToOpponent} {PlayerNames[o]}" : "0";
        History.Add($"{PlayerNames[s]}: {who}  - {string.Join("; ", result.Notes)}");

        // Pins are restored before balls are re-spotted, so their ball-on-spot check uses where
        // the balls came to rest.
        RestorePins(drifted);
        RespotOutBalls(result);

        // Both totals are checked because a foul can award points to the opponent; when both reach
        // the target, the shooter wins.
        if (Scores[s] >= TargetScore || Scores[o] >= TargetScore)
        {
            Winner = Scores[s] >= TargetScore ? s : o;
            Phase = GamePhase.GameOver;
            return;
        }

        // The turn passes after every shot, scoring or not.
        CurrentPlayer = o;
        IsAcchito = false;
        BallInHand = result.Foul;
        if (BallInHand)
        {
            var shooterBall = Sim.Balls[s];
            // The next striker plays from the half away from where the fouling ball stopped; a
            // ball within 1% of a radius of the centre line, or off the table, gives -1.
            HandSide = shooterBall.OnTable
                ? (Math.Abs(shooterBall.Position.X) < Sim.BallSpec.Radius * 0.01
                    ? -1 : -Math.Sign(shooterBall.Position.X))
                : -1;
            var c = Spots.CentroQuadrato(Sim.Table, HandSide);
            if (!CanPlaceShooter(c.X, c.Y))
                c = new Vector2(c.X, (float)(Sim.Table.HalfWidth * 0.5));
            // ShooterBall now refers to the new striker, since CurrentPlayer has already been
            // switched.
            Sim.PlaceBall(ShooterBall, c.X, c.Y);
            Phase = GamePhase.PlacingBall;
        }
        else
        {
            Phase = GamePhase.Aiming;
        }
    }

    /// <summary>Re-spots the pins after a shot: fallen pins and those listed by
    /// <c>FinalizeShot</c> go back up on their spot, unless a ball covers it
    /// (then they stay off the table).</summary>
    private void RestorePins(List<int> drifted)
    {
        double clearance = Sim.BallSpec.Radius + Sim.PinGeometry.Spec.BaseDiameter / 2;
        for (int p = 0; p < Sim.PinCount; p++)
        {
            // Pins that are standing, on the table and not listed by FinalizeShot are left
            // untouched.
            if (!Sim.PinDown[p] && Sim.Pins[p].OnTable && !drifted.Contains(p))
                continue;
            var spot = Sim.PinSpotWorld(p);
            bool ballThere = Sim.Balls.Any(b => b.OnTable &&
                (b.Position.Horizontal - spot).Length < clearance);
            // A pin whose spot is covered by a ball stays off the table rather than being stood
            // inside the ball.
            if (ballThere) Sim.Pins[p].OnTable = false;
            else Sim.PlacePin(p);
        }
    }

    /// <summary>Re-spots the balls that left the table: the third ball on a quadrato
    /// centre, the shooter on a penitenza spot away from the opponent, the opponent
    /// on the quadrato away from the shooter (or that half's penitenza spot).</summary>
    private void RespotOutBalls(ShotResult result)
    {
        var spec = Sim.Table;
        int s = CurrentPlayer;
        int o = 1 - CurrentPlayer;
        var opp = Sim.Balls[o];
        if (!Sim.Balls[BallIds.Pallino].OnTable)
        {
            // Ball 2 is re-spotted first so the checks for the other two balls can see its
            // position.
            var c = Spots.CentroQuadrato(spec, +1);
            if (!BallFree(c, s)) c = Spots.CentroQuadrato(spec, -1);
            Sim.PlaceBall(BallIds.Pallino, c.X, c.Y);
        }
        if (!Sim.Balls[s].OnTable)
        {
            // A ball sitting exactly at x = 0 counts as the positive side, which keeps Math.Sign
            // from returning 0.
            int side = opp.OnTable ? -Math.Sign(opp.Position.X == 0 ? 1 : opp.Position.X) : 1;
            var pen = Spots.Penitenza(spec, side);
            if (!BallFree(pen, BallIds.Pallino)) pen = Spots.Penitenza(spec, -side);
            Sim.PlaceBall(s, pen.X, pen.Y);
        }
        if (!opp.OnTable)
        {
            var shooter = Sim.Balls[s];
            // The opponent goes on the quadrato opposite the shooter, using the shooter's position
            // after any re-spotting; if ball 2 already holds that centre, on the penitenza spot of
            // the same half.
            int side = -Math.Sign(shooter.Position.X == 0 ? 1 : shooter.Position.X);
            var c = Spots.CentroQuadrato(spec, side);
            if (!BallFree(c, BallIds.Pallino)) c = Spots.Penitenza(spec, side);
            Sim.PlaceBall(o, c.X, c.Y);
        }
    }

    private sealed record SavedGame(
        Variant Variant, int TargetScore, int[] Scores, string[] Names,
        int CurrentPlayer, GamePhase Phase, bool IsAcchito, bool BallInHand,
        int HandSide, int? Winner, List<string> History,
        SavedBall[] Balls, bool[] PinsOnTable);

    private sealed record SavedBall(double X, double Z, bool OnTable);
}
