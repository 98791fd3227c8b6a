namespace PelbeRix.Core.Models;

public enum ChipsetFamily
{
    MediaTek,
    Qualcomm,
    Unisoc,
    Samsung
}

public enum EngineCapability
{
    Unavailable
}
