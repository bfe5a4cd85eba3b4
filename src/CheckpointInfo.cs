namespace Axiom.Optim;

/// <summary>One retained checkpoint: its directory and the training position and metric it was saved at.</summary>
public sealed class CheckpointInfo
{
    public required string Path { get; init; }

    public required long Step { get; init; }

    public required int Epoch { get; init; }

    /// <summary>The monitored metric at save time; null when none was monitored or reported.</summary>
    public double? Metric { get; init; }
}
