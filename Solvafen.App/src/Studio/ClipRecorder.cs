/*
 * Records OpenGL frames to video by piping raw RGBA pixels to an ffmpeg child process. FindFfmpeg
 * locates the executable, and the constructor starts ffmpeg with a vertical flip and optional
 * badge filters. Capture is called once per rendered frame, and Finish closes the pipe and waits
 * for ffmpeg. In mp4 mode frames go to a side file, which Finish either muxes with a WAV track
 * into the final output or renames to it. In PNG mode ffmpeg writes numbered images into a folder,
 * and the WAV is copied beside them. Dispose kills ffmpeg if it is still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Silk.NET.OpenGL;

namespace Solvafen.App.Studio;

internal sealed class ClipRecorder : IDisposable
{
    private readonly Process _ffmpeg;
    private readonly Stream _input;
    private readonly byte[] _frame;
    /// <summary>
    /// Where ffmpeg writes its frames: a numbered PNG pattern inside the output folder, or the
    /// output path with a .video.mp4 extension for later muxing.
    /// </summary>
    private readonly string _video;
    private readonly string _output;
    private readonly bool _png;

    public int Width { get; }
    public int Height { get; }
    public int Frames { get; private set; }

    /// Cerca ffmpeg accanto al programma e poi nel PATH
    public static string FindFfmpeg()
    {
        var exe = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
                            .Prepend(AppContext.BaseDirectory))
        {
            if (string.IsNullOrWhiteSpace(dir)) continue;
            var candidate = Path.Combine(dir, exe);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// `badge` è la scritta della spia REC in alto a destra
    public ClipRecorder(string ffmpeg, string output, int width, int height, int fps, bool png, string badge = null, string fontFile = null)
    {
        // H.264 vuole dimensioni pari
        Width = width & ~1;
        Height = height & ~1;
        // Four bytes per pixel at the rounded size; for example, 1921x1081 is rounded to 1920x1080
        // and needs 8294400 bytes.
        _frame = new byte[Width * Height * 4];
        _output = output;
        _png = png;
        _video = png ? Path.Combine(output, "fotogramma_%05d.png")
                     : Path.ChangeExtension(output, ".video.mp4");
        if (png) Directory.CreateDirectory(output);
        else Directory.CreateDirectory(Path.GetDirectoryName(output)!);

        var start = new ProcessStartInfo(ffmpeg)
        {
            RedirectStandardInput = true, UseShellExecute = false, CreateNoWindow = true,
        };
        // ffmpeg reads raw RGBA of exactly Width by Height at the given rate from stdin ("-"), and
        // -y overwrites any existing output.
        foreach (var a in new[] { "-y", "-loglevel", "error", "-f", "rawvideo", "-pix_fmt", "rgba",
                                  "-s", $"{Width}x{Height}", "-r", $"{fps}", "-i", "-",
                                  "-vf", Filters(badge, fontFile) })
            start.ArgumentList.Add(a);
        // PNG mode keeps ffmpeg's default image encoder, while mp4 gets x264 at CRF 15 with the
        // yuv420p pixel format.
        if (!png)
        {
            foreach (var a in new[] { "-c:v", "libx264", "-preset", "slow" })
                start.ArgumentList.Add(a);
            foreach (var a in new[] { "-crf", "15", "-pix_fmt", "yuv420p" })
                start.ArgumentList.Add(a);
        }
        start.ArgumentList.Add(_video);

        _ffmpeg = Process.Start(start) ?? throw new InvalidOperationException("ffmpeg non parte");
        _input = _ffmpeg.StandardInput.BaseStream;
    }

    /// Ribalta l'immagine letta dal GL e, se c'è una spia, vi scrive la scritta con ombra e un pallino rosso lampeggiante
    private static string Filters(string badge, string fontFile)
    {
        // Without a badge only the vertical flip is applied, because glReadPixels returns rows
        // bottom-up.
        if (badge == null) return "vflip";
        // Backslashes become slashes and colons are escaped, because a colon separates filter
        // options.
        var face = fontFile != null ? $"fontfile='{fontFile.Replace('\\', '/').Replace(":", "\\:")}':" : "";
        // The text's opacity pulses on a one-second sine wave, and the red dot is shown for the
        // first 0.6 s of each second; sizes and positions scale with the frame height.
        return "vflip," +
               $"drawtext={face}text='{badge}':fontsize=h*0.042:fontcolor=white:alpha='0.72+0.28*sin(2*PI*t)':shadowcolor=black@0.6:shadowx=2:shadowy=2:" +
               "x=w-tw-h*0.035-h*0.05:y=h*0.035," +
               $"drawtext={face}text='•':fontsize=h*0.11:fontcolor=0xE53935:enable='lt(mod(t,1),0.6)':x=w-tw-h*0.03:y=h*0.035+h*0.019-th/2";
    }

    /// Legge quello che il GL ha appena disegnato e lo infila nel flusso video
    public unsafe void Capture(GL gl)
    {
        // Pack alignment 1 keeps rows tightly packed, so the data matches Width*Height*4 for any
        // width.
        gl.PixelStore(PixelStoreParameter.PackAlignment, 1);
        fixed (byte* ptr = _frame)
            gl.ReadPixels(0, 0, (uint)Width, (uint)Height, PixelFormat.Rgba, PixelType.UnsignedByte, ptr);
        // Writes straight into ffmpeg's stdin pipe, so this can block while ffmpeg falls behind.
        _input.Write(_frame, 0, _frame.Length);
        Frames++;
    }

    /// Chiude il flusso, attende la fine di ffmpeg e, se c'è una traccia sonora, la infila nel mp4
    public string Finish(string ffmpeg, string wav)
    {
        // Closing stdin signals the end of the stream; ffmpeg finishes the file only after that,
        // which is why WaitForExit comes next.
        _input.Flush();
        _input.Close();
        _ffmpeg.WaitForExit();
        if (_png)
        {
            if (wav != null && File.Exists(wav)) File.Copy(wav, Path.Combine(_output, "audio.wav"), true);
            return _output;
        }
        if (wav == null || !File.Exists(wav))
        {
            File.Move(_video, _output, true);
            return _output;
        }
        var muxStart = new ProcessStartInfo(ffmpeg)
        {
            UseShellExecute = false, CreateNoWindow = true,
        };
        // The video stream is copied, the audio is encoded to AAC, and -shortest trims the result
        // to the shorter of the two tracks.
        foreach (var a in new[] { "-y", "-loglevel", "error", "-i", _video, "-i", wav,
                                  "-c:v", "copy", "-c:a", "aac", "-b:a", "256k", "-shortest", _output })
            muxStart.ArgumentList.Add(a);
        using (var mux = Process.Start(muxStart))
        {
            mux?.WaitForExit();
            // If muxing fails or the process does not start, the silent video is moved into place
            // instead, so an output file exists either way.
            if (mux?.ExitCode == 0 && File.Exists(_output)) File.Delete(_video);
            else File.Move(_video, _output, true);
        }
        return _output;
    }

    public void Dispose()
    {
        // An IOException from the pipe is ignored so that the process can still be killed.
        try { _input.Dispose(); } catch (IOException) { }
        if (!_ffmpeg.HasExited) _ffmpeg.Kill();
        _ffmpeg.Dispose();
    }
}
