/*
 * Checks learning-rate schedules by their values at chosen steps: stepped decay with a floor,
 * warmup followed by linear or cosine decay, a warmup wrapped around an inner schedule, and cosine
 * annealing to a minimum.
 */
namespace Axiom.Optim.Tests;

public class ScheduleTests
{
    [Fact]
    public void StepDecayDropsInStairsToTheFloor()
    {
        var schedule = new StepDecaySchedule(1.0, stepSize: 10, gamma: 0.5, minLearningRate: 0.2);
        // The rate halves every 10 steps, so step 30 would give 0.125 and is raised to the floor
        // 0.2.
        Assert.Equal([1.0, 1.0, 0.5, 0.25, 0.2], new long[] { 0, 9, 10, 20, 30 }.Select(schedule.LearningRateAt));
    }

    [Theory]
    [InlineData(LrDecay.Linear, 7.5e-4)]
    [InlineData(LrDecay.Cosine, 8.5355339059327e-4)]
    public void WarmupDecayRampsThenDecays(LrDecay decay, double quarterDecayed)
    {
        var schedule = new WarmupDecaySchedule(1e-3, warmupSteps: 4, totalSteps: 8, decay);
        // Warmup gives peak·(step + 1)/4; step 5 is a quarter into the four decay steps, so linear
        // gives 1 − 0.25 of the peak and cosine gives (1 + cos(π/4))/2 of it.
        Assert.Equal(2.5e-4, schedule.LearningRateAt(0), 15);
        Assert.Equal(1e-3, schedule.LearningRateAt(3), 15);
        Assert.Equal(1e-3, schedule.LearningRateAt(4), 15);
        Assert.Equal(quarterDecayed, schedule.LearningRateAt(5), 12);
        Assert.Equal(0, schedule.LearningRateAt(9));
        Assert.Throws<ArgumentOutOfRangeException>(() => new WarmupDecaySchedule(1e-3, 4, 4));
    }

    [Fact]
    public void WarmupHandsOffToTheInnerScheduleFromItsStart()
    {
        var schedule = new WarmupSchedule(new CosineSchedule(1.0, 10), peakLearningRate: 1.0, warmupSteps: 2);
        Assert.Equal([0.5, 1.0, 1.0], new long[] { 0, 1, 2 }.Select(schedule.LearningRateAt));
        // Step 7 is the inner cosine's step 5 of 10, half its peak.
        Assert.Equal(0.5, schedule.LearningRateAt(7), 12);
    }

    [Fact]
    public void CosineAnnealsThenHoldsTheMinimum()
    {
        var schedule = new CosineSchedule(1e-3, 100, minLearningRate: 1e-4);
        Assert.Equal(1e-3, schedule.LearningRateAt(0), 15);
        // Halfway: 1e-4 + 9e-4·(1 + cos(π/2))/2 = 5.5e-4.
        Assert.Equal(5.5e-4, schedule.LearningRateAt(50), 15);
        Assert.Equal(1e-4, schedule.LearningRateAt(150));
        Assert.Throws<ArgumentOutOfRangeException>(() => schedule.LearningRateAt(-1));
    }
}
