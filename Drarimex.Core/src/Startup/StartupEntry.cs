/*
 * One program that starts with Windows, from a Run key or a Startup folder, with where Windows
 * keeps its on/off switch (the StartupApproved value).
 */
namespace Drarimex.Core.Startup;

/// <param name="Name">The Run value's name, or the shortcut's name without ".lnk".</param>
/// <param name="Description">The program's own description, or null when it has none.</param>
/// <param name="ExePath">The program started, or null when the command could not be read.</param>
/// <param name="Command">The command line as written.</param>
/// <param name="ApprovalKey">The StartupApproved key, hive included, that holds the switch.</param>
/// <param name="ApprovalValue">The value's name under that key.</param>
public sealed record StartupEntry(string Name, string? Description, string? ExePath, string? Command,
    StartupScope Scope, bool Enabled, string ApprovalKey, string ApprovalValue);
