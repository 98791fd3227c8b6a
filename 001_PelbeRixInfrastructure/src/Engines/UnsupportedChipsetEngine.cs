/*
 * Placeholder engines that each report EngineCapability.Unavailable with a fixed reason key. The
 * chipset variant takes its name and family from its primary constructor, so one class serves
 * several families, while the partition, backup and flash placeholders share the key
 * engine.writeLater.
 */
using PelbeRix.Core.Abstractions;
using PelbeRix.Core.Models;

namespace PelbeRix.Infrastructure.Engines;

public sealed class UnavailableChipsetEngine(string name, ChipsetFamily family) : IChipsetEngine
{
    public string Name { get; } = name;
    public ChipsetFamily Family { get; } = family;
    public EngineCapability Capability => EngineCapability.Unavailable;
    public string ReasonKey => "engine.later";
}

public sealed class UnavailablePartitionManager : IPartitionManager
{
    public EngineCapability Capability => EngineCapability.Unavailable;
    public string ReasonKey => "engine.writeLater";
}

public sealed class UnavailableBackupEngine : IBackupEngine
{
    public EngineCapability Capability => EngineCapability.Unavailable;
    public string ReasonKey => "engine.writeLater";
}

public sealed class UnavailableFlashEngine : IFlashEngine
{
    public EngineCapability Capability => EngineCapability.Unavailable;
    public string ReasonKey => "engine.writeLater";
}
