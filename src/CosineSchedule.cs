namespace Axiom.Optim;

/// <summary>
/// Cosine annealing from a peak learning rate down to a final rate over a fixed number of steps:
/// <c>lr_min + (lr_peak - lr_min) * ½ * (1 + cos(π · tNorm))</c>.
/// </summary>
public sealed class CosineSchedule : ILrSchedule
{
    private readonly double peakLearningRate;
    private readonly double minLearningRate;
    private readonly long totalSteps;

    /// <summary>
    /// Creates a cosine schedule.
    /// </summary>
    /// <param name="peakLearningRate">The peak learning rate, greater than <c>0</c>.</param>
    /// <param name="totalSteps">The number of steps the anneal spans, greater than <c>0</c>.</param>
    /// <param name="minLearningRate">The final learning rate, at least <c>0</c> and not above the peak.</param>
    public CosineSchedule(double peakLearningRate, long totalSteps, double minLearningRate = 0d)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(peakLearningRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(totalSteps);
        ArgumentOutOfRangeException.ThrowIfNegative(minLearningRate);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(minLearningRate, peakLearningRate);
        this.peakLearningRate = peakLearningRate;
        this.totalSteps = totalSteps;
        this.minLearningRate = minLearningRate;
    }

    /// <inheritdoc />
    public double LearningRateAt(long stepIndex)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(stepIndex);
        // Steps past the span hold at the minimum instead of following the cosine back upward.
        if (stepIndex >= totalSteps)
        {
            return minLearningRate;
        }

        // Example: peak 1e-3, min 0, 100 steps; at step 50, t = 0.5 and cos(π/2) = 0, so the lr is
        // 5e-4; at step 0 it is the peak.
        double t = (double)stepIndex / totalSteps;
        return minLearningRate + ((peakLearningRate - minLearningRate) * 0.5 * (1.0 + Math.Cos(Math.PI * t)));
    }
}
