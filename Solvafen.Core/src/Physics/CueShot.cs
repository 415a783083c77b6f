namespace Solvafen.Core.Physics;

/// <summary>A shot described the way a player gives it: the direction and elevation of the cue,
/// where the tip strikes the ball and how fast the cue moves.</summary>
public readonly record struct CueShot(
    double Yaw, double Elevation, double TipSide, double TipHeight, double CueSpeed,
    double ReleaseHeight = 0);
