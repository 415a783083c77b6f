using System.Text.Json.Nodes;
using Solvafen.Core.Games;
using Solvafen.Core.Games.Ai;
using Solvafen.Core.Physics;
using Xunit;

namespace Solvafen.Tests;

/// <summary>
/// Le boccette come le gioca il programma: il modulo caricato da moduli/, la sua sessione,
/// tiri a mano sulla simulazione vera; le regole sugli eventi costruiti a mano dove conta la
/// regola stessa. Bilie 0-3 bianche (giocatore 0), 4-7 rosse (giocatore 1), 8 il pallino.
/// </summary>
public class BoccetteTests
{
    const int Pal = 8;

    static IGameSession Nuova() =>
        Moduli.Get("boccette").CreateSession(new TableEnvironment(), new PhysicsParams());

    /// <summary>Lascia la bilia di turno da (x, z) verso (tx, tz) e aspetta che tutto si fermi.</summary>
    static void Tira(IGameSession s, double x, double z, double tx, double tz, double v,
        double elevation = 0, double height = 0)
    {
        Assert.True(s.PlaceShooter(x, z));
        s.ConfirmPlacement();
        s.Shoot(new CueShot(Math.Atan2(tz - z, tx - x), elevation, 0, 0.3, v, height));
        s.FinishShotImmediately();
    }

    /// <summary>
    /// Una partita portata a un punto preciso attraverso il suo salvataggio: fase (0 pallino,
    /// 1 acchito, 2 gioco), giocatore di turno, boccette già giocate e bilie in campo.
    /// </summary>
    static IGameSession Stato(int stage, int player, int[] played, params (int Ball, double X, double Z)[] balls)
    {
        var s = Nuova();
        var j = JsonNode.Parse(s.SaveState())!;
        j["Stage"] = stage;
        j["CurrentPlayer"] = player;
        foreach (int i in played) j["Played"]![i] = true;
        var b = j["Balls"]!.AsArray();
        foreach (var x in b) x!["OnTable"] = false;
        foreach (var (i, x, z) in balls) { b[i]!["X"] = x; b[i]!["Z"] = z; b[i]!["OnTable"] = true; }
        s.LoadState(j.ToJsonString());
        return s;
    }

    /// <summary>In gioco, tocca al giocatore 0 con la bianca 1: pallino alto, una bianca e una
    /// rossa oltre la mezzeria, una rossa sotto.</summary>
    static IGameSession InGioco(double palX = 0.8) =>
        Stato(2, 0, [0, 4, 5], (Pal, palX, 0.2), (0, 0.5, 0.4), (4, 0.6, -0.2), (5, -0.5, 0.3));

    [Fact]
    public void GiocataAMano_DalPallinoAllAccosto()
    {
        var s = Nuova();
        Assert.Equal(Pal, s.ShooterBall);
        Tira(s, -0.9, 0, 0.8, 0.3, 1.0);
        // pallino oltre la mezzeria: lo stesso giocatore tira la bocciata d'acchito
        Assert.True(s.Sim.Balls[Pal].Position.X > 0);
        Assert.True(s.IsAcchito);
        Assert.Equal((0, 0), (s.CurrentPlayer, s.ShooterBall));

        var p = s.Sim.Balls[Pal].Position;
        Tira(s, -0.9, 0.3, p.X, p.Z, 1.0);
        Assert.False(s.LastResult!.Foul);
        Assert.False(s.IsAcchito);
        Assert.Equal((1, 4), (s.CurrentPlayer, s.ShooterBall));

        // una rossa corta: resta la più lontana dal pallino, e la rossa tira ancora
        Tira(s, -0.9, -0.3, 0, -0.3, 0.3);
        Assert.Equal((1, 5), (s.CurrentPlayer, s.ShooterBall));
        foreach (double z in new[] { -0.45, -0.15, 0.15 }) Tira(s, -0.9, z, 0, z, 0.3);
        Assert.Equal((0, 1), (s.CurrentPlayer, s.ShooterBall));
        foreach (double z in new[] { -0.3, -0.45, 0.45 }) Tira(s, -1.2, z, 0, z, 0.2);

        // accosto: solo la bianca d'acchito batte la migliore rossa, 1 punto; la giocata
        // nuova comincia chi ha vinto l'accosto, dal pallino
        Assert.Equal(new[] { 1, 0 }, s.Scores);
        Assert.Contains(s.History, h => h.Contains("accosto Boccette Chiaro con 1 boccetta"));
        Assert.Equal((0, Pal), (s.CurrentPlayer, s.ShooterBall));
        Assert.Equal(GamePhase.PlacingBall, s.Phase);
    }

    [Theory]
    // la propria boccetta in buca (angolo basso, senza sponde)
    [InlineData(-1.38, 0.67, -1.452, 0.742, 0.5, 0, 0)]
    // la boccetta lanciata a volo esce dal biliardo
    [InlineData(-0.9, 0.3, 0, 0.3, 5.0, 0.8, 0.1)]
    public void PropriaInBucaOFuoriDalBiliardo_DueAllAvversario(double x, double z, double tx, double tz,
        double v, double elevation, double height)
    {
        var s = InGioco();
        Tira(s, x, z, tx, tz, v, elevation, height);
        Assert.False(s.Sim.Balls[1].OnTable);
        Assert.Equal(new[] { 0, 2 }, s.Scores);
        Assert.Equal(2, s.LastResult!.PointsToOpponent);
    }

    [Fact]
    public void TiroIrregolare_RimetteIlTavoloEAnnullaLaBoccetta()
    {
        var s = InGioco();
        Assert.True(s.PlaceShooter(-0.9, 0.3));
        var prima = s.Sim.Balls.Select(b => (b.Position, b.OnTable)).ToArray();
        // sponda lunga nel quadrato inferiore, poi di rimbalzo sulla rossa rimasta sotto
        Tira(s, -0.9, 0.3, -0.7, 0.68, 1.0);
        Assert.True(s.LastResult!.Foul);
        Assert.Contains(s.LastResult.Notes, n => n.Contains("TIRO IRREGOLARE"));
        for (int i = 0; i < prima.Length; i++)
            if (i != 1 && i != s.ShooterBall) Assert.Equal(prima[i], (s.Sim.Balls[i].Position, s.Sim.Balls[i].OnTable));
        Assert.False(s.Sim.Balls[1].OnTable);
        Assert.All(s.Sim.Pins, p => Assert.True(p.OnTable));
        Assert.Equal(new[] { 0, 0 }, s.Scores);
    }

    [Fact]
    public void MessaInGiocoFallita_PallinoInPenitenzaAltaESubitoGioco()
    {
        var s = Nuova();
        Tira(s, -0.9, 0, 0, 0, 0.3);
        Assert.True(s.LastResult!.Foul);
        var p = s.Sim.Balls[Pal].Position;
        Assert.Equal(s.Sim.Table.HalfLength - 0.1, p.X, 6);
        Assert.Equal(0, p.Z, 6);
        // niente acchito: lo stesso giocatore accosta o boccia
        Assert.False(s.IsAcchito);
        Assert.Equal((0, 0), (s.CurrentPlayer, s.ShooterBall));
    }

    [Fact]
    public void AccostoAllaSponda_DecideChiComincia()
    {
        var s = Nuova();
        var lag = new LagSession(s, 1);
        // una bilia a testa dalla riga di partenza, il pallino sul punto di penitenza basso
        Assert.Equal((0, 4), (lag.ShooterBall, lag.OpponentBall));
        Assert.True(s.Sim.Balls[Pal].OnTable);
        Assert.Equal(lag.StartX, s.Sim.Balls[Pal].Position.X, 6);
        lag.Shoot(new CueShot(0, 0, 0, 0.3, 1.7));
        lag.Shoot(new CueShot(0, 0, 0, 0.3, 1.45));
        lag.FinishShotImmediately();
        Assert.True(lag.Finished);
        Assert.Equal(1, lag.LagWinner);
        // la partita comincia chi ha vinto l'accosto, dal pallino
        lag.Inner.NewGame(lag.LagWinner!.Value);
        Assert.Equal((1, Pal), (s.CurrentPlayer, s.ShooterBall));
        Assert.Equal(new[] { Pal }, Enumerable.Range(0, 9).Where(i => s.Sim.Balls[i].OnTable));
    }

    [Fact]
    public void Computer_PianificaLaMessaInGiocoEGioca()
    {
        var s = Nuova();
        var plan = s.ComputerPlan(s.Sim.Clone(), AiLevel.Principiante, 7)(CancellationToken.None);
        Assert.True(plan.Simulations > 0);
        Assert.True(s.PlaceShooter(plan.PlaceAt!.Value.X, plan.PlaceAt.Value.Y));
        s.ConfirmPlacement();
        s.Shoot(plan.Shot);
        s.FinishShotImmediately();
        // il piano senza errore mette il pallino in gioco; il tiro giocato, con l'errore del
        // livello, passa comunque la mano alla prima boccetta dello stesso giocatore
        Assert.True(plan.Value > -20);
        Assert.NotNull(s.LastResult);
        Assert.Equal((0, 0), (s.CurrentPlayer, s.ShooterBall));
        Assert.True(s.Sim.Balls[Pal].Position.X > 0);
    }

    [Theory]
    // la bianca più vicina: 11 punti, partita finita
    [InlineData(-0.3, 0)]
    // bianca e rossa alla stessa distanza: accosto pari, nessun punto, la giocata dopo all'altro
    [InlineData(-0.1, null)]
    public void UltimaBoccetta_AccostoFinoAlTraguardo(double zRossa, int? vincitore)
    {
        var s = Stato(2, 1, [0, 1, 2, 3, 4, 5, 6], (Pal, 0.8, 0), (0, 0.8, 0.1), (4, 0.8, zRossa));
        s.Scores[0] = 10;
        Tira(s, -0.9, -0.3, 0, -0.3, 0.3);
        Assert.Equal(vincitore, s.Winner);
        if (vincitore is null)
        {
            Assert.Equal(new[] { 10, 0 }, s.Scores);
            Assert.Equal((1, Pal), (s.CurrentPlayer, s.ShooterBall));
            return;
        }
        Assert.Equal(new[] { s.TargetScore, 0 }, s.Scores);
        Assert.Equal(GamePhase.GameOver, s.Phase);
        s.Shoot(new CueShot(0, 0, 0, 0.3, 1));
        Assert.Equal(GamePhase.GameOver, s.Phase);
        s.NewGame();
        Assert.Equal((GamePhase.PlacingBall, null, 0), (s.Phase, s.Winner, s.Scores.Sum()));
    }

    [Fact]
    public void Salvataggio_ConIlTiroInCorsoEIBirilliFuori()
    {
        // il birillo 1 è caduto e la rossa ne copre il posto: resta fuori
        var s = Stato(2, 0, [0, 4], (Pal, 0.8, 0.2), (0, 0.5, 0.4), (4, 0.06, 0));
        var j = JsonNode.Parse(s.SaveState())!;
        j["PinsOnTable"]![1] = false;
        s.LoadState(j.ToJsonString());
        Assert.True(s.PlaceShooter(-0.9, -0.3));
        s.ConfirmPlacement();
        s.Shoot(new CueShot(0, 0, 0, 0.3, 0.3));
        string json = s.SaveState();   // porta a termine il tiro
        Assert.NotEqual(GamePhase.Rolling, s.Phase);

        var t = Nuova();
        t.LoadState(json);
        Assert.Equal(s.Scores, t.Scores);
        Assert.Equal(s.History, t.History);
        Assert.Equal((s.CurrentPlayer, s.ShooterBall, s.IsAcchito), (t.CurrentPlayer, t.ShooterBall, t.IsAcchito));
        Assert.Equal(s.Sim.Balls.Select(b => (b.Position, b.OnTable)), t.Sim.Balls.Select(b => (b.Position, b.OnTable)));
        Assert.Equal(new[] { true, false, true, true, true }, t.Sim.Pins.Select(p => p.OnTable));
        Assert.Throws<InvalidDataException>(() => t.LoadState("null"));
    }

    [Theory]
    [InlineData(-0.9, 0.3, true)]
    [InlineData(-0.22, 0, false)]    // oltre la riga di rilascio
    [InlineData(-1.40, 0, false)]    // contro la sponda corta
    [InlineData(-0.9, 0.69, false)]  // contro la sponda lunga
    [InlineData(-0.5, 0.33, false)]  // sopra la rossa rimasta sotto la mezzeria
    public void PosizioneDiRilascio(double x, double z, bool ok)
    {
        var s = InGioco();
        Assert.Equal(ok, s.CanPlaceShooter(x, z));
        Assert.Equal(ok, s.PlaceShooter(x, z));
    }

    // ---- l'arbitro sugli eventi: sponda (lato 0 corta alta, 2/3 lunghe), urto, birillo toccato,
    // ---- birillo abbattuto (da chi), buca, fuori
    static SimEvent R(double t, int ball, int side, double x) => new(t, SimEventType.BallCushion, ball, side, -1, 1, x);
    static SimEvent B(double t, int a, int b) => new(t, SimEventType.BallBall, a, b, -1, 1);
    static SimEvent P(double t, int ball, int pin) => new(t, SimEventType.BallPin, ball, pin, -1, 1);
    static SimEvent D(double t, int pin, int by) => new(t, SimEventType.PinDown, pin, -1, by);
    static SimEvent K(double t, int ball, int hole) => new(t, SimEventType.BallPocket, ball, hole);
    static SimEvent O(double t, int ball) => new(t, SimEventType.BallOffTable, ball);

    static SimEvent[] Eventi(string caso) => caso switch
    {
        "pallino in gioco" or "pallino sulla mezzeria" => [],
        "pallino sui birilli" => [D(.3, 1, Pal)],
        "acchito diretto" => [B(.2, 0, Pal)],
        "acchito di sponda" => [R(.1, 0, 0, 1.4), B(.2, 0, Pal)],
        "acchito sui birilli" => [R(.05, 0, 0, 1.4), P(.1, 0, 0), D(.11, 0, 0)],
        "acchito in buca alta" => [B(.2, 0, Pal), K(.5, 0, 3)],
        "rosso da solo, pallino di sponda" => [R(.1, 1, 0, 1.4), B(.2, 1, Pal), R(.3, Pal, 2, 1.0), P(.4, Pal, 0), D(.41, 0, Pal)],
        "rossa di sponda sui birilli" => [B(.1, 1, 4), R(.2, 4, 0, 1.4), P(.3, 4, 0), D(.31, 0, 4), D(.32, 1, 4)],
        "rossa di carambola" => [B(.1, 1, Pal), B(.2, 1, 4), P(.3, 4, 1), D(.31, 1, 4)],
        "rossa di friso" => [B(.1, 1, 4), P(.2, 4, 1), D(.21, 1, 4)],
        "bianca di sponda sui birilli" => [B(.1, 1, 0), R(.2, 0, 0, 1.4), P(.3, 0, 1), D(.31, 1, 0)],
        "rossa in buca" => [B(.1, 1, 4), K(.5, 4, 0)],
        "rossa e battente in buca" => [B(.1, 1, 4), K(.4, 4, 0), K(.5, 1, 1)],
        "rossa fuori" => [B(.1, 1, 4), O(.5, 4)],
        "pallino in buca" => [B(.1, 1, Pal), K(.5, Pal, 2)],
        "sponda lunga in basso, poi la rossa sui birilli" => [R(.1, 1, 2, -0.5), B(.3, 1, 4), P(.4, 4, 1), D(.41, 1, 4)],
        "bocciata sotto la mezzeria" => [B(.1, 1, 5)],
        "battente sui birilli" => [P(.1, 1, 0), D(.11, 0, 1)],
        "pallino basso, accosto diretto" => [],
        "pallino basso, sponda alta" => [R(.3, 1, 0, 1.4)],
        _ => throw new ArgumentException(caso)
    };

    [Theory]
    // messa in gioco: il pallino deve passare tutto la mezzeria senza abbattere birilli
    [InlineData("pallino in gioco", 0, 0.5, 0, 0, false)]
    [InlineData("pallino sulla mezzeria", 0, 0.01, 0, 0, true)]
    [InlineData("pallino sui birilli", 0, 0.5, 0, 0, true)]
    // acchito: pallino colpito direttamente, altrimenti boccetta annullata e punti semplici
    // all'avversario; in buca alta dalla sua parte 2 all'avversario
    [InlineData("acchito diretto", 1, 0.8, 0, 0, false)]
    [InlineData("acchito di sponda", 1, 0.8, 0, 0, true)]
    [InlineData("acchito sui birilli", 1, 0.8, 0, 5, true)]
    [InlineData("acchito in buca alta", 1, 0.8, 0, 2, false)]
    // gioco: birilli (rosso da solo 5, rosso 4, laterali 2, +1 di sponda della battente)
    [InlineData("rosso da solo, pallino di sponda", 2, 0.8, 6, 0, false)]
    [InlineData("rossa di sponda sui birilli", 2, 0.8, 6, 0, false)]
    [InlineData("rossa di carambola", 2, 0.8, 2, 0, false)]
    [InlineData("rossa di friso", 2, 0.8, 0, 2, false)]
    [InlineData("bianca di sponda sui birilli", 2, 0.8, 0, 2, false)]
    // buche e uscite
    [InlineData("rossa in buca", 2, 0.8, 2, 0, false)]
    [InlineData("rossa e battente in buca", 2, 0.8, 0, 4, false)]
    [InlineData("rossa fuori", 2, 0.8, 0, 2, false)]
    [InlineData("pallino in buca", 2, 0.8, 0, 0, false)]
    // tiri irregolari: i punti del tiro all'avversario; la battente sui birilli non ne dà
    [InlineData("sponda lunga in basso, poi la rossa sui birilli", 2, 0.8, 0, 3, true)]
    [InlineData("bocciata sotto la mezzeria", 2, 0.8, 0, 0, true)]
    [InlineData("battente sui birilli", 2, 0.8, 0, 0, true)]
    [InlineData("pallino basso, accosto diretto", 2, -0.5, 0, 0, true)]
    [InlineData("pallino basso, sponda alta", 2, -0.5, 0, 0, false)]
    public void Arbitro(string caso, int stage, double palX, int toShooter, int toOpponent, bool foul)
    {
        var s = stage switch
        {
            0 => Nuova(),
            1 => Stato(1, 0, [], (Pal, palX, 0.2), (0, -0.9, 0.3)),
            _ => InGioco(palX),
        };
        var sim = s.Sim.Clone();
        if (stage == 0) sim.PlaceBall(Pal, palX, 0.2);
        sim.Events.AddRange(Eventi(caso));
        var r = s.EvaluateShot(sim, s.CurrentContext);
        Assert.Equal((toShooter, toOpponent, foul), (r.PointsToShooter, r.PointsToOpponent, r.Foul));
    }
}
