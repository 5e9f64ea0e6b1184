namespace Drarimex.Core.Quiet;

/// <summary>
/// One Defender-class value: which hive path, which name, and the Quiet Mode
/// number.
/// </summary>
public sealed record RegValue(string Key, string Name, int Quiet);
