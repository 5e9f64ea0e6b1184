namespace Drarimex.Core.WorkModes;

/// <summary>Which way of working a mode leans towards.</summary>
public enum WorkModeKind { Gaming, Creative }
