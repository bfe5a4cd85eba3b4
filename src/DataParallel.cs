using System.Runtime.ExceptionServices;
using System.Threading;
using Axiom.Core;
using Axiom.Memory;

namespace Axiom.Optim;

/// <summary>
/// Runs one worker per rank on its own thread over a shared in-process collective, rethrowing the
/// first rank failure once every worker has finished.
/// </summary>
public static class DataParallel
{
    /// <summary>Runs <paramref name="worker"/> on <paramref name="worldSize"/> ranks without seeding.</summary>
    public static void Run(int worldSize, Action<int, ICollective> worker) =>
        Run(worldSize, null, worker);

    /// <summary>
    /// Runs <paramref name="worker"/> on <paramref name="worldSize"/> ranks, each under a random state
    /// seeded from <paramref name="seed"/> and its rank.
    /// </summary>
    public static void Run(int worldSize, long seed, Action<int, ICollective> worker) =>
        Run(worldSize, (long?)seed, worker);

    /// <summary>Derives a well-mixed per-rank seed from a base seed.</summary>
    public static long DeriveSeed(long seed, int rank)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(rank);
        unchecked
        {
            // Adding rank + 1 keeps rank 0 from returning the base seed unchanged; unchecked lets
            // the multiplies wrap.
            long mixed = seed + ((long)0x9E3779B97F4A7C15UL * (rank + 1L));
            mixed = (mixed ^ (mixed >>> 30)) * (long)0xBF58476D1CE4E5B9UL;
            mixed = (mixed ^ (mixed >>> 27)) * (long)0x94D049BB133111EBUL;
            return mixed ^ (mixed >>> 31);
        }
    }

    private static void Run(int worldSize, long? seed, Action<int, ICollective> worker)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(worldSize);
        ArgumentNullException.ThrowIfNull(worker);

        using var collective = new SingleProcessCollective(worldSize);
        var failures = new ExceptionDispatchInfo?[worldSize];
        var threads = new Thread[worldSize];
        for (int rank = 0; rank < worldSize; rank++)
        {
            // Copying rank into a local makes each lambda capture its own value, not the shared
            // loop variable.
            int workerRank = rank;
            threads[rank] = new Thread(() =>
            {
                try
                {
                    // Each thread opens its own dispose and random scopes, so tensors and random
                    // state are per-rank.
                    using var scope = new DisposeScope();
                    using RandomStateScope? random = seed is { } value
                        ? new RandomStateScope(DeriveSeed(value, workerRank))
                        : null;
                    worker(workerRank, collective.Worker(workerRank));
                }
                catch (Exception exception)
                {
                    failures[workerRank] = ExceptionDispatchInfo.Capture(exception);
                    // Detaching lets surviving ranks blocked in a collective continue instead of
                    // waiting forever on the failed rank.
                    collective.Detach();
                }
            });
            threads[rank].Start();
        }

        foreach (Thread thread in threads)
        {
            // All threads are joined before any exception is rethrown, so no worker is still
            // running against the disposed collective.
            thread.Join();
        }

        foreach (ExceptionDispatchInfo? failure in failures)
        {
            // Failures are inspected in rank order, so the lowest failing rank's exception is
            // thrown with its original stack.
            failure?.Throw();
        }
    }
}
