/*
 * Sample generators for endless synthetic sounds, built on Generator, which fills interleaved
 * stereo buffers one left/right pair per Next call. Small struct helpers hold per-channel state: a
 * xorshift random source, noise colouring filters, one-pole and state-variable filters and a
 * random drift. Each generator keeps its helpers as fields and calls them once per sample. Because
 * they are structs, a copied helper would not carry its state back, so they must be used through
 * the field. Each generator instance owns a FastRandom, which Drift advances by reference.
 */
namespace WinNotch.Modules.Ambient.Audio;

using NAudio.Wave;

/// <summary>Schneller Xorshift-Zufallsgenerator fürs Rauschen.</summary>
public struct FastRandom
{
    private uint _s;

    public FastRandom(int seed)
    {
        // A zero state would stay zero under xorshift, so a zero seed is replaced with a fixed
        // nonzero constant.
        this._s = (uint)(seed == 0 ? unchecked((int)0x9E3779B9) : seed);
    }

    public float Next()
    {
        // Xorshift32, im –1...+1-Bereich
        this._s ^= this._s << 13;
        this._s ^= this._s >> 17;
        this._s ^= this._s << 5;

        // The low 24 bits divided by 2^23 lie in 0 to just under 2; subtracting 1 gives [-1, 1). A
        // value of 0x800000 maps to 0.
        return (float)(this._s & 0x00FFFFFF) / 0x800000 - 1f;
    }

    /// <summary>0 bis 1 (für Modulationen).</summary>
    public float Unit() => (this.Next() + 1f) * 0.5f;

    /// <summary>
    /// Because Unit stays below 1, Range(3, 14) stays below 14.
    /// </summary>
    public float Range(float a, float b) => a + ((b - a) * this.Unit());
}

/// <summary>Basis für Endlos-Generatoren: 44,1 kHz Stereo Float.</summary>
public abstract class Generator : ISampleProvider
{
    public const int Rate = 44_100;

    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2);

    /// <summary>
    /// Writes pairs, so count is expected to be even; it always reports count as filled.
    /// </summary>
    public int Read(float[] buffer, int offset, int count)
    {
        for (int i = 0; i < count; i += 2)
        {
            this.Next(out float l, out float r);
            buffer[offset + i] = l;
            buffer[offset + i + 1] = r;
        }

        return count;
    }

    protected abstract void Next(out float l, out float r);

    /// <summary>Eins-Pol-Koeffizient für eine Grenzfrequenz.</summary>
    protected static float Coef(double hz) => (float)(1 - Math.Exp(-2 * Math.PI * hz / Rate));

    /// <summary>
    /// A per-sample factor that drops a value to 1/e after the given time; 0.012 s is about 529
    /// samples.
    /// </summary>
    protected static float Decay(double seconds) => (float)Math.Exp(-1 / (seconds * Rate));

    /// <summary>
    /// Mixes the tick count with a shared random value, so generators created together get
    /// different sequences.
    /// </summary>
    protected FastRandom Rnd = new(Environment.TickCount ^ Random.Shared.Next());
}

/// <summary>Rosa Rauschen aus weißem Rauschen.</summary>
public struct Pink
{
    private float _b0, _b1, _b2;

    /// <summary>Paul-Kellet-Filter auf weißem Rauschen (-3 dB/Okt.).</summary>
    public float Process(float w)
    {
        // Three leaky one-pole stages with different decays; their sum, plus a direct part, tilts
        // white noise downward.
        this._b0 = (0.99765f * this._b0) + (w * 0.0990460f);
        this._b1 = (0.96300f * this._b1) + (w * 0.2965164f);
        this._b2 = (0.57000f * this._b2) + (w * 1.0526913f);
        return (this._b0 + this._b1 + this._b2 + (w * 0.1848f)) * 0.22f;
    }
}

public struct Brown
{
    private float _b;

    public float Process(float w)
    {
        // A leaky integrator: the division by 1.02 pulls the sum back toward zero, so it cannot
        // wander off.
        this._b = (this._b + (0.02f * w)) / 1.02f;
        return this._b * 3.2f;
    }
}

public struct OnePole
{
    private float _y;

    /// <summary>
    /// Returns the updated state, so repeated calls follow the input at rate a.
    /// </summary>
    public float Low(float x, float a) => this._y += a * (x - this._y);

    /// <summary>
    /// Shares state with Low, so one OnePole instance should use only one of the two.
    /// </summary>
    public float High(float x, float a) => x - this.Low(x, a);
}

public struct Svf
{
    private float _low, _band;

    // Zustandsvariablen-Filter, Bandpass-Ausgang.
    public float Band(float x, double hz, float q)
    {
        // Capping at 7,350 Hz (a sixth of Rate) caps f at 2·sin(π/6) = 1.
        float f = (float)(2 * Math.Sin(Math.PI * Math.Min(hz, 7350) / Generator.Rate));
        this._low += f * this._band;
        // q damps the band feedback; a smaller q gives a narrower, more ringing band.
        float high = x - this._low - (q * this._band);
        this._band += f * high;
        return this._band;
    }
}

/// <summary>Langsam wandernder Zufallswert (0 bis 1).</summary>
public struct Drift
{
    private float _value;
    private float _target;
    private int _left;

    public float Next(ref FastRandom rnd, float speedHz)
    {
        // _left starts at 0, so the first call picks a target at once.
        if (--this._left <= 0)
        {
            this._target = rnd.Unit();
            // At 0.12 Hz the hold is 367,500 samples, randomly scaled by 0.6 to 1.4.
            this._left = (int)(Generator.Rate / Math.Max(0.01f, speedHz) * rnd.Range(0.6f, 1.4f));
        }

        // The glide step is speedHz·4 / Rate per sample, so the value moves most of the way to a
        // target well within one hold period.
        this._value += (this._target - this._value) * (speedHz * 4f / Generator.Rate);
        return this._value;
    }
}

// ───────────────────────────────────── Bibliothek ─────────────────────────────────────

public sealed class WhiteNoise : Generator
{
    protected override void Next(out float l, out float r)
    {
        // Scaled to ±0.16 per channel, with independent noise on each side.
        l = this.Rnd.Next() * 0.16f;
        r = this.Rnd.Next() * 0.16f;
    }
}

public sealed class PinkNoise : Generator
{
    private Pink _l, _r;

    protected override void Next(out float l, out float r)
    {
        l = this._l.Process(this.Rnd.Next()) * 0.30f;
        r = this._r.Process(this.Rnd.Next()) * 0.30f;
    }
}

public sealed class BrownNoise : Generator
{
    private Brown _l, _r;

    protected override void Next(out float l, out float r)
    {
        l = this._l.Process(this.Rnd.Next()) * 0.55f;
        r = this._r.Process(this.Rnd.Next()) * 0.55f;
    }
}

public sealed class Wind : Generator
{
    private Pink _pl, _pr;
    private Svf _fl, _fr;
    private Drift _pitch, _gust, _pan;

    protected override void Next(out float l, out float r)
    {
        float pitch = this._pitch.Next(ref this.Rnd, 0.12f);
        float gust = this._gust.Next(ref this.Rnd, 0.18f);
        // The pan stays between 0.3 and 0.7.
        float pan = 0.3f + (0.4f * this._pan.Next(ref this.Rnd, 0.05f));

        // The squared drift favours low pitches; hz lies between 220 and 920.
        double hz = 220 + (700 * pitch * pitch);
        // The amplitude runs from 0.375 to 1.8.
        float amp = (0.25f + (0.95f * gust * gust)) * 1.5f;

        l = this._fl.Band(this._pl.Process(this.Rnd.Next()), hz, 0.55f) * amp * (1.30f - pan);
        // Each side's pan weight lies between 0.6 and 1.0. The right band sits 7 % higher, so the
        // channels differ.
        r = this._fr.Band(this._pr.Process(this.Rnd.Next()), hz * 1.07, 0.55f) * amp * (0.30f + pan);
    }
}

public sealed class ClockTick : Generator
{
    private int _pos;
    private bool _tock;
    private float _env, _noiseEnv;
    private float _freq, _phase;
    private OnePole _hp;

    protected override void Next(out float l, out float r)
    {
        // Triggers when _pos was 0 and then reloads it to Rate, so beats fall 44,101 samples apart
        // and alternate between 1,650 Hz and 2,150 Hz.
        if (this._pos-- <= 0)
        {
            this._pos = Rate; // 1 s Abstand
            this._tock = !this._tock;
            this._env = 1;
            this._noiseEnv = 1;
            this._freq = this._tock ? 1650 : 2150;
        }

        // The phase stays in 0 to 1 and advances by freq/Rate per sample.
        this._phase += this._freq / Rate;
        if (this._phase > 1)
        {
            this._phase -= 1;
        }

        float ping = MathF.Sin(this._phase * MathF.PI * 2) * this._env * 0.35f;
        // The click decays with a 0.0015 s constant (about 66 samples), much faster than the 0.012
        // s ping.
        float click = this._hp.High(this.Rnd.Next(), Coef(2500)) * this._noiseEnv * 0.5f;
        this._env *= Decay(0.012);
        this._noiseEnv *= Decay(0.0015);
        l = r = (ping + click) * 0.8f;
    }
}

public sealed class Typing : Generator
{
    /// <summary>
    /// The first burst is scheduled half a second after start.
    /// </summary>
    private int _wait = Rate / 2;
    private int _keysLeft;
    private float _click, _thump, _thumpTone;
    private float _pan = 0.5f;
    private OnePole _hp, _lp;

    protected override void Next(out float l, out float r)
    {
        if (--this._wait <= 0)
        {
            // With no keys left, a new burst of 3 to 13 strikes is armed after a 0.35 to 2.4 s
            // pause; otherwise one key sounds and the next follows 0.08 to 0.22 s later.
            if (this._keysLeft <= 0)
            {
                this._keysLeft = (int)this.Rnd.Range(3, 14); // Anschläge bis zur nächsten Pause
                this._wait = (int)(Rate * this.Rnd.Range(0.35f, 2.4f));
            }
            else
            {
                this._keysLeft--;
                // About 12 % of strikes take the space path: a fixed, louder thump at a lower
                // cutoff.
                bool space = this.Rnd.Unit() < 0.12f;
                this._click = this.Rnd.Range(0.35f, 0.8f);
                this._thump = space ? 0.9f : this.Rnd.Range(0.3f, 0.6f);
                this._thumpTone = Coef(space ? 380 : this.Rnd.Range(600, 1100));
                this._pan = 0.5f + this.Rnd.Range(-0.25f, 0.25f);
                this._wait = (int)(Rate * this.Rnd.Range(0.08f, 0.22f));
            }
        }

        // Klick: hochpassgefiltertes Rauschen. Schlag: tiefpassgefiltertes Rauschen.
        float c = this._hp.High(this.Rnd.Next(), Coef(3500)) * this._click;
        // The thump's low-pass cutoff is set per strike, so keys differ in tone.
        float t = this._lp.Low(this.Rnd.Next(), this._thumpTone) * this._thump * 2.2f;
        this._click *= Decay(0.004);
        this._thump *= Decay(0.028);
        float m = (c + t) * 0.70f;
        l = m * (1.2f - this._pan);
        // Pan lies between 0.25 and 0.75, so each side's weight ranges from 0.45 to 0.95.
        r = m * (0.2f + this._pan);
    }
}

public sealed class Drone : Generator
{
    private static readonly double[] Freqs = { 110, 164.81, 220, 277.18, 329.63, 440 };

    /// <summary>
    /// A sample counter that drives the slow level modulation below.
    /// </summary>
    private long _t;
    private readonly double[] _pl = new double[Freqs.Length], _pr = new double[Freqs.Length];
    private readonly double[] _lfo = new double[Freqs.Length], _lfoRate = new double[Freqs.Length];

    /// <summary>
    /// Each partial gets a random starting LFO phase and a rate between 0.025 and 0.075 Hz, so the
    /// partials swell independently.
    /// </summary>
    public Drone()
    {
        var rnd = new Random();
        for (int i = 0; i < Freqs.Length; i++)
        {
            this._lfo[i] = rnd.NextDouble() * Math.PI * 2;
            this._lfoRate[i] = 0.025 + (rnd.NextDouble() * 0.05);
        }
    }

    protected override void Next(out float l, out float r)
    {
        this._t++;
        double sl = 0, sr = 0;
        for (int i = 0; i < Freqs.Length; i++)
        {
            double f = Freqs[i];

            // Gegenläufig verstimmt für die Breite.
            this._pl[i] += f * 0.9985 / Generator.Rate;
            // For 110 Hz the left side runs at 109.835 Hz and the right at 110.165 Hz, a 0.33 Hz
            // beat between the channels.
            this._pr[i] += f * 1.0015 / Generator.Rate;
            if (this._pl[i] > 1)
            {
                this._pl[i] -= 1;
            }

            if (this._pr[i] > 1)
            {
                this._pr[i] -= 1;
            }

            // m swings between 0 and 1 once per LFO cycle, taking 13 to 40 s.
            double m = 0.5 + (0.5 * Math.Sin(this._lfo[i] + (Math.PI * 2 * this._lfoRate[i] * this._t / Generator.Rate)));
            // The lowest partial is weighted 0.9 and the others 0.55.
            m *= i == 0 ? 0.9 : 0.55;
            // Each partial adds a second harmonic at a quarter of the fundamental's amplitude.
            sl += (Math.Sin(Math.PI * 2 * this._pl[i]) + (0.25 * Math.Sin(Math.PI * 4 * this._pl[i]))) * m;
            sr += (Math.Sin(Math.PI * 2 * this._pr[i]) + (0.25 * Math.Sin(Math.PI * 4 * this._pr[i]))) * m;
        }

        // A fixed 0.075 scale keeps the sum of six weighted partials at a moderate level.
        l = (float)(sl * 0.075);
        r = (float)(sr * 0.075);
    }
}
