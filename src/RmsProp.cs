using Axiom.Core;

namespace Axiom.Optim;

/// <summary>
/// RMSProp: scale-invariant updates from a running average of squared gradients.
/// </summary>
/// <remarks>
/// <para>
/// The square is taken per entry, so each parameter coordinate is rescaled by its own gradient history - the
/// property that makes one learning rate workable across the very differently scaled tensors of a transformer.
/// Parameters that see large gradients take smaller steps and vice versa.
/// </para>
/// <para>
/// Compared with Adam: no first-moment momentum by default, so there is one vector of state where Adam has two.
/// </para>
/// <para>
/// Conventions follow <c>torch.optim.RMSprop</c>: the square average initializes to zero and is not debiased,
/// and <c>epsilon</c> is added after taking the <i>square root</i> of the average.
/// </para>
/// </remarks>
public sealed class RmsProp : Optimizer, IDisposable
{
    private readonly double alpha;
    private readonly double epsilon;
    private readonly double weightDecay;
    private readonly double momentum;
    private readonly bool centered;

    // Averages start at zero: the estimate is biased toward zero early, by design, exactly as torch.optim.RMSprop - its
    // square-average buffer initializes to zeros and nothing debiases it.
    private readonly Tensor[] squareAverages;
    private readonly Tensor[] gradientAverages;
    private readonly Tensor[] momentumBuffers;
    private bool disposed;

    public RmsProp(
        IReadOnlyList<Parameter> parameters,
        double learningRate = 1e-2,
        double alpha = 0.99,
        double epsilon = 1e-8,
        double weightDecay = 0,
        double momentum = 0,
        bool centered = false)
        : base(parameters, learningRate)
    {
        // alpha must lie in [0, 1): at 1 the square average would never take in a gradient, and
        // each step keeps alpha of the old average plus (1 - alpha) of the new square.
        ArgumentOutOfRangeException.ThrowIfNegative(alpha);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(alpha, 1);
        // Epsilon must be positive because it is the only thing keeping the divisor of the update
        // away from zero when a coordinate's average is zero.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(epsilon);
        ArgumentOutOfRangeException.ThrowIfNegative(weightDecay);
        ArgumentOutOfRangeException.ThrowIfNegative(momentum);

        this.alpha = alpha;
        this.epsilon = epsilon;
        this.weightDecay = weightDecay;
        this.momentum = momentum;
        this.centered = centered;

        // One zeroed buffer per parameter, shaped, typed and placed like its value, so the
        // in-place updates below never need a conversion.
        squareAverages = new Tensor[Parameters.Count];
        // The optional buffers are empty arrays when unused, so Dispose can loop over all three
        // without null checks.
        gradientAverages = centered ? new Tensor[Parameters.Count] : [];
        momentumBuffers = momentum != 0 ? new Tensor[Parameters.Count] : [];

        for (var i = 0; i < Parameters.Count; i++)
        {
            var value = Parameters[i].Value;
            var shape = value.Shape.ToArray();
            squareAverages[i] = Tensor.Zeros(shape, value.Dtype, value.Device);

            if (centered)
            {
                gradientAverages[i] = Tensor.Zeros(shape, value.Dtype, value.Device);
            }

            if (momentum != 0)
            {
                momentumBuffers[i] = Tensor.Zeros(shape, value.Dtype, value.Device);
            }
        }
    }

    /// <inheritdoc cref="RmsProp(IReadOnlyList{Parameter}, double, double, double, double, double, bool)" />
    public RmsProp(
        IParameterSource source,
        double learningRate = 1e-2,
        double alpha = 0.99,
        double epsilon = 1e-8,
        double weightDecay = 0,
        double momentum = 0,
        bool centered = false)
        : this(
            (source ?? throw new ArgumentNullException(nameof(source))).Parameters(),
            learningRate,
            alpha,
            epsilon,
            weightDecay,
            momentum,
            centered)
    {
    }

    protected override void StepCore()
    {
        for (var i = 0; i < Parameters.Count; i++)
        {
            var parameter = Parameters[i];
            using var rawGradient = Gradient(parameter);
            if (rawGradient is null)
            {
                continue;
            }

            var gradient = rawGradient;
            // Weight decay goes into a clone, because the raw gradient belongs to the parameter
            // and must not be changed; with no decay the raw gradient is used directly.
            using var decayed = weightDecay == 0 ? null : rawGradient.Clone();
            if (decayed is not null)
            {
                decayed.AddScaledInPlace(parameter.Value, weightDecay);
                gradient = decayed;
            }

            var squareAverage = squareAverages[i];
            // Exponential average of squared gradients: with alpha 0.99 and a gradient of 2, a
            // zero average becomes 0.01 * 4 = 0.04.
            squareAverage.MultiplyInPlace(alpha);
            squareAverage.AddProductInPlace(gradient, gradient, 1 - alpha);

            // The denominator is a copy so that the centered correction below never leaks into the
            // stored square average.
            using var denominator = squareAverage.Clone();
            if (centered)
            {
                var gradientAverage = gradientAverages[i];
                gradientAverage.LerpInPlace(gradient, 1 - alpha);
                // Centered mode subtracts the squared mean gradient, giving a variance estimate
                // instead of a raw second moment.
                denominator.AddProductInPlace(gradientAverage, gradientAverage, -1);
            }

            using var root = denominator.SqrtValue();
            // Epsilon is added after the square root, so with the default 1e-8 a zero average
            // gives a divisor of 1e-8, not 1e-4.
            root.AddInPlace(epsilon);

            if (momentum != 0)
            {
                var buffer = momentumBuffers[i];
                buffer.MultiplyInPlace(momentum);
                // The buffer accumulates gradient / root and then drives the update, so momentum
                // acts on already rescaled steps.
                buffer.AddQuotientInPlace(gradient, root);
                ApplyUpdate(parameter, buffer, LearningRate);
                continue;
            }

            // Without momentum the update is value -= lr * gradient / root, applied in place.
            parameter.Value.AddQuotientInPlace(gradient, root, -LearningRate);
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        foreach (var average in squareAverages)
        {
            average.Dispose();
        }
        foreach (var average in gradientAverages)
        {
            average.Dispose();
        }
        foreach (var buffer in momentumBuffers)
        {
            buffer.Dispose();
        }
    }
}
