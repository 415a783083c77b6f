/*
 * Draws the aiming aid on the table, and also handles pausing, UI scaling by screen resolution,
 * and saving the window placement on close. The level of the aid for the current turn decides what
 * is drawn, from a plain aim line up to full predicted ball paths. DrawAssist first calls
 * UpdateAssistPaths. That method collects a finished background simulation and, when the shot
 * inputs change, starts a new one on a cloned simulation. The drawing helpers then build flat
 * triangle ribbons into the shared _assistMesh. Each batch must be cleared with BeginAssistMesh
 * and drawn with FlushAssistMesh before the next batch starts, because flushing uploads whatever
 * has piled up in the mesh.
 */
using System.Linq;
using System.Numerics;
using Solvafen.App.Audio;
using Solvafen.App.Rendering;
using Solvafen.App.Studio;
using Solvafen.App.Net;
using Solvafen.Core.Games;
using Solvafen.Core.Games.Ai;
using static Solvafen.Core.Lingue.L;
using Solvafen.Core.Geometry;
using Solvafen.Core.Mathematics;
using Solvafen.Core.Physics;
using ImGuiNET;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.OpenGL.Extensions.ImGui;
using Silk.NET.Windowing;

namespace Solvafen.App;

public sealed partial class GameApp : IDisposable
{
    // Aiuto alla mira: livelli da 0 (spento) a AssistMax (percorsi di tutte le bilie)
    private const int AssistMax = 4;
    /// <summary>
    /// Level of the aid used during the remote opponent's turn, as chosen by ActiveAssist.
    /// </summary>
    private int _remoteAssist;
    /// <summary>
    /// Result of the last path simulation that finished. Its Key records the inputs the paths were
    /// computed from.
    /// </summary>
    private AssistPaths? _paths;
    /// <summary>
    /// At most one path simulation runs at a time. A new one starts only after this is collected
    /// and set back to null.
    /// </summary>
    private Task<AssistPaths>? _pathsTask;
    /// <summary>
    /// Created on the first flush that has triangles, then reused and uploaded again on every
    /// flush.
    /// </summary>
    private GpuMesh? _assistTris;
    /// <summary>
    /// The fill ribbon is drawn over the wider edge ribbon, so the edge shows as a border of
    /// (0.0065 − 0.0035) / 2 = 0.0015 on each side.
    /// </summary>
    private const float PathWidth = 0.0035f;
    private const float EdgeWidth = 0.0065f;
    /// <summary>
    /// Within Ribbon's 0.06 period, the first 0.03 is drawn and the remaining 0.03 is a gap.
    /// </summary>
    private const float DashLength = 0.03f;
    /// <summary>
    /// DrawFadingTrack cuts a track into this many pieces, with alpha 1, 0.875, … down to 0.125.
    /// </summary>
    private const int FadeSteps = 8;

    private readonly IWindow _window = null!;
    private GL _gl = null!;
    private IInputContext _input = null!;
    private ImGuiController _imgui = null!;
    private ShaderProgram _shader = null!;

    private IGameSession _session = null!;
    private int _moduleIndex;
    private float _roomShift;

    private bool _floorIsAsset;
    private GpuModel _floor = null!;
    private GpuModel _pinWhite = null!;
    private GpuModel _pinRed = null!;
    private GpuModel _cue = null!;
    private SessionVisuals _meshesVisuals = null!;
    private IGameSession? _inningSession;     // la partita d'origine del lancio in corso

    private AudioEngine? _audio;
    private int _soundIndex;
    private SimEvent _lastSound;
    private Simulation? _soundSim;

    private ShotReplay? _recording;      // registrazione del colpo corrente, se preparata
    private ShotReplay? _lastShot;       // l'ultimo colpo sparato, ri-riproducibile
    private ShotReplay? _replay;         // riproduzione attiva
    private double _replayT;
    private bool _replayBooked;
    private (Vector3 Target, float Yaw, float Pitch, float Distance) _cameraBeforeReplay;
    private GpuModel _pockets = null!;
    private GpuMesh _aimLine = null!;
    private GpuModel _lamp = null!;
    private GpuModel _room = null!;
    private CueShot? _playerShot;
    private AssetCatalog? _assets;
    private TextureCache _textures = null!;   // albedo del playset, condivise per percorso
    private FileSystemWatcher? _watcher;
    private volatile bool _assetsDirty;       // scatta sul thread del watcher, consumato sul GL
    private bool _assetsPending;
    private double _assetsChangedAt;

    private float _aimYaw;
    private float _throwAngle;             // gesto di lancio: direzione, inclinazione,
    private float _releaseHeight;          // altezza e effetto dell'ultimo rilascio
    private Vector2 _tip;                  // (lato, altezza): effetto da tenere durante il colpo
    private bool _menuOpen;
    private bool _paused;
    private double _pausedAt;              //   istante della pausa, per spostare le scadenze
    private bool _shiftDown;
    private const float CueCamLookAhead = 0.45f;
    private float _lookYaw, _lookPitch;
    private bool _altDown;
    private Vector3 _baseTarget;
    private float _baseYaw, _basePitch;
    private bool _baseValid;
    private const float DefaultFontPx = 13f;
    private double _resCheckAt;             // prossimo controllo della risoluzione
    // Input
    private Vector2 _mouse;
    private Vector2 _lastMouse;
    private bool _rightDown, _middleDown, _leftDown;

    private nint _iniPath;

    // Avversario del computer
    private Task<PlannedShot>? _aiTask;
    private CancellationTokenSource? _aiCts;
    private PlannedShot? _aiPlan;
    private double _aiShootAt;
    private double _aiThinkingSince;

    private int _rememberedModule = -1;

    private (bool CueCam, bool Follow, Vector3 Target, float Yaw, float Pitch, float Distance, float Fov, (float Yaw, float Pitch) Eye)? _camBeforeTop;
    private bool _fovZoom;
    // Carica di forza alla trascinata
    private bool _charging;
    private float _chargeDrag;
    private float _chargeFull;
    private bool _chargeSkipMove;
    private const float ChargeMaxPower = 8f;
    private const float ChargeDeadZone = 0.02f;
    private GamePhase _lastPhase;

    private const int MaxOccluders = 32;

    private GpuMesh _glowQuad = null!;
    private const float HeldMinLift = 0.05f;
    private ShotResult? _seenResult;
    private bool _popupFoul;
    private int _setupTab;
    private int _liveIndex;
    private int _liveShooter;
    private bool _liveActive;
    private Matrix4x4 _viewProj;             // per mondo->schermo (etichette sulle bilie)
    private float _uiScalePending;
    private bool _panelsHidden;
    private const float PanelText = 0.82f, PanelWidgets = 0.72f;
    private const string Standard = "Standard (valori originali)";
    private bool _licenseOpen;
    private bool _licOk;                  // ultimo controllo andato a buon fine: si nasconde l'avviso
    private Task<(bool Accepted, string Error)>? _licPending;
    private string? _languageAtRestart;
    private string? _scriptFontLanguage;
    private bool _scriptFontMissing;
    private MenuTab _menuTab;               // scheda dei menù in alto

    // Gioco online
    private NetClient? _net;
    // collegati dal thread di lavoro, col tentativo che li ha chiesti; li mette in _net il thread di gioco
    private readonly System.Collections.Concurrent.ConcurrentQueue<(NetClient Client, int Attempt)> _netArrived = new();
    private int _netAttempt;        // cresce a ogni uscita dalla stanza
    private string? _netToken, _netCode;
    private bool _netReady, _netInGame, _netConnecting, _awaitState, _resultSent, _resyncPending;
    private double _lastAimSent;
    private GamePhase _netLastPhase;
    private int _netSpectators;
    private bool _openSent;          // partita aperta per gli spettatori una sola volta
    private bool _onlineScreen;      // schermata di illustrazione prima del collegamento
    private int _netColor;                 // colore che mi ha assegnato il server, per le etichette
    private bool _netVsComputer;          // l'avversario è il computer, non un altro umano
    private TableEnvironment _ownEnvironment;
    private PhysicsParams _ownPhysics;

    // Prestazioni in tempo reale
    private bool _perfOpen;
    private bool _perfNoMsaa, _perfNoRoom;
    private int _perfOff;
    private double _perfAcc;
    private double _perfWorst;             // il fotogramma peggiore del periodo, non la media:
    private double _perfWorstShown;        // la media la maschera, e la CPU sta appena dentro al budget
    private int _perfFrames;
    private float _perfFps;
    private float _perfMs;

    private (CueShot Shot, int Ball, bool ByHand)? _firedShot;
    private (CueShot Shot, int Ball, bool ByHand)? _recordingCue;
    private (CueShot Shot, int Ball, bool ByHand)? _lastShotCue;
    private (CueShot Shot, int Ball, bool ByHand)? _clipCue;
    private bool _studioBooked;
    private bool _studioOpen;
    private bool _studioPlaying;
    private ShotReplay? _clipReplay;
    private double _studioT;
    private float _cameraFovBeforeStudio;
    private const int StudioFps = 30;
    private double? _markIn;
    private double? _markOut;
    private int _dragMark;
    private bool _studioCloseRequested;
    private int _studioFitFrames;
    private float _studioNeedW;
    private Vector3 _cueBallStart;
    private const double CueAim = 0.5;
    private const double CueBack = 0.7;
    private const double CuePause = 0.12;
    private const double CueAfter = 0.6;
    private ClipRecorder? _rec;
    private List<double>? _recFrames;
    private int _recIndex;
    private string? _recWav, _recFfmpeg;
    private IWindow? _studioWindow;
    private GL? _studioGl;
    private IInputContext? _studioInput;
    private ImGuiController? _studioImgui;
    private nint _mainImGuiContext;
    private nint _studioImGuiContext;    // la finestra dello Studio: contesto proprio

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    /// <summary>
    /// Levels 0 to 3 have their own names, and any other value, including AssistMax, falls through
    /// to the last arm. AssistDescription below uses the same order, so the two must change
    /// together.
    /// </summary>
    private static string AssistName(int level) => level switch
    {
        0 => T("Spento"),
        1 => T("Linea di mira"),
        2 => T("Semplice"),
        3 => T("Avanzato"),
        _ => T("Completo"),
    };

    private static string AssistDescription(int level) => level switch
    {
        0 => T("nessuna linea sul tavolo"),
        1 => T("linea fino alla prima bilia e bilia fantasma"),
        2 => T("più le direzioni delle due bilie dopo l'urto"),
        3 => T("percorso vero della tua bilia e della prima colpita"),
        _ => T("percorso vero di tutte le bilie fino all'arresto"),
    };

    /// <summary>Livello d'aiuto del turno: nessuno per il computer, quello dell'avversario remoto nel suo turno.</summary>
    private int ActiveAssist => IsComputerTurn ? 0 : IsRemoteTurn ? _remoteAssist : _assist;

    /// <summary>
    /// The slider edits _assist directly over 0..AssistMax with no printed value. A dot is drawn
    /// under each step at the centre the grab would have for that value, spread over the track
    /// width minus padding and grab. For example, with a rect from 0 to 200, padding 4 and grab 10,
    /// step 0 sits at 9, step 2 at 100 and step 4 at 191. Dots above the current level are drawn in
    /// faded ivory.
    /// </summary>
    private void AssistSlider()
    {
        ImGui.SetNextItemWidth(-1f);
        ImGui.SliderInt("##aiuto", ref _assist, 0, AssistMax, "");
        ImDrawListPtr draw = ImGui.GetWindowDrawList();
        Vector2 min = ImGui.GetItemRectMin();
        Vector2 max = ImGui.GetItemRectMax();
        float grab = ImGui.GetStyle().GrabMinSize;
        float pad = ImGui.GetStyle().FramePadding.X;
        for (int step = 0; step <= AssistMax; step++)
        {
            float x = min.X + pad + grab / 2f + (max.X - min.X - 2f * pad - grab) * step / AssistMax;
            Vector4 color = Brass;
            if (step > _assist)
            {
                color = Ivory;
                color.W = 0.3f;
            }
            draw.AddCircleFilled(new Vector2(x, max.Y + 4f), 2.5f, ImGui.GetColorU32(color));
        }
        // Reserves vertical room so the dots drawn below the slider do not overlap the name that
        // follows.
        ImGui.Dummy(new Vector2(1f, 6f));
        ImGui.TextColored(_assist >= 2 ? Brass : Ivory, AssistName(_assist));
        ImGui.PushTextWrapPos(0f);
        ImGui.TextDisabled(AssistDescription(_assist));
        ImGui.PopTextWrapPos();
    }

    private void CycleAssist()
    {
        // Wraps around, so 4 becomes 0.
        _assist = (_assist + 1) % (AssistMax + 1);
    }

    /// <summary>Il colpo corrente con la velocità arrotondata, così i percorsi non si ricalcolano a ogni minimo tocco.</summary>
    private CueShot AssistShot()
    {
        CueShot shot = CurrentCueShot();
        // Rounds to steps of 0.02, for example 3.137 × 50 = 156.85 → 157 → 3.14, so tiny speed
        // changes give the same key.
        return shot with { CueSpeed = Math.Round(shot.CueSpeed * 50d) / 50d };
    }

    /// <summary>
    /// Joins the level, the shooter and the shot inputs into one string, using invariant culture
    /// and fixed decimals. The same inputs therefore give the same key in any locale, and changes
    /// below the printed precision do not start a new simulation. The leading level lets DrawAssist
    /// reject paths that were computed for another level.
    /// </summary>
    private string AssistKey(int level)
    {
        CueShot shot = AssistShot();
        Vec3 pos = _session.Sim.Balls[_session.ShooterBall].Position;
        return FormattableString.Invariant(
            $"{level}|{_session.ShooterBall}|{pos.X:0.0000}|{pos.Z:0.0000}|{shot.Yaw:0.00000}|{shot.Elevation:0.0000}|{shot.TipSide:0.000}|{shot.TipHeight:0.000}|{shot.CueSpeed:0.000}|{shot.ReleaseHeight:0.000}");
    }

    /// <summary>
    /// Collects a finished task first. A faulted or cancelled task is dropped and the previous
    /// _paths stay. This runs even below level 3, so a pending task is still collected after the
    /// player lowers the level.
    /// </summary>
    private void UpdateAssistPaths(int level)
    {
        Task<AssistPaths>? pending = _pathsTask;
        if (pending != null && pending.IsCompleted)
        {
            if (pending.IsCompletedSuccessfully)
                _paths = pending.Result;
            _pathsTask = null;
        }
        if (level < 3)
            return;

        string key = AssistKey(level);
        _pathsWanted = key;
        // While a task is running, newer keys are ignored. Once it is collected, the next frame
        // starts a task for the latest key if the result no longer matches.
        if (_paths?.Key == key || _pathsTask != null)
            return;

        // The background thread works on its own copy while the live simulation goes on on the
        // game thread.
        Simulation sim = _session.Sim.Clone();
        int shooter = _session.ShooterBall;
        CueShot shot = AssistShot();
        bool byHand = _session.ThrowsByHand;
        // Paths of every ball only at the top level. Otherwise only the shooter and the first ball
        // it moves.
        bool all = level >= AssistMax;
        _pathsTask = Task.Run(() => SimulatePaths(key, sim, shooter, shot, byHand, all));
    }

    /// <summary>
    /// Runs off the game thread. It fires the shot on the clone, steps until the balls stop or 12 s
    /// pass, and samples each ball on the table about every 0.01 s of simulation time. Only tracks
    /// with at least two points are kept. A ball that never moves keeps just its first point and is
    /// left out.
    /// </summary>
    private static AssistPaths SimulatePaths(string key, Simulation sim, int shooter, CueShot shot, bool byHand, bool all)
    {
        sim.Params.MaxShotDuration = 12d;
        sim.BeginShot();
        if (byHand)
            HandThrow.Throw(sim, shooter, shot);
        else
            sim.Strike(shooter, shot);

        int count = sim.Balls.Length;
        // Start positions are read after the strike but before any step, and are used to detect
        // the first ball set moving.
        Vec3[] start = sim.Balls.Select(b => b.Position).ToArray();
        List<Vector3>[] tracks = Enumerable.Range(0, count).Select(_ => new List<Vector3>()).ToArray();
        for (int i = 0; i < count; i++)
        {
            // Balls already off the table get no starting point.
            if (sim.Balls[i].OnTable)
                tracks[i].Add(sim.Balls[i].Position.ToVector3());
        }

        int firstHit = -1;
        double nextSample = 0d;
        while (sim.IsMoving && sim.Time <= sim.Params.MaxShotDuration)
        {
            sim.Step();
            // nextSample starts at 0, so the first step is sampled. After that, samples are at
            // least 0.01 s apart.
            if (sim.Time < nextSample)
                continue;
            nextSample = sim.Time + 0.01;
            for (int i = 0; i < count; i++)
            {
                RigidBody ball = sim.Balls[i];
                if (!ball.OnTable)
                    continue;
                Vector3 point = ball.Position.ToVector3();
                List<Vector3> track = tracks[i];
                // Points within 0.001 of the last kept point (squared distance 1e-6) are skipped,
                // so a ball at rest does not pile up copies.
                if (track.Count == 0 || Vector3.DistanceSquared(track[track.Count - 1], point) > 1e-06f)
                    track.Add(point);
                // The first ball other than the shooter seen more than 0.0001 from its start. If
                // two move in the same sample, the lower index wins.
                if (firstHit < 0 && i != shooter && (ball.Position - start[i]).Length > 0.0001)
                    firstHit = i;
            }
        }

        var paths = new List<(int Ball, Vector3[] Points)>();
        for (int i = 0; i < count; i++)
        {
            if (tracks[i].Count >= 2 && (all || i == shooter || i == firstHit))
                paths.Add((i, tracks[i].ToArray()));
        }
        return new AssistPaths(key, paths.ToArray());
    }

    /// <summary>
    /// Paths are updated before the level check so a pending task is still collected at level 0.
    /// Level 1 and up draw the aim line, level 2 adds the deflection lines, and level 3 and up draw
    /// the simulated paths. Paths are shown only if their key starts with the current level; a
    /// result from another level stays hidden until a new one arrives.
    /// </summary>
    private void DrawAssist()
    {
        int level = ActiveAssist;
        UpdateAssistPaths(level);
        if (level <= 0)
            return;
        DrawAimLine();
        if (level == 2)
            DrawDeflections();
        if (level >= 3)
        {
            AssistPaths? paths = _paths;
            if (paths != null && paths.Key.StartsWith($"{level}|", StringComparison.Ordinal))
                DrawPaths(paths);
        }
    }

    private void BeginAssistMesh()
    {
        // Must come before each batch, since FlushAssistMesh draws everything in the mesh.
        _assistMesh.Positions.Clear();
        _assistMesh.Normals.Clear();
        _assistMesh.UVs.Clear();
        _assistMesh.Indices.Clear();
    }

    /// <summary>
    /// Draws nothing if no triangles were added. The negative polygon offset pulls the ribbons
    /// toward the camera so they win the depth test against the surface just below them. Depth
    /// writes are turned off for the draw so the translucent ribbons do not hide each other or
    /// later geometry, and both states are restored afterwards.
    /// </summary>
    private void FlushAssistMesh(Vector4 color)
    {
        if (_assistMesh.Indices.Count == 0)
            return;
        _assistTris ??= new GpuMesh(_gl, _assistMesh, PrimitiveType.Triangles);
        _assistTris.Upload(_assistMesh);
        _shader.Set("uModel", Matrix4x4.Identity);
        _shader.Set("uColor", color);
        _shader.Set("uMode", 3);
        _gl.Enable(EnableCap.PolygonOffsetFill);
        _gl.PolygonOffset(-2f, -8f);
        _gl.DepthMask(false);
        _assistTris.Draw();
        _gl.DepthMask(true);
        _gl.Disable(EnableCap.PolygonOffsetFill);
    }

    /// <summary>
    /// Ribbons sit 0.0015 above y = 0, plus any extra lift.
    /// </summary>
    private static float PathY(float lift) => 0.0015f + lift;

    /// <summary>
    /// Builds one flat quad at height y from the horizontal components only, so a.Y and b.Y are
    /// ignored. Each end is stretched by half the width, so consecutive segments overlap at the
    /// joints and leave no gaps at corners. Segments shorter than 1e-5 are skipped.
    /// </summary>
    private void RibbonSegment(Vector3 a, Vector3 b, float width, float y)
    {
        var dir = new Vector2(b.X - a.X, b.Z - a.Z);
        float length = dir.Length();
        if (length < 1e-05f)
            return;
        dir /= length;
        Vector3 side = new Vector3(-dir.Y, 0f, dir.X) * (width / 2f);
        Vector3 cap = new Vector3(dir.X, 0f, dir.Y) * (width / 2f);
        Vector3 from = new Vector3(a.X, y, a.Z) - cap;
        Vector3 to = new Vector3(b.X, y, b.Z) + cap;
        uint v0 = _assistMesh.AddVertex(from - side, Vector3.UnitY, Vector2.Zero);
        uint v1 = _assistMesh.AddVertex(from + side, Vector3.UnitY, Vector2.Zero);
        uint v2 = _assistMesh.AddVertex(to + side, Vector3.UnitY, Vector2.Zero);
        uint v3 = _assistMesh.AddVertex(to - side, Vector3.UnitY, Vector2.Zero);
        _assistMesh.AddTriangle(v0, v1, v2);
        _assistMesh.AddTriangle(v0, v2, v3);
    }

    /// <summary>
    /// For dashed lines, the dash phase is measured by run, the distance walked along the whole
    /// polyline, so dashes continue across corners. A caller can pass a start run to line up with
    /// an earlier piece. Example with run 0: phase 0 draws a 0.03 dash, then phase 0.03 skips a
    /// 0.03 gap, then the pattern repeats.
    /// </summary>
    private void Ribbon(IReadOnlyList<Vector3> pts, float width, float y, bool dashed, float run = 0f)
    {
        const float period = 0.06f;
        for (int i = 0; i + 1 < pts.Count; i++)
        {
            Vector3 a = pts[i];
            Vector3 b = pts[i + 1];
            float length = Vector2.Distance(new Vector2(a.X, a.Z), new Vector2(b.X, b.Z));
            if (!dashed)
            {
                RibbonSegment(a, b, width, y);
            }
            else
            {
                float t = 0f;
                while (t < length)
                {
                    float phase = (run + t) % period;
                    // Steps to the next dash or gap boundary, or to the segment end if that comes
                    // first.
                    float step = MathF.Min(length - t, (phase < DashLength ? DashLength : period) - phase);
                    if (phase < DashLength)
                        RibbonSegment(Vector3.Lerp(a, b, t / length), Vector3.Lerp(a, b, (t + step) / length), width, y);
                    // A minimum step keeps the loop moving when float rounding leaves step at
                    // zero.
                    t += MathF.Max(step, 1e-05f);
                }
            }
            run += length;
        }
    }

    private void RibbonRing(Vector3 c, float radius, float width, float y)
    {
        const int segments = 28;
        // 29 points for 28 segments. The last point repeats the first, which closes the circle.
        var ring = new Vector3[segments + 1];
        for (int i = 0; i <= segments; i++)
        {
            float angle = i * MathF.Tau / segments;
            ring[i] = c + new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle)) * radius;
        }
        Ribbon(ring, width, y, false);
    }

    /// <summary>
    /// Own tracks are solid and other balls' tracks are dashed. Each is drawn as an edge pass and
    /// then a fill pass. When ring is set, a circle of ball radius marks the last point, so pts
    /// must not be empty.
    /// </summary>
    private void DrawTrack(IReadOnlyList<Vector3> pts, bool own, bool ring)
    {
        float radius = (float)_session.Sim.BallSpec.Radius;
        float y = PathY(0f);

        BeginAssistMesh();
        Ribbon(pts, EdgeWidth, y, !own);
        if (ring)
            RibbonRing(pts[pts.Count - 1], radius, EdgeWidth, y);
        FlushAssistMesh(PathEdge);

        BeginAssistMesh();
        Ribbon(pts, PathWidth, y, !own);
        if (ring)
            RibbonRing(pts[pts.Count - 1], radius, PathWidth, y);
        FlushAssistMesh(own ? OwnPath : OtherPath);
    }

    /// <summary>
    /// Cuts the first length of the track into FadeSteps pieces with falling alpha, for example
    /// length 0.45 gives pieces of 0.05625. Passing step × piece as the run keeps the dashes lined
    /// up across pieces. The loop stops at the first piece with fewer than two points, which
    /// happens when the track is shorter than length.
    /// </summary>
    private void DrawFadingTrack(IReadOnlyList<Vector3> pts, bool own, float length)
    {
        float y = PathY(0f);
        float piece = length / FadeSteps;
        for (int step = 0; step < FadeSteps; step++)
        {
            List<Vector3> part = Slice(pts, step * piece, (step + 1) * piece);
            if (part.Count < 2)
                break;
            float fade = 1f - step / (float)FadeSteps;

            BeginAssistMesh();
            Ribbon(part, EdgeWidth, y, !own, step * piece);
            Vector4 edge = PathEdge;
            edge.W = PathEdge.W * fade;
            FlushAssistMesh(edge);

            BeginAssistMesh();
            Ribbon(part, PathWidth, y, !own, step * piece);
            Vector4 fill = own ? OwnPath : OtherPath;
            fill.W *= fade;
            FlushAssistMesh(fill);
        }
    }

    /// <summary>
    /// Returns the part of the polyline between horizontal distances from and to. For example,
    /// points (0,0,0) and (1,0,0) with from 0.25 and to 0.5 give (0.25,0,0) and (0.5,0,0). If from
    /// lies beyond the total length, the result is empty.
    /// </summary>
    private static List<Vector3> Slice(IReadOnlyList<Vector3> pts, float from, float to)
    {
        var result = new List<Vector3>();
        float walked = 0f;
        for (int i = 0; i + 1 < pts.Count && walked < to; i++)
        {
            Vector3 a = pts[i];
            Vector3 b = pts[i + 1];
            float length = Vector2.Distance(new Vector2(a.X, a.Z), new Vector2(b.X, b.Z));
            if (length > 0f && walked + length > from)
            {
                float start = Math.Clamp((from - walked) / length, 0f, 1f);
                float end = Math.Clamp((to - walked) / length, 0f, 1f);
                if (result.Count == 0)
                    result.Add(Vector3.Lerp(a, b, start));
                result.Add(Vector3.Lerp(a, b, end));
            }
            walked += length;
        }
        return result;
    }

    /// <summary>
    /// Only when AimContact reports a hit on a ball. The ghost is where the cue ball's centre sits
    /// at contact: the distance along the aim to the object ball, minus sqrt(reach² − offset²). The
    /// object ball then leaves along the normal from the ghost to its centre, and the cue ball
    /// along the aim with that normal part removed, so the two lines are perpendicular. With offset
    /// 0 the normal equals the aim and the tangent is zero, so only the object line is drawn.
    /// </summary>
    private void DrawDeflections()
    {
        if (AimContact() is not (int target, double offset, true))
            return;

        const float trackLength = 0.45f;
        Simulation sim = _session.Sim;
        Vec3 cue = sim.Balls[_session.ShooterBall].Position;
        var aim = new Vec3(Math.Cos(_aimYaw), 0d, Math.Sin(_aimYaw));
        double reach = sim.Balls[_session.ShooterBall].Radius + sim.Balls[target].Radius;
        Vec3 objectBall = sim.Balls[target].Position;
        Vec3 toObject = objectBall - cue;
        double along = toObject.X * aim.X + toObject.Z * aim.Z;
        // Max keeps the square root defined when the offset slightly exceeds the sum of the radii.
        Vec3 ghost = cue + aim * (along - Math.Sqrt(Math.Max(reach * reach - offset * offset, 0d)));
        Vec3 normal = objectBall - ghost;
        // Normalised in the horizontal plane, with 1e-9 guarding a zero length.
        normal = new Vec3(normal.X, 0d, normal.Z) / Math.Max(Math.Sqrt(normal.X * normal.X + normal.Z * normal.Z), 1e-09);
        Vec3 tangent = aim - normal * (aim.X * normal.X + aim.Z * normal.Z);
        double tangentLength = Math.Sqrt(tangent.X * tangent.X + tangent.Z * tangent.Z);

        Vector3 objectStart = objectBall.ToVector3();
        DrawFadingTrack(new[] { objectStart, objectStart + normal.ToVector3() * trackLength }, false, trackLength);
        // The tangent length is the sine of the cut angle. Near-full hits below 0.02 get no cue
        // line.
        if (tangentLength > 0.02)
        {
            Vector3 cueStart = ghost.ToVector3();
            // The cue line is shortened in proportion, for example a tangent length of 0.5 fades
            // over 0.225.
            DrawFadingTrack(new[] { cueStart, cueStart + (tangent / tangentLength).ToVector3() * trackLength }, true, trackLength * (float)tangentLength);
        }
    }

    private void DrawPaths(AssistPaths p)
    {
        foreach (var (ball, points) in p.Paths)
            DrawTrack(points, ball == _session.ShooterBall, true);
    }

    private bool ReplayActive => _replay != null;

    /// <summary>
    /// On resume, the computer's shot time and the stroke start move forward by the time spent
    /// paused, so the timers neither fire at once nor jump. For example, paused at 10 s and resumed
    /// at 13 s, a shot due at 11 s becomes due at 14 s.
    /// </summary>
    private void TogglePause()
    {
        double now = ImGui.GetTime();
        if (_paused)
        {
            _aiShootAt += now - _pausedAt;
            _strokeStart += now - _pausedAt;
        }
        else
        {
            _pausedAt = now;
        }
        _paused = !_paused;
    }

    private float CueCamPitch => Math.Clamp(_eyePitch, 0.05f, 1.2f);

    /// <summary>
    /// Base font size over the 13 px default, times the user scale and the resolution scale.
    /// </summary>
    private float S => BaseFontPx / DefaultFontPx * _uiScale * _resScale;

    /// <summary>
    /// Off Windows it uses half the framebuffer-to-window height ratio, so a 2× framebuffer gives 1
    /// and a 1× framebuffer gives 0.5. On Windows it uses the monitor height over 2160, so 1080
    /// gives 0.5, 1440 gives about 0.667 and 2160 or more gives 1. The result is clamped to 0.5..1,
    /// and any exception gives 1.
    /// </summary>
    private float MonitorResolutionScale()
    {
        try
        {
            if (!OperatingSystem.IsWindows())
            {
                Vector2D<int> framebuffer = _window.FramebufferSize;
                Vector2D<int> size = _window.Size;
                return size.Y > 0 ? Math.Clamp((float)framebuffer.Y / size.Y / 2f, 0.5f, 1f) : 1f;
            }
            Vector2D<int>? resolution = _window.Monitor?.VideoMode.Resolution;
            return resolution is { Y: > 0 } r ? Math.Clamp(r.Y / 2160f, 0.5f, 1f) : 1f;
        }
        catch
        {
            return 1f;
        }
    }

    /// <summary>
    /// Checks at most twice a second and ignores changes under 0.01. The style is scaled by the
    /// ratio of new to old, for example 0.5 to 1 scales by 2, so repeated changes do not compound.
    /// </summary>
    private void UpdateResolutionScale(double now)
    {
        if (now < _resCheckAt)
            return;
        _resCheckAt = now + 0.5;
        float scale = MonitorResolutionScale();
        if (MathF.Abs(scale - _resScale) < 0.01f)
            return;
        ImGui.GetStyle().ScaleAllSizes(scale / _resScale);
        _resScale = scale;
        ApplyUiScale();
    }

    private static string UiSettingsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solvafen", "ui.txt");

    private static string WindowSettingsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solvafen", "finestra.txt");

    /// <summary>
    /// Reads "x;y;w;h;maximized". It rejects sizes below 400×300, and any read or parse failure
    /// returns null.
    /// </summary>
    private static (Vector2D<int> Position, Vector2D<int> Size, bool Maximized)? LoadWindowSettings()
    {
        try
        {
            string[] parts = File.ReadAllText(WindowSettingsPath).Split(';');
            if (parts.Length >= 5
                && int.TryParse(parts[0], out int x) && int.TryParse(parts[1], out int y)
                && int.TryParse(parts[2], out int w) && int.TryParse(parts[3], out int h)
                && w >= 400 && h >= 300)
            {
                return (new Vector2D<int>(x, y), new Vector2D<int>(w, h), parts[4] == "1");
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Saves the window position, size and maximized flag before anything is disposed. Errors while
    /// saving are ignored so closing goes on. The Studio window is closed next, then the texture
    /// cache and the ImGui controller are disposed and their fields set to null.
    /// </summary>
    private void OnClosing()
    {
        try
        {
            bool maximized = _window.WindowState == WindowState.Maximized;
            Directory.CreateDirectory(Path.GetDirectoryName(WindowSettingsPath)!);
            File.WriteAllText(WindowSettingsPath,
                $"{_window.Position.X};{_window.Position.Y};{_window.Size.X};{_window.Size.Y};{(maximized ? 1 : 0)}");
        }
        catch
        {
        }
        if (StudioEnabled)
            CloseStudioWindow();
        _textures?.Dispose();
        _textures = null!;
        _imgui?.Dispose();
        _imgui = null!;
    }
}
