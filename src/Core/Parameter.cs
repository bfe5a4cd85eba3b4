namespace Axiom.Core;

/// <summary>
/// A trainable value with the gradient that backward accumulates for it, and an optional override that stands in
/// for that gradient while it is set.
/// </summary>
public sealed class Parameter
{
    // The gradient's elements belong to the parameter, not to a handle, so no dispose scope reaches them.
    private double[]? gradient;
    private Tensor? gradientOverride;

    public Parameter(Tensor value)
    {
        ArgumentNullException.ThrowIfNull(value);
        Value = value;
        value.Owner = this;
    }

    public Tensor Value { get; }

    /// <summary>
    /// A new handle over the override while one is set, else over the gradient's own elements, so an in-place change
    /// through it changes the gradient; null when no backward has reached the parameter since it was cleared.
    /// </summary>
    public Tensor? Gradient() =>
        gradientOverride?.Alias() ?? (gradient is null ? null : Value.Alias(gradient));

    public void OverrideGradient(Tensor? gradient) => gradientOverride = gradient;

    internal void AccumulateGradient(double[] contribution)
    {
        if (gradient is null)
        {
            gradient = (double[])contribution.Clone();
            return;
        }

        Tensor.AddInto(gradient, contribution);
    }

    internal void ClearGradient() => gradient = null;
}
