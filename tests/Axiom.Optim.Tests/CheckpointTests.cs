namespace Axiom.Optim.Tests;

public sealed class CheckpointTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), $"axiom-checkpoints-{Guid.NewGuid()}");

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public void SaveKeepsTheLastAndTheBestAndANewManagerResumesThem()
    {
        var options = new CheckpointOptions { Monitor = "loss", KeepLast = 2 };
        var manager = new CheckpointManager(root, options);
        double[] losses = [0.5, 0.2, 0.4, 0.3];
        for (int step = 1; step <= losses.Length; step++)
        {
            var state = new TrainingState { Epoch = step - 1, GlobalStep = step, Metrics = new Dictionary<string, double> { ["loss"] = losses[step - 1] } };
            manager.Save(state, directory => File.WriteAllText(Path.Combine(directory, "weights"), $"{step}"));
        }

        var reopened = new CheckpointManager(root, options);
        string? read = null;
        CheckpointInfo? resumed = reopened.Resume(directory => read = File.ReadAllText(Path.Combine(directory, "weights")));

        Assert.Equal(4, resumed!.Step);
        Assert.Equal("4", read);
        Assert.Equal(2, reopened.Best!.Step);
        Assert.Equal(0.2, reopened.Best.Metric);
        Assert.Equal(["s000000002", "s000000003", "s000000004"], Directory.GetDirectories(root).Select(path => path[^10..]).Order());
    }

    [Fact]
    public void ResumeWithoutCheckpointsStartsFresh()
    {
        var manager = new CheckpointManager(root);
        Assert.Null(manager.Resume(_ => throw new InvalidOperationException("nothing to read")));
        Assert.Null(manager.Best);
    }

    [Fact]
    public void ResavingAStepReplacesItsEntry()
    {
        var manager = new CheckpointManager(root, new CheckpointOptions { KeepLast = 0 });
        var state = new TrainingState { Epoch = 0, GlobalStep = 5 };
        manager.Save(state, _ => { });
        manager.Save(state, _ => { });
        manager.Save(new TrainingState { Epoch = 1, GlobalStep = 9 }, _ => { });

        Assert.Equal(2, Directory.GetDirectories(root).Length);
        Assert.Equal(9, new CheckpointManager(root).Latest!.Step);
    }
}
