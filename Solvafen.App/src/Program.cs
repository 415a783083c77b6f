using Solvafen.App.Audio;
using Solvafen.App.Rendering;
using Solvafen.Core.Games;

namespace Solvafen.App;

/// <summary>
/// Avvio: lingua, moduli dalla cartella moduli accanto al programma, poi la finestra del gioco.
/// Con un'opzione fa solo un collaudo e ne restituisce il codice:
/// --verifica-shader, --verifica-audio, --tabellone &lt;file.png&gt;.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        // Prima della finestra: il titolo passa da L.T e i testi del programma si registrano qui.
        GameApp.LoadLanguage();
        GameCatalog.LoadExpansions(Path.Combine(AppContext.BaseDirectory, "moduli"));
        foreach (string line in GameCatalog.LoadLog)
            Console.WriteLine(line);

        switch (args.FirstOrDefault())
        {
            case "--verifica-shader":
                return ShaderCheck.Run();
            case "--verifica-audio":
                return AudioCheck.Run();
            case "--tabellone" when args.Length > 1:
#pragma warning disable CA1416 // System.Drawing su Linux passa da libgdiplus (EnableUnixSupport)
                ScoreboardPreview.Save(args[1]);
#pragma warning restore CA1416
                Console.WriteLine(args[1]);
                return 0;
        }

        using var app = new GameApp();
        app.Run();
        return 0;
    }
}
