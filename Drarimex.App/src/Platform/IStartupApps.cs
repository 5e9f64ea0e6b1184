/*
 * Lists startup entries, reads and writes approval bytes by key and value name, and sizes a
 * running executable.
 */
using Drarimex.Core.Startup;

namespace Drarimex.App.Platform;

public interface IStartupApps
{
    IReadOnlyList<StartupEntry> List();
    byte[]? ReadApproval(string key, string value);
    void WriteApproval(string key, string value, byte[] bytes);
    long? RunningBytes(string? exePath);
}
