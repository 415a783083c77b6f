/*
 * Reads a RIFF/WAVE file into 16-bit PCM samples with their channel count and sample rate. After
 * the header it walks the chunks, reads the format fields from fmt, skips any other chunk along
 * with its pad byte, and returns as soon as the data chunk is read.
 */
using System;
using System.IO;

namespace Solvafen.App.Audio;

/// <summary>
/// Lettura del WAV quanto basta per OpenAL: il RIFF, il fmt e i dati.
/// Serve PCM a 16 bit; canali e frequenza si leggono dal fmt.
/// </summary>
internal static class Wav
{
    public static (short[] Pcm, int Channels, int Rate) Read(string path)
    {
        using var r = new BinaryReader(File.OpenRead(path));
        if (new string(r.ReadChars(4)) != "RIFF") throw new InvalidDataException("non è un WAV");
        r.ReadInt32();
        if (new string(r.ReadChars(4)) != "WAVE") throw new InvalidDataException("non è un WAV");
        // These defaults (mono, 48000 Hz) apply if the data chunk comes before any fmt chunk.
        short channels = 1, bits = 16;
        int rate = 48000;
        // The loop stops once 8 bytes or fewer remain.
        while (r.BaseStream.Position < r.BaseStream.Length - 8)
        {
            var id = new string(r.ReadChars(4));
            var size = r.ReadInt32();
            if (id == "fmt ")
            {
                var format = r.ReadInt16();
                channels = r.ReadInt16();
                rate = r.ReadInt32();
                r.ReadInt32();
                r.ReadInt16();
                bits = r.ReadInt16();
                if (format != 1 || bits != 16) throw new InvalidDataException("serve PCM 16 bit");
                // A fmt chunk longer than 16 bytes has its extra bytes skipped. For example, size
                // 18 skips 2.
                r.BaseStream.Position += size - 16;
            }
            else if (id == "data")
            {
                var bytes = r.ReadBytes(size);
                // An odd byte count drops the last byte. For example, 5 bytes give 2 samples.
                var pcm = new short[bytes.Length / 2];
                Buffer.BlockCopy(bytes, 0, pcm, 0, pcm.Length * 2);
                return (pcm, channels, rate);
            }
            else r.BaseStream.Position += size + (size & 1);
        }
        throw new InvalidDataException("WAV senza dati");
    }
}
