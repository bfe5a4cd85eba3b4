namespace Axiom.Optim;

/// <summary>
/// A run read back from its log file: the header, every sample in order, and the terminating record.
/// </summary>
public sealed class RunLog
{
    public required Guid RunId { get; init; }

    public required RunStartRecord Start { get; init; }

    public required IReadOnlyList<MetricPointRecord> Points { get; init; }

    /// <summary>Null when the file ended without a terminating record - an unclean exit (crash, kill, OOM).</summary>
    public RunEndRecord? End { get; init; }

    public bool IsComplete => End is not null;
}

/// <summary>
/// How a run ended. <see cref="Completed"/> means the loop ran its planned course; <see cref="Stopped"/> means a
/// stopping rule (e.g. early stopping) chose to end early; <see cref="Failed"/> records that the recorded exception
/// killed it.
/// </summary>
public enum RunStatus
{
    Completed,
    Stopped,
    Failed,
}

/// <summary>Observations within a phase, reported together and compared under one namespace.</summary>
public enum MetricPhase
{
    /// <summary>Training observations.</summary>
    Train,

    /// <summary>Validation or evaluation observations.</summary>
    Eval,
}

/// <summary>
/// A weighted running mean. A weighted sum, not an average of averages - the reason this exists and
/// not <c>sum / count</c> inline.
/// </summary>
public struct RunningMean
{
    private double weightedSum;
    private double totalWeight;

    /// <summary>Add a value with its weight (defaults to 1 - a plain unweighted average).</summary>
    public void Add(double value, double weight = 1.0)
    {
        weightedSum += value * weight;
        totalWeight += weight;
    }

    /// <summary>The weighted mean; 0 when nothing has been added (a group with no samples has no mean).</summary>
    public readonly double Mean => totalWeight == 0 ? 0 : weightedSum / totalWeight;
}
