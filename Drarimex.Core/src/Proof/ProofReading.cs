/*
 * Holds one set of measurements. Each reading gets a new Id and the local time when it is created
 * unless these are set.
 */
namespace Drarimex.Core.Proof;

/// <summary>
/// One set of measurements, by metric id, with the context they were taken in.
/// </summary>
public sealed record ProofReading
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public DateTimeOffset TakenAt { get; init; } = DateTimeOffset.Now;

    public Dictionary<string, double> Values { get; init; } = new();

    public Dictionary<string, string> Context { get; init; } = new();

    public double? this[string metricId]
    {
        get
        {
            // A metric that was not measured returns null, not 0, so a missing value stays apart
            // from a real zero.
            if (!Values.TryGetValue(metricId, out double value))
            {
                return null;
            }

            return value;
        }
    }
}
