namespace Solvafen.Core.Physics;

/// <summary>
/// Tiro di mano: la palla viene lanciata a mano invece che colpita con la
/// stecca. Velocità, elevazione e altezza di rilascio sono limitate.
/// </summary>
public static class HandThrow
{
    /// <summary>
    /// Out-of-range values are clamped in Throw rather than rejected.
    /// </summary>
    public const double MinSpeed = 0.1;          // m/s
    public const double MaxSpeed = 7.0;          // m/s
    public const double MaxElevation = 0.8;      // rad
    public const double MaxReleaseHeight = 0.3;  // m

    /// <summary>Rotolamento al rilascio ricavato dall'altezza del colpo,
    /// limitato fra -0,3 e 1,2.</summary>
    public static double RollFromTip(double tipHeight) =>
        Math.Clamp(0.5 + tipHeight, -0.3, 1.2);

    public static void Throw(this Simulation sim, int ball, CueShot shot)
    {
        // The cue speed is passed to Release as the ball speed; no cue mass or restitution is
        // applied.
        sim.Release(ball, shot.Yaw,
            Math.Clamp(shot.CueSpeed, MinSpeed, MaxSpeed),
            RollFromTip(shot.TipHeight),
            shot.TipSide,
            Math.Clamp(shot.Elevation, 0.0, MaxElevation),
            Math.Clamp(shot.ReleaseHeight, 0.0, MaxReleaseHeight));
    }
}
