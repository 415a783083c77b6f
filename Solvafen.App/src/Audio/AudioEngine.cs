using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Solvafen.Core.Audio;
using Solvafen.Core.Lingue;
using Silk.NET.OpenAL;

namespace Solvafen.App.Audio;

/// <summary>
/// I suoni del gioco, su OpenAL attraverso Silk.NET.
/// Carica direttamente i WAV del banco dei suoni.
///
/// I colpi finiscono in un pool di 32 sorgenti: a ogni colpo si prende la
/// sorgente libera, si mette il buffer, si spinge la posizione e si fa
/// partire.
///
/// Il rotolamento e la strisciata restano due sorgenti in continuo per ogni
/// palla, in loop.
/// </summary>
internal sealed class AudioEngine : IDisposable
{
    public bool Available { get; }
    public string Status { get; } = "";

    /// Volume generale, 0 (muto) .. 1 (pieno).
    public float Volume { get; set; } = 0.8f;

    /// Interruttore al volo, senza perdere il livello scelto.
    public bool Muted { get; set; }

    private readonly ALContext _alc;
    private readonly AL _al;
    private readonly unsafe Device* _device;
    private readonly unsafe Context* _context;
    private readonly List<uint> _pool = new();
    private readonly Dictionary<string, uint> _buffers = new();
    private readonly Dictionary<string, int> _lastVariant = new();
    private readonly Random _rnd = new();
    private SoundBank _bank = new();
    private (uint Rot, uint Slip)[] _ballLoops = Array.Empty<(uint, uint)>();
    private int _next;

    /// Mappa eventi del gioco -> eventi del banco da suonare al loro posto.
    public IReadOnlyDictionary<string, string> Sounds { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// Any failure here leaves Available false and puts the reason in Status. Every public method
    /// then does nothing.
    /// </summary>
    public unsafe AudioEngine()
    {
        try
        {
            _alc = ALContext.GetApi(soft: true);
            _al = AL.GetApi(soft: true);
            _device = _alc.OpenDevice("");
            if (_device == null) { Status = L.T("nessun dispositivo audio"); return; }
            _context = _alc.CreateContext(_device, null);
            _alc.MakeContextCurrent(_context);
            // Sounds fade with distance and level off beyond MaxDistance. Closer than
            // ReferenceDistance they are not made louder.
            _al.DistanceModel(DistanceModel.InverseDistanceClamped);
            for (var i = 0; i < 32; i++) _pool.Add(NewSource());
            Available = true;
            Status = L.T("audio pronto");
        }
        catch (Exception ex)
        {
            Status = L.T("audio non disponibile: ") + ex.Message;
        }
    }

    private uint NewSource()
    {
        var s = _al.GenSource();
        _al.SetSourceProperty(s, SourceFloat.ReferenceDistance, 1.2f);
        _al.SetSourceProperty(s, SourceFloat.RolloffFactor, 1f);
        _al.SetSourceProperty(s, SourceFloat.MaxDistance, 30f);
        return s;
    }

    /// <summary>
    /// Si cambia subito il banco di tutti gli eventi e dei loop, liberando i
    /// buffer del banco precedente.
    /// </summary>
    public void SetBank(SoundBank bank)
    {
        // Without OpenAL there are no buffers to free, so only the bank is kept for Resolve and
        // LoopSound.
        if (!Available) { _bank = bank; return; }
        StopAll();
        // Le sorgenti restano in vita, ma si staccano dai buffer prima di
        // cancellarli: un buffer ancora legato non verrebbe cancellato.
        foreach (var s in _pool) _al.SetSourceProperty(s, SourceInteger.Buffer, 0);
        foreach (var (rot, slip) in _ballLoops)
        {
            _al.SetSourceProperty(rot, SourceInteger.Buffer, 0);
            _al.SetSourceProperty(slip, SourceInteger.Buffer, 0);
        }
        foreach (var buf in _buffers.Values)
            if (buf != 0) _al.DeleteBuffer(buf);
        _buffers.Clear();
        _bank = bank;
    }

    private float Master => Muted ? 0f : Volume;

    /// <summary>Posizione e orientamento del giocatore, dalla camera.</summary>
    public unsafe void Listener(Vector3 position, Vector3 forward, Vector3 up)
    {
        if (!Available) return;
        _al.SetListenerProperty(ListenerVector3.Position, position.X, position.Y, position.Z);
        float* o = stackalloc float[6] { forward.X, forward.Y, forward.Z, up.X, up.Y, up.Z };
        _al.SetListenerProperty(ListenerFloatArray.Orientation, o);
        // The listener gain carries the master volume, so mute and volume apply to hits and loops
        // alike.
        _al.SetListenerProperty(ListenerFloat.Gain, Master);
    }

    /// <summary>Un evento del banco, con un leggero scarto di pitch.</summary>
    public void Play(SoundCue cue)
    {
        if (!Available || Master <= 0f) return;
        // Si usa l'evento assegnato al suo posto solo se il banco lo ha,
        // altrimenti quello scelto dal gioco.
        var name = Sounds.TryGetValue(cue.Event, out var mapped) && _bank.Events.ContainsKey(mapped)
            ? mapped : cue.Event;
        // The pitch jitter falls between 0.97 and 1.03.
        var pitchJitter = 1f + (float)(_rnd.NextDouble() - 0.5) * 0.06f;
        // The random value is drawn before the lookup, so an unknown event still advances _rnd.
        if (!_bank.Events.TryGetValue(name, out var evt)) return;
        var (fi, gain) = SoundBank.Choose(evt, cue.Speed);
        var set = evt.Files[fi];
        if (set.Length == 0) return;
        // Una variante diversa dalla precedente, a scelta uniforme fra le altre.
        var key = name + fi;
        var last = _lastVariant.GetValueOrDefault(key, -1);
        var pick = set.Length == 1 ? 0 : _rnd.Next(last >= 0 ? set.Length - 1 : set.Length);
        // After a previous pick, the pick is taken from Length-1 slots, and slots from the last one
        // upward shift by one.
        // For example, with 4 files and last 2, the pick 0..2 maps to 0, 1, 3.
        if (pick >= last && last >= 0 && set.Length > 1) pick++;
        _lastVariant[key] = pick;
        var file = set[pick];
        var buffer = Buffer(file);
        // A file that failed to load is cached as 0, so it stays silent without retrying the disk.
        if (buffer == 0) return;
        var s = FreeSource();
        // OpenAL will not swap the buffer of a playing source, and a reclaimed source may still be
        // playing.
        _al.SourceStop(s);
        _al.SetSourceProperty(s, SourceInteger.Buffer, (int)buffer);
        _al.SetSourceProperty(s, SourceFloat.Gain, (float)gain);
        _al.SetSourceProperty(s, SourceFloat.Pitch, pitchJitter);
        _al.SetSourceProperty(s, SourceVector3.Position, (float)cue.Where.X, (float)cue.Where.Y, (float)cue.Where.Z);
        _al.SetSourceProperty(s, SourceBoolean.Looping, false);
        _al.SourcePlay(s);
    }

    /// Il file che l'evento suonerebbe, con il suo guadagno, o null se il banco non l'ha.
    public (string File, double Gain)? Resolve(SoundCue cue, Random rnd)
    {
        var name = Sounds.TryGetValue(cue.Event, out var mapped) && _bank.Events.ContainsKey(mapped)
            ? mapped : cue.Event;
        if (!_bank.Events.TryGetValue(name, out var evt)) return null;
        var (fi, gain) = SoundBank.Choose(evt, cue.Speed);
        var set = evt.Files[fi];
        // This choice is uniform and uses the caller's Random. It does not touch the variant
        // memory that Play uses.
        return set.Length == 0 ? null : (set[rnd.Next(set.Length)], gain);
    }

    /// Il file suonabile di un loop del banco, con il suo livello in dB.
    public (string File, double Gain)? LoopSound(string name) =>
        _bank.Loops.TryGetValue(name, out var l) ? l : null;

    private uint FreeSource()
    {
        // The search is round-robin from _next. After a hit, _next moves past the returned source,
        // so reuse spreads across the pool.
        for (var tries = 0; tries < _pool.Count; tries++)
        {
            var s = _pool[(_next + tries) % _pool.Count];
            _al.GetSourceProperty(s, GetSourceInteger.SourceState, out var state);
            if (state != (int)SourceState.Playing)
            {
                _next = (_next + tries + 1) % _pool.Count;
                return s;
            }
        }
        // Sono tutte occupate: si riprende la piu' antica.
        var victim = _pool[_next];
        _next = (_next + 1) % _pool.Count;
        return victim;
    }

    /// <summary>
    /// Il rotolamento e la strisciata di una palla: due sorgenti fisse per
    /// palla. Volume e pitch seguono la velocita' di rotolamento e di
    /// strisciata.
    /// </summary>
    public void BallLoop(int i, Vector3 at, double speed, double slip)
    {
        if (!Available) return;
        // Sources grow on demand up to index i and are never shrunk. They are freed only in
        // Dispose.
        if (i >= _ballLoops.Length)
        {
            var grown = new (uint, uint)[i + 1];
            Array.Copy(_ballLoops, grown, _ballLoops.Length);
            for (var k = _ballLoops.Length; k <= i; k++) grown[k] = (NewSource(), NewSource());
            _ballLoops = grown;
        }
        var (rot, slp) = _ballLoops[i];
        // Below 0.01 the roll is silent. The gain reaches full at speed 2.5 (1.25 gives 0.5), and
        // the pitch rises from 0.7 to 0.9 as speed goes to 3.
        Loop(rot, "rotolamento_loop", at, speed < 0.01 ? 0 : Math.Clamp(speed / 2.5, 0, 1),
            0.7 + 0.2 * Math.Clamp(speed / 3, 0, 1));
        // Below 0.03 the slip is silent. The gain follows (slip/2)^0.7, so slip 2 gives 1, and it
        // is capped at 1.2. The pitch spans 0.85 to 1.15.
        Loop(slp, "strisciata_loop", at, slip < 0.03 ? 0 : Math.Clamp(Math.Pow(slip / 2, 0.7), 0, 1.2),
            0.85 + 0.3 * Math.Clamp(slip / 3, 0, 1));
    }

    private void Loop(uint src, string name, Vector3 at, double gain, double pitch)
    {
        _al.GetSourceProperty(src, GetSourceInteger.SourceState, out var state);
        var on = state == (int)SourceState.Playing;
        // A silent, muted or missing loop is stopped rather than left running at zero gain. A
        // later call restarts it.
        if (gain <= 0 || Master <= 0f || !_bank.Loops.TryGetValue(name, out var sound))
        {
            if (on) _al.SourceStop(src);
            return;
        }
        // The buffer and start offset are set only when starting. While the loop is playing, only
        // gain, pitch and position change.
        if (!on)
        {
            var buffer = Buffer(sound.Path);
            if (buffer == 0) return;
            _al.SetSourceProperty(src, SourceInteger.Buffer, (int)buffer);
            _al.SetSourceProperty(src, SourceBoolean.Looping, true);
            // Partenze sfasate, altrimenti piu' palle attaccano insieme.
            _al.SetSourceProperty(src, SourceFloat.SecOffset, (float)(_rnd.NextDouble() * 1.5));
            _al.SourcePlay(src);
        }
        // The bank level is in dB and becomes linear here. For example, -6 dB gives about 0.5 and
        // 0 dB gives 1.
        _al.SetSourceProperty(src, SourceFloat.Gain, (float)(gain * Math.Pow(10, sound.GainDb / 20)));
        _al.SetSourceProperty(src, SourceFloat.Pitch, (float)pitch);
        _al.SetSourceProperty(src, SourceVector3.Position, at.X, at.Y, at.Z);
    }

    public void StopLoops()
    {
        if (!Available) return;
        foreach (var (rot, slip) in _ballLoops)
        {
            _al.SourceStop(rot);
            _al.SourceStop(slip);
        }
    }

    private void StopAll()
    {
        StopLoops();
        foreach (var s in _pool) _al.SourceStop(s);
    }

    /// <summary>
    /// Carica subito tutti i file del banco, cosi' il primo colpo non paga il
    /// costo di leggere dal disco. Restituisce quanti file servono e quanti
    /// sono stati caricati.
    /// </summary>
    public (int Wanted, int Loaded) Preload()
    {
        var files = _bank.Events.Values.SelectMany(e => e.Files.SelectMany(f => f))
            .Concat(_bank.Loops.Values.Select(l => l.Path)).Distinct().ToList();
        var loaded = Available ? files.Count(f => Buffer(f) != 0) : 0;
        return (files.Count, loaded);
    }

    private unsafe uint Buffer(string path)
    {
        // Failures are cached too, as 0, so each path is read at most once per bank.
        if (_buffers.TryGetValue(path, out var b)) return b;
        var buffer = 0u;
        try
        {
            var (pcm, channels, rate) = Wav.Read(path);
            buffer = _al.GenBuffer();
            fixed (short* p = pcm)
            {
                // Any channel count other than 2 is handed to OpenAL as mono.
                _al.BufferData(buffer,
                    channels == 2 ? BufferFormat.Stereo16 : BufferFormat.Mono16,
                    p, pcm.Length * sizeof(short), rate);
            }
        }
        catch
        {
            buffer = 0; // un file mancante non deve zittire tutto il resto
        }
        _buffers[path] = buffer;
        return buffer;
    }

    public unsafe void Dispose()
    {
        if (!Available) return;
        StopAll();
        foreach (var s in _pool) _al.DeleteSource(s);
        foreach (var (rot, slip) in _ballLoops)
        {
            _al.DeleteSource(rot);
            _al.DeleteSource(slip);
        }
        foreach (var buf in _buffers.Values)
            if (buf != 0) _al.DeleteBuffer(buf);
        // The context is released from current before it is destroyed, then the device is closed
        // last.
        _alc.MakeContextCurrent(null);
        _alc.DestroyContext(_context);
        _alc.CloseDevice(_device);
    }
}
