namespace Axiom.Optim;

/// <summary>
/// Raised when a metric record cannot be serialized or written.
/// </summary>
public sealed class MetricLogException : Exception
{
    /// <summary>
    /// Thrown when a record cannot be serialized or written; the inner exception overload keeps the
    /// underlying cause.
    /// </summary>
    public MetricLogException(string message) : base(message) { }

    public MetricLogException(string message, Exception innerException) : base(message, innerException) { }
}
