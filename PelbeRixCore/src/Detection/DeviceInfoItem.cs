namespace PelbeRix.Core.Detection;

/// <summary>The tone of a device-info value: read, not readable, or read and worth a look.</summary>
public enum DeviceInfoState { Read, Missing, Warn, Bad }

/// <summary>One row of a device-details group: a title and its value, which the user can copy.</summary>
public sealed class DeviceInfoItem(string title, string? value, DeviceInfoState state = DeviceInfoState.Read)
{
    public string Title { get; } = title;
    /// <summary>The value as read ("" when it could not be read); this is what is copied.</summary>
    public string Value { get; } = value?.Trim() ?? "";
    public DeviceInfoState State { get; } = string.IsNullOrWhiteSpace(value) ? DeviceInfoState.Missing : state;
    public bool IsRead => State != DeviceInfoState.Missing;
    /// <summary>What is shown: the value, or "Okunamadı" when it was not read.</summary>
    public string Display => IsRead ? Value : "Okunamadı";
    /// <summary>Long values (serials, IMEIs, fingerprints) get a copy button.</summary>
    public bool Long => Value.Length >= 12;
}
