namespace Axiom.Optim;

/// <summary>
/// Stops training when a monitored metric stops improving.
/// </summary>
/// <remarks>
/// Observes via the callback channel and signals the trainer's cooperative stop — it does not throw.
/// Expected outcomes are not exceptions. Pair with a <see cref="CheckpointManager"/> monitoring the
/// same metric to keep the best weights before stopping.
/// </remarks>
public sealed class EarlyStoppingCallback : ITrainingCallback
{
    private readonly string monitor;
    private readonly CheckpointMode mode;
    private readonly int patience;
    private readonly double minDelta;
    private double best;
    private int wait;

    /// <summary>
    /// Creates an early-stopping callback.
    /// </summary>
    /// <param name="monitor">The metric name to watch; its absence from an epoch's metrics is ignored.</param>
    /// <param name="mode">Whether a larger or smaller value is better.</param>
    /// <param name="patience">Epochs without improvement tolerated before stopping; <c>0</c> stops on the first non-improving epoch.</param>
    /// <param name="minDelta">The minimum change that counts as an improvement.</param>
    public EarlyStoppingCallback(string monitor, CheckpointMode mode = CheckpointMode.Min, int patience = 0, double minDelta = 0.0)
    {
        ArgumentException.ThrowIfNullOrEmpty(monitor);
        ArgumentOutOfRangeException.ThrowIfNegative(patience);
        ArgumentOutOfRangeException.ThrowIfNegative(minDelta);
        this.monitor = monitor;
        this.mode = mode;
        this.patience = patience;
        this.minDelta = minDelta;
        // The infinite start makes the first observed value always an improvement.
        best = mode == CheckpointMode.Max ? double.NegativeInfinity : double.PositiveInfinity;
    }

    /// <summary>Gets whether training should now end.</summary>
    public bool StopRequested { get; private set; }

    /// <summary>Gets the best metric value observed so far.</summary>
    public double Best => best;

    /// <inheritdoc />
    public bool ShouldStop(TrainingState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (StopRequested)
        {
            return true;
        }

        // An epoch without the metric neither improves nor uses up patience.
        if (!state.Metrics.TryGetValue(monitor, out double value))
        {
            return false;
        }

        if (IsImprovement(value))
        {
            best = value;
            wait = 0;
        }
        else if (++wait > patience)
        {
            StopRequested = true;
        }

        return StopRequested;
    }

    /// <summary>
    /// minDelta widens the bar; with Min mode, best 0.5 and delta 0.01, only values below 0.49
    /// count as improvement.
    /// </summary>
    private bool IsImprovement(double value) => mode == CheckpointMode.Max
        ? value > best + minDelta
        : value < best - minDelta;
}
