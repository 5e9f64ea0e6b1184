/*
 * Plain data records for the guide: a Condition describes one test on a fact the user can supply,
 * and a Fix describes one button a step can offer; neither carries logic of its own.
 */
namespace Drarimex.Core.Doctor;

using System.Text.Json;

/// <summary>
/// One condition a guide waits for. <see cref="Fact"/> names something the
/// user can supply; <see cref="Op"/> compares it with <see cref="Value"/> or
/// <see cref="OtherFact"/>, or tests whether it is known. It is a verb rather
/// than an expression, because an expression would be a script the user is
/// asked to trust.
/// </summary>
public sealed record Condition
{
    public required string Fact { get; init; }

    /// <summary>
    /// One of <c>eq</c>, <c>ne</c>, <c>lt</c>, <c>lte</c>, <c>gt</c>, <c>gte</c>,
    /// <c>in</c>, <c>contains</c> and <c>exists</c>, the operators
    /// <see cref="DoctorEngine.Holds"/> accepts.
    /// </summary>
    public required string Op { get; init; }

    /// <summary>
    /// Value is a JsonElement so that one field can hold whatever JSON value a comparison needs,
    /// and it is nullable because exists compares against nothing.
    /// </summary>
    public JsonElement? Value { get; init; }

    /// <summary>
    /// OtherFact lets a condition compare one fact with another fact instead of with a fixed value.
    /// </summary>
    public string? OtherFact { get; init; }
}

/// <summary>A button a step can offer.</summary>
public sealed record Fix
{
    public FixKind Kind { get; init; }

    /// <summary>
    /// Label is required, so every button always has text to show.
    /// </summary>
    public required string Label { get; init; }

    /// <summary>The command or file name; empty for guidance.</summary>
    public string Action { get; init; } = "";
}
