namespace Axiom.Optim;

/// <summary>
/// Grows the scale after a run of overflow-free steps and backs off multiplicatively on overflow,
/// backing off before growing.
/// </summary>
public sealed class DynamicLossScaler : LossScaler
{
    private int consecutiveFinite;
    private double scale;

    /// <summary>
    /// Creates a dynamic scaler.
    /// </summary>
    /// <param name="initialScale">The starting scale, greater than <c>0</c>.</param>
    /// <param name="growthFactor">The growth multiplier after a finite run, greater than <c>1</c>.</param>
    /// <param name="backoffFactor">The overflow multiplier, in <c>(0, 1)</c>.</param>
    /// <param name="growthInterval">The finite-step run length that triggers growth.</param>
    public DynamicLossScaler(double initialScale = 65536.0, double growthFactor = 2.0, double backoffFactor = 0.5, int growthInterval = 2000)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(initialScale);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(growthFactor, 1.0);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(backoffFactor);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(backoffFactor, 1.0);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(growthInterval);
        scale = initialScale;
        GrowthFactor = growthFactor;
        BackoffFactor = backoffFactor;
        GrowthInterval = growthInterval;
    }

    /// <inheritdoc />
    public override double Scale => scale;

    /// <summary>Gets the growth multiplier applied after a finite run.</summary>
    public double GrowthFactor { get; }

    /// <summary>Gets the multiplier applied after an overflow.</summary>
    public double BackoffFactor { get; }

    /// <summary>Gets the length of the finite-step run that triggers growth.</summary>
    public int GrowthInterval { get; }

    /// <inheritdoc />
    public override void Update(bool foundNonFinite)
    {
        // Backoff always wins: an overflow resets the finite run even when growth was due.
        if (foundNonFinite)
        {
            consecutiveFinite = 0;
            scale *= BackoffFactor;
        }
        else if (++consecutiveFinite >= GrowthInterval)
        {
            consecutiveFinite = 0;
            scale *= GrowthFactor;
        }
    }
}
