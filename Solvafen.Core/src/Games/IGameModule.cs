using Solvafen.Core.Geometry;
using Solvafen.Core.Physics;

namespace Solvafen.Core.Games;

/// <summary>
/// Contratto di un gioco nel programma. Chi chiama non conosce il
/// tipo del modulo né la sua sessione: tiene una lista di moduli e,
/// scelto quello in programma, gli chiede di creare la propria
/// sessione, che referenzia solo come IGameSession.
/// </summary>
public interface IGameModule
{
    /// <summary>
    /// Identificativo stabile del gioco.
    /// </summary>
    string Id { get; }

    /// <summary>Nome del gioco per la mostra nell'interfaccia.</summary>
    string Name { get; }

    /// <summary>
    /// Description has no default implementation, so every module must supply one, unlike Rules and
    /// Assets, which default to empty.
    /// </summary>
    string Description { get; }

    /// <summary>
    /// Versione del modulo, presa dall'assembly che lo contiene.
    /// </summary>
    string Version => GetType().Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Regole del gioco per la scheda informativa: coppie (titolo per
    /// il pulsante, testo per la cornice), nell'ordine in cui si mostrano.
    /// </summary>
    IReadOnlyList<(string Title, string Text)> Rules => [];

    /// <summary>
    /// I modelli che il modulo porta con sé: le sue palle, i pioli, il
    /// panno.
    /// </summary>
    IEnumerable<AssetCatalog.AssetDef> Assets => [];

    /// <summary>
    /// Se il modulo si può far giocare davvero: falso per un gioco ancora
    /// da costruire, che resta visibile nel menù ma non si avvia.
    /// </summary>
    bool Available { get; }

    /// <summary>
    /// Crea una sessione su un ambiente e parametri fisici già decisi;
    /// la sessione prepara la simulazione che le serve.
    /// </summary>
    IGameSession CreateSession(TableEnvironment environment, PhysicsParams physics);
}
