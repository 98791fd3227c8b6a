namespace PelbeRix.Core.Models;

/// <summary>
/// Role is AP, BL, CP, CSC, HOME_CSC, payload, metadata, partition, payload-partition or scatter;
/// Size is set only for entries that are real files.
/// </summary>
public sealed record FirmwareEntry
{
    public required string Name { get; init; }
    public required string Role { get; init; }
    public long? Size { get; init; }
}

/// <summary>
/// Format is unknown, zip, tar, directory, scatter, payload or build.prop.
/// </summary>
public sealed record FirmwareReport
{
    public required string Path { get; init; }
    public required string Format { get; init; }
    public string? Brand { get; init; }
    public string? Model { get; init; }
    public string? Codename { get; init; }
    public string? Android { get; init; }
    public string? Build { get; init; }
    public string? SecurityPatch { get; init; }
    public string? Chipset { get; init; }
    public string? Region { get; init; }
    public IReadOnlyList<FirmwareEntry> Entries { get; init; } = [];
    public IReadOnlyList<string> Notes { get; init; } = [];
}
