namespace Solvafen.Modulo.Boccette;

/// <summary>
/// Il turno visto dal pianificatore: chi tira, con quale boccetta (o il pallino nella messa in
/// gioco), in quale fase, e quante boccette restano in mano a lui dopo questa e all'avversario.
/// </summary>
public sealed record BoccetteSituation(
    int Player,
    int Battente,
    BoccetteStage Stage,
    int MyLeft,
    int OppLeft);
