using System.Numerics;
using Solvafen.App.Audio;
using Solvafen.Core.Audio;
using Solvafen.Core.Physics;

namespace Solvafen.App.Studio;

/// <summary>Mix audio offline del replay: i campioni dei cue sui rispettivi istanti di montaggio, con repitch alla velocità
/// del tempo realmente renderizzata, più un rotolamento per palla. Scritto come WAV PCM 16 bit stereo a 48 kHz.</summary>
internal static class ReplayMixer
{
    private const int Rate = 48000;

    public static void Write(string path, ShotReplay replay, IReadOnlyList<double> frames, int fps, AudioEngine audio, double slowAudio)
    {
        // Two seconds of tail past the last frame let cues and rolling that start near the end
        // ring out instead of being cut.
        var len = (int)((frames.Count / (double)fps + 2.0) * Rate);
        var mix = new float[len * 2];
        var cache = new Dictionary<string, (short[] S, int C, int Rate)?>();
        // Fixed seed, so the same replay always picks the same cue variants and rolling phases,
        // and exports repeat exactly.
        var rng = new Random(7);

        // The cache stores failures as null too, so an unreadable file is tried only once per
        // export.
        static (short[] S, int C, int Rate)? Wav(string file, Dictionary<string, (short[] S, int C, int Rate)?> cache)
        {
            if (cache.TryGetValue(file, out var v)) return v;
            try { v = Solvafen.App.Audio.Wav.Read(file); }
            catch (Exception) { v = null; }            // file illeggibile: silenzio a quel punto
            cache[file] = v;
            return v;
        }
        // Speeds of 1 or more give pitch 1. Example: speed 0.2 with slowAudio 0.5 gives 1 + (0.2 -
        // 1) * 0.5 = 0.6. The pitch is kept between 0.08 and 1.
        static double Pitch(double speed, double slowAudio) => Math.Clamp(1.0 + (Math.Min(speed, 1.0) - 1.0) * slowAudio, 0.08, 1.0);

        // istante della simulazione → secondi di montaggio (frazionari), interpolando tra i frame
        static double OutTime(IReadOnlyList<double> fr, int fps, double t)
        {
            int lo = 0, hi = fr.Count - 1;
            // Binary search for the first frame whose time is at least t. The frames must be
            // sorted in ascending order.
            while (lo < hi) { int m = (lo + hi) / 2; if (fr[m] >= t) hi = m; else lo = m + 1; }
            // Before or at the first frame, the time is extrapolated using the first step. It can
            // be negative, and Add skips the part before zero.
            if (hi == 0) return (t - fr[0]) / Math.Max(fr.Count > 1 ? fr[1] - fr[0] : 1.0 / fps, 1e-9) / fps;   // primo frame
            var a = fr[hi - 1]; var b = fr[hi];
            // Example at 30 fps: t halfway between frame 9 and frame 10 gives 9.5 / 30 ≈ 0.317 s.
            return (hi - 1 + (b > a ? (t - a) / (b - a) : 0.0)) / fps;
        }
        // velocità del tempo di simulazione attorno all'istante t — es. 0.2 nel replay slow
        static double LocalSpeed(IReadOnlyList<double> fr, int fps, double t)
        {
            int j = Math.Clamp((int)(OutTime(fr, fps, t) * fps), 0, Math.Max(0, fr.Count - 2));
            // Simulation seconds advanced per video second. With fewer than two frames it falls
            // back to real time.
            return fr.Count >= 2 ? (fr[j + 1] - fr[j]) * fps : 1.0;
        }
        // somma in `mix` (stereo interleaved, @start in secondi), con repitch e pan
        static void Add(float[] mix, (short[] S, int C, int Rate) wav, double start, double pitch, double gain, double pan)
        {
            int n = wav.S.Length / wav.C;
            // Example: a 44.1 kHz source at pitch 1 advances 0.91875 source frames per output
            // sample.
            double frac = pitch * wav.Rate / Rate;      // passi nel sorgente per campione di output
            long ipos = (long)Math.Floor(start * Rate) * 2;
            double fpos = 0;
            // A start before zero skips the source samples that would fall before the file begins.
            if (ipos < 0) { fpos = (-ipos / 2) * frac; ipos = 0; }
            // Stops one frame before the end, because Lerp reads frame i+1.
            for (double f = fpos; f < n - 1 && ipos + 1 < mix.Length; f += frac, ipos += 2)
            {
                int i = (int)f; float u = (float)(f - i);
                float L = Lerp(wav, i, 0, u), R = wav.C == 2 ? Lerp(wav, i, 1, u) : L;    // interpolazione lineare
                // A pan of 0 gives both channels unit gain. A pan of ±1 silences one side and
                // doubles the other.
                mix[(int)ipos] += (float)(L * gain * (1 - pan));
                mix[(int)ipos + 1] += (float)(R * gain * (1 + pan));
            }
        }
        static float Lerp((short[] S, int C, int) w, int i, int ch, float u)
            => (w.S[i * w.C + ch] * (1 - u) + w.S[(i + 1) * w.C + ch] * u) / 32768f;

        // ogni cue al suo istante di montaggio
        foreach (var (t, s) in replay.Sounds)
        {
            if (audio.Resolve(s, rng) is { } res && Wav(res.File, cache) is { } wav)
                Add(mix, wav, OutTime(frames, fps, t), Pitch(LocalSpeed(frames, fps, t), slowAudio), res.Gain, 0.0);
        }

        // rotolamento per palla: gain = 10^(dB/20) * min(1, v/2.5), pitch = (0.7 + 0.2 * min(1, v/3)) * velocità del tempo
        void AddRolling()
        {
            if (audio.LoopSound("rotolamento_loop") is not { } lp || Wav(lp.File, cache) is not { } wav) return;
            // The loop's gain is in dB. Example: -6 dB gives about 0.5.
            double lg = Math.Pow(10, lp.Gain / 20);
            int nb = replay.View.Balls.Length;
            var pos = new double[nb];                   // posizione nel loop, che si ripete a fine file
            for (int i = 0; i < nb; i++) pos[i] = rng.NextDouble() * wav.S.Length / wav.C;    // fase iniziale casuale
            // Whole output samples per video frame. Example: 48000 / 30 = 1600. At an fps that
            // does not divide 48000, the leftover samples get no rolling.
            int spf = Rate / fps;
            for (int i = 0; i < frames.Count; i++)
            {
                // Prima del colpo (l'avvicinamento della stecca) non rotola niente: la vista starebbe
                // sul primo frame, con la bilia già colpita.
                if (frames[i] < 0) continue;
                // Seek moves the replay view. It is reset at the end so callers find it at time 0.
                replay.Seek(frames[i]);
                double sp = Pitch(LocalSpeed(frames, fps, frames[i]), slowAudio);
                for (int b = 0; b < nb; b++)
                {
                    var ball = replay.View.Balls[b];
                    if (!ball.OnTable) continue;
                    double v = ball.Velocity.Horizontal.Length;
                    if (v < 0.01) continue;             // è ferma
                    double gain = Math.Clamp(v / 2.5, 0, 1) * lg;
                    double pitch = (0.7 + 0.2 * Math.Clamp(v / 3.0, 0, 1)) * sp * wav.Rate / Rate;
                    int n = wav.S.Length / wav.C;
                    for (int k = 0; k < spf; k++)
                    {
                        int o = (i * spf + k) * 2;
                        if (o + 1 >= mix.Length) break;
                        // The sample is taken with no interpolation, and the modulo wraps the
                        // loop.
                        int j = (int)pos[b] % n; double L = wav.S[j * wav.C] / 32768.0, R = wav.C == 2 ? wav.S[j * 2 + 1] / 32768.0 : L;
                        mix[o] += (float)(L * gain); mix[o + 1] += (float)(R * gain);
                        pos[b] += pitch;
                    }
                }
            }
            // Leaves the replay at the start after mixing.
            replay.Seek(0);
        }
        AddRolling();

        WriteWav(path, mix);
    }

    private static void WriteWav(string path, float[] mix)
    {
        using var w = new BinaryWriter(File.Create(path));
        int dataLen = mix.Length * 2;
        // The RIFF size counts everything after its own field: the 36 header bytes plus the data.
        w.Write("RIFF"u8); w.Write(36 + dataLen); w.Write("WAVEfmt "u8);      // PCM 16 bit stereo
        w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(Rate);
        w.Write(Rate * 4); w.Write((short)4); w.Write((short)16);
        w.Write("data"u8); w.Write(dataLen);
        // Tanh soft-clips summed voices that go past ±1 instead of wrapping them. The output peaks
        // just under 32000.
        foreach (float s in mix) w.Write((short)(Math.Tanh(s * 0.9) * 32000));
    }
}
