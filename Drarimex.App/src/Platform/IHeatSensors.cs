/*
 * Declares the heat sensors: how often they are worth reading, whether a graphics card can be read,
 * and one reading of the processor and graphics card.
 */
using Drarimex.Core.Sensors;

namespace Drarimex.App.Platform;

/// <summary>Reads processor and graphics-card heat, load and clocks. DemoHeatSensors and WindowsHeatSensors implement it.</summary>
public interface IHeatSensors
{
    /// <summary>How often a new reading is worth taking.</summary>
    TimeSpan Interval { get; }

    /// <summary>Whether there is a graphics card the sensors can read.</summary>
    bool HasGpu { get; }

    HeatReading Read();
}
