using System.Numerics;

namespace Solvafen.Core.Mathematics;

/// <summary>Quaternione in doppia precisione, componenti nell'ordine W, X, Y, Z.</summary>
public readonly record struct Quat(double W, double X, double Y, double Z)
{
    public static readonly Quat Identity = new(1, 0, 0, 0);

    /// <summary>Rotazione di <paramref name="angle"/> radianti attorno all'asse dato.</summary>
    public static Quat FromAxisAngle(Vec3 axis, double angle)
    {
        var n = axis.Normalized();
        double s = Math.Sin(angle / 2);
        return new Quat(Math.Cos(angle / 2), n.X * s, n.Y * s, n.Z * s);
    }

    /// <summary>Prodotto di Hamilton: prima b, poi a.</summary>
    public static Quat operator *(Quat a, Quat b) => new(
        a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z,
        a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
        a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
        a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W);

    public Quat Normalized()
    {
        double l = Math.Sqrt(W * W + X * X + Y * Y + Z * Z);
        return l > 0 ? new Quat(W / l, X / l, Y / l, Z / l) : Identity;
    }

    /// <summary>Ruota v: q · v · q*.</summary>
    public Vec3 Rotate(Vec3 v)
    {
        var u = new Vec3(X, Y, Z);
        var t = 2.0 * Vec3.Cross(u, v);
        return v + W * t + Vec3.Cross(u, t);
    }

    /// <summary>La matrice di rotazione, con ToMatrix() * v == Rotate(v).</summary>
    public Mat3 ToMatrix() => new(
        1 - 2 * (Y * Y + Z * Z), 2 * (X * Y - W * Z), 2 * (X * Z + W * Y),
        2 * (X * Y + W * Z), 1 - 2 * (X * X + Z * Z), 2 * (Y * Z - W * X),
        2 * (X * Z - W * Y), 2 * (Y * Z + W * X), 1 - 2 * (X * X + Y * Y));

    /// <summary>Avanza l'assetto di dt con la velocità angolare omega (riferimento del mondo).</summary>
    public Quat Integrate(Vec3 omega, double dt)
    {
        double angle = omega.Length * dt;
        if (angle < 1e-12) return this;
        return (FromAxisAngle(omega, angle) * this).Normalized();
    }

    public Quaternion ToQuaternion() => new((float)X, (float)Y, (float)Z, (float)W);
}
