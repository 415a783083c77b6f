using System.Globalization;
using System.Numerics;

namespace Solvafen.Core.Geometry;

/// <summary>Importer OBJ (Wavefront, ASCII) → mesh interno.</summary>
public static class ObjImporter
{
    public sealed record Options
    {
        /// <summary>Quante unità del file fanno un metro (override);
        /// null = autodetect.</summary>
        public double? UnitsPerMeter { get; init; }
        /// <summary>Dimensione attesa del modello per l'auto-detect, in metri.
        /// null o ≤ 0 = oltre 200 unità il file è in mm, altrimenti in m.</summary>
        public double? ExpectedSize { get; init; }
        /// <summary>Il file è Z-up (Blender): ruota in Y-up.</summary>
        public bool ZUp { get; init; }
        /// <summary>Normali assenti nel file: angolo oltre cui la normale viene
        /// squadrata (spigoli) invece che mediata.</summary>
        public float CreaseAngleDegrees { get; init; } = 40f;
    }

    public sealed record Result(Mesh Mesh, IReadOnlyList<Mesh> Parts,
        double UnitsPerMeter, bool HadNormals, bool HadUVs);

    /// <summary>Carica un file .obj in un'unica <see cref="Mesh"/> col materiale
    /// fornito; ogni gruppo "usemtl" diventa una parte. Le unità del file
    /// (<see cref="Result.UnitsPerMeter"/>) sono autodetectate tra m/cm/mm/pollici
    /// oppure date con <see cref="Options.UnitsPerMeter"/>. Con
    /// <see cref="Options.ZUp"/> ruota in Y-up. Triangolazione a ventaglio che
    /// accetta n≥3. Senza normali del file: normali per triangolo mediate tra le
    /// facce adiacenti entro <see cref="Options.CreaseAngleDegrees"/>.</summary>
    public static Result Load(string path, Material material, Options? options = null)
        => Load(path, _ => material, options);

    public static Result Load(string path, Func<string?, Material> materialFor, Options? options = null)
    {
        options ??= new Options();
        var inv = CultureInfo.InvariantCulture;
        var pos = new List<Vector3>();
        var uvs = new List<Vector2>();
        var nrm = new List<Vector3>();
        var faces = new List<(int v, int t, int n)>();
        var faceMat = new List<int>();
        // Group 0 is the null material, for faces that come before any "usemtl".
        var matNames = new List<string?> { null };
        int group = 0;
        bool hadNormals = false, hadUVs = false;
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            // Short lines and comments are dropped, so tok[0] always exists.
            if (line.Length < 2 || line[0] == '#') continue;
            var tok = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (tok[0])
            {
                case "v":
                    pos.Add(new Vector3(float.Parse(tok[1], inv), float.Parse(tok[2], inv), float.Parse(tok[3], inv)));
                    break;
                case "vt":
                    // A "vt" line with only u gets v = 0.
                    uvs.Add(new Vector2(float.Parse(tok[1], inv), tok.Length > 2 ? float.Parse(tok[2], inv) : 0f));
                    break;
                case "vn":
                    nrm.Add(new Vector3(float.Parse(tok[1], inv), float.Parse(tok[2], inv), float.Parse(tok[3], inv)));
                    break;
                case "usemtl":
                    var name = tok.Length > 1 ? string.Join(' ', tok[1..]) : "";
                    group = matNames.IndexOf(name);
                    // Repeating a material name reuses its group, so scattered blocks with the
                    // same material end up in one part.
                    if (group < 0) { matNames.Add(name); group = matNames.Count - 1; }
                    break;
                case "f":
                    var corners = new List<(int v, int t, int n)>();
                    for (int i = 1; i < tok.Length; i++)
                    {
                        var p = tok[i].Split('/');
                        int v = Index(int.Parse(p[0], inv), pos.Count);
                        int t = p.Length > 1 && p[1].Length > 0 ? Index(int.Parse(p[1], inv), uvs.Count) : -1;
                        int n = p.Length > 2 && p[2].Length > 0 ? Index(int.Parse(p[2], inv), nrm.Count) : -1;
                        corners.Add((v, t, n));
                    }
                    // ventaglio: un poligono con n lati = (n−2) triangoli
                    for (int i = 1; i + 1 < corners.Count; i++)
                    {
                        faces.Add(corners[0]); faces.Add(corners[i]); faces.Add(corners[i + 1]);
                        // faceMat runs parallel to faces, one entry per corner, so each group can
                        // be filtered by index.
                        faceMat.Add(group); faceMat.Add(group); faceMat.Add(group);
                    }
                    break;
            }
        }
        // The check comes before unit detection, so the bounding box is never computed on an empty
        // list.
        if (pos.Count == 0 || faces.Count == 0)
            throw new InvalidDataException($"{Path.GetFileName(path)}: nessun poligono");
        if (options.ZUp)
        {
            // Turns (x, y, z) into (x, z, −y), so Z-up (0, 0, 1) becomes (0, 1, 0). Normals get
            // the same turn so they stay aligned with the positions.
            for (int i = 0; i < pos.Count; i++) pos[i] = new Vector3(pos[i].X, pos[i].Z, -pos[i].Y);
            for (int i = 0; i < nrm.Count; i++) nrm[i] = new Vector3(nrm[i].X, nrm[i].Z, -nrm[i].Y);
        }
        double units = options.UnitsPerMeter ?? DetectUnits(pos, options.ExpectedSize);
        // Units per metre become a factor. For mm, 1000 gives 0.001.
        float scale = (float)(1.0 / units);
        for (int i = 0; i < pos.Count; i++) pos[i] *= scale;   // tutto in metri
        // File normals are used only if every corner has one. Otherwise all normals are computed,
        // so a part never mixes the two kinds.
        hadNormals = nrm.Count > 0 && faces.All(c => c.n >= 0);
        hadUVs = uvs.Count > 0 && faces.All(c => c.t >= 0);
        // OBJ indices are 1-based, and negative ones count back from the elements read so far.
        // With 10 vertices read, 3 maps to 2 and -1 maps to 9.
        static int Index(int k, int count) => k > 0 ? k - 1 : count + k;

        var mesh = new Mesh(Path.GetFileNameWithoutExtension(path), materialFor(null));
        var parts = new List<Mesh>();
        for (int m = 0; m < matNames.Count; m++)
        {
            var sel = new List<(int v, int t, int n)>();
            for (int i = 0; i < faces.Count; i++) if (faceMat[i] == m) sel.Add(faces[i]);
            // Groups with no faces are skipped, for example group 0 when the file opens with
            // "usemtl".
            if (sel.Count == 0) continue;
            var part = new Mesh(matNames[m] ?? mesh.Name, materialFor(matNames[m]));
            Build(part, sel);
            parts.Add(part);
            mesh.Append(part, Matrix4x4.Identity);
        }
        return new Result(mesh, parts, units, hadNormals, hadUVs);

        // facce già in metri e Y-up, un gruppo alla volta
        void Build(Mesh m, List<(int v, int t, int n)> list)
        {
            if (hadNormals)
            {
                var cache = new Dictionary<(int, int, int), uint>();
                foreach (var c in list)
                {
                    // The normal index is part of the key, so a position used with different
                    // normals or UVs becomes separate vertices, and hard edges from the file stay
                    // hard.
                    var key = (c.v, hadUVs ? c.t : -1, c.n);     // normale nella chiave
                    if (!cache.TryGetValue(key, out uint idx))
                    {
                        var uv = hadUVs ? uvs[c.t] : PlanarUV(pos[c.v], Vector3.Normalize(nrm[c.n]));
                        cache[key] = idx = m.AddVertex(pos[c.v], Vector3.Normalize(nrm[c.n]), uv);
                    }
                    m.Indices.Add(idx);
                }
            }
            else
            {
                // The angle becomes a cosine for dot-product tests. The default of 40° gives about
                // 0.766.
                BuildWithCreases(m, pos, list, hadUVs ? uvs : null,
                    MathF.Cos(options.CreaseAngleDegrees * MathF.PI / 180f));
            }
        }
    }

    /// <summary>Sceglie tra m/cm/mm/pollici l'unità che porta il lato maggiore del
    /// bounding box più vicino (in scala logaritmica) a <paramref name="expected"/>
    /// metri. Senza misura attesa: oltre 200 unità mm, altrimenti m.</summary>
    private static double DetectUnits(List<Vector3> pos, double? expected)
    {
        var lo = new Vector3(float.MaxValue);
        var hi = new Vector3(float.MinValue);
        foreach (var p in pos) { lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }
        var size = hi - lo;
        double maxSide = Math.Max(size.X, Math.Max(size.Y, size.Z));
        var candidates = new[] { 1.0, 100.0, 1000.0, 39.37007874015748 };
        // With no usable expected size: a side of 250 gives mm (1000), and a side of 150 stays in
        // metres.
        if (expected is not double exp || exp <= 0) return maxSide > 200 ? 1000 : 1;
        // Picks the unit whose size in metres is closest to the expected size by ratio, not
        // difference. With a 1800-unit side and 1.8 expected, mm gives 1.8/1.8 and a log of 0.
        return candidates.MinBy(u => Math.Abs(Math.Log(maxSide / u / exp)));
    }

    /// <summary>Proiezione planare sul piano perpendicolare all'asse dominante
    /// della normale.</summary>
    private static Vector2 PlanarUV(Vector3 p, Vector3 n)
    {
        var a = Vector3.Abs(n);
        if (a.Y >= a.X && a.Y >= a.Z) return new Vector2(p.X, p.Z);
        return a.X >= a.Z ? new Vector2(p.Z, p.Y) : new Vector2(p.X, p.Y);
    }

    /// <summary>Normali per vertice mediate, pesate per area, sui triangoli che
    /// condividono la posizione entro l'angolo di piega; vertici con normale
    /// diversa restano distinti. UV dal file o da <see cref="PlanarUV"/>.</summary>
    private static void BuildWithCreases(Mesh mesh, List<Vector3> pos,
        List<(int v, int t, int n)> corners, List<Vector2>? uvs, float cosCrease)
    {
        int triCount = corners.Count / 3;
        var triNormal = new Vector3[triCount];
        var triArea = new float[triCount];
        var byPos = new List<int>?[pos.Count];
        for (int t = 0; t < triCount; t++)
        {
            var p0 = pos[corners[3 * t].v];
            var p1 = pos[corners[3 * t + 1].v];
            var p2 = pos[corners[3 * t + 2].v];
            // The cross product's length is twice the triangle area. Using it as the weight keeps
            // the ratios between areas the same.
            var cross = Vector3.Cross(p1 - p0, p2 - p0);
            float len = cross.Length();
            // A degenerate triangle gets an arbitrary normal but an area of 0, so it adds nothing
            // to its neighbours' averages.
            triNormal[t] = len > 0 ? cross / len : Vector3.UnitY;
            triArea[t] = len;
            for (int i = 0; i < 3; i++) (byPos[corners[3 * t + i].v] ??= new List<int>()).Add(t);
        }
        var cache = new Dictionary<(int v, Vector3 n, int t), uint>();
        for (int t = 0; t < triCount; t++)
        for (int i = 0; i < 3; i++)
        {
            var c = corners[3 * t + i];
            var sum = Vector3.Zero;                                // media pesata dei triangoli adiacenti entro l'angolo
            foreach (int o in byPos[c.v]!)
                if (Vector3.Dot(triNormal[o], triNormal[t]) >= cosCrease) sum += triNormal[o] * triArea[o];
            var normal = sum.LengthSquared() > 0 ? Vector3.Normalize(sum) : triNormal[t];
            // Rounding to 4 decimals lets normals that differ only by float noise share one
            // vertex. The unrounded normal is still the one stored.
            var snap = new Vector3(MathF.Round(normal.X, 4), MathF.Round(normal.Y, 4), MathF.Round(normal.Z, 4));
            var key = (c.v, snap, uvs != null ? c.t : -1);
            if (!cache.TryGetValue(key, out uint idx))
                cache[key] = idx = mesh.AddVertex(pos[c.v], normal,
                    uvs != null ? uvs[c.t] : PlanarUV(pos[c.v], normal));
            mesh.Indices.Add(idx);
        }
    }
}
