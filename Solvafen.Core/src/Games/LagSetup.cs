using Solvafen.Core.Physics;
using Solvafen.Core.Specs;

namespace Solvafen.Core.Games;

/// <summary>
/// Lo stato di partenza in cui si tira a lag: un modulo che ne vuole uno
/// dichiara il suo — quali palle, da quale X si parte, se la metà è
/// rigorosa e un'eventuale preparazione della simulazione.
/// </summary>
public sealed record LagSetup(
    int[] Balls,
    double StartX,
    bool HalfIsStrict = false,
    Action<Simulation>? Prepare = null)
{
    /// <summary>Il lag della stecca: le bilie 0 e 1, partendo dal centro
    /// del quadrato su un lato.</summary>
    public static LagSetup Stecca(TableSpec t) =>
        new([0, 1], Spots.CentroQuadrato(t, -1).X);
}
