/*
 * Synchronous driver check returning a DriverReport, without device or token.
 */
using PelbeRix.Core.Models;

namespace PelbeRix.Core.Abstractions;

public interface IDriverInspector
{
    DriverReport Inspect();
}
