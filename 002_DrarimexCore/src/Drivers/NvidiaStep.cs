namespace Drarimex.Core.Drivers;

/// <summary>What an NVIDIA driver needs next.</summary>
public enum NvidiaStep { UpToDate, Update, Switch }
