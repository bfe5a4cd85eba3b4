using Axiom.Core;
using Axiom.Memory;

namespace Axiom.Optim;

/// <summary>
/// Per-step losses of an adversarial update.
/// </summary>
/// <param name="DiscriminatorLoss">The discriminator loss.</param>
/// <param name="GeneratorLoss">The generator loss.</param>
public readonly record struct GanStepResult(double DiscriminatorLoss, double GeneratorLoss);

/// <summary>
/// One adversarial update per batch: the discriminator updates first, then the generator — a
/// loss-order convention, not a requirement of the construct. Optimizers stay independent
/// (each its own parameter source and step); the trainer owns no parameters.
/// </summary>
public sealed class GanTrainer
{
    private readonly Action generatorZeroGrad;
    private readonly Action generatorStep;
    private readonly Action discriminatorZeroGrad;
    private readonly Action discriminatorStep;

    /// <summary>
    /// Creates a trainer over the two optimizers' actions, independently supplied so loss scaling or
    /// other gradient rewriting can layer around each role — the shape the convenience constructor
    /// below forwards to.
    /// </summary>
    public GanTrainer(Action generatorZeroGrad, Action generatorStep, Action discriminatorZeroGrad, Action discriminatorStep)
    {
        ArgumentNullException.ThrowIfNull(generatorZeroGrad);
        ArgumentNullException.ThrowIfNull(generatorStep);
        ArgumentNullException.ThrowIfNull(discriminatorZeroGrad);
        ArgumentNullException.ThrowIfNull(discriminatorStep);
        this.generatorZeroGrad = generatorZeroGrad;
        this.generatorStep = generatorStep;
        this.discriminatorZeroGrad = discriminatorZeroGrad;
        this.discriminatorStep = discriminatorStep;
    }

    /// <summary>
    /// Creates a trainer over the two optimizers' actions.
    /// </summary>
    /// <param name="generator">The optimizer stepping the generator's parameters.</param>
    /// <param name="discriminator">The optimizer stepping the discriminator's parameters.</param>
    public GanTrainer(Optimizer generator, Optimizer discriminator)
        : this(
            (generator ?? throw new ArgumentNullException(nameof(generator))).ZeroGrad,
            generator.Step,
            (discriminator ?? throw new ArgumentNullException(nameof(discriminator))).ZeroGrad,
            discriminator.Step)
    {
    }

    /// <summary>
    /// Performs one adversarial update: backward and step the discriminator, then the generator.
    /// </summary>
    /// <param name="discriminatorLoss">Builds this step's (fake-detached) discriminator loss.</param>
    /// <param name="generatorLoss">Builds this step's generator loss.</param>
    public GanStepResult Step(Func<Tensor> discriminatorLoss, Func<Tensor> generatorLoss)
    {
        ArgumentNullException.ThrowIfNull(discriminatorLoss);
        ArgumentNullException.ThrowIfNull(generatorLoss);

        // The discriminator goes first, on its own zero-grad, backward and step, before the
        // generator loss is built.
        double dLoss = Update(discriminatorZeroGrad, discriminatorStep, discriminatorLoss);
        double gLoss = Update(generatorZeroGrad, generatorStep, generatorLoss);
        return new GanStepResult(dLoss, gLoss);
    }

    /// <summary>
    /// Runs <paramref name="epochs"/> epochs, each batch performing one discriminator-then-generator
    /// update; returns the last step's losses.
    /// </summary>
    public GanStepResult Fit<TBatch>(
        IEnumerable<TBatch> data, int epochs, Func<TBatch, Tensor> discriminatorLoss, Func<TBatch, Tensor> generatorLoss)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(discriminatorLoss);
        ArgumentNullException.ThrowIfNull(generatorLoss);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(epochs);

        GanStepResult result = default;
        for (int epoch = 0; epoch < epochs; epoch++)
        {
            foreach (TBatch batch in data)
            {
                // Each lambda captures the current batch, and only the final step's result is
                // returned; data is enumerated once per epoch, so it must be re-enumerable.
                result = Step(() => discriminatorLoss(batch), () => generatorLoss(batch));
            }
        }

        return result;
    }

    private static double Update(Action zeroGrad, Action step, Func<Tensor> loss)
    {
        // Gradients are cleared before backward so this role's step sees only this loss, not
        // leftovers from the other role's backward.
        zeroGrad();
        double value;
        // The scope frees the loss graph's tensors before the step runs; the loss is read to a
        // double first.
        using (var scope = new DisposeScope())
        {
            Tensor lossTensor = loss();
            // The scalar is read before backward, so the reported value is the pre-step loss.
            value = lossTensor.Item();
            lossTensor.Backward();
        }

        step();
        return value;
    }
}
