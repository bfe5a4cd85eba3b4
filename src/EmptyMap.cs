namespace Axiom.Optim;

/// <summary>
/// Shared empty read-only maps.
/// </summary>
internal static class EmptyMap
{
    /// <summary>
    /// One shared instance per type, so callers must not try to cast these back to a mutable map.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, object> OfObject { get; } =
        System.Collections.ObjectModel.ReadOnlyDictionary<string, object>.Empty;

    public static System.Collections.Generic.IReadOnlyDictionary<string, double> OfDouble { get; } =
        System.Collections.ObjectModel.ReadOnlyDictionary<string, double>.Empty;
}
