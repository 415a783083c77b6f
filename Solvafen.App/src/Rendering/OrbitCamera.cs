using System.Numerics;

namespace Solvafen.App.Rendering;

/// <summary>
/// Camera orbitale: orienta e avvicina la telecamera attorno a un punto del tavolo.
/// </summary>
internal sealed class OrbitCamera
{
    public Vector3 Target = new(0f, 0f, 0f);
    /// <summary>
    /// Starts looking along -Z; Yaw is free to wrap, only Pitch is clamped.
    /// </summary>
    public float Yaw = -float.Pi / 2f;
    public float Pitch = 0.75f;
    public float Distance = 3.2f;
    public float Fov = float.Pi / 4f;

    /// <summary>
    /// Unit vector from Target toward the camera: Pitch 0 lies in the table plane, Pitch near pi/2
    /// looks straight down.
    /// </summary>
    private Vector3 Direction => new(MathF.Cos(Pitch) * MathF.Cos(Yaw), MathF.Sin(Pitch), MathF.Cos(Pitch) * MathF.Sin(Yaw));

    /// <summary>
    /// Limiti entro cui restano la telecamera e il punto guardato. Con null non c'è alcun limite.
    /// </summary>
    public (Vector3 Min, Vector3 Max)? Bounds;

    public float EffectiveDistance => Limit(Distance);

    /// <summary>
    /// Distance along the view direction, capped so that the camera stays inside the bounds.
    /// </summary>
    private float Limit(float start)
    {
        if (Bounds is not { } b)
        {
            return start;
        }
        (Vector3 mn, Vector3 mx) = b;
        Vector3 dir = Direction;
        float max = start;
        for (int a = 0; a < 3; a++)
        {
            float d = a == 0 ? dir.X : a == 1 ? dir.Y : dir.Z;
            float target = a == 0 ? Target.X : a == 1 ? Target.Y : Target.Z;
            float low = a == 0 ? mn.X : a == 1 ? mn.Y : mn.Z;
            float high = a == 0 ? mx.X : a == 1 ? mx.Y : mx.Z;
            // Near-zero components are skipped so a direction parallel to a face cannot divide by
            // zero or cap the distance.
            if (d > 1e-5f)
            {
                // Ray-box exit along this axis: target.X 0, max.X 1.5, d.X 0.5 caps the distance
                // at 3.
                max = MathF.Min(max, (high - target) / d);
            }
            else if (d < -1e-5f)
            {
                max = MathF.Min(max, (low - target) / d);
            }
        }
        // Never below 0.05, so the camera never sits on Target even when Target lies on a face of
        // the bounds.
        return MathF.Max(0.05f, max);
    }

    public Vector3 Position => Target + (EffectiveDistance * Direction);

    public Matrix4x4 View => Matrix4x4.CreateLookAt(Position, Target, Vector3.UnitY);

    public Matrix4x4 Projection(float aspect) =>
        Matrix4x4.CreatePerspectiveFieldOfView(Fov, aspect, 0.01f, 60f);

    /// <summary>
    /// Orbita trascinando: stessa reazione al pixel a ogni zoom; il pitch resta sopra il piano del
    /// tavolo e sotto la verticale.
    /// </summary>
    public void Orbit(float dx, float dy)
    {
        const float sensitivity = 0.005f;
        Yaw += dx * sensitivity;
        Pitch = Math.Clamp(Pitch + (dy * sensitivity), 0.03f, 1.55f);
    }

    /// <summary>
    /// Sposta il punto guardato: avanti/indietro lungo lo sguardo orizzontale, a lato
    /// perpendicolare. Resta nei limiti.
    /// </summary>
    public void Pan(float dx, float dy)
    {
        // Uses the limited position, so the horizontal forward matches what is on screen.
        Vector3 forward = Target - Position;
        forward = new Vector3(forward.X, 0f, forward.Z);
        // Looking straight down leaves no horizontal component; the yaw-based fallback points the
        // same way the view would.
        forward = forward.LengthSquared() > 1e-8f
            ? Vector3.Normalize(forward)
            : new Vector3(MathF.Cos(Yaw + float.Pi), 0f, MathF.Sin(Yaw + float.Pi));
        Vector3 right = Vector3.Normalize(Vector3.Cross(forward, Vector3.UnitY));
        // Speed grows with the distance.
        float speed = MathF.Max(Distance, 0.6f) * 0.0028f;
        Target += ((-(right * dx)) + (forward * dy)) * speed;
        // The target stays inside the bounds on the table plane.
        if (Bounds is { } b)
        {
            (Vector3 mn, Vector3 mx) = b;
            // Y is left alone: panning only moves across the table plane.
            Target = new(Math.Clamp(Target.X, mn.X, mx.X), Target.Y, Math.Clamp(Target.Z, mn.Z, mx.Z));
        }
    }

    public void Zoom(float wheel)
    {
        // 12 is the farthest zoom; the bounds may lower it further.
        float limit = Limit(12f);
        // Each wheel step scales by 0.9, so +1 brings 3.2 to 2.88. The lower clamp drops under
        // 0.15 when the bounds allow less, which keeps min at or below max.
        Distance = Math.Clamp((Math.Min(Distance, limit) * MathF.Pow(0.9f, wheel)), MathF.Min(0.15f, limit), limit);
    }

    /// <summary>Raggio dalla telecamera attraverso il pixel del mouse, nello spazio del mondo.</summary>
    public (Vector3 Origin, Vector3 Direction) Ray(Vector2 mouse, Vector2 viewport)
    {
        // Inverts the combined view-projection, so the unprojected points come
        // out in world space.
        Matrix4x4.Invert(View * Projection(viewport.X / viewport.Y), out Matrix4x4 invViewProjection);
        float x = (2f * mouse.X / viewport.X) - 1f;
        float y = 1f - (2f * mouse.Y / viewport.Y);
        // Clip-space depth -1 and 1 give the near and far planes of the NDC cube.
        Vector4 near = Vector4.Transform(new Vector4(x, y, -1f, 1f), invViewProjection);
        Vector4 far = Vector4.Transform(new Vector4(x, y, 1f, 1f), invViewProjection);
        // Perspective divide: without it the points stay homogeneous and the ray bends.
        Vector3 nearW = new Vector3(near.X, near.Y, near.Z) / near.W;
        Vector3 farW = new Vector3(far.X, far.Y, far.Z) / far.W;
        return (nearW, Vector3.Normalize(farW - nearW));
    }
}
