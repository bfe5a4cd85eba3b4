using Axiom.Core;
using Axiom.Memory;

namespace Axiom.Optim;

/// <summary>
/// Base of the optimizers: the parameters it updates, the learning rate a trainer's setter drives, and a step that
/// runs with gradients disabled.
/// </summary>
public abstract class Optimizer
{
    protected Optimizer(IReadOnlyList<Parameter> parameters, double learningRate)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentOutOfRangeException.ThrowIfNegative(learningRate);
        Parameters = parameters.ToArray();
        LearningRate = learningRate;
    }

    public IReadOnlyList<Parameter> Parameters { get; }

    public double LearningRate { get; set; }

    /// <summary>Clears every parameter's gradient, so the next backward starts from nothing.</summary>
    public void ZeroGrad()
    {
        foreach (Parameter parameter in Parameters)
        {
            parameter.ClearGradient();
        }
    }

    public void Step()
    {
        using var nograd = new NoGradScope();
        StepCore();
    }

    protected abstract void StepCore();

    /// <summary>A handle over the parameter's gradient (its override while one is set), or null without one.</summary>
    protected Tensor? Gradient(Parameter parameter) => parameter.Gradient();

    /// <summary>value −= learningRate · update.</summary>
    protected void ApplyUpdate(Parameter parameter, Tensor update, double learningRate) =>
        parameter.Value.AddScaledInPlace(update, -learningRate);
}
