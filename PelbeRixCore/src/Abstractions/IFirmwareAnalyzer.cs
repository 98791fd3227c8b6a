/*
 * Synchronous analysis of the firmware at a path into a FirmwareReport.
 */
using PelbeRix.Core.Models;

namespace PelbeRix.Core.Abstractions;

public interface IFirmwareAnalyzer
{
    FirmwareReport Analyze(string path);
}
