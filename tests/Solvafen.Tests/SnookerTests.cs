using System.Text.Json.Nodes;
using Solvafen.Core.Games;
using Solvafen.Core.Games.Ai;
using Solvafen.Core.Mathematics;
using Solvafen.Core.Physics;
using Xunit;

namespace Solvafen.Tests;

/// <summary>Lo snooker come lo gioca il programma: modulo caricato dalla cartella moduli/,
/// sessione dal modulo, colpi sulla sua simulazione.</summary>
public class SnookerTests
{
    static IGameSession New() => Moduli.Get("snooker").CreateSession(new TableEnvironment(), new PhysicsParams());

    /// <summary>Un tipo del modulo, che i test raggiungono solo attraverso la sessione.</summary>
    static Type Tipo(string name) => Moduli.Get("snooker").GetType().Assembly.GetType("Solvafen.Modulo.Snooker." + name)!;

    /// <summary>Mette la bilia davanti all'angolo (-x,+z) e la imbuca di un colpo pieno, con la bianca che resta sul tavolo.</summary>
    static void Pot(IGameSession s, int ball, bool finish = true)
    {
        var h = s.Sim.Geometry.Holes[5].Center;
        var u = new Vec3(1, 0, -1) / Math.Sqrt(2);
        Vec3 b = h + u * 0.25, c = h + u * 0.6;
        s.Sim.PlaceBall(ball, b.X, b.Z);
        s.Sim.PlaceBall(0, c.X, c.Z);
        s.Shoot(new CueShot(Math.Atan2(-u.Z, -u.X), 0.05, 0, -0.3, 1.5));
        if (finish) s.FinishShotImmediately();
    }

    /// <summary>Un colpo piano dal centro verso la sponda corta di sinistra, che non tocca niente,
    /// seguito come fa il programma, a passi di tempo.</summary>
    static void Miss(IGameSession s)
    {
        s.Sim.PlaceBall(0, -0.3, 0);
        s.Shoot(new CueShot(Math.PI, 0.05, 0, 0, 0.3));
        while (!s.Update(0.05)) { }
    }

    /// <summary>Porta la sessione, dal suo salvataggio, alla sola nera in sequenza.</summary>
    static void FinalBlack(IGameSession s)
    {
        var n = JsonNode.Parse(s.SaveState())!;
        n["Target"] = 2;
        n["SequenceColour"] = 21;
        for (int b = 1; b < 21; b++) n["Balls"]![b]!["OnTable"] = false;
        s.LoadState(n.ToJsonString());
    }

    [Fact]
    public void UnFrame_DallaDAllaNeraRimessa()
    {
        var s = New();
        dynamic d = s;
        Assert.True(s.IsAcchito && s.BallInHand && s.Phase == GamePhase.PlacingBall);
        Assert.False(s.PlaceShooter(-0.5, 0));
        Assert.True(s.PlaceShooter(-1.2, 0.1));

        // una rossa, poi un colore che torna sul suo punto finché restano rosse
        Pot(s, 1);
        Assert.Equal("AnyColour", d.Target.ToString());
        Pot(s, 19);
        Assert.Equal((6, 0, 0), (s.Scores[0], s.Scores[1], s.CurrentPlayer));
        Assert.True(s.Sim.Balls[19].OnTable);
        Assert.Equal("Red", d.Target.ToString());

        // fallo da 4 che lascia l'avversario snookerato dietro la blu: palla libera
        for (int r = 3; r <= 15; r++) s.Sim.RemoveBall(r);
        s.Sim.PlaceBall(2, 1.0, 0);
        Miss(s);
        Assert.Equal((6, 4, 1), (s.Scores[0], s.Scores[1], s.CurrentPlayer));
        Assert.True(d.FreeBall);
        Pot(s, 17);                     // la verde come palla libera vale una rossa e torna sul punto
        Assert.Equal(5, s.Scores[1]);
        Assert.True(s.Sim.Balls[17].OnTable);

        // finite le rosse, i colori in ordine restano giù
        s.Sim.RemoveBall(2);
        Pot(s, 21);
        Assert.True(s.Sim.Balls[21].OnTable);
        for (int c = 16; c <= 20; c++) Pot(s, c);
        Assert.Equal(32, s.Scores[1]);
        Assert.All(Enumerable.Range(1, 20), b => Assert.False(s.Sim.Balls[b].OnTable));

        // parità sulla nera: la nera torna sul punto e la gioca chi ha aperto, dalla D
        s.Scores[0] = 39;
        Pot(s, 21);
        Assert.True(d.RespottedBlack && s.Sim.Balls[21].OnTable && s.BallInHand);
        Assert.Equal(0, s.CurrentPlayer);
        Pot(s, 21);
        Assert.Equal((GamePhase.GameOver, 0), (s.Phase, s.Winner));
    }

    [Fact]
    public void FarRigiocareAvversario()
    {
        var s = New();
        Miss(s);
        Assert.Equal(1, s.CurrentPlayer);
        var action = Assert.Single(s.SpecialActions);
        action.Run();
        Assert.Equal(0, s.CurrentPlayer);
        Assert.Empty(s.SpecialActions);
    }

    [Fact]
    public void IlComputerGiocaUnColpoValido()
    {
        var s = New();
        for (int b = 2; b <= 21; b++) s.Sim.RemoveBall(b);
        s.Sim.PlaceBall(1, 0.6, 0.4);
        Miss(s);
        var plan = s.ComputerPlan(s.Sim.Clone(), AiLevel.Principiante, 7)(CancellationToken.None);
        if (plan.PlaceAt is { } p) Assert.True(s.PlaceShooter(p.X, p.Y));
        s.ConfirmPlacement();
        s.Shoot(plan.Intended);
        s.FinishShotImmediately();
        Assert.False(s.LastResult!.Foul);
    }

    [Fact]
    public void SalvaERiprendi()
    {
        var s = New();
        Pot(s, 1, finish: false);       // salvato a colpo in corso: il colpo si chiude prima
        string json = s.SaveState();
        var t = New();
        t.LoadState(json);
        Assert.Equal(json, t.SaveState());
        Assert.Equal(1, t.Scores[0]);
        Assert.False(t.Sim.Balls[1].OnTable);
        Pot(t, 19);
        Assert.Equal(6, t.Scores[0]);
    }

    // -- il giudice su eventi costruiti ---------------------------------------

    /// <summary>SnookerRules.Judge su eventi scritti come "c1 p1 o3": c = prima bilia toccata
    /// dalla bianca, p = in buca, o = fuori dal tavolo. Sul tavolo restano i colori e le sole
    /// rosse nominate; quelle andate giù ne escono.</summary>
    static dynamic Judge(int target, int seq, bool free, bool respotted, string events)
    {
        var s = New();
        var list = events.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(e => new SimEvent(0,
            e[0] == 'c' ? SimEventType.BallBall : e[0] == 'p' ? SimEventType.BallPocket : SimEventType.BallOffTable,
            e[0] == 'c' ? 0 : int.Parse(e[1..]), e[0] == 'c' ? int.Parse(e[1..]) : -1)).ToList();
        for (int r = 1; r <= 15; r++)
            if (!list.Any(e => e.A == r || e.B == r)) s.Sim.RemoveBall(r);
        foreach (var e in list.Where(e => e.Type != SimEventType.BallBall)) s.Sim.RemoveBall(e.A);
        var state = Activator.CreateInstance(Tipo("SnookerState"), 0, Enum.ToObject(Tipo("SnookerTarget"), target), seq, free, respotted);
        return Tipo("SnookerRules").GetMethod("Judge")!.Invoke(null, [state, list, s.Sim])!;
    }

    [Theory]
    // rosse on: ogni rossa 1 punto, contata una volta; l'ultima rossa imbucata resta on
    [InlineData(0, 16, false, "c1 p1 p2", false, 2, 0, true, false)]
    [InlineData(0, 16, false, "c1 p1 p1", false, 1, 0, true, false)]
    [InlineData(0, 16, false, "c1", false, 0, 0, false, false)]
    // falli: minimo 4, oppure il valore della bilia del fallo
    [InlineData(0, 16, false, "", true, 0, 4, false, false)]
    [InlineData(0, 16, false, "c20", true, 0, 6, false, false)]
    [InlineData(0, 16, false, "c1 p21", true, 0, 7, false, false)]
    [InlineData(0, 16, false, "c1 p0", true, 0, 4, false, true)]
    [InlineData(0, 16, false, "c1 o3", true, 0, 4, false, false)]
    // un colore qualsiasi: vale quello colpito per primo
    [InlineData(1, 16, false, "c19 p19", false, 5, 0, true, false)]
    [InlineData(1, 16, false, "c1", true, 0, 4, false, false)]
    [InlineData(1, 16, false, "c21 p17", true, 0, 7, false, false)]
    // sequenza: solo il colore di turno
    [InlineData(2, 16, false, "c16 p16", false, 2, 0, true, false)]
    [InlineData(2, 16, false, "c18", true, 0, 4, false, false)]
    [InlineData(2, 19, false, "c20", true, 0, 6, false, false)]
    // palla libera: vale come la bilia on solo se colpita per prima
    [InlineData(0, 16, true, "c19 p19", false, 1, 0, true, false)]
    [InlineData(0, 16, false, "c19 p19", true, 0, 5, false, false)]
    [InlineData(0, 16, true, "c1 p19", true, 0, 5, false, false)]
    public void Giudice(int target, int seq, bool free, string events,
        bool foul, int points, int penalty, bool cont, bool inHand)
    {
        var v = Judge(target, seq, free, false, events);
        Assert.Equal((foul, points, penalty, cont, inHand),
            ((bool)v.Foul, (int)v.Points, (int)v.Penalty, (bool)v.Continue, (bool)v.CueInHand));
    }

    [Theory]
    [InlineData(0, 16, false, "c1 p1 p21", "21")]
    [InlineData(1, 16, false, "c19 p19", "19")]
    [InlineData(2, 16, false, "c16 p16", "")]
    [InlineData(2, 16, false, "c16 p16 p17", "16 17")]
    [InlineData(2, 21, true, "c21 p21 p0", "")]
    public void ColoriDaRimettere(int target, int seq, bool respotted, string events, string respot)
    {
        var v = Judge(target, seq, false, respotted, events);
        Assert.Equal(respot, string.Join(" ", (IEnumerable<int>)v.Respot));
    }

    [Theory]
    [InlineData(0.0, true, false, true)]       // la blu copre tutta la rossa
    [InlineData(0.04, true, false, true)]      // ne copre un bordo solo
    [InlineData(double.NaN, true, false, false)]
    [InlineData(0.0, false, false, false)]     // bianca non sul tavolo
    [InlineData(0.0, true, true, false)]       // un'altra rossa è libera
    public void Snookerato(double blockerZ, bool cueOn, bool secondRed, bool expected)
    {
        var s = New();
        for (int b = 0; b < s.Sim.Balls.Length; b++) s.Sim.RemoveBall(b);
        if (cueOn) s.Sim.PlaceBall(0, -0.5, 0);
        s.Sim.PlaceBall(1, 0.5, 0);
        if (!double.IsNaN(blockerZ)) s.Sim.PlaceBall(19, 0, blockerZ);
        if (secondRed) s.Sim.PlaceBall(2, -0.5, 0.5);
        var snookered = Tipo("SnookerRules").GetMethod("Snookered")!.Invoke(null, [s.Sim, new List<int> { 1, 2 }]);
        Assert.Equal(expected, snookered);
    }

    [Theory]
    [InlineData(1, false, 0, true)]     // la nera chiude il frame e la partita
    [InlineData(2, false, 0, false)]    // serve un altro frame: apre l'altro giocatore
    [InlineData(1, true, 1, true)]      // il fallo sulla nera dà il frame all'avversario
    public void FineFrame(int frames, bool foul, int winner, bool over)
    {
        var s = New();
        s.TargetScore = frames;
        FinalBlack(s);
        if (foul) Miss(s); else Pot(s, 21);
        Assert.Equal(1, ((dynamic)s).Frames[winner]);
        Assert.Equal(over, s.Phase == GamePhase.GameOver);
        if (!over)
        {
            Assert.Equal((1, GamePhase.PlacingBall, 0), (s.CurrentPlayer, s.Phase, s.Scores[0]));
            Assert.All(Enumerable.Range(1, 21), b => Assert.True(s.Sim.Balls[b].OnTable));
        }
    }

    [Theory]
    [InlineData(false, false, 0.0)]     // il suo punto è libero
    [InlineData(true, true, 0.892)]     // punto occupato: il più alto libero, la rosa
    [InlineData(true, false, 0.055)]    // tutti occupati: verso la sponda di fondo
    public void BluRimessa(bool redOnSpot, bool pinkOff, double x)
    {
        var s = New();
        if (redOnSpot) s.Sim.PlaceBall(1, 0, 0);
        if (pinkOff) s.Sim.RemoveBall(20);
        Pot(s, 19);                     // sulle rosse la blu è fallo e torna sul tavolo
        Assert.True(s.LastResult!.Foul);
        Assert.Equal(x, s.Sim.Balls[19].Position.X, 0.006);
        Assert.Equal(0, s.Sim.Balls[19].Position.Z, 0.001);
    }
}
