/*
 * Remembers the «Nuova partita» choices across launches in two JSON files under the user's
 * application-data folder. One file holds the venue and the table chosen for each game; the other
 * holds player kinds, levels, the lag flag, the rule values and target for each game, and the
 * cloth conditions. The load methods copy what they find into the fields and silently keep the
 * current values when a file is missing, empty or unreadable. DrawSceneChoice and SaveSetupMemory
 * write back through WriteSettings. TableSuffixFor and ApplyRememberedRules apply the remembered
 * values to a session.
 */
using System.Text.Json;
using ImGuiNET;
using Solvafen.Core.Games;
using Solvafen.Core.Games.Ai;
using Solvafen.Core.Geometry;
using Solvafen.Core.Lingue;

namespace Solvafen.App;

/// <summary>GameApp – scelte della «Nuova partita» che restano tra un avvio e l'altro: sala, panno,
/// giocatori, livelli, regole di ogni gioco e condizioni del panno.</summary>
public sealed partial class GameApp
{
    /// <summary>
    /// Both paths are rebuilt on each access and sit in the same "Solvafen" folder, so
    /// WriteSettings creates one directory for both.
    /// </summary>
    private static string ScenePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solvafen", "scena.json");

    private static string SetupMemoryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solvafen", "nuova_partita.json");

    private static string LevelName(AiLevel level) => L.T(AiProfile.Name(level));

    /// <summary>
    /// One name per AiLevel value, in the order Enum.GetValues returns them (by underlying value);
    /// a new array is built on every read.
    /// </summary>
    private static string[] LevelNames => Enum.GetValues<AiLevel>().Select(LevelName).ToArray();

    /// <summary>Il panno del gioco tra quelli che la sessione accetta: quello scelto per questo gioco
    /// (o indicato dalla sala), se no il suo, se no il primo; senza panni accettati, il suo suffisso.</summary>
    private string TableSuffixFor(IGameSession session)
    {
        string own = session.Visuals.TableSuffix;
        // The choice saved for this game comes first, then the venue's preference. For example,
        // with no saved choice and no preference, the wanted table is the session's own suffix.
        string wanted = _tableChoice.GetValueOrDefault(session.Module.Id) ?? _assets.PreferredTable ?? own;
        var accepted = _tableSets.Where(session.AcceptsTable).ToList();
        TableSet? Named(string suffix) =>
            accepted.FirstOrDefault(t => string.Equals(t.Suffix, suffix, StringComparison.OrdinalIgnoreCase));
        // If "_Pool" is wanted but not accepted and the own suffix "" is accepted, "" wins. With
        // no accepted table at all, the own suffix is returned even though it is not accepted.
        return (Named(wanted) ?? Named(own) ?? accepted.FirstOrDefault())?.Suffix ?? own;
    }

    /// <summary>Sala e panno, dove c'è da scegliere; la scena si ricostruisce e la scelta si salva.</summary>
    private void DrawSceneChoice(IGameSession s)
    {
        var tables = _tableSets.Where(s.AcceptsTable).ToList();
        // The section is drawn only when at least one of the two combos offers a real choice.
        if (_venues.Count < 2 && tables.Count < 2)
            return;
        ImGui.SeparatorText(L.T("Sala e tavolo"));
        bool changed = false;
        if (_venues.Count > 1)
        {
            // An unknown _venue gives index -1, which becomes 0. The combo then shows the first
            // venue, but _venue is not changed until the user picks one.
            int venue = Math.Max(0, _venues.ToList().FindIndex(v => v.Id == _venue));
            string[] names = _venues.Select(v => v.Name).ToArray();
            ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X * 0.6f);
            if (ImGui.Combo(L.T("Sala"), ref venue, names, names.Length))
            {
                _venue = _venues[venue].Id;
                changed = true;
            }
        }
        if (tables.Count > 1)
        {
            // The current selection comes from the meshes already built, not from _tableChoice.
            int table = Math.Max(0, tables.FindIndex(t => t.Suffix == _meshesSuffix));
            string[] names = tables.Select(t => t.Name).ToArray();
            ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X * 0.6f);
            if (ImGui.Combo(L.T("Panno"), ref table, names, names.Length))
            {
                // Keyed by game id, so each game keeps its own table choice.
                _tableChoice[s.Module.Id] = tables[table].Suffix;
                changed = true;
            }
        }
        if (!changed)
            return;
        // Meshes are rebuilt with the new choice before the whole venue and table map is written
        // out.
        BuildMeshes();
        WriteSettings(ScenePath, JsonSerializer.Serialize(new SceneSettings(_venue, _tableChoice)));
    }

    private void LoadSceneSettings()
    {
        try
        {
            if (!File.Exists(ScenePath))
                return;
            var scene = JsonSerializer.Deserialize<SceneSettings>(File.ReadAllText(ScenePath));
            if (scene == null)
                return;
            // A file without a venue leaves an empty id, which DrawSceneChoice maps to the first
            // venue.
            _venue = scene.Venue ?? "";
            // Entries are merged into the existing map, so choices already in memory but absent
            // from the file survive.
            foreach (var (module, suffix) in scene.Tables ?? new())
                _tableChoice[module] = suffix;
        }
        catch
        {
        }
    }

    /// <summary>Scrive un file delle impostazioni; se non si può, resta com'era.</summary>
    private static void WriteSettings(string path, string json)
    {
        try
        {
            // The null-forgiving operator relies on both settings paths always having a parent
            // directory.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, json);
        }
        catch
        {
        }
    }

    /// <summary>Le scelte della finestra di partenza, scritte solo quando cambiano.</summary>
    private void SaveSetupMemory()
    {
        string id = _session.Module.Id;
        // The current game's entry is refreshed from the live session first, while the other games
        // keep their remembered values.
        _rememberedOptions[id] = _session.Options.Select(o => o.Get()).ToArray();
        _rememberedTargets[id] = _session.TargetScore;
        string json = JsonSerializer.Serialize(new SetupMemory(id, _setupKind.ToArray(), _setupLevel.ToArray(), _lagEnabled,
            _rememberedOptions, _rememberedTargets, _environment.ClothHumidity, _environment.AmbientTemperature,
            _environment.HeatedSlate, _environment.ClothWear));
        // The file is written only when the serialized text differs from the last text loaded or
        // saved.
        if (json == _setupMemoryJson)
            return;
        _setupMemoryJson = json;
        WriteSettings(SetupMemoryPath, json);
    }

    private void LoadSetupMemory()
    {
        try
        {
            if (!File.Exists(SetupMemoryPath))
                return;
            string json = File.ReadAllText(SetupMemoryPath);
            var memory = JsonSerializer.Deserialize<SetupMemory>(json);
            if (memory == null)
                return;
            // The raw file text is kept for the comparison in SaveSetupMemory, so a save that
            // would produce identical text is skipped.
            _setupMemoryJson = json;
            // The result is -1 when the saved game is missing from the catalog or not available.
            _rememberedModule = GameCatalog.Modules.ToList().FindIndex(m => m.Id == memory.Module && m.Available);
            int levels = Enum.GetValues<AiLevel>().Length;
            // At most two players are read, and shorter arrays load only the entries they contain.
            for (int p = 0; p < 2 && p < memory.Kinds.Length && p < memory.Levels.Length; p++)
            {
                _setupKind[p] = Math.Clamp(memory.Kinds[p], 0, 1);
                // Out-of-range values are pulled back. For example, a saved level 9 with four
                // levels becomes 3, and a kind of -2 becomes 0.
                _setupLevel[p] = Math.Clamp(memory.Levels[p], 0, levels - 1);
            }
            _lagEnabled = memory.Lag;
            foreach (var (module, options) in memory.Options ?? new())
                _rememberedOptions[module] = options;
            foreach (var (module, target) in memory.Targets ?? new())
                _rememberedTargets[module] = target;
            // Missing (null) conditions leave the current environment values untouched.
            if (memory.Humidity is { } humidity) _environment.ClothHumidity = humidity;
            if (memory.Temperature is { } temperature) _environment.AmbientTemperature = temperature;
            if (memory.HeatedSlate is { } heated) _environment.HeatedSlate = heated;
            if (memory.Wear is { } wear) _environment.ClothWear = wear;
        }
        catch
        {
        }
    }

    /// <summary>Le regole e il traguardo usati l'ultima volta per il gioco della sessione.</summary>
    private void ApplyRememberedRules()
    {
        string id = _session.Module.Id;
        if (_rememberedOptions.TryGetValue(id, out int[]? values))
        {
            // Options beyond the saved array keep their current value, and saved values beyond the
            // session's option count are ignored.
            for (int i = 0; i < values.Length && i < _session.Options.Count; i++)
            {
                // A saved index outside the option's choices is skipped. For example, 5 for an
                // option with 3 choices leaves that option as it is.
                if (values[i] >= 0 && values[i] < _session.Options[i].Choices.Length)
                    _session.Options[i].Set(values[i]);
            }
        }
        // The restored target never goes below 10, so a saved 0 or a negative value becomes 10.
        if (_session.TargetScoreEditable && _rememberedTargets.TryGetValue(id, out int target))
            _session.TargetScore = Math.Max(10, target);
    }
}
