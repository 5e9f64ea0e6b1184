namespace Drarimex.App.Platform;

/// <summary>What a leftover cleanup did: how many items it removed, how many bytes that freed, and how many it skipped.</summary>
public sealed record LeftoverResult(int Removed, long Bytes, int Skipped);
