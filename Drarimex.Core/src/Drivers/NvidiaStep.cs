namespace Drarimex.Core.Drivers;

/// <summary>What an NVIDIA driver needs next.</summary>
public enum NvidiaStep { Current, Update, ChangeKind }
