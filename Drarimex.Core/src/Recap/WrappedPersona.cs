namespace Drarimex.Core.Recap;

/// <summary>A persona title with its line of text.</summary>
public sealed record WrappedPersona(string Title, string Line);
