/*
 * Turns an MP3 or WAV file into one in-memory array of 16-bit interleaved samples, together with
 * its channel count and rate. NLayer decodes MP3 to floats, which are clamped and quantized. WAV
 * is walked chunk by chunk, and 8-, 16- or 24-bit PCM is converted to 16-bit. Unsupported or
 * malformed input throws rather than returning an empty song.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace SlipSkidGauntlet.BouncyHatch
{
    /// <summary>A song fully decoded to 16-bit interleaved PCM.</summary>
    internal sealed class DecodedSong
    {
        public short[] Samples = Array.Empty<short>();
        public int Channels = 2;
        public int SampleRate = 44100;
        /// <summary>
        /// Frames are samples per channel; e.g. 10,584,000 stereo samples at 44100 Hz give
        /// 5,292,000 frames and a Length of 120 s.
        /// </summary>
        public int Frames => Channels > 0 ? Samples.Length / Channels : 0;
        public double Length => SampleRate > 0 ? (double)Frames / SampleRate : 0;
    }

    /// <summary>
    /// Decodes .mp3 and .wav to PCM. MP3 goes through the bundled NLayer decoder.
    /// </summary>
    internal static class MusicDecoder
    {
        public static DecodedSong Load(string path)
        {
            // The format is chosen by extension alone, ignoring case; file contents are not
            // inspected.
            if (path.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase)) return LoadMp3(path);
            if (path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)) return LoadWav(path);
            throw new NotSupportedException("Only .mp3 and .wav are supported.");
        }

        /// <summary>
        /// Stream entry point for MP3; decoding matches the file path.
        /// </summary>
        public static DecodedSong LoadMp3(Stream stream)
        {
            using var mp3 = new NLayer.MpegFile(stream);
            return Decode(mp3);
        }

        private static DecodedSong LoadMp3(string path)
        {
            using var mp3 = new NLayer.MpegFile(path);
            return Decode(mp3);
        }

        private static DecodedSong Decode(NLayer.MpegFile mp3)
        {
            int ch = mp3.Channels;
            int rate = mp3.SampleRate;
            // gather into growable storage - songs are a few minutes so this is a few tens of MB
            var all = new MemoryStream();
            var bw = new BinaryWriter(all);
            // Each read fills up to one second of interleaved samples.
            var buf = new float[rate * ch];
            int read;
            while ((read = mp3.ReadSamples(buf, 0, buf.Length)) > 0)
            {
                for (int i = 0; i < read; i++)
                {
                    var v = buf[i];
                    // Clamping first makes out-of-range decoder output saturate instead of
                    // wrapping in the short cast; 0.5 becomes 16383.
                    if (v > 1f) v = 1f; else if (v < -1f) v = -1f;
                    bw.Write((short)(v * 32767f));
                }
            }
            bw.Flush();
            // The written bytes are reinterpreted as shorts, two bytes each.
            var bytes = all.ToArray();
            var samples = new short[bytes.Length / 2];
            Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * 2);
            return new DecodedSong { Samples = samples, Channels = ch, SampleRate = rate };
        }

        private static DecodedSong LoadWav(string path)
        {
            using var br = new BinaryReader(File.OpenRead(path));
            // Header: RIFF tag, overall size (read and ignored), then the WAVE tag.
            if (new string(br.ReadChars(4)) != "RIFF") throw new InvalidDataException("not a RIFF file");
            br.ReadInt32();
            if (new string(br.ReadChars(4)) != "WAVE") throw new InvalidDataException("not a WAVE file");
            int fmt = 0, ch = 0, rate = 0, bits = 0;
            short[] samples = null;
            // Walks chunks while a full 8-byte chunk header remains; unknown chunks are skipped by
            // seeking to their end.
            while (br.BaseStream.Position + 8 <= br.BaseStream.Length)
            {
                var id = new string(br.ReadChars(4));
                int size = br.ReadInt32();
                // Chunk bodies are padded to even length, so a 13-byte chunk ends 14 bytes later.
                long end = br.BaseStream.Position + size + (size & 1);
                if (id == "fmt ")
                {
                    // Fields in order: format tag, channels, rate, then byte rate and block align
                    // (both skipped), then bits per sample.
                    fmt = br.ReadInt16();
                    ch = br.ReadInt16();
                    rate = br.ReadInt32();
                    br.ReadInt32();
                    br.ReadInt16();
                    bits = br.ReadInt16();
                    if (fmt != 1 && fmt != unchecked((short)0xFFFE)) throw new InvalidDataException("only PCM wav");
                }
                else if (id == "data")
                {
                    // Bit depth comes from an earlier fmt chunk; a data chunk before fmt sees bits
                    // 0 and throws.
                    if (bits == 16)
                    {
                        samples = new short[size / 2];
                        var bytes = br.ReadBytes(samples.Length * 2);
                        Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);
                    }
                    else if (bits == 8)
                    {
                        var raw = br.ReadBytes(size);
                        samples = new short[raw.Length];
                        // 8-bit WAV is unsigned around 128; 255 becomes 127 << 8 = 32512 and 0
                        // becomes -32768.
                        for (int i = 0; i < raw.Length; i++) samples[i] = (short)((raw[i] - 128) << 8);
                    }
                    else if (bits == 24)
                    {
                        var raw = br.ReadBytes(size);
                        samples = new short[raw.Length / 3];
                        for (int i = 0; i < samples.Length; i++)
                            samples[i] = (short)(raw[i * 3 + 1] | (raw[i * 3 + 2] << 8));
                    }
                    else throw new InvalidDataException(bits + "-bit wav not supported");
                }
                // Always seeks to the padded end, whatever was read, so the next header is
                // aligned.
                br.BaseStream.Position = end;
            }
            if (samples == null || ch == 0) throw new InvalidDataException("no audio data");
            return new DecodedSong { Samples = samples, Channels = ch, SampleRate = rate };
        }
    }
}
