namespace Drarimex.Core.Tests;

/// <summary>Gives each test a folder of its own on disk, deleted when the test ends.</summary>
public abstract class TempFolderTests : IDisposable
{
    protected string Dir { get; } = Directory.CreateTempSubdirectory("drarimex-tests-").FullName;

    public void Dispose() => Directory.Delete(Dir, recursive: true);

    /// <summary>Writes a file under the test folder, with its folders and write time, and returns its full path.</summary>
    protected string Write(string relative, byte[] content, DateTime? written = null)
    {
        var path = Path.Combine(Dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, content);
        if (written is { } when) File.SetLastWriteTime(path, when);
        return path;
    }

    protected string Write(string relative, string text, DateTime? written = null) =>
        Write(relative, System.Text.Encoding.UTF8.GetBytes(text), written);
}
