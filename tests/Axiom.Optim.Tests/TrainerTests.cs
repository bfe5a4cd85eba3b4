/*
 * Runs Trainer end to end on tiny models, with recording callbacks to observe what it reports:
 * fitting a line, gradient accumulation and loss weighting, the order of schedule and step,
 * evaluation cadences, stopping through callbacks, and console logging. The trainer takes the
 * model, a zero-gradient action, a step action and an optional rate setter, so tests can swap the
 * step for a recorder.
 */
using Axiom.Core;

namespace Axiom.Optim.Tests;

public class TrainerTests
{
    /// <summary>
    /// Passed when a score is null, so the metric is absent from the state.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, double> NoMetrics = new Dictionary<string, double>();

    [Fact]
    public void FitLearnsTheLine()
    {
        var line = new Line();
        var sgd = new Sgd(line, 0.05);
        // Line.Points lie on y = 2x + 1; each point gets one step, for 40 epochs.
        var trainer = new Trainer(line, sgd.ZeroGrad, sgd.Step, rate => sgd.LearningRate = rate, new TrainerOptions { Epochs = 40, LearningRate = 0.05 });

        trainer.Fit(Line.Points, line.Loss);

        Assert.Equal(2, Model.Read(line.W), 2);
        Assert.Equal(1, Model.Read(line.B), 2);
    }

    [Fact]
    public void AccumulationAveragesGradientsOverEachWindowAndWeightsTheEpochLoss()
    {
        Parameter w = Model.Weight(1);
        var sgd = new Sgd([w], 0);
        var stepped = new List<double>();
        var recorder = new Recorder();
        var trainer = new Trainer(new Model(w), sgd.ZeroGrad, () => stepped.Add(w.Gradient()!.Item()), null, new TrainerOptions { AccumulationSteps = 2 }, recorder);

        // The loss w·g has gradient g and, at w = 1, value g; each sample's loss is also weighted
        // by g. The step action records the gradient in place of stepping.
        trainer.Fit([2.0, 4.0, 10.0], g => w.Value.Mul(w.Value.FullLike(g)).Sum(), weight: g => g);

        // Windows {2, 4} and the trailing {10}, both scaled by 1/2.
        Assert.Equal([3.0, 5.0], stepped);
        // A batch loss is the weighted mean over its window, (2·2 + 4·4)/(2 + 4), and 10·10/10 for
        // the trailing one; the epoch mean divides by the total weight 16.
        Assert.Equal([(4 + 16) / 6.0, 10.0], recorder.Batches.Select(state => state.TrainLoss));
        Assert.Equal((4 + 16 + 100) / 16.0, recorder.Epochs.Single().TrainLoss);
    }

    [Fact]
    public void TheScheduleSetsEveryRateBeforeItsStep()
    {
        Parameter w = Model.Weight(0);
        var sgd = new Sgd([w], 0);
        var used = new List<double>();
        var recorder = new Recorder();
        var options = new TrainerOptions { Schedule = new StepDecaySchedule(1.0, 1, 0.5) };
        var trainer = new Trainer(new Model(w), sgd.ZeroGrad, () => used.Add(sgd.LearningRate), rate => sgd.LearningRate = rate, options, recorder);

        trainer.Fit([0.0, 0.0, 0.0], target => Model.Distance(w, target));

        // One-step stairs halve the rate each step; each rate was set before its step, while each
        // batch state reports the rate at its new step count, one ahead.
        Assert.Equal([1.0, 0.5, 0.25], used);
        Assert.Equal([0.5, 0.25, 0.125], recorder.Batches.Select(state => state.LearningRate));
    }

    [Fact]
    public void EvaluationRunsOnTheEpochAndStepCadences()
    {
        Parameter w = Model.Weight(0);
        var sgd = new Sgd([w], 0.1);
        var recorder = new Recorder();
        var options = new TrainerOptions { Epochs = 4, EvaluateEveryEpochs = 2, EvaluateEverySteps = 3 };
        var trainer = new Trainer(new Model(w), sgd.ZeroGrad, sgd.Step, null, options, recorder);

        trainer.Fit([1.0, 2.0], target => Model.Distance(w, target), () => new Dictionary<string, double> { ["w"] = Model.Read(w) });

        // Four epochs of two samples make global steps 1 to 8, so every third step gives 3 and 6;
        // zero-based epochs 0 and 2 are evaluated.
        Assert.Equal([3L, 6L], recorder.Batches.Where(state => state.Metrics.Count > 0).Select(state => state.GlobalStep));
        Assert.Equal([0, 2], recorder.Epochs.Where(state => state.Metrics.Count > 0).Select(state => state.Epoch));
    }

    [Fact]
    public void ACallbackStopsTheRunAfterTheCurrentStep()
    {
        Parameter w = Model.Weight(0);
        var sgd = new Sgd([w], 0.1);
        var recorder = new Recorder { Stop = state => state.GlobalStep == 2 };
        var trainer = new Trainer(new Model(w), sgd.ZeroGrad, sgd.Step, null, new TrainerOptions { Epochs = 3 }, recorder);

        trainer.Fit([1.0, 1.0, 1.0], target => Model.Distance(w, target));

        // The stop came mid-epoch, so no epoch end was reported, but the end of training still
        // was, at step 2.
        Assert.Equal(2, recorder.Batches.Count);
        Assert.Empty(recorder.Epochs);
        Assert.Equal(2, recorder.End!.GlobalStep);
    }

    [Fact]
    public void InvalidOptionsAreRejected()
    {
        var model = new Model(Model.Weight(0));
        // The schedule is rejected here with a null rate setter; accumulation and step cadence
        // must be at least 1.
        Assert.Throws<ArgumentException>(() => new Trainer(model, () => { }, () => { }, null, new TrainerOptions { Schedule = new CosineSchedule(1, 10) }));
        Assert.Throws<ArgumentOutOfRangeException>(() => new Trainer(model, () => { }, () => { }, null, new TrainerOptions { AccumulationSteps = 0 }));
        Assert.Throws<ArgumentOutOfRangeException>(() => new Trainer(model, () => { }, () => { }, null, new TrainerOptions { EvaluateEverySteps = 0 }));
    }

    [Fact]
    public void EarlyStoppingEndsARunThatStopsImproving()
    {
        Parameter w = Model.Weight(0);
        var sgd = new Sgd([w], 0.1);
        var stopping = new EarlyStoppingCallback("loss", patience: 1);
        var recorder = new Recorder();
        var trainer = new Trainer(new Model(w), sgd.ZeroGrad, sgd.Step, null, new TrainerOptions { Epochs = 10 }, stopping, recorder);

        // The metric never improves: epoch 1 sets the best, epochs 2 and 3 miss it, and the second
        // miss exceeds patience 1.
        trainer.Fit([1.0], target => Model.Distance(w, target), () => new Dictionary<string, double> { ["loss"] = 1.0 });

        Assert.True(stopping.StopRequested);
        Assert.Equal(3, recorder.Epochs.Count);
    }

    [Fact]
    public void EarlyStoppingCountsOnlyImprovementsBeyondTheDelta()
    {
        var stopping = new EarlyStoppingCallback("score", CheckpointMode.Max, patience: 1, minDelta: 0.1);
        bool ShouldStop(double? score) => stopping.ShouldStop(new TrainingState
        {
            Metrics = score is { } value ? new Dictionary<string, double> { ["score"] = value } : NoMetrics,
        });

        Assert.False(ShouldStop(1.0));
        Assert.False(ShouldStop(1.05));
        Assert.False(ShouldStop(null));
        // 1.05 is one miss and a missing score neither improves nor counts; 1.1 is not more than
        // 0.1 above 1.0, so it is the second miss and Best stays 1.0.
        Assert.True(ShouldStop(1.1));
        Assert.Equal(1.0, stopping.Best);
    }

    [Fact]
    public void ConsoleLoggerPrintsTheEpochsOnItsCadenceAndTheLastOne()
    {
        var line = new Line();
        var sgd = new Sgd(line, 0.05);
        var output = new StringWriter();
        var trainer = new Trainer(line, sgd.ZeroGrad, sgd.Step, null, new TrainerOptions { Epochs = 2, LearningRate = 0.05 }, new ConsoleTrainingLogger(output, logEvery: 2));

        trainer.Fit(Line.Points, line.Loss);

        string[] lines = output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        // Epoch 1 prints on the cadence and epoch 2 as the last; the summary counts 4 points × 2
        // epochs = 8 steps.
        Assert.Equal(3, lines.Length);
        Assert.StartsWith("  epoch   1: train loss = ", lines[0]);
        Assert.StartsWith("  epoch   2: train loss = ", lines[1]);
        Assert.EndsWith("lr = 0.05", lines[1]);
        Assert.StartsWith("  training complete: 2 epochs, 8 steps, ", lines[2]);
    }

    /// <summary>
    /// Keeps each batch, epoch and end state, and asks Stop whether to stop, which by default never
    /// does.
    /// </summary>
    private sealed class Recorder : ITrainingCallback
    {
        public List<TrainingState> Batches { get; } = [];

        public List<TrainingState> Epochs { get; } = [];

        public TrainingState? End { get; private set; }

        public Func<TrainingState, bool> Stop { get; init; } = _ => false;

        public void OnBatchEnd(TrainingState state) => Batches.Add(state);

        public void OnEpochEnd(TrainingState state) => Epochs.Add(state);

        public void OnTrainEnd(TrainingState state) => End = state;

        public bool ShouldStop(TrainingState state) => Stop(state);
    }
}
