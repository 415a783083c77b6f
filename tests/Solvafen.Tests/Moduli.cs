using Solvafen.Core.Games;

namespace Solvafen.Tests;

/// <summary>
/// I moduli come li carica il programma: GameCatalog.LoadExpansions sulla cartella moduli/
/// che la compilazione dei moduli riempie accanto al programma.
/// </summary>
public static class Moduli
{
    private static readonly Lazy<string> _folder = new(() =>
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Solvafen.sln"))) dir = dir.Parent;
        string config = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
        string folder = Path.Combine(dir!.FullName, "Solvafen.App", "bin", config, "net10.0", "moduli");
        GameCatalog.LoadExpansions(folder);
        return folder;
    });

    public static string Folder => _folder.Value;

    /// <summary>Il modulo con l'id dato, dopo aver caricato la cartella.</summary>
    public static IGameModule Get(string id)
    {
        _ = Folder;
        return GameCatalog.Modules.Single(m => m.Id == id);
    }
}
