/*
 * Turns a catalog tweak on and off through an IUserRegistry and keeps what is needed to reverse
 * it. Apply reads every value first, writes the quiet values in order, and packs the earlier reads
 * as JSON into a RestorePoint. Undo unpacks that JSON and passes it to Restore, which writes each
 * old number back or deletes a value that had none. Reset skips the saved state and deletes every
 * value.
 */
using System.Text.Json;
using Drarimex.Core.Restore;

namespace Drarimex.Core.Quiet;

/// <summary>
/// Quiet Windows: turns off the ads, the suggestions and the nags, and remembers what they were.
///
/// Every tweak here sets every value it knows about, and a tweak only counts as quiet when all of
/// them hold. What was there before is kept in the restore point, so undoing puts back the user's
/// own setting, or removes a value that was never set.
/// </summary>
public sealed class QuietWindows
{
    public const string ActionName = "quiet-windows";

    private readonly IUserRegistry _registry;

    public QuietWindows(IUserRegistry registry)
    {
        _registry = registry;
    }

    /// <summary>Is the tweak holding right now, in every place it has to be.</summary>
    public bool IsQuiet(QuietTweak tweak)
    {
        // A missing value reads as null and never equals Quiet, so one unset value makes the tweak
        // count as not quiet. A tweak with no values counts as quiet.
        return tweak.Values.All(v => _registry.Read(v.Key, v.Name) == v.Quiet);
    }

    /// <summary>Turns the tweak off. Writes every value it knows about and saves what was there
    /// to undo it.</summary>
    public RestorePoint Apply(QuietTweak tweak)
    {
        // All reads happen before any write, so what is saved is the user's own state and not a
        // half-applied tweak.
        var previous = tweak.Values
            .Select(v => new Saved(v.Key, v.Name, _registry.Read(v.Key, v.Name)))
            .ToList();

        // What has been written so far, so that if the one after it refuses the ones already
        // written can be put back instead of left quiet.
        var written = new List<Saved>();
        try
        {
            foreach (var value in tweak.Values)
            {
                _registry.Write(value.Key, value.Name, value.Quiet);
                // A value is added only after its write succeeds, so a refused value is never put
                // back.
                written.Add(previous.First(p => p.Key == value.Key && p.Name == value.Name));
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Puts back only the values already written, then rethrows so the caller sees the
            // refusal. No restore point is returned.
            Restore(written);
            throw;
        }

        return new RestorePoint
        {
            Action = ActionName,
            Title = "Quiet Windows: " + tweak.Title,
            Change = "Turned off",
            Previous = new Dictionary<string, string>
            {
                ["id"] = tweak.Id,
                ["values"] = JsonSerializer.Serialize(previous),
            },
        };
    }

    /// <summary>Puts back what was there before, value by value.</summary>
    public void Undo(RestorePoint point)
    {
        // JSON null becomes an empty list, so Undo then changes nothing.
        var values = JsonSerializer.Deserialize<List<Saved>>(point.Previous["values"]) ?? new();
        Restore(values);
    }

    /// <summary>Gives a tweak back to Windows entirely by removing every value it sets.</summary>
    public void Reset(QuietTweak tweak)
    {
        foreach (var value in tweak.Values)
        {
            _registry.Delete(value.Key, value.Name);
        }
    }

    private void Restore(IEnumerable<Saved> values)
    {
        foreach (var saved in values)
        {
            // A null Value means the value was absent before Apply, so it is deleted rather than
            // written.
            if (saved.Value is { } v)
            {
                _registry.Write(saved.Key, saved.Name, v);
            }
            else
            {
                _registry.Delete(saved.Key, saved.Name);
            }
        }
    }

    /// <summary>
    /// This is the JSON shape kept in restore points, so renaming its members would stop existing
    /// restore points from reading back.
    /// </summary>
    public sealed record Saved(string Key, string Name, int? Value);
}
