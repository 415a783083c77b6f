using Solvafen.Core.Mathematics;
using Solvafen.Core.Specs;

namespace Solvafen.Core.Physics;

/// <summary>Rigid-body simulation of the balls and pins on the table during a shot.</summary>
public sealed class Simulation
{
    private long _step;

    public TableSpec Table { get; }
    public BallSpec BallSpec { get; }
    public PinGeometry PinGeometry { get; }
    public PhysicsParams Params { get; }
    public TableEnvironment Environment { get; }
    public IReadOnlyList<PinSpot> Castello { get; }
    public int PinCount => Castello.Count;
    public IReadOnlyList<BallSpec> BallSpecs { get; }

    const double TouchHysteresis = 0.002;

    /// <summary>Which ball is credited with each pin (for attribution), or -1.</summary>
    public int[] PinAgent { get; }
    private readonly Vec3[][] _pinRingSamples;
    /// <summary>Downward speed above which a thrown ball rebounds when it lands on the cloth.</summary>
    public const double LandingBounceThreshold = 0.6;

    public RigidBody[] Balls { get; }
    public TableGeometry Geometry { get; }
    public RigidBody[] Pins { get; }
    public bool[] PinDown { get; }
    public double Time { get; private set; }
    public Action<Simulation>? StepTaken { get; set; }
    public List<SimEvent> Events { get; } = [];

    /// <summary>Cloth coefficients after applying the table environment.</summary>
    public EffectiveCloth Cloth { get; private set; }


    public Simulation(TableSpec? table = null, BallSpec? ball = null, PinSpec? pin = null,
        PhysicsParams? physics = null, TableEnvironment? environment = null,
        IReadOnlyList<PinSpot>? pinLayout = null, IReadOnlyList<BallSpec>? ballSpecs = null)
    {
        Table = table ?? new TableSpec();
        BallSpec = ball ?? new BallSpec();
        PinGeometry = new PinGeometry(pin ?? new PinSpec());
        Params = physics ?? new PhysicsParams();
        Environment = environment ?? new TableEnvironment();
        Castello = pinLayout ?? Spots.Castello(Spots.CastelloPitch); // default layout
        Pins = new RigidBody[PinCount];
        PinDown = new bool[PinCount];
        PinAgent = new int[PinCount];
        // Three balls by default, all sharing one spec.
        BallSpecs = ballSpecs ?? [BallSpec, BallSpec, BallSpec];
        Geometry = new TableGeometry(Table);
        Balls = new RigidBody[BallSpecs.Count];
        for (int i = 0; i < Balls.Length; i++)
        {
            var spec = BallSpecs[i];
            double inertia = spec.Inertia;
            Balls[i] = new RigidBody
            {
                Index = i, Kind = BodyKind.Ball, Mass = spec.Mass, Radius = spec.Radius,
                InertiaBody = new Vec3(inertia, inertia, inertia),
            };
        }
        for (int i = 0; i < PinCount; i++)
        {
            Pins[i] = new RigidBody
            {
                Index = i, Kind = BodyKind.Pin, Mass = PinGeometry.Spec.Mass,
                InertiaBody = PinGeometry.Inertia,
            };
        }
        // Upright neck/base circles for stable contact normals (tilted mesh points can mis-hit the cloth).
        double com = PinGeometry.ComHeight;
        // Offsets are relative to the centre of mass, since pin positions are stored at ComHeight.
        _pinRingSamples = PinGeometry.SupportRings
            .Select(ring =>
            {
                // A ring with zero or negative radius becomes one point on the axis, not twelve
                // coincident samples.
                if (ring.Radius <= 0) return new[] { new Vec3(0, ring.Height - com, 0) };
                return Enumerable.Range(0, 12)
                    .Select(k =>
                    {
                        double a = k * Math.PI * 2 / 12;
                        return new Vec3(ring.Radius * DMath.Cos(a), ring.Height - com, ring.Radius * DMath.Sin(a));
                    }).ToArray();
            }).ToArray();
        ResetPins();
        Cloth = EffectiveCloth.Compute(Params, Environment);
    }

    /// <summary>Deep copy for counterfactual shot search.</summary>
    public Simulation Clone()
    {
        // The copy is made with a fresh constructor, so events, PinDown, PinAgent and touch
        // history start empty; only body states are copied, so a fresh shot starts from this
        // state.
        var copy = new Simulation(Table, BallSpec, PinGeometry.Spec, Params.Clone(),
            Environment.Clone(), Castello, BallSpecs);
        for (int i = 0; i < Balls.Length; i++) CopyBody(Balls[i], copy.Balls[i]);
        for (int i = 0; i < PinCount; i++) CopyBody(Pins[i], copy.Pins[i]);
        return copy;
    }

    private static void CopyBody(RigidBody s, RigidBody d)
    {
        d.Position = s.Position;
        d.Orientation = s.Orientation;
        d.Velocity = s.Velocity;
        d.AngularVelocity = s.AngularVelocity;
        d.OnTable = s.OnTable;
        d.InPocket = s.InPocket;
        d.Asleep = s.Asleep;
        d.SleepTimer = s.SleepTimer;
        d.Thrown = s.Thrown;
    }

    public void PlaceBall(int id, double x, double z)
    {
        var b = Balls[id];
        b.Position = new Vec3(x, b.Radius, z);
        b.Velocity = b.AngularVelocity = Vec3.Zero;
        b.Orientation = Quat.Identity;
        b.OnTable = true;
        b.InPocket = -1;
    }

    public void RemoveBall(int id) => Balls[id].OnTable = false;

    public Vec3 PinSpotWorld(int i) =>
        new(Castello[i].PositionXZ.X, 0, Castello[i].PositionXZ.Y);

    public void PlacePin(int i)
    {
        var p = Pins[i];
        var s = PinSpotWorld(i);
        p.Position = new Vec3(s.X, PinGeometry.ComHeight, s.Z);
        p.Orientation = Quat.Identity;
        p.Velocity = p.AngularVelocity = Vec3.Zero;
        p.OnTable = true;
        p.Asleep = true;
    }

    public void ResetPins()
    {
        for (int i = 0; i < PinCount; i++) PlacePin(i);
    }

    public Vec3 PinAxis(int i) => Pins[i].Orientation.Rotate(Vec3.UnitY);

    public Vec3 PinBase(int i) => Pins[i].Position - PinAxis(i) * PinGeometry.ComHeight;

    public double PinTilt(int i) =>
        DMath.Acos(Math.Clamp(Vec3.Dot(PinAxis(i), Vec3.UnitY), -1.0, 1.0));

    public void BeginShot()
    {
        Events.Clear();
        Time = 0;
        Array.Fill(PinDown, false);
        // -1 marks a pin not credited to any ball until a ball touches it.
        Array.Fill(PinAgent, -1);
        _lastTouchTime.Clear();
        _step = 0;
        Cloth = EffectiveCloth.Compute(Params, Environment);
    }

    /// <summary>
    /// Cue strike: impulse (1+e_tip)·v_cue / (1/m_cue + k), where k is the ball's effective inverse
    /// mass at the tip contact point along the stroke direction.
    /// </summary>
    public void Strike(int ballId, CueShot shot)
    {
        // Clamp the requested elevation to what the cue clearance allows.
        shot = shot with
        {
            Elevation = CueClearance.MinElevation(this, ballId,
                shot.Yaw, shot.TipSide, shot.TipHeight, shot.Elevation),
        };
        var b = Balls[ballId];
        double r = b.Radius;
        var toward = new Vec3(DMath.Cos(shot.Yaw), 0, DMath.Sin(shot.Yaw));
        // stroke direction, tilted downward by the elevation
        var dir = new Vec3(toward.X * DMath.Cos(shot.Elevation), -DMath.Sin(shot.Elevation),
            toward.Z * DMath.Cos(shot.Elevation));
        var right = Vec3.Cross(toward, Vec3.UnitY).Normalized();
        var upLocal = Vec3.Cross(right, dir).Normalized();
        double s = shot.TipSide, h = shot.TipHeight;
        double off = Math.Sqrt(s * s + h * h);
        bool miscue = off > Params.MiscueOffsetLimit;
        if (miscue)
        {
            // Miscue: reduced tip offset and a much weaker impulse.
            Events.Add(new SimEvent(Time, SimEventType.Miscue, ballId, -1, -1, 0, 0));
            // Offset is scaled to 30% so a miscue still spins the ball less than the requested
            // contact.
            s *= 0.3;
            h *= 0.3;
        }
        var tipContact = r * (s * right + h * upLocal);
        // Depth of the tip point along the stroke, from the sphere surface: |tipContact|² + ax² =
        // r²; clamped at zero so an offset beyond r stays finite.
        double ax = Math.Sqrt(Math.Max(r * r - tipContact.LengthSquared, 0));
        var rho = tipContact - dir * ax; // lever arm at point of contact
        var cross = Vec3.Cross(rho, dir);
        // Inverse inertia uses InertiaBody.X alone, which holds for a ball whose inertia is the
        // same on all three axes, as set in the constructor.
        double ke = b.InvMass + cross.LengthSquared / b.InertiaBody.X;
        // (1+e)·v_cue divided by the summed inverse masses of cue and ball; for example v = 2, e =
        // 0.7, m_cue = 0.5 and ke = 5 give 3.4/7 ≈ 0.486.
        double mag = (1 + Params.CueTipRestitution) * shot.CueSpeed / (1 / Params.CueMass + ke);
        if (miscue) mag *= 0.35;
        b.ApplyImpulse(dir * mag, b.Position + rho);
        Events.Add(new SimEvent(Time, SimEventType.CueStrike, ballId, -1, -1, b.Velocity.Length, 0));

        // A downward stroke is resolved against the cloth right away.
        if (b.Velocity.Y < 0)
        {
            var c = new Contact(b, null, b.Position - new Vec3(0, r, 0), Vec3.UnitY, 0,
                Params.ClothRestitution, Cloth.Sliding, restitutionThreshold: 0);
            c.Prepare();
            // Only the cloth contact is solved, so a downward stroke is turned into bounce or
            // friction before the first integration.
            for (int k = 0; k < Params.SolverIterations; k++) c.Solve();
        }
    }

    /// <summary>
    /// Release: set the ball's velocity and spin directly (no cue contact model), optionally lifted
    /// above the cloth or launched upward by an elevation angle.
    /// </summary>
    public void Release(int ballId, double yaw, double speed, double roll, double side, double elevation = 0,
        double height = 0)
    {
        var b = Balls[ballId];
        double r = b.Radius;
        var toward = new Vec3(DMath.Cos(yaw), 0, DMath.Sin(yaw));
        if (height > 0)
        {
            // Start the ball at the given height above the cloth.
            b.Position = b.Position with { Y = r + height };
        }
        // The velocity is independent of the spin: horizontal part from the yaw, vertical part
        // from the elevation angle.
        b.Velocity = toward * (speed * DMath.Cos(elevation))
                   + new Vec3(0, speed * DMath.Sin(elevation), 0);
        // Only a thrown ball may rebound on landing; the flag is cleared in Step once a landing is
        // slow.
        b.Thrown = height > 0 || elevation > 0;
        var rollAxis = Vec3.Cross(Vec3.UnitY, toward); // forward spin at full value when roll=1
        b.AngularVelocity = rollAxis * (roll * speed / r)
                          + new Vec3(0, 2.5 * side * speed / r, 0); // side spin about the vertical
        b.Asleep = false;
        Events.Add(new SimEvent(Time, SimEventType.CueStrike, ballId, -1, -1, speed, 0));
    }

    public bool IsMoving
    {
        get
        {
            foreach (var b in Balls)
                if (b.OnTable)
                {
                    var w = b.AngularVelocity;
                    // Spin about the vertical alone does not keep the table awake.
                    double rollSpin = w.X * w.X + w.Z * w.Z;
                    // Linear threshold 1e-10 means about 1e-5 m/s; spin about the vertical is left
                    // out because only sliding or rolling moves a ball.
                    if (b.Velocity.LengthSquared > 1e-10 || rollSpin > 1e-6) return true;
                }
            foreach (var p in Pins)
                if (p.OnTable && !p.Asleep) return true;
            return false;
        }
    }

    /// <summary>Advance by wall-clock seconds; returns false once everything is at rest or timed out.</summary>
    public bool Advance(double seconds)
    {
        for (double t = 0; t < seconds; t += Step())
        {
            // The loop adds each step's dt, so the time advanced can overshoot seconds by up to
            // one coarse step.
            if (!IsMoving || Time > Params.MaxShotDuration) { StopAll(); return false; }
        }
        if (IsMoving && Time <= Params.MaxShotDuration) return true;
        StopAll();
        return false;
    }

    /// <summary>
    /// Adaptive step: the fine step is used while a pin moves or a ball is airborne or close to a
    /// cushion, another ball or a pin; otherwise a step five times coarser is taken.
    /// </summary>
    private double ChooseTimeStep()
    {
        double fine = Params.TimeStep;
        double coarse = fine * 5;
        foreach (var p in Pins)
            if (p.OnTable && !p.Asleep) return fine;
        double hl = Table.HalfLength, hw = Table.HalfWidth;
        for (int i = 0; i < Balls.Length; i++)
        {
            var b = Balls[i];
            if (!b.OnTable) continue;
            double r = b.Radius;
            if (IsAirborne(b)) return fine;
            double speed = b.Velocity.Length;
            if (speed < 1e-9) continue;
            // Three coarse steps of travel plus 3 mm of margin, so a fast ball switches to the
            // fine step before reaching a contact.
            double reach = speed * coarse * 3 + 0.003; // generous path + contact margin
            var pos = b.Position;
            if (Math.Abs(pos.X) > hl - r - reach || Math.Abs(pos.Z) > hw - r - reach) return fine;
            for (int j = 0; j < Balls.Length; j++)
            {
                if (j == i || !Balls[j].OnTable) continue;
                double rel = (b.Velocity - Balls[j].Velocity).Length;
                // Closing speed uses the relative velocity, so two balls moving together at speed
                // do not force the fine step.
                if ((pos - Balls[j].Position).Length < r + Balls[j].Radius + rel * coarse * 3 + 0.003)
                    return fine;
            }
            for (int k = 0; k < PinCount; k++)
                if (Pins[k].OnTable && (pos.Horizontal - Pins[k].Position.Horizontal).Length < r + 0.03 + reach)
                    return fine;
        }
        return coarse;
    }

    /// <summary>Integrate the shot until rest (used for counterfactual search).</summary>
    public void RunToRest()
    {
        while (IsMoving && Time <= Params.MaxShotDuration) Step();
        StopAll();
        FinalizeShot();
    }

    public double Step()
    {
        double dt = ChooseTimeStep();
        double g = Params.Gravity;

        foreach (var b in Balls)
            if (b.OnTable)
            {
                // Balls over a hole or above the cloth take gravity only; cloth friction is
                // applied only in contact.
                if (IsAirborne(b)) b.Velocity -= new Vec3(0, g * dt, 0);
                else ClothFriction(b, dt);
            }

        foreach (var p in Pins)
            if (p.OnTable && !p.Asleep) p.Velocity -= new Vec3(0, g * dt, 0);

        _contacts.Clear();
        _cushionContacts.Clear();
        CollectContacts();

        // Cushion contacts use a penalty force; the rigid contacts are solved afterwards.
        foreach (var (b, nose, n, k) in _cushionContacts)
            CushionForce(b, nose, n, k, dt);

        foreach (var c in _contacts) c.Prepare();
        for (int it = 0; it < Params.SolverIterations; it++)
            foreach (var c in _contacts) c.Solve();

        // Integrate balls.
        foreach (var b in Balls)
        {
            if (!b.OnTable) continue;
            b.Position += b.Velocity * dt;
            b.Orientation = b.Orientation.Integrate(b.AngularVelocity, dt);
            if (b.Position.Y < b.Radius && !OverHole(b)) // cloth plane only where there is cloth
            {
                var vz = b.Velocity.Y;
                b.Position = b.Position with { Y = b.Radius };
                // A thrown ball landing fast enough rebounds; otherwise the downward velocity is removed.
                bool rebounds = b.Thrown && vz < -LandingBounceThreshold;
                if (!rebounds) b.Thrown = false;
                b.Velocity = b.Velocity with { Y = rebounds ? -Params.LandingRestitution * vz : Math.Max(vz, 0) };
            }
        }
        // Pins are integrated only while awake; two sleeping pins never get a contact with each other.
        foreach (var p in Pins)
        {
            if (!p.OnTable || p.Asleep) continue;
            p.Position += p.Velocity * dt;
            p.Orientation = p.Orientation.Integrate(p.AngularVelocity, dt);
        }
        // Position correction runs after integration, on the contacts collected before it.
        foreach (var c in _contacts) c.CorrectPosition();

        Time += dt;
        _step++;
        // PostStep runs after Time is advanced, so pocket and pin-down events carry the
        // end-of-step time.
        PostStep(dt);
        StepTaken?.Invoke(this);
        return dt;
    }

    private bool IsAirborne(RigidBody b) => b.Position.Y > b.Radius + 1e-5 || b.Velocity.Y > 1e-6 || OverHole(b);
    private bool OverHole(RigidBody b) => Geometry.HoleUnder(b.Position) >= 0;

    private void CushionForce(RigidBody b, Vec3 nose, Vec3 n, double depth, double dt)
    {
        double m = b.Mass, i = b.InertiaBody.X, r = b.Radius;
        double tc = Params.CushionContactTime;
        // Penalty stiffness from the contact time, k = π²·m/t_c²; damping from the cushion restitution.
        double kStiff = m * Math.PI * Math.PI / (tc * tc);
        double eN = Cloth.CushionRestitution;
        // Restitution clamped to [0.05, 0.999] so the log stays finite and the damping stays
        // positive.
        double lnE = DMath.Log(Math.Clamp(eN, 0.05, 0.999));
        // Damping ratio of a damped spring whose rebound-to-approach speed ratio over one contact
        // equals eN; for example eN = 0.9 gives ζ ≈ 0.034.
        double zeta = -lnE / Math.Sqrt(Math.PI * Math.PI + lnE * lnE);
        double damp = 2 * zeta * Math.Sqrt(kStiff * m);
        var r0 = nose - b.Position;
        var v0 = b.Velocity + Vec3.Cross(b.AngularVelocity, r0); // world velocity of the nose point
        double vN = -Vec3.Dot(v0, n); // approach speed into the rail
        double fN = kStiff * depth + damp * vN;
        if (fN <= 0) return; // damping never pulls the ball onto the rail (clamp at separation)
        double J = fN * dt;
        // Coulomb friction opposing the slip, capped to cancel it within this step.
        var vT = v0 - n * Vec3.Dot(v0, n);
        double vTn = vT.Length;
        var impulse = n * J;
        if (vTn > 1e-9)
        {
            var t = vT / vTn;
            double kT = 1 / m + Vec3.Cross(r0, t).LengthSquared / i;
            // Friction impulse is the lesser of μ·J and the impulse that exactly cancels slip, so
            // friction never reverses the slip direction within a step.
            impulse -= t * Math.Min(Params.CushionFriction * J, vTn / kT);
        }
        b.ApplyImpulse(impulse, nose);
        // A downward impulse on a ball resting on the slate: the slate pushes back up, with
        // friction at the ball's base.
        double jUp = -impulse.Y;
        if (jUp > 0 && b.Position.Y <= r + 1e-4)
        {
            b.Velocity += new Vec3(0, jUp / m, 0);
            var atBase = new Vec3(0, -r, 0);
            var vSlip = (b.Velocity + Vec3.Cross(b.AngularVelocity, atBase)).Horizontal;
            double vs = vSlip.Length;
            if (vs > 1e-9)
            {
                // 3.5/m is the inverse effective mass at the base of a solid sphere, 1/m +
                // r²/(0.4·m·r²).
                double kSlate = 3.5 / m;
                b.ApplyImpulse(-vSlip / vs * Math.Min(Cloth.Sliding * jUp, vs / kSlate), b.Position + atBase);
            }
            // Extra upward rebound from the slate, scaled by CushionSlateRebound on top of
            // cancelling the downward push.
            b.Velocity += new Vec3(0, Params.CushionSlateRebound * jUp / m, 0);
        }
    }

    // ------------------------------------------------------------------ friction

    private void ClothFriction(RigidBody b, double dt)
    {
        double r = b.Radius, g = Params.Gravity;
        var basePt = new Vec3(0, -r, 0);
        var v = b.Velocity.Horizontal;
        var w = b.AngularVelocity;
        var vSlip = (v + Vec3.Cross(w, basePt)).Horizontal;
        double sp = vSlip.Length; // sliding speed of the contact point
        double wy = w.Y;

        // Spin about the vertical decays by cloth spin friction; sliding friction opposes the slip
        // of the contact point until the ball rolls.
        double spinDrag = 2.5 * Cloth.Spin * g / r * dt;
        wy = Math.Abs(wy) <= spinDrag ? 0 : wy - Math.Sign(wy) * spinDrag;

        bool rolls = sp <= 1e-5;
        if (!rolls)
        {
            // Slip speed changes by 3.5 times the linear velocity change (solid sphere), so when
            // sp ≤ 3.5·μ·g·dt this step's friction brings the ball to rolling.
            rolls = sp <= 3.5 * Cloth.Sliding * g * dt; // this friction impulse stops the slip
            // When rolling is reached, dv = sp/3.5 zeroes the slip exactly instead of
            // overshooting.
            double delta = rolls ? sp / 3.5 : Cloth.Sliding * g * dt;
            var dv = -vSlip / sp * delta;
            v += dv;
            w += Vec3.Cross(basePt, dv) * (b.Mass / b.InertiaBody.X);
            if (!rolls) // still sliding: rolling resistance also slows the ball
            {
                double vSpeed = v.Length;
                double rolling = Cloth.Rolling * g * dt;
                if (vSpeed > rolling) v *= (vSpeed - rolling) / vSpeed;
            }
        }
        // Rolling: apply rolling resistance and keep the spin matched to the velocity.
        if (rolls)
        {
            double vSpeed = v.Length;
            // 5/7 of rolling resistance: a rolling solid sphere's effective mass is 7/5 of its
            // mass.
            double rollingDrag = (5d / 7) * Cloth.Rolling * g * dt;
            v = vSpeed <= rollingDrag ? Vec3.Zero : v * ((vSpeed - rollingDrag) / vSpeed);
            // Spin set to pure rolling, ω = (ŷ × v)/r, with the vertical spin kept from the
            // separate decay above.
            var rollWRaw = Vec3.Cross(Vec3.UnitY, v) / r;
            w = new Vec3(rollWRaw.X, w.Y, rollWRaw.Z);
        }
        // Write back the horizontal velocity and spin; the vertical velocity is left unchanged.
        b.Velocity = new Vec3(v.X, b.Velocity.Y, v.Z);
        b.AngularVelocity = new Vec3(w.X, wy, w.Z);
    }

    // ------------------------------------------------------------------ collision

    /// <summary>Rigid contacts collected for the current step.</summary>
    private readonly List<Contact> _contacts = [];
    private readonly List<(RigidBody Ball, Vec3 Nose, Vec3 Normal, double Depth)> _cushionContacts = [];
    private readonly Dictionary<int, double> _lastTouchTime = new();

    private void CollectContacts()
    {
        var p = Params;
        double h = Table.CushionNoseHeight, hL = Table.HalfLength, hW = Table.HalfWidth;
        var holes = Geometry.Holes;
        for (int i = 0; i < Balls.Length; i++)
        {
            var b = Balls[i];
            if (!b.OnTable) continue;
            var pos = b.Position;
            double r = b.Radius;

            // Cloth plane (under holes the ball simply falls through).
            if (pos.Y <= r + 1e-5 && !OverHole(b))
                _contacts.Add(new Contact(b, null, pos - new Vec3(0, r, 0), Vec3.UnitY, r - pos.Y,
                    p.ClothRestitution, Cloth.Sliding, 0.3));

            // Pocket walls (near the pocket openings).
            if (Geometry.InPocketZone(pos))
            {
                foreach (var hole in holes)
                {
                    var d = pos - hole.Center;
                    var horiz = d.Horizontal;
                    double dd = horiz.Length;
                    if (dd > hole.Radius + r || dd < 1e-9) continue;
                    // Jaw: the rim point of the hole on the radial through the ball; the normal
                    // points from the rim to the ball's centre.
                    Vec3 apex = hole.Center + (horiz / dd) * hole.Radius;
                    Vec3 a = apex - pos;
                    double al = a.Length;
                    if (al < r && al > 1e-9)
                        _contacts.Add(new Contact(b, null, apex, -a / al, r - al, p.ClothRestitution,
                            Cloth.Sliding, 0.05));

                    // Rim wall: a ball reaching past the rim is pushed back toward the hole centre.
                    var outward = horiz / dd;
                    // A ball already in the air and heading back inward is left to drop instead.
                    bool dropping = Vec3.Dot(outward, PocketOutward(hole)) < -0.45 && pos.Y > 0.5 * r;
                    // The rim wall holds a ball whose body reaches past the hole edge, unless it
                    // is already up in the air and heading back toward the table.
                    if (dd + r > hole.Radius && !dropping)
                    {
                        var rimPt = hole.Center + outward * hole.Radius + new Vec3(0, pos.Y, 0);
                        _contacts.Add(new Contact(b, null, rimPt, -outward, dd + r - hole.Radius,
                            p.PocketWallRestitution, p.CushionFriction, 0.05));
                    }
                }
            }

            // Cushion noses (only checked near the rails); handled by the penalty force in CushionForce.
            if (Math.Abs(pos.X) > hL - r - 0.06 || Math.Abs(pos.Z) > hW - r - 0.06)
            foreach (var seg in Geometry.Cushions)
            {
                var edge = seg.B - seg.A;
                // Projection parameter clamped to [0,1], so balls beyond a segment end meet the
                // end point of the nose line.
                double u = Math.Clamp(Vec3.Dot(pos.Horizontal - seg.A, edge) / edge.LengthSquared, 0, 1);
                var nose = seg.A + edge * u; // closest point on the nose line (y = h)
                var nosePt = new Vec3(nose.X, h, nose.Z);
                var dnv = pos - nosePt;
                double dn = dnv.Length;
                if (dn < r && dn > 1e-9)
                {
                    var normal = dnv / dn;
                    _cushionContacts.Add((b, nosePt, normal, r - dn));
                    Touch(SimEventType.BallCushion, i, seg.Side, Vec3.Dot(b.Velocity, normal), pos.X);
                }
            }

            // Balls.
            for (int j = i + 1; j < Balls.Length; j++)
            {
                var o = Balls[j];
                if (!o.OnTable) continue;
                var dv = pos - o.Position;
                double dist = dv.Length;
                double sum = r + o.Radius;
                if (dist >= sum || dist <= 1e-9) continue;
                var n = dv / dist;
                // Contact point on the surface of ball o, along the normal from o to b.
                var contact = o.Position + n * o.Radius;
                var vRel = b.PointVelocity(contact) - o.PointVelocity(contact);
                var vTan = vRel - n * Vec3.Dot(vRel, n);
                _contacts.Add(new Contact(b, o, contact, n, sum - dist,
                    p.BallBallRestitution, p.BallBallFriction(vTan.Length), 0.001));
                Touch(SimEventType.BallBall, i, j, (b.Velocity - o.Velocity).Length);
            }

            // Pins: closest point on the pin's axis segment.
            for (int k = 0; k < PinCount; k++)
            {
                var pin = Pins[k];
                if (!pin.OnTable) continue;
                var axis = PinAxis(k);
                var basePt = PinBase(k);
                double u = Math.Clamp(Vec3.Dot(pos - basePt, axis), 0, PinGeometry.Spec.Height);
                var cl = basePt + axis * u;
                double radius = PinGeometry.Spec.RadiusAt(u);
                var dv = pos - cl;
                double dist = dv.Length;
                if (dist >= r + radius || dist <= 1e-9) continue;
                var n = dv / dist;
                // Waking is done at the first overlap, so a sleeping pin is integrated from this
                // step on.
                WakePin(pin);
                _contacts.Add(new Contact(b, pin, pos - n * r, n, r + radius - dist,
                    p.BallPinRestitution, p.BallPinFriction, 0.001));
                // Only a new touch moves the credit, so a ball still in contact does not take back
                // a pin credited elsewhere.
                if (Touch(SimEventType.BallPin, i, k, b.Velocity.Length))
                    PinAgent[k] = i;
            }
        }

        // Pin–pin: closest points between the two pins' axis segments; then awake pins against cloth and cushions.
        for (int i = 0; i < PinCount; i++)
        {
            var a = Pins[i];
            if (!a.OnTable) continue;
            for (int j = i + 1; j < PinCount; j++)
            {
                var b = Pins[j];
                if (!b.OnTable) continue;
                // Two sleeping pins are skipped, as are pins too far apart to overlap.
                if (a.Asleep && b.Asleep) continue;
                // 0.0009 is a squared centre distance of 3 cm; farther pairs skip the segment
                // test.
                if ((a.Position - b.Position).LengthSquared > 0.0009) continue;
                double la = PinGeometry.Spec.Height, lb = PinGeometry.Spec.Height;
                var pa = PinBase(i);
                var pb = PinBase(j);
                var da = PinAxis(i);
                var db = PinAxis(j);
                var (ta, tb) = ClosestSegmentParams(pa, da, la, pb, db, lb);
                var ca = pa + da * ta;
                var cb = pb + db * tb;
                double ra = PinGeometry.Spec.RadiusAt(ta);
                double rb = PinGeometry.Spec.RadiusAt(tb);
                var dv = ca - cb;
                double dist = dv.Length;
                if (dist >= ra + rb || dist <= 1e-9) continue;
                var n = dv / dist;
                WakePin(a);
                WakePin(b);
                _contacts.Add(new Contact(a, b, cb + n * rb, n, ra + rb - dist,
                    p.PinPinRestitution, p.PinPinFriction, 0.02));
                if (Touch(SimEventType.PinPin, i, j, (a.Velocity - b.Velocity).Length))
                {
                    // Propagate attribution along the collision chain.
                    int carrier = a.Velocity.LengthSquared >= b.Velocity.LengthSquared ? i : j, victim = carrier == i ? j : i;
                    if (PinAgent[carrier] >= 0) PinAgent[victim] = PinAgent[carrier];
                }
            }
            // Awake pins: ring samples against the cloth and, below the nose height, the cushions.
            if (!a.Asleep)
            {
                foreach (var ring in _pinRingSamples)
                foreach (var local in ring)
                {
                    var pt = a.Position + a.Orientation.Rotate(local);
                    if (pt.Y < 0)
                        _contacts.Add(new Contact(a, null, pt, Vec3.UnitY, -pt.Y,
                            p.PinClothRestitution, p.PinClothFriction, 0.05));
                    // Cushions are only for sample points below the nose height; higher points
                    // clear the rail.
                    if (pt.Y >= h) continue;
                    if (pt.X > hL) _contacts.Add(new Contact(a, null, pt, -Vec3.UnitX, pt.X - hL,
                        p.CushionRestitution * 0.6, p.CushionFriction, 0.02));
                    if (pt.X < -hL) _contacts.Add(new Contact(a, null, pt, Vec3.UnitX, -hL - pt.X,
                        p.CushionRestitution * 0.6, p.CushionFriction, 0.02));
                    if (pt.Z > hW) _contacts.Add(new Contact(a, null, pt, -Vec3.UnitZ, pt.Z - hW,
                        p.CushionRestitution * 0.6, p.CushionFriction, 0.02));
                    if (pt.Z < -hW) _contacts.Add(new Contact(a, null, pt, Vec3.UnitZ, -hW - pt.Z,
                        p.CushionRestitution * 0.6, p.CushionFriction, 0.02));
                }
            }
        }
    }

    private static Vec3 PocketOutward(PocketHole h) =>
        h.Corner ? new Vec3(Math.Sign(h.Center.X), 0, Math.Sign(h.Center.Z)).Normalized()
                 : new Vec3(0, 0, Math.Sign(h.Center.Z));

    private static void WakePin(RigidBody p)
    {
        if (!p.Asleep) return;
        p.Asleep = false;
        p.SleepTimer = 0;
    }

    /// <summary>
    /// Records a contact event unless the same pair touched within the hysteresis time;
    /// returns true for a new touch.
    /// </summary>
    private bool Touch(SimEventType type, int a, int b, double speed, double x = 0)
    {
        // Packed key: type in the bits from 16 up, a in bits 8–15, b in bits 0–7; indices from 0
        // to 255 keep keys distinct.
        int key = ((int)type << 16) | (a << 8) | b;
        bool recent = _lastTouchTime.TryGetValue(key, out double last) && Time - last <= TouchHysteresis;
        // The time is updated even while suppressed, so a contact that lasts keeps renewing its
        // window and gives a single event until the pair has been apart for more than
        // TouchHysteresis.
        _lastTouchTime[key] = Time;
        if (!recent)
            Events.Add(new SimEvent(Time, type, a, b, -1, Math.Abs(speed), x));
        return !recent;
    }

    /// <summary>Parameters (sp, sq) of the closest points between two finite segments.</summary>
    private static (double Sp, double Sq) ClosestSegmentParams(Vec3 p0, Vec3 a, double la,
        Vec3 q0, Vec3 b, double lb)
    {
        var w0 = p0 - q0;
        double ab = Vec3.Dot(a, b);
        double ad = Vec3.Dot(a, w0), bd = Vec3.Dot(b, w0);
        // Both axes are unit vectors, so den is sin² of the angle between them; near-parallel axes
        // (den ≤ 1e-9) start from sp = 0 and rely on the clamped re-projection below.
        double den = 1 - ab * ab; // |a|=|b|=1
        double sp = den > 1e-9 ? Math.Clamp((ab * bd - ad) / den, 0, la) : 0;
        double sq = Math.Clamp(ab * sp + bd, 0, lb);
        // sp is recomputed from the clamped sq, so a clamp on either segment still gives a
        // consistent pair of closest points.
        sp = Math.Clamp(ab * sq - ad, 0, la);
        return (sp, sq);
    }

    /// <summary>Finish a step: pocket or remove balls, settle resting balls, mark and sleep pins.</summary>
    private void PostStep(double dt)
    {
        double hL = Table.HalfLength, hW = Table.HalfWidth;
        var holes = Geometry.Holes;
        foreach (var b in Balls)
        {
            if (!b.OnTable) continue;
            var pos = b.Position;
            double r = b.Radius;
            // Below 5 mm under the cloth on a table with holes, a ball is pocketed; if it is not
            // over a hole it goes to the nearest one by horizontal distance.
            if (holes.Length > 0 && pos.Y < -0.005)
            {
                int hit = Geometry.HoleUnder(pos);
                if (hit < 0)
                    hit = holes.MinBy(h => (pos - h.Center).Horizontal.LengthSquared).Index;
                b.OnTable = false;
                b.InPocket = hit;
                b.AngularVelocity = b.Velocity = Vec3.Zero;
                Events.Add(new SimEvent(Time, SimEventType.BallPocket, b.Index, hit, -1, 0, 0));
                continue;
            }
            else if (Math.Abs(pos.X) > hL || Math.Abs(pos.Z) > hW)
            {
                // Past the rails: the ball leaves the table unless it is near a pocket.
                if (holes.Length == 0 || !Geometry.NearPocket(pos, r + 0.03))
                {
                    b.OnTable = false;
                    b.AngularVelocity = b.Velocity = Vec3.Zero;
                    Events.Add(new SimEvent(Time, SimEventType.BallOffTable, b.Index, -1, -1, 0, 0));
                    continue;
                }
            }
            // Airborne ball passing over a pin spot whose pin is still standing: the
            // "jump the castello" miss.
            if (pos.Y - r > 0.002)
                for (int i = 0; i < PinCount; i++)
                    if (Pins[i].OnTable && !PinDown[i])
                    {
                        var spot = PinSpotWorld(i);
                        var d = pos.Horizontal - spot;
                        if (d.Length < r + 0.005)
                        {
                            Touch(SimEventType.BallJumpOverCastello, b.Index, 0, b.Velocity.Length);
                            break;
                        }
                    }
            // Below 2e-4 m/s linear speed and 2e-4 m/s edge speed of spin about the vertical, a
            // grounded ball is snapped to rest.
            if (!IsAirborne(b) && b.Velocity.Horizontal.Length < 2e-4 && Math.Abs(b.AngularVelocity.Y) * r < 2e-4)
            {
                b.AngularVelocity = b.Velocity = Vec3.Zero;
            }
        }

        // Pin settling: a pin whose base leaves the cloth or that tips past 45° is down;
        // a resting pin goes to sleep.
        for (int i = 0; i < PinCount; i++)
        {
            var p = Pins[i];
            if (!p.OnTable || p.Asleep) continue;
            if (!PinDown[i])
            {
                double minY = double.MaxValue;
                // Ring 0 decides lifting: if its lowest sample is more than 0.8 mm above the
                // cloth, the pin is down.
                foreach (var local in _pinRingSamples[0])
                {
                    double pt = p.Position.Y + p.Orientation.Rotate(local).Y;
                    minY = Math.Min(minY, pt);
                }
                if (minY > 0.0008 || PinTilt(i) > Math.PI / 4) MarkPinDown(i);
            }
            if (p.IsResting(0.003, 0.5))
                p.SleepTimer += dt;
            else
                p.SleepTimer = 0;
            // A pin must stay at rest for more than 0.15 s of steps before it sleeps and stops
            // being integrated.
            if (p.SleepTimer > 0.15)
            {
                p.Asleep = true;
                p.AngularVelocity = p.Velocity = Vec3.Zero;
            }
        }
    }

    private void MarkPinDown(int i)
    {
        if (PinDown[i]) return;
        PinDown[i] = true;
        // The credited ball is recorded when the pin falls; -1 means no ball was credited.
        Events.Add(new SimEvent(Time, SimEventType.PinDown, i, -1, PinAgent[i], 0, 0));
    }

    private void StopAll()
    {
        foreach (var b in Balls) b.Velocity = b.AngularVelocity = Vec3.Zero;
        // Every pin is put to sleep, so IsMoving is false right after StopAll.
        foreach (var p in Pins) { p.Velocity = p.AngularVelocity = Vec3.Zero; p.Asleep = true; }
    }

    /// <summary>
    /// Count down any pin that is tipped or has drifted a base diameter off its spot; returns the
    /// standing pins that moved slightly.
    /// </summary>
    public List<int> FinalizeShot()
    {
        var drifted = new List<int>();
        double baseDiameter = PinGeometry.Spec.BaseDiameter;
        for (int i = 0; i < PinCount; i++)
        {
            // Pins already down are skipped, so MarkPinDown adds no second event for them.
            if (!Pins[i].OnTable || PinDown[i]) continue;
            if (PinTilt(i) > PinGeometry.TippingAngle) { MarkPinDown(i); continue; }
            var offset = PinBase(i).Horizontal - PinSpotWorld(i);
            double drift = offset.Length;
            // A pin off its spot by at least one base diameter counts as down; smaller drift or a
            // tilt above 0.01 rad is reported to the caller.
            if (drift >= baseDiameter) MarkPinDown(i);
            else if (drift > 1e-4 || PinTilt(i) > 0.01) drifted.Add(i);
        }
        return drifted;
    }

    // ------------------------------------------------------------------ contact

    private sealed class Contact
    {
        public double NormalImpulse => _jn;

        /// <summary>Ball resting on the cloth plane (normal ≈ +Y).</summary>
        public bool IsBallOnCloth(out RigidBody ball)
        {
            ball = _a;
            return _a.Kind == BodyKind.Ball && _b == null && _normal.Y > 0.99;
        }

        private RigidBody _a;
        private RigidBody? _b;
        private Vec3 _point;
        private Vec3 _normal;
        private double _penetration;
        private double _restitution;
        private double _friction;
        private double _restitutionThreshold;
        public Contact(RigidBody a, RigidBody? b, Vec3 point, Vec3 normal,
            double penetration, double restitution, double friction, double restitutionThreshold)
        {
            _a = a; _b = b; _point = point; _normal = normal; _penetration = penetration;
            _restitution = restitution; _friction = friction; _restitutionThreshold = restitutionThreshold;
        }

        private Vec3 _rA, _rB;
        private double _kN, _target;
        private double _jn;
        private Vec3 _jt;
        private Mat3 _iA, _iB;

        public void Prepare()
        {
            _rA = _point - _a.Position;
            _iA = _a.InvInertiaWorld;
            if (_b != null)
            {
                _rB = _point - _b.Position;
                _iB = _b.InvInertiaWorld;
            }
            _kN = EffectiveMass(_normal);
            var vRel = RelativeVelocity();
            double vN = Vec3.Dot(vRel, _normal);
            // Bounce target is set once from the approach speed before solving; approaches slower
            // than the threshold get target 0, so slow contacts settle instead of jittering.
            _target = vN < -_restitutionThreshold ? -_restitution * vN : 0;
            _jn = 0;
            _jt = Vec3.Zero;
        }

        private Vec3 RelativeVelocity()
        {
            var v = _a.Velocity + Vec3.Cross(_a.AngularVelocity, _rA);
            if (_b != null)
                v -= _b.Velocity + Vec3.Cross(_b.AngularVelocity, _rB);
            return v;
        }

        /// <summary>
        /// Effective inverse mass along dir: sum of inverse masses plus the rotational terms
        /// dir·((I⁻¹(r×dir))×r) for each body; a static partner (_b null) adds nothing.
        /// </summary>
        private double EffectiveMass(Vec3 dir)
        {
            double k = _a.InvMass + Vec3.Dot(dir, Vec3.Cross(_iA * Vec3.Cross(_rA, dir), _rA));
            if (_b != null)
                k += _b.InvMass + Vec3.Dot(dir, Vec3.Cross(_iB * Vec3.Cross(_rB, dir), _rB));
            return k;
        }

        private void Apply(Vec3 j)
        {
            _a.Velocity += j * _a.InvMass;
            _a.AngularVelocity += _iA * Vec3.Cross(_rA, j);
            if (_b != null)
            {
                _b.Velocity -= j * _b.InvMass;
                _b.AngularVelocity -= _iB * Vec3.Cross(_rB, j);
            }
        }

        public void Solve()
        {
            var vRel = RelativeVelocity();
            double vN = Vec3.Dot(vRel, _normal);
            // Accumulated impulse clamped at zero, so the iterations can lower an earlier push but
            // the contact never pulls the bodies together.
            double jn = Math.Max(_jn + (_target - vN) / _kN, 0);
            Apply(_normal * (jn - _jn));
            _jn = jn;

            if (_friction > 0 && _jn > 0)
            {
                var vr2 = RelativeVelocity();
                var vTan = vr2 - _normal * Vec3.Dot(vr2, _normal);
                double speed = vTan.Length;
                if (speed >= 1e-9)
                {
                    // Coulomb friction cone.
                    var t = vTan / speed;
                    // Impulse that would stop the tangential slip outright; it is capped below by
                    // the friction cone, |jt| ≤ friction·jn.
                    double stop = speed / EffectiveMass(t);
                    var jt = _jt - t * stop;
                    double limit = _friction * _jn;
                    if (jt.Length > limit) jt = jt.Normalized() * limit;
                    Apply(jt - _jt);
                    _jt = jt;
                }
            }
        }

        public void CorrectPosition()
        {
            double slop = _penetration - 1e-5;
            if (slop <= 0) return;
            // A ball resting on the cloth is not pushed up by position correction; the landing
            // clamp in Step already keeps it at its radius, and an extra lift would make it
            // airborne.
            double wA = _a.Kind == BodyKind.Ball && _b == null && _normal.Y > 0.9 ? 0 : _a.InvMass;
            double wB = _b?.InvMass ?? 0;
            double w = wA + wB;
            if (w <= 0) return;
            // Removes 80% of the penetration beyond a 1e-5 slop, shared by inverse mass; for
            // example 0.002 overlap between equal balls moves each one about 0.0008.
            var push = _normal * (slop * 0.8 / w);
            _a.Position += push * wA;
            // A sleeping partner keeps its position, since sleeping pins are not integrated
            // either.
            if (_b != null && !_b.Asleep) _b.Position -= push * wB;
        }
    }
}
