using System.Reflection;
using Solvafen.Core.Games;
using Solvafen.Core.Lingue;

namespace Solvafen.Core.Games;

/// <summary>
/// Moduli di gioco raggiungibili: quelli inseriti in programma e
/// quelli caricati a runtime dai file .dll di una cartella, che vanno
/// a sommarsi alla lista senza dover ricompilare niente. Tutto il
/// programma lavora su IGameModule: chi guida il gioco non sa chi ci
/// sta dietro.
/// </summary>
public static class GameCatalog
{
    /// <summary>
    /// I moduli di gioco da maneggiare sotto forma d'oggetto.
    /// </summary>
    private static readonly List<IGameModule> _modules =
    [
        new Solvafen.SolvafenModule(),
        new Solvafen.ItalianaModule(),
        new Carambola.CarambolaModule()
    ];

    /// <summary>
    /// This is a read-only view of the same list that Register appends to. A caller that keeps this
    /// reference will see modules added later. Enumerating it while LoadExpansions runs would fail
    /// as soon as a module is added.
    /// </summary>
    public static IReadOnlyList<IGameModule> Modules => _modules;

    /// <summary>
    /// I moduli caricati a runtime e il dll da cui ciascuno viene. I moduli
    /// compilati nel programma non hanno file.
    /// </summary>
    private static readonly Dictionary<IGameModule, string> _files = [];

    /// <summary>
    /// This returns null for the modules compiled into the program and for any module that Register
    /// rejected, since only accepted modules loaded from a file get an entry.
    /// </summary>
    public static string? FileOf(IGameModule module) => _files.GetValueOrDefault(module);

    /// <summary>
    /// Entries only ever accumulate and are never cleared, so calling LoadExpansions twice on the
    /// same folder logs every module of the second pass as already present.
    /// </summary>
    public static List<string> LoadLog { get; } = [];

    /// <summary>
    /// Prefisso del nome d'assembly dei moduli scaricati dall'applicazione
    /// stessa, così da tenerli ben distinti.
    /// </summary>
    public const string ExpansionPrefix = "Solvafen.Modulo.";

    /// <summary>Il nome dell'espansione ricavato dal nome dell'assembly
    /// (senza prefisso, in minuscolo), oppure null se non si tratta di
    /// un modulo scaricato.</summary>
    public static string? ExpansionName(IGameModule module)
    {
        // An assembly with no name becomes an empty string, which never starts with the prefix.
        // For "Solvafen.Modulo.Bocce" the result would be "bocce".
        string an = module.GetType().Assembly.GetName().Name ?? "";
        return an.StartsWith(ExpansionPrefix, StringComparison.Ordinal)
            ? an[ExpansionPrefix.Length..].ToLowerInvariant() : null;
    }

    /// <summary>
    /// Aggiunge un modulo al programma. Un modulo il cui id è lo stesso
    /// di uno già presente non si aggiunge.
    /// </summary>
    public static bool Register(IGameModule module)
    {
        // The id comparison is ordinal and case-sensitive, so ids that differ only in case both
        // get registered.
        if (_modules.Any(m => m.Id == module.Id)) return false;
        _modules.Add(module);
        // I testi che il modulo ha portato con sé si registrano subito.
        L.AddSource(module.GetType().Assembly);
        return true;
    }

    /// <summary>
    /// Carica i moduli dai file .dll in cui si trovano classi
    /// che realizzano IGameModule, e li aggiunge alla lista. Dove
    /// una dll non si lascia caricare, il punto in cui si è inceppato
    /// finisce in LoadLog.
    /// </summary>
    public static void LoadExpansions(string directory)
    {
        if (!Directory.Exists(directory)) return;
        // In ordine di nome: a parità di id resta il primo registrato, e
        // così il vincitore non dipende dall'ordine in cui
        // Directory.GetFiles ha restituito i file.
        foreach (string file in Directory.GetFiles(directory, "*.dll")
            .Order(StringComparer.OrdinalIgnoreCase))
        {
            // A single failing dll is logged and skipped, and the rest of the folder still loads.
            // A constructor that throws partway through also drops the modules of the same dll
            // that were not yet created.
            try
            {
                // ToList creates every instance before any Register call, so a dll either
                // contributes all its modules or, if creation throws, none at all.
                foreach (IGameModule module in Assembly.LoadFrom(file)
                    .GetExportedTypes()
                    .Where(t => typeof(IGameModule).IsAssignableFrom(t)
                        && t is { IsAbstract: false, IsInterface: false }
                        && t.GetConstructor(Type.EmptyTypes) != null)
                    .Select(t => (IGameModule)Activator.CreateInstance(t)!)
                    .ToList())
                {
                    bool added = Register(module);
                    // The full path is kept so that FileOf does not depend on the current
                    // directory.
                    if (added) _files[module] = Path.GetFullPath(file);
                    LoadLog.Add(added
                        ? $"{Path.GetFileName(file)}: {module.Name} {module.Version}"
                        : L.T("{0}: {1} già presente, saltato", Path.GetFileName(file), module.Id));
                }
            }
            catch (Exception ex)
            {
                LoadLog.Add(L.T("{0}: non caricato ({1}: {2})",
                    Path.GetFileName(file), ex.GetType().Name, ex.Message));
            }
        }
    }
}
