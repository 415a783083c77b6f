/*
 * Sets up boccette: ball indices and specs, pin geometry, scoring points and spot layouts derived
 * from a table spec.
 */
using System.Linq;
using Solvafen.Core.Specs;

namespace Solvafen.Modulo.Boccette;

/// <summary>Specifications for solvafen boccette.</summary>
public static class BoccetteSpecs
{
    /// <summary>
    /// Indices 0–3 are player 0's balls, 4–7 are player 1's and 8 is the pallino, so BallCount = 4
    /// * 2 + 1 = 9.
    /// </summary>
    public const int BoccettePerPlayer = 4, Pallino = 8, BallCount = BoccettePerPlayer * 2 + 1;

    public static BallSpec Boccetta { get; } = new() { Diameter = 0.059, Mass = 0.185 };
    public static BallSpec PallinoSpec { get; } = new() { Diameter = 0.054, Mass = 0.142 };
    /// <summary>
    /// The pallino spec lands at index 8, matching Pallino.
    /// </summary>
    public static IReadOnlyList<BallSpec> Balls { get; } =
        [.. Enumerable.Range(0, 8).Select(_ => Boccetta), PallinoSpec];
    public static TableSpec Table { get; } = new() { HasPockets = true };
    public static PinSpec Pin { get; } = new()
    {
        Height = 0.020, BaseDiameter = 0.006, BellyDiameter = 0.009, HeadDiameter = 0.006, Mass = 0.001,
        Profile = [(0, 0.003), (0.0008, 0.00378), (0.0024, 0.00437), (0.0048, 0.0045), (0.0072, 0.00414),
                   (0.0096, 0.00324), (0.0120, 0.00239), (0.0136, 0.00212), (0.0148, 0.00234), (0.0160, 0.00288),
                   (0.0172, 0.0030), (0.0184, 0.00288), (0.0192, 0.00225), (0.0198, 0.00135), (0.0200, 0)],
    };

    public const double CastelloPitch = 0.06, PallinoReleaseLine = -0.2;
    public static readonly int[] AccostoPoints = [0, 1, 3, 5, 8];

    /// <summary>
    /// Keeps only the first five spots of the castello layout, spaced by CastelloPitch.
    /// </summary>
    public static IReadOnlyList<PinSpot> Castello() => [.. Spots.Castello(CastelloPitch).Take(5)];
    /// <summary>
    /// Mirrored spots at y = 0; HalfLength 1.0 gives x = 0.9, 0.5, -0.5 and -0.9.
    /// </summary>
    public static IReadOnlyList<System.Numerics.Vector2> Penitenze(TableSpec t) =>
        [new((float)(t.HalfLength - 0.1), 0),
         new((float)(t.HalfLength / 2), 0),
         new((float)(-t.HalfLength / 2), 0),
         new((float)(-t.HalfLength + 0.1), 0)];
    /// <summary>
    /// Ball 2 gives 0, ball 5 gives 1, and the pallino or any higher index gives -1.
    /// </summary>
    public static int Owner(int ball) => ball < BoccettePerPlayer ? 0 : ball < Pallino ? 1 : -1;
}
