namespace Drarimex.Core.Startup;

/// <summary>How confident this verdict is. The two that tell you "do nothing" are graded.</summary>
public enum StartupAdvice
{
    /// <summary>We don't know it — leave it exactly as it is.</summary>
    Unknown,

    /// <summary>Probably not needed at startup.</summary>
    CanWait,

    /// <summary>Keep it — something of yours depends on it starting with Windows.</summary>
    Keep,

    /// <summary>Windows needs it. Switching it off would break something.</summary>
    Essential,
}
