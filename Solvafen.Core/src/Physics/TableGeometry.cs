using Solvafen.Core.Mathematics;
using Solvafen.Core.Specs;
using static Solvafen.Core.Mathematics.DMath;

namespace Solvafen.Core.Physics;

/// <summary>One cushion facet: a straight line on the table plane with a <see cref="Side"/> tag.
/// Tags: 0 = end rail at +x, 1 = end rail at −x, 2 = long rail at +z, 3 = long rail at −z.</summary>
/// <remarks>Use the canonical (A, B, Side) order; ToString, Equals and GetHashCode remain synthesized.
/// Do not add derived members to structural equality.</remarks>
public readonly record struct CushionSegment(Vec3 A, Vec3 B, int Side);

/// <summary>A pocket hole seen from above: a circle on the table plane, given by its index, center,
/// radius and whether it is a corner pocket.</summary>
/// <remarks>Use the canonical (Index, Center, Radius, Corner) order; ToString, Equals and GetHashCode
/// remain synthesized. Do not add derived members to structural equality.</remarks>
public readonly record struct PocketHole(int Index, Vec3 Center, double Radius, bool Corner);

/// <summary>Table geometry built from a <see cref="TableSpec"/>: the cushion segments (rails, side
/// mouths and corner jaws) and the pocket holes. <c>HalfLength/HalfWidth</c> give the rail lines.</summary>
public sealed class TableGeometry
{
    private readonly double _hl, _hw;
    public CushionSegment[] Cushions { get; }
    /// <summary>Pocket holes in the same frame as ball positions. Index 0: corner (-x,-z), 1: side (-z),
    /// 2: corner (+x,-z), 3: corner (+x,+z), 4: side (+z), 5: corner (-x,+z).</summary>
    public PocketHole[] Holes { get; }
    /// <summary>Width of the band inside the rail lines in which positions are tested against the holes.</summary>
    public double PocketZone { get; private set; }
    private const double JawDepth = 0.050;

    public TableGeometry(TableSpec t)
    {
        _hl = t.HalfLength; _hw = t.HalfWidth;
        PocketZone = t.PocketHoleDiameter + 0.07;
        var segs = new List<CushionSegment>();
        if (!t.HasPockets)
        {
            // Four-segment rectangle on the rail lines.
            segs.Add(new CushionSegment(new Vec3(_hl, 0, -_hw), new Vec3(_hl, 0, _hw), 0));
            segs.Add(new CushionSegment(new Vec3(-_hl, 0, -_hw), new Vec3(-_hl, 0, _hw), 1));
            segs.Add(new CushionSegment(new Vec3(-_hl, 0, _hw), new Vec3(_hl, 0, _hw), 2));
            segs.Add(new CushionSegment(new Vec3(-_hl, 0, -_hw), new Vec3(_hl, 0, -_hw), 3));
            Cushions = segs.ToArray();
            Holes = Array.Empty<PocketHole>();
            return;
        }

        double sm = t.SideMouth / 2;
        // The side fillet is used only for a square side jaw (90 degrees within 1e-6); any other
        // angle gets a straight angled flank instead.
        double fs = Math.Abs(t.SideJawAngle - 90) < 1e-6 ? t.MiddleJawFillet : 0.0;
        // The chamfer cuts the corner at 45 degrees, so a mouth of width m removes m/√2 from each
        // rail it meets.
        double fc = t.CornerMouth / Math.Sqrt(2);           // chamfer run along the rail per side
        // Turn angle of the corner jaw away from the rail line, so a 135-degree jaw gives 45
        // degrees.
        double ct = (180 - t.CornerJawAngle) * Math.PI / 180;
        double st = t.SideJawAngle * Math.PI / 180;
        // The flank must reach at least through the rubber width measured along its slant, plus 5
        // mm, and never less than 7.5 mm. A jaw angle of 180 makes ct zero and this division blow
        // up.
        double cornerLen = Math.Max(0.075, t.CushionRubberWidth / Sin(ct) + 0.005);
        double fcRound = t.CornerJawFillet;
        double sideLen = Math.Max(JawDepth, t.CushionRubberWidth / Sin(st) + 0.005);

        foreach (int side in new[] { +1, -1 })              // long rails, z = ±_hw
        {
            int tag = side > 0 ? 2 : 3;                    // tag 2 at +z, 3 at −z
            foreach (int s in new[] { -1, +1 })
            {
                // Cushion run from the corner chamfer to the side mouth.
                segs.Add(new CushionSegment(new Vec3(s * (_hl - fc), 0, side * _hw),
                                            new Vec3(s * (sm + fs), 0, side * _hw), tag));
                if (fs > 0)
                {
                    // Side-mouth fillet arc: center (s(S+fs), 0, side(W+fs)).
                    var c = new Vec3(s * (sm + fs), 0, side * (_hw + fs));
                    var prev = new Vec3(s * (sm + fs), 0, side * _hw);
                    const int sub = 4;
                    for (int k = 1; k <= sub; k++)
                    {
                        double phi = k * (Math.PI / 2) / sub;
                        // The quarter arc starts at the rail point (phi = 0) and ends at (s·S,
                        // side·(W+fs)) at phi = π/2, where the straight mouth wall below begins.
                        var p = c + new Vec3(-s * Sin(phi) * fs, 0, -side * Cos(phi) * fs);
                        segs.Add(new CushionSegment(prev, p, tag));
                        prev = p;
                    }
                    segs.Add(new CushionSegment(new Vec3(s * sm, 0, side * (_hw + fs)),
                                                new Vec3(s * sm, 0, side * (_hw + JawDepth)), tag));
                }
                else
                {
                    var a = new Vec3(s * sm, 0, side * _hw);
                    segs.Add(new CushionSegment(a, a + new Vec3(s * Cos(st), 0, side * Sin(st)) * sideLen, tag));
                }
                AddJawTipArc(new Vec3(s * (_hl - fc), 0, side * _hw), new Vec3(s, 0, 0),
                             new Vec3(0, 0, side), tag);
            }
        }
        foreach (int s in new[] { +1, -1 })                 // short ends, x = ±_hl
        {
            int tag = s > 0 ? 0 : 1;                       // tag 0 at +x, 1 at −x
            // The end rail stops at the chamfer on both sides; the long rails stop there too,
            // leaving the corner open for the jaws.
            segs.Add(new CushionSegment(new Vec3(s * _hl, 0, -(_hw - fc)), new Vec3(s * _hl, 0, _hw - fc), tag));
            foreach (int z in new[] { -1, +1 })
                AddJawTipArc(new Vec3(s * _hl, 0, z * (_hw - fc)), new Vec3(0, 0, z), new Vec3(s, 0, 0), tag);
        }

        Cushions = segs.ToArray();
        double rC = t.CornerHoleRadius, rS = t.SideHoleRadius;
        double cOff = t.CornerHoleOffset, sOff = t.SideHoleOffset;
        Holes = new PocketHole[] {
            new(0, new Vec3(-_hl - cOff, 0, -_hw - cOff), rC, true),
            new(1, new Vec3(0, 0, -_hw - sOff), rS, false),
            new(2, new Vec3(+_hl + cOff, 0, -_hw - cOff), rC, true),
            new(3, new Vec3(+_hl + cOff, 0, +_hw + cOff), rC, true),
            new(4, new Vec3(0, 0, +_hw + sOff), rS, false),
            new(5, new Vec3(-_hl - cOff, 0, +_hw + cOff), rC, true)};
        // Replaces the value set from the spec at the start: the band grows with the larger hole
        // diameter and the larger offset, so a hole centered beyond the rail line still falls
        // inside the test band. Example: rC 0.06, rS 0.065, offsets 0.02 and 0.01 give 0.13 + 0.07
        // + 0.02 = 0.22.
        PocketZone = 2.0 * Math.Max(rC, rS) + 0.07 + Math.Max(cOff, sOff);

        // Corner jaw at a chamfer end: an optional fillet arc, then a straight flank at the corner jaw angle.
        void AddJawTipArc(Vec3 tip, Vec3 along, Vec3 outward, int segTag)
        {
            var prev = tip;
            if (fcRound > 0)
            {
                const int sub = 6;
                var c = tip + outward * fcRound;
                for (int k = 1; k <= sub; k++)
                {
                    double phi = k * ct / sub;
                    // At phi = 0 this equals the tip, so the arc is continuous with the rail; it
                    // turns through the full jaw angle ct in six steps, so the flank below
                    // continues tangentially.
                    var p = c - outward * (fcRound * Cos(phi)) + along * (fcRound * Sin(phi));
                    segs.Add(new CushionSegment(prev, p, segTag));
                    prev = p;
                }
            }
            // Flank direction leans from the rail direction toward the outside of the table by ct.
            var dir = along * Cos(ct) + outward * Sin(ct);
            segs.Add(new CushionSegment(prev, prev + dir * cornerLen, segTag));
        }
    }

    /// <summary>Index of the hole a center-line position is over, or -1.</summary>
    public int HoleUnder(Vec3 p)
    {
        // Cheap box test first; positions well inside the rails skip the per-hole distance checks.
        // With no holes this always returns -1.
        if (!InPocketZone(p)) return -1;
        foreach (var h in Holes)
        {
            double dx = p.X - h.Center.X, dz = p.Z - h.Center.Z;
            // Strict comparison, so a center exactly on the hole circle does not count as over it.
            // The first matching hole in array order wins.
            if (dx * dx + dz * dz < h.Radius * h.Radius) return h.Index;
        }
        return -1;
    }

    /// <summary>
    /// Only the band within PocketZone of any rail line counts; a table without pockets never has a
    /// pocket zone.
    /// </summary>
    public bool InPocketZone(Vec3 p) => Holes.Length > 0 &&
        (Math.Abs(p.X) > _hl - PocketZone || Math.Abs(p.Z) > _hw - PocketZone);

    /// <summary>True if the center line lies within `margin` of any hole circle.</summary>
    public bool NearPocket(Vec3 p, double margin)
    {
        foreach (var h in Holes)
        {
            double dx = p.X - h.Center.X, dz = p.Z - h.Center.Z;
            // Unlike HoleUnder this skips the zone test and checks every hole, widening each
            // radius by margin.
            if (dx * dx + dz * dz < (h.Radius + margin) * (h.Radius + margin)) return true;
        }
        return false;
    }
}
