using Axiom.Core;
using Axiom.Memory;

namespace Axiom.Optim.Tests;

public class DataParallelTests
{
    [Fact]
    public void RanksStepWithTheAveragedGradient()
    {
        var weights = new double[2];
        var local = new double[2];
        double[] targets = [1, 3];
        DataParallel.Run(2, (rank, collective) =>
        {
            Parameter w = Model.Weight(0);
            var sgd = new Sgd([w], 0.1);
            var optimizer = new DataParallelOptimizer(new Model(w), collective, sgd.ZeroGrad, sgd.Step);
            optimizer.ZeroGrad();
            Model.Distance(w, targets[rank]).Backward();
            optimizer.Step();
            weights[rank] = Model.Read(w);
            local[rank] = w.Gradient()!.Item();
        });

        // Gradients −2 and −6 average to −4, so both replicas move to 0.4 and keep their own gradients.
        Assert.All(weights, w => Assert.Equal(0.4, w, 12));
        Assert.Equal([-2.0, -6.0], local);
    }

    [Fact]
    public void AGradientMissingOnOneRankCountsAsZeroAndOneMissingOnEveryRankIsSkipped()
    {
        var weights = new double[2];
        var unused = new double[2];
        DataParallel.Run(2, (rank, collective) =>
        {
            Parameter w = Model.Weight(0);
            Parameter u = Model.Weight(1);
            var sgd = new Sgd([w, u], 0.1, weightDecay: 0.5);
            var optimizer = new DataParallelOptimizer(new Model(w, u), collective, sgd.ZeroGrad, sgd.Step);
            optimizer.ZeroGrad();
            if (rank == 0)
            {
                Model.Distance(w, 1).Backward();
            }

            optimizer.Step();
            weights[rank] = Model.Read(w);
            unused[rank] = Model.Read(u);
        });

        // Rank 0's −2 and rank 1's missing gradient average to −1; u has no gradient anywhere, so no decay moves it.
        Assert.All(weights, w => Assert.Equal(0.1, w, 12));
        Assert.Equal([1.0, 1.0], unused);
    }

    [Fact]
    public void ASeededRunGivesEachRankItsOwnRepeatableRandomState()
    {
        double[] Draw()
        {
            var draws = new double[2];
            DataParallel.Run(2, 42, (rank, _) => draws[rank] = RandomStateScope.Current.NextDouble());
            return draws;
        }

        double[] first = Draw();
        Assert.Equal(first, Draw());
        Assert.NotEqual(first[0], first[1]);
    }

    [Fact]
    public void AFailingRanksOwnExceptionIsRethrown()
    {
        var reduced = new double[1];
        var exception = Assert.Throws<InvalidOperationException>(() => DataParallel.Run(2, (rank, collective) =>
        {
            if (rank == 1)
            {
                throw new InvalidOperationException("rank 1 failed");
            }

            Tensor value = Tensor.Zeros([1]);
            value.AddInPlace(5);
            reduced = collective.AllReduceMean([value])[0].ToArray();
        }));

        Assert.Equal("rank 1 failed", exception.Message);
        Assert.Equal([5.0], reduced);
    }
}
