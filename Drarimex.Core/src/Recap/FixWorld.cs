namespace Drarimex.Core.Recap;

/// <summary>Which world a fix belonged to.</summary>
public enum FixWorld { Both, Gaming, Creative }
