using Solvafen.App;
using Solvafen.Core.Games;
using Solvafen.Core.Lingue;
using Xunit;

namespace Solvafen.Tests;

/// <summary>I test che cambiano la lingua di L girano da soli: gli altri leggono i testi in italiano.</summary>
[CollectionDefinition("Lingua", DisableParallelization = true)]
public class LinguaCollection;

[Collection("Lingua")]
public class LingueTests
{
    /// <summary>
    /// Le fonti come le registra il programma (LoadLanguage, poi i moduli caricati dalla cartella):
    /// scelto l'inglese, un testo del programma, le regole di un modulo e il nome di un gioco del Core
    /// vengono dalle loro tabelle.
    /// </summary>
    [Fact]
    public void InIngleseProgrammaModuloECoreParlanoInglese()
    {
        GameApp.LoadLanguage();
        IGameModule snooker = Moduli.Get("snooker");
        IGameModule carambola = GameCatalog.Modules.Single(m => m.Id == "carambola");
        try
        {
            L.Set("en");
            Assert.Equal("Language", L.T("Lingua"));
            Assert.Equal("Simplifications", snooker.Rules[2].Title);
            Assert.Equal("Carom", carambola.Name);
        }
        finally
        {
            L.Set("it");
        }
    }
}
