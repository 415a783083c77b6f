using Solvafen.Core.Mathematics;
using Solvafen.Core.Physics;

namespace Solvafen.Core.Audio;

/// <summary>
/// Un ordine d'impatto in coordinate MONDO, non un suono: il NOME dell'evento
/// (chiave del manifesto suoni.json), la VELOCITÀ che decide quale dei tre
/// livelli campione suona e con quanto volume (<c>SoundBank.Choose</c>), e DOVE.
/// </summary>
/// <param name="Event">Il nome manifesto: «stecca_bilia», «stecca_steccata»,
/// «bilia_bilia», «bilia_sponda», «bilia_birillo», «birillo_birillo»,
/// «birillo_caduta», «bilia_buca», «bilia_fuori».</param>
/// <param name="Speed">Velocità d'impatto, m/s.</param>
/// <param name="Where">Il punto dell'impatto.</param>
public readonly record struct SoundCue(string Event, double Speed, Vec3 Where);

/// <summary>Dagli eventi fisici ai <see cref="SoundCue"/>, e le misure di
/// contatto bilia–panno.</summary>
public static class SoundCues
{
    /// <summary>Sotto questa velocità l'urto non si sente.</summary>
    public const double MinSpeed = 0.02;

    /// <summary>
    /// Returns null for event types without a sound and for impacts below MinSpeed; e.A and e.B
    /// must be valid indices for the kind of body each event refers to.
    /// </summary>
    public static SoundCue? From(SimEvent e, Simulation sim, bool byHand)
    {
        Vec3 Ball(int i) => sim.Balls[i].Position;
        Vec3 Pin(int i) => sim.Pins[i].Position;

        // Sotto soglia nessun cue.
        SoundCue? Cue(string name, double speed, Vec3 at) =>
            speed < MinSpeed ? null : new SoundCue(name, speed, at);

        return e.Type switch
        {
            // La stecca di mano libera (`byHand`) non tocca la bilia con la
            // punta: niente urto di stecca.
            SimEventType.CueStrike when !byHand => Cue("stecca_bilia", e.Speed, Ball(e.A)),
            SimEventType.Miscue => Cue("stecca_steccata", 2.0, Ball(e.A)),
            SimEventType.BallBall => Cue("bilia_bilia", e.Speed, (Ball(e.A) + Ball(e.B)) * 0.5),
            SimEventType.BallCushion => Cue("bilia_sponda", e.Speed, Ball(e.A)),
            SimEventType.BallPin => Cue("bilia_birillo", e.Speed, Pin(e.B)),
            SimEventType.PinPin => Cue("birillo_birillo", e.Speed, (Pin(e.A) + Pin(e.B)) * 0.5),
            // La caduta: velocità fissa (0,8 m/s), il suono resta sul birillo.
            SimEventType.PinDown => Cue("birillo_caduta", 0.8, Pin(e.A)),
            // Buca: velocità fissa (1,2 m/s); il suono parte dal foro se
            // l'indice è valido, altrimenti dalla bilia.
            SimEventType.BallPocket => Cue("bilia_buca", 1.2,
                sim.Geometry.Holes.Length > e.B && e.B >= 0 ? sim.Geometry.Holes[e.B].Center : Ball(e.A)),
            SimEventType.BallOffTable => Cue("bilia_fuori", 2.0, Ball(e.A)),
            _ => null,
        };
    }

    /// <summary>
    /// La velocità di SLIP del contatto bilia–panno: la velocità orizzontale
    /// del punto della bilia che tocca il panno, v + ω × r con r = (0,−R,0) —
    /// nulla se la bilia rotola pura, grande in uno sfregamento.
    /// </summary>
    public static double Slip(RigidBody b)
    {
        // The contact point is directly below the centre, assuming Y is up.
        var rel = new Vec3(0, -b.Radius, 0);
        var slip = b.Velocity + Vec3.Cross(b.AngularVelocity, rel);
        return slip.Horizontal.Length;
    }

    /// <summary>
    /// «La bilia tocca IL PANNO»: sul tavolo e con il centro al più 1,5 mm
    /// sopra il raggio.
    /// </summary>
    public static bool OnCloth(RigidBody b) =>
        b.OnTable && b.Position.Y < b.Radius + 0.0015;
}
