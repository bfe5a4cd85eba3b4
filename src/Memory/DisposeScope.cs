using Axiom.Core;

namespace Axiom.Memory;

/// <summary>
/// Disposes, when it is disposed, every tensor handle created on this thread while it was the innermost open scope.
/// </summary>
public sealed class DisposeScope : IDisposable
{
    [ThreadStatic]
    private static DisposeScope? innermost;

    private readonly DisposeScope? outer;
    private readonly List<Tensor> handles = [];
    private bool disposed;

    public DisposeScope()
    {
        outer = innermost;
        innermost = this;
    }

    internal static void Register(Tensor handle) => innermost?.handles.Add(handle);

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        innermost = outer;
        foreach (Tensor handle in handles)
        {
            handle.Dispose();
        }
    }
}
