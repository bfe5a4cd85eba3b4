using System.Text.Json;

namespace Axiom.Optim;

/// <summary>
/// The <c>keep_last_n</c> / <c>keep_best</c> rotation policy:
/// a directory manifest of checkpoints, pruned to the newest <see cref="CheckpointOptions.KeepLast"/>
/// plus the best-so-far on <see cref="CheckpointOptions.Monitor"/>.
/// </summary>
/// <remarks>
/// The manager is format-agnostic: it owns directory layout and the manifest, while callers of
/// <see cref="Save"/> and <see cref="Resume"/> supply the writer and reader (the model, optimizer, and
/// scheduler know their own formats). The manifest is plain JSON so the format stays inspectable
/// without tooling — the same self-describing convention the checkpoint format uses.
/// </remarks>
public sealed class CheckpointManager
{
    private const string ManifestName = "checkpoints.json";

    private sealed class Entry
    {
        /// <summary>The global step at save time.</summary>
        public long Step { get; init; }

        /// <summary>The epoch at save time.</summary>
        public int Epoch { get; init; }

        /// <summary>The monitored metric at save time, if any.</summary>
        public double? Metric { get; init; }

        /// <summary>The directory name under the manager's root.</summary>
        public string Name { get; init; } = string.Empty;
    }

    private readonly string directory;
    private readonly CheckpointOptions options;
    private readonly string manifestPath;
    private readonly List<Entry> entries;

    public CheckpointManager(string directory, CheckpointOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(directory);
        this.directory = Path.GetFullPath(directory);
        this.options = options ?? new CheckpointOptions();
        System.IO.Directory.CreateDirectory(this.directory);
        manifestPath = Path.Combine(this.directory, ManifestName);
        entries = LoadManifest();
    }

    /// <summary>The resolved checkpoint root directory.</summary>
    public string Directory => directory;

    /// <summary>The most recent checkpoint, or <see langword="null"/> when none is retained.</summary>
    public CheckpointInfo? Latest => entries.Count == 0 ? null : ToInfo(entries[^1]);

    /// <summary>
    /// The checkpoint holding the best monitored metric, or <see langword="null"/> when no metric is
    /// configured or none qualifies.
    /// </summary>
    public CheckpointInfo? Best => BestEntry() is { } entry ? ToInfo(entry) : null;

    /// <summary>
    /// Writes a checkpoint of <paramref name="state"/> through <paramref name="write"/> — which
    /// receives the checkpoint directory — records it, and prunes per the rotation policy. Saving a
    /// step already present replaces that entry.
    /// </summary>
    public CheckpointInfo Save(TrainingState state, Action<string> write)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(write);

        // The zero-padded epoch and step keep directory names ordinal-sortable and make them
        // unique per (epoch, step); e.g. epoch 3, step 1200 gives "checkpoint-e000003-s000001200".
        string name = $"checkpoint-e{state.Epoch:D6}-s{state.GlobalStep:D9}";
        string checkpointDirectory = Path.Combine(directory, name);
        System.IO.Directory.CreateDirectory(checkpointDirectory);
        // The directory is created before the writer runs, so the writer can assume it exists; if
        // the writer throws, the manifest is left untouched.
        write(checkpointDirectory);

        // A missing monitored metric stores null, so that checkpoint can never be chosen as best,
        // though it still counts toward KeepLast.
        double? metric = options.Monitor is not null && state.Metrics.TryGetValue(options.Monitor, out double value)
            ? value
            : null;

        // Re-saving the same epoch and step replaces the manifest entry instead of duplicating it;
        // the writer has already overwritten the directory contents.
        entries.RemoveAll(entry => string.Equals(entry.Name, name, StringComparison.Ordinal));
        var saved = new Entry { Name = name, Step = state.GlobalStep, Epoch = state.Epoch, Metric = metric };
        entries.Add(saved);
        // Prune and Latest both assume step order, with the newest entry last.
        entries.Sort((left, right) => left.Step.CompareTo(right.Step));

        // Pruning runs before the manifest write, so the manifest never lists a directory that was
        // just deleted.
        Prune();
        WriteManifest();
        return ToInfo(saved);
    }

    /// <summary>
    /// Loads the latest checkpoint through <paramref name="read"/>, or returns
    /// <see langword="null"/> when no checkpoint is retained — the start-fresh case, so a trainer can
    /// call this unconditionally on startup.
    /// </summary>
    public CheckpointInfo? Resume(Action<string> read)
    {
        ArgumentNullException.ThrowIfNull(read);

        if (Latest is not { } latest)
        {
            return null;
        }

        read(latest.Path);
        return latest;
    }

    private void Prune()
    {
        // Zero or negative KeepLast disables pruning entirely, including any best-only retention.
        if (options.KeepLast <= 0)
        {
            return;
        }

        // The newest KeepLast entries (the list is step-ordered, so they are its tail) plus the best.
        var keep = new HashSet<string>(StringComparer.Ordinal);
        // With fewer entries than KeepLast, Math.Max clamps the start index to 0 and everything is
        // kept.
        for (int i = Math.Max(0, entries.Count - options.KeepLast); i < entries.Count; i++)
        {
            keep.Add(entries[i].Name);
        }

        if (BestEntry() is { } best)
        {
            keep.Add(best.Name);
        }

        // Walking backward lets RemoveAt drop entries without shifting indices that have not been
        // visited yet.
        for (int i = entries.Count - 1; i >= 0; i--)
        {
            Entry entry = entries[i];
            if (keep.Contains(entry.Name))
            {
                continue;
            }

            string path = Path.Combine(directory, entry.Name);
            // A directory already deleted by hand is tolerated; its entry is still removed from
            // the manifest.
            if (System.IO.Directory.Exists(path))
            {
                System.IO.Directory.Delete(path, recursive: true);
            }

            entries.RemoveAt(i);
        }
    }

    private Entry? BestEntry()
    {
        if (options.Monitor is null)
        {
            return null;
        }

        Entry? best = null;
        foreach (Entry entry in entries)
        {
            if (entry.Metric is not { } metric)
            {
                continue;
            }

            // The comparison is strict, so on a tie the earliest step stays best.
            if (best is null || IsBetter(metric, best.Metric!.Value))
            {
                best = entry;
            }
        }

        return best;
    }

    private bool IsBetter(double candidate, double current) => options.Mode == CheckpointMode.Max
        ? candidate > current
        : candidate < current;

    private CheckpointInfo ToInfo(Entry entry) =>
        new() { Path = Path.Combine(directory, entry.Name), Step = entry.Step, Epoch = entry.Epoch, Metric = entry.Metric };

    private List<Entry> LoadManifest()
    {
        if (!File.Exists(manifestPath))
        {
            return [];
        }

        // A manifest that deserializes to JSON null is treated as empty; malformed JSON throws out
        // of the constructor.
        var loaded = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllBytes(manifestPath)) ?? [];
        // The sort re-establishes step order in case the file was edited by hand.
        loaded.Sort((left, right) => left.Step.CompareTo(right.Step));
        return loaded;
    }

    private void WriteManifest() => File.WriteAllBytes(manifestPath, JsonSerializer.SerializeToUtf8Bytes(entries));
}

/// <summary>
/// Rotation policy for <see cref="CheckpointManager"/>: the resource description of
/// what to retain.
/// </summary>
public sealed class CheckpointOptions
{
    /// <summary>
    /// The metric watched for the <i>best</i> checkpoint, or <see langword="null"/> to disable
    /// best-keeping.
    /// </summary>
    public string? Monitor { get; init; }

    /// <summary>Whether a larger or smaller <see cref="Monitor"/> value is better.</summary>
    public CheckpointMode Mode { get; init; }

    /// <summary>The number of most recent checkpoints retained; <c>0</c> or less keeps all.</summary>
    public int KeepLast { get; init; } = 1;
}
