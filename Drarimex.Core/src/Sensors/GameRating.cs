/*
 * Labels for reading how a game runs and how hot parts get: an overall rating, the reasons a
 * graphics card is held back, heat levels and how a reading is shown.
 */
namespace Drarimex.Core.Sensors;

/// <summary>How a game is running on this computer.</summary>
public enum GameRating { Unknown, Headroom, Balanced, GpuMaxed, CpuLimited, Struggling, TooHot }

/// <summary>What is holding the graphics card back. More than one can apply.</summary>
[Flags]
public enum GpuLimit
{
    /// <summary>
    /// Values are powers of two so limits combine with bitwise OR; since None is zero,
    /// HasFlag(None) is always true, so test None by equality.
    /// </summary>
    None       = 0,
    Idle       = 1,
    PowerCap   = 2,
    Thermal    = 4,
    PowerBrake = 8,
    Other      = 16,
}

/// <summary>How hot a part is running.</summary>
public enum HeatLevel { Fine, Hot, Throttling, Danger }

/// <summary>How a heat reading is presented.</summary>
public enum HeatTone { Ok, Note, Warning }
