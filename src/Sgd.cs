/*
 * Runs one SGD update per parameter on top of Optimizer. Parameters without a gradient are
 * skipped. The gradient can take weight decay, then pass through a per-parameter velocity buffer,
 * and the result goes to ApplyUpdate at the current LearningRate. Velocities exist only when
 * momentum is nonzero: they start as zeros matching each parameter's shape, dtype and device, and
 * a started flag tells the first step apart. Dispose releases the velocities once.
 */
using Axiom.Core;

namespace Axiom.Optim;

/// <summary>
/// SGD with optional momentum, dampening, weight decay, and Nesterov acceleration.
/// </summary>
public sealed class Sgd : Optimizer, IDisposable
{
    private readonly double momentum;
    private readonly double dampening;
    private readonly double weightDecay;
    private readonly bool nesterov;
    private readonly Tensor[] velocities;
    private readonly bool[] started;
    private bool disposed;

    public Sgd(
        IReadOnlyList<Parameter> parameters,
        double learningRate,
        double momentum = 0,
        double dampening = 0,
        double weightDecay = 0,
        bool nesterov = false)
        : base(parameters, learningRate)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(momentum);
        ArgumentOutOfRangeException.ThrowIfNegative(weightDecay);
        // Nesterov needs a positive momentum and zero dampening. This is checked before any state
        // is allocated.
        if (nesterov && (momentum <= 0 || dampening != 0))
        {
            throw new ArgumentException(
                "Nesterov momentum requires a positive momentum and zero dampening.",
                nameof(nesterov));
        }

        this.momentum = momentum;
        this.dampening = dampening;
        this.weightDecay = weightDecay;
        this.nesterov = nesterov;
        if (momentum != 0)
        {
            velocities = new Tensor[Parameters.Count];
            started = new bool[Parameters.Count];
            for (var i = 0; i < Parameters.Count; i++)
            {
                var value = Parameters[i].Value;
                velocities[i] = Tensor.Zeros(value.Shape.ToArray(), value.Dtype, value.Device);
            }
        }
        else
        {
            velocities = [];
            started = [];
        }
    }

    /// <inheritdoc cref="Sgd(IReadOnlyList{Parameter}, double, double, double, double, bool)" />
    public Sgd(
        IParameterSource source,
        double learningRate,
        double momentum = 0,
        double dampening = 0,
        double weightDecay = 0,
        bool nesterov = false)
        : this(
            (source ?? throw new ArgumentNullException(nameof(source))).Parameters(),
            learningRate,
            momentum,
            dampening,
            weightDecay,
            nesterov)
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
            // Nesterov writes into the gradient below, so a clone is also made for it, even when
            // weightDecay is 0 and the decay adds nothing. The using declarations bind to
            // rawGradient and decayed, so later reassigning gradient never disposes the velocity.
            using var decayed = weightDecay == 0 && !nesterov ? null : rawGradient.Clone();
            if (decayed is not null)
            {
                // Decay, and Nesterov's look-ahead below, go into a clone, so the parameter's own gradient stays
                // untouched.
                decayed.AddScaledInPlace(parameter.Value, weightDecay);
                gradient = decayed;
            }

            if (momentum != 0)
            {
                var velocity = velocities[i];
                // After the first step, v = momentum * v + (1 - dampening) * g. With momentum 0.9,
                // no dampening and a constant g of 1, v goes 1, 1.9, 2.71.
                if (started[i])
                {
                    velocity.MultiplyInPlace(momentum);
                    velocity.AddScaledInPlace(gradient, 1 - dampening);
                }
                else
                {
                    // The first step copies the gradient without dampening, rather than decaying
                    // the zero-filled buffer.
                    velocity.CopyFromInPlace(gradient);
                    started[i] = true;
                }

                if (nesterov)
                {
                    // Nesterov uses g + momentum * v, built in place in the clone.
                    gradient.AddScaledInPlace(velocity, momentum);
                }
                else
                {
                    // Without Nesterov the update uses the velocity buffer itself, so that buffer
                    // carries the state into the next step.
                    gradient = velocity;
                }
            }

            ApplyUpdate(parameter, gradient, LearningRate);
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        // With zero momentum the array is empty, so the loop does nothing.
        foreach (var velocity in velocities)
        {
            velocity.Dispose();
        }
    }
}
