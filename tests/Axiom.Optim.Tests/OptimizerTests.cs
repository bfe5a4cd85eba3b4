/*
 * Checks Sgd and RmsProp against hand-computed steps on sum((w − 3)²), whose gradient is 2(w − 3),
 * along with how ZeroGrad leaves gradients and which settings the constructors reject.
 */
using Axiom.Core;

namespace Axiom.Optim.Tests;

public class OptimizerTests
{
    // Two steps from w = 0 on sum((w − 3)²) at learning rate 0.1; the first gradient is −6.
    [Theory]
    [InlineData(0, 0, 0, false, 1.08)]
    [InlineData(0.9, 0, 0, false, 1.62)]
    [InlineData(0.9, 0.5, 0, false, 1.38)]
    [InlineData(0.9, 0, 0, true, 2.3328)]
    [InlineData(0, 0, 0.5, false, 1.05)]
    public void SgdSteps(double momentum, double dampening, double weightDecay, bool nesterov, double expected)
    {
        Parameter w = Model.Weight(0);
        var sgd = new Sgd(new Model(w), 0.1, momentum, dampening, weightDecay, nesterov);
        for (int step = 0; step < 2; step++)
        {
            sgd.ZeroGrad();
            Model.Distance(w, 3).Backward();
            sgd.Step();
        }

        // With momentum 0.9 the first step moves by the raw gradient to 0.6; the second gradient
        // −4.8 joins 0.9·(−6) in the buffer, moving w by 1.02 to 1.62. With dampening 0.5 the
        // buffer becomes 0.9·(−6) + 0.5·(−4.8) = −7.8, giving 1.38, so the first step's buffer is
        // the undampened gradient.
        Assert.Equal(expected, Model.Read(w), 12);
    }

    [Fact]
    public void NesterovStepLeavesTheGradientAsBackwardComputedIt()
    {
        Parameter w = Model.Weight(0);
        Model.Distance(w, 3).Backward();

        // Nesterov moves by g + 0.9·buffer = −6 − 5.4 = −11.4, so w = 1.14, yet the gradient read
        // afterwards is still the −6 from backward.
        new Sgd([w], 0.1, momentum: 0.9, nesterov: true).Step();

        Assert.Equal(1.14, Model.Read(w), 12);
        Assert.Equal([-6.0], w.Gradient()!.ToArray());
    }

    [Theory]
    [InlineData(0, 0, false)]
    [InlineData(0.1, 0, false)]
    [InlineData(0, 0.9, false)]
    [InlineData(0, 0, true)]
    public void RmsPropStepsAsTheFormula(double weightDecay, double momentum, bool centered)
    {
        const double rate = 0.01, alpha = 0.9, epsilon = 1e-8;
        Parameter w = Model.Weight(1);
        var rmsProp = new RmsProp([w], rate, alpha, epsilon, weightDecay, momentum, centered);
        double expected = 1, squareAverage = 0, gradientAverage = 0, buffer = 0;
        for (int step = 0; step < 3; step++)
        {
            rmsProp.ZeroGrad();
            Model.Distance(w, 3).Backward();
            rmsProp.Step();

            // Weight decay is folded into the gradient before both averages; epsilon is added
            // after the square root, and centering subtracts the squared gradient mean.
            double gradient = 2 * (expected - 3) + weightDecay * expected;
            squareAverage = alpha * squareAverage + (1 - alpha) * gradient * gradient;
            gradientAverage += (1 - alpha) * (gradient - gradientAverage);
            // First step from w = 1: gradient −4 and square average 0.1·16 = 1.6; centered, the
            // gradient mean is −0.4 and the root is √(1.6 − 0.16) = 1.2, so w moves by 0.01·4/1.2.
            double root = Math.Sqrt(squareAverage - (centered ? gradientAverage * gradientAverage : 0)) + epsilon;
            buffer = momentum * buffer + gradient / root;
            expected -= rate * (momentum != 0 ? buffer : gradient / root);
            Assert.Equal(expected, Model.Read(w), 12);
        }
    }

    [Fact]
    public void ZeroGradClearsSoAStepWithoutGradientsChangesNothing()
    {
        Parameter w = Model.Weight(1);
        var sgd = new Sgd([w], 0.1, momentum: 0.9);
        Model.Push(w, 5);

        sgd.ZeroGrad();
        sgd.Step();

        // ZeroGrad leaves no gradient rather than a zero one, and the momentum step then leaves w
        // at 1.
        Assert.Null(w.Gradient());
        Assert.Equal(1, Model.Read(w));
    }

    [Fact]
    public void InvalidSettingsAreRejected()
    {
        Parameter[] parameters = [Model.Weight(0)];
        // Nesterov needs nonzero momentum and zero dampening; RmsProp rejects alpha 1 and epsilon
        // 0.
        Assert.Throws<ArgumentException>(() => new Sgd(parameters, 0.1, momentum: 0, nesterov: true));
        Assert.Throws<ArgumentException>(() => new Sgd(parameters, 0.1, momentum: 0.9, dampening: 0.1, nesterov: true));
        Assert.Throws<ArgumentOutOfRangeException>(() => new RmsProp(parameters, alpha: 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => new RmsProp(parameters, epsilon: 0));
    }
}
