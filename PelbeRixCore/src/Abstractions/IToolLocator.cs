namespace PelbeRix.Core.Abstractions;

/// <summary>
/// Full path of adb or fastboot, or null when none is found; looked up anew on every call.
/// </summary>
public interface IToolLocator
{
    string? FindAdb();
    string? FindFastboot();
}
