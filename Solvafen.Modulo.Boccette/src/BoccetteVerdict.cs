namespace Solvafen.Modulo.Boccette;

using System.Collections.Generic;

/// <summary>Point valutation of one Boccette turn.</summary>
/// <param name="ToShooter">Points awarded to the shooter.</param>
/// <param name="ToOpponent">Points awarded to the opponent.</param>
/// <param name="Irregular">True if the shot was irregular: the table is put back as it was.</param>
/// <param name="Burn">True if the thrown boccetta is cancelled and taken off the table.</param>
/// <param name="PallinoToPenitenza">True if the pallino goes back on a penitenza spot.</param>
/// <param name="PlacementFailed">True if the pallino was not put in play: the giocata goes on with simple values.</param>
/// <param name="Notes">Free-form annotations describing the decisions taken.</param>
public sealed record BoccetteVerdict(
    int ToShooter,
    int ToOpponent,
    bool Irregular,
    bool Burn,
    bool PallinoToPenitenza,
    bool PlacementFailed,
    IReadOnlyList<string> Notes);
