/*
 * Reads, writes and deletes whole-number values by key and value name; Read's result is nullable.
 */
namespace Drarimex.Core.Quiet;

/// <summary>Whole-number values in the current user's registry.</summary>
public interface IUserRegistry
{
    int? Read(string key, string name);

    void Write(string key, string name, int value);

    void Delete(string key, string name);
}
