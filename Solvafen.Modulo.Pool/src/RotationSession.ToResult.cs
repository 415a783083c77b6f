using Solvafen.Core.Games;

namespace Solvafen.Modulo.Pool;

public sealed partial class RotationSession
{
    /// <summary>Il verdetto come esito del tiro: ogni fallo dà palla in mano all'avversario; i punti
    /// (i rack vinti) li aggiunge chi chiama.</summary>
    internal static ShotResult ToResult(PoolVerdict v) => new()
    {
        Foul = v.Foul,
        BallInHand = v.Foul,
        ShooterContinues = v.Continue,
        Notes = v.Notes,
    };
}
