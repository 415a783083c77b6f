/*
 * Registers carambola as an always-available game module with localized name, description and two
 * rule entries, and creates each session by wrapping a new Simulation in a CarambolaSession that
 * also receives this module.
 */
using Solvafen.Core.Lingue;
using Solvafen.Core.Physics;

namespace Solvafen.Core.Games.Carambola;

/// <summary>
/// Biliardo internazionale (carambola senza birilli).
/// Varianti a tre sponde, a una sponda e libera.
/// </summary>
public sealed class CarambolaModule : IGameModule
{
    public string Id => "carambola";
    public string Name => L.T("Carambola");

    public string Description =>
        L.T("Biliardo internazionale senza birilli: tre sponde, una sponda o libera (regole UMB).");

    public bool Available => true;

    public IGameSession CreateSession(TableEnvironment environment, PhysicsParams physics)
    {
        // Only physics and environment are supplied; every other argument is null or an empty
        // collection.
        var sim = new Simulation(null, null, null, physics, environment, [], null);
        return new CarambolaSession(sim, this);
    }

    /// <summary>
    /// Being expression-bodied, this list is rebuilt and re-localized on every access.
    /// </summary>
    public IReadOnlyList<(string Title, string Text)> Rules =>
    [
        (L.T("Punti (UMB)"),
            L.T("Punto quando la tua bilia tocca le altre due. Tre sponde: prima di toccare la seconda bilia deve aver toccato ") + L.T("almeno 3 sponde; una sponda: almeno 1; libera: nessun obbligo. Dopo un punto si continua a tirare.")),
        (L.T("Falli: si perde il turno"),
            L.T("Steccata - far uscire una bilia - all'acchito non colpire per prima la rossa.")),
    ];
}
