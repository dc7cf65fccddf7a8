/*
 * Checks the ambient sound generators and the crossfading loop player. Every generator must fill
 * exactly the requested part of an interleaved stereo float buffer with finite samples, and the
 * tick source must sound at a fixed frame spacing. CrossfadeLoop reads a temporary 44.1 kHz stereo
 * IEEE-float WAV written by WriteWav and is drained by Play in blocks of 1,000 samples. It must
 * repeat with a period of the loop length minus the fade and show no jump at the seam. Each WAV
 * file is deleted in a finally block.
 */
using NAudio.Wave;
using WinNotch.Modules.Ambient.Audio;
using Xunit;

namespace WinNotch.Tests;

public class AmbientTests
{
    // A zero seed would leave Xorshift stuck at 0 (every Next = -1); Next stays in [-1, 1), Range in [a, b).
    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    public void FastRandomStaysInRangeAndNeverSticks(int seed)
    {
        var rnd = new FastRandom(seed);
        var seen = new HashSet<float>();
        for (int i = 0; i < 10_000; i++)
        {
            float n = rnd.Next();
            Assert.True(n >= -1f && n < 1f, $"Next = {n}");
            float r = rnd.Range(-0.25f, 0.25f);
            Assert.True(r >= -0.25f && r < 0.25f, $"Range = {r}");
            seen.Add(n);
        }
        // More than 9,000 distinct values in 10,000 draws rules out a generator stuck on one
        // value, which is what a zero seed would otherwise produce.
        Assert.True(seen.Count > 9_000);
    }

    [Fact]
    public void ClockTickSoundsAtOnceThenEvery44101Samples()
    {
        var buf = new float[2 * 90_000];
        new ClockTick().Read(buf, 0, buf.Length);
        // Peak reads only the left channel, because frame i of the interleaved buffer sits at
        // buf[2 * i].
        float Peak(int from, int to) => Enumerable.Range(from, to - from).Max(i => Math.Abs(buf[2 * i]));

        Assert.True(Peak(0, 10) > 0.01f);
        // The frames just before 44,101 and 88,202 must be silent, so each tick has died away
        // before the next one starts.
        Assert.True(Peak(43_900, 44_101) < 1e-6f);
        Assert.True(Peak(44_101, 44_111) > 0.01f);
        Assert.True(Peak(88_000, 88_202) < 1e-6f);
        Assert.True(Peak(88_202, 88_212) > 0.01f);
    }

    // Read writes exactly count samples from offset and reports count; the filters stay stable.
    [Theory]
    [InlineData(typeof(WhiteNoise))]
    [InlineData(typeof(PinkNoise))]
    [InlineData(typeof(BrownNoise))]
    [InlineData(typeof(Wind))]
    [InlineData(typeof(ClockTick))]
    [InlineData(typeof(Typing))]
    [InlineData(typeof(Drone))]
    public void ReadFillsExactlyTheRequestedStereoPairs(Type type)
    {
        var g = (Generator)Activator.CreateInstance(type)!;
        // Four spare floats on each side of the written region are pre-filled with NaN, so any
        // write outside offset 4 up to 4 + count shows up.
        var buf = new float[2 * 44_100 + 8];
        Array.Fill(buf, float.NaN);

        Assert.Equal(2 * 44_100, g.Read(buf, 4, 2 * 44_100));
        Assert.All(buf[..4].Concat(buf[^4..]), v => Assert.True(float.IsNaN(v)));
        Assert.All(buf[4..^4], v => Assert.True(float.IsFinite(v) && Math.Abs(v) < 4f, $"sample {v}"));
    }

    // The output repeats every loop length minus one fade; the fade is capped at a quarter of the loop.
    [Theory]
    [InlineData(1.0, 0.1, 79_380)]
    [InlineData(1.0, 2.0, 66_150)]
    public void LoopRepeatsEveryLengthMinusFade(double seconds, double fadeSeconds, int period)
    {
        // Periods are counted in interleaved samples. A 1 s loop is 88,200 samples, a 0.1 s fade
        // removes 8,820 and leaves 79,380, while a 2 s fade is capped at a quarter of the loop,
        // 22,050, and leaves 66,150.
        var rnd = new Random(7);
        var path = WriteWav(seconds, _ => ((float)rnd.NextDouble() - 0.5f, (float)rnd.NextDouble() - 0.5f));
        try
        {
            using var loop = new CrossfadeLoop(path, fadeSeconds);
            // Three periods are rounded up to whole blocks of 1,000 because Play reads in blocks.
            // For example, period 79,380 gives 238 + 1 = 239 blocks, 239,000 samples.
            var s = Play(loop, (3 * period / 1000 + 1) * 1000);
            // Deviation compares the second period with the same span shifted by p. A shift of
            // period + 2, one stereo frame more, must differ, which proves the match is not just a
            // flat signal.
            float Deviation(int p) => Enumerable.Range(period, period).Max(i => Math.Abs(s[i] - s[i + p]));

            Assert.True(Deviation(period) < 1e-6f);
            Assert.True(Deviation(period + 2) > 0.01f);
        }
        finally { File.Delete(path); }
    }

    // 220.25 sine periods: a hard cut at the loop point would jump from the crest to zero.
    [Fact]
    public void CrossfadeHasNoJumpAtTheLoopPoint()
    {
        var path = WriteWav(0.5, i =>
        {
            // 440.5 Hz over 0.5 s is 220.25 cycles, so the file starts at zero and ends a quarter
            // cycle later, near a crest.
            var v = (float)Math.Sin(2 * Math.PI * 440.5 * i / 44_100);
            return (v * 0.5f, v * 0.25f);
        });
        try
        {
            using var loop = new CrossfadeLoop(path);
            var s = Play(loop, 100_000);
            float MaxStep(int samples) => Enumerable.Range(0, samples - 2).Max(i => Math.Abs(s[i + 2] - s[i]));

            // The largest same-channel step anywhere in the output, loop points included, must
            // stay under twice the largest step in the first 2,000 samples, which lie before the
            // first loop point.
            Assert.True(MaxStep(s.Length) < 2 * MaxStep(2_000));
        }
        finally { File.Delete(path); }
    }

    private static float[] Play(CrossfadeLoop loop, int samples)
    {
        var s = new float[samples];
        for (int at = 0; at < samples; at += 1_000)
            Assert.Equal(1_000, loop.Read(s, at, 1_000));
        return s;
    }

    private static string WriteWav(double seconds, Func<int, (float L, float R)> frame)
    {
        var path = Path.Combine(Path.GetTempPath(), $"winnotch-loop-{Guid.NewGuid():N}.wav");
        using var w = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(44_100, 2));
        for (int i = 0; i < (int)(seconds * 44_100); i++)
        {
            var (l, r) = frame(i);
            w.WriteSample(l);
            w.WriteSample(r);
        }
        return path;
    }
}
