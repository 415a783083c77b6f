using System.Numerics;
using System.Reflection;
using Solvafen.App.Rendering;
using Solvafen.Core.Audio;
using Solvafen.Core.Games;
using Solvafen.Core.Geometry;
using Solvafen.Core.Lingue;
using Solvafen.Core.Specs;
using Silk.NET.Input;
using Silk.NET.OpenGL;
using Silk.NET.OpenGL.Extensions.ImGui;
using ImGuiNET;

namespace Solvafen.App;

/// <summary>GameApp – scena del tavolo e comandi da tastiera e mouse.</summary>
public sealed partial class GameApp
{
    /// <summary>Crea la scena del tavolo locale e resetta la camera.</summary>
    void BuildMeshes()
    {
        var sim = _session.Sim;
        var vis = _session.Visuals;
        _meshesVisuals = vis;
        _venues = _assets.Venues();
        // If the saved room is no longer among the venues, the selection falls back to the empty
        // id.
        if (!_venues.Any(v => v.Id == _venue)) _venue = ""; // la sala salvata non c'è più
        _assets.VenueId = _venue;                  // tavoli del modulo + sala scelta
        _assets.Module = _session.Module;
        WatchModuleAssets();                       // ricarica i tavoli se vengono aggiunti file
        _tableSets = _assets.TableSets();
        var suffix = TableSuffixFor(_session);
        _meshesSuffix = suffix;
        // Assets are reloaded against the current table, ball and pin specs before any model is
        // built below, so the Loaded lookups that follow see this session's files.
        _assets.Reload(sim.Table, sim.BallSpec, sim.PinGeometry.Spec);
        _textures.Clear();
        // Scoreboards are searched only after the new assets are known.
        FindScoreboards();                   // i cloni .NNN.json vanno cercati nei nuovi asset
        _audio.SetBank(SoundBank.Load(_assets.SoundDirectories())); // del modulo o della variante
        _audio.Sounds = vis.Sounds;          // ... eccetto quel che quella impone
        _audio.Preload();                    // il primo colpo non aspetta il disco

        // Il modello base copre solo un solvafen senza buche: gli altri
        // moduli hanno il proprio telaio, il proprio panno e le sagome delle
        // buche, che però vanno tenuti quando il modulo usa il modello base.
        var baseFits = !sim.Table.HasPockets
            && Math.Abs(sim.Table.PlayLength - new TableSpec().PlayLength) < 0.01
            && Math.Abs(sim.Table.PlayWidth - new TableSpec().PlayWidth) < 0.01;

        // Tavolo: ogni piece può venire da un modello esterno (asset/); fuori asset/
        // ci sono i modelli incorporati.
        foreach (var m in _tableMeshes) m.Dispose();
        _tableMeshes.Clear();
        foreach (var (piece, mesh) in Models.Table(sim.Table, vis.Spots, vis.LinesX, vis.Marks))
        {
            // The frame piece is looked up under the external name "Mobile"; every other piece
            // uses its own name.
            _tableMeshes.Add(piece == "Telaio"
                ? New(Ext("Mobile"), () => mesh)
                : New(Ext(piece), () => mesh));
        }
        // The old GPU objects are freed before they are rebuilt; entries may be null when a part
        // was absent last time.
        foreach (var m in new IDisposable?[] { _floor, _pinWhite, _pinRed,
            _cue, _aimLine, _lamp, _room, _pockets })
            m?.Dispose();
        foreach (var m in _ballModels) m.Dispose();
        _ballModels.Clear();
        _floor = New("Pavimento", FloorMesh);
        // Il piano a -0.736 sta sotto il telaio del solvafen, ma nei tavoli
        // più grandi di un solvafen sale sopra al filo del tappeto:
        // se un modulo mette pannelli in asset/ il pavimento te li annega.
        // Quel che manca del modello base scende di quanto serve.
        _floorIsAsset = _useAssets && _assets.Loaded.ContainsKey("Pavimento");
        // The shift moves the room so its fixed floor plane at −0.736 lines up with the real floor
        // under the table. When the table's rail top sits 0.736 above the floor the shift is zero.
        _roomShift = (float)(sim.Table.RailTopHeight - sim.Table.HeightFromFloor)
                   + 0.736f;
        // Shifts under 2 mm are dropped so the solvafen table keeps its floor exactly where the
        // base model puts it.
        if (MathF.Abs(_roomShift) < 0.002f) _roomShift = 0; // nei solvafen il tappeto È il piano
        // Se un modulo lo ridisegna, il pavimento sotto non deve riaffiorare
        // tra i buchi del nuovo telaio. Se il modulo non lo sostituisce ma
        // solleva il tavolo (i tre alti hanno i piedi, -0.736 cade tra un
        // piede e l'altro), lo si tiene comunque.
        _drawFloor = !_assets.Excluded.Contains("Pavimento")
                   || _assets.Loaded.ContainsKey("Pavimento");

        _balls = vis.Balls.Select(b => New(b.Suffix,
            () => Models.Ball(sim.BallSpec, b.Material))).ToArray();
        _pinWhite = New(vis.PinWhite, () => Models.Pin(sim.PinGeometry.Spec, Materials.BirilloBianco));
        _pinRed = New(vis.PinRed, () => Models.Pin(sim.PinGeometry.Spec, Materials.BirilloRosso));
        // Un modulo esterno (asset/) può aver cambiato il colore del panno.
        var cloth = _useAssets && Ext("Panno") is { } clothName && _assets.Loaded.TryGetValue(clothName, out var cls)
            ? cls.Mesh.Material : Materials.Panno;
        _clothColor = new Vector3(cloth.BaseColor.X, cloth.BaseColor.Y, cloth.BaseColor.Z);
        // The pocket model is used only when some table set declares pockets and the asset for
        // this table's suffix is loaded.
        _pockets = _tableSets.Any(t => t.HasPockets) && _useAssets
                && _assets.Loaded.TryGetValue(TableSet.PocketsAsset(suffix), out var pks)
            ? new GpuModel(_gl, pks.Parts) : null;
        _cue = New("Stecca", CueMesh);
        // Modello del tavolo caricato? Allora anche la sala attorno è un modello,
        // se c'è.
        _lamp = _useAssets && _assets.Loaded.TryGetValue("Lampada", out var lps)
            ? new GpuModel(_gl, lps.Parts) : null;
        _room = _useAssets && _assets.Loaded.TryGetValue("Sala", out var rms)
            ? new GpuModel(_gl, rms.Parts) : null;

        // Vista: in sala le luci del modulo possono dare i bordi in metri; senza,
        // valgono i limiti derivati dal modello.
        if (_room != null && _assets.Loaded.TryGetValue("Sala", out var roomModel))
        {
            var (lo0, hi0) = roomModel.Mesh.Bounds();
            var shift0 = new Vector3(0, _roomShift, 0);
            // Explicit camera limits from the room lights win; otherwise the room's own bounds are
            // pulled in by 15 cm on every side. Both are moved by the room shift.
            _camera.Bounds = _assets.Lights?.CameraMin is { } lo && _assets.Lights.CameraMax is { } hi
                ? (lo + shift0, hi + shift0)
                : (lo0 + new Vector3(0.15f) + shift0, hi0 - new Vector3(0.15f) + shift0);
        }
        else
        {
            // Without a room the camera stays in a 23 m box, kept 15 cm above the floor level
            // computed from the table.
            var fy = (float)(sim.Table.RailTopHeight - sim.Table.HeightFromFloor);
            _camera.Bounds = (new Vector3(-11.5f, fy + 0.15f, -11.5f), new Vector3(11.5f, 6.0f, 11.5f));
        }

        ApplyLights();

        // The aim line starts as a single point at the origin so the GPU mesh can be created with
        // valid buffers.
        _aimMesh.Positions.Clear(); _aimMesh.Normals.Clear();
        _aimMesh.UVs.Clear(); _aimMesh.Indices.Clear();
        _aimMesh.Positions.Add(Vector3.Zero); _aimMesh.Normals.Add(Vector3.UnitY);
        _aimMesh.UVs.Add(Vector2.Zero); _aimMesh.Indices.Add(0);
        _aimLine = new GpuMesh(_gl, _aimMesh, PrimitiveType.Lines);

        // Il nome del pezzo negli asset: col suffisso del panno scelto; senza suffisso il modello
        // base, solo se il tavolo ne ha le misure (altrimenti resta il pezzo incorporato).
        string? Ext(string piece) => suffix.Length > 0 ? piece + suffix : baseFits ? piece : null;
    }

    static Mesh CueMesh()
    {
        // x runs along the cue; r and g give the radius and the angle around the axis in the YZ
        // plane.
        static Vector3 P(float x, float r, float g) => new(x, r * MathF.Cos(g), r * MathF.Sin(g));
        var mesh = new Mesh("Stecca", new Material("Stecca", new Vector4(0.62f, 0.46f, 0.25f, 1.0f), 0.4f, 0));
        const int segs = 24;
        for (var i = 0; i < segs; i++)
        {
            var a = i * MathF.PI * 2f / segs;
            var b = (i + 1) * MathF.PI * 2f / segs;
            // Punta sottile a x = 0, calcio più grosso a 1.4 m.
            mesh.AddQuad(P(0f, 0.0058f, a), P(0f, 0.0058f, b), P(1.4f, 0.0145f, b), P(1.4f, 0.0145f, a), 1f, 1f);
        }
        // Normali radiali (il quad piatto le dava a piano).
        for (var i = 0; i < mesh.Normals.Count; i++)
        {
            var p = mesh.Positions[i];
            // The normal takes the unit direction of the position's Y and Z plus a small −X lean,
            // because the cone widens from tip to butt; the fixed −0.008 stands in for the slope,
            // roughly (0.0145 − 0.0058) / 1.4 ≈ 0.006.
            mesh.Normals[i] = Vector3.Normalize(new Vector3(-0.008f, 0, 0) + Vector3.Normalize(new Vector3(0, p.Y, p.Z)));
        }
        return mesh;
    }

    /// <summary>
    /// Sostituisce i gestori di tastiera del controller ImGui con versioni che
    /// impostano il contesto giusto durante la chiamata e ignorano
    /// <see cref="NotImplementedException"/>.
    /// </summary>
    private void GuardImGuiKeys() => GuardImGuiKeys(_imgui, ImGui.GetCurrentContext());

    private static void GuardImGuiKeys(ImGuiController controller, nint context)
    {
        // The controller keeps its keyboard in a private field; if it cannot be read, the handlers
        // stay as they are.
        var keyboard = typeof(ImGuiController)
            .GetField("_keyboard", BindingFlags.Instance | BindingFlags.NonPublic)
            ?.GetValue(controller) as IKeyboard;
        if (keyboard is null) return;

        foreach (var (name, keyDown) in new[] { ("OnKeyDown", true), ("OnKeyUp", false) })
        {
            // The handler may be instance or static, so both binding flags are searched and the
            // delegate is bound to the controller only when it is an instance method.
            var method = typeof(ImGuiController).GetMethod(name,
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic,
                [typeof(IKeyboard), typeof(Key), typeof(int)]);
            if (method is null) continue;
            var original = method.IsStatic
                ? method.CreateDelegate<Action<IKeyboard, Key, int>>()
                : method.CreateDelegate<Action<IKeyboard, Key, int>>(controller);
            // The wrapper makes the captured context current for the call and restores the
            // previous one afterwards, even when the handler throws; a NotImplementedException
            // from the handler is swallowed so key events keep flowing.
            Action<IKeyboard, Key, int> guarded = (k, key, sc) =>
            {
                var previous = ImGui.GetCurrentContext();
                ImGui.SetCurrentContext(context);
                try { original(k, key, sc); }
                catch (NotImplementedException) { }
                finally { ImGui.SetCurrentContext(previous); }
            };
            // The original handler is unsubscribed first, otherwise every key would reach ImGui
            // twice, once without the guard.
            if (keyDown) { keyboard.KeyDown -= original; keyboard.KeyDown += guarded; }
            else { keyboard.KeyUp -= original; keyboard.KeyUp += guarded; }
        }
    }

    // ---- Eventi: puntamento, tiro, carica, effetto, comandi di gioco ----

    /// <summary>Verifica lo stato di Ctrl senza riusare il modificatore d'orbita.</summary>
    bool CtrlDown() => _input.Keyboards.Any(k =>
        k.IsKeyPressed(Key.ControlLeft) || k.IsKeyPressed(Key.ControlRight));

    /// <summary>
    /// Ingrandisce o riduce l'interfaccia del 10% per passo (0 torna a 1),
    /// entro 0.5–2.5.
    /// </summary>
    void ZoomUi(int dir)
    {
        _uiScale = dir == 0 ? 1f
            : Math.Clamp(MathF.Round(_uiScale * (dir > 0 ? 1.1f : 1 / 1.1f) * 100) / 100, 0.5f, 2.5f);
        _uiScalePending = _uiScale; // niente ricarica del font per ogni segno
        ApplyUiScale();
    }

    /// <summary>Gestisce un tasto premuto, con P=pausa, F=fatto, F3=prestazioni e Esc=menù.</summary>
    void OnKeyDown(IKeyboard kb, Key key, int scancode)
    {
        // Ctrl + meno/più/zero: scala dell'interfaccia.
        if (kb.IsKeyPressed(Key.ControlLeft) || kb.IsKeyPressed(Key.ControlRight))
        {
            // Slash and RightBracket are accepted too, for layouts where minus and plus sit on
            // those keys. A value of 2 means the key is no zoom key, so handling goes on.
            var dir = key is Key.Minus or Key.KeypadSubtract or Key.Slash ? -1
                : key is Key.Equal or Key.KeypadAdd or Key.RightBracket ? 1
                : key is Key.Keypad0 or Key.Number0 ? 0 : 2;
            if (dir != 2) { ZoomUi(dir); return; }
        }
        if (ImGui.GetIO().WantCaptureKeyboard) return; // digitazione in una casella
        if (LicenseLocked) return; // senza licenza non si gioca
        // R opens the studio when the studio is enabled and either Ctrl is held or the studio is
        // open; otherwise it toggles the replay. Either way the handler returns.
        if (key == Key.R)
        {
            if (StudioEnabled && (kb.IsKeyPressed(Key.ControlLeft) || kb.IsKeyPressed(Key.ControlRight) || _studioOpen))
                StudioKey();
            else
                ReplayKey();
            return;
        }
        if (_studioOpen && StudioKeyDown(key, kb.IsKeyPressed(Key.ShiftLeft) || kb.IsKeyPressed(Key.ShiftRight))) return;
        // Durante la riproduzione valgono solo i comandi di vista, audio,
        // pausa e aiuto; Spazio ed Esc comandano la riproduzione.
        if (ReplayActive)
        {
            if (key == Key.Space) ToggleReplayPlay();
            else if (key == Key.Escape) CloseReplay();
            else if (key is not (Key.Number1 or Key.Number2 or Key.C or Key.H
                         or Key.M or Key.P or Key.T or Key.F1)) return;
            // Space and Escape are consumed by the replay. The listed keys fall through to the
            // normal switch below.
            if (key == Key.Space || key == Key.Escape) return;
        }
        // The aim step is 1° per key press, or 0.1° with Shift held.
        var step = kb.IsKeyPressed(Key.ShiftLeft) || kb.IsKeyPressed(Key.ShiftRight)
            ? 0.1f * MathF.PI / 180 : 1f * MathF.PI / 180; // sinistra/destra
        if (_charging)
        {
            // In carica solo frecce e A/D girano la mira; Esc annulla il colpo.
            if (key == Key.Escape) { CancelCharge(); return; }
            if (key is Key.Left or Key.A) _aimYaw -= step;
            else if (key is Key.Right or Key.D) _aimYaw += step;
            return;
        }
        switch (key)
        {
            case Key.Space: Shoot(); break;
            case Key.Left: case Key.A: _aimYaw -= step; break;
            case Key.Right: case Key.D: _aimYaw += step; break;
            case Key.Enter: if (!IsComputerTurn && !NetBlocksInput) _session.ConfirmPlacement(); break;
            case Key.F: _session.FinishShotImmediately(); break;
            case Key.T: _camBeforeTop = null; TopView(3.6f); break;
            case Key.Number1: TopViewRemember(); break;
            case Key.Number2: RestoreCamera(); break;
            case Key.C: SetCueCam(!_cueCam); break;
            case Key.Q: // angolo del lancio a mano, o alzata della stecca
                // The throw angle stays within 0–45, the cue elevation within 0–60 and the release
                // height within 0–30.
                if (_session.ThrowsByHand) _throwAngle = MathF.Max(0, _throwAngle - 1f);
                else _elevation = MathF.Max(0, _elevation - 1);
                break;
            case Key.E:
                if (_session.ThrowsByHand) _throwAngle = MathF.Min(45f, _throwAngle + 1f);
                else _elevation = MathF.Min(60, _elevation + 1);
                break;
            case Key.Z:
                if (_session.ThrowsByHand) _releaseHeight = MathF.Max(0, _releaseHeight - 1f);
                break;
            case Key.X:
                if (_session.ThrowsByHand) _releaseHeight = MathF.Min(30f, _releaseHeight + 1f);
                break;
            case Key.F1: case Key.H: ToggleMenu(MenuTab.Comandi); break;
            case Key.F10: ToggleMenu(null); break;
            case Key.F5: SaveAndExit(); break;
            case Key.F3: _perfOpen = !_perfOpen; break;
            case Key.Escape: EscapeKey(); break;
            case Key.P: TogglePause(); break;
            case Key.G: CycleAssist(); break;
            case Key.M: _audio.Muted = !_audio.Muted; SaveAudioSettings(); _toast = _audio.Muted ? L.T("Audio spento (M per riaccenderlo)") : L.T("Audio acceso"); _toastTime = ImGui.GetTime(); break;
        }
    }

    /// <summary>Gestisce il click del mouse: scelta di posizioni in mano e puntamento.</summary>
    void OnMouseDown(IMouse mouse, MouseButton button)
    {
        var io = ImGui.GetIO();
        if (io.WantCaptureMouse || LicenseLocked) return; // senza licenza il gioco non risponde
        if (button == MouseButton.Middle) _middleDown = true;
        if (button == MouseButton.Right) _rightDown = true;
        // While charging, the left button is recorded as held so that mouse moves turn the aim
        // instead of charging the shot.
        if (button == MouseButton.Left && _charging) _leftDown = true; // in carica il sinistro gira la mira
        if (_charging) return;
        if (button != MouseButton.Left) return;
        if (IsComputerTurn || _setupOpen || _menuOpen || ReplayActive || NetBlocksInput) return;
        if (PickTable(_mouse) is not { } hit) return;
        // In hand placement a click first tries to place the shooter; only if that fails does it
        // aim.
        if (_session.Phase == GamePhase.PlacingBall
            && _session.PlaceShooter(hit.X, hit.Z)) return;
        if (_session.Phase is GamePhase.PlacingBall or GamePhase.Aiming)
        {
            var p = _session.Sim.Balls[_session.ShooterBall].Position;
            // The yaw is measured in the XZ plane from the shooter ball toward the clicked point.
            _aimYaw = MathF.Atan2((float)(hit.Z - p.Z), (float)(hit.X - p.X));
        }
    }

    /// <summary>
    /// Movimento del mouse: in carica gira la mira, sposta la punta, cambia l'alzata
    /// o la forza; fuori carica muove lo sguardo, l'orbita o la posizione della camera.
    /// </summary>
    void OnMouseMove(IMouse mouse, Vector2 pos)
    {
        _lastMouse = _mouse;
        _mouse = pos;
        if (LicenseLocked) return;
        if (_charging)
        {
            // The first move after charging begins is skipped, so the jump of the cursor does not
            // count as a drag.
            if (_chargeSkipMove) { _chargeSkipMove = false; return; }
            if (_leftDown) _aimYaw += (_mouse.X - _lastMouse.X) * (_shiftDown ? 0.0002f : 0.0015f);
            else if (_middleDown) MoveTip(_mouse - _lastMouse);
            else if (_rightDown && !_session.ThrowsByHand)
                _elevation = Math.Clamp(_elevation - (_mouse.Y - _lastMouse.Y)
                                                 * (_shiftDown ? 0.02f : 0.1f), 0f, 60f);
            else if (!_rightDown)
                // Trascinando il mouse verso di sé si carica il colpo.
                _chargeDrag = Math.Clamp(_chargeDrag + (_mouse.Y - _lastMouse.Y),
                    0f, _chargeFull);
            return;
        }
        // Vista della stecca: Alt col mouse gira la testa, se ImGui non tiene il mouse.
        if (_altDown && CueCamActive && !ImGui.GetIO().WantCaptureMouse)
        {
            var lk = _mouse - _lastMouse;
            _lookYaw = Math.Clamp(_lookYaw + lk.X * 0.004f, -1.6f, 1.6f);
            _lookPitch = Math.Clamp(_lookPitch - lk.Y * 0.004f, -0.7f, 0.9f);
            return;
        }
        var d = _mouse - _lastMouse;
        if (_rightDown)
        {
            if (CueCamActive) // la prospettiva del giocatore gira col puntamento, non col mondo
            {
                _aimYaw += d.X * (_shiftDown ? 0.0004f : 0.003f);
                // The pitch stays between 0.05 and 1.2 radians.
                _eyePitch = Math.Clamp(_eyePitch + d.Y * (_shiftDown ? 0.001f : 0.004f), 0.05f, 1.2f);
            }
            else _camera.Orbit(d.X, d.Y);
        }
        if (_middleDown)
        {
            if (CueCamActive) MoveTip(d);           // con la stecca in mano sposta il punto d'impatto
            else GrabPan(_lastMouse, _mouse);       // il punto sotto il mouse resta sotto il mouse
        }
    }

    /// <summary>
    /// Sposta il punto d'impatto sulla biglia: lo spostamento orizzontale è
    /// l'effetto laterale, quello verticale l'altezza. Shift lo affina; il
    /// punto resta entro il limite della stecca falsa.
    /// </summary>
    void MoveTip(Vector2 d)
    {
        var step = _shiftDown ? 0.0007f : 0.007f;
        var t = _tip + new Vector2(d.X * step, -d.Y * step);
        // The tip stays just inside the miscue limit, at 98%, and is pulled back radially when it
        // goes past.
        var max = (float)_physics.MiscueOffsetLimit * 0.98f;
        _tip = t.Length() > max ? Vector2.Normalize(t) * max : t;
    }

    /// <summary>
    /// Trascina la vista: il punto del piano della camera che stava sotto il
    /// mouse torna sotto il mouse.
    /// </summary>
    void GrabPan(Vector2 from, Vector2 to)
    {
        var planeY = _camera.Target.Y;
        Vector3? Hit(Vector2 m)
        {
            var (o, dir) = ViewRay(m);
            // Rays nearly parallel to the plane would hit it far away or not at all.
            if (MathF.Abs(dir.Y) < 0.05f) return null;                       // raggio parallelo
            var t = (planeY - o.Y) / dir.Y;
            // Only hits in front of the camera and closer than 30 m count; otherwise the pan falls
            // back to screen movement.
            return t is > 0 and < 30 ? o + dir * t : null;
        }
        if (Hit(from) is not { } a || Hit(to) is not { } b)
        {
            _camera.Pan(to.X - from.X, to.Y - from.Y); return;               // fuori dal piano: spostamento semplice
        }
        var delta = a - b;
        // Raggi quasi paralleli: al massimo mezzo metro per volta.
        if (delta.Length() > 0.5f) delta = Vector3.Normalize(delta) * 0.5f;
        var target = _camera.Target + new Vector3(delta.X, 0, delta.Z);
        if (_camera.Bounds is (var lo, var hi))
            target = new Vector3(Math.Clamp(target.X, lo.X, hi.X), target.Y,
                                 Math.Clamp(target.Z, lo.Z, hi.Z));
        _camera.Target = target;
    }

    /// <summary>Punto del piano alla quota del centro delle biglie sotto il mouse.</summary>
    Vector3? PickTable(Vector2 mouse)
    {
        var (origin, dir) = ViewRay(mouse);
        var radius = (float)_session.Sim.BallSpec.Radius;
        if (MathF.Abs(dir.Y) < 1e-6f) return null;
        // The pick plane is at ball-centre height, so the clicked point matches where the ball
        // centre would sit; hits behind the camera give null.
        var t = (radius - origin.Y) / dir.Y;
        return t < 0 ? null : origin + dir * t;
    }

    /// <summary>Vero quando la prospettiva della stecca sostituisce la camera orbitale.</summary>
    bool CueCamActive => _cueCam && !ReplayActive && !IsComputerTurn && !IsRemoteTurn
        && _session.Phase is GamePhase.PlacingBall or GamePhase.Aiming; // a palle ferme soltanto

    /// <summary>
    /// Accende o spegne la prospettiva della stecca: accesa segue il giocatore
    /// al tiro, spenta torna alla camera orbitale.
    /// </summary>
    void SetCueCam(bool on)
    {
        _cueCam = on;
        _camBeforeTop = null;              // il ritorno dalla vista dall'alto si dimentica
        _camera.Fov = MathF.PI / 4f;       // 45°: una prospettiva vera, non lo zoom della vista dall'alto
        _fovZoom = false;
        if (on) { _followShooter = true; _camera.Pitch = CueCamPitch; _camera.Distance = 1.30f; }
        else _followShooter = false;
    }

    /// <summary>
    /// Porta un angolo verso il secondo sulla via più breve: senza, fra +π e −π
    /// la camera farebbe mezzo giro ogni volta che il gioco passa il bordo.
    /// </summary>
    static float LerpAngle(float a, float b, float t)
    {
        // IEEERemainder maps the difference into [−π, π], so the step always takes the short way
        // round: from 3.1 to −3.1 the difference is about +0.08, not −6.2.
        var d = MathF.IEEERemainder(b - a, MathF.Tau);
        // t is clamped, so a large frame step lands on b and never overshoots it.
        return a + d * Math.Clamp(t, 0f, 1f);
    }

    /// <summary>
    /// Rotellina: con lo zoom del campo visivo attivo stringe o allarga l'angolo,
    /// altrimenti avvicina o allontana la camera.
    /// </summary>
    void ZoomCamera(float wheel)
    {
        // Each wheel notch scales the field of view by 0.92³ ≈ 0.78, kept between 15° and 100°.
        if (_fovZoom) _camera.Fov = Math.Clamp(_camera.Fov * MathF.Pow(0.92f, wheel * 3f),
            MathF.PI / 12f, MathF.PI * 100f / 180f); // 15°…100°
        else _camera.Zoom(wheel);
    }

    /// <summary>
    /// Vista dall'alto che ricorda la camera di prima (<see cref="_camBeforeTop"/>)
    /// solo la prima volta, con lo zoom del campo visivo.
    /// </summary>
    void TopViewRemember()
    {
        // ??= stores the earlier view only when none is stored yet, so pressing 1 again does not
        // overwrite the way back with the top view itself.
        _camBeforeTop ??= (_cueCam, _followShooter, _camera.Target, _camera.Yaw,
            _camera.Pitch, _camera.Distance, _camera.Fov, (_lookYaw, _lookPitch));
        TopView(4.6f);
        _camera.Fov = 58f * MathF.PI / 180f; // 58°
        _fovZoom = true;
    }
}
