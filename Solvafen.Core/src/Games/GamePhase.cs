namespace Solvafen.Core.Games;

/// <summary>
/// La macchina a stati del turno.
/// </summary>
public enum GamePhase
{
    /// <summary>Posizionamento della bilia in mano.</summary>
    PlacingBall,
    /// <summary>Puntamento.</summary>
    Aiming,
    /// <summary>Colpo tirato: il mondo consuma fisica fino alla quiete.</summary>
    Rolling,
    /// <summary>Partita finita.</summary>
    GameOver,
}
