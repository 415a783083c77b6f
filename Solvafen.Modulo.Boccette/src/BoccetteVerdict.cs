namespace Solvafen.Modulo.Boccette;

using System.Collections.Generic;

/// <summary>Point valutation of one Boccette turn.</summary>
/// <param name="ToShooter">Points awarded to the shooter.</param>
/// <param name="ToOpponent">Points awarded to the opponent.</param>
/// <param name="Irregular">True if the shot was stale (not fully observed).</param>
/// <param name="Burn">True if the valuation was a burn (no stima).</param>
/// <param name="PallinoToPenitenza">True if the shooter's pallino ended in the penitenza zone.</param>
/// <param name="PlacementFailed">True if the placement step aborted.</param>
/// <param name="Notes">Free-form annotations describing the decisions taken.</param>
public sealed record BoccetteVerdict(
    int ToShooter,
    int ToOpponent,
    bool Irregular,
    bool Burn,
    bool PallinoToPenitenza,
    bool PlacementFailed,
    IReadOnlyList<string> Notes);
