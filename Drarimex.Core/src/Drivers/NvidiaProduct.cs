/*
 * Holds plain records for a graphics product, found by its series and product numbers, and for a
 * driver release.
 */
using System.Text.Json.Serialization;

namespace Drarimex.Core.Drivers;

public sealed record NvidiaProduct(string Name, int SeriesId, int ProductId);

/// <summary>
/// <see cref="Studio"/> is whether this release is the Studio branch rather than the Game Ready one.
/// </summary>
public sealed record NvidiaRelease(string Version, string Name, string Url, string Released, string Size, bool Studio)
{
    /// <summary>
    /// Derived from Name and Version, so JsonIgnore keeps it out of serialized output.
    /// </summary>
    [JsonIgnore]
    public string Title => Name + " " + Version;
}
