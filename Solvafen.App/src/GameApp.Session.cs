/*
 * Holds the window setup, display scaling, computer-player turns, save and resume, and inning
 * counting for the game app. Each frame `UpdateComputer` moves a computer turn through three
 * stages: planning on a background task over a cloned table, placing and aiming once the plan
 * arrives, then playing the cue animation built by `BuildStroke` and stepped by `UpdateStroke`
 * before shooting. The AI fields (`_aiCts`, `_aiTask`, `_aiPlan`) and the stroke fields
 * (`_stroke`, `_strokeStart`, `_cueGap`) are shared by these methods. `CancelAi` resets both
 * groups together. `SaveAndExit` writes the camera and aim as fixed-order float arrays, and
 * `TryResume` reads them back by the same indices.
 */
using System.Diagnostics;
using System.Numerics;
using System.Text.Json;
using Solvafen.App.Rendering;
using Solvafen.App.Studio;
using Solvafen.Core.Geometry;
using Solvafen.Core.Games;
using Solvafen.Core.Games.Ai;
using Solvafen.Core.Physics;
using Solvafen.Core.Lingue;
using ImGuiNET;
using Silk.NET.Input.Glfw;
using Silk.NET.Maths;
using Silk.NET.Windowing;
using Silk.NET.Windowing.Glfw;
using Silk.NET.OpenGL;
using Silk.NET.OpenGL.Extensions.ImGui;
using Solvafen.Core.Net;

namespace Solvafen.App;

public sealed partial class GameApp : IDisposable
{
    private int _assist = 1; // da 0 (spento) a AssistMax (percorsi di tutte le bilie)
    private string _pathsWanted = "";
    private readonly Mesh _assistMesh = new("Aiuto", new Material("Aiuto", new Vector4(1f, 1f, 1f, 0.80f), 1f, 0f));
    private readonly OrbitCamera _camera = new();
    private readonly TableEnvironment _environment = new();
    private readonly PhysicsParams _physics = new();
    private string _meshesSuffix = "";
    private string _venue = "";
    private readonly Dictionary<string, string> _tableChoice = new();
    private IReadOnlyList<AssetCatalog.Venue> _venues = Array.Empty<AssetCatalog.Venue>();
    private IReadOnlyList<TableSet> _tableSets = Array.Empty<TableSet>();
    private readonly List<(string Texture, int Width, int Height)> _scoreboards = new();
    private string _scoreboardKey = "";
    /// <summary>
    /// Innings per player, indexed by seat 0 or 1; `TrackInnings` adds one each time the current
    /// player changes.
    /// </summary>
    private readonly int[] _innings = new int[2];
    /// <summary>
    /// -1 means no player has been counted yet, so the first turn of a session always counts as an
    /// inning.
    /// </summary>
    private int _inningPlayer = -1;
    private bool[] _airborne = Array.Empty<bool>();
    private bool _replayPlaying = true;
    private float _replaySpeed = 1f;
    private double[] _fallSpeed = Array.Empty<double>();
    private readonly List<FileSystemWatcher> _moduleWatchers = new();
    private readonly List<GpuModel> _tableMeshes = new();
    private readonly List<GpuModel> _ballModels = new();
    private bool _drawFloor = true;
    private bool _useAssets = true;
    private Vector3 _clothColor = new Vector3(0.06f, 0.36f, 0.17f);
    private GpuModel[] _balls = Array.Empty<GpuModel>();
    private readonly Mesh _aimMesh = new("Mira", new Material("Mira", new Vector4(1f, 1f, 1f, 0.8f), 1f, 0f));

    // Controlli di gioco
    private float _power = 2f;        // velocità della stecca, m/s
    private float _elevation = 3f;    // sollevamento dell'impugnatura effettivo, in gradi
    private float _effectiveElevation = 3f;
    private float _timeScale = 1f;
    private bool _followShooter = true;
    private bool _cueCam = true;
    private float _eyePitch = 0.28f;
    private float BaseFontPx = 28f;
    private float _uiScale = 1f;
    /// <summary>Rapporto tra la risoluzione “logica” (quella alla quale sono stati tarati i carateri)
    /// e quella fisica: 2,5 significa una finestra con 2400 px di larghezza disegnata a 960 logici.</summary>
    private float _resScale = 1f;
    private string _exportStatus = "";

    // Partita
    private readonly bool[] _isComputer = { false, true };
    private readonly AiLevel[] _aiLevel = { AiLevel.Esperto, AiLevel.Esperto };
    private bool _setupOpen = true;
    private bool _lagEnabled = true;
    private double _lagFinishedAt = -1;
    /// <summary>
    /// Setup dialog choice per seat: 0 for a human, 1 for the computer, matching how `TryResume`
    /// rebuilds it from `_isComputer`.
    /// </summary>
    private readonly int[] _setupKind = { 0, 1 };
    private readonly int[] _setupLevel = { (int)AiLevel.Esperto, (int)AiLevel.Esperto };

    // Battuta del computer: fasi della stecca (durata, rientro iniziale e finale, andamento:
    // 0 fermo, 1 morbido, 2 accelerato).
    private readonly List<(double dur, float fromNorm, float toNorm, int mode)> _stroke = new();
    /// <summary>
    /// Must be set to the current time right after `BuildStroke`, because `UpdateStroke` measures
    /// elapsed time from it.
    /// </summary>
    private double _strokeStart = -1;
    private float _cueGap = -1f;        // <0 = stecca nascosta; >=0 = rientro attuale
    private string _lastAiDescription = "";
    private string _toast = "";
    private double _toastTime = -10;

    private readonly Dictionary<string, int[]> _rememberedOptions = new();
    private readonly Dictionary<string, int> _rememberedTargets = new();
    private string _setupMemoryJson = "";
    private Vector3[] LightPos = DefaultLights;
    private Vector3[] LightCol = DefaultLights.Select(_ => new Vector3(0.62f, 0.58f, 0.52f)).ToArray();
    private Vector3[] LampPos = DefaultLights;
    private Vector4[] LightCone = DefaultLights.Select(_ => new Vector4(0f, -1f, 0f, -3f)).ToArray();
    private float[] LightConeInner = DefaultLights.Select(_ => 0f).ToArray();
    private Vector3[] TableLights = DefaultLights;
    private Vector4[] LightSize = DefaultLights.Select(_ => Vector4.Zero).ToArray();
    private bool _useTextures = true;
    private float _widgetScale = 1f;
    private float _glow = 1f;
    private float _spotInnerDeg = 35f;
    private float _spotOuterDeg = 55f;
    private string _popupText = "";
    private int _popupPlayer = -1;
    private double _popupTime = -10;
    private readonly List<(Vector3 pos, string text, bool bust, double t0)> _livePopups = new();
    private readonly int[] _live = { 0, 0 };
    private readonly double[] _livePop = { -10, -10 };
    private string _presetNameInput = "";
    private string _activePreset = Standard;
    private readonly Dictionary<string, LevelTuning[]> _presets = new();
    private string _licEmail = "";
    private string _licMessage = "";
    private readonly Dictionary<string, BallMarks> _marks = new();

    // Rete
    private string _netName = "";
    private string _netStatus = "";
    private string _roomNameInput = "";
    private string _roomPassword = "";
    private string _joinPassword = "";
    private string _netPassword = "";
    private RoomInfo[] _rooms = Array.Empty<RoomInfo>();
    private double _lastRoomList = -10;
    private int _netSeat = -1;
    private string _netOpponent = "";
    private readonly bool[] _isRemote = new bool[2];
    private double _reconnectAt = -1;
    private string _lastAimKey = "";
    private readonly Queue<NetMessage> _netPending = new();
    private string[] _slotNames = { "", "" };
    private string[] _netQueue = Array.Empty<string>();
    private int _netCpuLevel = 4;
    private string[] _netSpectatorNames = Array.Empty<string>();

    // Studio
    private readonly StudioClip _clip = new();
    private float _studioSpeed = 0.1f;
    private int _dragKey = -1;
    private string _studioStatus = "";

    /// <summary>
    /// Builds the window options, lets saved size, position and maximized state override the
    /// defaults, then creates the window and wires its events.
    /// </summary>
    public GameApp()
    {
        var options = WindowOptions.Default with
        {
            Size = new Vector2D<int>(1600, 950),
            Title = L.T("Solvafen 3D {0} — biliardo a 9 birilli", AppVersion),
            Samples = 4,
            WindowState = OperatingSystem.IsWindows() ? WindowState.Maximized : WindowState.Normal,
            VSync = true,
            API = new GraphicsAPI(ContextAPI.OpenGL, ContextProfile.Core, ContextFlags.Debug, new APIVersion(3, 3))
        };
        // GLFW windowing and input are registered before `Window.Create`, so the window is created
        // on the GLFW backend.
        GlfwWindowing.RegisterPlatform();
        GlfwInput.RegisterPlatform();
        // Dimensione/posizione salvate: si riapre dove e com'era stata lasciata.
        var saved = LoadWindowSettings();
        // When saved settings exist they replace the default size and state, including the
        // maximized default used on Windows.
        if (saved is { } w)
        {
            options = options with
            {
                Position = w.Position,
                Size = w.Size,
                WindowState = w.Maximized ? WindowState.Maximized : WindowState.Normal
            };
        }
        _window = Window.Create(options);
        _window.Load += OnLoad;
        // Each frame runs the update and then the render in one callback, so state changed by
        // `OnUpdate` is drawn in the same frame.
        _window.Render += dt => { OnUpdate(dt); OnRender(dt); };
        // Keeps the OpenGL viewport the same size as the framebuffer after every resize.
        _window.FramebufferResize += s => _gl.Viewport(s);
        _window.Closing += OnClosing;
    }

    public void Run() => _window.Run();

    /// <summary>
    /// Reads the embedded PNG, decodes it to RGBA with StbImageSharp and hands the pixels to the
    /// window; a missing resource just returns.
    /// </summary>
    private void SetWindowIcon()
    {
        try
        {
            using var stream = typeof(GameApp).Assembly.GetManifestResourceStream("solvafen_icon.png");
            if (stream == null)
            {
                return;
            }
            var image = StbImageSharp.ImageResult.FromStream(stream, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            var raw = new Silk.NET.Core.RawImage(image.Width, image.Height, image.Data);
            _window.SetWindowIcon(ref raw);
        }
        catch
        {
            // Una mancata icona della finestra non deve impedire l'avvio del gioco.
        }
    }

    /// <summary>Un font proporzionale sane (Arial/Segoe UI) per l'interfaccia.</summary>
    private static string? FindUiFont()
    {
        // Each platform has its own ordered list of font paths.
        string[] candidates = OperatingSystem.IsWindows()
            ? new[] { @"C:\Windows\Fonts\segoeui.ttf" }
            : OperatingSystem.IsMacOS()
                ? new[] { "/System/Library/Fonts/Supplemental/Arial.ttf", "/Library/Fonts/Arial Unicode.ttf", "/System/Library/Fonts/Supplemental/Verdana.ttf" }
                : new[]
                {
                    "/usr/share/fonts/noto/NotoSans-Regular.ttf",
                    "/usr/share/fonts/TTF/DejaVuSans.ttf",
                    "/usr/share/fonts/liberation/LiberationSans-Regular.ttf",
                    "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf",
                    "/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf"
                };
        // The first path that exists wins; if none exist the result is null and the caller must
        // handle that.
        return candidates.FirstOrDefault(File.Exists);
    }

    private static string LayoutPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solvafen", "imgui.ini");

    /// <summary>Scala di visualizzazione del monitor (96 dpi = 100 %).</summary>
    private float MonitorContentScale()
    {
        try
        {
            // DPI is queried only on Windows and only when a native window handle is present;
            // other platforms stay at 1.
            if (OperatingSystem.IsWindows() && (_window.Native?.Win32 is var w) && w.HasValue && w.Value.Hwnd != 0)
            {
                uint dpi = GetDpiForWindow(w.Value.Hwnd);
                if (dpi > 0)
                {
                    // Divides by 96 and never goes below 1: 144 dpi gives 1.5, while 72 dpi gives
                    // 1, not 0.75.
                    return Math.Max(1f, dpi / 96f);
                }
            }
        }
        catch
        {
            // Il rilevamento del dpi è solo comodità: senza, si resta al 100 %.
        }

        return 1f;
    }

    /// <summary>
    /// Reads the saved scale using invariant culture and clamps it to the range 0.5 to 2.5, so a
    /// stored "3" becomes 2.5; a missing or unparsable file leaves `_uiScale` unchanged.
    /// </summary>
    private void LoadUiScale()
    {
        try
        {
            if (File.Exists(UiSettingsPath) &&
                float.TryParse(File.ReadAllText(UiSettingsPath), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float scale))
            {
                _uiScale = Math.Clamp(scale, 0.5f, 2.5f);
            }
        }
        catch
        {
        }
    }

    private void ApplyUiScale()
    {
        // La densità di pixel nativa del font si perde ingrandendo: meglio raderizzarlo più grosso
        // e rimpicciolirlo quando si rimpicciolisce la finestra.
        var io = ImGui.GetIO();
        // The final scale is a font factor times the user scale times `_resScale`; with a custom
        // UI font the factor is 1, and without one the built-in font is scaled by `BaseFontPx`
        // over `DefaultFontPx`.
        io.FontGlobalScale = (UiFontPath == null ? BaseFontPx / DefaultFontPx : 1f) * _uiScale * _resScale;
        // Every call also saves `_uiScale` so it survives a restart; write errors are ignored and
        // the scale still applies.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(UiSettingsPath)!);
            File.WriteAllText(UiSettingsPath, _uiScale.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        catch
        {
        }
    }

    /// <summary>La battuta della stecca: pausa iniziale, avvicinamento lento, raccoglimento e
    /// scatto; ampiezze e durate dipendono dalla velocità del colpo.</summary>
    private void BuildStroke(double cueSpeed)
    {
        // Rebuilds the whole phase list, so a stroke that is still running is replaced.
        _stroke.Clear();
        const float oscillation = 0.012f;         // in metri
        // At a cue speed of 2 m/s: pullback = 0.05 + 0.09 = 0.14 m, slow = 0.5 - 0.12 = 0.38 s,
        // catchBack = 0.175 m, push = 0.175 / 1.8 ≈ 0.097 s. At 0 m/s the pullback clamps up to
        // 0.06 m and push = 0.075 / 0.35 ≈ 0.21 s.
        float pullback = (float)Math.Clamp(0.05 + 0.045 * cueSpeed, 0.06, 0.26);
        double slow = Math.Clamp(0.5 - 0.06 * cueSpeed, 0.25, 0.5);
        float catchBack = pullback * 1.25f;
        // The `Math.Max` floor of 0.35 keeps the push duration finite and bounded when the cue
        // speed is zero or very small.
        double push = Math.Clamp(catchBack / Math.Max(cueSpeed * 0.9, 0.35), 0.07, 0.30);

        _stroke.Add((0.6, oscillation, oscillation, 0)); // pausa iniziale

        // Avvicinamento lento: la stecca va avanti e indietro due volte.
        _stroke.Add((slow, oscillation, pullback, 1));
        _stroke.Add((slow, pullback, oscillation, 1));
        _stroke.Add((slow, oscillation, pullback, 1));
        _stroke.Add((slow, pullback, oscillation, 1));

        // Raccoglimento: arretramento più ampio, breve pausa, poi lo scatto.
        _stroke.Add((slow * 1.15, oscillation, catchBack, 1));
        _stroke.Add((0.18, catchBack, catchBack, 0)); // pausa
        // The last phase brings the gap to 0 with accelerating easing, so the cue moves fastest as
        // it reaches the ball.
        _stroke.Add((push, catchBack, 0f, 2));
    }

    /// <summary>Aggiorna il rientro della stecca; vero quando la battuta è finita.</summary>
    private bool UpdateStroke(double now)
    {
        // At 2 m/s and t = 0.8 s: the 0.6 s pause is used up, leaving 0.2 s in the first 0.38 s
        // phase, so u ≈ 0.526, eased to ≈ 0.541, which gives a gap ≈ 0.012 + 0.128 × 0.541 ≈ 0.081
        // m.
        double t = now - _strokeStart;
        foreach (var (dur, from, to, mode) in _stroke)
        {
            if (t <= dur)
            {
                float u = (float)(t / dur);
                if (mode == 2)
                {
                    u = u * u; // la fase di lancio accelera
                }
                else if (mode == 1)
                {
                    u = 0.5f - 0.5f * MathF.Cos(MathF.PI * u); // parte lenta, accelera, rallenta
                }
                else
                {
                    // Pause phases use u = 0, so the gap holds at the phase's starting value.
                    u = 0f;
                }
                _cueGap = from + (to - from) * u;
                return false;
            }
            t -= dur;
        }

        // Past the last phase, or with an empty list, the cue rests on the ball and the stroke
        // reports finished.
        _cueGap = 0f;
        return true;
    }

    /// <summary>
    /// A computer turn only while setup is closed, no replay is running, the current seat is
    /// computer-controlled and the phase is placing or aiming.
    /// </summary>
    private bool IsComputerTurn =>
        !_setupOpen && !ReplayActive && _isComputer[_session.CurrentPlayer] &&
        _session.Phase is GamePhase.PlacingBall or GamePhase.Aiming;

    /// <summary>
    /// Signals cancellation and drops every reference to the running task and the plan, so any
    /// result it later produces is never read; also hides the cue.
    /// </summary>
    private void CancelAi()
    {
        _aiCts?.Cancel();
        _aiCts = null;
        _aiTask = null;
        _aiPlan = null;
        _playerShot = null;
        _cueGap = -1f;
    }

    /// <summary>
    /// Runs once per frame; each call does exactly one stage: start planning, take a finished plan,
    /// or advance the stroke and shoot.
    /// </summary>
    private void UpdateComputer(double now)
    {
        if (!IsComputerTurn)
        {
            // Leaving the computer's turn while a plan is pending or in progress cancels it, so it
            // cannot fire on the wrong turn.
            if (_aiTask != null || _aiPlan != null)
            {
                CancelAi();
            }
            return;
        }

        IGameSession session = _session;
        if (_aiTask == null && _aiPlan == null)
        {
            // Il pensiero gira su un altro thread: lavora su una sua copia del tavolo.
            var simulation = session.Sim.Clone();
            AiLevel level = _aiLevel[session.CurrentPlayer];
            // Seeding from the tick count lets repeated positions produce different plans.
            int seed = Environment.TickCount;
            _aiCts = new CancellationTokenSource();
            CancellationToken token = _aiCts.Token;
            _aiThinkingSince = now;
            // `ComputerPlan` is called here on the frame thread; only the returned delegate runs
            // inside `Task.Run`.
            Func<CancellationToken, PlannedShot> plan = session.ComputerPlan(simulation, level, seed);
            _aiTask = Task.Run(() => plan(token), token);
            return;
        }

        Task<PlannedShot>? task = _aiTask;
        // A completed task may have faulted or been cancelled; both cases fall through to the
        // fallback shot.
        if (task is { IsCompleted: true })
        {
            _aiTask = null;
            if (!task.IsCompletedSuccessfully)
            {
                // Il pensiero non ha trovato nulla di valido: anziché restare bloccato, un colpo il
                // più possibile diretto all'avversario, con forza media.
                AimAtOpponent();
                // The fallback shot aims at the opponent at 2.0 m/s; its second argument is 0 when
                // balls are thrown by hand and 0.05 otherwise, and the same shot serves as both
                // the intended and the played shot.
                var fallback = new CueShot(_aimYaw, session.ThrowsByHand ? 0.0 : 0.05, 0, 0, 2.0, 0);
                _aiPlan = new PlannedShot(fallback, fallback, null, 0, "diretto", 0, false);
                BuildStroke(2.0);
                _strokeStart = now;
                return;
            }

            var aiPlan = task.Result;
            // The shooter is moved only when the plan supplies a position, but placement is
            // confirmed in every case.
            if (aiPlan.PlaceAt is { } placeAt)
            {
                session.PlaceShooter(placeAt.X, placeAt.Y);
            }
            session.ConfirmPlacement();

            // La stecca si porta subito sulla mira scelta.
            _aimYaw = (float)aiPlan.Intended.Yaw;
            _power = (float)aiPlan.Intended.CueSpeed;
            ApplyShotAim(aiPlan.Intended);
            _aiPlan = aiPlan;
            BuildStroke(aiPlan.Intended.CueSpeed);
            // Nel lag niente battuta: solo una breve pausa.
            if (session is LagSession)
            {
                _stroke.Clear();
                _stroke.Add((0.80, 0.012f, 0.012f, 0)); // pausa
            }
            _strokeStart = now;
            return;
        }

        // Stage three: nothing happens until `UpdateStroke` reports the animation finished.
        if (_aiPlan != null && UpdateStroke(now))
        {
            _cueGap = -1f;
            CueShot shot = _aiPlan.Shot;
            _lastAiDescription = $"{session.PlayerNames[session.CurrentPlayer]} ({LevelName(_aiLevel[session.CurrentPlayer])}): {_aiPlan.Description}" +
                                 (_aiPlan.Lucky ? L.T(" (colpo fortunato)") : "");
            if (_aiPlan.Lucky)
            {
                _toast = L.T("Colpo fortunato!");
                _toastTime = ImGui.GetTime();
            }
            // The plan is cleared before shooting so the next frame cannot fire it again; the shot
            // is then sent to the network, placement is confirmed, and only then is the shot taken
            // and recorded.
            _aiPlan = null;
            SendLocalShot(shot);
            session.ConfirmPlacement();
            session.Shoot(shot);
            ShotStarted(shot);
        }
    }

    /// <summary>
    /// Returns status text only during a computer turn: "thinking" while the task runs, the plan
    /// description while the stroke plays, otherwise null.
    /// </summary>
    private string? ComputerStatus(double now)
    {
        if (!IsComputerTurn)
        {
            return null;
        }

        string who = $"{_session.PlayerNames[_session.CurrentPlayer]} ({LevelName(_aiLevel[_session.CurrentPlayer])})";
        if (_aiTask != null)
        {
            // The dots advance two steps per second and cycle 1 to 3: after 1.2 s, (int)2.4 = 2, 2
            // % 3 = 2, so three dots are shown.
            return L.T("{0} sta pensando", who) + new string('.', 1 + (int)((now - _aiThinkingSince) * 2) % 3);
        }
        if (_aiPlan != null)
        {
            return L.T("{0} si prepara: {1}", who, _aiPlan.Description);
        }
        return null;
    }

    // --- Salvataggio e ripresa della partita ---

    private static string SavePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solvafen", "partita.json");

    private void SaveAndExit()
    {
        // Network games are never saved; the player only sees a notice and the window stays open.
        if (_netInGame)
        {
            _toast = L.T("In rete la partita non si salva (F5)");
            _toastTime = ImGui.GetTime();
            return;
        }

        try
        {
            // Pending AI work is cancelled first, so the saved state cannot change under the
            // serializer.
            CancelAi();
            var saved = new SavedApp(
                GameCatalog.Modules[_moduleIndex].Id,
                _session.SaveState(),
                _isComputer.ToArray(),
                _aiLevel.ToArray(),
                new[] { _camera.Target.X, _camera.Target.Y, _camera.Target.Z, _camera.Yaw, _camera.Pitch, _camera.Distance },
                new[] { _aimYaw, _power, _tip.X, _tip.Y, _elevation, _throwAngle, _releaseHeight },
                _cueCam);
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath)!);
            File.WriteAllText(SavePath, JsonSerializer.Serialize(saved));
            // The window closes only after the file is written; any failure shows a message and
            // leaves the game running.
            _window.Close();
        }
        catch (Exception ex)
        {
            _toast = L.T("Salvataggio non riuscito: ") + ex.Message;
            _toastTime = ImGui.GetTime();
        }
    }

    private void TryResume()
    {
        if (!File.Exists(SavePath))
        {
            return;
        }

        try
        {
            // A file that deserializes to null is ignored and left on disk.
            var saved = JsonSerializer.Deserialize<SavedApp>(File.ReadAllText(SavePath));
            if (saved == null)
            {
                return;
            }
            // The saved game is matched by module id, not by index; an unknown id shows a notice
            // and stops the resume.
            int module = GameCatalog.Modules.ToList().FindIndex(m => m.Id == saved.Module);
            if (module < 0)
            {
                _toast = L.T("Partita salvata di un gioco non installato ({0}): manca il modulo nella cartella \"moduli\"", saved.Module);
                _toastTime = 0;
                return;
            }

            // A new session is started only when the saved module differs from the current one;
            // the saved state is then loaded into it.
            if (module != _moduleIndex)
            {
                StartSession(module);
            }
            _session.LoadState(saved.Session);
            // Both seats are restored, and the setup choices are rebuilt from them so the setup
            // dialog matches the resumed game.
            for (int i = 0; i < 2; i++)
            {
                _isComputer[i] = saved.IsComputer[i];
                _aiLevel[i] = saved.Levels[i];
                _setupKind[i] = _isComputer[i] ? 1 : 0;
                _setupLevel[i] = (int)_aiLevel[i];
            }
            _setupOpen = false;
            _menuOpen = false;
            // A default aim is set first so that any value missing from the saved aim array still
            // has a sensible setting.
            AimAtOpponent();
            // The throw angle and release height are restored only from a seven-value array;
            // arrays of five or six values keep the current values.
            if (saved.Aim is { Length: 7 } s)
            {
                (_throwAngle, _releaseHeight) = (s[5], s[6]);
            }
            if (saved.Aim is { Length: >= 5 } a)
            {
                (_aimYaw, _power, _tip, _elevation) = (a[0], a[1], new Vector2(a[2], a[3]), a[4]);
            }
            _cueCam = saved.CueCam;
            _baseValid = false;
            if (saved.Camera is { Length: 6 } c)
            {
                _camera.Target = new Vector3(c[0], c[1], c[2]);
                _camera.Yaw = c[3];
                _camera.Pitch = c[4];
                _camera.Distance = c[5];
            }
            // The save is deleted only after a successful load, so a game resumes once; if loading
            // throws, the file stays on disk.
            File.Delete(SavePath);
            _toast = L.T("Partita ripresa");
            _toastTime = ImGui.GetTime() + 5;
        }
        catch (Exception ex)
        {
            _toast = L.T("Salvataggio illeggibile: ") + ex.Message;
            _toastTime = ImGui.GetTime() + 8;
        }
    }

    /// <summary>
    /// Cancels planning, creates the session for the chosen module, applies its remembered rules
    /// and resets the aim.
    /// </summary>
    private void StartSession(int moduleIndex)
    {
        CancelAi(); // il pensiero di una partita non deve continuare su quella nuova
        _moduleIndex = moduleIndex;
        _session = GameCatalog.Modules[moduleIndex].CreateSession(_environment, _physics);
        // Le regole scelte l'ultima volta per questo gioco.
        ApplyRememberedRules();
        AimAtOpponent();
        // Meshes are rebuilt only if they already exist and the visuals object, the table suffix,
        // or a module with its own asset folders has changed.
        if (_meshesVisuals != null && (!ReferenceEquals(_meshesVisuals, _session.Visuals)
            || TableSuffixFor(_session) != _meshesSuffix
            || (!ReferenceEquals(_assets.Module, _session.Module) && (_assets.DirectoriesFor(_assets.Module).Count > 0 || _assets.DirectoriesFor(_session.Module).Count > 0))))
        {
            BuildMeshes();
        }
    }

    /// <summary>Cerca i tabelloni tra i modelli caricati: una voce per texture, con le
    /// dimensioni dell'immagine.</summary>
    private void FindScoreboards()
    {
        _scoreboards.Clear();
        _scoreboardKey = "";
        if (!_useAssets)
        {
            return;
        }
        foreach (var loaded in _assets.Loaded.Values)
        {
            foreach (var part in loaded.Parts)
            {
                if (part.Material is { Scoreboard: true } mat && mat.BaseColorTexture is { } tex &&
                    !_scoreboards.Any(x => x.Texture == tex))
                {
                    // Dimensioni reali dell'immagine, al massimo 1920×1080.
                    int w = 1920, h = 1080;
                    try
                    {
                        using var stream = File.OpenRead(tex);
                        var info = StbImageSharp.ImageInfo.FromStream(stream);
                        if (info != null)
                        {
                            // Each side is capped on its own, so 4000×3000 becomes 1920×1080 and
                            // 800×600 stays as it is; an unreadable image keeps 1920×1080.
                            w = Math.Min(info.Value.Width, 1920);
                            h = Math.Min(info.Value.Height, 1080);
                        }
                    }
                    catch
                    {
                    }
                    _scoreboards.Add((tex, w, h));
                }
            }
        }
    }

    /// <summary>Conta le serie di ciascun giocatore: una in più a ogni cambio di turno,
    /// escluso il lag e la fine della partita.</summary>
    private void TrackInnings()
    {
        var session = _session;
        // A different session object means a new game, so the counts restart.
        if (!ReferenceEquals(session, _inningSession))
        {
            ResetInnings();
            _inningSession = session;
        }
        // Lag turns and the finished game never add innings, and `_inningPlayer` is not updated
        // while in those states.
        if (session is LagSession || session.Phase is GamePhase.GameOver)
        {
            return;
        }
        if (session.CurrentPlayer != _inningPlayer)
        {
            _inningPlayer = session.CurrentPlayer;
            _innings[session.CurrentPlayer]++;
        }
    }

    /// <summary>
    /// Zeroes both counts and clears the last counted player so the next turn counts again.
    /// </summary>
    private void ResetInnings()
    {
        Array.Clear(_innings);
        _inningPlayer = -1;
    }
}
