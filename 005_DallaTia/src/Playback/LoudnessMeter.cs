/*
 * Measures integrated loudness and sample peak of interleaved float audio. Add filters each sample
 * per channel and stores mean-square power for each finished 100 ms step; it may be called
 * repeatedly with successive chunks. Result builds overlapping 400 ms blocks from those steps,
 * gates them and converts the surviving mean power to LUFS without resetting any state.
 */
namespace DallaTia.Playback;

public record Loudness(double Lufs, double Peak);

// BS.1770 loudness with gating: the pre-filter / RLB filter pair, 400 ms blocks at 100 ms steps,
// an absolute gate at −70 LUFS and a relative gate 10 LU below the loudness of the blocks that pass it.
public sealed class LoudnessMeter
{
    /// <summary>
    /// Four 100 ms steps form one block; blocks start one step apart, so neighbours share three
    /// steps.
    /// </summary>
    private const int StepsPerBlock = 4;
    private const double AbsoluteGate = -70d;
    private const double RelativeGate = -10d;

    private readonly int _channels;
    private readonly int _samplesPerStep;
    private readonly Biquad[] _shelf;
    private readonly Biquad[] _highPass;
    private readonly double[] _stepPower;
    /// <summary>
    /// One entry per finished step, holding each channel's mean square, kept for the whole
    /// measurement.
    /// </summary>
    private readonly List<double[]> _steps = [];
    private int _stepSamples;
    private float _peak;

    public LoudnessMeter(int sampleRate, int channels)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(sampleRate, 8000);
        ArgumentOutOfRangeException.ThrowIfLessThan(channels, 1);
        _channels = channels;
        // Integer division: 48000 Hz gives 4800 frames per step.
        _samplesPerStep = sampleRate / 10;
        // Separate filter instances per channel, since each Biquad keeps its own sample history.
        _shelf = [.. Enumerable.Range(0, channels).Select(_ => Biquad.HighShelf(sampleRate))];
        _highPass = [.. Enumerable.Range(0, channels).Select(_ => Biquad.HighPass(sampleRate))];
        _stepPower = new double[channels];
    }

    public void Add(ReadOnlySpan<float> interleaved)
    {
        // A trailing partial frame is skipped and not carried into the next call, so chunks should
        // hold whole frames.
        for (var i = 0; i + _channels <= interleaved.Length; i += _channels)
        {
            for (var channel = 0; channel < _channels; channel++)
            {
                var sample = interleaved[i + channel];
                _peak = Math.Max(_peak, Math.Abs(sample));
                var filtered = _highPass[channel].Process(_shelf[channel].Process(sample));
                _stepPower[channel] += filtered * filtered;
            }

            if (++_stepSamples != _samplesPerStep)
            {
                continue;
            }

            // Mean square per channel; a step still filling is left out of Result.
            _steps.Add([.. _stepPower.Select(power => power / _samplesPerStep)]);
            Array.Clear(_stepPower);
            _stepSamples = 0;
        }
    }

    public Loudness? Result()
    {
        var blocks = new List<(double Power, double Lufs)>();
        // Ten stored steps give seven blocks; fewer than four give none.
        for (var i = 0; i + StepsPerBlock <= _steps.Count; i++)
        {
            var power = 0d;
            for (var j = i; j < i + StepsPerBlock; j++)
            {
                // Channels are summed with equal weight.
                power += _steps[j].Sum();
            }

            power /= StepsPerBlock;
            blocks.Add((power, ToLufs(power)));
        }

        var absolute = blocks.Where(block => block.Lufs > AbsoluteGate).ToList();
        // Null when fewer than four steps were recorded or every block is at or below −70 LUFS.
        if (absolute.Count == 0)
        {
            return null;
        }

        // The gate comes from the mean of block powers, not of their LUFS values.
        var gate = ToLufs(absolute.Average(block => block.Power)) + RelativeGate;
        // Some block has at least the mean power, so it clears the gate and Average always has
        // input.
        return new Loudness(ToLufs(absolute.Where(block => block.Lufs > gate).Average(block => block.Power)), _peak);

        // Power 1 gives −0.691 LUFS; zero gives negative infinity, which fails the absolute gate.
        static double ToLufs(double power) => power > 0 ? -0.691 + 10 * Math.Log10(power) : double.NegativeInfinity;
    }

    private sealed class Biquad(double b0, double b1, double b2, double a1, double a2)
    {
        private double _x1, _x2, _y1, _y2;

        public double Process(double x)
        {
            var y = b0 * x + b1 * _x1 + b2 * _x2 - a1 * _y1 - a2 * _y2;
            _x2 = _x1;
            _x1 = x;
            _y2 = _y1;
            _y1 = y;
            return y;
        }

        public static Biquad HighShelf(int sampleRate)
        {
            const double q = 0.7071752369554196;
            var cutoff = 1681.974450955533 * Math.PI / sampleRate;
            var gain = Math.Pow(10, 3.999843853973347 / 20);
            var boost = Math.Pow(gain, 0.4996667741545416);
            var t = Math.Tan(cutoff);
            var norm = 1 + t / q + t * t;
            return new((gain + boost * t / q + t * t) / norm, 2 * (t * t - gain) / norm,
                (gain - boost * t / q + t * t) / norm, 2 * (t * t - 1) / norm, (1 - t / q + t * t) / norm);
        }

        public static Biquad HighPass(int sampleRate)
        {
            const double q = 0.5003270373238773;
            var t = Math.Tan(38.13547087602444 * Math.PI / sampleRate);
            var norm = 1 + t / q + t * t;
            return new(1, -2, 1, 2 * (t * t - 1) / norm, (1 - t / q + t * t) / norm);
        }
    }
}
