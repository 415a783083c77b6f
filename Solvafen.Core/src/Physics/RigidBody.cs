using Solvafen.Core.Lingue;
using Solvafen.Core.Mathematics;

namespace Solvafen.Core.Physics;

public static class BallIds
{
    /// <summary>
    /// These ids are used as indices into the simulation's ball array.
    /// </summary>
    public const int Bianca = 0, Gialla = 1, Pallino = 2;
    public static string Name(int id) => id switch
    {
        Bianca => L.T("bianca"),
        Gialla => L.T("gialla"),
        Pallino => L.T("pallino"),
        _ => "?"
    };
}

/// <summary>Corpo rigido della simulazione.</summary>
public sealed class RigidBody
{
    public required int Index { get; init; }
    public required BodyKind Kind { get; init; }

    /// <summary>
    /// Zero mass makes InvMass zero, so impulses leave the body still.
    /// </summary>
    public double Mass { get; init; }                 // kg; 0 per le statiche
    public double InvMass => Mass > 0 ? 1.0 / Mass : 0;

    /// <summary>Momenti principali d'inerzia nel riferimento del corpo, kg·m².</summary>
    public Vec3 InertiaBody { get; init; }

    public double Radius { get; init; }               // m

    /// <summary>Assetto, quaternione unitario nel riferimento del mondo.</summary>
    public Quat Orientation = Quat.Identity;

    public Vec3 Position;                            // m, centro di massa
    public Vec3 Velocity;                            // m/s
    public Vec3 AngularVelocity;                     // rad/s, riferimento del mondo

    /// <summary>Tensore d'inerzia inverso nel riferimento del mondo, attuale.</summary>
    public Mat3 InvInertiaWorld
    {
        get
        {
            // I^-1_world = R · diag(1/Iₓ,1/I_y,1/I_z) · Rᵀ, R matrice di rotazione.
            var r = Orientation.ToMatrix();
            // Every principal moment must be non-zero, or the inverse becomes infinite.
            var dInv = Mat3.Diagonal(1.0 / InertiaBody.X, 1.0 / InertiaBody.Y, 1.0 / InertiaBody.Z);
            return r * dInv * r.Transposed;
        }
    }

    /// <summary>
    /// Velocity of a body point: v + ω × r, with r measured from the centre of mass.
    /// </summary>
    public Vec3 PointVelocity(Vec3 worldPoint) =>
        Velocity + Vec3.Cross(AngularVelocity, worldPoint - Position);

    public void ApplyImpulse(Vec3 impulse, Vec3 worldPoint)
    {
        // Static bodies ignore impulses.
        if (Mass <= 0) return;
        Velocity += impulse * InvMass;
        // Angular change = I⁻¹_world · (r × J), with the inertia rotated to the current
        // orientation.
        AngularVelocity += InvInertiaWorld * Vec3.Cross(worldPoint - Position, impulse);
    }

    /// <summary>Vero se velocità lineare e angolare sono sotto le soglie date.</summary>
    public bool IsResting(double linear = 0.001, double angular = 0.05) =>
        Velocity.Length < linear && AngularVelocity.Length < angular;

    public bool Thrown;

    public double SleepTimer;
    public bool Asleep;
    public bool OnTable = true;
    /// <summary>
    /// -1 means the body is not in a pocket.
    /// </summary>
    public int InPocket = -1;
}
