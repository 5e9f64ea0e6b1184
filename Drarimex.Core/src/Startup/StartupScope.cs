namespace Drarimex.Core.Startup;

/// <summary>Who, on this machine, it belongs to.</summary>
public enum StartupScope { CurrentUser, AllUsers }
