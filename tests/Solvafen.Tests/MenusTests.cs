using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Solvafen.App;
using Solvafen.Core.Games;
using Solvafen.Core.Games.Ai;
using Solvafen.Core.Physics;
using Xunit;

namespace Solvafen.Tests;

/// <summary>AiTuning è di tutti e le cartelle seguono l'ambiente: questi test girano da soli.</summary>
[CollectionDefinition("Menus", DisableParallelization = true)]
public class MenusCollection;

/// <summary>Le pagine del menù senza finestra: livelli del computer su file, esportazione della scena.</summary>
[Collection("Menus")]
public sealed class MenusTests : IDisposable
{
    private const BindingFlags F = BindingFlags.Instance | BindingFlags.NonPublic;
    private const string Standard = "Standard (valori originali)";
    private readonly string _dir = Directory.CreateTempSubdirectory("solvafen-menus-").FullName;
    private readonly string? _config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");

    public MenusTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_dir, "config"));
        Environment.SetEnvironmentVariable("HOME", Path.Combine(_dir, "home"));
        AiTuning.Load(AiTuning.Defaults());
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
        Environment.SetEnvironmentVariable("HOME", _home);
        AiTuning.Load(AiTuning.Defaults());
        Directory.Delete(_dir, true);
    }

    /// <summary>Un GameApp come all'avvio, prima di OnLoad (senza finestra): preset vuoti, Standard attivo.</summary>
    private static GameApp Started()
    {
        var app = (GameApp)RuntimeHelpers.GetUninitializedObject(typeof(GameApp));
        typeof(GameApp).GetField("_presets", F)!.SetValue(app, new Dictionary<string, LevelTuning[]>());
        typeof(GameApp).GetField("_activePreset", F)!.SetValue(app, Standard);
        return app;
    }

    private static object? Call(GameApp app, string method) => typeof(GameApp).GetMethod(method, F)!.Invoke(app, null);

    private static object? Field(GameApp app, string field) => typeof(GameApp).GetField(field, F)!.GetValue(app);

    /// <summary>Come fanno i pulsanti della scheda Computer, e poi un riavvio (un nuovo GameApp che legge il file).</summary>
    [Fact]
    public void LivelliSalvatiTornanoAlRiavvio()
    {
        GameApp app = Started();
        // Un cursore della tabella (valori da float, come li dà ImGui), poi «Salva come preset».
        AiTuning.Set(AiLevel.Esperto, AiTuning.Get(AiLevel.Esperto) with { Luck = 0.73f, YawErrorDeg = 0.3f });
        typeof(GameApp).GetField("_activePreset", F)!.SetValue(app, "Con mio figlio");
        ((Dictionary<string, LevelTuning[]>)Field(app, "_presets")!)["Con mio figlio"] = AiTuning.All();
        Call(app, "SaveLevels");
        LevelTuning[] saved = AiTuning.All();

        AiTuning.Load(AiTuning.Defaults());
        GameApp restarted = Started();
        Call(restarted, "LoadLevels");
        Assert.Equal("Con mio figlio", Field(restarted, "_activePreset"));
        Assert.Equal(saved, AiTuning.All());
        Assert.False((bool)Call(restarted, "LevelsModified")!);

        // Un cambio dopo il preset resta anche lui, e il preset risulta modificato.
        AiTuning.Set(AiLevel.Super, AiTuning.Get(AiLevel.Super) with { Luck = 0.2f });
        Call(restarted, "SaveLevels");
        AiTuning.Load(AiTuning.Defaults());
        GameApp again = Started();
        Call(again, "LoadLevels");
        Assert.Equal(0.2f, AiTuning.Get(AiLevel.Super).Luck);
        Assert.True((bool)Call(again, "LevelsModified")!);

        // «Valori originali»: al riavvio gli originali, e il preset resta tra quelli salvati.
        typeof(GameApp).GetField("_activePreset", F)!.SetValue(again, Standard);
        AiTuning.Load(AiTuning.Defaults());
        Call(again, "SaveLevels");
        AiTuning.Set(AiLevel.Esperto, AiTuning.Get(AiLevel.Esperto) with { Luck = 0.5 });
        GameApp last = Started();
        Call(last, "LoadLevels");
        Assert.Equal(Standard, Field(last, "_activePreset"));
        Assert.Equal(AiTuning.Defaults(), AiTuning.All());
        Assert.Contains("Con mio figlio", ((Dictionary<string, LevelTuning[]>)Field(last, "_presets")!).Keys);
    }

    /// <summary>Un file dei livelli rotto o vuoto non ferma l'avvio: restano gli originali.</summary>
    [Theory]
    [InlineData("non è json")]
    [InlineData("{}")]
    public void FileDeiLivelliRottoLasciaGliOriginali(string content)
    {
        string path = Path.Combine(_dir, "config", "Solvafen", "livelli.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        GameApp app = Started();
        Call(app, "LoadLevels");
        Assert.Equal(Standard, Field(app, "_activePreset"));
        Assert.Equal(AiTuning.Defaults(), AiTuning.All());
        Assert.False((bool)Call(app, "LevelsModified")!);
    }

    /// <summary>La scheda Sviluppo esporta nei Documenti, anche quando la cartella non c'è ancora, e lo dice.</summary>
    [Fact]
    public void EsportazioneNeiDocumenti()
    {
        GameApp app = Started();
        IGameSession session = GameCatalog.Modules.Single(m => m.Id == "solvafen")
            .CreateSession(new TableEnvironment(), new PhysicsParams());
        typeof(GameApp).GetField("_session", F)!.SetValue(app, session);

        Call(app, "ExportScene");

        string folder = Path.Combine(_dir, "home", "Documents", "Solvafen", "esportazione");
        Assert.StartsWith("Scritti 5 file in " + folder, (string)Field(app, "_exportStatus")!);
        using JsonDocument scene = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "solvafen_scena_riferimento.gltf")));
        Assert.Equal("2.0", scene.RootElement.GetProperty("asset").GetProperty("version").GetString());
    }
}
