using Solvafen.Core.Mathematics;

namespace Solvafen.Core.Physics;

/// <summary>
/// Parametri del modello fisico: panno, sponde, contatti fra palle e birilli,
/// stecca, integrazione e sensibilità ambientali.
/// </summary>
public sealed class PhysicsParams
{
    /// <summary>
    /// Shallow copy; every property is a value type, so changes to the clone never reach the
    /// original.
    /// </summary>
    public PhysicsParams Clone() => (PhysicsParams)MemberwiseClone();

    /// <summary>Accelerazione di gravità, m/s².</summary>
    public double Gravity { get; set; } = 9.81;

    /// <summary>Attrito radente palla-panno.</summary>
    public double ClothSlidingFriction { get; set; } = 0.20;

    /// <summary>Resistenza al rotolamento sul panno.</summary>
    public double ClothRollingResistance { get; set; } = 0.0095;

    /// <summary>Attrito sul giro attorno alla verticale.</summary>
    public double ClothSpinFriction { get; set; } = 0.0045;

    /// <summary>Coefficiente di restituzione sul panno.</summary>
    public double ClothRestitution { get; set; } = 0.5;

    /// <summary>Coefficiente di restituzione all'atterraggio.</summary>
    public double LandingRestitution { get; set; } = 0.3;

    public double CushionRestitution { get; set; } = 0.86;
    public double CushionFriction { get; set; } = 0.30;
    public double PocketWallRestitution { get; set; } = 0.15;

    /// <summary>Durata del contatto con la sponda, s.</summary>
    public double CushionContactTime { get; set; } = 0.0035;
    /// <summary>
    /// Share of the cushion impulse sent back through the slate.
    /// </summary>
    public double CushionSlateRebound { get; set; } = 0.10;

    /// <summary>Palla-palla.</summary>
    public double BallBallRestitution { get; set; } = 0.94;

    /// <summary>
    /// μ(v) = A + B·exp(-C·v), v in m/s.
    /// </summary>
    public double BallBallFrictionA { get; set; } = 0.009951;
    /// <summary>
    /// At zero slip μ = A + B, about 0.118, falling towards A, about 0.00995, at high slip speeds.
    /// </summary>
    public double BallBallFrictionB { get; set; } = 0.108;
    public double BallBallFrictionC { get; set; } = 1.088;

    /// <summary>
    /// Example: at 1 m/s slip, 0.009951 + 0.108·e^-1.088 ≈ 0.046.
    /// </summary>
    public double BallBallFriction(double slipSpeed) =>
        BallBallFrictionA + BallBallFrictionB * DMath.Exp(-BallBallFrictionC * slipSpeed);

    /// <summary>Palla-birillo.</summary>
    public double BallPinRestitution { get; set; } = 0.6;
    public double BallPinFriction { get; set; } = 0.15;

    /// <summary>Birillo-birillo.</summary>
    public double PinPinRestitution { get; set; } = 0.5;
    public double PinPinFriction { get; set; } = 0.2;

    /// <summary>Birillo-panno.</summary>
    public double PinClothRestitution { get; set; } = 0.25;
    public double PinClothFriction { get; set; } = 0.35;

    /// <summary>Massa della stecca, kg.</summary>
    public double CueMass { get; set; } = 0.52;
    public double CueTipRestitution { get; set; } = 0.75;
    /// <summary>
    /// Largest tip offset, as a share of the ball radius, before the shot counts as a miscue.
    /// </summary>
    public double MiscueOffsetLimit { get; set; } = 0.55;

    /// <summary>Passo d'integrazione, s.</summary>
    public double TimeStep { get; set; } = 0.0001;
    public int SolverIterations { get; set; } = 6;

    /// <summary>
    /// Upper bound on simulated time for one shot, in seconds.
    /// </summary>
    public double MaxShotDuration { get; set; } = 40.0;

    /// <summary>Sensibilità del rotolamento all'umidità del panno.</summary>
    public double HumidityRollingSensitivity { get; set; } = 1.2;
    /// <summary>Sensibilità dello scivolamento all'umidità del panno.</summary>
    public double HumiditySlidingSensitivity { get; set; } = 0.35;

    /// <summary>
    /// Variazione relativa della restituzione della sponda per ogni grado
    /// del piano oltre 20 °C.
    /// </summary>
    public double CushionTemperatureSensitivity { get; set; } = 0.003;
}
