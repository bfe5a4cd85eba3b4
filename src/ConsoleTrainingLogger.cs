using System.Globalization;

namespace Axiom.Optim;

/// <summary>
/// Logs epoch summaries as plain lines, throttled to every <c>logEvery</c>th epoch.
/// End-of-run resource representation, not framework diagnostics.
/// </summary>
public sealed class ConsoleTrainingLogger : ITrainingCallback
{
    private readonly TextWriter writer;
    private readonly int logEvery;
    private int epochs;

    /// <summary>Creates a logger over <paramref name="writer"/> (console when omitted) that logs every <paramref name="logEvery"/>th epoch.</summary>
    public ConsoleTrainingLogger(TextWriter? writer = null, int logEvery = 1)
    {
        this.writer = writer ?? Console.Out;
        if (logEvery <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(logEvery));
        }

        this.logEvery = logEvery;
    }

    /// <summary>Logs the epoch summary on every <c>logEvery</c>th epoch.</summary>
    public void OnEpochEnd(TrainingState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The count is taken from the epoch index, not from the number of calls, so a resumed run
        // reports total epochs.
        epochs = state.Epoch + 1;
        // Epochs are zero-based, so the first epoch is always logged; e.g. with logEvery 5, epochs
        // 0, 5, 10 are shown as 1, 6, 11.
        if (state.Epoch % logEvery == 0)
        {
            writer.WriteLine(Format(state));
        }
    }

    /// <summary>Logs a tail summary when the final epoch was not on the log cadence.</summary>
    public void OnTrainEnd(TrainingState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // This avoids printing the final epoch twice when it was already logged on cadence; epochs
        // > 0 means no tail line is printed if no epoch ended.
        if (epochs > 0 && state.Epoch % logEvery != 0)
        {
            writer.WriteLine(Format(state));
        }

        // The invariant culture keeps decimal points stable regardless of the machine locale.
        writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"  training complete: {epochs} epochs, {state.GlobalStep} steps, {state.Elapsed.TotalSeconds:F1}s"));
    }

    private static string Format(TrainingState state)
    {
        string line = string.Create(CultureInfo.InvariantCulture, $"  epoch {state.Epoch + 1,3}: train loss = {state.TrainLoss:F6}, lr = {state.LearningRate:G3}");
        foreach (KeyValuePair<string, double> metric in state.Metrics)
        {
            line += string.Create(CultureInfo.InvariantCulture, $", {metric.Key} = {metric.Value:F6}");
        }

        return line;
    }
}
