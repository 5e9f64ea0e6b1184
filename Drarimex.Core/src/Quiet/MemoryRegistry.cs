/*
 * Stands in for the user registry with a dictionary. Write throws UnauthorizedAccessException for
 * any name listed in Protected, which lets callers test how Apply rolls back.
 */
namespace Drarimex.Core.Quiet;

/// <summary>
/// A user registry kept in memory. Writing a value whose name is in Protected is refused the way
/// Windows refuses a value it guards.
/// </summary>
public sealed class MemoryRegistry : IUserRegistry
{
    /// <summary>
    /// Keyed by key + "\\" + name, with case ignored, so "A\B" and "a\b" reach the same entry.
    /// </summary>
    private readonly Dictionary<string, int> _values = new(StringComparer.OrdinalIgnoreCase);

    public HashSet<string> Protected { get; } = new(StringComparer.OrdinalIgnoreCase);

    public int? Read(string key, string name)
    {
        if (!_values.TryGetValue(key + "\\" + name, out int value))
        {
            return null;
        }

        return value;
    }

    public void Write(string key, string name, int value)
    {
        // Only the value name is checked, so a protected name is refused under every key. Delete
        // is never refused.
        if (Protected.Contains(name))
        {
            throw new UnauthorizedAccessException(name);
        }

        _values[key + "\\" + name] = value;
    }

    public void Delete(string key, string name)
    {
        _values.Remove(key + "\\" + name);
    }
}
