using System.Numerics;
using ImGuiNET;
using Silk.NET.Input;
using Solvafen.Core.Games;
using Solvafen.Core.Lingue;
using Solvafen.Core.Mathematics;
using Solvafen.Core.Net;
using Solvafen.Core.Physics;

namespace Solvafen.App;

/// <summary>GameApp – il gioco nella finestra: carica e tiro, viste della camera, esito dell'accosto,
/// registrazione e replay dell'ultimo tiro, pannello del tiro.</summary>
public sealed partial class GameApp
{
    /// <summary>Quanto resta a video l'esito dell'accosto prima che parta la partita, in secondi.</summary>
    private const double LagResultSeconds = 2.5;

    /// <summary>Il giocatore di qui può tirare: tavolo fermo, niente finestre, replay o pausa davanti.</summary>
    private bool CanShootHere => !_setupOpen && !_menuOpen && !ReplayActive && !_paused && !IsComputerTurn
        && !NetBlocksInput && _session.Phase is GamePhase.PlacingBall or GamePhase.Aiming;

    /// <summary>Spazio: la prima pressione comincia la carica, il rilascio tira. Se il trascinamento è
    /// rimasto nella zona morta vale la forza del cursore nel pannello.</summary>
    private void Shoot()
    {
        if (!CanShootHere)
        {
            CancelCharge();
            return;
        }
        if (!_charging)
        {
            _charging = true;
            _chargeDrag = 0f;
            var size = _window.Size;
            _chargeFull = size.Y * 0.5f;
            // Il puntatore salta su se sotto non c'è spazio per tutta la trascinata.
            if (_mouse.Y > size.Y - _chargeFull && _input.Mice.FirstOrDefault() is { } mouse)
            {
                mouse.Position = new Vector2(_mouse.X, size.Y - _chargeFull);
                _chargeSkipMove = true;
            }
            return;
        }
        CancelCharge();
        CueShot shot = CurrentCueShot();
        SendLocalShot(shot);
        _session.ConfirmPlacement();
        _session.Shoot(shot);
        ShotStarted(shot);
    }

    private void CancelCharge()
    {
        _charging = false;
        _chargeDrag = 0f;
        _chargeSkipMove = false;
    }

    /// <summary>Esc: col menu aperto lo chiude, altrimenti nasconde o mostra i pannelli ai lati.</summary>
    private void EscapeKey()
    {
        if (_menuOpen)
            _menuOpen = false;
        else if (!_setupOpen)
            _panelsHidden = !_panelsHidden;
    }

    /// <summary>Vista dall'alto sul centro del tavolo, a camera libera, con la prospettiva normale.</summary>
    private void TopView(float distance)
    {
        _cueCam = false;
        _followShooter = false;
        _camera.Target = Vector3.Zero;
        _camera.Yaw = -MathF.PI / 2f;
        _camera.Pitch = 1.55f;
        _camera.Distance = distance;
        _camera.Fov = MathF.PI / 4f;
        _fovZoom = false;
    }

    /// <summary>Torna alla camera che c'era prima della vista dall'alto (tasto 1).</summary>
    private void RestoreCamera()
    {
        if (_camBeforeTop is not { } before)
            return;
        _camBeforeTop = null;
        (_cueCam, _followShooter) = (before.CueCam, before.Follow);
        _camera.Target = before.Target;
        _camera.Yaw = before.Yaw;
        _camera.Pitch = before.Pitch;
        _camera.Distance = before.Distance;
        _camera.Fov = before.Fov;
        (_lookYaw, _lookPitch) = before.Eye;
        _fovZoom = false;
        _baseValid = false;
    }

    /// <summary>Il raggio della camera sotto il punto <paramref name="mouse"/> della finestra.</summary>
    private (Vector3 Origin, Vector3 Direction) ViewRay(Vector2 mouse) =>
        _camera.Ray(mouse, new Vector2(_window.Size.X, _window.Size.Y));

    /// <summary>La prima bilia sulla linea di mira, la distanza del suo centro dalla linea e se la
    /// bilia di turno la raggiunge prima di una sponda; null se sulla linea non ce n'è nessuna.</summary>
    private (int Target, double Offset, bool Hit)? AimContact()
    {
        Simulation sim = _session.Sim;
        int shooter = _session.ShooterBall;
        Vec3 from = sim.Balls[shooter].Position;
        double radius = sim.Balls[shooter].Radius;
        double dx = Math.Cos(_aimYaw), dz = Math.Sin(_aimYaw);
        int target = -1;
        double best = double.MaxValue, offset = 0;
        for (int i = 0; i < sim.Balls.Length; i++)
        {
            if (i == shooter || !sim.Balls[i].OnTable)
                continue;
            Vec3 w = sim.Balls[i].Position - from;
            double along = w.X * dx + w.Z * dz;
            double side = w.Z * dx - w.X * dz;
            double reach = radius + sim.Balls[i].Radius;
            if (along <= 0 || Math.Abs(side) >= reach)
                continue;
            double t = along - Math.Sqrt(reach * reach - side * side);
            if (t < best)
                (best, target, offset) = (t, i, side);
        }
        if (target < 0)
            return null;
        double xw = sim.Table.HalfLength - radius, zw = sim.Table.HalfWidth - radius;
        double wall = double.MaxValue;
        foreach (double t in new[] { (xw - from.X) / dx, (-xw - from.X) / dx, (zw - from.Z) / dz, (-zw - from.Z) / dz })
            if (t > 1e-6 && t < wall)
                wall = t;
        return (target, offset, best <= wall);
    }

    /// <summary>Mira dritta sulla bilia dell'avversario (nell'accosto, verso la sponda corta opposta);
    /// senza una bilia distinta da quella di turno, verso il centro del tavolo.</summary>
    private void AimAtOpponent()
    {
        if (_session is LagSession)
        {
            _aimYaw = 0f;
            return;
        }
        Simulation sim = _session.Sim;
        Vec3 from = sim.Balls[_session.ShooterBall].Position;
        int opponent = _session.OpponentBall;
        Vec3 to = opponent != _session.ShooterBall && opponent >= 0 && opponent < sim.Balls.Length && sim.Balls[opponent].OnTable
            ? sim.Balls[opponent].Position
            : Vec3.Zero;
        if (Math.Abs(to.X - from.X) + Math.Abs(to.Z - from.Z) > 1e-6)
            _aimYaw = MathF.Atan2((float)(to.Z - from.Z), (float)(to.X - from.X));
    }

    /// <summary>Finito l'accosto, chi lo ha vinto rompe: parte la partita vera.</summary>
    private void FinishLag(LagSession lag, int starter)
    {
        CancelAi();
        CancelCharge();
        _session = lag.Inner;
        _session.NewGame(starter);
        _lagFinishedAt = -1;
        AimAtOpponent();
    }

    /// <summary>R: nel replay lo chiude; durante il tiro prenota (o disdice) il replay a bilie ferme;
    /// a bilie ferme rivede l'ultimo tiro.</summary>
    private void ReplayKey()
    {
        if (ReplayActive)
        {
            CloseReplay();
            return;
        }
        if (_recording != null || _session.Phase == GamePhase.Rolling)
        {
            _replayBooked = !_replayBooked;
            Toast(_replayBooked ? L.T("Replay prenotato: parte a bilie ferme") : L.T("Replay disdetto"));
            return;
        }
        StartReplay();
    }

    private void StartReplay()
    {
        if (_setupOpen)
            return;
        if (_lastShot is not { IsEmpty: false } shot)
        {
            Toast(L.T("Nessun tiro da rivedere"));
            return;
        }
        CancelCharge();
        _cameraBeforeReplay = (_camera.Target, _camera.Yaw, _camera.Pitch, _camera.Distance);
        _replay = shot;
        _replayT = 0;
        _replayPlaying = true;
        shot.Seek(0);
    }

    /// <summary>Spazio nel replay: ferma o riprende; finito, riparte dall'inizio.</summary>
    private void ToggleReplayPlay()
    {
        if (_replay is not { } replay)
            return;
        if (!_replayPlaying && _replayT >= replay.Duration)
            _replayT = 0;
        _replayPlaying = !_replayPlaying;
    }

    /// <summary>Chiude il replay e rimette la camera com'era prima.</summary>
    private void CloseReplay()
    {
        if (_replay == null)
            return;
        _replay = null;
        (_camera.Target, _camera.Yaw, _camera.Pitch, _camera.Distance) = _cameraBeforeReplay;
    }

    /// <summary>Ogni fotogramma, prima che la partita avanzi: tasti tenuti, carica, alzata effettiva
    /// della stecca, registrazione e riproduzione del tiro, esito dell'accosto.</summary>
    private void UpdatePlay(double dt)
    {
        bool Held(params Key[] keys) => _input.Keyboards.Any(k => keys.Any(k.IsKeyPressed));
        _shiftDown = Held(Key.ShiftLeft, Key.ShiftRight);
        _altDown = Held(Key.AltLeft, Key.AltRight);
        // Lasciando Alt lo sguardo torna sulla linea della stecca.
        if (!_altDown)
        {
            float k = MathF.Exp(-10f * (float)dt);
            _lookYaw *= k;
            _lookPitch *= k;
        }

        if (_charging)
        {
            float charge = _chargeFull > 0f ? _chargeDrag / _chargeFull : 0f;
            if (charge > ChargeDeadZone)
                _power = ChargeMaxPower * charge;
            if (!CanShootHere)
                CancelCharge();
            else if (!Held(Key.Space))
                Shoot();
        }

        IGameSession session = _session;
        if (session.Phase is GamePhase.PlacingBall or GamePhase.Aiming && !session.ThrowsByHand)
        {
            var tip = _tip;
            double lifted = CueClearance.MinElevation(session.Sim, session.ShooterBall, _aimYaw, tip.X, tip.Y,
                _elevation * Math.PI / 180.0);
            _effectiveElevation = (float)(lifted * 180.0 / Math.PI);
        }

        // La registrazione del tiro: parte col tiro sparato, finisce a tavolo fermo.
        if (_recording != null && session.Phase != GamePhase.Rolling)
        {
            _recording.Stop();
            (_lastShot, _lastShotCue) = (_recording, _recordingCue);
            (_recording, _recordingCue) = (null, null);
            if (_replayBooked)
            {
                _replayBooked = false;
                StartReplay();
            }
        }
        if (_recording == null && _firedShot is { } fired && session.Phase == GamePhase.Rolling)
        {
            _recording = new ShotReplay(session.Sim, session.ThrowsByHand);
            _recordingCue = fired;
            _firedShot = null;
        }

        if (_replay is { } replay)
        {
            if (_replayPlaying && !_paused)
            {
                double from = _replayT;
                _replayT = Math.Min(_replayT + dt * _replaySpeed, replay.Duration);
                ReplaySounds(from, _replayT);
                if (_replayT >= replay.Duration)
                    _replayPlaying = false;
            }
            replay.Seek(_replayT);
        }

        if (session is LagSession { Finished: true } lag && !ReplayActive && !_paused)
        {
            double now = ImGui.GetTime();
            if (_lagFinishedAt < 0)
            {
                _lagFinishedAt = now;
                Toast(lag.Outcome);
            }
            else if (now - _lagFinishedAt > LagResultSeconds)
            {
                if (lag.LagWinner is not int winner)
                {
                    // Pari: si ripete, da tutte e due le parti.
                    lag.NewGame();
                    _lagFinishedAt = -1;
                    AimAtOpponent();
                }
                else if (!_isRemote[winner])
                {
                    // In rete la scelta la manda chi ha vinto l'accosto; l'altro la aspetta.
                    NetSend(new NetMessage { Type = "g.lagchoice", Starter = winner });
                    FinishLag(lag, winner);
                }
            }
        }
    }

    /// <summary>I pannelli del gioco: nel replay la sua barra, e il pannello del tiro sul lato destro
    /// (Esc lo nasconde).</summary>
    private void DrawPlayPanels()
    {
        if (_replay is { } replay)
            DrawReplayBar(replay);
        if (_setupOpen || _panelsHidden)
            return;
        var io = ImGui.GetIO();
        _widgetScale = PanelWidgets;
        ImGui.SetNextWindowPos(new Vector2(io.DisplaySize.X - 10f, 10f), ImGuiCond.Always, new Vector2(1f, 0f));
        ImGui.SetNextWindowSize(new Vector2(MathF.Min(250f * S, io.DisplaySize.X * 0.3f), 0f), ImGuiCond.Always);
        ImGui.SetNextWindowBgAlpha(0.8f);
        var flags = ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoCollapse
            | ImGuiWindowFlags.NoSavedSettings | ImGuiWindowFlags.NoFocusOnAppearing;
        if (ImGui.Begin(L.T("Tiro") + "###tiro", flags))
        {
            ImGui.SetWindowFontScale(PanelText);
            IGameSession s = _session;
            int p = s.CurrentPlayer;
            if (s.Winner is int winner)
                ImGui.TextColored(Brass, L.T("Vince {0}!", s.PlayerNames[winner]));
            else
                ImGui.TextColored(p == 0 ? new Vector4(0.95f, 0.95f, 0.92f, 1f) : s.Visuals.SecondPlayerColor,
                    L.T("Tocca a {0}", s.PlayerNames[p]));
            ImGui.BeginDisabled(IsComputerTurn || NetBlocksInput || ReplayActive);
            ImGui.SetNextItemWidth(-1f);
            ImGui.SliderFloat("##forza", ref _power, 0.1f, ChargeMaxPower, L.T("forza %.2f m/s"));
            ElevationWidget();
            TipWidget();
            ImGui.EndDisabled();
            ImGui.PushTextWrapPos(0f);
            if (_charging)
                ImGui.TextColored(Brass, L.T("Trascina verso di te per caricare, lascia Spazio per tirare (Esc annulla)"));
            else
                ImGui.TextDisabled(L.T("Spazio tira; tenendolo e trascinando il mouse verso di te si carica la forza"));
            ImGui.PopTextWrapPos();
        }
        ImGui.End();
    }

    private void DrawReplayBar(ShotReplay replay)
    {
        var io = ImGui.GetIO();
        ImGui.SetNextWindowPos(new Vector2(io.DisplaySize.X / 2f, io.DisplaySize.Y - 10f), ImGuiCond.Always, new Vector2(0.5f, 1f));
        ImGui.SetNextWindowSize(new Vector2(MathF.Min(360f * S, io.DisplaySize.X * 0.9f), 0f), ImGuiCond.Always);
        ImGui.SetNextWindowBgAlpha(0.8f);
        var flags = ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoCollapse
            | ImGuiWindowFlags.NoSavedSettings | ImGuiWindowFlags.NoFocusOnAppearing;
        if (ImGui.Begin(L.T("Replay") + "###replay", flags))
        {
            ImGui.TextColored(Brass, L.T("Replay {0:0.00} s / {1:0.00} s", _replayT, replay.Duration)
                + (_replayPlaying ? "" : L.T("  (fermo)")));
            ImGui.SetNextItemWidth(-1f);
            ImGui.SliderFloat("##velocita_replay", ref _replaySpeed, 0.05f, 2f, L.T("velocità %.2fx"), ImGuiSliderFlags.Logarithmic);
            ImGui.TextDisabled(L.T("Spazio: play/stop · R o Esc: chiudi"));
        }
        ImGui.End();
    }
}
