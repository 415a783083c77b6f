using System.Linq;
using System.Text.Json;

namespace Solvafen.Core.Audio;

/// <summary>
/// Il manifesto dei suoni (suoni.json) e i campioni su disco, in C# puro:
/// lo stesso punto di ingresso per chi gioca e chi guarda le partite.
/// </summary>
public sealed class SoundBank
{
    /// <summary>I tre livelli d'energia d'impatto, in ordine piano→forte.</summary>
    public static readonly string[] Levels = ["piano", "medio", "forte"];

    public Dictionary<string, SoundEvent> Events { get; } = new();

    // Loop per nome file (…_loop.wav).
    public Dictionary<string, (string Path, double GainDb)> Loops { get; } = new();

    /// <summary>Avvisi del caricamento: manifesto illeggibile, conteggi per
    /// cartella. Core non scrive su console.</summary>
    public List<string> Log { get; } = new();

    /// <summary>The loaded bank. An empty `Events`/`Loops` is valid — a
    /// missing or null directory is skipped.</summary>
    public static SoundBank Load(params string[] directories)
    {
        // Directories are merged in order; a later directory overwrites events and loops of the
        // same name from an earlier one.
        var bank = new SoundBank();
        foreach (var d in directories)
        {
            if (d != null && Directory.Exists(d)) bank.Add(d);
        }
        return bank;
    }

    private void Add(string dir)
    {
        // Keyed by manifest entry name: the three level speeds (NaN where a level is absent) and
        // the gain in dB, which defaults to 0.
        var gains = new Dictionary<string, (double[] Speeds, double GainDb)>();
        var manifest = Path.Combine(dir, "suoni.json");
        // A malformed manifest only adds a log line; the samples still load with default speeds
        // and zero gain.
        try
        {
            if (File.Exists(manifest))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(manifest));
                foreach (var p in doc.RootElement.EnumerateObject())
                {
                    if (p.Value.ValueKind != JsonValueKind.Object) continue;
                    double[] speeds = null;
                    if (p.Value.TryGetProperty("livelli", out var lv) && lv.ValueKind == JsonValueKind.Object)
                        speeds = Levels.Select(n => lv.TryGetProperty(n, out var v) ? v.GetDouble() : double.NaN).ToArray();
                    var gain = p.Value.TryGetProperty("gain_db", out var g) ? g.GetDouble() : 0d;
                    gains[p.Name] = (speeds, gain);
                }
            }
        }
        catch (Exception e)
        {
            Log.Add("suoni.json: " + e.Message);
        }

        var files = Directory.GetFiles(dir, "*.wav");
        // Loop files are keyed by full file name including "_loop", so their manifest entry must
        // use that same name.
        foreach (var f in files.Where(f => Path.GetFileNameWithoutExtension(f).EndsWith("_loop")))
        {
            var name = Path.GetFileNameWithoutExtension(f);
            Loops[name] = (f, gains.TryGetValue(name, out var gg) ? gg.GainDb : 0d);
        }

        // nome_LIVELLO_variazione.wav — il nome può contenere `_` (palla_foro).
        var groups = new Dictionary<string, List<string>[]>();
        foreach (var f in files)
        {
            var parts = Path.GetFileNameWithoutExtension(f).Split('_');
            // Needs at least name, level and a numeric variation; "palla_foro_medio_2" gives name
            // "palla_foro", level 1.
            if (parts.Length < 3 || !int.TryParse(parts[^1], out _)) continue;
            var level = Array.IndexOf(Levels, parts[^2]);
            if (level < 0) continue;
            var evName = string.Join('_', parts[..^2]);
            if (!groups.TryGetValue(evName, out var bucket))
                groups[evName] = bucket = new[] { new List<string>(), new List<string>(), new List<string>() };
            bucket[level].Add(f);
        }

        foreach (var (name, bucket) in groups)
        {
            var speeds = gains.TryGetValue(name, out var g) ? g.Speeds : null;
            // Any missing or non-finite level speed discards the whole manifest triple in favour
            // of 0.3, 1.2 and 3.5 m/s.
            if (speeds == null || !speeds.All(double.IsFinite)) speeds = new[] { 0.3, 1.2, 3.5 };
            var levelFiles = new string[3][];
            for (var l = 0; l < 3; l++)
            {
                // Mancante? Un livello sopra o sotto prestato in silenzio.
                var src = bucket[l].Count > 0 ? bucket[l]
                        : bucket[l == 0 ? 1 : l - 1].Count > 0 ? bucket[l == 0 ? 1 : l - 1]
                        : bucket.First(x => x.Count > 0);
                // A group always has at least one file, so First cannot fail; sorting keeps the
                // variation order stable across file systems.
                levelFiles[l] = src.OrderBy(x => x).ToArray();
            }
            // When the manifest has no entry, g is the default tuple, so GainDb is 0.
            Events[name] = new SoundEvent(name, speeds, g.GainDb, levelFiles);
        }

        // Loops.Count is cumulative across directories, not per directory.
        Log.Add($"{dir}: {groups.Count} eventi, {Loops.Count} loop");
    }

    /// <summary>
    /// Quale livello campione suonare per una velocità d'impatto e con quale
    /// guadagno: il renderer poi legge i file di quel (evento, livello), il
    /// server li ignora.
    /// </summary>
    public static (int Level, double Gain) Choose(SoundEvent e, double speed)
    {
        // Clamps zero or negative speed so the logarithm stays finite.
        speed = Math.Max(speed, 1e-3);
        var best = 0;
        // Ties keep the lower level. With speeds 0.3, 1.2, 3.5 and speed 0.6, both distances are
        // ln 2 and level 0 wins.
        for (var i = 1; i < 3; i++)
            if (Math.Abs(Math.Log(speed / e.Speeds[i])) < Math.Abs(Math.Log(speed / e.Speeds[best]))) best = i;
        // Livello: il più vicino in scala logaritmica; volume: proporzionale
        // alla velocità rispetto al livello forte, più il guadagno dell'evento.
        var gain = Math.Clamp(speed / e.Speeds[2], 0.01, 1.25) * Math.Pow(10, e.GainDb / 20);
        return (best, gain);
    }

    /// <summary>Un evento nominato con i suoi tre livelli campione.</summary>
    public sealed record SoundEvent(string Name, double[] Speeds, double GainDb, string[][] Files);
}
