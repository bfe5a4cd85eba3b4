using Axiom.Core;
using Axiom.Memory;

namespace Axiom.Optim.Tests;

public class CoreTests
{
    [Fact]
    public void BackwardAddsTheDerivativeOfEveryPathAndAccumulates()
    {
        Parameter w = Model.Weight(2);
        Parameter unused = Model.Weight(1);
        // sum(w·w + w·5): d/dw = 2w + 5 = 9.
        Tensor Loss() => (w.Value * w.Value).Add(w.Value.Mul(w.Value.FullLike(5))).Sum();

        Tensor loss = Loss();
        Assert.Equal(14, loss.Item());
        loss.Backward();
        Assert.Equal([9.0], w.Gradient()!.ToArray());
        Assert.Null(unused.Gradient());

        Loss().Backward();
        Assert.Equal([18.0], w.Gradient()!.ToArray());
    }

    [Fact]
    public void NothingIsRecordedUnderNoGrad()
    {
        Parameter w = Model.Weight(2);
        Tensor loss;
        using (new NoGradScope())
        {
            loss = Model.Distance(w, 0);
        }

        loss.Backward();
        Assert.Null(w.Gradient());
    }

    [Fact]
    public void DisposeScopeEndsItsHandlesButNotTheGradient()
    {
        Parameter w = Model.Weight(1);
        Tensor outside = Tensor.Zeros([1]);
        Tensor inside;
        using (new DisposeScope())
        {
            inside = Model.Distance(w, 4);
            inside.Backward();
            using Tensor gradient = w.Gradient()!;
        }

        Assert.Throws<ObjectDisposedException>(() => inside.Item());
        Assert.Equal([0.0], outside.ToArray());
        Assert.Equal([-6.0], w.Gradient()!.ToArray());
    }

    [Fact]
    public void GradientHandlesShareTheGradientOrTheOverride()
    {
        Parameter w = Model.Weight(0);
        Model.Push(w, 4);
        using (Tensor gradient = w.Gradient()!)
        {
            gradient.MultiplyInPlace(0.5);
        }

        Assert.Equal([2.0], w.Gradient()!.ToArray());

        w.OverrideGradient(w.Value.FullLike(7));
        Assert.Equal([7.0], w.Gradient()!.ToArray());
        w.OverrideGradient(null);
        Assert.Equal([2.0], w.Gradient()!.ToArray());
    }

    [Fact]
    public void MisusedTensorsThrow()
    {
        Tensor pair = Tensor.Zeros([2]);
        Assert.Throws<ArgumentException>(() => pair.Add(Tensor.Zeros([3])));
        Assert.Throws<InvalidOperationException>(() => pair.Backward());
        Assert.Throws<InvalidOperationException>(() => pair.Item());
        Assert.Throws<ArgumentOutOfRangeException>(() => Tensor.Zeros([-1]));
    }

    [Fact]
    public void RandomStateScopeSeedsAndRestores()
    {
        using var outer = new RandomStateScope(7);
        double first;
        using (new RandomStateScope(7))
        {
            first = RandomStateScope.Current.NextDouble();
        }

        Assert.Equal(first, RandomStateScope.Current.NextDouble());
    }
}
