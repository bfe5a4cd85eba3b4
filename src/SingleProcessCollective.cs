using Axiom.Core;

namespace Axiom.Optim;

/// <summary>One rank's view of a group of workers that average tensors together.</summary>
public interface ICollective
{
    int Rank { get; }

    int WorldSize { get; }

    IReadOnlyList<Tensor> AllReduceMean(IReadOnlyList<Tensor> values);
}

/// <summary>
/// A collective for workers running on threads of one process: each rank stages its tensors, waits for the others,
/// and receives its own copy of the element-wise mean.
/// </summary>
public sealed class SingleProcessCollective : IDisposable
{
    private readonly int worldSize;
    private readonly Barrier barrier;
    /// <summary>
    /// Slot per rank holding the tensors that rank contributed to the current round; cleared once
    /// the round finishes.
    /// </summary>
    private readonly IReadOnlyList<Tensor>?[] staging;
    private bool disposed;
    private readonly object gate = new();

    public SingleProcessCollective(int worldSize)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(worldSize);

        this.worldSize = worldSize;
        // Every one of the worldSize ranks must call AllReduceMean for a round to finish; a rank
        // that never arrives blocks all the others.
        barrier = new Barrier(worldSize);
        staging = new IReadOnlyList<Tensor>?[worldSize];
    }

    public int WorldSize => worldSize;

    public ICollective Worker(int rank)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(rank);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(rank, worldSize);
        return new Handle(this, rank);
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        barrier.Dispose();
    }

    /// <summary>
    /// Takes a rank out of the barrier so the remaining ranks are not left waiting for it; does
    /// nothing once disposed or when no participants are left.
    /// </summary>
    internal void Detach()
    {
        lock (gate)
        {
            if (!disposed && barrier.ParticipantCount > 0)
            {
                barrier.RemoveParticipant();
            }
        }
    }

    private IReadOnlyList<Tensor> AllReduceMean(int rank, IReadOnlyList<Tensor> values)
    {
        ArgumentNullException.ThrowIfNull(values);

        // Each rank writes only its own slot, so no lock is needed before the first barrier.
        staging[rank] = values;
        // The first barrier ensures every slot is filled before any rank reads them.
        barrier.SignalAndWait();

        IReadOnlyList<Tensor> reduced;
        lock (gate)
        {
            // Every rank computes its own full reduction, so each receives tensors it owns and
            // must dispose; the lock serializes those reductions.
            reduced = Reduce(values.Count);
        }

        // The second barrier keeps any rank from clearing its slot while another is still reading
        // it.
        barrier.SignalAndWait();
        staging[rank] = null;
        return reduced;
    }

    private Tensor[] Reduce(int count)
    {
        var reduced = new Tensor[count];
        // A detached rank's slot stays empty, so the mean is taken over the ranks that contributed.
        var contributed = staging.OfType<IReadOnlyList<Tensor>>().ToArray();
        for (var i = 0; i < count; i++)
        {
            // Summation always runs in rank order from a clone, so all ranks get bitwise-equal
            // results and the staged inputs are left unchanged.
            var sum = contributed[0][i].Clone();
            for (var worker = 1; worker < contributed.Length; worker++)
            {
                // Each intermediate sum is disposed once the next one is built, so only the final
                // mean survives.
                using (var previous = sum)
                {
                    sum = previous.Add(contributed[worker][i]);
                }
            }

            // A single contributor returns a plain copy, skipping the multiply by 1.
            if (contributed.Length > 1)
            {
                sum.MultiplyInPlace(1.0 / contributed.Length);
            }

            reduced[i] = sum;
        }

        return reduced;
    }

    private sealed class Handle : ICollective
    {
        private readonly SingleProcessCollective owner;
        private readonly int rank;

        public Handle(SingleProcessCollective owner, int rank)
        {
            this.owner = owner;
            this.rank = rank;
        }

        public int Rank => rank;

        public int WorldSize => owner.worldSize;

        public IReadOnlyList<Tensor> AllReduceMean(IReadOnlyList<Tensor> values) =>
            owner.AllReduceMean(rank, values);
    }
}
