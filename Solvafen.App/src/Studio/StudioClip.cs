using System.Numerics;

namespace Solvafen.App.Studio;

/// <summary>Keyframe camera del montaggio: istante T (secondi) e posa della camera orbitale (target, yaw, pitch, distanza, fov).</summary>
internal record struct CamKey(double T, Vector3 Target, float Yaw, float Pitch, float Distance, float Fov);

/// <summary>Il montaggio: le chiavi camera ordinate per tempo. Fra due chiavi la camera è interpolata con spline di Hermite,
/// con lo yaw reso continuo per evitare salti di 2π.</summary>
internal sealed class StudioClip
{
    public List<CamKey> Cams { get; } = new();
    /// <summary>
    /// A key within 0.1 ms of an existing one replaces it, so no two keys share a time.
    /// </summary>
    public void AddCam(CamKey k) { Cams.RemoveAll(c => Math.Abs(c.T - k.T) < 1e-4); Cams.Add(k); Sort(); }
    /// <summary>
    /// Returns the new index after re-sorting. IndexOf matches by value, so it finds the first key
    /// equal to the moved one.
    /// </summary>
    public int MoveCam(int index, double t) { var k = Cams[index]; k.T = t; Cams[index] = k; Sort(); return Cams.IndexOf(k); }
    private void Sort() => Cams.Sort((a, b) => a.T.CompareTo(b.T));

    /// <summary>Camera all'istante t (secondi); null senza chiavi.</summary>
    public CamKey? CameraAt(double t)
    {
        var n = Cams.Count;
        if (n == 0) return null;
        // Before the first key or after the last one, the camera holds that end key.
        if (n == 1 || t <= Cams[0].T) return Cams[0];
        if (t >= Cams[^1].T) return Cams[^1];

        var keys = new CamKey[n];              // yaw continuo: ogni chiave entro ±π dalla precedente
        keys[0] = Cams[0];
        for (int i = 1; i < n; i++)
        {
            var d = Cams[i].Yaw - keys[i - 1].Yaw;
            // Brings the difference into [-π, π]. Example: yaws of 3.0 and -3.0 give a step of
            // about +0.28, not -6.
            d -= MathF.Round(d / (2f * MathF.PI)) * 2f * MathF.PI;
            keys[i] = Cams[i] with { Yaw = keys[i - 1].Yaw + d };
        }
        int k = 0;
        while (k < n - 2 && t > keys[k + 1].T) k++;            // segmento [k,k+1] con t dentro
        var a = keys[k]; var b = keys[k + 1];
        float dur = (float)(b.T - a.T);
        float u = (float)((t - a.T) / Math.Max(b.T - a.T, 1e-6));

        static float Hermite(float p0, float m0, float p1, float m1, float tt)
        {
            float h2 = tt * tt, h3 = h2 * tt;
            return (2 * h3 - 3 * h2 + 1) * p0 + (h3 - 2 * h2 + tt) * m0 + (-2 * h3 + 3 * h2) * p1 + (h3 - h2) * m1;
        }
        static Vector3 Hermite3(Vector3 p0, Vector3 m0, Vector3 p1, Vector3 m1, float tt)
        {
            float h2 = tt * tt, h3 = h2 * tt;
            return (2 * h3 - 3 * h2 + 1) * p0 + (h3 - 2 * h2 + tt) * m0 + (-2 * h3 + 3 * h2) * p1 + (h3 - h2) * m1;
        }
        // Catmull-Rom style tangents from the neighbouring keys. The first and last keys get zero
        // slope, so the motion eases in and out.
        float Tan(int idx, Func<CamKey, float> f) => idx > 0 && idx < n - 1
            ? (f(keys[idx + 1]) - f(keys[idx - 1])) / (float)(keys[idx + 1].T - keys[idx - 1].T) : 0f;
        Vector3 TanV(int idx) => idx > 0 && idx < n - 1
            ? (keys[idx + 1].Target - keys[idx - 1].Target) / (float)(keys[idx + 1].T - keys[idx - 1].T) : Vector3.Zero;

        float H(Func<CamKey, float> f)
            => Hermite(f(a), Tan(k, f) * dur, f(b), Tan(k + 1, f) * dur, u);
        var target = Hermite3(a.Target, TanV(k) * dur, b.Target, TanV(k + 1) * dur, u);
        // The yaw is left unwrapped. Pitch, distance and fov are clamped because the spline can
        // overshoot between keys.
        return new CamKey(t, target, H(c => c.Yaw),
            Math.Clamp(H(c => c.Pitch), 0.03f, 1.55f), MathF.Max(0.08f, H(c => c.Distance)), Math.Clamp(H(c => c.Fov), 0.2f, 1.6f));
    }

    /// <summary>Istanti di simulazione da `start` a `duration` a `fps` frame al secondo, avanzando di `speed` secondi di
    /// simulazione per secondo di video (minimo 0.005); al più 200 000 istanti più quello finale su `duration`.</summary>
    public static List<double> FrameTimes(double start, double duration, int fps, double speed)
    {
        var times = new List<double>();
        double step = Math.Max(speed, 0.005) / fps;
        // At most 200 000 frames, so a tiny step cannot grow the list without bound.
        for (double t = start; t < duration && times.Count < 200_000; t += step) times.Add(t);
        times.Add(duration);                     // l'ultimo frame cade esattamente sulla fine
        return times;
    }
}
