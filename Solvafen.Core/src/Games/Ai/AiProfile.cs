using Solvafen.Core.Physics;

namespace Solvafen.Core.Games.Ai;

/// <summary>
/// The AI strength: how large and how warped the shot family the evaluator searches is, how aggressive
/// its intents are, how much it cares about where the cue ball is left, how hard it tries to make the shot and
/// where the cue ball lands, and how it plans the reply. Full artificial intelligence in simplified
/// and transparent form, following Felt's rating classes and handicap scale.
/// </summary>
/// <remarks>Perception (which balls count as prohibited) lives in the legality evaluator, which decides legality.</remarks>
public sealed record AiProfile(
    AiLevel Level,
    double[] Powers,
    (double X, double Y)[] Tips,
    bool CutsToTargets,
    int MaxCushions,
    bool Masse,
    bool Defence,
    double LeaveWeight,
    bool LookAhead,
    int RobustnessSamples,
    int Refinements,
    int HandPositions,
    double YawErrorDeg,
    double PowerError,
    double TipError,
    double ElevationErrorDeg,
    double PerceptionError,
    int MaxCandidates)
{
    /// <summary>
    /// The fastest shot the level trusts itself to take: the lower ratings do not control a very fast ball. It
    /// bounds both the powers a ball's surroundings are probed at and the powers deepened: an expert looks ahead and
    /// plans the cue ball's follow-on at the fastest shot it will play, so the cue ball always has a landing ball.
    /// Masters roll back to projecting their best candidates at full simulation budget.
    /// </summary>
    public double MaxCueSpeed => Level switch
    {
        AiLevel.Principiante => 7.0,
        AiLevel.Dilettante => 4.5,
        AiLevel.Esperto => 3.5,
        AiLevel.Asso => 3.2,
        _ => 3.0,
    };

    /// <summary>
    /// The display name of a level.
    /// </summary>
    public static string Name(AiLevel level) => level.ToString();

    /// <summary>The named level: Principiante, Dilettante, Esperto, Asso, Campione, Top, Super.</summary>
    public static AiProfile For(AiLevel level)
    {
        // The five error values come from the tuning table rather than from the literals in
        // Defaults. Tuning a level's aim, power, tip, elevation or perception error here changes
        // what For returns without touching the behavioural shape of that level.
        var imprecision = AiTuning.Get(level);
        // The with-expression keeps every behavioural field of Defaults and replaces only the five
        // error fields. The error numbers written in Defaults, including the Top and Super
        // overrides of Campione, never reach a profile built through For; they only apply when
        // Defaults is called directly. Any error field added to the record later must also be
        // copied here, or For will silently keep the Defaults value for it. Powers and Tips are
        // arrays, so the copy shares them with the instance Defaults built; Defaults builds them
        // afresh on each call, so no two For results share an array.
        return Defaults(level) with
        {
            YawErrorDeg = imprecision.YawErrorDeg,
            PowerError = imprecision.PowerError,
            TipError = imprecision.TipError,
            ElevationErrorDeg = imprecision.ElevationErrorDeg,
            PerceptionError = imprecision.PerceptionError,
        };
    }

    /// <summary>
    /// The behavioural profile of a level, without its imprecision. Every level is the same planning shape over its
    /// own powers, tips, intents, leave weight and perception; they differ in how much of
    /// it they use, where the cue ball lands and how they react.
    /// </summary>
    public static AiProfile Defaults(AiLevel level) => level switch
    {
        AiLevel.Principiante => new AiProfile(level, [1.8], [(0, 0)],
            CutsToTargets: false, 0, false, false, LeaveWeight: 0.0, LookAhead: false,
            RobustnessSamples: 1, Refinements: 0, HandPositions: 1,
            YawErrorDeg: 2.0, PowerError: 0.20, TipError: 0.15, ElevationErrorDeg: 1.5, PerceptionError: 0.20, MaxCandidates: 12),
        AiLevel.Dilettante => new AiProfile(level, [1.0, 1.4, 2.0], [(0, 0), (0, 0.3), (0, -0.3)],
            CutsToTargets: true, 1, false, false, LeaveWeight: 0.3, LookAhead: false,
            RobustnessSamples: 1, Refinements: 8, HandPositions: 3,
            YawErrorDeg: 0.8, PowerError: 0.10, TipError: 0.08, ElevationErrorDeg: 0.7, PerceptionError: 0.10, MaxCandidates: 60),
        AiLevel.Esperto => new AiProfile(level, [0.85, 1.0, 1.2, 1.5], [(0, 0), (0, 0.3), (0, -0.3), (0.3, 0), (-0.3, 0)],
            CutsToTargets: true, 2, false, true, LeaveWeight: 0.9, LookAhead: false,
            RobustnessSamples: 2, Refinements: 16, HandPositions: 5,
            YawErrorDeg: 0.3, PowerError: 0.05, TipError: 0.04, ElevationErrorDeg: 0.3, PerceptionError: 0.05, MaxCandidates: 150),
        AiLevel.Asso => new AiProfile(level,
            [0.85, 0.95, 1.05, 1.15, 1.30], [(0, 0), (0, 0.35), (0, -0.35), (0.35, 0), (-0.35, 0), (0.30, 0.25), (-0.30, 0.25)],
            CutsToTargets: true, 3, Masse: true, Defence: true, LeaveWeight: 1.6, LookAhead: true,
            RobustnessSamples: 3, Refinements: 30, HandPositions: 5,
            YawErrorDeg: 0.06, PowerError: 0.015, TipError: 0.012, ElevationErrorDeg: 0.08, PerceptionError: 0.01, MaxCandidates: 170),
        AiLevel.Campione => new AiProfile(level,
            [0.85, 0.92, 1.00, 1.08, 1.18, 1.30], [(0, 0), (0, 0.35), (0, -0.35), (0.35, 0), (-0.35, 0), (0.30, 0.25), (-0.30, 0.25), (0, 0.15), (0, -0.15)],
            CutsToTargets: true, 3, Masse: true, Defence: true, LeaveWeight: 2.0, LookAhead: true,
            RobustnessSamples: 3, Refinements: 40, HandPositions: 6,
            YawErrorDeg: 0.010, PowerError: 0.002, TipError: 0.003, ElevationErrorDeg: 0.004, PerceptionError: 0.0015, MaxCandidates: 200),
        AiLevel.Top => Defaults(AiLevel.Campione) with
        {
            Level = level,
            YawErrorDeg = 0.005, PowerError = 0.001, TipError = 0.0015, ElevationErrorDeg = 0.002, PerceptionError = 0.0008,
        },
        _ => Defaults(AiLevel.Campione) with
        {
            Level = level,
            YawErrorDeg = 0.002, PowerError = 0.0005, TipError = 0.0005, ElevationErrorDeg = 0.001, PerceptionError = 0.0003,
        },
    };
}
