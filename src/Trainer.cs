// A small, honest training loop. The optimizer, its clipping, and checkpointing stay in ordinary host code, so this
// class is what is left after those are removed: the Epoch/Batch sample structure, schedule driving, metric
// callbacks, and a step- or epoch-driven evaluation cadence.

using System.Collections.ObjectModel;
using System.Diagnostics;
using Axiom.Core;
using Axiom.Memory;

namespace Axiom.Optim;

/// <summary>
/// How the trainer drives its schedule and evaluation. <c>AccumulationSteps</c> gives an effective batch larger
/// than what fits in memory: each batch does forward and backward, but the optimizer steps once every
/// <c>AccumulationSteps</c> batches and gradients are averaged across them (scaled by 1/<c>AccumulationSteps</c>).
/// </summary>
public sealed class TrainerOptions
{
    public int Epochs { get; init; } = 1;

    public int AccumulationSteps { get; init; } = 1;

    /// <summary>
    /// Used as-is when no Schedule is set; with a schedule, the schedule decides every rate.
    /// </summary>
    public double LearningRate { get; init; }

    public ILrSchedule? Schedule { get; init; }

    /// <summary>
    /// When set, evaluation also runs every N optimizer steps (step-driven), in addition to the epoch cadence.
    /// </summary>
    public int? EvaluateEverySteps { get; init; }

    /// <summary>Epoch-driven evaluation cadence.</summary>
    public int EvaluateEveryEpochs { get; init; } = 1;
}

/// <summary>
/// Progress observed by a training callback. <c>LearningRate</c> is the rate currently set for the next optimizer
/// step. <c>Metrics</c> is empty unless an evaluation result accompanies the snapshot - a sparse snapshot, so
/// callbacks that watch for metrics only see real ones.
/// </summary>
public sealed class TrainingState
{
    public int Epoch { get; init; }

    public long GlobalStep { get; init; }

    public TimeSpan Elapsed { get; init; }

    public double TrainLoss { get; init; }

    public double LearningRate { get; init; }

    public IReadOnlyDictionary<string, double> Metrics { get; init; } = ReadOnlyDictionary<string, double>.Empty;
}

/// <summary>
/// A canonical training sample loop. The model, optimizer step, learning-rate setter, and callbacks remain ordinary
/// host values.
/// </summary>
public sealed class Trainer
{
    private readonly Action zeroGrad;
    private readonly Action optimizerStep;
    private readonly Action<double>? setLearningRate;
    private readonly TrainerOptions options;
    private readonly ITrainingCallback[] callbacks;

    public Trainer(
        IParameterSource model,
        Action zeroGrad,
        Action optimizerStep,
        Action<double>? setLearningRate,
        TrainerOptions options,
        params ITrainingCallback[] callbacks)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(zeroGrad);
        ArgumentNullException.ThrowIfNull(optimizerStep);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(callbacks);
        if (options.Schedule is not null && setLearningRate is null)
        {
            throw new ArgumentException("A schedule requires a learning-rate setter to drive.", nameof(setLearningRate));
        }

        if (options.EvaluateEveryEpochs <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "The evaluation epoch cadence must be positive.");
        }

        // Null turns off step-driven evaluation; a set value must be positive.
        if (options.EvaluateEverySteps is <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "The evaluation step cadence must be positive when set.");
        }

        if (options.AccumulationSteps <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "The gradient-accumulation step count must be positive.");
        }

        Model = model;
        this.zeroGrad = zeroGrad;
        this.optimizerStep = optimizerStep;
        this.setLearningRate = setLearningRate;
        this.options = options;
        this.callbacks = callbacks;
    }

    /// <summary>The model passed at construction.</summary>
    public IParameterSource Model { get; }

    /// <summary>
    /// Runs the configured epochs of <paramref name="data"/> through <paramref name="step"/>, driving each returned
    /// loss backward and stepping the optimizer once per accumulation window.
    /// </summary>
    public void Fit<TBatch>(
        IEnumerable<TBatch> data,
        Func<TBatch, Tensor> step,
        Func<IReadOnlyDictionary<string, double>>? evaluate = null,
        Func<TBatch, double>? weight = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(step);

        var clock = Stopwatch.StartNew();
        long globalStep = 0;

        double microLoss = 0;
        var accumulationSteps = options.AccumulationSteps;
        var lastEpoch = options.Epochs - 1;

        var epochTrackedLoss = new RunningMean();
        // The rate for step 0 is applied before any batch, so the first optimizer step already
        // uses the schedule.
        var learningRate = ApplyLearningRate(0);
        IReadOnlyDictionary<string, double> metrics = ReadOnlyDictionary<string, double>.Empty;

        for (var epoch = 0; epoch < options.Epochs; epoch++)
        {
            // Reset every epoch, so epoch snapshots report only that epoch's weighted loss.
            epochTrackedLoss = new RunningMean();
            OnEpochBegin(Snapshot(epoch, globalStep, clock.Elapsed, microLoss, learningRate, ReadOnlyDictionary<string, double>.Empty));

            var stopped = false;
            var accumulatedMicroLoss = new RunningMean();
            var microBatchesInAccumulation = 0;

            foreach (var batch in data)
            {
                // Intermediates from this forward and backward are disposed when the batch ends,
                // while the gradients stay in the parameters to accumulate.
                using (new DisposeScope())
                {
                    if (microBatchesInAccumulation == 0)
                    {
                        // Gradients are cleared only at the start of an accumulation window, so
                        // later micro-batches add to them.
                        zeroGrad();
                    }

                    var loss = step(batch);
                    microLoss = loss.Item();

                    var scaled = accumulationSteps == 1
                        ? loss
                        : loss.Mul(loss.FullLike(1.0 / accumulationSteps));

                    scaled.Backward();
                    var batchWeight = weight?.Invoke(batch) ?? 1.0;
                    epochTrackedLoss.Add(microLoss, batchWeight);
                    accumulatedMicroLoss.Add(microLoss, batchWeight);
                }

                // The optimizer steps only once a full window of micro-batches has been processed.
                if (++microBatchesInAccumulation < accumulationSteps)
                {
                    continue;
                }

                var stepLoss = accumulatedMicroLoss.Mean;
                // Reset to default, which is an empty mean, ready for the next window.
                accumulatedMicroLoss = default;
                microBatchesInAccumulation = 0;

                var state = OptimizerStep(epoch, ref globalStep, clock, stepLoss, ref learningRate, evaluate);
                OnBatchEnd(state);
                if (ShouldStop(state))
                {
                    stopped = true;
                    break;
                }
            }

            // A partial window left at the end of the epoch still gets a step, so its gradients
            // are not carried into the next epoch. Its gradients were scaled by the full count, so
            // they are smaller than a full window's.
            if (!stopped && microBatchesInAccumulation > 0)
            {
                var trailingStepLoss = accumulatedMicroLoss.Mean;
                var state = OptimizerStep(epoch, ref globalStep, clock, trailingStepLoss, ref learningRate, evaluate);
                OnBatchEnd(state);
                stopped = ShouldStop(state);
            }

            // Recorded before the stop check, so the final snapshot names the epoch that actually
            // ran last.
            lastEpoch = epoch;
            if (stopped)
            {
                break;
            }

            // Epoch 0 always evaluates, since 0 modulo any cadence is 0.
            metrics = EvaluatesAtEpoch(epoch) ? Evaluate(evaluate) : ReadOnlyDictionary<string, double>.Empty;
            var epochState = Snapshot(epoch, globalStep, clock.Elapsed, epochTrackedLoss.Mean, learningRate, metrics);
            OnEpochEnd(epochState);
            if (ShouldStop(epochState))
            {
                break;
            }
        }

        OnTrainEnd(Snapshot(lastEpoch, globalStep, clock.Elapsed, epochTrackedLoss.Mean, learningRate, metrics));
    }

    // Steps the optimizer, advances the schedule to the next step, and runs evaluation on the step cadence.
    private TrainingState OptimizerStep(
        int epoch,
        ref long globalStep,
        Stopwatch clock,
        double stepLoss,
        ref double learningRate,
        Func<IReadOnlyDictionary<string, double>>? evaluate)
    {
        // The step runs before the counter moves, so the snapshot reports the completed step count
        // and the rate for the next step.
        optimizerStep();
        globalStep++;
        learningRate = ApplyLearningRate(globalStep);

        var metrics = EvaluatesAtStep(globalStep) ? Evaluate(evaluate) : ReadOnlyDictionary<string, double>.Empty;
        return Snapshot(epoch, globalStep, clock.Elapsed, stepLoss, learningRate, metrics);
    }

    private bool EvaluatesAtEpoch(int epoch) =>
        epoch % options.EvaluateEveryEpochs == 0;

    /// <summary>
    /// Counted in completed optimizer steps, starting at 1, so step 0 never triggers evaluation.
    /// </summary>
    private bool EvaluatesAtStep(long step) =>
        options.EvaluateEverySteps is { } every && step % every == 0;

    private double ApplyLearningRate(long step)
    {
        if (options.Schedule is null)
        {
            return options.LearningRate;
        }

        var rate = options.Schedule.LearningRateAt(step);
        // The constructor guarantees a setter exists whenever a schedule does.
        setLearningRate!(rate);
        return rate;
    }

    private static IReadOnlyDictionary<string, double> Evaluate(Func<IReadOnlyDictionary<string, double>>? evaluate)
    {
        if (evaluate is null)
        {
            return ReadOnlyDictionary<string, double>.Empty;
        }

        // Evaluation builds its own graph (forward pass only). Open a dispose scope so its
        // intermediates are reclaimed as soon as the metrics are read, rather than lingering
        // until the next training step's scope drains.
        using var scope = new DisposeScope();
        return evaluate();
    }

    private static TrainingState Snapshot(
        int epoch,
        long globalStep,
        TimeSpan elapsed,
        double trainLoss,
        double learningRate,
        IReadOnlyDictionary<string, double> metrics) =>
        new()
        {
            Epoch = epoch,
            GlobalStep = globalStep,
            Elapsed = elapsed,
            TrainLoss = trainLoss,
            LearningRate = learningRate,
            Metrics = metrics,
        };

    private void OnEpochBegin(TrainingState state)
    {
        foreach (var callback in callbacks)
        {
            callback.OnEpochBegin(state);
        }
    }

    private void OnBatchEnd(TrainingState state)
    {
        foreach (var callback in callbacks)
        {
            callback.OnBatchEnd(state);
        }
    }

    private void OnEpochEnd(TrainingState state)
    {
        foreach (var callback in callbacks)
        {
            callback.OnEpochEnd(state);
        }
    }

    private void OnTrainEnd(TrainingState state)
    {
        foreach (var callback in callbacks)
        {
            callback.OnTrainEnd(state);
        }
    }

    /// <summary>
    /// Every callback is asked, with no short-circuit, so each sees every state even after another
    /// has voted to stop.
    /// </summary>
    private bool ShouldStop(TrainingState state)
    {
        var stop = false;
        foreach (var callback in callbacks)
        {
            stop |= callback.ShouldStop(state);
        }
        return stop;
    }
}
