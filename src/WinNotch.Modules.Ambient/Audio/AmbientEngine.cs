namespace WinNotch.Modules.Ambient.Audio;

using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

/// <summary>
/// Mixt alle <see cref="Track"/>s auf 44,1 kHz Stereo und gibt sie über WASAPI im nativen Format aus.
/// Der Sample-Provider darf nur im Audio-Thread gelesen werden (<see cref="Read"/>); Status, den das UI
/// schreibt, sind einfache Felder.
/// </summary>
public sealed class AmbientEngine : ISampleProvider, IDisposable
{
    // Schwelle des Spitzenbegrenzers für die Summe.
    private const float LimitThreshold = 0.85f; // ≈ -1,4 dB

    /// <summary>
    /// The UI writes Master and Duck, and Read picks them up once per buffer. Their product is the
    /// gain target, reached through the 0.25 s smoothing.
    /// </summary>
    public volatile float Master = 0.8f;

    public volatile float Duck = 1f;

    // Pause: der Ausgang läuft weiter, der Pegel gleitet auf 0.
    public volatile bool Paused;

    /// <summary>
    /// Only Read on the audio thread writes this; CurrentGain reads it from other threads.
    /// </summary>
    private float _gain;

    // ISampleProvider am Ende der Kette.
    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(Generator.Rate, 2);

    // Abgriff der Summe vor Pegel und Begrenzer; wird im Audio-Thread aufgerufen.
    internal Action<float[], int, int>? Tap;

    public event Action<Exception>? OutputFailed;

    public string OutputInfo { get; private set; } = "";

    /// <summary>
    /// Copies into a new array and swaps the reference, so a Read that is already looping keeps its
    /// old snapshot.
    /// </summary>
    public void SetTracks(IEnumerable<Track> tracks) => this._tracks = tracks.ToArray();

    public IReadOnlyList<Track> Tracks => this._tracks;

    /// <summary>
    /// A track counts as active as soon as its target exceeds 0.001, even while its source is still
    /// being prepared.
    /// </summary>
    public bool AnyActive => this._tracks.Any(t => t.Target > 0.001f);

    public bool IsOutputRunning => this._out is not null;

    private volatile Track[] _tracks = Array.Empty<Track>();
    private readonly object _gate = new();
    private IWavePlayer? _out;
    private MMDevice? _device;

    /// <summary>
    /// One-pole coefficients per stereo frame. Gain follows with a 0.25 s time constant and the
    /// limiter releases with 0.4 s; about 63 % of a gain step is covered after 11,025 frames.
    /// </summary>
    private static readonly float Smooth = (float)(1 - Math.Exp(-1 / (0.25 * Generator.Rate)));
    private static readonly float LimitRelease = (float)(1 - Math.Exp(-1 / (0.4 * Generator.Rate)));

    public int Read(float[] buffer, int offset, int count)
    {
        // Tracks add into the buffer, so it has to start at zero.
        Array.Clear(buffer, offset, count);
        foreach (Track t in this._tracks)
        {
            t.MixInto(buffer, offset, count);
        }

        // Tap receives the raw sum, before gain and limiting.
        this.Tap?.Invoke(buffer, offset, count);
        float target = this.Paused ? 0f : this.Master * this.Duck; // Pause / Ziel
        float g = this._gain;
        float limit = this._limit;
        // Steps through stereo pairs, so count is taken to be even.
        for (int i = 0; i < count; i += 2)
        {
            g += (target - g) * Smooth;
            float l = (buffer[offset + i] * g);
            float r = (buffer[offset + i + 1] * g);
            float peak = Math.Max(Math.Abs(l), Math.Abs(r));
            // For example, a peak of 1.7 gives want 0.5, which brings that sample back to 0.85.
            float want = peak > LimitThreshold ? (LimitThreshold / peak) : 1f;

            // Sofort absenken, langsam wieder freigeben.
            if (want < limit)
            {
                limit = want;
            }
            else
            {
                limit += (1f - limit) * LimitRelease;
            }

            buffer[offset + i] = SoftClip(l * limit);
            buffer[offset + i + 1] = SoftClip(r * limit);
        }

        this._gain = g;
        this._limit = limit;
        // Always reports a full buffer, so the player never sees an end of stream.
        return count; // endlos
    }

    /// <summary>Momentaner, geglätteter Faktor der Pegel-Steuerung (Master × Duck).</summary>
    public float CurrentGain => this._gain;

    /// <summary>Weiches Begrenzen auf ±1 (kubisch).</summary>
    private static float SoftClip(float x)
    {
        if (x > 1f)
        {
            return 1f;
        }

        if (x < -1f)
        {
            return -1f;
        }

        // At ±1 the curve reaches ±1 with zero slope, so it joins the clamps smoothly. Near zero
        // it scales by 1.5, and 0.85 comes out at about 0.97.
        return x * (1.5f - (0.5f * x * x));
    }

    private float _limit = 1f;

    public void EnsureOutput()
    {
        // _gate serialises start and stop, and a second call while output is running does nothing.
        lock (this._gate)
        {
            if (this._out is not null)
            {
                return;
            }

            IWavePlayer? player = null;
            try
            {
                (player, string info) = this.CreateOutput();
                player.PlaybackStopped += (_, e) =>
                {
                    if (e.Exception is not null)
                    {
                        this.OutputFailed?.Invoke(e.Exception);
                    }
                };
                // _out is stored only after Play succeeds. On any failure it stays null, the player
                // and device are released and OutputFailed is raised, so a later call can try again.
                player.Play();
                this._out = player;
                this.OutputInfo = info;
                // Runs after Play because the process's audio session only exists once playback
                // has started.
                NameSession(); // In der Sound-Mischung heißt der Ton „Dranotra Notch Geräusche“, nicht „Unbekannte Anwendung“.
            }
            catch (Exception ex)
            {
                player?.Dispose();
                this._device?.Dispose();
                this._device = null;
                this.OutputFailed?.Invoke(ex);
            }
        }
    }

    private (IWavePlayer Player, string Info) CreateOutput()
    {
        // Kopfhörer/Lautsprecher direkt im nativen Mix-Format; sonst WaveOut.
        MMDevice? dev = null;
        WasapiOut? wasapi = null;
        try
        {
            using MMDeviceEnumerator me = new MMDeviceEnumerator();
            dev = me.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            WaveFormat native = dev.AudioClient.MixFormat;
            // Only a stereo mix format uses WASAPI; any other channel count releases the device
            // and falls back to WaveOut.
            if (native.Channels == 2)
            {
                // The engine renders at 44.1 kHz, so a device running at, say, 48 kHz gets a
                // resampled stream.
                ISampleProvider src = native.SampleRate != Generator.Rate
                    ? new WdlResamplingSampleProvider(this, native.SampleRate)
                    : this;
                wasapi = new WasapiOut(dev, AudioClientShareMode.Shared, true, 120);
                wasapi.Init(src);
                // The device is kept so that StopOutput can release it.
                this._device = dev;
                return (wasapi, $"WASAPI {native.SampleRate} Hz Float, {dev.FriendlyName}");
            }

            dev.Dispose();
        }
        catch
        {
            // WASAPI nicht verfügbar → WaveOut; Angefangenes wird freigegeben.
            wasapi?.Dispose();
            dev?.Dispose();
        }

        WaveOutEvent w = new() { DesiredLatency = 200, NumberOfBuffers = 3 };
        w.Init(this);
        return (w, "WaveOut (Rückfall)");
    }

    public void StopOutput()
    {
        lock (this._gate)
        {
            if (this._out is null)
            {
                return;
            }

            try
            {
                this._out.Stop();
                this._out.Dispose();
            }
            catch
            {
                // Ausgabe bereits weg.
            }

            // Cleared even when Stop or Dispose throws, so EnsureOutput can start afresh.
            this._out = null;
            this._device?.Dispose();
            this._device = null;
        }
    }

    // Benennt die Audio-Session dieses Prozesses im Lautstärkemischer.
    private static void NameSession()
    {
        try
        {
            using MMDeviceEnumerator me = new MMDeviceEnumerator();
            using MMDevice dev = me.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            SessionCollection sessions = dev.AudioSessionManager.Sessions;
            uint pid = (uint)Environment.ProcessId;
            // Every session belonging to this process on the default render device gets the name.
            for (int i = 0; i < sessions.Count; i++)
            {
                AudioSessionControl s = sessions[i];
                if (s.GetProcessID == pid)
                {
                    s.DisplayName = "Dranotra Notch Geräusche";
                }
            }
        }
        catch
        {
            // Session noch nicht vorhanden – ohne Namen weiter.
        }
    }

    /// <summary>
    /// Only stops output; tracks and their sources are left as they are.
    /// </summary>
    public void Dispose() => this.StopOutput();
}
