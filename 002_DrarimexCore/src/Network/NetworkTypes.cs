namespace Drarimex.Core.Network;

/// <summary>How quickly a drive answers.</summary>
public enum DriveSpeed { Fast, Fine, Slow, VerySlow, Offline }

/// <summary>What a ping was sent to.</summary>
public enum PingKind { Router, Internet, Region }

/// <summary>Which Wi-Fi band the connection uses.</summary>
public enum WifiBand { Unknown, Ghz24, Ghz5, Ghz6 }

/// <summary>How a Wi-Fi check came out.</summary>
public enum WifiCheckState { Good, Advice, Problem }
