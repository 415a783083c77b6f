namespace Solvafen.Core.Specs;

/// <summary>
/// Birillo: altezza 25 mm, diametro di base 7 mm, pancia 10 mm, testa 7 mm,
/// massa 1,5 g.
/// </summary>
public sealed record PinSpec
{
    public double Height { get; init; } = 0.025;             // m
    public double BaseDiameter { get; init; } = 0.007;       // m
    public double BellyDiameter { get; init; } = 0.010;      // m
    public double HeadDiameter { get; init; } = 0.007;       // m
    public double Mass { get; init; } = 0.0015;              // kg

    /// <summary>
    /// Profilo di rotazione: (altezza dal panno, raggio), dalla base alla
    /// punta. Il birillo è un corpo di rotazione.
    /// </summary>
    public IReadOnlyList<(double Y, double R)> Profile { get; init; } =
    [
        (0.000, 0.00350),
        (0.001, 0.00420),
        (0.003, 0.00485),
        (0.006, 0.00500),
        (0.009, 0.00460),
        (0.012, 0.00360),
        (0.015, 0.00265),
        (0.017, 0.00235),
        (0.0185, 0.00260),
        (0.020, 0.00320),
        (0.0215, 0.00350),
        (0.023, 0.00320),
        (0.0240, 0.00250),
        (0.0247, 0.00150),
        (0.0250, 0.00000)
    ];

    /// <summary>Raggio del profilo all'altezza y, interpolato linearmente.</summary>
    public double RadiusAt(double y)
    {
        // Heights below the base return the base radius instead of extrapolating.
        if (y <= Profile[0].Y) return Profile[0].R;
        for (int i = 1; i < Profile.Count; i++)
        {
            // Assumes Profile is sorted by ascending Y with no repeated heights; equal
            // neighbouring Y values would divide by zero.
            if (y <= Profile[i].Y)
            {
                // Example: y = 0.002 lies between 0.001 and 0.003, t = 0.5, radius 0.004525 m.
                double t = (y - Profile[i - 1].Y) / (Profile[i].Y - Profile[i - 1].Y);
                return Profile[i - 1].R + t * (Profile[i].R - Profile[i - 1].R);
            }
        }
        // Heights above the tip return the last radius, which is zero with the default profile.
        return Profile[^1].R;
    }
}
