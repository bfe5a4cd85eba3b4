using Axiom.Core;

namespace Axiom.Optim;

/// <summary>
/// Loss scaling for mixed-precision training.
/// </summary>
public abstract class LossScaler
{
    public abstract double Scale { get; }

    public abstract void Update(bool foundNonFinite);

    /// <summary>
    /// Multiply a loss tensor by the current scale factor.
    /// </summary>
    public Tensor ScaleLoss(Tensor loss)
    {
        ArgumentNullException.ThrowIfNull(loss);
        // The scale is applied as a filled tensor of the loss's shape and type, so the result
        // stays in the autograd graph.
        return loss.Mul(loss.FullLike(Scale));
    }
}
