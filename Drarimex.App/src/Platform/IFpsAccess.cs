/*
 * Declares frame-rate measurement: whether it can run on this account, turning it on and off, and
 * starting a meter for one game's process. WindowsFpsAccess and PresentMonMeter are the real ones,
 * DemoFpsAccess the stand-in.
 */
using Drarimex.Core.Sensors;

namespace Drarimex.App.Platform;

/// <summary>Where frame-rate measurement stands for the current Windows account.</summary>
public enum FpsAccess { Off, SignOutNeeded, Ready, Missing }

/// <summary>Turns frame-rate measurement on or off, and hands out a meter when it is ready.</summary>
public interface IFpsAccess
{
    FpsAccess Status { get; }

    /// <summary>Null when it worked; otherwise what went wrong, in words for the user.</summary>
    string? TurnOn();

    /// <summary>Null when it worked; otherwise what went wrong, in words for the user.</summary>
    string? TurnOff();

    /// <summary>A meter for the process, or null when measuring can't run.</summary>
    IFpsMeter? Start(int pid);
}

/// <summary>One game's frames being measured; disposing stops the measurement.</summary>
public interface IFpsMeter : IDisposable
{
    /// <summary>The frames so far, or null until there are enough to mean anything.</summary>
    FrameStats? Stats { get; }

    /// <summary>The rate over the last frames, what the overlay shows.</summary>
    double? CurrentFps { get; }

    /// <summary>Why nothing is measured, when something went wrong.</summary>
    string? Problem { get; }
}
