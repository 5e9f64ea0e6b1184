/*
 * Groups the four base folders the autosave scan searches from.
 */
using System.Text.Json.Serialization;

namespace Drarimex.Core.Recovery;

public sealed record RecoveryPlaces(string LocalAppData, string RoamingAppData, string Temp, string PublicDocuments)
{
    /// <summary>The four folders of the user running this program.</summary>
    public static RecoveryPlaces OfThisUser() => new(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        Path.GetTempPath(),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments));
}
