using System.Text.Json;
using System.Text.Json.Serialization;

namespace Axiom.Optim;

/// <summary>
/// The run-log line format: one record as one line of JSON, with snake_case names and enum values and a
/// <c>type</c> field naming the kind of record.
/// </summary>
public static class MetricProtocol
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
    };

    /// <exception cref="MetricLogException">The record holds a value JSON cannot carry, such as NaN.</exception>
    public static string Serialize(MetricRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        try
        {
            return JsonSerializer.Serialize(record, Options);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or JsonException)
        {
            throw new MetricLogException($"The {record.GetType().Name} of run {record.RunId} cannot be serialized.", exception);
        }
    }
}
