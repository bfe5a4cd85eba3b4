/*
 * Checks the gradient utilities on one-element weights whose gradients are planted by Model.Push:
 * norm clipping, value clamping, an exponential moving average of weights, and dynamic loss
 * scaling with the growth and backoff of its scale.
 */
using Axiom.Core;

namespace Axiom.Optim.Tests;

public class GradientToolTests
{
    [Fact]
    public void ClipByNormScalesTheGradientsOnlyAboveTheBound()
    {
        Parameter a = Model.Weight(0), b = Model.Weight(0), none = Model.Weight(0);
        Model.Push(a, 3);
        Model.Push(b, 4);

        // Gradients 3 and 4 give the norm √(9 + 16) = 5, which is returned; under a bound of 10
        // nothing changes, and the parameter with no gradient is not counted.
        Assert.Equal(5, GradClip.ByNorm([a, b, none], maxNorm: 10));
        Assert.Equal([3.0], a.Gradient()!.ToArray());

        // The second call still measures 5, then scales by 1/5, giving 0.6 and 0.8.
        Assert.Equal(5, GradClip.ByNorm([a, b, none], maxNorm: 1));
        Assert.Equal(0.6, a.Gradient()!.Item(), 6);
        Assert.Equal(0.8, b.Gradient()!.Item(), 6);
        Assert.Null(none.Gradient());
    }

    [Fact]
    public void ClipByValueClampsEveryGradient()
    {
        Parameter a = Model.Weight(0), b = Model.Weight(0);
        Model.Push(a, -6);
        Model.Push(b, 0.5);

        GradClip.ByValue([a, b], 1);

        Assert.Equal([-1.0], a.Gradient()!.ToArray());
        Assert.Equal([0.5], b.Gradient()!.ToArray());
    }

    [Fact]
    public void EmaAveragesAndCopiesTheWeights()
    {
        Parameter w = Model.Weight(1);
        using var ema = new Ema(new Model(w), decay: 0.9);
        w.Value.AddInPlace(1);

        // The average starts from w = 1; with w now 2, one update gives 0.9·1 + 0.1·2 = 1.1.
        ema.Update();
        Parameter target = Model.Weight(0);
        ema.CopyTo(new Model(target));

        Assert.Equal(1.1, Model.Read(target), 12);
        Assert.Equal(2, Model.Read(w));
        // Copying into two parameters when one was averaged, or into a tensor of shape [2], is
        // rejected.
        Assert.Throws<ArgumentException>(() => ema.CopyTo([target, target]));
        Assert.Throws<ArgumentException>(() => ema.CopyTo([new Parameter(Tensor.Zeros([2]))]));
    }

    [Fact]
    public void LossScalingScalesGradientsAndTheScaleGrowsAndBacksOff()
    {
        var scaler = new DynamicLossScaler(initialScale: 8, growthInterval: 2);
        Parameter w = Model.Weight(0);
        scaler.ScaleLoss(Model.Distance(w, 3)).Backward();
        // Distance at w = 0 has gradient 2(0 − 3) = −6, multiplied by the scale 8.
        Assert.Equal([-48.0], w.Gradient()!.ToArray());

        scaler.Update(foundNonFinite: false);
        scaler.Update(foundNonFinite: false);
        // Two clean updates reach the growth interval and double the scale.
        Assert.Equal(16, scaler.Scale);
        scaler.Update(foundNonFinite: false);
        scaler.Update(foundNonFinite: true);
        Assert.Equal(8, scaler.Scale);
        scaler.Update(foundNonFinite: false);
        // The clean count restarts on backoff; carried over, this would be the second clean update
        // and the scale would grow to 16.
        Assert.Equal(8, scaler.Scale);
    }
}
