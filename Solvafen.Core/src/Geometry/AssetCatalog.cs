/*
 * Builds the list of models a billiards scene expects from the table, ball and pin specs, then
 * finds each model's .obj across layered folders, imports it with colours from materiali.json and
 * records size and pivot warnings in Log. The folder order comes from SearchDirectories, which
 * depends on VenueId and Module. Find, TableSets, the material and name readers and the sound
 * folders all share that order, so set both before calling Reload. Reload rebuilds Loaded and
 * Lights. When a model, materiali.json or luci.json fails to parse, it falls back to the last good
 * result. Venues and TableSets report what exists on disk.
 */
using System.Numerics;
using System.Text.Json;
using Solvafen.Core.Games;
using Solvafen.Core.Specs;

namespace Solvafen.Core.Geometry;

/// <summary>
/// Modelli letti da assets/generafx, con le dimensioni attese, i materiali e le luci.
/// </summary>
public sealed class AssetCatalog
{
    /// <summary>
    /// One expected model. Name is both the .obj base name and the materiali.json key. ExpectedSize
    /// is in metres and DefaultMaterial is used when materiali.json has no entry. LoadOne checks
    /// only the prefix of Pivot. A zero ExpectedSize turns off both the Z-up test and the size
    /// check.
    /// </summary>
    public sealed record AssetDef(
        string Name,
        Vector3 ExpectedSize,
        Material DefaultMaterial,
        string Pivot);

    /// <summary>Quota del pavimento della sala, in metri.</summary>
    public const float RoomFloorY = -0.736f;

    /// <summary>
    /// Order matters: the fixed pieces come first, then module extras, then floor and room, then
    /// one group per extra table set. Reload stores each result under its name, so when a name
    /// appears twice the later definition's load replaces the earlier one.
    /// </summary>
    public static IReadOnlyList<AssetDef> Definitions(
        TableSpec t, BallSpec b, PinSpec p, IEnumerable<TableSet>? tableSets = null, IEnumerable<AssetDef>? extra = null)
    {
        // The specs hold doubles; the meshes use float vectors.
        float ball = (float)b.Diameter;
        float len = (float)t.PlayLength, wid = (float)t.PlayWidth, rail = (float)t.RailWidth;
        var defs = new List<AssetDef>
        {
            new("Bilia_Bianca", new Vector3(ball, ball, ball), Materials.BiliaBianca, "centro della sfera"),
            new("Bilia_Gialla", new Vector3(ball, ball, ball), Materials.BiliaGialla, "centro della sfera"),
            new("Pallino_Rosso", new Vector3(ball, ball, ball), Materials.BiliaRossa, "centro della sfera"),
            new("Birillo_Bianco", new Vector3((float)p.BellyDiameter, (float)p.Height, (float)p.BellyDiameter),
                Materials.BirilloBianco, "centro della base d'appoggio"),
            new("Birillo_Rosso", new Vector3((float)p.BellyDiameter, (float)p.Height, (float)p.BellyDiameter),
                Materials.BirilloRosso, "centro della base d'appoggio"),
            new("Stecca", new Vector3(1.45f, .03f, .03f), new("Stecca", new(.62f, .45f, .25f, 1), .4f), "centro del cuoio, +X verso il calcio"),
            new("Lampada", Vector3.Zero, new("Lampada", new(.10f, .35f, .15f, 1), .35f, 0f), "sorgente luminosa"),
            new("Panno", new(len + .1f, 0f, wid + .1f), Materials.Panno, "origine del tavolo"),
            new("Sponde_Gomma", new(len + .1f, (float)t.RailTopHeight, wid + .1f), Materials.Panno, "origine del tavolo"),
            new("Sponde_Legno", new(len + 2 * rail, (float)t.RailTopHeight + .13f, wid + 2 * rail), Materials.Legno, "origine del tavolo"),
            new("Diamanti", Vector3.Zero, Materials.Diamante, "origine del tavolo"),
            new("Mobile", new(len + 2 * rail, (float)t.HeightFromFloor, wid + 2 * rail), Materials.Telaio, "origine del tavolo"),
        };
        // DistinctBy keeps the first extra of each name, but only within the extras; an extra
        // named like a fixed piece stays in the list.
        defs.AddRange((extra ?? []).DistinctBy(x => x.Name));
        defs.Add(new("Pavimento", Vector3.Zero, Materials.Pavimento, "origine del tavolo"));
        defs.Add(new("Sala", Vector3.Zero, new("Sala", new(.75f, .72f, .66f, 1), .9f), "origine del tavolo"));
        // Sets with an empty suffix are skipped because the base pieces are already in the fixed
        // list, and of several sets with the same suffix only the first is kept.
        defs.AddRange((tableSets ?? []).Where(x => x.Suffix.Length > 0).DistinctBy(x => x.Suffix)
            .SelectMany(x => TableSetDefinitions(t, x)));
        return defs;
    }

    /// <summary>
    /// Un insieme di panno: panno, sponde, diamanti e mobile col suo suffisso, più le buche se ci sono.
    /// Pavimento e sfondo restano quelli della sala.
    /// </summary>
    private static IEnumerable<AssetDef> TableSetDefinitions(TableSpec t, TableSet set)
    {
        // An iterator, so it runs only when Definitions enumerates it. It mirrors the fixed table
        // pieces with the suffix appended; for example, suffix "_Verde" gives "Panno_Verde",
        // "Sponde_Gomma_Verde" and so on.
        float len = (float)t.PlayLength, wid = (float)t.PlayWidth, rail = (float)t.RailWidth;
        string suffix = set.Suffix;
        bool pockets = set.HasPockets;
        // With pockets the cloth gets the slate thickness as its height; without them it stays
        // flat at zero, like the base Panno.
        yield return new("Panno" + suffix, new(len + .1f, pockets ? (float)t.SlateThickness : 0f, wid + .1f), Materials.Panno, "origine del tavolo");
        yield return new("Sponde_Gomma" + suffix, new(len + .1f, (float)t.RailTopHeight, wid + .1f), Materials.Panno, "origine del tavolo");
        yield return new("Sponde_Legno" + suffix, new(len + 2 * rail, (float)t.RailTopHeight + .13f, wid + 2 * rail), Materials.Legno, "origine del tavolo");
        yield return new("Diamanti" + suffix, Vector3.Zero, Materials.Diamante, "origine del tavolo");
        yield return new("Mobile" + suffix, new(len + 2 * rail, (float)t.HeightFromFloor, wid + 2 * rail), Materials.Telaio, "origine del tavolo");
        // The pocket model has a zero size, so it gets pivot checks only and no size or Z-up test.
        if (pockets) yield return new(TableSet.PocketsAsset(suffix), Vector3.Zero,
            new("Buche", new(.10f, .045f, .02f, 1), .7f), "origine del tavolo");
    }

    /// <summary>Le sale nei modelli: quella base (sala.json) più ciascuna cartella sotto sale.</summary>
    public IReadOnlyList<Venue> Venues()
    {
        // The base venue always comes first with id "". Its name is the "nome" in the base
        // sala.json, or "Sala bar" when that is missing.
        var list = new List<Venue> { new("", ReadName(Path.Combine(Directory, "sala.json")) ?? "Sala bar") };
        string venues = Path.Combine(Directory, "sale");
        if (System.IO.Directory.Exists(venues))
            foreach (var dir in System.IO.Directory.GetDirectories(venues).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                // Subfolders are sorted case-insensitively. Without a readable name, underscores
                // become spaces, so a folder "bar_centro" is listed as "bar centro".
                string id = Path.GetFileName(dir);
                list.Add(new(id, ReadName(Path.Combine(dir, "sala.json")) ?? id.Replace('_', ' ')));
            }

        return list;
    }

    /// <summary>
    /// Returns the root's "nome" string, or null when the file is missing, fails to parse, has a
    /// non-object root (TryGetProperty then throws and is caught) or "nome" is not a string.
    /// </summary>
    private static string? ReadName(string json)
    {
        try
        {
            if (!File.Exists(json)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(json));
            return doc.RootElement.TryGetProperty("nome", out var n) && n.ValueKind == JsonValueKind.String
                ? n.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>Gli insiemi di panno presenti: quello base più, da ogni Panno_&lt;suffisso&gt;.obj, uno con quel nome.</summary>
    public IReadOnlyList<TableSet> TableSets()
    {
        // A case-insensitive sorted set seeded with "" puts the base set first and counts a suffix
        // once even when it appears in several folders or in different case. The suffix is the
        // file name minus "Panno", so "Panno_Verde.obj" gives "_Verde".
        var suffixes = new SortedSet<string>(StringComparer.OrdinalIgnoreCase) { "" };
        foreach (string dir in SearchDirectories())
            if (System.IO.Directory.Exists(dir))
                foreach (string f in System.IO.Directory.GetFiles(dir, "Panno_*.obj"))
                    suffixes.Add(Path.GetFileNameWithoutExtension(f)["Panno".Length..]);

        // A set has pockets only when its suffix is non-empty and Find locates its pocket model,
        // so the venue's exclusions and folder order apply to that lookup too.
        var names = TableSetNames();
        return [.. suffixes.Select(x => new TableSet(x,
            names.TryGetValue("Panno" + x, out string? name) ? name : TableSet.DefaultName(x),
            x.Length > 0 && Find(TableSet.PocketsAsset(x) + ".obj") is not null))];
    }

    /// <summary>Il nome di ogni panno, da materiali.json, dalla cartella base alla più specifica.</summary>
    private Dictionary<string, string> TableSetNames()
    {
        // Folders are read from generic to specific so a more specific materiali.json overwrites a
        // name. If a file fails to parse midway, the names already read from it stay and the loop
        // moves to the next folder.
        var names = new Dictionary<string, string>();
        foreach (string dir in SearchDirectories().Reverse())
        {
            string json = Path.Combine(dir, "materiali.json");
            try
            {
                if (!File.Exists(json)) continue;
                using var doc = JsonDocument.Parse(File.ReadAllText(json));
                foreach (var e in doc.RootElement.EnumerateObject())
                    if (e.Name.StartsWith("Panno") && e.Value.ValueKind == JsonValueKind.Object
                        && e.Value.TryGetProperty("nome", out var n) && n.ValueKind == JsonValueKind.String)
                        names[e.Name] = n.GetString()!;
            }
            catch { }
        }

        return names;
    }

    /// <summary>
    /// Setting the id re-reads the venue file at once, so Excluded and PreferredTable track the
    /// current id; the models change only on the next Reload.
    /// </summary>
    private string _venueId = "";
    public string VenueId { get => _venueId; set { _venueId = value; ReadVenueSettings(); } }

    /// <summary>I modelli che la sala esclude dalla cartella base (voce «senza» di sala.json).</summary>
    public IReadOnlySet<string> Excluded { get; private set; } = new HashSet<string>();

    /// <summary>Il tavolo indicato dalla sala (voce «tavolo» di sala.json), se c'è.</summary>
    public string? PreferredTable { get; private set; }

    /// <summary>
    /// A missing or unreadable venue file leaves PreferredTable null. Names gathered before an
    /// exception are still applied, and a non-string entry in "senza" throws from GetString, which
    /// ends the reading there.
    /// </summary>
    private void ReadVenueSettings()
    {
        var excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        PreferredTable = null;
        try
        {
            string json = Path.Combine(Directory, "sale", _venueId, "sala.json");
            if (_venueId.Length > 0 && File.Exists(json))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(json));
                var root = doc.RootElement;
                if (root.TryGetProperty("senza", out var s) && s.ValueKind == JsonValueKind.Array)
                    foreach (var asset in s.EnumerateArray())
                        if (asset.GetString() is { } name) excluded.Add(name);
                if (root.TryGetProperty("tavolo", out var t) && t.ValueKind == JsonValueKind.String)
                    PreferredTable = t.GetString();
            }
        }
        catch { }

        // Excluded is replaced as a whole after reading, never edited in place.
        Excluded = excluded;
    }

    /// <summary>Il gioco corrente: decide quali modelli vanno cercati nella subdirectory moduli/&lt;gioco&gt;.</summary>
    public IGameModule? Module { get; set; }

    /// <summary>
    /// Per un'espansione la directory si cerca in due posti: accanto al suo file e nella
    /// cartella moduli; restano quelle che esistono.
    /// </summary>
    public IReadOnlyList<string> DirectoriesFor(IGameModule? module)
    {
        // Without a module, or for a module with no expansion name, there are no extra folders.
        if (module is null || GameCatalog.ExpansionName(module) is not { } expansion) return [];
        var candidates = new List<string>();
        if (GameCatalog.FileOf(module) is { } file && Path.GetDirectoryName(file) is { } home)
            candidates.Add(Path.Combine(home, expansion));
        // Two candidates: a folder named after the expansion beside the module's file, then
        // moduli/<expansion> under the base folder.
        candidates.Add(Path.Combine(Directory, "moduli", expansion));
        var found = new List<string>();
        // Full paths are compared so the same folder reached both ways is kept once, and only
        // folders that exist are returned, in candidate order.
        found.AddRange(candidates
            .Select(Path.GetFullPath).Distinct()
            .Where(System.IO.Directory.Exists));
        return found;
    }

    /// <summary>Più specifica prima: la cartella della sala, quella del gioco, quella base.</summary>
    private IEnumerable<string> SearchDirectories()
    {
        // The venue folder is yielded even if it does not exist; the callers check for each file
        // or folder themselves. Find takes the first match, so specific folders win; the JSON
        // readers reverse the order so specific entries are applied last.
        if (VenueId.Length > 0)
            yield return Path.Combine(Directory, "sale", VenueId);
        foreach (var d in DirectoriesFor(Module)) yield return d;
        yield return Directory;
    }

    /// <summary>Cartelle dove cercare voci e campioni dei suoni: generiche prima, la più specifica per ultima.</summary>
    public string[] SoundDirectories() =>
        [.. SearchDirectories().Reverse().Select(d => Path.Combine(d, "suoni"))];

    /// <summary>
    /// The base folder. Loaded maps model names to imported meshes and is refilled by each Reload,
    /// and Log is cleared at the start of each Reload.
    /// </summary>
    public string Directory { get; }
    public Dictionary<string, LoadedAsset> Loaded { get; } = new();
    public List<string> Log { get; } = new();

    /// <summary>Lampade, sorgenti e limiti della camera letti da luci.json.</summary>
    public LightSetup? Lights { get; private set; }

    /// <summary>
    /// These keep the last good luci.json and materiali.json results across Reloads so a
    /// half-written file does not reset lights or colours.
    /// </summary>
    private LightSetup? _lastLights;
    private Dictionary<string, MaterialEntry> _lastMaterials = new();

    /// <summary>
    /// The constructor only stores the path; nothing is read until Reload, Venues or TableSets
    /// runs.
    /// </summary>
    public AssetCatalog(string directory) => Directory = directory;

    /// <summary>Cartella assets/generafx: accanto all'exe pubblicato, oppure salendo dalla sorgente in dev.</summary>
    public static string LocateDefault()
    {
        // Walks up from both the executable folder and the base directory, with empty and
        // duplicate starts skipped. It stops at the first ancestor that has assets/generafx or
        // Solvafen.sln; in the second case the returned folder may not exist.
        foreach (var start in new[] { Path.GetDirectoryName(Environment.ProcessPath), AppContext.BaseDirectory }
                     .Where(d => !string.IsNullOrEmpty(d)).Distinct())
            for (var dir = new DirectoryInfo(start!); dir != null; dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, "assets", "generafx");
                if (System.IO.Directory.Exists(candidate) || File.Exists(Path.Combine(dir.FullName, "Solvafen.sln")))
                    return candidate;
            }

        // When neither walk finds anything, the folder beside the base directory is returned
        // without being checked.
        return Path.Combine(AppContext.BaseDirectory, "assets", "generafx");
    }

    public void Reload(TableSpec t, BallSpec b, PinSpec p)
    {
        // A copy of the old map is taken before clearing so a model that now fails to parse can
        // keep its previous mesh.
        var previous = new Dictionary<string, LoadedAsset>(Loaded);
        Loaded.Clear(); Log.Clear(); Lights = null;
        // With no base folder Reload stops here with Loaded empty and Lights null, and no previous
        // lights are restored.
        if (!System.IO.Directory.Exists(Directory))
        {
            Log.Add("Cartella non trovata: " + Directory);
            return;
        }

        // Materials, table sets and module assets are all resolved now, using the VenueId and
        // Module in effect at this call.
        var materials = LoadMaterials();
        foreach (var def in Definitions(t, b, p, TableSets(), Module?.Assets))
        {
            string? file = Find(def.Name + ".obj");
            // A model with no file is simply absent from Loaded, even if an earlier Reload had it.
            if (file is null) continue;
            try
            {
                materials.TryGetValue(def.Name, out MaterialEntry? entry);
                Material main = entry?.Main ?? def.DefaultMaterial;
                // An OBJ group with its own entry under "gruppi" gets that material. Every other
                // group, and faces with no group, get the main one: the materiali.json entry, or
                // else the definition's default.
                var loaded = LoadOne(def, file, group => group is not null && entry is not null && entry.Groups.TryGetValue(group, out var exact) ? exact : main);
                Loaded[def.Name] = loaded;
                // The index count divided by three is the triangle count; for example, 3600
                // indices are logged as 1200 triangles.
                Log.Add($"{def.Name}: {loaded.Mesh.Indices.Count / 3} triangoli, unità 1/{loaded.UnitsPerMeter:0.###} m{(loaded.ZUp ? ", convertito da Z-up" : "")}");
                foreach (string w in loaded.Warnings) Log.Add("  ! " + w);
            }
            catch (Exception e)
            {
                // Un file salvato a metà non deve far sparire il modello:
                // si tiene la versione precedente, se c'è.
                if (previous.TryGetValue(def.Name, out var kept))
                {
                    Loaded[def.Name] = kept;
                    Log.Add(def.Name + ": illeggibile (" + e.Message + "), tengo la versione precedente");
                }
                else
                {
                    Log.Add(def.Name + ": errore - " + e.Message);
                }
            }
        }

        // An empty map is logged but not treated as an error; callers see Loaded.Count of zero.
        if (Loaded.Count == 0)
            Log.Add("Nessun modello GeneraFX: uso la geometria procedurale.");
        LoadLights();
        // Lights is restored only when luci.json exists but failed to parse; if the file is gone,
        // Lights stays null.
        if (Lights is null && _lastLights is not null && Find("luci.json") is not null)
            Lights = _lastLights;
        // The fallback is updated only by a successful parse, so repeated failures keep returning
        // the last good lights.
        _lastLights = Lights ?? _lastLights;
    }

    /// <summary>Importa il modello, lo ricarica convertito da Z-up se così le proporzioni tornano meglio, poi controlla pivot e dimensioni.</summary>
    private static LoadedAsset LoadOne(AssetDef def, string file, Func<string?, Material> mat)
    {
        // The importer gets the largest expected side, or null for zero-size models; for Stecca,
        // (1.45, .03, .03) gives 1.45.
        double? expected = def.ExpectedSize == Vector3.Zero ? null
            : Math.Max(def.ExpectedSize.X, Math.Max(def.ExpectedSize.Y, def.ExpectedSize.Z));
        var imported = ObjImporter.Load(file, mat, new ObjImporter.Options { ExpectedSize = expected });
        var finalResult = imported;
        bool convertedZUp = false;
        if (def.ExpectedSize != Vector3.Zero)
        {
            var (lo0, hi0) = imported.Mesh.Bounds();
            var size0 = hi0 - lo0;
            float yup = ShapeError(size0, def.ExpectedSize);
            float zup = ShapeError(new Vector3(size0.X, size0.Z, size0.Y), def.ExpectedSize);
            // The file is imported again as Z-up only when swapping Y and Z fits the expected
            // proportions better by more than 0.0001. A tie, as with a sphere where both errors
            // are equal, keeps Y-up.
            if (zup + 0.0001f < yup)
            {
                finalResult = ObjImporter.Load(file, mat, new ObjImporter.Options { ExpectedSize = expected, ZUp = true });
                convertedZUp = true;
            }
        }

        var warnings = new List<string>();
        var (lo, hi) = finalResult.Mesh.Bounds();
        var center = (lo + hi) / 2;
        float diag = (hi - lo).Length();
        // The sphere check warns when the box centre lies farther from the origin than 5% of the
        // box diagonal.
        if (def.Pivot.StartsWith("centro della sfera") && center.Length() > diag * 0.05f)
            warnings.Add($"pivot fuori dal centro della sfera di {center.Length() * 1000:0.0} mm");
        if (def.Pivot.StartsWith("centro della base"))
        {
            // Il punto d'appoggio sta a Y = 0, sull'asse verticale.
            if (Math.Abs(lo.Y) > 0.0005f || new Vector2(center.X, center.Z).Length() > 0.0005f)
                warnings.Add($"pivot non sulla base: Ymin {lo.Y * 1000:0.0} mm, asse a {new Vector2(center.X, center.Z).Length() * 1000:0.0} mm");
        }

        if (def.ExpectedSize != Vector3.Zero)
        {
            var size = hi - lo;
            float wanted = Math.Max(def.ExpectedSize.X, Math.Max(def.ExpectedSize.Y, def.ExpectedSize.Z));
            float got = Math.Max(size.X, Math.Max(size.Y, size.Z));
            // Only the largest side is compared, with 5% tolerance. For an expected 1.45 m, a 1.50
            // m model gives a 3.4% gap and no warning, while 1.55 m gives 6.9% and a warning.
            if (Math.Abs(got / wanted - 1) > 0.05f)
                warnings.Add($"dimensione {got * 1000:0.0} mm, attesa {wanted * 1000:0.0} mm");
        }

        return new(def, finalResult.Mesh, finalResult.Parts, file, finalResult.UnitsPerMeter, convertedZUp, warnings);
    }

    /// <summary>
    /// Both boxes are scaled so their largest side is 1, and the distance between them is returned,
    /// so only proportions count. For example, (2, 1, 1) against (1, .5, .5) gives 0. A box whose
    /// largest side is zero or negative scores 0.
    /// </summary>
    private static float ShapeError(Vector3 got, Vector3 expected)
    {
        float g = Math.Max(got.X, Math.Max(got.Y, got.Z));
        float e = Math.Max(expected.X, Math.Max(expected.Y, expected.Z));
        if (g <= 0 || e <= 0) return 0;
        var gn = got / g;
        var en = expected / e;
        return (gn - en).Length();
    }

    /// <summary>Colore e rugosità si regolano in materiali.json, senza toccare una riga di codice.</summary>
    private Dictionary<string, MaterialEntry> LoadMaterials()
    {
        // Dalla cartella più generica alla più specifica: ogni file sostituisce le voci omonime dei precedenti.
        var materials = new Dictionary<string, MaterialEntry>();
        // One exception in any folder's file drops everything read in this call and returns the
        // whole previous set, not just that file's entries.
        try
        {
            foreach (string dir in SearchDirectories().Reverse())
            {
                string json = Path.Combine(dir, "materiali.json");
                if (!File.Exists(json)) continue;
                using var doc = JsonDocument.Parse(File.ReadAllText(json));
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    var e = prop.Value;
                    // Entries without "color" are skipped, so an object that only sets a name, as
                    // the Panno names do, is not treated as a material.
                    if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("color", out _)) continue;
                    Dictionary<string, Material> groups = [];
                    if (e.TryGetProperty("gruppi", out var g) && g.ValueKind == JsonValueKind.Object)
                        foreach (var group in g.EnumerateObject())
                            groups[group.Name] = ParseMaterial(group.Name, group.Value, prop.Name, dir);
                    // Group materials get the parent's key as their model name, so Stecca's groups
                    // also get its stretched texture scale.
                    materials[prop.Name] = new(ParseMaterial(prop.Name, e, prop.Name, dir), groups);
                }
            }
        }
        catch (Exception e)
        {
            Log.Add("materiali.json illeggibile (" + e.Message + "): tengo i materiali precedenti");
            return _lastMaterials;
        }

        _lastMaterials = materials;
        return materials;
    }

    /// <summary>
    /// The colour needs at least three numbers, and alpha defaults to 1. Roughness defaults to .5
    /// and metallic to 0. uv_scale takes precedence over tile_m, and a texture path is looked up
    /// first beside the materiali.json that defined it, then in the base folder.
    /// </summary>
    private Material ParseMaterial(string name, JsonElement e, string asset, string dir)
    {
        var c = e.GetProperty("color");
        var color = new Vector4(c[0].GetSingle(), c[1].GetSingle(), c[2].GetSingle(),
            c.GetArrayLength() > 3 ? c[3].GetSingle() : 1);
        float roughness = e.TryGetProperty("roughness", out var r) ? r.GetSingle() : .5f;
        float metallic = e.TryGetProperty("metallic", out var m) ? m.GetSingle() : 0;
        var uvScale = Vector2.One;
        if (e.TryGetProperty("uv_scale", out var u) && u.ValueKind == JsonValueKind.Array && u.GetArrayLength() >= 2)
            uvScale = new(u[0].GetSingle(), u[1].GetSingle());
        else if (e.TryGetProperty("tile_m", out var tile) && tile.GetSingle() > 0)
        {
            // tile_m è il lato della trama in metri: la scala è quante volte si ripete su un metro.
            float per = 1 / tile.GetSingle();
            // Sulla stecca la trama corre allungata lungo X.
            uvScale = asset == "Stecca"
                ? new(0.04f * per, per)
                : new(per, per);
        }

        // These flags turn on only for a JSON true; a string "true" or a number does not count.
        bool fromBase = e.TryGetProperty("emissiveFromBase", out var eb) && eb.ValueKind == JsonValueKind.True;
        var emissive = Vector3.Zero;
        if (e.TryGetProperty("emissive", out var em) && em.ValueKind == JsonValueKind.Array && em.GetArrayLength() >= 3)
            emissive = new(em[0].GetSingle(), em[1].GetSingle(), em[2].GetSingle());
        return new Material(name, color, roughness, metallic)
        {
            Emissive = emissive,
            EmissiveFromBase = fromBase,
            Scoreboard = e.TryGetProperty("tabellone", out var board) && board.ValueKind == JsonValueKind.True,
            HideFromAbove = e.TryGetProperty("nascondiDallAlto", out var tetto) && tetto.ValueKind == JsonValueKind.True,
            BaseColorTexture = Texture("baseColorTexture"),
            NormalTexture = Texture("normalTexture"),
            RoughnessTexture = Texture("roughnessTexture"),
            UvScale = uvScale,
        };

        string? Texture(string key)
        {
            if (!e.TryGetProperty(key, out var path) || path.ValueKind != JsonValueKind.String) return null;
            string here = Path.Combine(dir, path.GetString()!);
            if (File.Exists(here)) return here;
            string general = Path.Combine(Directory, path.GetString()!);
            if (File.Exists(general)) return general;
            Log.Add($"  ! {name}: texture mancante {path.GetString()}");
            return null;
        }
    }

    /// <summary>Le posizioni delle lampade, le sorgenti e i limiti della camera da luci.json.</summary>
    private void LoadLights()
    {
        // Reads the first three numbers of an array; a shorter array throws, and the catch below
        // then drops the whole file.
        Vector3 Vec(JsonElement j) => new(j[0].GetSingle(), j[1].GetSingle(), j[2].GetSingle());
        string? path = Find("luci.json");
        if (path is null) return;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var lamps = new List<Vector3>();
            // "lampade" holds bare positions, kept apart from the full light sources in "luci".
            if (doc.RootElement.TryGetProperty("lampade", out var j))
                foreach (var l in j.EnumerateArray()) lamps.Add(Vec(l));
            var lights = new List<LightDef>();
            // Each property of "luci" is one source, and its name is not used. "position" is
            // required. The defaults are 600 lumen, 4000 K, radius .1, type "disco", straight down
            // and 45 degrees, and size and grid are zero when absent. Any given direction is
            // normalised.
            if (doc.RootElement.TryGetProperty("luci", out var ls))
                foreach (var p in ls.EnumerateObject())
                {
                    var l = p.Value;
                    lights.Add(new(Vec(l.GetProperty("position")),
                        l.TryGetProperty("lumen", out var lm) ? lm.GetSingle() : 600,
                        l.TryGetProperty("kelvin", out var bk) ? bk.GetSingle() : 4000,
                        l.TryGetProperty("raggio", out var rr) ? rr.GetSingle() : .1f,
                        l.TryGetProperty("tipo", out var tp) ? tp.GetString() ?? "disco" : "disco",
                        l.TryGetProperty("direction", out var d) ? Vector3.Normalize(Vec(d)) : -Vector3.UnitY,
                        l.TryGetProperty("angolo", out var an) ? an.GetSingle() : 45,
                        l.TryGetProperty("dimensioni", out var sz) && sz.ValueKind == JsonValueKind.Array && sz.GetArrayLength() >= 2
                            ? new Vector2(sz[0].GetSingle(), sz[1].GetSingle()) : default,
                        l.TryGetProperty("griglia", out var gr) && gr.ValueKind == JsonValueKind.Array && gr.GetArrayLength() >= 2
                            ? new Vector2(gr[0].GetSingle(), gr[1].GetSingle()) : default));
                }

            Vector3? camMin = null, camMax = null;
            // When "camera_limiti" is present, both "min" and "max" must be present, or the file
            // is rejected.
            if (doc.RootElement.TryGetProperty("camera_limiti", out var box))
            {
                camMin = Vec(box.GetProperty("min"));
                camMax = Vec(box.GetProperty("max"));
            }

            // Lights is set only after the whole file has parsed; on any error it stays null and
            // Reload decides whether to restore the last good setup.
            Lights = new(lamps, lights, camMin, camMax);
            Log.Add($"luci.json: {lamps.Count} lampade, {lights.Count} sorgenti");
        }
        catch (Exception e)
        {
            Log.Add("luci.json: " + e.Message);
        }
    }

    /// <summary>Più specifica prima, ma se il file non c'è torna giù alla cartella base — le sale non ripetono i legni.</summary>
    private string? Find(string fileName)
    {
        // In the base folder, names listed in the venue's "senza" are skipped, case-insensitively
        // and without the extension. A venue can remove a base model this way unless its own or
        // the module's folder supplies one. This applies to every lookup, including luci.json and
        // pocket models.
        foreach (string dir in SearchDirectories())
        {
            if (dir == Directory && Excluded.Contains(Path.GetFileNameWithoutExtension(fileName))) continue;
            string p = Path.Combine(dir, fileName);
            if (File.Exists(p)) return p;
        }

        return null;
    }

    public sealed record Venue(string Id, string Name);
    /// <summary>
    /// Mesh and Parts come straight from the importer. ZUp records whether the file was imported
    /// again with Y and Z swapped, and Warnings holds the pivot and size messages from LoadOne.
    /// </summary>
    public sealed record LoadedAsset(AssetDef Def, Mesh Mesh, IReadOnlyList<Mesh> Parts, string File, double UnitsPerMeter, bool ZUp, IReadOnlyList<string> Warnings);
    /// <summary>
    /// The main material plus the per-group materials, keyed by OBJ group name.
    /// </summary>
    private sealed record MaterialEntry(Material Main, Dictionary<string, Material> Groups);
    public sealed record LightSetup(
        IReadOnlyList<Vector3> Lamps, IReadOnlyList<LightDef> Lights,
        Vector3? CameraMin = null, Vector3? CameraMax = null);
    /// <summary>
    /// AngleDeg is in degrees. Size and Grid stay zero when luci.json does not give them.
    /// </summary>
    public sealed record LightDef(
        Vector3 Position, float Lumen, float Kelvin, float Radius, string Type,
        Vector3 Direction, float AngleDeg, Vector2 Size = default, Vector2 Grid = default);
}
