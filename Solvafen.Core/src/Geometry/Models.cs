/*
 * Builds every render mesh for the game from spec measurements, with y = 0 as the cloth plane and
 * the cushion line at ±HalfLength on x and ±HalfWidth on z. The ball is a latitude–longitude
 * sphere, the pin is a lathe of its profile, and each rail is a cross-section swept around the
 * four cushion lines by ExtrudeRing. Table collects the cloth, cushions, rails, diamonds, pencil
 * marks and frame into a dictionary keyed by the same part names as the meshes. Several builders
 * end with FixWinding, which re-orders each triangle to agree with the normal already stored on
 * its first vertex, so their normals must be set before it runs.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Solvafen.Core.Games;
using Solvafen.Core.Specs;

namespace Solvafen.Core.Geometry;

// I modelli delle note: sempre dalle misure. La bilia è una sfera, il birillo un solido di
// rotazione (la sezione dà il profilo), le sponde sono profili estrusi lungo i quattro lati del panno.
public static class Models
{
    /// <summary>
    /// Lays out (rings+1) rows of (segments+1) vertices, so the seam column is duplicated and u
    /// runs from 0 to 1 without wrapping. The defaults give 41 × 65 = 2665 vertices. Row 0 sits at
    /// the top pole (theta 0, y = +r) and the last row at the bottom pole.
    /// </summary>
    public static Mesh Ball(BallSpec spec, Material material, int segments = 64, int rings = 40)
    {
        var mesh = new Mesh("Bilia", material);
        float r = (float)spec.Radius;
        for (int y = 0; y <= rings; y++)
        {
            float v = (float)y / rings;
            float theta = v * MathF.PI;
            for (int x = 0; x <= segments; x++)
            {
                float u = (float)x / segments;
                float phi = u * MathF.PI * 2f;
                // On a sphere centred at the origin, the unit direction is both the normal and,
                // once scaled by r, the position.
                var n = new Vector3(MathF.Sin(theta) * MathF.Cos(phi), MathF.Cos(theta), MathF.Sin(theta) * MathF.Sin(phi));
                mesh.AddVertex(n * r, n, new Vector2(u, v));
            }
        }
        for (int y = 0; y < rings; y++)
            for (int x = 0; x < segments; x++)
            {
                // Row stride is segments+1. With 64 segments, quad (y=1, x=0) uses a=65, b=66,
                // c=130, d=131. The quads at the poles collapse to zero-area triangles because
                // every vertex in those rows coincides.
                uint a = (uint)(y * (segments + 1) + x);
                uint b = a + 1;
                uint c = a + (uint)segments + 1;
                uint d = c + 1;
                mesh.AddTriangle(a, b, c);
                mesh.AddTriangle(b, d, c);
            }
        return mesh;
    }

    public static Mesh Pin(PinSpec spec, Material material, int segments = 40)
    {
        var mesh = new Mesh("Birillo", material);
        var p = spec.Profile;
        // The cap vertices sit at y = 0 with normal −Y, so the fan faces down. Its ring uses
        // p[0].R, whatever p[0].Y is.
        uint centerTop = mesh.AddVertex(Vector3.Zero, -Vector3.UnitY, new Vector2(.5f, .5f));
        // The index of the first ring vertex is read before the ring is added, so the fan indices
        // below stay valid however many vertices the mesh already holds.
        uint topRing = (uint)mesh.Positions.Count;
        for (int i = 0; i <= segments; i++)
        {
            float a = i * MathF.PI * 2f / segments;
            var n = new Vector3(MathF.Cos(a), 0, MathF.Sin(a)) * (float)p[0].R;
            mesh.AddVertex(n, -Vector3.UnitY, new Vector2(.5f + MathF.Cos(a) / 2, .5f + MathF.Sin(a) / 2));
        }
        for (int i = 0; i < segments; i++) mesh.AddTriangle(centerTop, topRing + (uint)i, topRing + (uint)i + 1);
        uint ringStart = (uint)mesh.Positions.Count;
        for (int i = 0; i < p.Count; i++)
        {
            // Normale del solido di rotazione: perpendicolare alla sezione, presa tra il punto
            // precedente e il seguente del profilo (in raggio e altezza).
            var a = p[Math.Max(i - 1, 0)];
            // The neighbours are clamped at both ends, so the first and last profile points use a
            // one-sided difference instead of a central one.
            var b = p[Math.Min(i + 1, p.Count - 1)];
            float dr = (float)(b.R - a.R), dy = (float)(b.Y - a.Y);
            // This rotates the (dr, dy) tangent by −90°. For a straight vertical wall, dr = 0 and
            // dy > 0, which gives (1, 0): purely radial and pointing outward. A profile that
            // climbs while narrowing tilts the normal upward.
            var outward = Vector2.Normalize(new Vector2(dy, -dr));
            for (int j = 0; j <= segments; j++)
            {
                float ang = j * MathF.PI * 2 / segments;
                var dir = new Vector3(MathF.Cos(ang), 0, MathF.Sin(ang));
                var v = dir * (float)p[i].R + Vector3.UnitY * (float)p[i].Y;
                var n = Vector3.Normalize(dir * outward.X + Vector3.UnitY * outward.Y);
                // The texture v is the profile height as a fraction of spec.Height, so v = 1 falls
                // at y = Height.
                mesh.AddVertex(v, n, new Vector2((float)j / segments, (float)(p[i].Y / spec.Height)));
            }
        }
        for (int i = 0; i < p.Count - 1; i++)
            for (int j = 0; j < segments; j++)
            {
                uint a = ringStart + (uint)(i * (segments + 1) + j);
                uint b = a + 1;
                uint c = a + (uint)segments + 1;
                uint d = c + 1;
                // The lateral quads use the order (a, c, b) / (b, c, d), the reverse of Ball's
                // rows, because here the rows climb in y from the base instead of descending from
                // the top.
                mesh.AddTriangle(a, c, b);
                mesh.AddTriangle(b, c, d);
            }
        return mesh;
    }

    // Il profilo della sponda di legno: (distanza dal bordo del panno, altezza), dal piano
    // della sponda al naso smussato e giù fino alla scarpa.
    public static (float, float)[] RailProfile(TableSpec t)
    {
        // The points run from the cushion-rubber edge across the flat rail top, down a 6 mm
        // chamfered nose at the outer edge, and on to the base at −0.13. The base is the height
        // where the frame apron's top face sits.
        return new (float, float)[]
        {
            ((float)t.CushionRubberWidth, (float)t.RailTopHeight),
            ((float)t.RailWidth - 0.006f, (float)t.RailTopHeight),
            ((float)t.RailWidth - 0.0015f, (float)t.RailTopHeight - 0.0025f),
            ((float)t.RailWidth, (float)t.RailTopHeight - 0.008f),
            ((float)t.RailWidth, -0.13f),
            ((float)t.RailWidth - 0.03f, -0.13f)
        };
    }

    // Il profilo della gomma: (distanza dal bordo del panno, altezza).
    public static readonly (float, float)[] CushionProfile = new (float, float)[]
    {
        (0.0125f, 0f),
        (0.004f, 0.028f),
        (0f, 0.037f),
        (0.0035f, 0.0398f),
        (0.05f, 0.044f)
    };

    /// <summary>
    /// Each value is a separate mesh with its own material. When spots, linesX or marks is null,
    /// ClothMarks falls back to its defaults.
    /// </summary>
    public static Dictionary<string, Mesh> Table(TableSpec t, IReadOnlyList<Vector2>? spots = null, IReadOnlyList<float>? linesX = null, ClothMarks? marks = null)
    {
        var parts = new Dictionary<string, Mesh>();
        float cx = (float)t.HalfLength, cz = (float)t.HalfWidth, rubber = (float)t.CushionRubberWidth;

        // Il panno arriva fin sotto la gomma delle sponde.
        var cloth = new Mesh("Panno", Materials.Panno);
        // The cloth reaches rubber-width past the cushion line on every side, so it continues
        // under the cushion, whose foot lies 12.5 mm outside that line.
        cloth.AddQuad(new Vector3(-cx - rubber, 0, cz + rubber), new Vector3(cx + rubber, 0, cz + rubber),
            new Vector3(cx + rubber, 0, -cz - rubber), new Vector3(-cx - rubber, 0, -cz - rubber),
            (cx + rubber) * 2, (cz + rubber) * 2);
        // The normals are forced straight up so that FixWinding turns both triangles of the quad
        // to face +Y.
        for (int i = 0; i < cloth.Normals.Count; i++) cloth.Normals[i] = Vector3.UnitY;
        FixWinding(cloth);
        parts["Panno"] = cloth;

        // Each interior point lies inside its own cross-section. For the wood, that is midway
        // between the rubber edge and the rail's outer edge, 5 cm below the cloth.
        parts["Sponde_Gomma"] = ExtrudeRing("Sponde_Gomma", Materials.Panno, CushionProfile, cx, cz, new Vector2(0.04f, 0.01f));
        parts["Sponde_Legno"] = ExtrudeRing("Sponde_Legno", Materials.Legno, RailProfile(t), cx, cz,
            new Vector2((float)(t.CushionRubberWidth + t.RailWidth) / 2f, -0.05f));

        parts["Diamanti"] = Diamonds(t);
        parts["Segni_Panno"] = ClothMarks(t, spots, linesX, marks);
        parts["Telaio"] = Frame(t);
        return parts;
    }

    // Estrude un profilo (distanza dal bordo del panno, altezza) lungo i quattro lati del panno.
    // `interior` è un punto dentro la sezione: le normali guardano dalla parte opposta.
    private static Mesh ExtrudeRing(string name, Material mat, (float, float)[] profile, float hl, float hw, Vector2 interior)
    {
        var m = new Mesh(name, mat);
        // Each side holds its centre on the cushion line, its outward axis, the axis along the
        // line, and its half-length.
        var sides = new (Vector3 Center, Vector3 Out, Vector3 Tangent, float Length)[]
        {
            (new Vector3(hl, 0, 0), Vector3.UnitX, Vector3.UnitZ, hw),
            (new Vector3(-hl, 0, 0), -Vector3.UnitX, Vector3.UnitZ, hw),
            (new Vector3(0, 0, hw), Vector3.UnitZ, Vector3.UnitX, hl),
            (new Vector3(0, 0, -hw), -Vector3.UnitZ, Vector3.UnitX, hl)
        };
        foreach (var (center, outward, tangent, len) in sides)
        {
            // The half-length grows with d, so neighbouring sides meet on the diagonal. At
            // distance d, the +X side's end (hl+d, y, hw+d) is the same point as the +Z side's
            // end, which gives mitred corners.
            Vector3 at(float d, float y, float u) => center + outward * d + Vector3.UnitY * y + tangent * u * (len + d);
            for (int i = 0; i < profile.Length - 1; i++)
            {
                var (d0, y0) = profile[i];
                var (d1, y1) = profile[i + 1];
                Vector3 p0 = at(d0, y0, -1), p1 = at(d0, y0, 1), p2 = at(d1, y1, 1), p3 = at(d1, y1, -1);
                var edge = new Vector2(d1 - d0, y1 - y0);
                var n2 = Vector2.Normalize(new Vector2(-edge.Y, edge.X));
                var mid = new Vector2((d0 + d1) / 2, (y0 + y1) / 2);
                // The segment's 2D normal is flipped when it points toward the interior point, so
                // every face of the section faces outward.
                if (Vector2.Dot(n2, mid - interior) < 0) n2 = -n2;
                var normal = Vector3.Normalize(outward * n2.X + Vector3.UnitY * n2.Y);
                // The vertex order is chosen so the face's geometric normal agrees with the
                // section normal. The section normal itself is used only for this test.
                if (Vector3.Dot(Vector3.Cross(p1 - p0, p3 - p0), normal) < 0)
                    m.AddQuad(p0, p3, p2, p1, len * 2, 0.05f);
                else
                    m.AddQuad(p0, p1, p2, p3, len * 2, 0.05f);
            }
        }
        return m;
    }

    // Gira i triangoli che non guardano dalla parte della normale del loro primo vertice.
    private static void FixWinding(Mesh m)
    {
        // Triangles are read in steps of three indices. A triangle whose cross product points
        // against its first vertex's normal gets its last two indices swapped.
        for (int i = 0; i < m.Indices.Count; i += 3)
        {
            Vector3 a = m.Positions[(int)m.Indices[i]], b = m.Positions[(int)m.Indices[i + 1]], c = m.Positions[(int)m.Indices[i + 2]];
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), m.Normals[(int)m.Indices[i]]) < 0)
                (m.Indices[i + 1], m.Indices[i + 2]) = (m.Indices[i + 2], m.Indices[i + 1]);
        }
    }

    private static Mesh Diamonds(TableSpec t)
    {
        var m = new Mesh("Diamanti", Materials.Diamante);
        void diamond(Vector3 c, Vector3 along)
        {
            // For a diamond along +X, across is UnitY × UnitX = −Z. The shape is 14 mm long and 7
            // mm wide.
            Vector3 across = Vector3.Cross(Vector3.UnitY, along);
            float s = 0.007f;
            Vector3 p0 = c + along * s, p1 = c + across * s * 0.5f, p2 = c - along * s, p3 = c - across * s * 0.5f;
            uint i0 = m.AddVertex(p0, Vector3.UnitY, new Vector2(1, .5f)), i1 = m.AddVertex(p1, Vector3.UnitY, new Vector2(.5f, 1));
            uint i2 = m.AddVertex(p2, Vector3.UnitY, new Vector2(0, .5f)), i3 = m.AddVertex(p3, Vector3.UnitY, new Vector2(.5f, 0));
            m.AddTriangle(i0, i2, i1); m.AddTriangle(i0, i3, i2);
        }
        float cx = (float)t.HalfLength, cz = (float)t.HalfWidth, spacing = (float)t.DiamondSpacing;
        // This is the midpoint between the rail profile's first point (the rubber width) and its
        // outer edge, so the diamonds sit centred on the flat rail top.
        float half = (float)(t.CushionRubberWidth + t.RailWidth) / 2f;
        // There are seven diamonds on each long rail, spaced spacing apart and centred on x = 0,
        // and three on each short rail. They are lifted 0.3 mm so they do not share the rail
        // surface.
        for (int i = -3; i <= 3; i++)
        {
            diamond(new Vector3(i * spacing, (float)t.RailTopHeight + 0.0003f, cz + half), Vector3.UnitX);
            diamond(new Vector3(i * spacing, (float)t.RailTopHeight + 0.0003f, -cz - half), Vector3.UnitX);
        }
        for (int z = -1; z <= 1; z++)
        {
            diamond(new Vector3(cx + half, (float)t.RailTopHeight + 0.0003f, z * spacing), Vector3.UnitZ);
            diamond(new Vector3(-cx - half, (float)t.RailTopHeight + 0.0003f, z * spacing), Vector3.UnitZ);
        }
        FixWinding(m);
        return m;
    }

    // I segni a matita sul panno: i punti, le linee (tratteggiate o continue) e gli archi.
    private static Mesh ClothMarks(TableSpec t, IReadOnlyList<Vector2>? spots, IReadOnlyList<float>? linesX, ClothMarks? marks)
    {
        var m = new Mesh("Segni_Panno", Materials.Matita);
        void disc(Vector2 pos, float r)
        {
            // The marks float 0.15 mm above the cloth. Each disc is a 20-sector fan whose ring
            // repeats its first vertex at i = 20 to close the circle.
            uint c = m.AddVertex(new Vector3(pos.X, 0.00015f, pos.Y), Vector3.UnitY, new Vector2(.5f, .5f));
            uint start = (uint)m.Positions.Count;
            for (int i = 0; i <= 20; i++)
            {
                float a = i * MathF.PI * 2f / 20;
                m.AddVertex(new Vector3(pos.X + r * MathF.Cos(a), 0.00015f, pos.Y + r * MathF.Sin(a)), Vector3.UnitY,
                    new Vector2(.5f + MathF.Cos(a) / 2, .5f + MathF.Sin(a) / 2));
            }
            for (int i = 0; i < 20; i++) m.AddTriangle(c, start + (uint)i + 1, start + (uint)i);
        }
        if (spots == null)
        {
            // Without an explicit spot list, the castle spots at the standard pitch are drawn,
            // plus the spots named Penitenza and CentroQuadrato on both halves (sign −1 and +1).
            foreach (var s in Spots.Castello(Spots.CastelloPitch)) disc(s.PositionXZ, 0.0035f);
            foreach (int sign in new[] { -1, 1 }) { disc(Spots.Penitenza(t, sign), 0.0035f); disc(Spots.CentroQuadrato(t, sign), 0.0035f); }
        }
        else foreach (var s in spots) disc(s, 0.0035f);

        float cz = (float)t.HalfWidth;
        bool solid = marks?.SolidLines == true;
        foreach (float x in linesX ?? new[] { 0f })
        {
            // Dashes begin every 4 cm. A dashed line draws 2 cm of each 4 cm; a solid line draws
            // the full 4 cm, so its pieces touch. The last piece is clipped at +cz. Without
            // linesX, a single line is drawn across the table at x = 0.
            float seg = solid ? 0.04f : 0.02f; // matita: tratti da 2 cm con buchi da 2 cm
            for (float z = -cz; z < cz; z += 0.04f)
            {
                float to = MathF.Min(z + seg, cz);
                m.AddQuad(new Vector3(x - 0.0006f, 0.00015f, z), new Vector3(x - 0.0006f, 0.00015f, to), new Vector3(x + 0.0006f, 0.00015f, to), new Vector3(x + 0.0006f, 0.00015f, z), 1, 1);
            }
        }
        foreach (var a in marks?.Arcs ?? Array.Empty<ClothArc>())
        {
            var point = (float th, float hw) => a.Center + new Vector2(MathF.Cos(th), MathF.Sin(th)) * hw;
            // There is one step per centimetre of arc, with a minimum of 8. For example, radius
            // 0.2 with a sweep of π gives 0.628 / 0.01 → 62 steps. Each step is a 1.2 mm wide band
            // centred on the radius.
            int steps = Math.Max(8, (int)(a.Radius * MathF.Abs(a.To - a.From) / 0.01f)); // un segmento a centimetro
            for (int i = 0; i < steps; i++)
            {
                float t0 = a.From + (a.To - a.From) * i / steps, t1 = a.From + (a.To - a.From) * (i + 1) / steps;
                var p0 = point(t0, a.Radius - 0.0006f); var p1 = point(t1, a.Radius - 0.0006f);
                var p2 = point(t1, a.Radius + 0.0006f); var p3 = point(t0, a.Radius + 0.0006f);
                m.AddQuad(new Vector3(p0.X, 0.00015f, p0.Y), new Vector3(p1.X, 0.00015f, p1.Y), new Vector3(p2.X, 0.00015f, p2.Y), new Vector3(p3.X, 0.00015f, p3.Y), 1, 1);
            }
        }
        FixWinding(m);
        return m;
    }

    private static Mesh Frame(TableSpec t)
    {
        var m = new Mesh("Telaio", Materials.Telaio);
        // This is the outer rail edge. topY is the floor height used by Floor, so the legs reach
        // down to the floor.
        float x = (float)(t.HalfLength + t.RailWidth), z = (float)(t.HalfWidth + t.RailWidth), topY = (float)(t.RailTopHeight - t.HeightFromFloor);
        // The apron spans y −0.30 to −0.13, inset 2 cm from the outer rail edge. Its top meets the
        // rail profile's base.
        Box(m, new Vector3(-x + 0.02f, -0.30f, -z + 0.02f), new Vector3(x - 0.02f, -0.13f, z - 0.02f));
        // There are six legs, 14 cm square: three along x (both ends and the middle) on each long
        // side, each 12 cm in from the outer edge.
        foreach (var px in new[] { -x + 0.12f, 0, x - 0.12f })
            foreach (var pz in new[] { -z + 0.12f, z - 0.12f })
                Box(m, new Vector3(px - 0.07f, topY, pz - 0.07f), new Vector3(px + 0.07f, -0.30f, pz + 0.07f));
        return m;
    }

    public static void Box(Mesh m, Vector3 min, Vector3 max)
    {
        // ix, iy and iz pick min (0) or max (1) on each axis. Each AddQuad is one face: top,
        // bottom, +z, −z, +x and −x in turn.
        Vector3 c(int ix, int iy, int iz) => new(ix == 0 ? min.X : max.X, iy == 0 ? min.Y : max.Y, iz == 0 ? min.Z : max.Z);
        m.AddQuad(c(0, 1, 0), c(0, 1, 1), c(1, 1, 1), c(1, 1, 0), 1, 1);
        m.AddQuad(c(0, 0, 0), c(1, 0, 0), c(1, 0, 1), c(0, 0, 1), 1, 1);
        m.AddQuad(c(0, 0, 1), c(1, 0, 1), c(1, 1, 1), c(0, 1, 1), 1, 1);
        m.AddQuad(c(0, 0, 0), c(0, 1, 0), c(1, 1, 0), c(1, 0, 0), 1, 1);
        m.AddQuad(c(1, 0, 0), c(1, 1, 0), c(1, 1, 1), c(1, 0, 1), 1, 1);
        m.AddQuad(c(0, 0, 0), c(0, 0, 1), c(0, 1, 1), c(0, 1, 0), 1, 1);
    }

    public static Mesh Floor(TableSpec t, float size = 12f)
    {
        var floor = new Mesh("Pavimento", Materials.Pavimento);
        // This places the floor HeightFromFloor below the rail top. For example, a rail top at
        // 0.04 and a height of 0.80 put the floor at −0.76. The UVs equal the world x and z, so
        // the texture repeats once per unit.
        float y = (float)(t.RailTopHeight - t.HeightFromFloor);
        uint i0 = floor.AddVertex(new Vector3(-size, y, -size), Vector3.UnitY, new Vector2(-size, -size));
        uint i1 = floor.AddVertex(new Vector3(size, y, -size), Vector3.UnitY, new Vector2(size, -size));
        uint i2 = floor.AddVertex(new Vector3(size, y, size), Vector3.UnitY, new Vector2(size, size));
        uint i3 = floor.AddVertex(new Vector3(-size, y, size), Vector3.UnitY, new Vector2(-size, size));
        floor.AddTriangle(i0, i2, i1); floor.AddTriangle(i0, i3, i2);
        return floor;
    }
}
