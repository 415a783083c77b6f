/*
 * Renders the table scene and the game's on-screen overlays. It sets the shadow box, the cloth
 * look and per-material shader uniforms, then draws model parts, cues and an aim line built by
 * sweeping the shooter ball against the other balls and the cushions. With ImGui it draws the
 * shooter marker, the pause veil and the new-game window. The shader's uniforms are global state,
 * so every value a part needs is set just before that part is drawn. The setup window can replace
 * `_session` while it is drawn, and `BeginGame` rebuilds the session and closes the window.
 */
using System.Numerics;
using Solvafen.App.Rendering;
using Solvafen.Core.Games;
using Solvafen.Core.Games.Ai;
using Solvafen.Core.Geometry;
using Solvafen.Core.Lingue;
using Solvafen.Core.Mathematics;
using Solvafen.Core.Physics;
using ImGuiNET;
using Microsoft.Win32;
using Silk.NET.Input;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using StbImageSharp;

namespace Solvafen.App;

public sealed partial class GameApp : IDisposable
{
    /// <summary>Scatola che le ombre devono coprire: il mobile della libreria, se caricato, altrimenti
    /// il tavolo con i suoi bordi.</summary>
    private (Vector3 Min, Vector3 Max) TableShadowBox()
    {
        var spec = _session.Sim.Table;
        float top = (float)spec.RailTopHeight;
        // The box's lower Y is fixed and its top is the rail top in both branches, so only the X/Z
        // extent depends on which branch is taken.
        float floor = -0.35f;

        // The furniture bounds are used only when assets are enabled and a matching scene is
        // loaded; otherwise the box falls back to the table plus its rails.
        if (_useAssets &&
            (_assets.Loaded.TryGetValue("Mobile" + _meshesSuffix, out var scene) ||
             (_meshesSuffix == "" && _assets.Loaded.TryGetValue("Mobile", out scene))))
        {
            // Only the mesh's X and Z bounds are kept; Y is replaced by the fixed floor and the
            // rail top.
            var (mn, mx) = scene.Mesh.Bounds();
            return (new Vector3(mn.X, floor, mn.Z), new Vector3(mx.X, top, mx.Z));
        }
        // The rails widen the box on every side; for example HalfLength 1.4 and RailWidth 0.1 give
        // hx = 1.5.
        float hx = (float)(spec.HalfLength + spec.RailWidth), hz = (float)(spec.HalfWidth + spec.RailWidth);
        return (new Vector3(-hx, floor, -hz), new Vector3(hx, top, hz));
    }

    /// <summary>
    /// Selects the texture unit and binds `id`, or texture 0 when it is null. It then sets `flag`
    /// to 1 or 0 so the shader only samples units that hold a real texture. The shader must already
    /// be in use.
    /// </summary>
    private void BindTexture(int unit, uint? id, string flag)
    {
        _gl.ActiveTexture(TextureUnit.Texture0 + unit);
        _gl.BindTexture(TextureTarget.Texture2D, id ?? 0);
        _shader.Set(flag, id != null ? 1 : 0);
    }

    /// <summary>Passa allo shader l'aspetto del panno: dimensioni, colore, punti, usura e umidità.</summary>
    private void SetClothLook(Simulation sim)
    {
        // Maps relative humidity to a value in [-1, 1]. Above 0.45 it rises to 1 at 0.85, below
        // 0.30 it falls to -1 at 0.10, and in between it is 0. For example, rh 0.65 gives 0.5 and
        // rh 0.20 gives -0.5.
        static float Look(double rh) => rh > 0.45  ? (float)Math.Min(1, (rh - 0.45) / 0.40)
                                     : rh < 0.30  ? -(float)Math.Min(1, (0.30 - rh) / 0.20)
                                     : 0f;
        var t = sim.Table;
        _shader.Set("uClothHalf", new Vector2((float)t.HalfLength, (float)t.HalfWidth));
        _shader.Set("uClothColor", _clothColor);
        // The two spots sit at half of the half length on either side of the centre, and the
        // middle value is the centre at 0.
        float spot = (float)t.HalfLength / 2f;
        _shader.Set("uClothSpots", new Vector3(-spot, 0f, spot));
        // Wear 1.0 maps to 0 and wear 1.8 maps to 1, clamped; for example, wear 1.4 gives 0.5.
        _shader.Set("uClothWear", Math.Clamp(((float)_environment.ClothWear - 1f) / 0.8f, 0, 1));
        // The centre loses 0.015 humidity per degree that the slate is warmer than the room,
        // clamped to [0.05, 1]. For example, 0.60 with the slate 5 degrees warmer gives 0.525.
        double centerHumidity = Math.Clamp(_environment.ClothHumidity - 0.015 * (_environment.SlateTemperature - _environment.AmbientTemperature), 0.05, 1d);
        _shader.Set("uClothWetCenter", Look(centerHumidity));
        // The edge ignores the slate temperature and reads 0.05 wetter than the cloth setting.
        _shader.Set("uClothWetEdge",   Look(_environment.ClothHumidity + 0.05));
    }

    /// <summary>
    /// Sets the model matrix and occluder index once, then the material uniforms and textures for
    /// each part before drawing that part. Mode 0 is the default pipeline and `self` -1 is the
    /// default occluder value.
    /// </summary>
    private void Draw(GpuModel model, Matrix4x4 transform, int mode = 0, int self = -1)
    {
        _shader.Set("uModel", transform);
        _shader.Set("uSelfOccluder", self);
        float viewerY = _camera.Position.Y;
        foreach (var part in model.Parts)
        {
            var m = part.Material;
            // A part flagged HideFromAbove is skipped when the camera is above the part's lowest
            // point. Only the transform's Y translation (M42) is added to that point; rotation and
            // scale are not.
            if (m.HideFromAbove && viewerY > part.MinY + transform.M42) continue;
            _shader.Set("uColor", m.BaseColor);
            _shader.Set("uRoughness", m.Roughness);
            _shader.Set("uMetallic", m.Metallic);
            // In mode 0, any material whose name contains "panno" (in any case) switches to
            // pipeline 1; other modes pass through unchanged.
            int pipeline = mode == 0 && m.Name.Contains("panno", StringComparison.OrdinalIgnoreCase) ? 1 : mode;
            _shader.Set("uMode", pipeline);
            // Base colour is loaded as sRGB and normal and roughness maps as linear data. With
            // textures off, all three units are unbound and their flags are cleared.
            BindTexture(0, _useTextures ? _textures.Get(m.BaseColorTexture, srgb: true) : null, "uHasBase");
            BindTexture(1, _useTextures ? _textures.Get(m.NormalTexture, srgb: false) : null, "uHasNormal");
            BindTexture(2, _useTextures ? _textures.Get(m.RoughnessTexture, srgb: false) : null, "uHasRough");
            _shader.Set("uUvScale", m.UvScale);
            // The emission from the material name is added to the material's own emissive value.
            _shader.Set("uEmissive", Emission(m.Name) + m.Emissive);
            _shader.Set("uEmissiveFromBase", m.EmissiveFromBase ? 1 : 0);
            part.Draw();
        }
    }

    /// <summary>The shooter's ball is held in hand while aiming in a game thrown by hand, outside
    /// replays and with the setup window closed.</summary>
    private bool HandHeld(Simulation sim) => _session.ThrowsByHand && !ReplayActive && sim == _session.Sim && !_setupOpen &&
        (_session.Phase == GamePhase.Aiming || _session.Phase == GamePhase.PlacingBall);

    /// <summary>Where to draw a body: the shooter's ball, while held in hand, is lifted to the release
    /// height (never below <c>HeldMinLift</c>) and, once the stroke starts, follows the cue back down.</summary>
    private Vector3 BallDrawPos(Simulation sim, RigidBody b)
    {
        Vector3 center = b.Position.ToVector3();
        // Every other body, and the shooter ball when it is not held, is drawn at its simulated
        // centre.
        if (b.Index != _session.ShooterBall || !HandHeld(sim)) return center;
        // `r` is the release height scaled by 1/100; the held ball is lifted to at least
        // `HeldMinLift`.
        float r = _releaseHeight / 100f;
        float liftTarget = MathF.Max(r, HeldMinLift);
        float bulge = 0f;
        float lift = liftTarget;
        // While `_cueGap` is known, the lift blends from `r` at gap 0.012 up to the full target at
        // gap 0.132. The ball is also pushed against the aim by 1.5 times the gap beyond 0.012.
        // For example, gap 0.072 gives lift halfway between r and the target and a bulge of 0.09.
        // With no gap, the full lift applies and there is no bulge.
        if (_cueGap >= 0) { bulge = (_cueGap - 0.012f) * 1.5f; lift = r + (liftTarget - r) * Math.Clamp((_cueGap - 0.012f) / 0.12f, 0, 1); }
        var ray = new Vector3(MathF.Cos(_aimYaw), 0f, MathF.Sin(_aimYaw));
        return center + new Vector3(0f, lift, 0f) - ray * bulge;
    }

    /// <summary>A pulsing ring around the shooter's ball in the current player's colour; while the ball
    /// is lifted, a faint line and dot mark the spot beneath it.</summary>
    private void DrawShooterMarker(Simulation sim)
    {
        // Projects a world point with `_viewProj` and returns null when clip W is at most 0.01, so
        // points behind the camera produce no screen position.
        Vector2? Screen(Vector3 w)
        {
            var clip = Vector4.Transform(new Vector4(w, 1), _viewProj);
            return clip.W > 0.01f ? ClipToScreen(clip) : null;
        }

        var b = sim.Balls[_session.ShooterBall];
        if (!b.OnTable) return;
        var center0 = BallDrawPos(sim, b);
        var c = Screen(center0);
        if (c == null) return;
        var c0 = c.Value;
        // The offset is taken perpendicular to both the view direction and vertical, so the ring
        // radius is measured sideways on screen at 1.7 ball radii. It falls back to 20 px when
        // that point does not project, and is never drawn below 10 px.
        Vector3 right = Vector3.Normalize(Vector3.Cross(_camera.Position - center0, Vector3.UnitY));
        float rp = Screen(center0 + right * (float)b.Radius * 1.7f) is Vector2 p ? (p - c0).Length() : 20f;
        // The alpha swings between 0.30 and 1.00, with a period of 2π/5, about 1.26 s.
        float pulse = 0.65f + 0.35f * MathF.Sin((float)ImGui.GetTime() * 5f);
        var gold = _session.CurrentPlayer == 0
            ? new Vector4(1f, 0.95f, 0.6f, pulse)
            : new Vector4(0.55f, 0.85f, 1f, pulse);
        var dl = ImGui.GetForegroundDrawList();
        dl.AddCircle(c0, MathF.Max(rp, 10f), ImGui.GetColorU32(gold), 40, 2.5f * S / 2.15f);
        // The drop line is drawn only when the drawn centre is more than 0.01 above the simulated
        // centre. It ends at the ball's simulated bottom point.
        if (center0.Y - (float)b.Position.Y > 0.01f &&
            Screen(new Vector3(center0.X, (float)(b.Position.Y - b.Radius), center0.Z)) is Vector2 ground)
        {
            dl.AddLine(c0, ground, ImGui.GetColorU32(new Vector4(gold.X, gold.Y, gold.Z, 0.35f)), 1.5f);
            dl.AddCircleFilled(ground, 3f, ImGui.GetColorU32(new Vector4(gold.X, gold.Y, gold.Z, 0.7f)), 12);
        }
    }

    private void DrawCue()
    {
        var ball = _session.Sim.Balls[_session.ShooterBall];
        // The cue is placed at the ball's simulated position, and the elevation is converted from
        // degrees to radians. Without a measured gap, the rest gap grows with power; for example,
        // power 0.5 gives 0.02.
        DrawCueAt(ball.Position.ToVector3(), (float)_session.Sim.BallSpec.Radius,
                  _aimYaw, _effectiveElevation * MathF.PI / 180f, _tip,
                  _cueGap >= 0 ? _cueGap : 0.01f + 0.02f * _power);
    }

    /// <summary>Disegna il taco puntato sulla palla di centro <paramref name="b"/> e raggio
    /// <paramref name="R"/>, con direzione, inclinazione, punto di colpo e distanza della punta.</summary>
    private void DrawCueAt(Vector3 b, float R, float yaw, float el, Vector2 tipOffset, float gap)
    {
        // `shaftDir` points from the butt toward the ball: the horizontal aim direction tilted
        // down by `el`.
        var aim = new Vector3(MathF.Cos(yaw), 0f, MathF.Sin(yaw));
        var shaftDir = new Vector3(aim.X * MathF.Cos(el), -MathF.Sin(el), aim.Z * MathF.Cos(el));
        var right = Vector3.Normalize(Vector3.Cross(aim, Vector3.UnitY));
        var up0 = Vector3.Normalize(Vector3.Cross(right, shaftDir));
        // The tip offset is scaled by R in the plane across the shaft, then pushed back along the
        // shaft by R·sqrt(1 − |offset|²) so the point lies on the sphere, then moved back by
        // `gap`. Offset (0,0) gives b − shaftDir·(R + gap). An offset longer than 1 gets no depth
        // term.
        var tip = b + R * (tipOffset.X * right + tipOffset.Y * up0)
                    - shaftDir * R * MathF.Sqrt(MathF.Max(0f, 1f - tipOffset.LengthSquared()))
                    - shaftDir * gap;
        var up = Vector3.Cross(-shaftDir, up0);
        // The rows are the model's axes: X along −shaftDir (toward the butt), then up0, then up,
        // with the translation at the tip. The cue mesh is therefore expected to start at its tip
        // and extend along +X.
        var model = new Matrix4x4(-shaftDir.X, -shaftDir.Y, -shaftDir.Z, 0,
                                   up0.X, up0.Y, up0.Z, 0,
                                   up.X,   up.Y,   up.Z,   0,
                                   tip.X,  tip.Y,  tip.Z,  1);
        Draw(_cue, model);
    }

    /// <summary>Both cues of the lag: while the balls run, each one draws back, strikes and follows
    /// through around the moment of its own shot.</summary>
    private void DrawLagCues(LagSession lag)
    {
        // A cosine ease from 0 to 1 over u in [0, 1]; u is clamped outside that range.
        static float Ease(double u) => 0.5f - 0.5f * MathF.Cos(MathF.PI * (float)Math.Clamp(u, 0, 1));
        // A lag thrown by hand shows no cues.
        if (lag.ThrowsByHand) return;
        for (int p = 0; p < 2; p++)
        {
            if (lag.ShotOf(p) is not { } s) continue;
            bool running = lag.Phase == GamePhase.Rolling;
            // Outside the rolling phase, the current player's cue is not drawn here.
            if (!running && p == lag.CurrentPlayer) continue;
            int obj = lag.Ball[p];
            // While the balls run, each cue stays at its ball's starting position rather than
            // following the ball.
            var pos = running ? lag.StartPos[p] : lag.Sim.Balls[obj].Position;
            float rest = 0.01f + 0.02f * (float)s.CueSpeed;
            float gap = rest;
            if (running)
            {
                // The stroke follows a timeline around StrikeAt. More than 0.75 s before the
                // strike the cue rests. From 0.75 s to 0.3 s it eases back to the backswing, and
                // to 0.16 s it holds there. In the last 0.16 s it closes quadratically, so at 0.08
                // s the gap is 0.75·back. For 0.6 s after the strike it follows through to −0.06,
                // eased over 0.15 s, and after that it is hidden.
                double toStrike = lag.StrikeAt[p] - lag.Clock;
                // The backswing grows with cue speed and is clamped to [0.06, 0.26]; for example,
                // speed 2 gives 0.14.
                float back = (float)Math.Clamp(0.05 + 0.045 * s.CueSpeed, 0.06, 0.26);
                if (toStrike > 0.75) gap = rest;
                else if (toStrike > 0.3) gap = rest + (back - rest) * Ease((0.75 - toStrike) / 0.45);
                else if (toStrike > 0.16) gap = back;
                else if (toStrike > 0) { float k = (float)(1 - toStrike / 0.16); gap = back * (1f - k * k); }
                else if (toStrike > -0.6) gap = -0.06f * Ease(-toStrike / 0.15);
                else continue;
            }
            var sim = lag.Sim;
            double el = s.Elevation;
            // Until this player's strike, the drawn elevation is the value from
            // CueClearance.MinElevation, which is given the shot's own elevation. After the
            // strike, the shot's elevation is used unchanged.
            if (!lag.Struck(p)) el = CueClearance.MinElevation(sim, obj, s.Yaw, s.TipSide, s.TipHeight, s.Elevation);
            DrawCueAt(pos.ToVector3(), (float)sim.Balls[obj].Radius, (float)s.Yaw, (float)el,
                      new Vector2((float)s.TipSide, (float)s.TipHeight), gap);
        }
    }


    private void DrawAimLine()
    {
        // Appends both endpoints as new vertices and one index pair, so the mesh is a list of line
        // segments.
        void Line(Vec3 x, Vec3 y)
        {
            uint i0 = _aimMesh.AddVertex(x.ToVector3(), Vector3.UnitY, Vector2.Zero);
            uint i1 = _aimMesh.AddVertex(y.ToVector3(), Vector3.UnitY, Vector2.Zero);
            _aimMesh.Indices.Add(i0);
            _aimMesh.Indices.Add(i1);
        }

        var sim = _session.Sim;
        var from = sim.Balls[_session.ShooterBall].Position;
        var dir = new Vec3(Math.Cos(_aimYaw), 0, Math.Sin(_aimYaw));
        double R = sim.Balls[_session.ShooterBall].Radius;
        const double MaxT = 4.0; // well past any crossing of the (possibly narrow) table
        double tBest = MaxT;
        Vec3? hitCenter = null;
        // Sweeps the shooter ball along `dir` against each ball on the table, treating the pair as
        // a sphere with the sum of their radii. `b` is the projection of the ball onto the line
        // and `c` the squared distance from the line. Balls behind the shooter or beyond `d` are
        // skipped, and `t` is the first contact. For example, b = 0.5, c = 0 and d = 0.06 give t =
        // 0.44.
        for (int i = 0; i < sim.Balls.Length; i++)
        {
            if (i == _session.ShooterBall || !sim.Balls[i].OnTable) continue;
            var w = sim.Balls[i].Position - from;
            double d = R + sim.Balls[i].Radius;
            double b = Vec3.Dot(w, dir), c = w.LengthSquared - b * b, r2 = d * d;
            if (b < 0 || c > r2) continue;
            double t = b - Math.Sqrt(r2 - c);
            if (t < tBest) { tBest = t; hitCenter = from + dir * t; }
        }
        // The cushions are treated as four planes moved in by R. A zero direction component makes
        // `t` infinite or NaN, and both fail the test. A cushion reached before any ball clears
        // `hitCenter`, so no ghost ball is drawn.
        double xw = sim.Table.HalfLength - R, zw = sim.Table.HalfWidth - R;
        foreach (var t in new[] { (xw - from.X) / dir.X, (-xw - from.X) / dir.X, (zw - from.Z) / dir.Z, (-zw - from.Z) / dir.Z })
            if (t > 1e-6 && t < tBest && !double.IsInfinity(t)) { tBest = t; hitCenter = null; }

        // The mesh is rebuilt from empty on every call.
        _aimMesh.Positions.Clear(); _aimMesh.Normals.Clear(); _aimMesh.UVs.Clear(); _aimMesh.Indices.Clear();
        Line(from, from + dir * tBest);
        // When a ball is struck first, a 32-segment circle of radius R marks the shooter's centre
        // at contact.
        if (hitCenter is { } h)
            for (int i = 0; i < 32; i++)
            {
                double a0 = i * Math.PI * 2 / 32, a1 = (i + 1) * Math.PI * 2 / 32;
                Line(h + new Vec3(Math.Cos(a0), 0, Math.Sin(a0)) * R,
                     h + new Vec3(Math.Cos(a1), 0, Math.Sin(a1)) * R);
            }
        _aimLine.Upload(_aimMesh);
        // Uses the identity model and translucent white in pipeline mode 3.
        _shader.Set("uModel", Matrix4x4.Identity);
        _shader.Set("uColor", new Vector4(1, 1, 1, 0.55f));
        _shader.Set("uMode", 3);
        _aimLine.Draw();
    }

    /// <summary>Visual lead for the pause: the game underneath stays on screen, slightly veiled, with a
    /// large "PAUSA" and a hint to resume at its center.</summary>
    private void DrawPause()
    {
        var io = ImGui.GetIO();
        var dl = ImGui.GetForegroundDrawList();
        var font = ImGui.GetFont();
        float bigSize = ImGui.GetFontSize() * 4f;
        float smallSize = ImGui.GetFontSize() * 1.1f;
        string title = L.T("PAUSA"), hint = L.T("premi P per riprendere");
        // Text is measured at the current font size and scaled by the size ratio to estimate its
        // size when drawn larger.
        var big = ImGui.CalcTextSize(title) * (bigSize / ImGui.GetFontSize());
        var small = ImGui.CalcTextSize(hint) * (smallSize / ImGui.GetFontSize());
        var center = ImGui.GetIO().DisplaySize / 2f;

        // A 25% black veil covers the whole display. The title ends at the vertical centre, and
        // the hint starts 4 px below it.
        dl.AddRectFilled(new Vector2(0, 0), io.DisplaySize, ImGui.GetColorU32(new Vector4(0f, 0f, 0f, 0.25f)));
        dl.AddText(font, bigSize, center - new Vector2(big.X / 2, big.Y),
            ImGui.GetColorU32(new Vector4(0.95f, 0.92f, 0.84f, 0.70f)), title);
        dl.AddText(font, smallSize, center + new Vector2(-small.X / 2, 4),
            ImGui.GetColorU32(new Vector4(0.78f, 0.60f, 0.28f, 0.80f)), hint);
    }

    /// <summary>La finestra di «Nuova partita»: il gioco con le sue regole, chi gioca e a che livello,
    /// e le pagine del panno e dei livelli del computer; «Gioca in rete» apre la schermata online.</summary>
    private void DrawSetup()
    {
        var io = ImGui.GetIO();
        // An ongoing lag is dropped: the setup works on the underlying game.
        if (_session is LagSession { Inner: var duel })
        {
            CancelAi();
            _session = duel;
        }
        var s = _session;
        ImGui.SetNextWindowPos(io.DisplaySize / 2, ImGuiCond.Always, new Vector2(0.5f, 0.5f));
        // The online screen is narrower with automatic height. The main page is at most 560×600
        // scaled, capped at 95% of the display width and 92% of its height.
        ImGui.SetNextWindowSize(_onlineScreen
            ? new Vector2(380f * S, 0)
            : new Vector2(MathF.Min(560f * S, io.DisplaySize.X * 0.95f), MathF.Min(600f * S, io.DisplaySize.Y * 0.92f)), ImGuiCond.Always);
        // Both titles end in "###setup", so ImGui treats them as the same window.
        ImGui.Begin(_onlineScreen ? L.T("Gioca in rete###setup") : L.T("Nuova partita###setup"),
            ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.NoSavedSettings
            | ImGuiWindowFlags.NoBringToFrontOnFocus);   // la licenza resta sopra
        // The online screen returns early but still saves the setup memory and calls End to match
        // Begin.
        if (_onlineScreen) { DrawOnlineScreen(); SaveSetupMemory(); ImGui.End(); return; }
        var stl = ImGui.GetStyle();
        // Reserves the footer height for the separator, the summary and the two buttons; the child
        // page gets a negative height of that size.
        float footerH = 86f * S / 2.15f + ImGui.GetTextLineHeightWithSpacing() * 2f + stl.ItemSpacing.Y * 6f + stl.WindowPadding.Y;
        // Tab 0 is the main page, tab 2 is computer levels, and any other non-zero tab shows the
        // cloth and environment page.
        if (_setupTab != 0)
        {
            if (ImGui.ArrowButton("##indietro", ImGuiDir.Left)) _setupTab = 0;
            ImGui.SameLine();
            ImGui.TextUnformatted(_setupTab == 2 ? L.T("Livelli del computer e fortuna") : L.T("Panno e ambiente"));
            ImGui.Separator();
            ImGui.BeginChild("##pagina", new Vector2(0, -footerH));
            if (_setupTab == 2) LevelsContent(); else EnvironmentContent();
            ImGui.EndChild();
        }
        else
        {
            ImGui.BeginChild("##pagina", new Vector2(0, -footerH));
            ImGui.SeparatorText(L.T("Gioco"));
            // `names` and `usable` list the available modules in the same order, so combo index
            // `game` maps to a module index through `usable`. An unavailable current module gives
            // IndexOf −1, which is raised to 0.
            var names = GameCatalog.Modules.Where(m => m.Available).Select(m => m.Name).ToArray();
            var usable = GameCatalog.Modules.Select((m, i) => (m, i)).Where(x => x.m.Available).Select(x => x.i).ToList();
            int game = Math.Max(0, usable.IndexOf(_moduleIndex));
            ImGui.SetNextItemWidth(-1);
            // Choosing another game restarts the session and rebuilds meshes; `s` is refreshed so
            // the rest of the page reads the new session.
            if (ImGui.Combo("##gioco", ref game, names, names.Length) && usable[game] != _moduleIndex)
            {
                StartSession(usable[game]);
                BuildMeshes();
                s = _session;
            }
            ImGui.TextWrapped(GameCatalog.Modules[_moduleIndex].Description);
            DrawSceneChoice(s);
            ImGui.SeparatorText(L.T("Chi gioca"));
            string[] kinds = [L.T("Umano"), L.T("Computer")], levels = LevelNames;
            for (int p = 0; p < 2; p++)
            {
                ImGui.PushID(100 + p);
                ImGui.TextColored(p == 0 ? new Vector4(0.95f, 0.95f, 0.92f, 1) : s.Visuals.SecondPlayerColor, (p == 0 ? s.PlayerNames[0] : s.PlayerNames[1]) + (p == 0 && !_lagEnabled ? L.T(" (tira l'acchito)") : ""));
                ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X * 0.42f);
                ImGui.Combo("##chi", ref _setupKind[p], kinds, kinds.Length);
                if (_setupKind[p] == 1)
                {
                    ImGui.SameLine();
                    ImGui.SetNextItemWidth(-1);
                    // A stored level outside the name list is clamped before it is shown.
                    int lvl = Math.Clamp(_setupLevel[p], 0, levels.Length - 1);
                    if (ImGui.SliderInt("##livello", ref lvl, 0, levels.Length - 1, levels[lvl]))
                        _setupLevel[p] = lvl;
                }
                ImGui.PopID();
            }
            if (_setupKind[0] == 1 || _setupKind[1] == 1)
            {
                if (_activePreset != Standard) ImGui.TextDisabled(_activePreset);
            }
            // `computer` is the index of the one computer player. It is −1 when both players or
            // neither are computer, so the warning appears only in a human-against-computer game.
            int computer = _setupKind[0] == 1 && _setupKind[1] != 1 ? 0 : _setupKind[1] == 1 && _setupKind[0] != 1 ? 1 : -1;
            if (computer >= 0 && _setupLevel[computer] != (int)AiLevel.Campione)
                ImGui.TextColored(new Vector4(0.95f, 0.75f, 0.30f, 1), L.T("Attenzione: il computer è {0}, non Campione", levels[_setupLevel[computer]]));

            SetupRules(s);
            ImGui.Spacing();
            if (ImGui.SmallButton(L.T("Panno e ambiente..."))) _setupTab = 3;
            if (_setupKind[0] == 1 || _setupKind[1] == 1)
            { ImGui.SameLine(); if (ImGui.SmallButton(L.T("Livelli del computer e fortuna..."))) _setupTab = 2; }
            ImGui.EndChild();
        }
        ImGui.Separator();
        ImGui.TextDisabled(SetupSummary(s));
        SaveSetupMemory();
        // The click is stored and acted on only after the second button and its two style colours
        // are popped.
        bool go = ImGui.Button(L.T("Inizia partita"), new Vector2(-1, 46f * S / 2.15f));
        ImGui.PushStyleColor(ImGuiCol.Button, new Vector4(0.13f, 0.27f, 0.55f, 1));
        ImGui.PushStyleColor(ImGuiCol.ButtonHovered, new Vector4(0.18f, 0.35f, 0.68f, 1));
        if (ImGui.Button(L.T("Gioca in rete"), new Vector2(-1, 40f * S / 2.15f))) _onlineScreen = true;
        ImGui.PopStyleColor(2);
        if (go)
        {
            // The setup choices are copied into the live player settings, and all remote flags are
            // cleared.
            for (int p = 0; p < 2; p++)
            {
                _isComputer[p] = _setupKind[p] == 1;
                _aiLevel[p] = (AiLevel)_setupLevel[p];
            }
            Array.Clear(_isRemote);
            BeginGame(_lagEnabled, null);
        }
        ImGui.End();
    }

    private void SetupRules(IGameSession s)
    {
        ImGui.SeparatorText(L.T("Regole"));
        foreach (var option in s.Options)
        {
            // Each option is read and written back through its own Get/Set pair; Set is called
            // only when the combo changes.
            int choice = option.Get();
            ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X * 0.6f);
            if (ImGui.Combo(option.Label, ref choice, option.Choices, option.Choices.Length)) option.Set(choice);
        }
        int target = s.TargetScore;
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X * 0.6f);
        // The target moves in steps of 50 and is never stored below 10.
        if (s.TargetScoreEditable && ImGui.InputInt(L.T("Traguardo"), ref target, 50))
            s.TargetScore = Math.Max(10, target);
        // The lag checkbox appears only for games that define a lag.
        if (s.Lag != null) ImGui.Checkbox(L.T("Accosto alla sponda per decidere chi inizia"), ref _lagEnabled);
    }

    /// <summary>Riga riassuntiva in fondo alla scheda: gioco, giocatori, sala e stato del panno.</summary>
    private string SetupSummary(IGameSession s)
    {
        string[] levels = LevelNames;
        string Player(int p) => s.PlayerNames[p] +
            (_setupKind[p] == 1 ? " (" + levels[Math.Clamp(_setupLevel[p], 0, levels.Length - 1)] + ")" : "");
        // An unknown venue id gives an empty name, and the venue part is then left out of the
        // summary.
        string venue = _venues.FirstOrDefault(v => v.Id == _venue)?.Name ?? "";
        // Humidity is shown as a percentage, and wear with two decimals.
        return L.T("{0} · {1} contro {2}", s.Module.Name, Player(0), Player(1)) + (venue.Length > 0 ? " · " + venue : "") +
            L.T("\npanno: umidità {0:0}%, usura {1:0.00}, {2:0} °C", _environment.ClothHumidity * 100, _environment.ClothWear,
                _environment.AmbientTemperature) + (_environment.HeatedSlate ? L.T(", ardesia riscaldata") : "");
    }

    /// <summary>«Inizia partita»/«Ricomincia»: riparte dal gioco sottostante con una partita nuova,
    /// preceduta dall'accosto se richiesto e previsto dal gioco, e chiude scheda e menu.</summary>
    private void BeginGame(bool lag, int? seed)
    {
        // Any AI work is cancelled first. A running lag is unwrapped so the new game starts on the
        // underlying session. A new LagSession is wrapped around it with `seed` only when a lag is
        // requested and the game defines one.
        CancelAi();
        var inner = _session is LagSession l ? l.Inner : _session;
        _session = inner;
        inner.NewGame();
        if (lag && inner.Lag != null)
            _session = new LagSession(inner, seed);
        ResetInnings();
        // `_lagFinishedAt` is set back to −1 for the new game.
        _lagFinishedAt = -1;
        AimAtOpponent();
        _setupOpen = false;
        _setupTab = 0;
        _menuOpen = false;
    }

}
