/*
 * Benchmarks text generation by creating a fresh run from the workload for each iteration and
 * timing its prefill and decode phases with one stopwatch. Warmup iterations are measured and then
 * discarded. The measured samples go to the sink in a fixed order: a run-start record with the
 * workload manifest, one metric point per sample, then a run-end record. The run-end record's
 * final metrics are per-field medians, except peak memory, which is the maximum. The same
 * aggregate is returned, and the result's properties read it back through the shared key
 * constants.
 */
using System.Diagnostics;

namespace Axiom.Optim;

public sealed class GenerationBenchmark
{
    /// <summary>
    /// These keys name both the per-sample metrics and the final metrics, and the result's
    /// accessors look values up by them, so renaming one changes the logged schema and those
    /// lookups.
    /// </summary>
    public const string TokensPerSecond = "tokens_per_second";
    public const string Tokens = "tokens";
    public const string WallSeconds = "wall_seconds";
    public const string PrefillSeconds = "prefill_seconds";
    public const string DecodeSeconds = "decode_seconds";
    public const string DecodeStepSeconds = "decode_step_seconds";
    public const string DecodeSteps = "decode_steps";
    public const string PeakMemoryElements = "peak_memory_elements";

    private readonly IMetricSink sink;
    private readonly int warmupIterations;
    private readonly int measuredIterations;

    public GenerationBenchmark(IMetricSink sink, GenerationBenchmarkOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(sink);
        options ??= new GenerationBenchmarkOptions();
        // Zero warmups is allowed, but at least one measured iteration is required, so Median
        // never receives an empty array.
        ArgumentOutOfRangeException.ThrowIfNegative(options.WarmupIterations);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.MeasuredIterations);
        this.sink = sink;
        warmupIterations = options.WarmupIterations;
        measuredIterations = options.MeasuredIterations;
    }

    public GenerationBenchmarkResult Run(
        string runName,
        GenerationWorkload workload,
        Func<GenerationWorkload, IGenerationRun> factory,
        ModelInfo? model = null,
        EnvironmentInfo? environment = null,
        IReadOnlyDictionary<string, object>? tags = null)
    {
        ArgumentNullException.ThrowIfNull(runName);
        ArgumentNullException.ThrowIfNull(factory);

        // Each warmup still builds and disposes a run through the factory; its sample is simply
        // dropped.
        for (int i = 0; i < warmupIterations; i++)
            Measure(workload, factory);

        var samples = new Sample[measuredIterations];
        for (int i = 0; i < measuredIterations; i++)
            samples[i] = Measure(workload, factory);

        var runId = Guid.NewGuid();
        // Only measured wall times are summed, so warmups, run construction and sink writes are
        // excluded; samples of 1.2, 1.0 and 1.1 seconds give 3.3.
        double elapsed = samples.Sum(sample => sample.WallSeconds);
        sink.Write(new RunStartRecord
        {
            RunId = runId,
            Timestamp = DateTimeOffset.UtcNow,
            RunName = runName,
            Model = model,
            Batching = new BatchingInfo
            {
                MicroBatchSize = workload.BatchSize,
                AccumulationSteps = 1,
            },
            Hyperparameters = Manifest(workload),
            Environment = environment,
            Tags = tags ?? EmptyMap.OfObject,
        });
        // Seq counts from 0 and GlobalStep from 1; ElapsedSeconds is that sample's own wall time,
        // not a running total.
        for (int i = 0; i < samples.Length; i++)
            sink.Write(new MetricPointRecord
            {
                RunId = runId,
                Timestamp = DateTimeOffset.UtcNow,
                Seq = i,
                ElapsedSeconds = samples[i].WallSeconds,
                Phase = MetricPhase.Eval,
                Epoch = 0,
                GlobalStep = i + 1,
                Metrics = samples[i].ToMetrics(),
            });

        // The run-end record and the returned result share this one dictionary.
        var final = Aggregate(samples);
        sink.Write(new RunEndRecord
        {
            RunId = runId,
            Timestamp = DateTimeOffset.UtcNow,
            ElapsedSeconds = elapsed,
            Epochs = 1,
            TotalSteps = measuredIterations,
            Status = RunStatus.Completed,
            FinalMetrics = final,
        });

        return new GenerationBenchmarkResult
        {
            RunId = runId,
            RunName = runName,
            Iterations = measuredIterations,
            Metrics = final,
        };
    }

    private static Sample Measure(
        GenerationWorkload workload, Func<GenerationWorkload, IGenerationRun> factory)
    {
        using IGenerationRun run = factory(workload);
        // The stopwatch starts after the factory returns and is last read before disposal, so
        // neither building nor disposing the run is timed.
        var stopwatch = Stopwatch.StartNew();
        run.Prefill();
        // Prefill time is read at the phase boundary and decode time is taken as the difference,
        // so the two always add up to the total elapsed time.
        double prefillSeconds = stopwatch.Elapsed.TotalSeconds;
        GenerationOutput decoded = run.Decode();
        double totalSeconds = stopwatch.Elapsed.TotalSeconds;
        return new Sample(
            PrefillSeconds: prefillSeconds,
            DecodeSeconds: totalSeconds - prefillSeconds,
            Tokens: decoded.Tokens,
            Steps: decoded.Steps,
            PeakMemoryElements: run.PeakMemoryElements);
    }

    private Dictionary<string, object> Manifest(GenerationWorkload workload)
    {
        // Workload entries are copied first, so the two iteration counts overwrite any workload
        // keys with the same names.
        var manifest = new Dictionary<string, object>(workload.ToHyperparameters(), StringComparer.Ordinal);
        manifest["warmup_iterations"] = warmupIterations;
        manifest["measured_iterations"] = measuredIterations;
        return manifest;
    }

    /// <summary>
    /// Peak memory takes the maximum because each sample's value is already a peak; the other
    /// fields use the median.
    /// </summary>
    private static Dictionary<string, double> Aggregate(Sample[] samples) =>
        new(StringComparer.Ordinal)
        {
            [TokensPerSecond] = Median(samples, sample => sample.TokensPerSecond),
            [Tokens] = Median(samples, sample => sample.Tokens),
            [WallSeconds] = Median(samples, sample => sample.WallSeconds),
            [PrefillSeconds] = Median(samples, sample => sample.PrefillSeconds),
            [DecodeSeconds] = Median(samples, sample => sample.DecodeSeconds),
            [DecodeStepSeconds] = Median(samples, sample => sample.DecodeStepSeconds),
            [DecodeSteps] = Median(samples, sample => sample.Steps),
            [PeakMemoryElements] = samples.Max(sample => sample.PeakMemoryElements),
        };

    // For an even sample count, the mean of the two middle values.
    private static double Median(Sample[] samples, Func<Sample, double> selector)
    {
        var ordered = samples.Select(selector).OrderBy(value => value).ToArray();
        // With four values [1,2,3,4], middle is 2 and the result is (2+3)/2 = 2.5; with three
        // values [1,2,3], middle is 1 and the result is 2.
        int middle = ordered.Length / 2;
        return ordered.Length % 2 == 1 ? ordered[middle] : (ordered[middle - 1] + ordered[middle]) / 2.0;
    }

    private readonly record struct Sample(
        double PrefillSeconds,
        double DecodeSeconds,
        long Tokens,
        long Steps,
        long PeakMemoryElements)
    {
        public double WallSeconds => PrefillSeconds + DecodeSeconds;
        /// <summary>
        /// The negated comparison also sends a NaN wall time to 0 rather than dividing by it.
        /// </summary>
        public double TokensPerSecond => !(WallSeconds > 0.0) ? 0.0 : Tokens / WallSeconds;
        /// <summary>
        /// A run that reports no decode steps gets 0 instead of a division by zero.
        /// </summary>
        public double DecodeStepSeconds => Steps <= 0L ? 0.0 : DecodeSeconds / Steps;

        /// <summary>
        /// Unlike the other entries, DecodeSteps is not qualified, yet it still resolves to the
        /// outer constant because the record only has a member named Steps.
        /// </summary>
        public Dictionary<string, double> ToMetrics() => new(StringComparer.Ordinal)
        {
            [GenerationBenchmark.Tokens] = Tokens,
            [GenerationBenchmark.WallSeconds] = WallSeconds,
            [GenerationBenchmark.PrefillSeconds] = PrefillSeconds,
            [GenerationBenchmark.DecodeSeconds] = DecodeSeconds,
            [GenerationBenchmark.DecodeStepSeconds] = DecodeStepSeconds,
            [DecodeSteps] = Steps,
            [GenerationBenchmark.TokensPerSecond] = TokensPerSecond,
            [GenerationBenchmark.PeakMemoryElements] = PeakMemoryElements,
        };
    }
}

/// <summary>
/// The constructor validates these values when they are read; the defaults are one warmup and three
/// measured iterations.
/// </summary>
public sealed class GenerationBenchmarkOptions
{
    /// <summary>Untimed runs before measurement, so lazy kernel compilation and
    /// first-touch allocation never land inside a measured sample.</summary>
    public int WarmupIterations { get; init; } = 1;

    /// <summary>Full prefill+decode repetitions that are measured and recorded.</summary>
    public int MeasuredIterations { get; init; } = 3;
}

/// <summary>The aggregate of one configuration's measured samples.</summary>
public sealed class GenerationBenchmarkResult
{
    /// <summary>
    /// This is the same id that is stamped on every record written to the sink for this run.
    /// </summary>
    public required Guid RunId { get; init; }
    public required string RunName { get; init; }
    public required int Iterations { get; init; }
    /// <summary>
    /// The accessors below index this dictionary directly, so a dictionary missing a benchmark key
    /// makes them throw.
    /// </summary>
    public required IReadOnlyDictionary<string, double> Metrics { get; init; }

    /// <summary>The median over the measured samples, not a mean.</summary>
    public double TokensPerSecond => Metrics[GenerationBenchmark.TokensPerSecond];
    public double PrefillSeconds => Metrics[GenerationBenchmark.PrefillSeconds];
    public double DecodeStepSeconds => Metrics[GenerationBenchmark.DecodeStepSeconds];

    /// <summary>The largest peak over the measured samples.</summary>
    public long PeakMemoryElements => (long)Metrics[GenerationBenchmark.PeakMemoryElements];
}

/// <summary>Tokens decoded and decode steps taken by one generation run.</summary>
public readonly record struct GenerationOutput(long Tokens, long Steps);
