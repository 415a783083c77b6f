/*
 * Defines two stick-billiards game modules: a 9-pin castello game and a 5-pin Italiana game. Each
 * builds a session by placing its pin layout at the shared castello pitch and wrapping a
 * Simulation around the given physics and table environment. Both return a SolvafenSession. Only
 * Italiana overrides the variant and target score. Each module also exposes its rules as
 * translated (title, text) pairs, and the foul entry is shared between the two.
 */
using Solvafen.Core.Lingue;
using Solvafen.Core.Physics;
using Solvafen.Core.Specs;

namespace Solvafen.Core.Games.Solvafen;

/// <summary>Solvafen: castello di 9 birilli, regole FIBiS.</summary>
public sealed class SolvafenModule : IGameModule
{
    /// <summary>
    /// Fixed key that stays the same in every language, unlike the translated Name.
    /// </summary>
    public string Id => "solvafen";
    public string Name => L.T("Solvafen (9 birilli)");
    public string Description => L.T("Stecca, FIBiS: castello a croce di 9 birilli, tiro di sponda doppio, alternanza dei tiri.");
    public bool Available => true;

    public IGameSession CreateSession(TableEnvironment environment, PhysicsParams physics)
    {
        var pins = Spots.Castello(Spots.CastelloPitch);
        // The null arguments leave those Simulation inputs unset; only physics, environment and
        // pins are supplied.
        var sim = new Simulation(null, null, null, physics, environment, pins, null);
        return new SolvafenSession(sim, this);
    }

    /// <summary>
    /// A new array is built on each read, so the L.T translations follow the current language.
    /// </summary>
    public IReadOnlyList<(string, string)> Rules => new (string, string)[]
    {
        (L.T("Punti (FIBiS)"), L.T("Birillo esterno 2 - interno 8 - rosso con altri 10 - rosso da solo 30 - pallino 6. ")
            + L.T("Se la tua bilia tocca una sponda prima dell'avversaria, birilli e pallino valgono doppio.")),
        FibisFouls,
    };

    /// <summary>
    /// Internal so ItalianaModule can reuse the same foul text instead of duplicating it.
    /// </summary>
    internal static (string, string) FibisFouls => (L.T("Falli: 2 punti + bilia libera all'avversario"),
            L.T("Non colpire l'avversaria - colpire prima il pallino (4) - abbattere birilli prima dell'avversaria - ")
            + L.T("far uscire una bilia - saltare il castello - con bilia libera toccare una sponda nella propria metà. ")
            + L.T("Se la tua bilia abbatte birilli DOPO l'avversaria i punti vanno all'avversario, senza fallo."));
}

/// <summary>Italiana: 5 birilli, laterali 2, rosso 4, pallino 3/4.</summary>
public sealed class ItalianaModule : IGameModule
{
    public string Id => "italiana";
    public string Name => L.T("Italiana (5 birilli)");
    public string Description => L.T("Stecca, FIBiS: 5 birilli a croce, laterali 2, rosso 4 (10 da solo), pallino 3 o 4, alternanza dei tiri.");
    public bool Available => true;

    public IGameSession CreateSession(TableEnvironment environment, PhysicsParams physics)
    {
        var pins = Spots.Cinque(Spots.CastelloPitch);
        var sim = new Simulation(null, null, null, physics, environment, pins, null);
        // The initializer switches the shared session type to Italiana scoring, so SolvafenRules
        // pays white pins 2 and red 4 or 10.
        return new SolvafenSession(sim, this) { Variant = Variant.Italiana, TargetScore = 60 };
    }

    public IReadOnlyList<(string, string)> Rules => new (string, string)[]
    {
        (L.T("Punti (FIBiS, 5 birilli)"), L.T("Birillo bianco 2 - rosso con altri 4 - rosso da solo 10. Pallino: 3 se lo tocca la bilia avversaria, ")
            + L.T("4 se lo tocca la tua dopo l'avversaria. Le sponde non raddoppiano.")),
        SolvafenModule.FibisFouls,
    };
}
