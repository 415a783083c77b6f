/*
 * Opens the window, runs each frame and tears the app down. OnLoad builds GL, input and the ImGui
 * layer, then shaders, textures, assets and audio, loads saved settings, starts a session and only
 * then builds meshes and hooks input handlers. OnUpdate handles network, play, simulation,
 * computer, live points, sounds and camera in that order. File watchers only raise a flag that
 * OnUpdate debounces before rebuilding meshes. OnRender draws either the replay copy or the live
 * table, sets lights and shadow occluders, then draws room, table, balls, pins, cue and the
 * interface, and Dispose frees what is not owned by the GL context.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using ImGuiNET;
using Silk.NET.Input;
using Silk.NET.OpenGL;
using Silk.NET.OpenGL.Extensions.ImGui;
using Solvafen.App.Audio;
using Solvafen.App.Rendering;
using Solvafen.Core.Games;
using Solvafen.Core.Geometry;
using Solvafen.Core.Lingue;
using Solvafen.Core.Mathematics;
using Solvafen.Core.Physics;
using Solvafen.Core.Specs;

namespace Solvafen.App;

/// <summary>GameApp – avvio della finestra, fotogramma (aggiornamento e disegno) e chiusura.</summary>
public sealed partial class GameApp
{
    /// <summary>
    /// Caps on the light arrays passed by ApplyLights and SetLightUniforms, and on the pin capsules
    /// SetOccluders builds.
    /// </summary>
    private const int MaxLights = 8, MaxCapsules = 16;

    /// <summary>Finestra pronta: GL, input, interfaccia, shader, modelli, audio, impostazioni e partita.</summary>
    private void OnLoad()
    {
        _gl = GL.GetApi(_window);
        _input = _window.CreateInput();
        _imgui = new ImGuiController(_gl, _window, _input, () =>
        {
            var io = ImGui.GetIO();
            Directory.CreateDirectory(Path.GetDirectoryName(LayoutPath)!);
            // ImGui keeps only this pointer, so the path is copied to unmanaged ANSI memory that
            // must outlive the context; Dispose frees it.
            _iniPath = Marshal.StringToHGlobalAnsi(LayoutPath);
            unsafe { io.NativePtr->IniFilename = (byte*)_iniPath; }
            // Il font dell'interfaccia si rasterizza grande (BaseFontPx) e si rimpicciolisce con la scala.
            if (UiFontPath != null)
                io.Fonts.AddFontFromFileTTF(UiFontPath, BaseFontPx, new ImFontConfigPtr(0), TextGlyphRanges);
        });
        _mainImGuiContext = ImGui.GetCurrentContext();
        var colors = ImGui.GetStyle().Colors;
        SetStyleColor(ImGuiCol.WindowBg, PanelBg with { W = 0.94f }, colors);
        SetStyleColor(ImGuiCol.Text, Ivory, colors);
        SetStyleColor(ImGuiCol.CheckMark, Brass, colors);
        SetStyleColor(ImGuiCol.SliderGrab, Brass, colors);
        // Widget sizes grow by the same ratio as the font, which is rasterized at BaseFontPx
        // instead of the default size.
        ImGui.GetStyle().ScaleAllSizes(BaseFontPx / DefaultFontPx);

        _shader = new ShaderProgram(_gl, Shaders.Vertex, Shaders.Fragment);
        _textures = new TextureCache(_gl);
        _assets = new AssetCatalog(AssetCatalog.LocateDefault());
        _audio = new AudioEngine();
        // LoadAudioSettings writes into _audio, so it must come after the engine is created.
        LoadAudioSettings();
        SetWindowIcon();
        LoadUiScale();
        ApplyUiScale();
        LoadMarks();
        LoadLevels();
        LoadOnlineSettings();
        LoadSceneSettings();
        LoadSetupMemory();
        InitLicense();

        // La partita salvata con F5 riparte; altrimenti il gioco scelto l'ultima volta.
        StartSession(_rememberedModule >= 0 ? _rememberedModule : 0);
        TryResume();
        BuildMeshes();
        WatchAssets();

        foreach (var keyboard in _input.Keyboards)
            keyboard.KeyDown += OnKeyDown;
        foreach (var mouse in _input.Mice)
        {
            mouse.MouseDown += OnMouseDown;
            mouse.MouseUp += OnMouseButtonUp;
            mouse.MouseMove += OnMouseMove;
            mouse.Scroll += OnMouseScroll;
        }
        GuardImGuiKeys();
    }

    /// <summary>La cartella dei modelli sorvegliata: un file aggiunto o cambiato ricostruisce la scena.</summary>
    private void WatchAssets()
    {
        try
        {
            // FileSystemWatcher throws on a missing folder, so the folder is created first; any
            // failure is only logged and the game runs without reloading.
            Directory.CreateDirectory(_assets.Directory);
            _watcher = new FileSystemWatcher(_assets.Directory) { IncludeSubdirectories = true };
            // Watcher events arrive on pool threads, so handlers only set a flag that OnUpdate
            // reads on the game thread.
            _watcher.Changed += (_, _) => _assetsDirty = true;
            _watcher.Created += (_, _) => _assetsDirty = true;
            _watcher.Deleted += (_, _) => _assetsDirty = true;
            _watcher.Renamed += (_, _) => _assetsDirty = true;
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Cartella dei modelli non sorvegliata: " + ex.Message);
        }
    }

    /// <summary>Le cartelle del modulo fuori da quella dei modelli (accanto al suo dll) hanno sorveglianti propri.</summary>
    private void WatchModuleAssets()
    {
        // Watchers of the previous module are disposed before the current module's folders are
        // watched.
        foreach (var w in _moduleWatchers) w.Dispose();
        _moduleWatchers.Clear();
        string root = Path.GetFullPath(_assets.Directory);
        // Folders under the main assets root are skipped because the main watcher already includes
        // subdirectories.
        foreach (string dir in _assets.DirectoriesFor(_assets.Module).Where(d => !d.StartsWith(root)))
        {
            var w = new FileSystemWatcher(dir) { IncludeSubdirectories = true };
            w.Changed += (_, _) => _assetsDirty = true;
            w.Created += (_, _) => _assetsDirty = true;
            w.Deleted += (_, _) => _assetsDirty = true;
            w.Renamed += (_, _) => _assetsDirty = true;
            w.EnableRaisingEvents = true;
            _moduleWatchers.Add(w);
        }
    }

    /// <summary>Avanza la partita in tempo reale, il computer, la camera e i punti dal vivo.</summary>
    private void OnUpdate(double dt)
    {
        // ImGui is updated first so that ImGui.GetTime is current for everything below.
        _imgui.Update((float)dt);
        double now = ImGui.GetTime();
        ProcessNet();
        UpdatePlay(dt);
        UpdateStudio(dt);
        // Pause or replay freeze the live session; otherwise it advances by scaled time, e.g. dt
        // 0.016 with _timeScale 0.5 advances 0.008 s.
        if (!_paused && !ReplayActive)
            _session.Update(dt * _timeScale);
        if (!_paused && !LicenseLocked)
            UpdateComputer(now);
        TrackInnings();
        UpdateLivePoints(now);
        // Sounds run after the session update so events produced this frame play in the same
        // frame.
        UpdateSounds();
        UpdateResolutionScale(now);
        UpdateCamera(dt);

        // I salvataggi arrivano a più riprese: si ricostruisce mezzo secondo dopo l'ultimo cambio.
        if (_assetsDirty)
        {
            // Each change restarts the wait: changes at 10.0 s and 10.3 s give one rebuild after
            // 10.8 s.
            _assetsDirty = false;
            _assetsPending = true;
            _assetsChangedAt = now;
        }
        if (_assetsPending && now - _assetsChangedAt > 0.5)
        {
            _assetsPending = false;
            BuildMeshes();
        }
    }

    /// <summary>I punti di ogni evento del tiro in corso, nel punto del tavolo dove succedono.</summary>
    private void UpdateLivePoints(double now)
    {
        if (_session.Phase != GamePhase.Rolling)
        {
            // Leaving Rolling clears the flag, so the next roll starts a fresh count.
            _liveActive = false;
            return;
        }
        if (!_liveActive)
        {
            // The shooter is captured once per roll, so points keep going to the right player even
            // if CurrentPlayer changes before the table stops.
            _liveActive = true;
            _liveIndex = 0;
            _liveShooter = _session.CurrentPlayer;
            Array.Clear(_live);
        }
        // _liveIndex carries over between frames, so each event is scored once.
        for (; _liveIndex < _session.Sim.Events.Count; _liveIndex++)
        {
            if (_session.LivePoints(_liveIndex) is not { } p)
                continue;
            // Points not for the shooter go to the other of the two players: shooter 1 gives
            // player 0.
            int player = p.ToShooter ? _liveShooter : 1 - _liveShooter;
            _live[player] += p.Points;
            _livePop[player] = now;
            // The last flag marks points given to the opponent; DrawCaptions draws those in red.
            _livePopups.Add((p.Where.ToVector3(), p.Label, !p.ToShooter, now));
        }
    }

    /// <summary>Camera sulla stecca: dietro la bilia di turno, lungo la mira, con l'occhiata di Alt sopra.</summary>
    private void UpdateCamera(double dt)
    {
        if (!CueCamActive)
        {
            // Clearing the base makes the next switch to the cue view capture it again from the
            // current camera.
            _baseValid = false;
            // Segui chi tira: a bilie ferme la camera orbitale punta la bilia di turno.
            if (_followShooter && !ReplayActive && _session.Phase is GamePhase.PlacingBall or GamePhase.Aiming)
                _camera.Target = Vector3.Lerp(_camera.Target, _session.Sim.Balls[_session.ShooterBall].Position.ToVector3(), 1f - MathF.Exp(-4f * (float)dt));
            return;
        }
        if (!_baseValid)
        {
            (_baseTarget, _baseYaw, _basePitch) = (_camera.Target, _camera.Yaw - _lookYaw, _camera.Pitch - _lookPitch);
            _baseValid = true;
        }
        Vector3 ball = _session.Sim.Balls[_session.ShooterBall].Position.ToVector3();
        var aim = new Vector3(MathF.Cos(_aimYaw), 0f, MathF.Sin(_aimYaw));
        // At 60 fps k = 1 - exp(-1/6) ≈ 0.154 of the gap closed per frame.
        float k = 1f - MathF.Exp(-10f * (float)dt);
        _baseTarget = Vector3.Lerp(_baseTarget, ball + aim * CueCamLookAhead, k);
        // Adding π puts the camera behind the ball, looking along the aim.
        _baseYaw = LerpAngle(_baseYaw, _aimYaw + MathF.PI, k);
        _basePitch += (CueCamPitch - _basePitch) * k;
        _camera.Target = _baseTarget;
        _camera.Yaw = _baseYaw + _lookYaw;
        // Pitch stays between 0.03 and 1.55 rad, just under straight down at about 1.571.
        _camera.Pitch = Math.Clamp(_basePitch + _lookPitch, 0.03f, 1.55f);
    }

    /// <summary>Disegna la scena con gli shader e poi l'interfaccia.</summary>
    private void OnRender(double dt)
    {
        var size = _window.FramebufferSize;
        _gl.ClearColor(0.02f, 0.025f, 0.035f, 1f);
        _gl.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
        _gl.Enable(EnableCap.DepthTest);
        _gl.Enable(EnableCap.Blend);
        _gl.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
        // The perf window can switch MSAA off to measure its cost.
        if (_perfNoMsaa) _gl.Disable(EnableCap.Multisample); else _gl.Enable(EnableCap.Multisample);

        // Nel replay si disegna la sua copia del tavolo.
        Simulation sim = _replay?.View ?? _session.Sim;
        // A zero height, as in a minimized window, would divide by zero, so the aspect falls back
        // to 1.
        _viewProj = _camera.View * _camera.Projection(size.Y > 0 ? (float)size.X / size.Y : 1f);
        _shader.Use();
        _shader.Set("uViewProj", _viewProj);
        _shader.Set("uCamera", _camera.Position);
        _shader.Set("uDebugOff", _perfOff);
        SetLightUniforms();
        // Occluders come from the drawn sim, so replay shadows match the replayed balls.
        SetOccluders(sim);
        var (boxMin, boxMax) = TableShadowBox();
        _shader.Set("uTableMin", boxMin);
        _shader.Set("uTableMax", boxMax);
        // The three texture samplers read units 0, 1 and 2.
        _shader.Set("uBaseTex", 0);
        _shader.Set("uNormalTex", 1);
        _shader.Set("uRoughTex", 2);
        _shader.Set("uClothColor", _clothColor);
        SetClothLook(sim);

        UpdateScoreboards();   // i tabelloni della sala, se è cambiato quel che mostrano
        // Sala e pavimento ricevono l'ombra del mobile; sono modelli alla quota del pavimento base.
        var roomShift = Matrix4x4.CreateTranslation(0f, _roomShift, 0f);
        // Only room and floor receive the table shadow; the flag is reset before lamps and table
        // are drawn.
        _shader.Set("uReceiveTable", 1);
        if (_room != null && !_perfNoRoom) Draw(_room, roomShift);
        // An asset floor sits at the base floor height like the room and follows roomShift; the
        // built-in floor does not.
        if (_drawFloor) Draw(_floor, _floorIsAsset ? roomShift : Matrix4x4.Identity);
        _shader.Set("uReceiveTable", 0);
        if (_lamp != null)
            foreach (var p in LampPos) Draw(_lamp, Matrix4x4.CreateTranslation(p));
        foreach (var m in _tableMeshes) Draw(m, Matrix4x4.Identity);
        if (_pockets != null) Draw(_pockets, Matrix4x4.Identity);

        // Bounded by both arrays, so a sim with more balls than built models never indexes past
        // _balls.
        for (int i = 0; i < sim.Balls.Length && i < _balls.Length; i++)
        {
            var b = sim.Balls[i];
            if (!b.OnTable) continue;
            SetBallMarks(i);
            // Rotation is applied before translation, so the ball spins about its own centre.
            Draw(_balls[i], Matrix4x4.CreateFromQuaternion(b.Orientation.ToQuaternion())
                * Matrix4x4.CreateTranslation(BallDrawPos(sim, b)), 2, i);
        }
        for (int i = 0; i < sim.Pins.Length; i++)
        {
            if (!sim.Pins[i].OnTable) continue;
            // Centrale pins use the red model, all other kinds the white one.
            var model = sim.Castello[i].Kind == PinKind.Centrale ? _pinRed : _pinWhite;
            // The last argument counts balls first, then pins, the same order SetOccluders fills
            // the shadow arrays.
            Draw(model, Matrix4x4.CreateFromQuaternion(sim.Pins[i].Orientation.ToQuaternion())
                * Matrix4x4.CreateTranslation(sim.PinBase(i).ToVector3()), 0, sim.Balls.Length + i);
        }

        // Aiming needs no replay, a closed setup and a phase of PlacingBall or Aiming.
        bool aiming = !ReplayActive && !_setupOpen && _session.Phase is GamePhase.PlacingBall or GamePhase.Aiming;
        // A lag session draws its own cues; otherwise the stick shows while _cueGap is
        // non-negative or during a human Aiming turn, never in replay or for throws by hand.
        if (_session is LagSession lag)
            DrawLagCues(lag);
        else if (!ReplayActive && !_session.ThrowsByHand && (_cueGap >= 0 || (aiming && _session.Phase == GamePhase.Aiming && !IsComputerTurn)))
            DrawCue();
        if (aiming && _session is not LagSession)
            DrawAssist();

        double now = ImGui.GetTime();
        if (aiming)
            DrawShooterMarker(sim);
        DrawPlayPanels();
        if (_setupOpen) DrawSetup();
        if (_menuOpen) DrawMenu();
        CountFrame(dt);
        if (_perfOpen) DrawPerf();
        if (_paused) DrawPause();
        DrawCaptions(now);
        DrawLicense();
        if (_studioOpen) DrawStudioScene();   // prima dell'interfaccia: il video non la vede
        _imgui.Render();
    }

    /// <summary>Luci, cono delle lampade del tavolo e ambiente: gli uniform che ApplyLights prepara.</summary>
    private void SetLightUniforms()
    {
        // Each span is cut to count, so at most MaxLights lights reach the shader.
        int count = Math.Min(LightPos.Length, MaxLights);
        _shader.Set("uLightCount", count);
        _shader.Set("uLightPos", LightPos.AsSpan(0, count));
        _shader.Set("uLightColor", LightCol.AsSpan(0, count));
        _shader.Set("uLightCone", LightCone.AsSpan(0, count));
        _shader.Set("uLightConeInner", LightConeInner.AsSpan(0, count));
        _shader.Set("uLightSize", LightSize.AsSpan(0, count));
        _shader.Set("uAmbient", new Vector3(0.06f, 0.06f, 0.065f));
        // The radius of the first area light, or 0.1 when there is none.
        _shader.Set("uLightRadius", _assets.Lights?.Lights.FirstOrDefault(IsAreaLight)?.Radius ?? 0.1f);
        _shader.Set("uSpotDir", -Vector3.UnitY);
        // Angles become cosines for the shader: 30° gives 0.866.
        _shader.Set("uSpotCosInner", MathF.Cos(_spotInnerDeg * MathF.PI / 180f));
        _shader.Set("uSpotCosOuter", MathF.Cos(_spotOuterDeg * MathF.PI / 180f));
    }

    /// <summary>Ombre: ogni bilia è un occlusore sferico (indice = numero della bilia), poi i birilli;
    /// i birilli sono anche capsule per l'ombra di contatto.</summary>
    private void SetOccluders(Simulation sim)
    {
        // Balls take the first slots; one off the table is parked at y = -100 with radius 0 so
        // slot numbers stay equal to ball numbers.
        var occluders = new Vector4[MaxOccluders];
        int n = 0;
        foreach (var b in sim.Balls.Take(MaxOccluders))
            occluders[n++] = b.OnTable ? new Vector4(BallDrawPos(sim, b), (float)b.Radius) : new Vector4(0f, -100f, 0f, 0f);
        var capA = new Vector4[MaxCapsules];
        var capB = new Vector4[MaxCapsules];
        int capsules = 0;
        float radius = (float)sim.PinGeometry.Spec.BellyDiameter / 2f, height = (float)sim.PinGeometry.Spec.Height;
        Vector2 center = Vector2.Zero;
        // The loop stops when either the occluder or the capsule array is full.
        for (int i = 0; i < sim.Pins.Length && n < MaxOccluders && capsules < MaxCapsules; i++)
        {
            var pin = sim.Pins[i];
            occluders[n++] = pin.OnTable ? new Vector4(pin.Position.ToVector3(), radius) : new Vector4(0f, -100f, 0f, 0f);
            Vector3 foot = sim.PinBase(i).ToVector3();
            Vector3 top = foot + sim.PinAxis(i).ToVector3() * height;
            capA[capsules] = new Vector4(foot, pin.OnTable ? radius : 0f);
            // An off-table pin gets a zero-length, zero-radius capsule at its foot.
            capB[capsules++] = new Vector4(pin.OnTable ? top : foot, 0f);
            // Each foot adds 1/Pins.Length, so the sum is the mean position when every pin fits.
            center += new Vector2(foot.X, foot.Z) / sim.Pins.Length;
        }
        float reach = 0f;
        for (int i = 0; i < capsules; i++)
            reach = MathF.Max(reach, Vector2.Distance(center, new Vector2(capA[i].X, capA[i].Z)));
        _shader.Set("uOccluderCount", n);
        // At least one element is passed even when the count is zero.
        _shader.Set("uOccluders", occluders.AsSpan(0, Math.Max(n, 1)));
        _shader.Set("uCapsuleCount", capsules);
        _shader.Set("uCapA", capA.AsSpan(0, Math.Max(capsules, 1)));
        _shader.Set("uCapB", capB.AsSpan(0, Math.Max(capsules, 1)));
        _shader.Set("uCapsuleSelfBase", sim.Balls.Length);
        // A negative third component tells the shader there is no pin area.
        _shader.Set("uPinArea", capsules > 0 ? new Vector3(center, reach + 0.05f) : new Vector3(0f, 0f, -1f));
    }

    /// <summary>Il messaggio del momento, lo stato del computer e i punti dal vivo sopra il tavolo.</summary>
    private void DrawCaptions(double now)
    {
        var dl = ImGui.GetForegroundDrawList();
        // The caption row starts at 40 px, scaled by S relative to 2.15.
        float top = 40f * S / 2.15f;
        void Caption(string text, float y, Vector4 color)
        {
            Vector2 size = ImGui.CalcTextSize(text);
            var at = new Vector2((ImGui.GetIO().DisplaySize.X - size.X) / 2f, y);
            // The backdrop is padded 12 by 6 px and its alpha follows the text's, so both fade
            // together.
            dl.AddRectFilled(at - new Vector2(12f, 6f), at + size + new Vector2(12f, 6f),
                ImGui.GetColorU32(new Vector4(0f, 0f, 0f, 0.55f * color.W)), 6f);
            dl.AddText(at, ImGui.GetColorU32(color), text);
        }

        // Il messaggio resta 3 secondi e sfuma nell'ultimo.
        double age = now - _toastTime;
        if (_toast.Length > 0 && age < 3)
            Caption(_toast, top, Ivory with { W = (float)Math.Clamp(3 - age, 0, 1) });
        if (ComputerStatus(now) is { } status)
            Caption(status, top + ImGui.GetTextLineHeightWithSpacing() * 1.6f, Brass);

        // Ogni punto sale e sfuma in un secondo e mezzo.
        _livePopups.RemoveAll(p => now - p.t0 > 1.5);
        float fontSize = ImGui.GetFontSize() * 1.6f;
        foreach (var (pos, text, bust, t0) in _livePopups)
        {
            float t = (float)(now - t0);
            // Each popup rises 0.05 world units per second and is projected with the
            // view-projection set in OnRender.
            var clip = Vector4.Transform(new Vector4(pos + new Vector3(0f, 0.05f * t, 0f), 1f), _viewProj);
            // A W near zero or negative means the point is behind the camera, so it is skipped.
            if (clip.W <= 0.01f) continue;
            Vector4 color = bust ? new Vector4(0.95f, 0.35f, 0.3f, 1f) : Brass;
            color.W = 1f - t / 1.5f;
            // The text is measured at the default size and scaled by the same 1.6 as fontSize, so
            // it is centred correctly.
            Vector2 textSize = ImGui.CalcTextSize(text) * 1.6f;
            dl.AddText(ImGui.GetFont(), fontSize, ClipToScreen(clip) - textSize / 2f, ImGui.GetColorU32(color), text);
        }
    }

    /// <summary>Da coordinate di clip a pixel dell'interfaccia (origine in alto a sinistra).</summary>
    private static Vector2 ClipToScreen(Vector4 clip)
    {
        Vector2 display = ImGui.GetIO().DisplaySize;
        // Clip space is divided by W and Y is flipped: x/w = 0, y/w = 0 lands in the middle of the
        // display.
        return new Vector2((clip.X / clip.W * 0.5f + 0.5f) * display.X, (0.5f - clip.Y / clip.W * 0.5f) * display.Y);
    }

    /// <summary>Il centro della vista, dove si aprono le finestre che chiedono attenzione.</summary>
    private static Vector2 ViewCenter => ImGui.GetIO().DisplaySize / 2f;

    /// <summary>Un modello dagli asset (se caricato col nome dato) oppure quello incorporato.</summary>
    private GpuModel New(string? name, Func<Mesh> builtIn) =>
        _useAssets && name != null && _assets.Loaded.TryGetValue(name, out var asset)
            ? new GpuModel(_gl, asset.Parts)
            : new GpuModel(_gl, builtIn());

    /// <summary>
    /// The built-in floor is shaped from the current session's table.
    /// </summary>
    private Mesh FloorMesh() => Models.Floor(_session.Sim.Table);

    /// <summary>Luce propria dei diffusori e delle opaline delle lampade, regolata da _glow.</summary>
    private Vector3 Emission(string material) =>
        material.Contains("diffusore", StringComparison.OrdinalIgnoreCase) || material.Contains("opalin", StringComparison.OrdinalIgnoreCase)
            ? new Vector3(1.2f, 1.1f, 0.95f) * _glow
            : Vector3.Zero;

    /// <summary>Luci da luci.json (sala o modulo); senza, le quattro lampade del tavolo.</summary>
    private void ApplyLights()
    {
        // With the assets switched off, the built-in lights are used even if luci.json exists.
        var setup = _useAssets ? _assets.Lights : null;
        if (setup is not { Lights.Count: > 0 })
        {
            // The three position arrays share the default array; LampPos may be replaced just
            // below.
            LightPos = LampPos = TableLights = DefaultLights;
            LightCol = DefaultLights.Select(_ => new Vector3(0.62f, 0.58f, 0.52f)).ToArray();
            LightCone = DefaultLights.Select(_ => new Vector4(0f, -1f, 0f, -3f)).ToArray();
            LightConeInner = DefaultLights.Select(_ => 0f).ToArray();
            LightSize = DefaultLights.Select(_ => Vector4.Zero).ToArray();
            // A setup with lamps but no lights still places the lamp models.
            if (setup != null && setup.Lamps.Count > 0) LampPos = setup.Lamps.ToArray();
            return;
        }
        var lights = setup.Lights.Take(MaxLights).ToArray();
        // Il colore dalla temperatura (2700 K caldo, 6500 K bianco), l'intensità dai lumen.
        static Vector3 Tint(float kelvin)
        {
            // 2700 K gives (1, 0.8, 0.6), 6500 K or more gives white, 4600 K gives t = 0.5 and (1,
            // 0.9, 0.8).
            float t = Math.Clamp((kelvin - 2700f) / 3800f, 0f, 1f);
            return new Vector3(1f, 0.80f + 0.20f * t, 0.60f + 0.40f * t);
        }
        LightPos = lights.Select(l => l.Position).ToArray();
        // Intensity is lumen/1000: a 1000-lumen light has factor 1.
        LightCol = lights.Select(l => Tint(l.Kelvin) * (l.Lumen / 1000f)).ToArray();
        // W codes the type: panel -4, disc -3, point -2; any other type carries the cone cosine,
        // which is never below -1, so the codes cannot clash. Defaults use -3 as discs.
        LightCone = lights.Select(l => new Vector4(l.Direction, l.Type switch
        {
            "pannello" => -4f,
            "disco" => -3f,
            "punto" => -2f,
            _ => MathF.Cos(l.AngleDeg * MathF.PI / 180f),
        })).ToArray();
        // The inner cone is 70% of the angle: 40° gives 28°.
        LightConeInner = lights.Select(l => MathF.Cos(l.AngleDeg * 0.7f * MathF.PI / 180f)).ToArray();
        LightSize = lights.Select(l => new Vector4(l.Size, l.Grid.X, l.Grid.Y)).ToArray();
        // Only disc lights count as table lights.
        TableLights = lights.Where(l => l.Type == "disco").Select(l => l.Position).ToArray();
        LampPos = setup.Lamps.ToArray();
    }

    /// <summary>Quel che non vive nel contesto GL (già chiuso con la finestra).</summary>
    public void Dispose()
    {
        // GL objects are not released here because the context closed with the window.
        CancelAi();
        _watcher?.Dispose();
        foreach (var w in _moduleWatchers) w.Dispose();
        _net?.Dispose();
        _audio?.Dispose();
        _input?.Dispose();
        _window.Dispose();
        // The pointer is zeroed after freeing, so a second Dispose does not free it again.
        if (_iniPath != 0) Marshal.FreeHGlobal(_iniPath);
        _iniPath = 0;
    }
}
