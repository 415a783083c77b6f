using System.Collections.Generic;
using System.Numerics;

namespace Solvafen.Core.Geometry;

/// <summary>
/// Materiale di superficie agnostico dal renderer. I campi texture sono
/// chiavi opzionali: il client decide se risolverle.
/// </summary>
public sealed record Material(
    string Name,
    Vector4 BaseColor,
    float Roughness,
    float Metallic = 0f)
{
    /// <summary>Chiave texture color (albedo); null = colore solido.</summary>
    public string? BaseColorTexture { get; init; }

    /// <summary>Chiave texture normal (tangent-space).</summary>
    public string? NormalTexture { get; init; }

    /// <summary>Chiave texture roughness.</summary>
    public string? RoughnessTexture { get; init; }

    /// <summary>Quanti tile di texture coprono la patch.</summary>
    public Vector2 UvScale { get; init; } = Vector2.One;

    /// <summary>Emissivo additivo.</summary>
    public Vector3 Emissive { get; init; } = Vector3.Zero;

    /// <summary>
    /// Se true, l'emissivo è derivato dal colore base.
    /// </summary>
    public bool EmissiveFromBase { get; init; }

    /// <summary>
    /// Marca le patch del tabellone-scoreboard.
    /// </summary>
    public bool Scoreboard { get; init; }

    /// <summary>
    /// Se true, la patch viene esclusa dalla vista dall'alto.
    /// </summary>
    public bool HideFromAbove { get; init; }
}

/// <summary>
/// Mesh immutabile in termini di geometria: vertici (posizione, normale, uv)
/// e indici triangolati.
/// </summary>
public sealed class Mesh
{
    public Mesh(string name, Material material)
    {
        Name = name;
        Material = material;
        Positions = new List<Vector3>();
        Normals = new List<Vector3>();
        UVs = new List<Vector2>();
        Indices = new List<uint>();
    }

    public string Name { get; }
    public Material Material { get; set; }
    public List<Vector3> Positions { get; }
    public List<Vector3> Normals { get; }
    public List<Vector2> UVs { get; }
    public List<uint> Indices { get; }

    /// <summary>
    /// Positions, Normals and UVs must stay the same length; the returned index is the new vertex's
    /// slot in all three.
    /// </summary>
    public uint AddVertex(Vector3 p, Vector3 n, Vector2 uv)
    {
        Positions.Add(p);
        Normals.Add(n);
        UVs.Add(uv);
        return (uint)(Positions.Count - 1);
    }

    /// <summary>
    /// Indices are not checked against the vertex count.
    /// </summary>
    public void AddTriangle(uint a, uint b, uint c)
    {
        Indices.Add(a);
        Indices.Add(b);
        Indices.Add(c);
    }

    /// <summary>
    /// Aggiunge un quad come 2 triangoli, con normali per faccia (quad di solito piani).
    /// </summary>
    public void AddQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
                        float uScale = 1f, float vScale = 1f)
    {
        // Winding a→b→d gives the face normal; for a unit quad with b−a along +X and d−a along +Y
        // the normal is +Z. Point c is not used, so a non-planar quad gets the normal of triangle
        // a,b,d.
        var n = Vector3.Normalize(Vector3.Cross(b - a, d - a));
        // Normalizing a zero-length cross product yields NaN, so degenerate quads add nothing
        // rather than vertices with NaN normals.
        if (float.IsNaN(n.X)) return;   // quad degenere (lato a lunghezza zero)
        // Each quad gets its own four vertices even if corners coincide with earlier ones, so
        // neighbouring faces keep flat, separate normals.
        var i0 = AddVertex(a, n, new Vector2(0f, 0f));
        var i1 = AddVertex(b, n, new Vector2(uScale, 0f));
        var i2 = AddVertex(c, n, new Vector2(uScale, vScale));
        var i3 = AddVertex(d, n, new Vector2(0f, vScale));
        // Both triangles keep the a→b→c→d order, so they face the same side as n.
        AddTriangle(i0, i1, i2);
        AddTriangle(i0, i2, i3);
    }

    /// <summary>Appende un'altra mesh trasformata.</summary>
    public void Append(Mesh other, Matrix4x4 transform)
    {
        // Incoming indices are shifted by the current vertex count so they point at the copied
        // vertices; this must be read before the loop adds any positions.
        var baseIndex = (uint)Positions.Count;
        for (int i = 0; i < other.Positions.Count; i++)
        {
            Positions.Add(Vector3.Transform(other.Positions[i], transform));
            // TransformNormal ignores translation, and the result is renormalized because scaling
            // changes its length; with non-uniform scale the normal is not exactly perpendicular
            // to the transformed surface.
            Normals.Add(Vector3.Normalize(
                Vector3.TransformNormal(other.Normals[i], transform)));
            UVs.Add(other.UVs[i]);
        }
        // Indices are added without checking they fall inside other's vertex range; an
        // out-of-range index in other stays out of range here.
        foreach (var idx in other.Indices)
            Indices.Add(idx + baseIndex);
    }

    /// <summary>
    /// Empty mesh returns Min = float.MaxValue and Max = float.MinValue on every axis, so Min &gt;
    /// Max; callers must check for this before using the box.
    /// </summary>
    public (Vector3 Min, Vector3 Max) Bounds()
    {
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        foreach (var p in Positions)
        {
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
        }
        return (min, max);
    }
}

/// <summary>Materiali canonici. Il colore è il fallback base.</summary>
public static class Materials
{
    /// <summary>Panno — verde feltro base.</summary>
    public static readonly Material Panno = new(
        "Panno", new Vector4(0.06f, 0.36f, 0.17f, 1f), Roughness: 0.92f);

    /// <summary>Legno / bordo — marrone base.</summary>
    public static readonly Material Legno = new(
        "Legno", new Vector4(0.33f, 0.16f, 0.07f, 1f), Roughness: 0.45f);

    /// <summary>Sfera del Diamante — biancastra lucida.</summary>
    public static readonly Material Diamante = new(
        "Madreperla", new Vector4(0.93f, 0.93f, 0.96f, 1f), Roughness: 0.25f, Metallic: 0.1f);

    /// <summary>Segno del tiro — pietra scura.</summary>
    public static readonly Material Matita = new(
        "Segno_Matita", new Vector4(0.16f, 0.2f, 0.18f, 1f), Roughness: 0.9f);

    /// <summary>Telaio / ripiano del birillaio.</summary>
    public static readonly Material Telaio = new(
        "Telaio", new Vector4(0.22f, 0.11f, 0.05f, 1f), Roughness: 0.55f);

    /// <summary>Bilia Bianca — bianco laccato.</summary>
    public static readonly Material BiliaBianca = new(
        "Bilia_Bianca", new Vector4(0.95f, 0.95f, 0.92f, 1f), Roughness: 0.08f);

    /// <summary>Bilia Gialla — giallo laccato.</summary>
    public static readonly Material BiliaGialla = new(
        "Bilia_Gialla", new Vector4(0.96f, 0.74f, 0.08f, 1f), Roughness: 0.08f);

    /// <summary>Pallino Rosso — rosso laccato.</summary>
    public static readonly Material BiliaRossa = new(
        "Pallino_Rosso", new Vector4(0.78f, 0.04f, 0.04f, 1f), Roughness: 0.08f);

    /// <summary>Birillo Bianco.</summary>
    public static readonly Material BirilloBianco = new(
        "Birillo_Bianco", new Vector4(0.96f, 0.95f, 0.9f, 1f), Roughness: 0.35f);

    /// <summary>Birillo Rosso.</summary>
    public static readonly Material BirilloRosso = new(
        "Birillo_Rosso", new Vector4(0.8f, 0.05f, 0.05f, 1f), Roughness: 0.35f);

    /// <summary>Piano di calpestio esterno.</summary>
    public static readonly Material Pavimento = new(
        "Pavimento", new Vector4(0.25f, 0.22f, 0.2f, 1f), Roughness: 0.8f);
}
