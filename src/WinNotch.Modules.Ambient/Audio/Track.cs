namespace WinNotch.Modules.Ambient.Audio;

using System.Windows.Media;
using NAudio.Wave;

/// <summary>
/// Eine Ebene der Ambient-Mischung. Der Audio-Thread liest nur, was das UI geschrieben hat:
/// den Zielpegel <see cref="Target"/> und die Quelle (bei Bedarf im Hintergrund erzeugt,
/// freigegeben, sobald die Spur verstummt ist).
/// </summary>
public sealed class Track
{
    // Erzeugt die Quelle bei Bedarf.
    private readonly Func<ISampleProvider> _factory;

    // Nur eine Vorbereitung gleichzeitig (Interlocked).
    private int _preparing;

    // Im Hintergrund gesetzt, vom Audio-Thread gelesen.
    private volatile ISampleProvider? _source;

    // Zielpegel, vom UI geschrieben.
    private volatile float _target;

    // Geglätteter Pegel, nur im Audio-Thread.
    private float _current;

    // Lesepuffer des Audio-Threads.
    private float[] _buffer = Array.Empty<float>();

    public Track(string id, string name, string group, Color color, Func<ISampleProvider> factory, bool isRecording = false)
    {
        this.Id = id;
        this.Name = name;
        this.Group = group;
        this.Color = color;
        this._factory = factory;
        this.IsRecording = isRecording;
    }

    public string Id { get; }

    public string Name { get; }

    public string Group { get; }

    public Color Color { get; }

    public bool IsRecording { get; }

    public float Target
    {
        get => this._target;

        set
        {
            this._target = value;
            // Preparation starts only for a positive target when there is no source and no run in
            // progress; Exchange returning 0 means this call took the flag.
            if (value > 0f && this._source is null && Interlocked.Exchange(ref this._preparing, 1) == 0)
            {
                // Quelle im Hintergrund erzeugen.
                _ = Task.Run(this.Prepare);
            }
        }
    }

    /// <summary>
    /// Erzeugt die Quelle (kann eine Datei öffnen und dekodieren). Fehler lassen die Spur still.
    /// </summary>
    public void Prepare()
    {
        try
        {
            // ??= keeps any source that is already there.
            this._source ??= this._factory();
        }
        catch
        {
            // Spur bleibt still.
        }
        finally
        {
            // The flag is released even after a failure, so the next positive Target tries again.
            Interlocked.Exchange(ref this._preparing, 0);
        }
    }

    /// <summary>
    /// Fading from full level down to this threshold takes about 0.46 s, which is 7.6 time
    /// constants of 60 ms.
    /// </summary>
    public bool IsSilent => this._current < 0.0005f && this._target < 0.0005f;

    // Pegelglättung, Zeitkonstante 60 ms.
    private static readonly float Smooth = (float)(1 - Math.Exp(-1 / (0.06 * Generator.Rate)));

    /// <summary>
    /// Mischt diese Spur mit geglättetem Pegel in <paramref name="dest"/>. Aufgerufen vom Audio-Thread.
    /// Ist die Spur still, wird die Quelle freigegeben.
    /// </summary>
    internal void MixInto(float[] dest, int offset, int count)
    {
        if (this.IsSilent)
        {
            // Once silent, the source is dropped, and a later positive Target builds a fresh one
            // from the factory.
            if (this._source is IDisposable d)
            {
                d.Dispose();
            }

            this._source = null;
            this._current = 0;
            // A target raised during the release saw the old source and prepared nothing, so the
            // preparation starts here.
            if (!this.IsSilent && Interlocked.Exchange(ref this._preparing, 1) == 0)
            {
                _ = Task.Run(this.Prepare);
            }

            return;
        }

        ISampleProvider? src = this._source;
        if (src is null)
        {
            return; // Quelle wird noch vorbereitet
        }

        if (this._buffer.Length < count)
        {
            this._buffer = new float[count];
        }

        src.Read(this._buffer, 0, count);

        // Target is read once per buffer, while the ramp inside moves per stereo frame.
        float target = this.Target;
        float c = this._current;
        for (int i = 0; i < count; i += 2)
        {
            c += (target - c) * Smooth;
            // A target of 0.5 therefore plays at 0.25, about -12 dB.
            float gain = c * c; // quadratische Pegelkurve
            dest[offset + i] += this._buffer[i] * gain;
            dest[offset + i + 1] += this._buffer[i + 1] * gain;
        }

        this._current = c;
    }
}
