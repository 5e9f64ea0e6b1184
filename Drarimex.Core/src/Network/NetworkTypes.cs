namespace Drarimex.Core.Network;

/// <summary>How quickly a drive answers.</summary>
public enum DriveSpeed { Fast, Fine, Slow, VerySlow, Offline }

/// <summary>What a ping was sent to.</summary>
public enum PingKind { Router, Internet, Region }

/// <summary>How a Wi-Fi check came out.</summary>
public enum WifiCheckState { Good, Advice, Problem }
