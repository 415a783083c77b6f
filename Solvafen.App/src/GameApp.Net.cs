/*
 * The online side of the app. NetStart opens a server connection on a background task, and
 * ProcessNet installs it on the game thread. ProcessNet also runs each frame: it handles lobby
 * messages at once and holds game messages in a queue until the table can take them. The host
 * (seat 0) creates the game and sends its setup, a state snapshot each time the balls stop,
 * resyncs and the final result. The guest rebuilds from these, and each playing side streams its
 * own aim and shots. While in a guest's game, the guest uses the host's environment and physics
 * and keeps its own aside until it leaves.
 */
using System.Numerics;
using System.Text.Json;
using Solvafen.Core.Games;
using Solvafen.Core.Games.Ai;
using Solvafen.Core.Lingue;
using Solvafen.Core.Mathematics;
using Solvafen.Core.Net;
using Solvafen.Core.Physics;
using ImGuiNET;

namespace Solvafen.App;

public sealed partial class GameApp : IDisposable {
    // ---- online ---------------------------------------------------------------

    /// <summary>La stanza aspetta un secondo giocatore umano (non si gioca contro il computer).</summary>
    private bool NeedsGuest => !_netVsComputer;

    /// <summary>
    /// Seat 0 is set by "created"; NetLeave sets -1, which counts as neither host nor spectator.
    /// </summary>
    private bool IsHost => _netSeat == 0;
    /// <summary>
    /// Seat 2 comes only from the "watching" message.
    /// </summary>
    private bool Spectating => _netSeat == 2;

    /// <summary>Il turno è dell'altro, in rete, mentre piazza la palla o mira.</summary>
    private bool IsRemoteTurn => _netInGame && !ReplayActive
        && _isRemote[_session.CurrentPlayer]
        && _session.Phase is GamePhase.PlacingBall or GamePhase.Aiming;

    /// <summary>Spettatori, turno dell'avversario o ospite in attesa dello stato: non si tocca nulla.</summary>
    private bool NetBlocksInput => _netInGame && (Spectating || IsRemoteTurn
        || (!IsHost && _awaitState));

    /// <summary>
    /// Online, the slot names from setup are shown; offline, each slot is labelled by whether the
    /// computer plays it.
    /// </summary>
    private string PlayerLabel(int p) {
        if (_netInGame) return _slotNames[p];
        return _isComputer[p] ? L.T("computer") : L.T("umano");
    }

    /// <summary>
    /// The path is rebuilt on every access, under the user's application-data folder.
    /// </summary>
    private static string OnlinePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solvafen", "online.json");

    /// <summary>
    /// Any read or parse failure is swallowed and leaves the current name and token as they were;
    /// an empty name then falls back to the operating-system user name.
    /// </summary>
    private void LoadOnlineSettings() {
        try {
            if (File.Exists(OnlinePath)) {
                var settings = JsonSerializer.Deserialize<OnlineSettings>(File.ReadAllText(OnlinePath));
                if (settings != null) {
                    (_netName, _netToken) = (settings.Name ?? "", settings.Token);
                }
            }
        } catch {
        }
        if (_netName.Length == 0) _netName = Environment.UserName;
    }

    /// <summary>
    /// The folder is created first because WriteAllText does not create it; failures are ignored
    /// and do not reach the caller.
    /// </summary>
    private void SaveOnlineSettings() {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(OnlinePath)!);
            File.WriteAllText(OnlinePath, JsonSerializer.Serialize(new OnlineSettings(_netName, _netToken)));
        } catch {
        }
    }

    /// <summary>
    /// If already connected, only the message is sent. Otherwise at most one connection attempt
    /// runs at a time, and name, token and attempt number are copied on the game thread so the task
    /// works with the values from the moment of the call.
    /// </summary>
    private void NetStart(NetMessage first) {
        if (_net is { Connected: true }) {
            _net.Send(first);
            return;
        }
        if (_netConnecting) return;
        _netConnecting = true;
        _netStatus = L.T("Collegamento al server...");
        string name = _netName;
        string token = _netToken;
        int attempt = _netAttempt;
        Task.Run(async () => {
            Net.NetClient? client = null;
            try {
                Uri address = await Net.ServerAddress.ResolveAsync();
                client = new Net.NetClient();
                await client.ConnectAsync(address);
                // The hello is queued before the first request, so the server receives them in
                // that order.
                client.Send(new NetMessage { Type = "hello", Name = name, Token = token, Version = NetProtocol.Version });
                client.Send(first);
                // The new client goes to the game thread, which puts it in _net (ProcessNet). Until
                // then _net stays whatever it was.
                _netArrived.Enqueue((client, attempt));
            } catch (Exception ex) {
                // With a room code still held, a retry is scheduled five seconds later; ProcessNet
                // starts it.
                client?.Dispose();
                _netStatus = L.T("Server non raggiungibile: ") + ex.Message;
                if (_netCode != null) _reconnectAt = ImGui.GetTime() + 5;
            } finally {
                // Cleared on success and on failure alike, so ProcessNet can start the next
                // attempt.
                _netConnecting = false;
            }
        });
    }

    private void NetLeave() {
        // Bumping the attempt number makes ProcessNet dispose any connection still being built
        // when it arrives, instead of installing it.
        _netAttempt++;
        _net?.Send(new NetMessage { Type = "leave" });
        var old = _net;
        _net = null;
        // Disposal of the old client is deferred by 300 ms and comes after the leave message has
        // been queued on it.
        Task.Delay(300).ContinueWith(_ => old?.Dispose());
        _netCode = null;
        _netSeat = -1;
        _netReady = _netInGame = false;
        _netSpectators = 0;
        _netSpectatorNames = Array.Empty<string>();
        _netQueue = Array.Empty<string>();
        _awaitState = false;
        _reconnectAt = -1;
        Array.Clear(_isRemote);
        _netPending.Clear();
        _netStatus = "";
        RestoreOwnTable();
    }

    private void NetSend(NetMessage m) => _net?.Send(m);

    /// <summary>
    /// Runs once per frame on the game thread and is the only place where a new connection becomes
    /// _net.
    /// </summary>
    private void ProcessNet() {
        double now = ImGui.GetTime();
        if (_reconnectAt >= 0 && now >= _reconnectAt && _netCode != null && !_netConnecting) {
            // Reset before NetStart so the reconnect fires once; the code and attempt-in-flight
            // checks stop a retry after leaving or while one already runs.
            _reconnectAt = -1;
            NetStart(new NetMessage { Type = "join", Code = _netCode, Password = _netPassword });
        }
        // A connection that comes up after the player left the room is closed, not installed.
        while (_netArrived.TryDequeue(out var arrived)) {
            if (arrived.Attempt != _netAttempt) {
                arrived.Client.Dispose();
                continue;
            }
            // A valid arrival replaces the current client, and the old one is disposed.
            _net?.Dispose();
            _net = arrived.Client;
        }
        if (_net != null) {
            // _net is checked again on each pass because HandleLobby can set it to null.
            while (_net != null && _net.Inbox.TryDequeue(out var incoming)) {
                // Lobby messages are handled at once, even while game messages are held back by
                // the table still rolling. "disconnected" sets _net to null, which ends the loop.
                if (incoming.IsGame) _netPending.Enqueue(incoming);
                else HandleLobby(incoming);
            }
        }
        // Messages are applied strictly in arrival order; the first one that cannot apply yet
        // blocks all later ones.
        while (_netPending.TryPeek(out var next) && CanApply(next)) {
            _netPending.Dequeue();
            ApplyGame(next);
        }
        if (!_netInGame) return;

        var phase = _session.Phase;
        // Edge detection: the host sends one snapshot on the frame the phase leaves Rolling. This
        // works only because _netLastPhase is updated after these checks.
        if (IsHost && _netLastPhase == GamePhase.Rolling && phase != GamePhase.Rolling && _session is not LagSession) {
            NetSend(new NetMessage { Type = "g.state", State = _session.SaveState() });
        }
        // A resync asked for during a roll waits until the balls stop.
        if (IsHost && _resyncPending && phase != GamePhase.Rolling) {
            _resyncPending = false;
            NetResync();
        }
        // Sent once per game; StartOnlineGame clears _resultSent.
        if (IsHost && phase == GamePhase.GameOver && _session is not LagSession
            && _session.Winner is int winner && !_resultSent) {
            _resultSent = true;
            NetSend(new NetMessage {
                Type = "result", Module = _session.Module.Id, Scores = _session.Scores.ToArray(),
                Winner = winner, Players = new[] { PlayerLabel(0), PlayerLabel(1) },
            });
        }
        // Must come after the edge checks above.
        _netLastPhase = phase;

        bool aimingHere = !_isRemote[_session.CurrentPlayer] && phase is GamePhase.PlacingBall or GamePhase.Aiming;
        // Aim is built at most every 0.1 s and sent only if its JSON differs from the last one
        // sent. A player who holds still therefore sends nothing, while the timer keeps advancing.
        if (aimingHere && !ReplayActive && now - _lastAimSent > 0.1) {
            Vec3 pos = _session.Sim.Balls[_session.ShooterBall].Position;
            var aim = new NetMessage {
                Type = "g.aim", Shot = NetMessage.Pack(CurrentCueShot()), Assist = _assist,
                Place = phase == GamePhase.PlacingBall ? new[] { pos.X, pos.Z } : null,
            };
            string key = aim.ToJson();
            if (key != _lastAimKey) {
                NetSend(aim);
                _lastAimKey = key;
            }
            _lastAimSent = now;
        }
    }

    /// <summary>
    /// The interface holds angles in degrees, and they are sent in radians; for example, 30°
    /// becomes about 0.524. Hand-throw games use the throw angle and the release height divided by
    /// 100; cue games send a release height of 0.
    /// </summary>
    private CueShot CurrentCueShot() {
        if (_session.ThrowsByHand) {
            return new CueShot(_aimYaw, _throwAngle * MathF.PI / 180f, _tip.X, _tip.Y, _power, _releaseHeight / 100f);
        }
        return new CueShot(_aimYaw, _elevation * MathF.PI / 180f, _tip.X, _tip.Y, _power, 0);
    }

    /// <summary>
    /// Inverse of CurrentCueShot: radians go back to degrees and the release height is multiplied
    /// by 100. Only the fields of the current game kind are set.
    /// </summary>
    private void ApplyShotAim(CueShot s) {
        _aimYaw = (float)s.Yaw;
        _power = (float)s.CueSpeed;
        _tip = new Vector2((float)s.TipSide, (float)s.TipHeight);
        if (_session.ThrowsByHand) {
            _throwAngle = (float)(s.Elevation * 180 / Math.PI);
            _releaseHeight = (float)(s.ReleaseHeight * 100);
            return;
        }
        _elevation = (float)(s.Elevation * 180 / Math.PI);
    }

    private void Toast(string text) {
        _toast = text;
        _toastTime = ImGui.GetTime();
    }

    private void HandleLobby(NetMessage m) {
        switch (m.Type) {
            case "rooms":
                // A missing list becomes empty, so the lobby never holds null.
                _rooms = m.Rooms ?? Array.Empty<RoomInfo>();
                break;
            case "welcome":
                // The token and name given by the server are saved to disk. The status changes
                // only while it still shows the connecting text.
                _netToken = m.Token;
                _netName = m.Name ?? _netName;
                SaveOnlineSettings();
                if (_netStatus.StartsWith(L.T("Collegamento"))) {
                    _netStatus = L.T("Collegato come {0}", _netName);
                }
                break;
            case "created":
                // The creator is the host. Against the computer there is no one to wait for, so
                // the game starts at once.
                _netCode = m.Code;
                _netSeat = 0;
                _netReady = false;
                if (_netVsComputer) {
                    _setupOpen = false;
                    _menuOpen = false;
                    StartOnlineGame();
                    break;
                }
                _netStatus = L.T("Aspetti l'avversario: quando entra, la partita parte da sola.");
                break;
            case "waiting":
                _netCode = m.Code;
                // The seat is kept if the server sends none.
                _netSeat = m.Seat ?? _netSeat;
                _netReady = false;
                _netStatus = L.T("Rientrato: l'avversario non è collegato, aspetto che rientri.");
                break;
            case "start":
                // "next" starts a new game in the same room. Game flags, remote marks and leftover
                // game messages from the previous game are cleared; the host starts again as
                // colour 0, and the guest waits for g.setup.
                if (m.Text == "next") {
                    _netCode = m.Code;
                    _netSeat = m.Seat.GetValueOrDefault(1);
                    _netOpponent = m.Opponent ?? L.T("Avversario");
                    _netReady = true;
                    _netInGame = false;
                    Array.Clear(_isRemote);
                    _netPending.Clear();
                    _netStatus = L.T("Tocca a te contro {0}!", _netOpponent);
                    Toast(_netStatus);
                    if (IsHost) {
                        _netVsComputer = false;
                        _netColor = 0;
                        StartOnlineGame();
                    }
                    break;
                }
                _netCode = m.Code;
                _netSeat = m.Seat.GetValueOrDefault(1);
                _netOpponent = m.Opponent ?? L.T("Avversario");
                _netReady = true;
                // On a rejoin the host resyncs once the table stops; the guest asks the host for a
                // resync.
                if (m.Text == "rejoin") {
                    _netStatus = L.T("Rientrato nella partita con {0}.", _netOpponent);
                    Toast(_netStatus);
                    if (IsHost) _resyncPending = true;
                    else NetSend(new NetMessage { Type = "g.resync" });
                    break;
                }
                // On a fresh start only the host builds the game; the guest waits for g.setup.
                if (IsHost) {
                    Toast(L.T("{0} è entrato: si gioca!", _netOpponent));
                    _setupOpen = false;
                    _menuOpen = false;
                    StartOnlineGame();
                } else {
                    _netStatus = L.T("Sei nella stanza di {0}: la partita sta per partire.", _netOpponent);
                }
                break;
            case "watching":
                _netCode = m.Code;
                _netSeat = 2;
                _netReady = false;
                // A spectator treats both seats as remote, so no local input is taken.
                _isRemote[0] = _isRemote[1] = true;
                if (m.Players is { Length: 2 } players) _slotNames = players.ToArray();
                _awaitState = false;
                // The menus are closed only on the first watch, not when the next game in the room
                // starts.
                if (m.Text != "next") {
                    _setupOpen = false;
                    _menuOpen = false;
                }
                _netStatus = L.T("Stai guardando {0} contro {1}.", _slotNames[0], _slotNames[1]);
                if (m.Text == "next") {
                    Toast(L.T("Nuova partita: {0} contro {1}", _slotNames[0], _slotNames[1]));
                }
                break;
            case "spectators":
                // The spectator count travels in the Index field.
                _netSpectators = m.Index.GetValueOrDefault();
                _netSpectatorNames = m.Players ?? Array.Empty<string>();
                break;
            case "queue":
                _netQueue = m.Players ?? Array.Empty<string>();
                break;
            case "opponent_left":
                if (Spectating) {
                    // The cast to uint rejects negative seats, so only 0 or 1 index the names.
                    string who = m.Seat is int seat && (uint)seat <= 1 ? _slotNames[seat] : L.T("Un giocatore");
                    _netStatus = L.T("{0} si è scollegato ({1}).", who, m.Text);
                    Toast(_netStatus);
                    break;
                }
                _netReady = false;
                _netStatus = L.T("{0} si è scollegato ({1}): aspetto che rientri.", _netOpponent, m.Text);
                Toast(_netStatus);
                break;
            case "opponent_back":
                _netReady = true;
                _netStatus = L.T("{0} è rientrato.", _netOpponent);
                Toast(_netStatus);
                // A resync is queued only if a game is running.
                if (IsHost && _netInGame) _resyncPending = true;
                break;
            case "error":
                _netStatus = m.Text ?? L.T("Errore");
                Toast(_netStatus);
                break;
            case "disconnected":
                _net?.Dispose();
                _net = null;
                _netReady = false;
                // With a room code held, a rejoin is tried three seconds later through ProcessNet;
                // otherwise the closure is final.
                if (_netCode != null) {
                    _netStatus = L.T("Connessione persa: riprovo...");
                    _reconnectAt = ImGui.GetTime() + 3;
                } else {
                    _netStatus = L.T("Connessione chiusa");
                }
                Toast(_netStatus);
                break;
        }
    }

    /// <summary>Il messaggio di gioco si può applicare adesso, o deve aspettare che il tavolo si fermi.</summary>
    private bool CanApply(NetMessage m) => m.Type switch {
        "g.state" => _session.Phase != GamePhase.Rolling && !ReplayActive,
        "g.shot" => !ReplayActive && _session.Phase is GamePhase.PlacingBall or GamePhase.Aiming,
        "g.special" => _session.Phase != GamePhase.Rolling,
        "g.lagchoice" => _session is LagSession lag && lag.Finished,
        _ => true,
    };

    private void ApplyGame(NetMessage m) {
        switch (m.Type) {
            case "g.setup":
                // The host builds its own game, so only the guest and spectators take a setup.
                if (!IsHost) ApplySetup(m);
                break;
            case "g.state":
                // A failed load is reported, but _awaitState is still cleared, so input is not
                // blocked forever.
                if (IsHost || m.State == null || _session is LagSession) break;
                try {
                    _session.LoadState(m.State);
                } catch (Exception ex) {
                    _netStatus = L.T("Stato non leggibile: ") + ex.Message;
                }
                _awaitState = false;
                AimAtOpponent();
                break;
            case "g.resync":
                if (IsHost) _resyncPending = true;
                break;
            case "g.aim": {
                // Aim is shown only while the remote player is aiming or placing, and it needs at
                // least five packed values.
                if (!IsRemoteTurn) break;
                if (m.Shot is not { Length: >= 5 } shot) break;
                ApplyShotAim(NetMessage.Unpack(shot));
                _remoteAssist = m.Assist.GetValueOrDefault();
                if (m.Place is { Length: 2 } place && _session.Phase == GamePhase.PlacingBall) {
                    _session.PlaceShooter(place[0], place[1]);
                }
                break;
            }
            case "g.shot": {
                if (m.Shot is not { Length: >= 5 } packed) break;
                // A shot for a local player's turn means the two sides disagree. A guest asks the
                // host for a resync; the host drops the shot.
                if (!_isRemote[_session.CurrentPlayer]) {
                    if (!IsHost) NetSend(new NetMessage { Type = "g.resync" });
                    break;
                }
                // The placement comes first, then the aim fields are set so the local view
                // matches, then the placement is confirmed and the shot fired, in the same order
                // as a local shot.
                if (m.Place is { Length: 2 } place) _session.PlaceShooter(place[0], place[1]);
                CueShot shot = NetMessage.Unpack(packed);
                ApplyShotAim(shot);
                _session.ConfirmPlacement();
                _session.Shoot(shot);
                ShotStarted(shot);
                break;
            }
            case "g.special":
                // Out-of-range indices are ignored.
                if (m.Index is int index && index >= 0 && index < _session.SpecialActions.Count) {
                    _session.SpecialActions[index].Run();
                }
                break;
            case "g.lagchoice":
                if (m.Starter is int starter && _session is LagSession lag) FinishLag(lag, starter);
                break;
        }
    }

    private void ShotStarted(CueShot shot) {
        // The flag is true for hand throws and for lag shots.
        _firedShot = (shot, _session.ShooterBall, _session.ThrowsByHand || _session is LagSession);
        // After any shot, the guest blocks input until the host's snapshot arrives. The lag phase
        // is excluded because the host sends no snapshot then.
        if (_netInGame && !IsHost && _session is not LagSession) _awaitState = true;
    }

    private void SendLocalShot(CueShot shot) {
        if (!_netInGame) return;
        // The shooter position is sent when placing or when the ball is in hand, so the other side
        // can place it before shooting.
        Vec3 pos = _session.Sim.Balls[_session.ShooterBall].Position;
        NetSend(new NetMessage {
            Type = "g.shot", Shot = NetMessage.Pack(shot),
            Place = _session.Phase == GamePhase.PlacingBall || _session.BallInHand ? new[] { pos.X, pos.Z } : null,
        });
    }

    private void StartOnlineGame() {
        // The host picks the seed and sends it in the setup, so both sides start from the same
        // game.
        int seed = Random.Shared.Next();
        // Example: with _netColor = 1, mine = 1 and other = 0. Index in the setup is then 0, so
        // the guest takes seat 0 in ApplySetup. Against the computer no slot is remote, Index is
        // -1, and ApplySetup falls back to seat 1.
        int mine = _netColor is 0 or 1 ? _netColor : 0;
        int other = 1 - mine;
        Array.Clear(_isComputer);
        Array.Clear(_isRemote);
        _isComputer[other] = _netVsComputer;
        _isRemote[other] = !_netVsComputer;
        _aiLevel[other] = (AiLevel)_netCpuLevel;
        _slotNames[mine] = _netName;
        _slotNames[other] = _netVsComputer ? L.T("Computer {0}", LevelName(_aiLevel[other])) : _netOpponent;
        BeginGame(false, seed);
        _netInGame = true;
        _resultSent = false;
        _awaitState = false;
        _netLastPhase = _session.Phase;
        NetSend(SetupMessage(false, seed));
        _netStatus = L.T("Partita in corso con {0} (stanza {1}).", _netOpponent, _netCode);
    }

    private NetMessage SetupMessage(bool lag, int seed) {
        // During the lag phase the module and options come from the wrapped game.
        IGameSession game = _session is LagSession lagSession ? lagSession.Inner : _session;
        return new NetMessage {
            Type = "g.setup",
            Module = game.Module.Id,
            Version = game.Module.Version,
            Options = game.Options.Select(o => o.Get()).ToArray(),
            Target = game.TargetScore,
            Lag = lag,
            Seed = seed,
            Index = Array.IndexOf(_isRemote, true),
            Name = _netName,
            Players = _slotNames.ToArray(),
            Env = new double[] {
                _environment.ClothHumidity, _environment.AmbientTemperature,
                _environment.HeatedSlate ? 1 : 0, _environment.ClothWear,
            },
            Physics = JsonSerializer.Serialize(_physics),
        };
    }

    /// <summary>Il tavolo dell'ospite prende ambiente e fisica dell'host; i propri si tengono da parte.</summary>
    private void ApplyHostTable(NetMessage m) {
        // Nothing is saved aside unless there is a valid environment or physics to apply.
        if ((m.Env == null || m.Env.Length < 4) && m.Physics == null) return;
        // ??= keeps the first saved copy, so a second setup does not overwrite the player's own
        // values with the host's.
        _ownEnvironment ??= _environment.Clone();
        _ownPhysics ??= _physics.Clone();
        if (m.Env is { Length: >= 4 } env) {
            _environment.ClothHumidity = env[0];
            _environment.AmbientTemperature = env[1];
            _environment.HeatedSlate = env[2] != 0;
            _environment.ClothWear = env[3];
        }
        if (m.Physics != null) {
            try {
                var physics = JsonSerializer.Deserialize<PhysicsParams>(m.Physics);
                // Unreadable physics is ignored and leaves the current physics unchanged.
                if (physics != null) CopyProperties(physics, _physics);
            } catch (JsonException) {
            }
        }
    }

    private void RestoreOwnTable() {
        // Copies back into the existing objects and then clears the saved copies, so the next
        // ApplyHostTable saves afresh.
        if (_ownEnvironment != null) CopyProperties(_ownEnvironment, _environment);
        if (_ownPhysics != null) CopyProperties(_ownPhysics, _physics);
        _ownEnvironment = null;
        _ownPhysics = null;
    }

    private static void CopyProperties<T>(T from, T to) {
        // Only public properties with both getter and setter, and no index parameters, are copied;
        // each value is assigned as returned by the getter.
        foreach (var property in typeof(T).GetProperties()) {
            if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0) {
                property.SetValue(to, property.GetValue(from));
            }
        }
    }

    private void ApplySetup(NetMessage m) {
        // The module is found by its id. An unknown module or a different version stops here, with
        // only a status message.
        int index = GameCatalog.Modules.ToList().FindIndex(x => x.Id == m.Module);
        if (index < 0) {
            _netStatus = L.T("Gioco sconosciuto: {0} (manca il modulo nella cartella \"moduli\")", m.Module);
            return;
        }
        var module = GameCatalog.Modules[index];
        if (m.Version != null && m.Version != module.Version) {
            _netStatus = L.T("{0}: tu hai il modulo {1}, l'altro il {2}. Serve la stessa versione.",
                module.Name, module.Version, m.Version);
            return;
        }
        ApplyHostTable(m);
        // A lag wrapper is removed first. The session is restarted only when the module differs;
        // options are then copied by position, up to the shorter list.
        if (_session is LagSession lag) _session = lag.Inner;
        if (index != _moduleIndex || _session.Module.Id != m.Module) StartSession(index);
        if (m.Options != null) {
            for (int i = 0; i < m.Options.Length && i < _session.Options.Count; i++) {
                _session.Options[i].Set(m.Options[i]);
            }
        }
        if (m.Target is int target) _session.TargetScore = target;
        // The seat comes from Index when it is 0 or 1, and is 1 otherwise.
        int mine = m.Index is int seat && (uint)seat <= 1 ? seat : 1;
        Array.Clear(_isComputer);
        if (Spectating) {
            _isRemote[0] = _isRemote[1] = true;
        } else {
            _isRemote[mine] = false;
            _isRemote[1 - mine] = true;
        }
        if (m.Players is { Length: 2 } players) {
            _slotNames = players.ToArray();
        } else {
            // Without names in the message, the slots are built from this side's seat.
            _slotNames = mine == 1 ? new[] { _netOpponent, _netName } : new[] { _netName, _netOpponent };
        }
        // The same lag flag and seed as the host give the same starting game.
        BeginGame(m.Lag.GetValueOrDefault(), m.Seed);
        _netInGame = true;
        _awaitState = false;
        _setupOpen = false;
        _netStatus = Spectating
            ? L.T("Stai guardando {0} contro {1}.", _slotNames[0], _slotNames[1])
            : L.T("Partita in corso con {0} (stanza {1}).", _netOpponent, _netCode);
    }

    private void NetResync() {
        if (!_netInGame) return;
        // During the lag phase, the lag restarts with a new seed and only a lag setup is sent,
        // because snapshots are not used then.
        if (_session is LagSession lag) {
            int seed = Random.Shared.Next();
            _session = new LagSession(lag.Inner, seed);
            _lagFinishedAt = -1;
            NetSend(SetupMessage(true, seed));
            return;
        }
        // The setup makes the guest rebuild the game, and the snapshot sent after it then replaces
        // that fresh state; in the reverse order the setup would wipe the snapshot.
        NetSend(SetupMessage(false, 0));
        NetSend(new NetMessage { Type = "g.state", State = _session.SaveState() });
    }
}
