namespace Drarimex.Core.Quiet;

/// <summary>
/// One value in the current user's registry: the key path, the value name, and
/// the number that makes Windows quiet.
/// </summary>
public sealed record RegValue(string Key, string Name, int Quiet);
