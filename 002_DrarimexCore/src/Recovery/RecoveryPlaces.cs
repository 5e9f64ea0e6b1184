/*
 * Groups the four base folders the autosave scan searches from.
 */
using System.Text.Json.Serialization;

namespace Drarimex.Core.Recovery;

public sealed record RecoveryPlaces(string LocalAppData, string RoamingAppData, string Temp, string PublicDocuments);
