using Solvafen.Core.Mathematics;

namespace Solvafen.Core.Specs;

/// <summary>
/// Palla: diametro 61,5 mm e massa 210 g.
/// </summary>
public sealed record BallSpec
{
    public double Diameter { get; init; } = 0.0615;          // m
    public double Mass { get; init; } = 0.210;               // kg

    /// <summary>
    /// Half the 0.0615 m diameter, so 0.03075 m with the defaults.
    /// </summary>
    public double Radius => Diameter / 2.0;

    /// <summary>Momento d'inerzia per sfera omogenea: 2/5 m r².</summary>
    public double Inertia => 0.4 * Mass * Radius * Radius;
}
