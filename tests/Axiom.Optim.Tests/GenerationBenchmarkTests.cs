using System.Text.Json;

namespace Axiom.Optim.Tests;

public sealed class GenerationBenchmarkTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), $"axiom-runs-{Guid.NewGuid()}");

    public void Dispose()
    {
        if (Directory.Exists(root))
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void RunWritesTheStartEachMeasuredSampleAndTheEndToTheLog()
    {
        string path = Path.Combine(root, "run.jsonl");
        var workload = new GenerationWorkload(batchSize: 2, promptLength: 8, maxNewTokens: 4);
        long runs = 0;
        GenerationBenchmarkResult result;
        using (var sink = new JsonlFileSink(path))
        {
            var benchmark = new GenerationBenchmark(sink, new GenerationBenchmarkOptions { WarmupIterations = 1, MeasuredIterations = 3 });
            result = benchmark.Run("small", workload, w => new FakeRun(w, peak: 10 * ++runs), new ModelInfo { Name = "fake" });
        }

        JsonElement[] lines = File.ReadAllLines(path).Select(line => JsonDocument.Parse(line).RootElement).ToArray();
        Assert.Equal(["run_start", "metric", "metric", "metric", "run_end"], lines.Select(line => line.GetProperty("type").GetString()));
        Assert.All(lines, line => Assert.Equal(result.RunId, line.GetProperty("run_id").GetGuid()));
        Assert.Equal("fake", lines[0].GetProperty("model").GetProperty("name").GetString());
        Assert.Equal(2, lines[0].GetProperty("batching").GetProperty("micro_batch_size").GetInt32());
        Assert.Equal(3, lines[0].GetProperty("hyperparameters").GetProperty("measured_iterations").GetInt32());
        Assert.Equal("eval", lines[1].GetProperty("phase").GetString());
        Assert.Equal(8, lines[1].GetProperty("metrics").GetProperty("tokens").GetDouble());
        Assert.Equal("completed", lines[4].GetProperty("status").GetString());
        Assert.Equal(40, lines[4].GetProperty("final_metrics").GetProperty("peak_memory_elements").GetDouble());
        Assert.Equal(40, result.PeakMemoryElements);
    }

    [Fact]
    public void ForRunWritesToTheConfiguredDirectory()
    {
        var runId = Guid.NewGuid();
        Environment.SetEnvironmentVariable(JsonlFileSink.RunLogDirectoryVariable, root);
        try
        {
            using var sink = JsonlFileSink.ForRun(runId);
            sink.Write(new RunEndRecord { RunId = runId, Timestamp = DateTimeOffset.UnixEpoch, ElapsedSeconds = 1, Epochs = 1, TotalSteps = 2, Status = RunStatus.Stopped });
        }
        finally
        {
            Environment.SetEnvironmentVariable(JsonlFileSink.RunLogDirectoryVariable, null);
        }

        string line = Assert.Single(File.ReadAllLines(Path.Combine(root, $"{runId}.jsonl")));
        Assert.Contains("\"status\":\"stopped\"", line);
    }

    [Fact]
    public void ARecordThatCannotBeSerializedRaisesMetricLogException()
    {
        var point = new MetricPointRecord
        {
            RunId = Guid.NewGuid(), Timestamp = DateTimeOffset.UnixEpoch, Seq = 0, ElapsedSeconds = 0, Phase = MetricPhase.Train, Epoch = 0, GlobalStep = 1,
            Metrics = new Dictionary<string, double> { ["loss"] = double.NaN },
        };
        var start = new RunStartRecord { RunId = Guid.NewGuid(), Timestamp = DateTimeOffset.UnixEpoch, Tags = new Dictionary<string, object> { ["type"] = typeof(int) } };

        Assert.IsType<ArgumentException>(Assert.Throws<MetricLogException>(() => MetricProtocol.Serialize(point)).InnerException);
        Assert.NotNull(Assert.Throws<MetricLogException>(() => MetricProtocol.Serialize(start)).InnerException);
    }

    private sealed class FakeRun(GenerationWorkload workload, long peak) : IGenerationRun
    {
        public long PeakMemoryElements => peak;

        public void Prefill() => Thread.Sleep(1);

        public GenerationOutput Decode() => new(workload.DecodedTokens, workload.MaxNewTokens);

        public void Dispose()
        {
        }
    }
}
