using System.Diagnostics;
using System.Runtime.InteropServices;
using Silk.NET.OpenGL;
using Solvafen.App.Audio;
using Solvafen.App.Studio;
using Solvafen.Core.Audio;
using Solvafen.Core.Games;
using Solvafen.Core.Geometry;
using Solvafen.Core.Physics;
using Xunit;

namespace Solvafen.Tests;

/// <summary>Lo studio video senza finestra: i fotogrammi in un mp4 con ffmpeg, il suono del tiro in un WAV.</summary>
public class StudioTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("solvafen-studio").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // Il GL che ClipRecorder legge: la metà alta del fotogramma (in GL le righe vanno dal basso) rossa, la bassa blu.
    private delegate void PixelStoreFn(int name, int value);
    private delegate void ReadPixelsFn(int x, int y, int width, int height, int format, int type, nint data);
    private static readonly PixelStoreFn PixelStore = (_, _) => { };
    private static readonly ReadPixelsFn ReadPixels = (x, y, width, height, format, type, data) =>
    {
        var rgba = new byte[width * height * 4];
        for (int i = 0; i < width * height; i++)
            (rgba[i * 4], rgba[i * 4 + 2], rgba[i * 4 + 3]) = i / width >= height / 2 ? ((byte)255, (byte)0, (byte)255) : ((byte)0, (byte)255, (byte)255);
        Marshal.Copy(rgba, 0, data, rgba.Length);
    };

    /// <summary>Il tiro di apertura, registrato come fa il programma mentre le bilie corrono.</summary>
    private static ShotReplay RecordShot()
    {
        IGameSession session = GameCatalog.Modules.Single(m => m.Id == "solvafen")
            .CreateSession(new TableEnvironment(), new PhysicsParams());
        session.Shoot(new CueShot(0, 0, 0, 0, 2.5));
        var replay = new ShotReplay(session.Sim, session.ThrowsByHand);
        for (int i = 0; i < 6000 && session.Phase == GamePhase.Rolling; i++)
            session.Update(1.0 / 60);
        replay.Stop();
        return replay;
    }

    private static AudioEngine Bank()
    {
        var audio = new AudioEngine();
        audio.SetBank(SoundBank.Load(Path.Combine(AssetCatalog.LocateDefault(), "suoni")));
        return audio;
    }

    private static string Run(string exe, params string[] args)
    {
        var start = new ProcessStartInfo(exe) { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var a in args) start.ArgumentList.Add(a);
        using var p = Process.Start(start)!;
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    /// <summary>
    /// Cinque fotogrammi letti dal GL e il suono del tiro diventano un mp4 H.264 con la traccia AAC,
    /// dritto (il GL legge dal basso, il video va dall'alto) e senza il file video di lavoro accanto.
    /// </summary>
    [Fact]
    public void ClipRecorderTurnsFramesAndSoundIntoAPlayableMp4()
    {
        string ffmpeg = ClipRecorder.FindFfmpeg() ?? throw new InvalidOperationException("ffmpeg non trovato");
        var gl = GL.GetApi(name => name switch
        {
            "glPixelStorei" => Marshal.GetFunctionPointerForDelegate(PixelStore),
            "glReadPixels" => Marshal.GetFunctionPointerForDelegate(ReadPixels),
            _ => 0,
        });
        var replay = RecordShot();
        var frames = StudioClip.FrameTimes(0, 5.0 / 30, 30, 1.0);
        string file = Path.Combine(_dir, "clip.mp4"), wav = Path.Combine(_dir, "clip.wav");
        using (var audio = Bank())
            ReplayMixer.Write(wav, replay, frames, 30, audio, 0.5);

        using var rec = new ClipRecorder(ffmpeg, file, 65, 48, 30, false);
        for (int i = 0; i < 5; i++)
            rec.Capture(gl);
        Assert.Equal(file, rec.Finish(ffmpeg, wav));

        string streams = Run("ffprobe", "-v", "error", "-count_frames", "-show_entries",
            "stream=codec_type,codec_name,width,height,nb_read_frames", "-of", "csv=p=0", file);
        Assert.Contains("h264,video,64,48,5", streams);
        Assert.Contains("aac,audio", streams);
        Assert.Equal(new[] { "clip.mp4", "clip.wav" }, Directory.GetFiles(_dir).Select(Path.GetFileName).Order());
        string ppm = Path.Combine(_dir, "alto.ppm");
        Run("ffmpeg", "-v", "error", "-i", file, "-frames:v", "1", "-vf", "format=rgb24,crop=1:1:32:4", ppm);
        byte[] top = File.ReadAllBytes(ppm)[^3..];
        Assert.True(top[0] > 200 && top[2] < 60, $"in alto ci va il rosso, non ({top[0]},{top[1]},{top[2]})");

        // Di nuovo sullo stesso file, con una traccia che ffmpeg non legge: il montaggio fallisce e
        // resta il video nuovo (3 fotogrammi), non quello di prima.
        File.WriteAllText(wav, "non è un wav");
        using var again = new ClipRecorder(ffmpeg, file, 65, 48, 30, false);
        for (int i = 0; i < 3; i++)
            again.Capture(gl);
        Assert.Equal(file, again.Finish(ffmpeg, wav));
        Assert.Contains("h264,video,64,48,3", Run("ffprobe", "-v", "error", "-count_frames", "-show_entries",
            "stream=codec_type,codec_name,width,height,nb_read_frames", "-of", "csv=p=0", file));
    }

    /// <summary>
    /// Nel WAV del montaggio, con mezzo secondo di avvicinamento della stecca prima del colpo e il
    /// rallentatore a metà, il primo suono è il colpo di stecca: a 1 s del video, non prima (niente
    /// rotola finché la stecca non ha colpito) e non dopo.
    /// </summary>
    [Fact]
    public void ReplayMixerPutsTheFirstSoundOnTheCueStrike()
    {
        var replay = RecordShot();
        Assert.Equal(("stecca_bilia", 0.0), (replay.Sounds[0].Cue.Event, replay.Sounds[0].Time));
        var frames = StudioClip.FrameTimes(-0.5, replay.Duration, 30, 0.5);
        string wav = Path.Combine(_dir, "mix.wav");
        using (var audio = Bank())
            ReplayMixer.Write(wav, replay, frames, 30, audio, 0.5);

        var (pcm, channels, rate) = Wav.Read(wav);
        int first = Array.FindIndex(pcm, s => Math.Abs((int)s) > 300) / channels;
        Assert.InRange(first / (double)rate, 0.995, 1.02);
    }
}
