namespace Axiom.Memory;

/// <summary>This thread's random state while the scope is open; the previous one comes back on dispose.</summary>
public sealed class RandomStateScope : IDisposable
{
    [ThreadStatic]
    private static Random? current;

    private readonly Random? previous;
    private bool disposed;

    public RandomStateScope(long seed)
    {
        previous = current;
        // System.Random takes a 32-bit seed, so both halves of the 64-bit seed are folded into it.
        current = new Random((int)(seed ^ (seed >>> 32)));
    }

    /// <summary>The random source of the innermost open scope on this thread, else a shared unseeded one.</summary>
    public static Random Current => current ?? Random.Shared;

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        current = previous;
    }
}
