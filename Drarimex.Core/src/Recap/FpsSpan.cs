namespace Drarimex.Core.Recap;

/// <summary>
/// One game's framerate: the first, the last and the best.
/// </summary>
public sealed record FpsSpan(double First, double Last, double Best);
