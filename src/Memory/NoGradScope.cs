namespace Axiom.Memory;

/// <summary>While one is open on this thread, no tensor operation is recorded for backward.</summary>
public sealed class NoGradScope : IDisposable
{
    [ThreadStatic]
    private static int open;

    private bool disposed;

    public NoGradScope() => open++;

    internal static bool IsActive => open > 0;

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        open--;
    }
}
