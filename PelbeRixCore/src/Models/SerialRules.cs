namespace PelbeRix.Core.Models;

public static class SerialRules
{
    /// <summary>
    /// Throws for a serial that is not safe to pass as `-s serial`, so a bad value never starts a
    /// process. USB serials, emulator-5554 and host:port serials pass; a leading '-' would read as
    /// an option and fails.
    /// </summary>
    public static void Ensure(string serial)
    {
        if (string.IsNullOrEmpty(serial) || serial.Length > 128 || serial[0] == '-' ||
            !serial.All(character => char.IsAsciiLetterOrDigit(character) || character is '.' or ':' or '-' or '_'))
            throw new ArgumentException("Invalid device serial.", nameof(serial));
    }
}
