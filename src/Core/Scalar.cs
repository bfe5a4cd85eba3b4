namespace Axiom.Core;

/// <summary>A single element value, as <see cref="Tensor.FullLike"/> takes it.</summary>
public readonly struct Scalar
{
    private Scalar(double value) => Value = value;

    internal double Value { get; }

    public static implicit operator Scalar(double value) => new(value);
}
