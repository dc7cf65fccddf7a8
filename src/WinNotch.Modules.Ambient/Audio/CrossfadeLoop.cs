/*
 * Plays an audio file as an endless 44.1 kHz stereo stream, scaled by a gain measured once from
 * the file. Read pulls exact-length chunks from the current Source. Once the current pass is
 * within the fade length of its end, it opens a second Source on the same file and mixes the two
 * with cosine and sine weights. _total, _fade and each Source's Position all count interleaved
 * samples. When the current Source reaches _total, the second one replaces it, already a fade
 * length into its own pass.
 */
namespace WinNotch.Modules.Ambient.Audio;

using NAudio.Wave;
using NAudio.Wave.SampleProviders;

/// <summary>
/// Loopt eine Audiodatei nahtlos: gegen Ende wird ein zweiter Reader geöffnet und per
/// Equal-Power-Crossfade übergeblendet.
/// </summary>
public sealed class CrossfadeLoop : ISampleProvider, IDisposable
{
    /// <summary>Zielpegel (RMS) für die Normalisierung.</summary>
    private const float TargetRms = 0.09f;

    private const int Rate = 44_100;

    private readonly string _path;
    private readonly long _total;   // Samples pro Durchlauf (Stereo, verschachtelt)
    private readonly long _fade;
    private readonly float _gain;

    private Source _current;
    private Source? _next;

    // Lesepuffer für aktuelle und nächste Quelle.
    private float[] _currentBuffer = Array.Empty<float>();
    private float[] _nextBuffer = Array.Empty<float>();

    public CrossfadeLoop(string path, double fadeSeconds = 2.0)
    {
        this._path = path;
        this._current = new Source(path);
        // Seconds times 44,100 is truncated before doubling, so the total stays even; a 10 s file
        // gives 441,000 × 2 = 882,000 samples.
        this._total = (long)(this._current.Length.TotalSeconds * Rate) * 2;
        // The fade is capped at a quarter of a pass: a 2 s fade is 176,400 samples, but a 4 s file
        // (352,800 samples) limits it to 88,200.
        this._fade = Math.Min((long)(fadeSeconds * Rate) * 2, this._total / 4);
        // Rounds down to a whole stereo pair, so the fade start falls between pairs; a quarter of
        // 882,004 is 220,501, which becomes 220,500.
        this._fade -= this._fade % 2;
        this._gain = MeasureGain(path);
    }

    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2);

    /// <summary>
    /// Abspielpegel: normalisiert jede Datei auf <see cref="TargetRms"/>, gemessen ab 30 % der Laufzeit.
    /// </summary>
    private static float MeasureGain(string path)
    {
        try
        {
            using Source probe = new Source(path);
            // Measurement starts at 30 % of the length; a 60 s file is probed from 18 s.
            probe.Seek(TimeSpan.FromSeconds(Math.Max(0d, probe.Length.TotalSeconds * 0.3)));
            // 44,100 × 2 × 12 = 1,058,400 interleaved samples.
            float[] buf = new float[Rate * 2 * 12]; // 12 s
            // If fewer than 12 s remain, ReadExact pads with silence, which counts in the mean
            // below and so lowers the measured RMS.
            probe.ReadExact(buf, buf.Length);
            double sum = 0d;
            foreach (float v in buf)
            {
                sum += v * v;
            }

            double rms = Math.Sqrt(sum / buf.Length);
            // An RMS of 0.03 gives 0.09 / 0.03 = 3; an RMS of 0.001 would give 90 but is clamped
            // to 12. A near-silent probe keeps unity gain.
            return rms < 1e-5 ? 1f : (float)Math.Clamp(TargetRms / rms, 0.15, 12.0);
        }
        catch
        {
            // Any failure to open, seek or read leaves the file at unity gain.
            return 1f;
        }
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int written = 0;
        while (written < count)
        {
            // Position includes padded silence, so remaining can reach zero or go negative near
            // the end of a pass.
            long remaining = this._total - this._current.Position;
            // At most one second reader exists at a time; it opens as soon as the current pass is
            // within the fade length of its end.
            if (this._next is null && remaining <= this._fade)
            {
                this._next = new Source(this._path);
            }

            int chunk = count - written;
            if (this._next is null)
            {
                // Without a second reader, the chunk stops exactly where the fade begins, so the
                // next loop turn opens it.
                chunk = (int)Math.Min(chunk, remaining - this._fade);
            }
            else
            {
                // During the fade, a chunk runs up to the end of the pass, so the swap check sees
                // Position reach _total.
                chunk = (int)Math.Min(chunk, Math.Max(2, remaining)); // über die Grenze lesen, nie am Rand stehen bleiben
            }

            chunk -= chunk % 2; // Stereo paar
            // A chunk is at least one stereo pair, so the loop always advances.
            if (chunk <= 0)
            {
                chunk = 2;
            }

            // The buffers only grow, and both grow together because they are always read with the
            // same chunk size.
            if (this._currentBuffer.Length < chunk)
            {
                this._currentBuffer = new float[chunk];
                this._nextBuffer = new float[chunk];
            }

            this._current.ReadExact(this._currentBuffer, chunk);

            if (this._next is null)
            {
                for (int i = 0; i < chunk; i++)
                {
                    buffer[offset + written + i] = this._currentBuffer[i] * this._gain;
                }
            }
            else
            {
                // Both sources are read together, so the second one's Position reaches the fade
                // length when the swap happens.
                this._next.ReadExact(this._nextBuffer, chunk);

                // Equal-Power-Crossfade.
                for (int i = 0; i < chunk; i += 2)
                {
                    // x is the fade progress of pair i. With a fade of 176,400: remaining 176,400
                    // at i = 0 gives 0, remaining 88,200 gives 0.5, and the end of the pass gives
                    // 1. The clamp covers pairs beyond either edge.
                    double x = (this._fade - (remaining - i)) / (double)this._fade;
                    double f = Math.Clamp(x, 0, 1);

                    // Kein Pegelloch in der Mitte der Überblendung.
                    float o = (float)Math.Cos(f * (Math.PI / 2));
                    // At f = 0.5 both weights are about 0.707, so the summed power stays 1.
                    float n = (float)Math.Sin(f * (Math.PI / 2));

                    // The file gain is applied after mixing, once for both sources, since they
                    // read the same file.
                    buffer[offset + written + i] = ((this._currentBuffer[i] * o) + (this._nextBuffer[i] * n)) * this._gain;
                    buffer[offset + written + i + 1] = ((this._currentBuffer[i + 1] * o) + (this._nextBuffer[i + 1] * n)) * this._gain;
                }
            }

            written += chunk;

            // Erst tauschen, wenn der Lesezeiger die volle Länge erreicht hat.
            if (this._current.Position >= this._total && this._next is not null)
            {
                // The new current Source is already a fade length into its pass, so its own fade
                // starts after _total minus twice _fade further samples.
                this._current.Dispose();
                this._current = this._next;
                this._next = null;
            }
        }

        // The stream never ends; every request is filled completely.
        return count;
    }

    public void Dispose()
    {
        this._current.Dispose();
        this._next?.Dispose();
    }

    /// <summary>
    /// Wraps one decoder and converts its output to stereo at 44.1 kHz, so Position and
    /// CrossfadeLoop's _total use the same unit.
    /// </summary>
    private sealed class Source : IDisposable
    {
        /// <summary>
        /// Advances by every requested sample, including padded silence, so it can run past the
        /// file's actual end.
        /// </summary>
        public long Position;

        private readonly AudioFileReader _reader;
        public readonly ISampleProvider Provider;

        public Source(string path)
        {
            this._reader = new AudioFileReader(path);
            ISampleProvider p = this._reader;
            if (p.WaveFormat.Channels == 1)
            {
                p = new MonoToStereoSampleProvider(p);
            }
            else if (p.WaveFormat.Channels > 2)
            {
                // Streams with more than two channels are reduced to two output channels.
                p = new MultiplexingSampleProvider(new[] { p }, 2);
            }

            // Auf 44,1 kHz bringen.
            if (p.WaveFormat.SampleRate != Rate)
            {
                // The resampler comes last, so Position counts samples at Rate, as _total does.
                p = new WdlResamplingSampleProvider(p, Rate);
            }

            this.Provider = p;
        }

        /// <summary>
        /// Taken from the decoder at the file's own rate; CrossfadeLoop converts it to samples at
        /// Rate.
        /// </summary>
        public TimeSpan Length => this._reader.TotalTime;

        public void Seek(TimeSpan t)
        {
            // Seeks the decoder under any conversion stage.
            this._reader.CurrentTime = t;
        }

        /// <summary>Liest genau die angeforderten Samples; fehlende werden mit Stille aufgefüllt.</summary>
        public void ReadExact(float[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                // A provider may return fewer samples than asked, so reading repeats until the
                // count is met or the source returns nothing.
                int r = this.Provider.Read(buffer, read, count - read);
                if (r <= 0)
                {
                    break;
                }

                read += r;
            }

            if (read < count)
            {
                // Only the unread tail is cleared, so a short read still returns its real samples.
                Array.Clear(buffer, read, count - read);
            }

            this.Position += count;
        }

        public void Dispose() => this._reader.Dispose();
    }
}
