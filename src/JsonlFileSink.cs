namespace Axiom.Optim;

/// <summary>
/// A file-backed metric sink: one protocol JSON object per line.
/// </summary>
/// <remarks>
/// Every record is flushed as soon as it is written, so a crashed or killed run still leaves a
/// log of everything up to the last written record.
/// </remarks>
public sealed class JsonlFileSink : IMetricSink, IDisposable
{
    /// <summary>
    /// Owned by this sink and disposed with it; it wraps the file stream opened in the constructor.
    /// </summary>
    private readonly StreamWriter writer;

    /// <summary>
    /// Environment variable that overrides the default run-log directory.
    /// </summary>
    public const string RunLogDirectoryVariable = "AXIOM_RUN_LOG_DIR";

    /// <param name="path">Where the log goes; the parent directory is created if it does not
    /// already exist.</param>
    /// <param name="append">True to continue an existing log rather than truncate it.</param>
    public JsonlFileSink(string path, bool append = false)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        string fullPath = Path.GetFullPath(path);
        // GetFullPath gives a rooted path with a parent directory, so the null-forgiving operator
        // holds for ordinary file paths.
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);

        var stream = new FileStream(
            fullPath,
            append ? FileMode.Append : FileMode.Create,
            FileAccess.Write,
            FileShare.Read);
        // AutoFlush pushes each line to the file stream on write, which is what leaves a partial
        // log after a crash.
        writer = new StreamWriter(stream) { AutoFlush = true };
    }

    /// <summary>
    /// The default run-log directory: <c>${AXIOM_RUN_LOG_DIR}</c>, else the application base
    /// directory joined with <c>axiom-runs</c>.
    /// </summary>
    public static string DefaultRunLogDirectory =>
        Environment.GetEnvironmentVariable(RunLogDirectoryVariable)
            is { Length: > 0 } configured
                ? configured
                : Path.Combine(AppContext.BaseDirectory, "axiom-runs");

    /// <summary>
    /// <see cref="DefaultRunLogDirectory"/>/<c>{run_id}.jsonl</c>: one file per run, named by its run_id.
    /// </summary>
    public static string DefaultRunLogPath(Guid runId) =>
        Path.Combine(DefaultRunLogDirectory, $"{runId}.jsonl");

    /// <summary>
    /// Creates the default log for a run: <see cref="DefaultRunLogPath"/>, truncating
    /// any earlier log the same run_id left behind.
    /// </summary>
    public static JsonlFileSink ForRun(Guid runId) => new(DefaultRunLogPath(runId));

    public void Write(MetricRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // One serialized record per WriteLine keeps the file one JSON object per line.
        writer.WriteLine(MetricProtocol.Serialize(record));
    }

    public void Dispose() => writer.Dispose();
}
