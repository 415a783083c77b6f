using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Solvafen.Core;
using Lingue = Solvafen.Core.Lingue;
using Solvafen.Core.Specs;

namespace Solvafen.Modulo.Pool;

/// <summary>Tavolo e palle da pool 9 ft (misure standard).</summary>
public static class PoolSpecs
{
    public const int Cue = 0, Eight = 8, BallCount = 16;

    // 9-ft table: corner mouth 114 mm jaw-to-jaw, middle 127 mm.
    public static TableSpec Table { get; } = new() {
        PlayLength = 2.2352, PlayWidth = 1.1176,        // 9 ft
        CushionNoseHeight = 0.0363, CushionRubberWidth = 0.050,
        RailWidth = 0.150, RailTopHeight = 0.046, SlateThickness = 0.025, HeightFromFloor = 0.782,
        HasPockets = true, CornerMouth = 0.114, CornerJawAngle = 142.0,
        SideMouth = 0.127, SideJawAngle = 104.0,
        CornerHoleRadius = 0.056, SideHoleRadius = 0.056,
        CornerHoleOffset = 0.040, SideHoleOffset = 0.065,
        MiddleJawFillet = 0.0 };
    public static BallSpec Ball { get; } = new() { Diameter = 0.05715, Mass = 0.170 };

    public static IReadOnlyList<BallSpec> Balls { get; } = [.. Enumerable.Repeat(Ball, BallCount)];

    /// <summary>Gruppo della palla: 1–7 piene (1), 9–15 rigate (2); bianca e 8 danno 0.</summary>
    public static int Group(int ball) => ball switch { >= 1 and <= 7 => 1, >= 9 and <= 15 => 2, _ => 0 };
    public static string GroupName(int g) => g switch { 1 => Lingue.L.T("piene"), 2 => Lingue.L.T("rigate"), _ => Lingue.L.T("tavolo aperto") };

    /// <summary>Punto di testa: a metà strada tra il centro e la sponda corta di testa.</summary>
    public static Vector2 HeadSpot => new((float)(-Table.HalfLength / 2), 0);
    /// <summary>Punto di piede (apice della freccia di palle).</summary>
    public static Vector2 FootSpot  => new((float)(Table.HalfLength / 2), 0);
    /// <summary>Ascissa della linea di testa (dove si piazza la bianca all'apertura).</summary>
    public static double HeadString => -Table.HalfLength / 2;

    /// <summary>Formazione per il nove o il dieci: la 1 all'apice sul punto di piede, la 9 o la 10
    /// al centro della terza fila, le altre posizioni mischiate dal seme. Ritorna id, X, Z d'ogni
    /// palla.</summary>
    public static (int id, double x, double z)[] RotationRack(int count, int seed)
    {
        int[] rows = count switch { 9 => [1, 2, 3, 2, 1], 10 => [1, 2, 3, 4], _ => throw new ArgumentOutOfRangeException(nameof(count)) };
        var rnd = new Random(seed);
        // The count-2 balls other than the 1 and the money ball, shuffled by the seed, so the same
        // seed always gives the same rack.
        var rest = Enumerable.Range(2, count - 2).OrderBy(_ => rnd.Next()).ToList();
        var ball = new int[count];
        // Slot 0 is the apex on the foot spot and slot (count-1)/2 is the middle of the third row:
        // 4 for nine balls (rows 1,2,3), 4 for ten (rows 1,2,3,4, third row slots 3..5).
        ball[0] = 1; ball[(count - 1) / 2] = count;
        int p = 0;
        // Fills the remaining empty slots in order; slot 0 is already set, so starting at 1 takes
        // exactly count-2 values from rest.
        for (int i = 1; i < count; i++) if (ball[i] == 0) ball[i] = rest[p++];
        // Centres are a diameter plus 0.2 mm apart, so racked balls do not start overlapping.
        double step = Ball.Diameter + 0.0002, baseX = FootSpot.X;
        var spots = new (int, double, double)[count]; int k = 0;
        for (int r = 0; r < rows.Length; r++)
        {
            for (int c = 0; c < rows[r]; c++)
            {
                // Rows advance toward the foot cushion by step·√3/2, the height of an equilateral
                // triangle; each row is centred on z=0, e.g. a 3-ball row gives z = -step, 0,
                // +step.
                spots[k] = (ball[k], baseX + r * step * Math.Sqrt(3) / 2, (c - (rows[r] - 1) / 2.0) * step);
                k++;
            }
        }
        return spots;
    }

    /// <summary>Triangolo da 15: la 1 all'apice sul punto di piede, la 8 al centro della terza fila,
    /// una piena e una rigata agli angoli dell'ultima fila; le altre posizioni sono mischiate
    /// dal seme.</summary>
    public static (int id, double x, double z)[] Rack(int seed)
    {
        var rnd = new Random(seed);
        // Solids 2–7 and stripes 9–15 are shuffled separately so the back corners can take one of
        // each.
        var solids = new List<int> { 2, 3, 4, 5, 6, 7 }.OrderBy(_ => rnd.Next()).ToList();
        var stripes = new List<int> { 9, 10, 11, 12, 13, 14, 15 }.OrderBy(_ => rnd.Next()).ToList();
        // Slots run row by row from the apex: 0 apex, 1–2, 3–5 (4 is the centre), 6–9, 10–14, so
        // 10 and 14 are the ends of the back row.
        var ball = new int[15];     // ball[i] è la palla che occupa la casella
        ball[0] = 1; ball[4] = 8;
        // A coin flip from the same seed decides which corner gets the solid and which the stripe.
        bool swap = rnd.Next(2) == 0;
        ball[10] = swap ? solids[0] : stripes[0];
        ball[14] = swap ? stripes[0] : solids[0];
        // The leftover five solids and six stripes fill the eleven free slots; 15 slots minus 1, 8
        // and the two corners.
        var rest = solids.Skip(1).Concat(stripes.Skip(1)).OrderBy(_ => rnd.Next()).ToList();
        int p = 0;
        for (int i = 0; i < 15; i++) if (ball[i] == 0) ball[i] = rest[p++];
        double step = Ball.Diameter + 0.0002, baseX = FootSpot.X;
        var spots = new (int, double, double)[15]; int k = 0;
        for (int r = 0; r < 5; r++)
        {
            for (int c = 0; c <= r; c++)
            {
                // Row r holds r+1 balls centred on z=0, with the same row spacing as the rotation
                // rack.
                spots[k] = (ball[k], baseX + r * step * Math.Sqrt(3) / 2, (c - r / 2.0) * step);
                k++;
            }
        }
        return spots;
    }
}
