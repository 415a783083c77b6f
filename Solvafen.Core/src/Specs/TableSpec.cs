/*
 * Holds the table's dimensions as an immutable record, where lengths are in metres and millimetre
 * values are divided by 1000. The derived values are computed each time they are read, so they
 * follow any `with` copy that changes PlayLength or PlayWidth.
 */
namespace Solvafen.Core.Specs;

// Quadro delle grandezze del tavolo: campo 2.84 × 1.42 m,
// diamanti a passo L/8 sul lato lungo.
public sealed record TableSpec
{
    public double PlayLength { get; init; } = 2.84;
    public double PlayWidth { get; init; } = 1.42;
    public double CushionNoseHeight { get; init; } = 0.037;
    public double CushionRubberWidth { get; init; } = 0.050;
    public double RailWidth { get; init; } = 0.150;
    public double CushionShoreA { get; init; } = 40.0;
    public double RailTopHeight { get; init; } = 0.0478;
    public double SlateThickness { get; init; } = 45.0 / 1000.0;
    public double HeightFromFloor { get; init; } = 0.7838;
    /// <summary>
    /// With the default length, 2.84 / 8 gives 0.355 m between diamonds.
    /// </summary>
    public double DiamondSpacing => PlayLength / 8.0;

    // buche
    public bool HasPockets { get; init; }
    public double PocketMouth { get; init; } = 62.0 / 1000.0;
    public double PocketHoleDiameter { get; init; } = 70.0 / 1000.0;
    public double MiddleJawFillet { get; init; } = 4.0 / 1000.0;
    public double CornerMouth { get; init; } = 62.0 / 1000.0;
    public double CornerJawAngle { get; init; } = 135.0;
    /// <summary>
    /// With no initializer, this defaults to 0.
    /// </summary>
    public double CornerJawFillet { get; init; }
    public double SideMouth { get; init; } = 62.0 / 1000.0;
    public double SideJawAngle { get; init; } = 90.0;
    public double CornerHoleRadius { get; init; } = (70.0 / 1000.0) / 2.0;
    public double SideHoleRadius { get; init; } = (70.0 / 1000.0) / 2.0;

    // derivate buche
    public double CornerHoleOffset { get; init; } = 0.03181980515339464;
    /// <summary>
    /// The offsets are fixed initial values. They do not follow later changes to the hole radii.
    /// </summary>
    public double SideHoleOffset { get; init; } = (70.0 / 1000.0) / 2.0;

    // mezzeria: (L/2, W/2)
    public double HalfLength => PlayLength / 2.0;
    public double HalfWidth => PlayWidth / 2.0;
}
