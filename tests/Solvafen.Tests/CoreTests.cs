using Solvafen.Core.Games;
using Solvafen.Core.Games.Ai;
using Solvafen.Core.Games.Solvafen;
using Solvafen.Core.Physics;
using Solvafen.Core.Specs;
using Xunit;

namespace Solvafen.Tests;

/// <summary>Il Core: fisica del tiro, partite dei giochi inclusi, accosto, computer, salvataggio.</summary>
public class CoreTests
{
    private static IGameSession Session(string id) =>
        Moduli.Get(id).CreateSession(new TableEnvironment(), new PhysicsParams());

    [Fact]
    public void Tiro_AbbatteBirilli_EBiliaInBuca()
    {
        // Castello di 9 birilli: la bianca li attraversa e gli eventi lo dicono.
        var sim = new Simulation();
        sim.PlaceBall(0, -0.7, 0); sim.PlaceBall(1, 1.2, 0.5); sim.PlaceBall(2, 0.7, -0.5);
        sim.BeginShot();
        sim.Strike(0, new CueShot(0, 0, 0, 0, 1.2));
        sim.RunToRest();
        Assert.Equal(SimEventType.CueStrike, sim.Events[0].Type);
        var downs = sim.Events.Where(e => e.Type == SimEventType.PinDown).ToList();
        Assert.Contains(downs, e => e.A == 0); // il rosso, al centro della linea
        Assert.All(downs, e => Assert.Equal(0, e.Agent));
        Assert.All(downs, e => Assert.True(sim.PinDown[e.A]));
        Assert.Contains(sim.Events, e => e.Type == SimEventType.BallPin && e.A == 0 && e.B == 6);
        // L'inerzia del birillo inclinato si ruota con la matrice dell'assetto: deve dare l'asse del birillo.
        var q = sim.Pins[downs[0].A].Orientation;
        Assert.True((q.ToMatrix() * Solvafen.Core.Mathematics.Vec3.UnitY - sim.PinAxis(downs[0].A)).Length < 1e-9);

        // Tavolo con buche: la bilia tirata verso l'angolo (+x, +z) cade nella buca 3.
        var t = new TableSpec { HasPockets = true };
        var pool = new Simulation(t, pinLayout: []);
        pool.PlaceBall(0, t.HalfLength - 0.3, t.HalfWidth - 0.3); pool.RemoveBall(1); pool.RemoveBall(2);
        pool.BeginShot();
        pool.Strike(0, new CueShot(Math.PI / 4, 0, 0, 0, 1.5));
        pool.RunToRest();
        Assert.Contains(pool.Events, e => e.Type == SimEventType.BallPocket && e.A == 0 && e.B == 3);
        Assert.Equal(3, pool.Balls[0].InPocket);
        Assert.False(pool.Balls[0].OnTable);

        // Piano piano sul bordo della buca centrale: la bilia si inclina sul bordo e cade, e dal primo
        // abbassamento alla buca non va più in fretta della caduta libera (il bordo la regge, non la tira giù).
        var slow = new Simulation(t, pinLayout: []);
        var hole = slow.Geometry.Holes[4];
        slow.PlaceBall(0, 0, hole.Center.Z - hole.Radius - 0.004); slow.RemoveBall(1); slow.RemoveBall(2);
        slow.BeginShot();
        slow.Strike(0, new CueShot(Math.PI / 2, 0, 0, 0, 0.05));
        double r = slow.Balls[0].Radius, tipped = -1;
        while (slow.Advance(0.001))
            if (tipped < 0 && slow.Balls[0].Position.Y < r - 1e-5) tipped = slow.Time;
        var fell = slow.Events.Single(e => e.Type == SimEventType.BallPocket);
        Assert.True(fell.Time - tipped >= Math.Sqrt(2 * (r + 0.005) / 9.81), $"in buca in {fell.Time - tipped:0.000} s");
    }

    [Theory]
    [InlineData("solvafen", 9)]
    [InlineData("italiana", 5)]
    public void Partita_FalloBiliaInManoPuntiETraguardo(string id, int pins)
    {
        var s = Session(id);
        Assert.Equal(pins, s.Sim.PinCount);
        Assert.True(s.IsAcchito && s.BallInHand);

        // La bianca dritta nel castello: birilli e pallino prima dell'avversaria, fallo.
        s.Shoot(new CueShot(0, 0, 0, 0, 1.2));
        s.FinishShotImmediately();
        Assert.True(s.LastResult!.Foul);
        Assert.Equal(0, s.Scores[0]);
        Assert.Equal(s.LastResult.PointsToOpponent, s.Scores[1]);
        Assert.Equal(1, s.CurrentPlayer);
        Assert.True(s.BallInHand);
        Assert.Equal(GamePhase.PlacingBall, s.Phase);
        Assert.True(s.Sim.Pins.All(p => p.OnTable) && !s.IsAcchito); // birilli rialzati

        // La gialla manda la bianca nel castello (colpo sotto): punti al tiratore, che tocca il traguardo.
        s.Sim.PlaceBall(0, -0.35, 0); s.Sim.PlaceBall(1, -0.65, 0); s.Sim.PlaceBall(2, 0.7, 0.45);
        s.ConfirmPlacement();
        s.TargetScore = s.Scores[1] + 1;
        s.Shoot(new CueShot(0, 0, 0, -0.3, 1.5));
        s.FinishShotImmediately();
        Assert.False(s.LastResult!.Foul);
        Assert.True(s.LastResult.PointsToShooter > 0);
        Assert.Equal(1, s.Winner);
        Assert.Equal(GamePhase.GameOver, s.Phase);
    }

    [Fact]
    public void Rimessa_BilieUsciteSuPuntiLiberi()
    {
        // Pallino e gialla fuori dal biliardo, la bianca resta nella sua metà: la gialla non va sul
        // centro del quadrato già dato al pallino. Il fallo chiude la partita e lascia le bilie lì.
        var s = Session("solvafen");
        s.TargetScore = 1;
        s.Sim.RemoveBall(1); s.Sim.RemoveBall(2);
        s.Shoot(new CueShot(Math.PI / 2, 0, 0, 0, 0.3));
        s.FinishShotImmediately();
        Assert.Equal(GamePhase.GameOver, s.Phase);
        Assert.True(s.Sim.Balls[0].Position.X < 0);
        Assert.True((s.Sim.Balls[1].Position - s.Sim.Balls[2].Position).Length > s.Sim.BallSpec.Diameter);
    }

    /// <summary>Eventi scritti a mano, uno ogni 0,1 s: h = bianca sulla gialla, c = sponda della bianca
    /// nella propria metà, dN/sN = birillo N abbattuto dalla gialla/dalla bianca, ro/rs = pallino
    /// toccato dalla gialla/dalla bianca, A = acchito, H = bilia in mano.</summary>
    [Theory]
    [InlineData(Variant.Solvafen, "h d0", 30, 0, false)]          // rosso da solo
    [InlineData(Variant.Solvafen, "c h d0 d1", 36, 0, false)]     // (10 + 8) doppi di sponda
    [InlineData(Variant.Solvafen, "c h ro", 12, 0, false)]        // pallino doppio
    [InlineData(Variant.TuttiDoppi, "h d0", 60, 0, false)]
    [InlineData(Variant.TuttiDoppi, "c h d5", 4, 0, false)]       // la sponda non raddoppia
    [InlineData(Variant.Italiana, "h d0", 10, 0, false)]
    [InlineData(Variant.Italiana, "h d0 d1 ro", 9, 0, false)]     // 4 + 2 + pallino 3
    [InlineData(Variant.Italiana, "h rs", 4, 0, false)]
    [InlineData(Variant.Solvafen, "", 0, 2, true)]                // avversaria mancata
    [InlineData(Variant.TuttiDoppi, "", 0, 4, true)]
    [InlineData(Variant.Solvafen, "rs h", 0, 6, true)]            // prima il pallino: 4 + pallino 2
    [InlineData(Variant.Solvafen, "s0 h", 0, 32, true)]           // birilli prima dell'avversaria
    [InlineData(Variant.Solvafen, "h s0", 0, 30, false)]          // birilli dopo: all'avversario
    [InlineData(Variant.Solvafen, "A h d0", 0, 30, false)]        // acchito
    [InlineData(Variant.Solvafen, "H c h", 0, 2, true)]           // in mano, sponda nella propria metà
    public void Regole_PuntiEFalliPerVariante(Variant v, string script, int toShooter, int toOpponent, bool foul)
    {
        var sim = new Simulation(pinLayout: v == Variant.Italiana ? Spots.Cinque() : null);
        sim.PlaceBall(0, -0.7, 0.3); sim.PlaceBall(1, 0.5, -0.3); sim.PlaceBall(2, 0.7, 0.4);
        var ev = new List<SimEvent>();
        bool acchito = false, hand = false;
        double t = 0;
        foreach (var tok in script.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            t += 0.1;
            switch (tok[0])
            {
                case 'A': acchito = true; break;
                case 'H': hand = true; break;
                case 'h': ev.Add(new SimEvent(t, SimEventType.BallBall, 0, 1)); break;
                case 'c': ev.Add(new SimEvent(t, SimEventType.BallCushion, 0, 1, X: -1.4)); break;
                case 'r': ev.Add(new SimEvent(t, SimEventType.BallBall, tok[1] == 's' ? 0 : 1, 2)); break;
                default:
                    int by = tok[0] == 's' ? 0 : 1, pin = tok[1] - '0';
                    ev.Add(new SimEvent(t, SimEventType.BallPin, by, pin));
                    ev.Add(new SimEvent(t, SimEventType.PinDown, pin, -1, by));
                    break;
            }
        }
        var r = SolvafenRules.Evaluate(new ShotContext(0, hand, acchito, -1), ev, sim, v);
        Assert.Equal((toShooter, toOpponent, foul, foul), (r.PointsToShooter, r.PointsToOpponent, r.Foul, r.BallInHand));
    }

    [Theory]
    [InlineData(2, 0.002, true, false)]   // libera: rossa e poi gialla, punto e partita
    [InlineData(0, 0.002, false, false)]  // tre sponde: nessuna sponda, niente punto
    [InlineData(2, -0.002, false, true)]  // all'acchito prima la gialla: fallo
    public void Carambola_PuntoSecondoVariante(int variant, double z, bool point, bool foul)
    {
        var s = Session("carambola");
        s.Options[0].Set(variant);
        s.TargetScore = 1;
        // Rossa e gialla affiancate davanti alla bianca: z decide quale tocca per prima.
        s.Sim.PlaceBall(0, -0.5, z); s.Sim.PlaceBall(2, 0, 0.031); s.Sim.PlaceBall(1, 0, -0.031);
        s.Shoot(new CueShot(0, 0, 0, 0, 1.0));
        s.FinishShotImmediately();
        Assert.Equal(foul, s.LastResult!.Foul);
        Assert.Equal(point ? 1 : 0, s.Scores[0]);
        Assert.Equal(point ? 0 : (int?)null, s.Winner);
        Assert.Equal(point ? GamePhase.GameOver : GamePhase.Aiming, s.Phase);
        Assert.Equal(point ? 0 : 1, s.CurrentPlayer);
    }

    [Theory]
    [InlineData(0.9, 0.85, 0, false)]    // vince chi si ferma più vicino alla sponda di partenza
    [InlineData(0.5, 0.8, 1, true)]      // la bianca non arriva alla sponda opposta: fallo, perde
    [InlineData(0.8, 0.8, null, false)]  // pari: si ripete
    public void Accosto_VincitoreFalloEPari(double speed0, double speed1, int? winner, bool fault0)
    {
        var lag = new LagSession(Session("solvafen"), seed: 7);
        lag.Shoot(new CueShot(0, 0, 0, 0, speed0));
        Assert.Equal(1, lag.CurrentPlayer);
        lag.Shoot(new CueShot(0, 0, 0, 0, speed1));
        Assert.Equal(GamePhase.Rolling, lag.Phase);
        lag.FinishShotImmediately();
        Assert.True(lag.Struck(0) && lag.Struck(1));
        Assert.True(lag.Finished);
        Assert.Equal(winner, lag.LagWinner);
        Assert.Equal(winner is null, lag.Repeat);
        if (winner is int w && lag.Gap[1 - w] is double other) Assert.True(lag.Gap[w] < other);
        Assert.Equal(fault0, lag.Gap[0] is null);
    }

    [Fact]
    public void Computer_PianificaETira()
    {
        var s = Session("solvafen");
        var plan = s.ComputerPlan(s.Sim.Clone(), AiLevel.Principiante, 1)(CancellationToken.None);
        Assert.True(plan.Simulations > 0);
        // Bilia in mano all'acchito: il piano dice anche dove posarla.
        var (x, z) = plan.PlaceAt!.Value;
        Assert.True(s.PlaceShooter(x, z));
        s.ConfirmPlacement();
        s.Shoot(plan.Shot);
        Assert.Equal(GamePhase.Rolling, s.Phase);
        s.FinishShotImmediately();
        Assert.NotNull(s.LastResult);
        Assert.Single(s.History);
        Assert.Contains(s.Sim.Events, e => e.Type == SimEventType.BallBall || e.Type == SimEventType.BallPin);
    }

    [Theory]
    [InlineData("solvafen")]
    [InlineData("carambola")]
    public void Salvataggio_RipristinaLaPartita(string id)
    {
        var s = Session(id);
        s.Options[0].Set(1);
        s.NewGame(1);
        s.TargetScore = 17;
        s.Scores[0] = 5; s.Scores[1] = 9;
        s.ConfirmPlacement();
        s.Sim.PlaceBall(2, 0.4, -0.2);
        if (s.Sim.PinCount > 0) s.Sim.Pins[3].OnTable = false;
        string json = s.SaveState();

        var back = Session(id);
        back.LoadState(json);
        Assert.Equal(json, back.SaveState());
        Assert.Equal((1, 17, 5, 9), (back.CurrentPlayer, back.TargetScore, back.Scores[0], back.Scores[1]));
        Assert.Equal(0.4, back.Sim.Balls[2].Position.X, 9);
        Assert.Equal(GamePhase.Aiming, back.Phase);
        if (back.Sim.PinCount > 0) Assert.False(back.Sim.Pins[3].OnTable);
    }
}
