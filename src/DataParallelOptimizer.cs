using Axiom.Core;
using Axiom.Memory;

namespace Axiom.Optim;

/// <summary>
/// Synchronous data-parallel training: averages gradients across ranks
/// <i>between</i> backward and optimizer step.
/// </summary>
/// <remarks>
/// Averaging goes through <see cref="ICollective.AllReduceMean"/> as one
/// coalesced batch of independent operations — <b>not</b> <c>TensorIterator</c>'s autograd-aware
/// <c>AllReduceScaled</c>. The AD graph ends at the gradient accumulation, so the backward of a
/// collective op cannot propagate to pre-backward leaves; differentiable collectives are deferred.
/// The batched start/complete shape preserves the deferred-handle shape of a hook API.
/// </remarks>
public sealed class DataParallelOptimizer
{
    private readonly IReadOnlyList<Parameter> parameters;
    private readonly ICollective collective;
    private readonly Action zeroGrad;
    private readonly Action step;

    /// <summary>
    /// Creates a data-parallel optimizer over a rank's replica.
    /// </summary>
    /// <param name="replica">The rank's replicated parameter source; its gradients are averaged before the step.</param>
    /// <param name="collective">This rank's collective.</param>
    /// <param name="zeroGrad">The inner optimizer's zero-gradient action.</param>
    /// <param name="step">The inner optimizer's step action; every rank applies the same averaged gradients.</param>
    public DataParallelOptimizer(IParameterSource replica, ICollective collective, Action zeroGrad, Action step)
    {
        ArgumentNullException.ThrowIfNull(replica);
        ArgumentNullException.ThrowIfNull(collective);
        ArgumentNullException.ThrowIfNull(zeroGrad);
        ArgumentNullException.ThrowIfNull(step);
        // The parameter list is captured once; parameters added to the replica later are not
        // averaged.
        parameters = replica.Parameters();
        this.collective = collective;
        this.zeroGrad = zeroGrad;
        this.step = step;
    }

    /// <summary>Gets this rank's identifier.</summary>
    public int Rank => collective.Rank;

    /// <summary>Gets the number of ranks in the collective.</summary>
    public int WorldSize => collective.WorldSize;

    /// <summary>Clears the gradients of this rank's replica through the inner optimizer.</summary>
    public void ZeroGrad() => zeroGrad();

    /// <summary>
    /// Averages the replica's gradients across ranks and performs the inner optimizer's step. Every
    /// rank must call this after backward; parameters without a gradient on any rank are skipped by
    /// all ranks uniformly.
    /// </summary>
    public void Step()
    {
        // No-grad keeps the averaging and override from being recorded in the autograd graph.
        using var nograd = new NoGradScope();
        using var scope = new DisposeScope();

        // Ranks first average a flag per parameter, so every rank sends the parameters that have a
        // gradient on any rank, zeros where it has none locally; index i of averaged matches index i
        // of targets.
        IReadOnlyList<Tensor> anywhere = collective.AllReduceMean(
            [.. parameters.Select(parameter => Tensor.Zeros([1]).FullLike(parameter.Gradient() is null ? 0 : 1))]);
        var live = new List<Tensor>(parameters.Count);
        var targets = new List<Parameter>(parameters.Count);
        int index = 0;
        foreach (Parameter parameter in parameters)
        {
            Tensor? gradient = parameter.Gradient();
            if (anywhere[index++].Item() > 0)
            {
                live.Add(gradient ?? Tensor.Zeros([.. parameter.Value.Shape]));
                targets.Add(parameter);
            }
        }

        // Every rank must pass the same tensors in the same order, or the reduction pairs
        // mismatched gradients.
        IReadOnlyList<Tensor> averaged = collective.AllReduceMean(live);
        for (int i = 0; i < targets.Count; i++)
        {
            targets[i].OverrideGradient(averaged[i]);
        }

        try
        {
            // The inner optimizer reads the averaged overrides instead of the local gradients.
            step();
        }
        finally
        {
            // The overrides alias single-use AllReduceMean outputs; never leak them past the step.
            foreach (Parameter target in targets)
            {
                target.OverrideGradient(null);
            }
        }
    }
}
