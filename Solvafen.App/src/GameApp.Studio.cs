using System.Numerics;
using ImGuiNET;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.OpenGL.Extensions.ImGui;
using Silk.NET.Windowing;
using Solvafen.App.Studio;
using Solvafen.Core.Games;
using Solvafen.Core.Lingue;
using Solvafen.Core.Physics;

namespace Solvafen.App;

/// <summary>GameApp – lo studio video: l'ultimo tiro rivisto in una finestra propria, con le chiavi della
/// camera, i segni IN/OUT, l'anteprima e l'esportazione in un video con il suo suono (ffmpeg).</summary>
public sealed partial class GameApp
{
    /// <summary>Lo studio c'è dove c'è ffmpeg (nel PATH o accanto al programma): senza, Ctrl+R resta il replay.</summary>
    private static bool StudioEnabled { get; } = ClipRecorder.FindFfmpeg() != null;

    /// <summary>Inizio della linea del tempo: prima dello zero l'avvicinamento della stecca, se il tiro ne ha una.</summary>
    private double StudioStart => _clipCue is { ByHand: false } c ? -(CueAim + CueBack + CuePause + CueStroke(c.Shot).Push) : 0;

    private double MarkIn => _markIn ?? StudioStart;
    private double MarkOut => _markOut ?? _clipReplay?.Duration ?? 0;

    /// <summary>Ctrl+R: apre lo studio sull'ultimo tiro, o lo chiude; durante il tiro lo prenota (o disdice).</summary>
    private void StudioKey()
    {
        if (_studioOpen)
        {
            CloseStudio();
            return;
        }
        if (_recording != null || _session.Phase == GamePhase.Rolling)
        {
            _studioBooked = !_studioBooked;
            Toast(_studioBooked ? L.T("Studio prenotato: si apre a bilie ferme") : L.T("Studio disdetto"));
            return;
        }
        if (_setupOpen || _lastShot is not { IsEmpty: false } shot || _lastShotCue is not { } cue)
        {
            Toast(L.T("Nessun tiro da rivedere"));
            return;
        }
        // Un altro tiro: chiavi e segni ripartono da capo; lo stesso tiro li ritrova.
        if (shot != _clipReplay)
        {
            _clip.Cams.Clear();
            _markIn = _markOut = null;
        }
        _clipReplay = shot;
        shot.Seek(0);
        _cueBallStart = shot.View.Balls[cue.Ball].Position.ToVector3();
        // La stecca con l'alzata che il tiro ha avuto davvero (Strike la alza sopra le bilie vicine).
        _clipCue = cue with
        {
            Shot = cue.Shot with
            {
                Elevation = CueClearance.MinElevation(shot.View, cue.Ball, cue.Shot.Yaw, cue.Shot.TipSide, cue.Shot.TipHeight, cue.Shot.Elevation),
            },
        };
        CloseReplay();
        StartReplay();
        _replayPlaying = false;
        _cameraFovBeforeStudio = _camera.Fov;
        _studioOpen = true;
        _studioPlaying = false;
        _studioCloseRequested = false;
        _studioStatus = "";
        _studioT = MarkIn;
        CameraFromKeys();
        OpenStudioWindow();
    }

    /// <summary>La finestra dello studio: GL, input e contesto ImGui propri, col font e lo stile della principale.</summary>
    private void OpenStudioWindow()
    {
        CloseStudioWindow();
        float fontScale = ImGui.GetIO().FontGlobalScale;
        ImGuiStyle style;
        unsafe { style = *ImGui.GetStyle().NativePtr; }
        var size = new Vector2D<int>((int)(1100f * S / 2.15f) + 20, (int)(300f * S / 2.15f));
        _studioWindow = Window.Create(WindowOptions.Default with
        {
            Size = size,
            Position = _window.Position + new Vector2D<int>(Math.Max(0, (_window.Size.X - size.X) / 2), Math.Max(0, _window.Size.Y - size.Y - 10)),
            Title = L.T("Studio video"),
            VSync = false,
        });
        _studioWindow.Initialize();
        _studioGl = GL.GetApi(_studioWindow);
        _studioInput = _studioWindow.CreateInput();
        _studioImgui = new ImGuiController(_studioGl, _studioWindow, _studioInput, () =>
        {
            var io = ImGui.GetIO();
            unsafe { io.NativePtr->IniFilename = null; }   // la disposizione dello studio non si salva
            if (UiFontPath != null)
                io.Fonts.AddFontFromFileTTF(UiFontPath, BaseFontPx, new ImFontConfigPtr(0), TextGlyphRanges);
        });
        _studioImGuiContext = _studioImgui.Context;
        ImGui.GetIO().FontGlobalScale = fontScale;
        unsafe { *ImGui.GetStyle().NativePtr = style; }
        GuardImGuiKeys(_studioImgui, _studioImGuiContext);
        _studioWindow.Render += dt =>
        {
            _studioGl!.ClearColor(PanelBg.X, PanelBg.Y, PanelBg.Z, 1f);
            _studioGl.Clear(ClearBufferMask.ColorBufferBit);
            _studioImgui!.Update((float)dt);
            if (ImGui.GetIO().KeyCtrl && ImGui.IsKeyPressed(ImGuiKey.R, false))
                _studioCloseRequested = true;
            DrawStudio();
            FitStudioWindow();
            _studioImgui?.Render();
        };
        _studioNeedW = 0f;
        _studioFitFrames = 3;
        _window.MakeCurrent();
        ImGui.SetCurrentContext(_mainImGuiContext);
    }

    /// <summary>Nei primi fotogrammi la finestra prende la misura del pannello: larga quanto la riga di
    /// pulsanti più larga, alta quanto il contenuto.</summary>
    private void FitStudioWindow()
    {
        if (_studioFitFrames <= 0 || !_studioOpen || _studioWindow == null || _studioImgui == null || _studioNeedW <= 0f)
            return;
        _studioFitFrames--;
        ImGui.Begin("Studio video###studio");   // si riapre la stessa finestra ImGui: il cursore è in fondo al pannello
        var need = new Vector2(MathF.Ceiling(_studioNeedW), MathF.Ceiling(ImGui.GetCursorPosY() + ImGui.GetStyle().WindowPadding.Y));
        ImGui.SetWindowPos(Vector2.Zero);
        ImGui.SetWindowSize(need);
        ImGui.End();
        var size = new Vector2D<int>((int)need.X, (int)need.Y);
        _studioWindow.Size = size;
        SetControllerSize(_studioImgui, size);
    }

    /// <summary>Chiude lo studio (e un'esportazione in corso) e torna alla camera di prima; la finestra
    /// si chiude al fotogramma dopo, fuori dal proprio disegno.</summary>
    private void CloseStudio()
    {
        if (_rec != null)
            StopExport(L.T("Esportazione annullata"));
        _studioCloseRequested = false;
        if (!_studioOpen)
            return;
        _studioOpen = false;
        _studioPlaying = false;
        _camera.Fov = _cameraFovBeforeStudio;
        if (_replay == _clipReplay)
            CloseReplay();
    }

    /// <summary>Ogni fotogramma, dopo UpdatePlay: lo studio prenotato si apre a bilie ferme; poi la finestra
    /// dello studio, l'istante dell'anteprima o del fotogramma da esportare, il tavolo e la camera su quell'istante.</summary>
    private void UpdateStudio(double dt)
    {
        if (_studioBooked && _recording == null && _session.Phase != GamePhase.Rolling)
        {
            _studioBooked = false;
            StudioKey();
        }
        if (_studioOpen && _studioWindow != null)
        {
            _studioWindow.DoEvents();
            _studioWindow.DoUpdate();
            _studioWindow.DoRender();
            ImGui.SetCurrentContext(_mainImGuiContext);
        }
        if (_studioCloseRequested || _studioWindow is { IsClosing: true } || (_studioOpen && _replay != _clipReplay))
            CloseStudio();
        if (!_studioOpen)
        {
            CloseStudioWindow();
            return;
        }

        if (_rec != null && _recFrames != null)
            _studioT = _recFrames[_recIndex];
        else if (_studioPlaying)
        {
            double from = _studioT;
            _studioT = Math.Min(_studioT + dt * _studioSpeed, MarkOut);
            ReplaySounds(from, _studioT);
            if (_studioT >= MarkOut)
                _studioPlaying = false;
        }
        _replayT = Math.Max(_studioT, 0);
        _clipReplay!.Seek(_studioT);
        if (_studioPlaying || _rec != null)
            CameraFromKeys();
    }

    /// <summary>I tasti dello studio anche dalla finestra del tavolo; vero se il tasto è suo.</summary>
    private bool StudioKeyDown(Key key, bool shift)
    {
        if (_rec != null)
            return true;    // in esportazione il tavolo non si tocca
        switch (key)
        {
            case Key.K: AddCamKey(); break;
            case Key.I: _markIn = Math.Min(_studioT, MarkOut); break;
            case Key.O: _markOut = Math.Max(_studioT, MarkIn); break;
            case Key.Space: TogglePreview(); break;
            case Key.Left: StepFrames(shift ? -10 : -1); break;
            case Key.Right: StepFrames(shift ? 10 : 1); break;
            case Key.Delete: RemoveNearestKey(); break;
            case Key.PageUp: JumpKey(-1); break;
            case Key.PageDown: JumpKey(1); break;
            default: return false;
        }
        return true;
    }

    /// <summary>Una chiave con la camera di adesso all'istante del playhead.</summary>
    private void AddCamKey() =>
        _clip.AddCam(new CamKey(_studioT, _camera.Target, _camera.Yaw, _camera.Pitch, _camera.Distance, _camera.Fov));

    private void RemoveNearestKey()
    {
        var cams = _clip.Cams;
        if (cams.Count == 0)
            return;
        int nearest = 0;
        for (int i = 1; i < cams.Count; i++)
            if (Math.Abs(cams[i].T - _studioT) < Math.Abs(cams[nearest].T - _studioT))
                nearest = i;
        cams.RemoveAt(nearest);
    }

    /// <summary>Il playhead sulla chiave prima (-1) o dopo (+1), con la sua camera.</summary>
    private void JumpKey(int direction)
    {
        var cams = _clip.Cams;
        int i = direction < 0 ? cams.FindLastIndex(c => c.T < _studioT - 1e-4) : cams.FindIndex(c => c.T > _studioT + 1e-4);
        if (i < 0)
            return;
        _studioPlaying = false;
        _studioT = cams[i].T;
        ApplyCam(cams[i]);
    }

    /// <summary>Avanti o indietro di fotogrammi del video: ognuno vale velocità / StudioFps secondi del tiro.</summary>
    private void StepFrames(int frames)
    {
        _studioPlaying = false;
        _studioT = Math.Clamp(_studioT + frames * Math.Max(_studioSpeed, 0.005) / StudioFps, StudioStart, _clipReplay?.Duration ?? 0);
        CameraFromKeys();
    }

    /// <summary>Anteprima fra IN e OUT: ferma o riprende; fuori dai segni riparte dall'IN.</summary>
    private void TogglePreview()
    {
        if (!_studioPlaying && (_studioT >= MarkOut || _studioT < MarkIn))
            _studioT = MarkIn;
        _studioPlaying = !_studioPlaying;
    }

    private void CameraFromKeys()
    {
        if (_clip.CameraAt(_studioT) is { } key)
            ApplyCam(key);
    }

    private void ApplyCam(CamKey key)
    {
        _camera.Target = key.Target;
        _camera.Yaw = key.Yaw;
        _camera.Pitch = key.Pitch;
        _camera.Distance = key.Distance;
        _camera.Fov = key.Fov;
    }

    /// <summary>La battuta dello studio: punta a riposo, arretramento e durata dello scatto, che ad accelerazione
    /// costante porta la punta sulla bilia alla velocità del tiro (2 · arretramento / velocità).</summary>
    private static (float AtRest, float Back, double Push) CueStroke(CueShot s)
    {
        float back = (float)Math.Clamp(0.05 + 0.045 * s.CueSpeed, 0.06, 0.26);
        return (0.01f + 0.02f * (float)s.CueSpeed, back, Math.Clamp(2 * back / Math.Max(s.CueSpeed, 0.1), 0.05, 0.6));
    }

    /// <summary>Dentro il disegno del tavolo, prima dell'interfaccia: la stecca che si avvicina, arretra, si ferma,
    /// colpisce e accompagna; in esportazione il fotogramma va a ffmpeg e, all'ultimo, il video si chiude col suono.</summary>
    private void DrawStudioScene()
    {
        static float Ease(double u) => 0.5f - 0.5f * MathF.Cos(MathF.PI * (float)Math.Clamp(u, 0, 1));
        if (_clipCue is { ByHand: false } c && _clipReplay != null && _studioT < CueAfter)
        {
            var (rest, back, push) = CueStroke(c.Shot);
            double toStrike = -_studioT;
            float gap;
            if (toStrike > CueBack + CuePause + push) gap = rest;                                          // mira
            else if (toStrike > CuePause + push) gap = rest + (back - rest) * Ease((CueBack + CuePause + push - toStrike) / CueBack);
            else if (toStrike > push) gap = back;                                                          // pausa
            else if (toStrike > 0) { float k = (float)(1 - toStrike / push); gap = back * (1f - k * k); }  // scatto
            else gap = -0.06f * Ease(-toStrike / 0.15);                                                    // accompagnamento
            DrawCueAt(_cueBallStart, (float)_clipReplay.View.Balls[c.Ball].Radius, (float)c.Shot.Yaw, (float)c.Shot.Elevation,
                new Vector2((float)c.Shot.TipSide, (float)c.Shot.TipHeight), gap);
        }
        if (_rec == null || _recFrames == null)
            return;
        try
        {
            _rec.Capture(_gl);
            _recIndex++;
            _studioStatus = L.T("Esportazione: fotogramma {0} di {1}", _recIndex, _recFrames.Count);
            if (_recIndex >= _recFrames.Count)
                StopExport(L.T("Video salvato: {0}", _rec.Finish(_recFfmpeg!, _recWav)));
        }
        catch (Exception e)
        {
            StopExport(L.T("Esportazione non riuscita: {0}", e.Message));
        }
    }

    /// <summary>Esporta i fotogrammi fra IN e OUT alla velocità scelta, con la camera delle chiavi, in un mp4
    /// nella cartella dell'esportazione; il suono lo mescola ReplayMixer sugli stessi istanti.</summary>
    private void StartExport()
    {
        if (_rec != null || _clipReplay == null)
            return;
        _recFfmpeg = ClipRecorder.FindFfmpeg();
        if (_recFfmpeg == null)
        {
            _studioStatus = L.T("ffmpeg non trovato: va messo nel PATH o accanto al programma");
            return;
        }
        string file = Path.Combine(ExportDirectory, $"studio_{DateTime.Now:yyyyMMdd_HHmmss}.mp4");
        var size = _window.FramebufferSize;
        try
        {
            _recFrames = StudioClip.FrameTimes(MarkIn, MarkOut, StudioFps, _studioSpeed);
            _recIndex = 0;
            _rec = new ClipRecorder(_recFfmpeg, file, size.X, size.Y, StudioFps, false);
            _recWav = Path.ChangeExtension(file, ".wav");
            // Al rallentatore i suoni scendono di tono, a metà di quanto rallenta il tempo.
            ReplayMixer.Write(_recWav, _clipReplay, _recFrames, StudioFps, _audio!, 0.5);
            _studioPlaying = false;
            _studioStatus = L.T("Esportazione in {0}", file);
        }
        catch (Exception e)
        {
            StopExport(L.T("Esportazione non riuscita: {0}", e.Message));
        }
    }

    /// <summary>Ferma l'esportazione (finita o annullata), toglie il suono di lavoro e scrive lo stato.</summary>
    private void StopExport(string status)
    {
        _rec?.Dispose();
        _rec = null;
        _recFrames = null;
        if (_recWav != null)
            File.Delete(_recWav);
        _recWav = null;
        _studioStatus = status;
    }
}
