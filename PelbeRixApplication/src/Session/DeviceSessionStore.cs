namespace PelbeRix.Application.Session;

/// <summary>
/// Holds the current device session.
/// </summary>
public sealed class DeviceSessionStore;
