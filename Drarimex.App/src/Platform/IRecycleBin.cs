/*
 * Declares the Recycle Bin size query and emptying, both synchronous.
 */
namespace Drarimex.App.Platform;

/// <summary>The Windows Recycle Bin: how much is in it, and emptying it.</summary>
public interface IRecycleBin
{
    long? Bytes();
    bool Empty();
}
