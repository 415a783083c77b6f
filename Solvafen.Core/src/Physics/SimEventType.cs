namespace Solvafen.Core.Physics;

/// <summary>
/// Gli eventi della simulazione: colpi di stecca, urti, cadute, uscite e buche.
/// Servono ad audio, punteggio e osservazione.
/// </summary>
public enum SimEventType
{
    /// <summary>
    /// For most events A and B index the bodies involved; balls come before pins.
    /// </summary>
    CueStrike,
    Miscue,
    BallBall,
    BallCushion,
    BallPin,
    PinPin,
    PinDown,
    BallOffTable,
    /// <summary>La bilia che salta oltre il castello.</summary>
    BallJumpOverCastello,
    /// <summary>La bilia in buca: <c>A</c> = bilia, <c>B</c> = indice del foro.</summary>
    BallPocket
}
