namespace Drarimex.Core.Tests;

/// <summary>Gives each test a folder of its own on disk, deleted when the test ends.</summary>
public abstract class TempFolderTests : IDisposable
{
    protected string Dir { get; } = Directory.CreateTempSubdirectory("drarimex-tests-").FullName;

    public void Dispose() => Directory.Delete(Dir, recursive: true);
}
