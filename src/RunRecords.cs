namespace Axiom.Optim;

/// <summary>Destination for the records written during a run.</summary>
public interface IMetricSink
{
    void Write(MetricRecord record);
}

/// <summary>The first record of a run: what is trained, how, and where.</summary>
public sealed class RunStartRecord : MetricRecord
{
    public string? RunName { get; init; }

    public ModelInfo? Model { get; init; }

    public OptimizerInfo? Optimizer { get; init; }

    public BatchingInfo? Batching { get; init; }

    public EnvironmentInfo? Environment { get; init; }

    /// <summary>
    /// Defaults to 1 when the writer does not set it, so records written without a version still
    /// read as the first schema.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;

    /// <summary>
    /// Defaults to a shared empty map rather than null, so readers can enumerate without null
    /// checks.
    /// </summary>
    public IReadOnlyDictionary<string, object> Hyperparameters { get; init; } = EmptyMap.OfObject;

    public IReadOnlyDictionary<string, object> Tags { get; init; } = EmptyMap.OfObject;
}

/// <summary>The terminating record of a run.</summary>
public sealed class RunEndRecord : MetricRecord
{
    public required double ElapsedSeconds { get; init; }

    public required int Epochs { get; init; }

    public required long TotalSteps { get; init; }

    public required RunStatus Status { get; init; }

    /// <summary>
    /// Empty rather than null when the run produced no final metrics.
    /// </summary>
    public IReadOnlyDictionary<string, double> FinalMetrics { get; init; } = EmptyMap.OfDouble;
}

/// <summary>Description of a run supplied by the caller when it starts.</summary>
public sealed class RunManifest
{
    public string? RunName { get; init; }

    public ModelInfo? Model { get; init; }

    public OptimizerInfo? Optimizer { get; init; }

    public BatchingInfo? Batching { get; init; }

    public EnvironmentInfo? Environment { get; init; }

    public IReadOnlyDictionary<string, object> Hyperparameters { get; init; } = EmptyMap.OfObject;

    public IReadOnlyDictionary<string, object> Tags { get; init; } = EmptyMap.OfObject;
}

/// <summary>Name and shape of a tensor.</summary>
public sealed class TensorInfo
{
    public required string Name { get; init; }

    public required IReadOnlyList<long> Shape { get; init; }
}
