/*
 * Checks whether a cue, tilted down by an elevation angle, clears the rails, the cloth, other
 * balls and pins, and searches for the lowest elevation that does. MinElevation raises the angle
 * in half-degree steps, calling IsClear at each one. IsClear places the tip just behind the
 * contact point on the ball. It then samples points along the cue's axis every AddressGap metres,
 * back to its full length.
 */
using Solvafen.Core.Mathematics;
using Solvafen.Core.Specs;

namespace Solvafen.Core.Physics;

/// <summary>
/// Verifica che la stecca, inclinata dell'elevazione data, non tocchi
/// sponde, panno, altre palle o birilli.
/// </summary>
public static class CueClearance
{
    public const double CueLength = 1.45;     // m, stecca regolamentare
    public const double TipRadius = 0.006;    // m
    public const double ButtRadius = 0.015;   // m
    public const double AddressGap = 0.010;   // m, distacco d'attesa dal punto
                                              // d'impatto sulla palla

    /// <summary>
    /// Angolo minimo di elevazione, non inferiore a <paramref name="elevation"/>,
    /// cercato a passi di mezzo grado fino a 75°.
    /// </summary>
    public static double MinElevation(Simulation sim, int ball, double yaw,
        double tipSide, double tipHeight, double elevation)
    {
        const double step = 0.5 * Math.PI / 180.0;
        const double limit = 75.0 * Math.PI / 180.0;
        double e = Math.Max(0, elevation);
        while (e <= limit)
        {
            if (IsClear(sim, ball, yaw, tipSide, tipHeight, e)) return e;
            e += step;
        }
        // If no angle up to 75° clears, the cap is still returned, although IsClear failed there.
        return limit;
    }

    public static bool IsClear(Simulation sim, int ball, double yaw,
        double tipSide, double tipHeight, double elevation)
    {
        double r = sim.BallSpec.Radius;
        var t = sim.Table;
        double x = t.HalfLength, z = t.HalfWidth;
        double xs = x + t.RailWidth, zs = z + t.RailWidth;
        double h = t.RailTopHeight;
        Vec3 c = sim.Balls[ball].Position;

        var aim = new Vec3(DMath.Cos(yaw), 0, DMath.Sin(yaw));
        // dir points from the butt toward the ball and dips by the elevation; at elevation 0 it
        // lies flat along aim.
        var dir = new Vec3(aim.X * DMath.Cos(elevation), -DMath.Sin(elevation),
            aim.Z * DMath.Cos(elevation));
        var right = Vec3.Cross(aim, Vec3.UnitY).Normalized();
        var up = Vec3.Cross(right, dir).Normalized();

        // punto di contatto del puntale sulla palla
        Vec3 hit = r * (tipSide * right + tipHeight * up);
        // Stepping back along dir by sqrt(r² − |hit|²) lands on the sphere's surface, then
        // AddressGap further; with tipSide = tipHeight = 0, tip = c − dir·(r + 0.010).
        Vec3 tip = c + hit - dir * Math.Sqrt(Math.Max(r * r - hit.LengthSquared, 0))
                   - dir * AddressGap;

        const double step = AddressGap;
        for (double d = 0; d <= CueLength; d += step)
        {
            var p = tip - dir * d;
            // Radius tapers linearly from 0.006 at d = 0 to 0.015 at d = 1.45; halfway it is
            // 0.0105.
            double rc = TipRadius + (ButtRadius - TipRadius) * (d / CueLength);

            double ax = Math.Abs(p.X), az = Math.Abs(p.Z);
            // Points beyond the rail's outer edge plus the cue radius skip every later check,
            // including balls and pins.
            if (ax > xs + rc || az > zs + rc) continue;
            // Over the rail band, the cue must stay above the rail top height h.
            if ((ax > x - rc || az > z - rc) && p.Y - rc < h) return false;
            if (p.Y - rc < 0) return false;

            for (int i = 0; i < sim.Balls.Length; i++)
            {
                if (i == ball || !sim.Balls[i].OnTable) continue;
                if ((p - sim.Balls[i].Position).Length < r + rc) return false;
            }
            for (int i = 0; i < sim.PinCount; i++)
            {
                if (!sim.Pins[i].OnTable) continue;
                var pc = sim.PinSpotWorld(i);
                // Each pin counts as a vertical column of the spec height with a 0.005 m radius
                // around its spot.
                if (p.Y - rc < sim.PinGeometry.Spec.Height &&
                    (p.Horizontal - pc).Length < 0.005 + rc) return false;
            }
        }
        return true;
    }
}
