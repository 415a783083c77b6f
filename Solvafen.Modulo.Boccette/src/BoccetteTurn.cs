namespace Solvafen.Modulo.Boccette;

using Solvafen.Core.Mathematics;

/// <summary>One turn as the rules see it: who throws which ball, and the table before the throw.</summary>
/// <param name="Player">Player index.</param>
/// <param name="Battente">Index of the thrown ball (the pallino while it is put in play).</param>
/// <param name="Stage">Stage of the giocata.</param>
/// <param name="SimpleValues">Whether points count with simple values (no +1 for an indirect shot).</param>
/// <param name="ReleaseZ">Z of the release point, the side the ball is thrown from.</param>
public sealed record BoccetteTurn(
    int Player,
    int Battente,
    BoccetteStage Stage,
    bool SimpleValues,
    Vec3[] Start,
    bool[] StartOnTable,
    double ReleaseZ);
