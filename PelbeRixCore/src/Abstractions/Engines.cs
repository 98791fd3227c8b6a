/*
 * Four engine contracts each report a Capability and a localization ReasonKey; a chipset engine
 * adds its name and chipset family.
 */
using PelbeRix.Core.Models;

namespace PelbeRix.Core.Abstractions;

/// <summary>
/// ReasonKey is a localization key, not display text.
/// </summary>
public interface IChipsetEngine
{
    string Name { get; }
    ChipsetFamily Family { get; }
    EngineCapability Capability { get; }
    string ReasonKey { get; }
}

public interface IPartitionManager
{
    EngineCapability Capability { get; }
    string ReasonKey { get; }
}

public interface IBackupEngine
{
    EngineCapability Capability { get; }
    string ReasonKey { get; }
}

public interface IFlashEngine
{
    EngineCapability Capability { get; }
    string ReasonKey { get; }
}
