namespace Solvafen.Core.Physics;

/// <summary>
/// A fact the simulation noticed and stamped with a time: two bodies met, a pin was knocked down.
/// </summary>
public readonly record struct SimEvent(double Time, SimEventType Type, int A, int B = -1, int Agent = -1, double Speed = 0, double X = 0)
{
    /// <summary>
    /// The final arm covers CueStrike and any value not listed, all printed as a cue strike on ball A.
    /// </summary>
    public override string ToString() => Type switch
    {
        SimEventType.BallBall => $"{Time:0.000}s  {BallIds.Name(A)} -> {BallIds.Name(B)} ({Speed:0.00} m/s)",
        SimEventType.BallCushion => $"{Time:0.000}s  {BallIds.Name(A)} -> sponda {CushionName(B)}",
        SimEventType.BallPin => $"{Time:0.000}s  {BallIds.Name(A)} -> birillo {B}",
        SimEventType.PinPin => $"{Time:0.000}s  birillo {A} -> birillo {B}",
        SimEventType.PinDown => $"{Time:0.000}s  birillo {A} abbattuto (da {BallIds.Name(Agent)})",
        SimEventType.BallOffTable => $"{Time:0.000}s  {BallIds.Name(A)} fuori dal biliardo",
        SimEventType.BallJumpOverCastello => $"{Time:0.000}s  {BallIds.Name(A)} salta il castello",
        SimEventType.BallPocket => $"{Time:0.000}s  {BallIds.Name(A)} in buca {B}",
        SimEventType.Miscue => $"{Time:0.000}s  steccata",
        _ => $"{Time:0.000}s  colpo di stecca su {BallIds.Name(A)}"
    };

    /// <summary>
    /// Cushion index 0 to 3 as carried in B for BallCushion; anything else prints "?".
    /// </summary>
    public static string CushionName(int i) => i switch { 0 => "corta alta", 1 => "corta bassa", 2 => "lunga destra", 3 => "lunga sinistra", _ => "?" };
}
