using System.Numerics;
using System.Text.Json;
using Solvafen.Core.Audio;
using Solvafen.Core.Games;

namespace Solvafen.App;

/// <summary>GameApp – i suoni del tiro, quelli del replay e le impostazioni dell'audio.</summary>
public sealed partial class GameApp
{
    /// <summary>Volume e muto, come li ha lasciati il giocatore.</summary>
    private sealed record AudioSettings(float Volume, bool Muted);

    private static string AudioSettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solvafen", "audio.json");

    /// <summary>Ogni fotogramma: l'ascoltatore sulla camera, un cue per ogni nuovo evento del tiro,
    /// il rotolamento e la strisciata delle bilie sul panno finché il tavolo si muove.</summary>
    private void UpdateSounds()
    {
        _audio!.Listener(_camera.Position, Vector3.Normalize(_camera.Target - _camera.Position), Vector3.UnitY);
        var sim = _session.Sim;
        // Un'altra partita (o quella che segue l'accosto) porta un altro tavolo: si tace e si riparte dal suo primo evento.
        if (sim != _soundSim)
        {
            _soundSim = sim;
            _soundIndex = 0;
            _audio.StopLoops();
        }
        // Un nuovo tiro svuota gli eventi: se l'ultimo suonato non è più al suo posto, si riparte da capo.
        if (_soundIndex > sim.Events.Count || (_soundIndex > 0 && sim.Events[_soundIndex - 1] != _lastSound))
            _soundIndex = 0;
        for (; _soundIndex < sim.Events.Count; _soundIndex++)
        {
            _lastSound = sim.Events[_soundIndex];
            if (SoundCues.From(_lastSound, sim, _session.ThrowsByHand) is { } cue)
                _audio.Play(cue);
        }
        // Tavolo fermo, pausa o replay: niente scorre sul panno.
        if (_session.Phase != GamePhase.Rolling || _paused || ReplayActive)
        {
            _audio.StopLoops();
            return;
        }
        for (int i = 0; i < sim.Balls.Length; i++)
        {
            var b = sim.Balls[i];
            bool cloth = SoundCues.OnCloth(b);
            _audio.BallLoop(i, b.Position.ToVector3(), cloth ? b.Velocity.Horizontal.Length : 0, cloth ? SoundCues.Slip(b) : 0);
        }
    }

    /// <summary>Il replay suona i cue registrati nel tratto appena riprodotto, da
    /// <paramref name="from"/> (escluso, tranne all'inizio) a <paramref name="to"/>.</summary>
    private void ReplaySounds(double from, double to)
    {
        if (_replay == null || to <= from) return;
        foreach (var cue in _replay.SoundsBetween(from, to))
            _audio!.Play(cue);
    }

    private void LoadAudioSettings()
    {
        try
        {
            if (!File.Exists(AudioSettingsPath))
                return;
            var audio = JsonSerializer.Deserialize<AudioSettings>(File.ReadAllText(AudioSettingsPath));
            if (audio == null)
                return;
            _audio!.Volume = Math.Clamp(audio.Volume, 0f, 1f);
            _audio.Muted = audio.Muted;
        }
        catch
        {
        }
    }

    private void SaveAudioSettings()
    {
        WriteSettings(AudioSettingsPath, JsonSerializer.Serialize(new AudioSettings(_audio!.Volume, _audio.Muted)));
    }
}
