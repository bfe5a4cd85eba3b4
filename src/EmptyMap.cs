/*
 * Provides one shared empty read-only dictionary for object values and one for double values, so
 * callers can reuse them instead of building new empty maps.
 */
using System.Collections.ObjectModel;

namespace Axiom.Optim;

/// <summary>
/// Shared empty read-only maps.
/// </summary>
internal static class EmptyMap
{
    public static IReadOnlyDictionary<string, object> OfObject { get; } =
        ReadOnlyDictionary<string, object>.Empty;

    public static IReadOnlyDictionary<string, double> OfDouble { get; } =
        ReadOnlyDictionary<string, double>.Empty;
}
