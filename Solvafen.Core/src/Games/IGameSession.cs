namespace Solvafen.Core.Games;

/// <summary>
/// Contesto che il motore passa al gioco per valutare un tiro.
/// </summary>
public readonly record struct ShotContext(
    int Shooter,            // 0 o 1
    bool FromHand,          // bilia tenuta in mano
    bool IsAcchito,         // acchito / primo punto della partita
    int ShooterSide);       // +1/-1

/// <summary>
/// Esito di un tiro.
/// </summary>
public sealed record ShotResult
{
    /// <summary>
    /// Points can go to the opponent as well as the shooter, for example on a foul.
    /// </summary>
    public int PointsToShooter { get; init; }
    public int PointsToOpponent { get; init; }
    public bool Foul { get; init; }
    public bool BallInHand { get; init; }
    /// <summary>
    /// Set when the ball counted by the shot was hit indirectly rather than directly.
    /// </summary>
    public bool Indirect { get; init; }
    public bool ShooterContinues { get; init; }
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Punti da mostrare durante il tiro, con il punto in cui compaiono.
/// </summary>
public readonly record struct LivePoint(
    int Points,
    bool ToShooter,
    string Label,
    Mathematics.Vec3 Where);

/// <summary>
/// Un'opzione di partita configurabile prima di iniziare.
/// </summary>
public sealed record GameOption(
    string Label, string[] Choices,
    Func<int> Get, Action<int> Set);

/// <summary>
/// Una sessione di gioco: gestisce la sequenza di piazzamenti / sparo, applica
/// la logica del modulo, gestisce punteggi e nuova partita.
/// </summary>
public interface IGameSession
{
    /// <summary>
    /// The game module whose rules this session applies.
    /// </summary>
    IGameModule Module { get; }
    Physics.Simulation Sim { get; }

    // -------- stato --------
    GamePhase Phase { get; }
    /// <summary>
    /// The arrays are indexed by player, 0 or 1, the same numbering as ShotContext.Shooter.
    /// </summary>
    string[] PlayerNames { get; }
    int[] Scores { get; }
    /// <summary>
    /// TargetScoreEditable says whether a player may change this before the game starts.
    /// </summary>
    int TargetScore { get; set; }
    /// <summary>
    /// Player index 0 or 1.
    /// </summary>
    int CurrentPlayer { get; }
    /// <summary>Numero della bilia colorata del giocatore di turno.</summary>
    int ShooterBall { get; }
    /// <summary>Numero della bilia colorata dell'avversario.</summary>
    int OpponentBall { get; }
    bool BallInHand { get; }       // il tiratore deve piazzarsi prima di tirare
    bool IsAcchito { get; }
    /// <summary>
    /// Null while the game is still under way; otherwise the index of the winning player.
    /// </summary>
    int? Winner { get; }

    /// <summary>Ultimo esito del tiro.</summary>
    ShotResult? LastResult { get; }
    /// <summary>Storico del match, più recente ultimo.</summary>
    IReadOnlyList<string> History { get; }

    // -------- controllo --------
    void NewGame();

    /// <summary>Opzioni configurabili prima di iniziare.</summary>
    IReadOnlyList<GameOption> Options { get; }
    /// <summary>
    /// Avvia una nuova partita scegliendo chi inizia (0 o 1).
    /// Per difetto ignora la scelta e chiama <see cref="NewGame()"/>.
    /// </summary>
    void NewGame(int starter) => NewGame();
    /// <summary>
    /// Default members let a game override only the behaviour that differs from the cue game.
    /// </summary>
    bool ThrowsByHand => false;
    bool TargetScoreEditable => true;
    /// <summary>
    /// The default lag setup is the cue game one on the current table.
    /// </summary>
    LagSetup? Lag => LagSetup.Stecca(Sim.Table);
    /// <summary>Indica se il tiratore può essere piazzato nel punto dato.</summary>
    bool CanPlaceShooter(double x, double z);
    /// <summary>Prova a spostare il giocatore di turno in un punto consentito.</summary>
    bool PlaceShooter(double x, double z);

    /// <summary>Azioni speciali proprie delle regole del gioco.</summary>
    IReadOnlyList<(string Label, Action Run)> SpecialActions { get; }

    /// <summary>Esegue il tiro.</summary>
    void Shoot(Physics.CueShot shot);

    /// <summary>Contesto del tiro corrente. Vedi <see cref="ShotContext"/>.</summary>
    ShotContext CurrentContext { get; }

    /// <summary>Valuta l'esito di un tiro sulla simulazione.</summary>
    ShotResult EvaluateShot(Physics.Simulation sim, ShotContext context);

    /// <summary>
    /// Punti da mostrare per l'indice dato, oppure null se non ce ne sono.
    /// </summary>
    LivePoint? LivePoints(int index);

    /// <summary>
    /// Conferma la posizione attuale della bilia come scelta per il tiro.
    /// </summary>
    void ConfirmPlacement();

    /// <summary>Porta subito a termine il tiro in corso.</summary>
    void FinishShotImmediately();

    /// <summary>Salva e ripristina lo stato di regole e punti.</summary>
    string SaveState();
    /// <summary>
    /// Takes the text produced by SaveState.
    /// </summary>
    void LoadState(string json);

    /// <summary>Fa avanzare la sessione di simSeconds.</summary>
    bool Update(double simSeconds);

    // -------- etichette e presentazione --------
    /// <summary>Aspetto della sessione; per difetto la stecca.</summary>
    SessionVisuals Visuals => SessionVisuals.Stecca;

    /// <summary>Suggerimento da mostrare, se presente.</summary>
    string? Hint => null;

    /// <summary>
    /// Indica se il tavolo dato è adatto: per difetto, se ha le buche
    /// come il tavolo attuale.
    /// </summary>
    bool AcceptsTable(Geometry.TableSet set)
        => set.HasPockets == Sim.Table.HasPockets;

    // -------- avversario artificiale --------
    /// <summary>
    /// Piano di tiro del computer, da eseguire fuori dal thread principale
    /// sullo stato congelato.
    /// </summary>
    Func<CancellationToken, global::Solvafen.Core.Games.Ai.PlannedShot>
        ComputerPlan(
            Physics.Simulation snapshot,
            global::Solvafen.Core.Games.Ai.AiLevel level, int seed)
    {
        // The context is read now, on the calling thread, so the planner running on another thread
        // sees this turn even if the session moves on.
        var ctx = CurrentContext;
        return ct => global::Solvafen.Core.Games.Ai.ShotPlanner.Plan(
            snapshot, ctx, EvaluateShot, level, seed, ct);
    }
}
