using System.Numerics;
using Solvafen.Core.Audio;
using Solvafen.Core.Mathematics;

namespace Solvafen.Core.Physics;

/// <summary>
/// Records a shot as it plays and lets the caller look back and scrub it.
///
/// A frame is taken at every step that brings new events, and otherwise once per
/// <see cref="SampleInterval"/> while anything moves.
///
/// The view is a separate <see cref="Simulation"/> that is only ever positioned by interpolation
/// between two recorded frames, so asking about the shot 50ms ago can never disturb the shot that
/// is still being played.
/// </summary>
public sealed class ShotReplay
{
    public Simulation View { get; }

    public double Duration => _frames.Count > 0 ? _frames[^1].T : 0;
    public bool IsEmpty => _frames.Count < 2;

    private readonly List<(double T, Body[] Balls, Body[] Pins)> _frames = [];

    public const double SampleInterval = 1.0 / 240;

    // Caught as the simulation speaks: the shot has no sound of its own, it's what happened in
    // it. A second record next to the frames, kept per event rather than per sample.
    private readonly List<(double T, SoundCue Cue)> _sounds = [];

    private readonly bool _byHand;
    private Simulation? _sim;
    private int _seenEvents;

    public ShotReplay(Simulation sim, bool byHand = false)
    {
        _byHand = byHand;
        View = sim.Clone();
        _sim = sim;
        // Records the starting position as the first frame before any step, so Seek always has a
        // frame at the shot's start.
        OnStep(sim);
        sim.StepTaken = OnStep;
    }

    /// <summary>Stop listening and put the view on the end position of the shot.</summary>
    public void Stop()
    {
        if (_sim is null) return;
        if (_frames.Count == 0 || _sim.Time > _frames[^1].T) Capture(_sim);
        // Only unhooks if the handler is still ours, so a handler installed later by someone else
        // is left alone.
        if (_sim.StepTaken == OnStep) _sim.StepTaken = null;
        _sim = null;
    }

    private void OnStep(Simulation sim)
    {
        bool any = false;
        while (_seenEvents < sim.Events.Count)
        {
            var ev = sim.Events[_seenEvents];
            any = true;
            if (SoundCues.From(ev, sim, _byHand) is { } cue) _sounds.Add((ev.Time, cue));
            _seenEvents++;
        }
        // Skip the frame only when no new events came, the shot is still moving and less than
        // SampleInterval has passed; the 1e-9 lets a step landing just short of 1/240 s still
        // count.
        if (_frames.Count > 0 && !any)
            if (sim.IsMoving && sim.Time - _frames[^1].T < SampleInterval - 1e-9) return;
        Capture(sim);
    }

    private static Body Of(RigidBody b) => new(b.Position.ToVector3(), b.Orientation.ToQuaternion(),
        b.Velocity.ToVector3(), b.OnTable, b.InPocket);

    private void Capture(Simulation sim)
    {
        // A frame at the same or an earlier time replaces the last one, keeping frame times
        // strictly increasing for the binary search in Seek.
        if (_frames.Count > 0 && sim.Time <= _frames[^1].T) _frames.RemoveAt(_frames.Count - 1);
        _frames.Add((sim.Time, sim.Balls.Select(Of).ToArray(), sim.Pins.Select(Of).ToArray()));
    }

    /// <summary>What the simulation spoke, in time order.</summary>
    public IReadOnlyList<(double Time, SoundCue Cue)> Sounds => _sounds;

    /// <summary>Every cue after <c>from</c> (or from the start, when <c>from</c> is zero or less)
    /// up to and including <c>to</c>: a span with no cue sounds nothing.</summary>
    public IEnumerable<SoundCue> SoundsBetween(double from, double to) =>
        _sounds.Where(s => (s.T > from || (from <= 0 && s.T >= from)) && s.T <= to).Select(s => s.Cue);

    /// <summary>Put the view at time <paramref name="t"/> by interpolating between the two
    /// recorded samples around it. Nothing is stepped, so this is cheap and exactly repeatable.</summary>
    public void Seek(double t)
    {
        if (_frames.Count == 0) return;
        t = Math.Clamp(t, 0, Duration);
        int lo = 0, hi = _frames.Count - 1;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            // Lower-bound search: hi ends on the first frame at or after t.
            if (_frames[mid].T < t) lo = mid + 1; else hi = mid;
        }
        int prev = Math.Max(0, hi - 1);
        var a = _frames[prev];
        var b = _frames[hi];
        // Equal times (only one frame, or t on the first frame) give u = 1, using frame b as is.
        float u = b.T > a.T ? (float)((t - a.T) / (b.T - a.T)) : 1f;
        Apply(View.Balls, a.Balls, b.Balls, u);
        Apply(View.Pins, a.Pins, b.Pins, u);
    }

    private static void Apply(RigidBody[] bodies, Body[] a, Body[] b, float u)
    {
        for (int i = 0; i < bodies.Length && i < a.Length; i++)
        {
            var from = a[i];
            var to = b[i];
            var body = bodies[i];
            var pos = Vector3.Lerp(from.P, to.P, u);
            body.Position = new Vec3(pos.X, pos.Y, pos.Z);
            var rot = Quaternion.Slerp(from.Q, to.Q, u);
            body.Orientation = new Quat(rot.W, rot.X, rot.Y, rot.Z);
            var vel = Vector3.Lerp(from.V, to.V, u);
            body.Velocity = new Vec3(vel.X, vel.Y, vel.Z);
            // Spin is not recorded, so the view carries none.
            body.AngularVelocity = Vec3.Zero;
            // Table and pocket flags can't be blended; they switch at the halfway point between
            // the two frames.
            var end = u < 0.5f ? from : to;
            body.OnTable = end.On;
            body.InPocket = end.Pocket;
        }
    }

    private readonly record struct Body(Vector3 P, Quaternion Q, Vector3 V, bool On, int Pocket);
}
