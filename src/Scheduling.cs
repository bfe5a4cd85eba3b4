/*
 * Maps a 0-based optimizer step index to a learning rate through ILrSchedule. StepDecaySchedule
 * holds the rate flat within fixed-size intervals and multiplies it by gamma at each interval
 * boundary, clamped at a floor. WarmupDecaySchedule ramps linearly up to a peak, then decays
 * linearly or along a half-cosine to a floor that it keeps from totalSteps onward. WarmupSchedule
 * adds a linear ramp in front of any other schedule and shifts the index it passes on. Each
 * schedule keeps only readonly settings checked in its constructor, so the same index always gives
 * the same rate, and each one rejects a negative index.
 */
namespace Axiom.Optim;

/// <summary>An explicit learning-rate schedule.</summary>
public interface ILrSchedule
{
    /// <summary>The learning rate at optimizer step index (0-based).</summary>
    double LearningRateAt(long stepIndex);
}

/// <summary>Multiplies the rate by <c>gamma</c> every <c>stepSize</c> steps, never going below the floor.</summary>
public sealed class StepDecaySchedule : ILrSchedule
{
    private readonly double initialLearningRate;
    private readonly double minLearningRate;
    private readonly long stepSize;
    private readonly double gamma;

    public StepDecaySchedule(double initialLearningRate, long stepSize, double gamma, double minLearningRate = 0)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(initialLearningRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(stepSize);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(gamma);
        // Gamma must lie strictly between 0 and 1, so the rate can only fall from one interval to
        // the next.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(gamma, 1.0);
        ArgumentOutOfRangeException.ThrowIfNegative(minLearningRate);
        // The floor may not exceed the starting rate, so the clamp below never raises the rate
        // above its start.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(minLearningRate, initialLearningRate);

        this.initialLearningRate = initialLearningRate;
        this.stepSize = stepSize;
        this.gamma = gamma;
        this.minLearningRate = minLearningRate;
    }

    public double LearningRateAt(long stepIndex)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(stepIndex);
        // Integer division counts the completed intervals. With initial 0.1, stepSize 10 and gamma
        // 0.5, step 25 gives 25 / 10 = 2, so the rate is 0.1 * 0.25 = 0.025, unless the floor is
        // higher.
        return Math.Max(initialLearningRate * Math.Pow(gamma, stepIndex / stepSize), minLearningRate);
    }
}

/// <summary>Shape of a post-warmup decay.</summary>
public enum LrDecay
{
    /// <summary>Linear ramp to the floor.</summary>
    Linear,

    /// <summary>Half-cosine from peak to floor.</summary>
    Cosine
}

/// <summary>
/// Linear warmup from zero to <paramref name="peakLearningRate" />, then linear or cosine decay to
/// <paramref name="minLearningRate" /> at <paramref name="totalSteps" />.
/// </summary>
public sealed class WarmupDecaySchedule : ILrSchedule
{
    private readonly double peakLearningRate;
    private readonly double minLearningRate;
    private readonly long warmupSteps;
    private readonly long totalSteps;
    private readonly LrDecay decay;

    public WarmupDecaySchedule(
        double peakLearningRate,
        long warmupSteps,
        long totalSteps,
        LrDecay decay = LrDecay.Cosine,
        double minLearningRate = 0)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(peakLearningRate);
        ArgumentOutOfRangeException.ThrowIfNegative(warmupSteps);
        ArgumentOutOfRangeException.ThrowIfNegative(minLearningRate);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(minLearningRate, peakLearningRate);
        // Requiring totalSteps > warmupSteps keeps the decay span at one step or more.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(totalSteps, warmupSteps);
        // This rejects enum values outside Linear and Cosine, which an integer cast could
        // otherwise produce.
        if (decay is not (LrDecay.Linear or LrDecay.Cosine))
        {
            throw new ArgumentOutOfRangeException(nameof(decay));
        }

        this.peakLearningRate = peakLearningRate;
        this.warmupSteps = warmupSteps;
        this.totalSteps = totalSteps;
        this.decay = decay;
        this.minLearningRate = minLearningRate;
    }

    public double LearningRateAt(long stepIndex)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(stepIndex);

        if (stepIndex < warmupSteps)
        {
            // The +1 gives the first step a nonzero rate and makes the last warmup step reach the
            // peak. With peak 1e-3 and 4 warmup steps, steps 0 to 3 get 2.5e-4, 5e-4, 7.5e-4 and
            // 1e-3. When warmupSteps is 0 this branch is never taken, so the division cannot be by
            // zero.
            return peakLearningRate * (stepIndex + 1) / warmupSteps;
        }

        // From totalSteps on the rate stays at the floor, so progress below always stays under 1.
        if (stepIndex >= totalSteps)
        {
            return minLearningRate;
        }

        // Denominator is >= 1 because totalSteps > warmupSteps was enforced at construction.
        var progress = (double)(stepIndex - warmupSteps) / (totalSteps - warmupSteps);

        // Progress is 0 at stepIndex == warmupSteps, so decay starts from the peak. At progress
        // 0.25 linear gives 75% of the span above the floor and cosine gives about 85%. Both give
        // the midpoint at 0.5.
        return decay switch
        {
            LrDecay.Linear =>
                peakLearningRate + (minLearningRate - peakLearningRate) * progress,
            LrDecay.Cosine =>
                minLearningRate +
                (peakLearningRate - minLearningRate) * 0.5 * (1.0 + Math.Cos(Math.PI * progress)),
            _ => throw new ArgumentOutOfRangeException(nameof(decay)),
        };
    }
}

/// <summary>Linear warmup to <paramref name="peakLearningRate" />, then hand off to <paramref name="inner" />.</summary>
public sealed class WarmupSchedule : ILrSchedule
{
    private readonly ILrSchedule inner;
    private readonly double peakLearningRate;
    private readonly long warmupSteps;

    public WarmupSchedule(ILrSchedule inner, double peakLearningRate, long warmupSteps)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(peakLearningRate);
        // Unlike WarmupDecaySchedule, this class needs at least one warmup step.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(warmupSteps);

        this.inner = inner;
        this.peakLearningRate = peakLearningRate;
        this.warmupSteps = warmupSteps;
    }

    public double LearningRateAt(long stepIndex)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(stepIndex);

        // The inner schedule sees its own step 0 when warmup ends. With 100 warmup steps, step 100
        // asks the inner schedule for step 0.
        return stepIndex < warmupSteps
            ? peakLearningRate * (stepIndex + 1) / warmupSteps
            : inner.LearningRateAt(stepIndex - warmupSteps);
    }
}
