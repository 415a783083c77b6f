namespace Solvafen.Modulo.Boccette;

using Solvafen.Core.Mathematics;

/// <summary>One turn of the liaison protocol.</summary>
/// <param name="Player">Player index.</param>
/// <param name="Battente">Slot index at the player's table.</param>
/// <param name="Stage">Placement or Shot.</param>
/// <param name="SimpleValues">Whether boccette outside the circle count 2.</param>
/// <param name="ReleaseZ">World-space drop height.</param>
public sealed record BoccetteTurn(
    int Player,
    int Battente,
    BoccetteStage Stage,
    bool SimpleValues,
    Vec3[] Start,
    bool[] StartOnTable,
    double ReleaseZ);
