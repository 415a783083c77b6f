using System.Numerics;
using System.Text.Json;
using ImGuiNET;
using Solvafen.Core.Games;
using Solvafen.Core.Games.Ai;
using Solvafen.Core.Geometry;
using Solvafen.Core.Lingue;

namespace Solvafen.App;

/// <summary>GameApp – le ultime schede del menù (aiuti e vista, livelli del computer, sviluppo) e la finestra delle prestazioni (F3).</summary>
public sealed partial class GameApp
{
    /// <summary>Contenuto della scheda Aiuti e vista.</summary>
    private void AidsContent()
    {
        ImGui.SeparatorText(L.T("Aiuto alla mira (G)"));
        AssistSlider();

        ImGui.SeparatorText(L.T("Segni sulle bilie"));
        BallMarksContent();

        ImGui.SeparatorText(L.T("Vista"));
        ImGui.Checkbox(L.T("Segui chi tira"), ref _followShooter);
        bool cueCam = _cueCam;
        if (ImGui.Checkbox(L.T("Vista dalla stecca (C)"), ref cueCam))
            SetCueCam(cueCam);
        // Lo stesso intervallo del trascinamento col tasto destro nella vista dalla stecca.
        ImGui.BeginDisabled(!_cueCam);
        ImGui.SliderAngle(L.T("Inclinazione dello sguardo"), ref _eyePitch, 0.05f * 180f / MathF.PI, 1.2f * 180f / MathF.PI, "%.0f°");
        ImGui.EndDisabled();
        ImGui.SliderFloat(L.T("Luce dei diffusori"), ref _glow, 0f, 3f, "%.2f");
        ImGui.Checkbox(L.T("Texture"), ref _useTextures);
        bool assets = _useAssets;
        if (ImGui.Checkbox(L.T("Modelli della cartella assets"), ref assets))
        {
            _useAssets = assets;
            BuildMeshes();
        }
    }

    private static string LevelsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solvafen", "livelli.json");

    /// <summary>Livelli del computer: il preset attivo, i valori in uso e i preset salvati.</summary>
    private void SaveLevels()
    {
        WriteSettings(LevelsPath, JsonSerializer.Serialize(new LevelsFile(_activePreset, AiTuning.All(), _presets)));
    }

    private void LoadLevels()
    {
        try
        {
            if (!File.Exists(LevelsPath))
                return;
            var levels = JsonSerializer.Deserialize<LevelsFile>(File.ReadAllText(LevelsPath));
            if (levels == null)
                return;
            foreach (var (name, table) in levels.Presets ?? new())
                _presets[name] = table;
            _activePreset = levels.Active ?? Standard;
            AiTuning.Load(levels.Current);
        }
        catch
        {
        }
    }

    /// <summary>I valori in uso non sono più quelli del preset attivo (o gli originali).</summary>
    private bool LevelsModified()
    {
        LevelTuning[] saved = _activePreset != Standard && _presets.TryGetValue(_activePreset, out var preset)
            ? preset
            : AiTuning.Defaults();
        return !AiTuning.All().SequenceEqual(saved);
    }

    /// <summary>
    /// La scheda Sviluppo c'è solo quando il programma gira dalla sorgente, con Solvafen.sln in una
    /// cartella sopra: è il «dev» di AssetCatalog.LocateDefault. Dall'exe pubblicato non si vede.
    /// </summary>
    private static bool DevEnabled { get; } = FromSource(new DirectoryInfo(AppContext.BaseDirectory));

    private static bool FromSource(DirectoryInfo? dir) =>
        dir != null && (File.Exists(Path.Combine(dir.FullName, "Solvafen.sln")) || FromSource(dir.Parent));

    // Nei Documenti anche se la cartella non c'è ancora (senza DoNotVerify il percorso sarebbe vuoto).
    private static string ExportDirectory => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify), "Solvafen", "esportazione");

    /// <summary>Contenuto della scheda Sviluppo: fisica, esportazione della scena e registro dei caricamenti.</summary>
    private void DevContent()
    {
        ImGui.SeparatorText(L.T("Fisica bilie"));
        PhysicsParamsContent();

        ImGui.SeparatorText(L.T("Esporta la scena"));
        ImGui.TextDisabled(L.T("Tavolo, bilie e birilli del gioco in glTF (Y in alto, metri) e le specifiche in JSON, per chi fa i modelli."));
        if (ImGui.Button(L.T("Esporta in {0}", ExportDirectory)))
            ExportScene();
        if (_exportStatus.Length > 0)
        {
            ImGui.PushTextWrapPos(0f);
            ImGui.TextUnformatted(_exportStatus);
            ImGui.PopTextWrapPos();
        }

        ImGui.SeparatorText(L.T("Modelli caricati"));
        ImGui.TextDisabled(_assets.Directory);
        foreach (string line in _assets.Log)
            ImGui.TextUnformatted(line);
        ImGui.SeparatorText(L.T("Moduli caricati"));
        foreach (string line in GameCatalog.LoadLog)
            ImGui.TextUnformatted(line);
    }

    private void ExportScene()
    {
        try
        {
            var sim = _session.Sim;
            var files = SceneExport.ExportAll(ExportDirectory, sim.Table, sim.BallSpec, sim.PinGeometry.Spec);
            _exportStatus = L.T("Scritti {0} file in {1}:", files.Count, ExportDirectory) + "\n"
                + string.Join("\n", files.Select(Path.GetFileName));
        }
        catch (Exception e)
        {
            _exportStatus = L.T("Esportazione non riuscita: {0}", e.Message);
        }
    }

    /// <summary>Conta un fotogramma: ogni mezzo secondo fps, tempo medio e il peggiore del periodo.</summary>
    private void CountFrame(double dt)
    {
        _perfAcc += dt;
        _perfFrames++;
        _perfWorst = Math.Max(_perfWorst, dt);
        if (_perfAcc < 0.5)
            return;
        _perfFps = (float)(_perfFrames / _perfAcc);
        _perfMs = (float)(_perfAcc * 1000.0 / _perfFrames);
        _perfWorstShown = _perfWorst;
        _perfAcc = 0;
        _perfFrames = 0;
        _perfWorst = 0;
    }

    /// <summary>La finestra delle prestazioni (F3) e i pezzi del disegno da spegnere per misurarli.</summary>
    private void DrawPerf()
    {
        ImGui.SetNextWindowPos(new Vector2(10f, 10f), ImGuiCond.FirstUseEver);
        if (ImGui.Begin(L.T("Prestazioni (F3)###prestazioni"), ref _perfOpen,
                ImGuiWindowFlags.AlwaysAutoResize | ImGuiWindowFlags.NoCollapse))
        {
            ImGui.Text(L.T("{0:0} fps   {1:0.0} ms a fotogramma", _perfFps, _perfMs));
            // Sopra i 33 ms (meno di 30 al secondo) il fotogramma peggiore si vede a scatti.
            ImGui.TextColored(_perfWorstShown > 1.0 / 30.0 ? new Vector4(0.95f, 0.75f, 0.3f, 1f) : Ivory,
                L.T("peggiore: {0:0.0} ms", _perfWorstShown * 1000.0));
            ImGui.SeparatorText(L.T("Spegni per misurare"));
            ImGui.Checkbox(L.T("Senza MSAA"), ref _perfNoMsaa);
            ImGui.Checkbox(L.T("Senza sala"), ref _perfNoRoom);
            ImGui.CheckboxFlags(L.T("Senza ombre delle luci"), ref _perfOff, 1);
            ImGui.CheckboxFlags(L.T("Senza ombre del tetto"), ref _perfOff, 2);
            ImGui.CheckboxFlags(L.T("Senza luce dal panno"), ref _perfOff, 4);
            ImGui.CheckboxFlags(L.T("Senza tetto luminoso"), ref _perfOff, 8);
        }
        ImGui.End();
    }
}
