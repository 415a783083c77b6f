using Solvafen.Core.Physics;

namespace Solvafen.Core.Games.Ai;

/// <summary>
/// The shot the AI plays: what the plan from `IGameSession.ComputerPlan` returns once legality is known.
/// </summary>
/// <remarks>
/// <para>
/// <paramref name="Shot"/> is the perturbed shot the player makes; <paramref name="Intended"/> is what the AI aimed
/// at. They differ by the simulated human error, so the AI's imprecision cannot be reconstructed from
/// <paramref name="Shot"/> alone. <paramref name="Shot"/> and
/// <paramref name="Intended"/> are the same reference for a guaranteed pot: there is no error to do more than
/// record.
/// </para>
/// <para>
/// <paramref name="PlaceAt"/> is the point to move the cue ball to after the shot, when that move is legal and not
/// scripted. It is an intent like the shot: the player bears between the AI's precision and this point's, so what
/// the player actually places may differ. <c>null</c> means the Game places the cue ball.
/// </para>
/// </remarks>
public sealed record PlannedShot(
    CueShot Shot,
    CueShot Intended,
    (double X, double Y)? PlaceAt,
    double Value,
    string Description,
    int Simulations,
    bool Lucky = false);
