using Solvafen.Core.Mathematics;
using Solvafen.Core.Specs;

namespace Solvafen.Core.Physics;

/// <summary>
/// All the pin physics, derived ONCE from the profile: the integral for the centre of mass,
/// the principal inertia, the exact tipping angle about the base rim.
/// </summary>
public sealed class PinGeometry
{
    public PinSpec Spec { get; }
    public double ComHeight { get; }
    public Vec3 Inertia { get; }
    /// <summary>Heights along the pin where it can touch the deck, with the radius there, from the
    /// base up: the base rim, the widest point of the lower half, the widest point above 60% of the
    /// height, and the tip.</summary>
    public IReadOnlyList<(double Height, double Radius)> SupportRings { get; }

    public PinGeometry(PinSpec spec)
    {
        Spec = spec;
        const int n = 400;
        double mass = 0, comNumerator = 0;
        var slices = new (double h, double r, double m)[n];
        for (int i = 0; i < n; i++)
        {
            // Midpoint rule: each of the 400 slices is sampled at its centre height, so with n =
            // 400 the first sample sits at Height/800.
            double h = (i + 0.5) / n * spec.Height;
            double r = spec.RadiusAt(h);
            // Slice volume at unit density (a disc of radius r and thickness Height/n); only the
            // ratio to spec.Mass matters, via density below.
            double segMass = DMath.PI * r * r * spec.Height / n;
            slices[i] = (h, r, segMass);
            mass += segMass;
            comNumerator += segMass * h;
        }
        ComHeight = comNumerator / mass;
        // Scales the unit-density slices so their sum equals spec.Mass, so the profile only has to
        // give the shape.
        double density = spec.Mass / mass;
        double ixx = 0, iyy = 0;
        foreach (var (h, r, m) in slices)
        {
            double segMass = density * m;
            double lever = h - ComHeight;
            // A thin disc spins about its own axis with m·r²/2.
            iyy += 0.5 * segMass * r * r;
            // Disc about a diameter is m·r²/4, moved to the centre of mass by the parallel-axis
            // term m·d².
            ixx += segMass * (0.25 * r * r + lever * lever);
        }
        // The pin's axis is y; x and z are equal by symmetry of revolution.
        Inertia = new Vec3(ixx, iyy, ixx);
        // MaxBy returns null on an empty set, so the profile needs a point at or below half height
        // and one above 60% of it.
        var lowerSpot = spec.Profile.Where(p => p.Y <= spec.Height * 0.5).MaxBy(p => p.R);
        var upperSpot = spec.Profile.Where(p => p.Y > spec.Height * 0.6).MaxBy(p => p.R);
        SupportRings =
        [
            (0, spec.BaseDiameter / 2),
            lowerSpot, upperSpot,
            (spec.Height, 0),
        ];
    }

    /// <summary>
    /// Lean from the vertical at which the centre of mass passes over the base rim. Beyond this
    /// lean the pin tips on its own.
    /// </summary>
    public double TippingAngle => DMath.Atan2(Spec.BaseDiameter / 2.0, ComHeight);
}
