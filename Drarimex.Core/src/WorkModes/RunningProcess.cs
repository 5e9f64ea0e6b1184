/*
 * One running program as the process watcher saw it: its id, its file name and, where Windows
 * lets it be read, the full path of its image. Stored as JSON inside a work-mode session.
 */
namespace Drarimex.Core.WorkModes;

/// <summary>A process that was running when the watcher looked.</summary>
/// <param name="Pid">The process id.</param>
/// <param name="ExeName">The image's file name with its extension, e.g. "Rhino.exe".</param>
/// <param name="Path">The full image path, or null when it could not be read.</param>
public sealed record RunningProcess(int Pid, string ExeName, string? Path);
