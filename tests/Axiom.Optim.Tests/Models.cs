using Axiom.Core;

namespace Axiom.Optim.Tests;

/// <summary>The caller's part: models as a user of the library writes them.</summary>
internal sealed class Model(params Parameter[] parameters) : IParameterSource
{
    public IReadOnlyList<Parameter> Parameters() => parameters;

    public static Parameter Weight(double value)
    {
        Tensor tensor = Tensor.Zeros([1]);
        tensor.AddInPlace(value);
        return new Parameter(tensor);
    }

    public static double Read(Parameter weight) => weight.Value.Item();

    /// <summary>sum((w − target)²), whose gradient is 2(w − target).</summary>
    public static Tensor Distance(Parameter weight, double target)
    {
        Tensor error = weight.Value.Add(weight.Value.FullLike(-target));
        return (error * error).Sum();
    }

    /// <summary>Runs backward of sum(w · gradient), which adds <paramref name="gradient"/> to w's gradient.</summary>
    public static void Push(Parameter weight, double gradient) =>
        weight.Value.Mul(weight.Value.FullLike(gradient)).Sum().Backward();
}

/// <summary>The line w·x + b, with the loss sum((w·x + b − y)²) over a point.</summary>
internal sealed class Line : IParameterSource
{
    public static readonly (double X, double Y)[] Points = [(0, 1), (1, 3), (2, 5), (-1, -1)];

    public Parameter W { get; } = Model.Weight(0);

    public Parameter B { get; } = Model.Weight(0);

    public IReadOnlyList<Parameter> Parameters() => [W, B];

    public Tensor Loss((double X, double Y) point)
    {
        Tensor error = W.Value.Mul(W.Value.FullLike(point.X)).Add(B.Value).Add(B.Value.FullLike(-point.Y));
        return (error * error).Sum();
    }
}
