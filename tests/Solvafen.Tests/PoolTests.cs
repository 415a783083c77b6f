using System.Reflection;
using System.Text.Json.Nodes;
using Solvafen.Core.Games;
using Solvafen.Core.Games.Ai;
using Solvafen.Core.Mathematics;
using Solvafen.Core.Physics;
using Xunit;

namespace Solvafen.Tests;

/// <summary>
/// Il modulo del pool (8-ball, 9-ball, 10-ball) come lo carica il programma: moduli/ → GameCatalog →
/// modulo → CreateSession → sessione. Gli arbitri si chiamano per riflessione sugli eventi preparati.
/// </summary>
public class PoolTests
{
    static IGameSession New(string id) => Moduli.Get(id).CreateSession(new TableEnvironment(), new PhysicsParams());

    /// <summary>Lascia sul tavolo solo la bianca e le palle date.</summary>
    static void Keep(IGameSession s, params int[] balls)
    {
        for (int b = 1; b < s.Sim.Balls.Length; b++) if (!balls.Contains(b)) s.Sim.RemoveBall(b);
    }

    /// <summary>La palla davanti alla buca d'angolo di testa (lato -1 o +1), la bianca dietro: tiro dritto.</summary>
    static void Pot(IGameSession s, int ball, int side = -1, double tip = 0)
    {
        var hole = s.Sim.Geometry.Holes.First(h => h.Corner && h.Center.X < 0 && Math.Sign(h.Center.Z) == side);
        var dir = new Vec3(-1, 0, side).Normalized();
        var at = hole.Center - dir * 0.25;
        var cue = at - dir * 0.2;
        s.Sim.PlaceBall(ball, at.X, at.Z);
        s.Sim.PlaceBall(0, cue.X, cue.Z);
        Shoot(s, new CueShot(Math.Atan2(dir.Z, dir.X), 0.05, 0, tip, tip == 0 ? 1.2 : 2.5));
    }

    /// <summary>Un tiro piano che non tocca nessuna palla.</summary>
    static void Miss(IGameSession s)
    {
        s.Sim.PlaceBall(0, -0.8, 0);
        Shoot(s, new CueShot(Math.PI / 2, 0.05, 0, 0, 0.3));
    }

    static void Shoot(IGameSession s, CueShot shot)
    {
        s.Shoot(shot);
        s.FinishShotImmediately();
    }

    // ---------------- i lavori, come li fa il programma ----------------

    [Fact]
    public void OttoPalle_AperturaGruppiFalloNeraEGaraAiRack()
    {
        var env = new TableEnvironment(); var phys = new PhysicsParams();
        var s = Moduli.Get("pool").CreateSession(env, phys);
        Assert.Same(env, s.Sim.Environment);
        Assert.Same(phys, s.Sim.Params);
        s.TargetScore = 2;
        dynamic d = s;

        // apertura imbucando: chi apre continua, il tavolo resta aperto
        Keep(s, 3, 1, 9, 8);
        Pot(s, 3);
        Assert.False(s.IsAcchito);
        Assert.Equal(0, s.CurrentPlayer);
        Assert.Equal(new[] { 0, 0 }, (int[])d.Groups);

        // la prima imbucata in regola assegna i gruppi
        Pot(s, 1);
        Assert.Equal(new[] { 1, 2 }, (int[])d.Groups);
        Assert.Equal(0, s.CurrentPlayer);

        // fallo: palla in mano all'avversario, su tutto il tavolo
        Miss(s);
        Assert.True(s.LastResult!.Foul && s.LastResult.BallInHand);
        Assert.Equal((1, true, GamePhase.PlacingBall), (s.CurrentPlayer, s.BallInHand, s.Phase));
        Assert.True(s.PlaceShooter(0.2, 0.3));

        // finite le rigate, la nera in regola vince il rack; il prossimo lo apre l'altro
        s.Sim.RemoveBall(9);
        Pot(s, 8);
        Assert.Equal(1, s.LastResult!.PointsToShooter);
        Assert.Equal(new[] { 0, 1 }, s.Scores);
        Assert.Null(s.Winner);
        Assert.True(s.IsAcchito);
        Assert.Equal(1, s.CurrentPlayer);
        Assert.Equal(16, s.Sim.Balls.Count(b => b.OnTable));

        // la nera in apertura torna sul punto di piede; poi, da sola sul tavolo, chiude la gara
        Keep(s, 8);
        Pot(s, 8);
        Assert.True(s.Sim.Balls[8].OnTable);
        Assert.Equal((1, 0), (s.CurrentPlayer, s.Scores[0]));
        Pot(s, 8);
        Assert.Equal(new[] { 0, 2 }, s.Scores);
        Assert.Equal((1, GamePhase.GameOver), (s.Winner, s.Phase));
    }

    [Fact]
    public void NovePalle_NoveInAperturaPushOutPiuBassaETreFalli()
    {
        var s = New("pool9");
        s.TargetScore = 2;

        // la 9 in apertura vince il rack
        Keep(s, 9);
        Pot(s, 9);
        Assert.Equal(new[] { 1, 0 }, s.Scores);
        Assert.Equal((true, 1), (s.IsAcchito, s.CurrentPlayer));

        // dopo un'apertura valida si può dichiarare il push-out; l'avversario può ripassare il tiro
        Keep(s, 1, 2, 9);
        Pot(s, 1);
        Assert.Equal(1, s.CurrentPlayer);
        s.SpecialActions.Single().Run();
        Miss(s);
        Assert.False(s.LastResult!.Foul);
        Assert.Equal(0, s.CurrentPlayer);
        s.SpecialActions.Single().Run();
        Assert.Equal(1, s.CurrentPlayer);
        Assert.Empty(s.SpecialActions);

        // la prima palla colpita dev'essere la più bassa: la 9 imbucata col fallo torna sul tavolo
        Pot(s, 9);
        Assert.True(s.LastResult!.Foul);
        Assert.True(s.Sim.Balls[9].OnTable);
        Assert.Equal((0, true), (s.CurrentPlayer, s.BallInHand));

        // il terzo fallo di fila perde il rack (il secondo no): qui è il giocatore 1 a farne tre
        Miss(s); Miss(s); Miss(s);
        Assert.Null(s.Winner);
        Miss(s);
        Assert.Equal(new[] { 2, 0 }, s.Scores);
        Assert.Equal((0, GamePhase.GameOver), (s.Winner, s.Phase));
    }

    [Fact]
    public void DieciPalle_LaDieciInAperturaTornaSulPuntoDiPiede()
    {
        var s = New("pool10");
        Keep(s, 10);
        Pot(s, 10);
        Assert.Equal(new[] { 0, 0 }, s.Scores);
        Assert.False(s.LastResult!.Foul);
        Assert.True(s.LastResult.ShooterContinues);
        Assert.True(s.Sim.Balls[10].OnTable);
        Assert.Equal(s.Sim.Table.HalfLength / 2, s.Sim.Balls[10].Position.X, 3);
    }

    [Fact]
    public void IlComputerTiraInRegola()
    {
        // passo d'integrazione più lungo: il pianificatore simula un centinaio di tiri
        var s = Moduli.Get("pool").CreateSession(new TableEnvironment(), new PhysicsParams { TimeStep = 0.0005 });
        Keep(s, 3, 1, 8);
        Pot(s, 3);
        var plan = s.ComputerPlan(s.Sim.Clone(), AiLevel.Super, 7)(CancellationToken.None);
        Shoot(s, plan.Shot);
        Assert.False(s.LastResult!.Foul, string.Join("; ", s.LastResult.Notes));
    }

    [Fact]
    public void UnRackSalvatoERipristinato()
    {
        var s = New("pool");
        Keep(s, 3, 1, 9, 8);
        Pot(s, 3);
        Pot(s, 1);
        Miss(s);
        string json = s.SaveState();

        var r = New("pool");
        r.LoadState(json);
        Assert.Equal(json, r.SaveState());
        Assert.Equal(new[] { 1, 2 }, (int[])((dynamic)r).Groups);
        Assert.False(r.Sim.Balls[3].OnTable);
    }

    // ---------------- gli arbitri ----------------

    static readonly Assembly PoolDll = Moduli.Get("pool").GetType().Assembly;

    /// <summary>Eventi in breve: h3 la bianca colpisce la 3, r3 la 3 in sponda, p3 la 3 in buca, o3 la 3 fuori.</summary>
    static SimEvent[] Ev(string code) => code.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select((c, i) =>
    {
        int n = int.Parse(c[1..]);
        return c[0] switch
        {
            'h' => new SimEvent(i, SimEventType.BallBall, 0, n),
            'r' => new SimEvent(i, SimEventType.BallCushion, n, 0),
            'p' => new SimEvent(i, SimEventType.BallPocket, n, 0),
            _ => new SimEvent(i, SimEventType.BallOffTable, n),
        };
    }).ToArray();

    static dynamic Judge(string rules, string state, object[] args, Simulation sim, string events) =>
        PoolDll.GetType("Solvafen.Modulo.Pool." + rules)!.GetMethod("Judge")!.Invoke(null,
            [Activator.CreateInstance(PoolDll.GetType("Solvafen.Modulo.Pool." + state)!, args), Ev(events), sim])!;

    /// <summary>Il verdetto in sigle: F fallo, C continua, W vince / L perde il rack, G gruppo assegnato,
    /// R si riapre, E nera in apertura, S palla da rimettere.</summary>
    static string Sigle(dynamic v)
    {
        object winner = v.RackWinner, respot = v.Respot;
        int group = v.AssignedGroup;
        return string.Join(" ", new[]
        {
            (bool)v.Foul ? "F" : "", (bool)v.Continue ? "C" : "",
            winner is int w ? (w == 0 ? "W" : "L") : "", group != 0 ? "G" + group : "",
            (bool)v.Rebreak ? "R" : "", (bool)v.EightOnBreak ? "E" : "", respot is int r ? "S" + r : "",
        }.Where(x => x != ""));
    }

    static Simulation Table(string id, string keep)
    {
        var s = New(id);
        if (keep != "") Keep(s, keep.Split(' ').Select(int.Parse).ToArray());
        return s.Sim;
    }

    [Theory]
    // tavolo aperto e gruppi
    [InlineData(0, "", "h1 r1", "")]
    [InlineData(0, "", "h8 r8", "F")]
    [InlineData(0, "", "h10 p10 p2", "C G2")]
    [InlineData(0, "", "h2 p2 p0", "F")]
    [InlineData(0, "", "h3 p3 p8", "L")]
    // falli con i gruppi assegnati
    [InlineData(1, "", "", "F")]
    [InlineData(1, "", "h9 r9", "F")]
    [InlineData(1, "", "h1", "F")]
    [InlineData(1, "", "h1 r1 p0", "F")]
    [InlineData(1, "", "h1 r1 o2", "F")]
    [InlineData(1, "", "h1 p9", "")]
    [InlineData(1, "", "h1 p9 p2", "C")]
    // la nera
    [InlineData(1, "", "h1 p8", "L")]
    [InlineData(1, "7 8 9", "h7 p7 p8", "L")]
    [InlineData(1, "8 9", "h9 r9", "F")]
    [InlineData(1, "8 9", "h8 r8", "")]
    [InlineData(1, "8 9", "h8 p8", "W")]
    [InlineData(1, "8 9", "h8 p8 p0", "F L")]
    [InlineData(1, "8 9", "h8 o8", "F L")]
    public void OttoPalle_Arbitro(int group, string keep, string events, string expected)
    {
        var v = Judge("PoolRules", "PoolState", [new[] { group, group == 0 ? 0 : 3 - group }, false, 0], Table("pool", keep), events);
        Assert.Equal(expected, Sigle(v));
    }

    [Theory]
    [InlineData("h1 r2 r3 r4", "F R")]
    [InlineData("h1 r2 r2 r2 r2", "F R")]
    [InlineData("", "F R")]
    [InlineData("h1 r2 r3 r4 r5", "")]
    [InlineData("h1 p2", "C")]
    [InlineData("h1 p8", "C E")]
    [InlineData("h1 p2 p0", "F")]
    [InlineData("h1 p8 p0", "F E")]
    public void OttoPalle_Apertura(string events, string expected)
    {
        var v = Judge("PoolRules", "PoolState", [new[] { 0, 0 }, true, 0], Table("pool", ""), events);
        Assert.Equal(expected, Sigle(v));
    }

    [Theory]
    // la più bassa per prima, anche se è andata in buca in questo tiro
    [InlineData(9, false, false, "2 5 9", "h5 r5", "F")]
    [InlineData(9, false, false, "2 5 9", "h2 r2", "")]
    [InlineData(9, false, false, "2 5 9", "h2", "F")]
    [InlineData(9, false, false, "5 9", "h2 p2", "C")]
    [InlineData(9, false, false, "2 5 9", "h2 p5", "C")]
    // la palla decisiva: in regola vince, altrimenti torna sul punto di piede
    [InlineData(9, false, false, "2 5 9", "h2 p9", "W")]
    [InlineData(9, false, false, "2 5 9", "h2 p9 p0", "F S9")]
    [InlineData(9, false, false, "2 5 9", "h5 p9", "F S9")]
    [InlineData(9, false, false, "2 5 9", "h2 o9", "F S9")]
    // push-out: nessun obbligo tranne la bianca e le palle fuori; non si continua e la 9 non vince
    [InlineData(9, false, true, "2 5 9", "", "")]
    [InlineData(9, false, true, "2 5 9", "h5 p5", "")]
    [InlineData(9, false, true, "2 5 9", "h2 p9", "S9")]
    [InlineData(9, false, true, "2 5 9", "h5 p0", "F")]
    // apertura
    [InlineData(9, true, false, "", "h1 p9", "W")]
    [InlineData(10, true, false, "", "h1 p10", "C S10")]
    [InlineData(9, true, false, "", "h2 p9", "F S9")]
    [InlineData(9, true, false, "", "h1 r2 r3 r4", "F")]
    [InlineData(9, true, false, "", "h1 r2 r3 r4 r5", "")]
    public void Rotazione_Arbitro(int money, bool brk, bool push, string keep, string events, string expected)
    {
        var v = Judge("RotationRules", "RotationState", [0, brk, money, money == 9, push], Table("pool" + money, keep), events);
        Assert.Equal(expected, Sigle(v));
    }

    // ---------------- rami della sessione ----------------

    [Fact]
    public void OttoPalle_FalloInAperturaEdAperturaNonValida()
    {
        // bianca in buca in apertura: palla in mano all'avversario, ma solo dietro la linea di testa
        var s = New("pool");
        Keep(s, 3, 8);
        Pot(s, 3, tip: 0.5);
        Assert.True(s.LastResult!.Foul);

        Assert.Equal((1, true), (s.CurrentPlayer, s.BallInHand));
        Assert.False(s.CanPlaceShooter(0.3, -0.3));
        Assert.True(s.CanPlaceShooter(-0.8, -0.3));

        // apertura senza palle in buca né in sponda: si rifà il triangolo e apre l'avversario
        var r = New("pool");
        Miss(r);
        Assert.Equal((1, true, 0), (r.CurrentPlayer, r.IsAcchito, r.Scores.Sum()));
        Assert.Equal(16, r.Sim.Balls.Count(b => b.OnTable));
    }
}
