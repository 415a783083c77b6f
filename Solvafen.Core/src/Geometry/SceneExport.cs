/*
 * Writes a set of glTF scene files and a JSON specification file into one directory, and returns
 * their paths in the order they are written. ExportAll builds the table, ball and pin meshes
 * through Models once and reuses the same mesh objects across the separate files and the combined
 * reference scene. Positions use Y up with the origin on the cloth surface, so balls are raised by
 * their radius and pins sit at height zero. SpecJson also works on its own and gathers
 * measurements from the three specs, from PinGeometry and from Spots.
 */
using Solvafen.Core.Specs;
using Solvafen.Core.Physics;
using System.Text.Json;
using System.Text.Encodings.Web;

namespace Solvafen.Core.Geometry;

/// <summary>
/// Esporta le superfici in glTF 2.0 e genera il file delle specifiche:
///  - solvafen_tavolo.gltf: un nodo per ogni mesh del tavolo.
///  - solvafen_bilie.gltf: bianca/gialla/rossa con origine al centro.
///  - solvafen_birilli.gltf: bianco/rosso con origine alla base.
///  - solvafen_scena_riferimento.gltf: tutti gli elementi piazzati.
///  - solvafen_specifiche.json.
/// Sistema: Y in alto, 1 unità = 1 metro.
/// </summary>
public static class SceneExport
{
    public static IReadOnlyList<string> ExportAll(string directory,
        TableSpec? table = null, BallSpec? ball = null, PinSpec? pin = null)
    {
        // Each missing spec falls back to a default-constructed one, so a call with only a
        // directory still exports everything. CreateDirectory does nothing if the directory
        // already exists.
        table ??= new TableSpec(); ball ??= new BallSpec(); pin ??= new PinSpec();
        Directory.CreateDirectory(directory);
        var files = new List<string>();

        // Each key of the table collection becomes a node name. The identity transform leaves
        // every mesh exactly where Models placed it.
        var tavolo = Models.Table(table);
        string fT = Path.Combine(directory, "solvafen_tavolo.gltf");
        GltfExporter.Export(fT, tavolo.Select(kv => new GltfExporter.Node(kv.Key, kv.Value, System.Numerics.Matrix4x4.Identity)), "Solvafen.Core");
        files.Add(fT);

        var bn = Models.Ball(ball, Materials.BiliaBianca);
        var bg = Models.Ball(ball, Materials.BiliaGialla);
        var br = Models.Ball(ball, Materials.BiliaRossa);
        string fB = Path.Combine(directory, "solvafen_bilie.gltf");
        // Lifting each ball by its radius puts its centre-origin sphere on the cloth at Y = 0.
        // Along X the white ball sits at -0.1 m, the yellow at 0 and the red at +0.1 m, so they
        // sit side by side without overlapping.
        float r = (float)ball.Radius;
        GltfExporter.Export(fB, new[] {
            new GltfExporter.Node("Bilia_Bianca", bn, System.Numerics.Matrix4x4.CreateTranslation(-0.1f, r, 0)),
            new GltfExporter.Node("Bilia_Gialla", bg, System.Numerics.Matrix4x4.CreateTranslation(0, r, 0)),
            new GltfExporter.Node("Pallino_Rosso", br, System.Numerics.Matrix4x4.CreateTranslation(0.1f, r, 0)),
        }, "Solvafen.Core");
        files.Add(fB);

        // The pin origin is at its base, so neither pin is raised. The red one is shifted 0.02 m
        // along X so the two are not drawn in the same place.
        var pb = Models.Pin(pin, Materials.BirilloBianco);
        var pr = Models.Pin(pin, Materials.BirilloRosso);
        string fP = Path.Combine(directory, "solvafen_birilli.gltf");
        GltfExporter.Export(fP, new[] {
            new GltfExporter.Node("Birillo_Bianco", pb, System.Numerics.Matrix4x4.Identity),
            new GltfExporter.Node("Birillo_Rosso", pr, System.Numerics.Matrix4x4.CreateTranslation(0.02f, 0, 0)),
        }, "Solvafen.Core");
        files.Add(fP);

        // ---- scena di riferimento: TUTTI gli elementi piazzati ----
        var scene = new List<GltfExporter.Node>(tavolo.Select(kv =>
            new GltfExporter.Node(kv.Key, kv.Value, System.Numerics.Matrix4x4.Identity)));

        // Every castle spot gets a pin node named after its index and kind. The Centrale spot
        // takes the red mesh and all others the white one. The 2D PositionXZ maps its X to scene X
        // and its Y to scene Z.
        foreach (var sp in Spots.Castello(Spots.CastelloPitch))
            scene.Add(new GltfExporter.Node($"Birillo_{sp.Index}_{sp.Kind}",
                sp.Kind == PinKind.Centrale ? pr : pb,
                System.Numerics.Matrix4x4.CreateTranslation(sp.PositionXZ.X, 0, sp.PositionXZ.Y)));

        // The sign argument picks one half of the table: +1 places the red ball and the yellow
        // ball, and -1 places the white ball.
        var pal = Spots.CentroQuadrato(table, 1); var burla = Spots.Penitenza(table, 1);
        var bianca = Spots.CentroQuadrato(table, -1);
        scene.Add(new GltfExporter.Node("Pallino_Rosso", br, System.Numerics.Matrix4x4.CreateTranslation(pal.X, r, pal.Y)));
        scene.Add(new GltfExporter.Node("Bilia_Gialla", bg, System.Numerics.Matrix4x4.CreateTranslation(burla.X, r, burla.Y)));
        scene.Add(new GltfExporter.Node("Bilia_Bianca", bn, System.Numerics.Matrix4x4.CreateTranslation(bianca.X, r, bianca.Y)));

        string fS = Path.Combine(directory, "solvafen_scena_riferimento.gltf");
        GltfExporter.Export(fS, scene, "Solvafen.Core");
        files.Add(fS);

        string fJ = Path.Combine(directory, "solvafen_specifiche.json");
        // The JSON file is written last, so it is also the last path in the returned list.
        File.WriteAllText(fJ, SpecJson(table, ball, pin));
        files.Add(fJ);
        return files;
    }

    /// <summary>
    /// The anonymous object's property names become the JSON keys exactly as written, including
    /// non-ASCII ones. Some values are fixed literals and the rest come from the specs, PinGeometry
    /// and Spots.
    /// </summary>
    public static string SpecJson(TableSpec table, BallSpec ball, PinSpec pin)
    {
        var g = new PinGeometry(pin);
        var spec = new
        {
            fonte = "FIBiS - Regolamento di gioco 5 Birilli / 9 Birilli Solvafen / Tutti doppi (agg. 31.07.2022)",
            unita = new { lunghezze = "metri", asseX = "destrorso, +Y alto, +X asse lungo verso il quadrato superiore, +Z asse corto", origine = "centro del rettangolo di gioco, sulla superficie del panno" },
            tavolo = new { panno_giocabile_mm = new[] { table.PlayLength, table.PlayWidth }, spessore_panno_m = 0.005,
                sponda_naso_h_m = table.CushionNoseHeight, sponda_gomma_spess_m = table.CushionRubberWidth,
                gomma = "K79, Shore A 40 ±2", sponda_legno_largh_m = table.RailWidth, fascia_sup_h_m = table.RailTopHeight,
                lastra_spess_m = table.SlateThickness, altezza_pavimento_m = table.HeightFromFloor,
                diamanti_distanza_m = table.DiamondSpacing, marcatura_quadrato_m = new[] { 0.3, 0.45 }, raggio_gole_mm = 500, segni_panno_lungh_m = 1.0, segni_sponda_lungh_mm = 600 },
            bilie = new { diametro_m = ball.Diameter, tolleranza_diametro_m = new[] { 0.061, 0.0615 }, massa_kg = ball.Mass, tolleranza_massa_kg = new[] { 0.205, 0.215 }, variante = new[] { "bianca", "gialla", "rossa (pallino)" } },
            birillo = new { altezza_m = pin.Height, testa_sfera_diam_m = pin.HeadDiameter,
                metà_inferiore_diam_m = pin.BellyDiameter, base_diam_m = pin.BaseDiameter, massa_kg = pin.Mass,
                altezza_com_m = g.ComHeight,
                profilo_y_raggio_m = pin.Profile.Select(p => new[] { p.Y, p.R }),
                diagonale_quadrato_sup_m = 0.066, disposizione = "croce greca: centrale rosso, 4 interni a 66 mm, 4 esterni a 132 mm sugli assi", interni = Spots.Castello(Spots.CastelloPitch).Select(s => new { s.Index, kind = s.Kind.ToString(), x = s.PositionXZ.X, z = s.PositionXZ.Y }) },
            origini = new { espulsore_pallino = new[] { Spots.Penitenza(table, 1).X, Spots.Penitenza(table, 1).Y }, espulsore_burla = new[] { Spots.Penitenza(table, -1).X, Spots.Penitenza(table, -1).Y }, bilia_centrale = new[] { Spots.CentroQuadrato(table, 1).X, Spots.CentroQuadrato(table, 1).Y }, bilia_pallino = new[] { Spots.CentroQuadrato(table, -1).X, Spots.CentroQuadrato(table, -1).Y } },
            file_glb = new
            {
                tavolo = new[] { "Panno", "Sponde_Gomma", "Sponde_Legno", "Diamanti", "Segni_Panno", "Telaio" },
                bilie = new[] { "Bilia_Bianca", "Bilia_Gialla", "Pallino_Rosso" },
                birilli = new[] { "Birillo_Bianco", "Birillo_Rosso" },
                nota = "Origine bilia = centro sfera. Origine birillo = centro della base d'appoggio, asse +Y."
            }
        };
        return JsonSerializer.Serialize(spec, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }
}
