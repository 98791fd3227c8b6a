/*
 * Gets the current AppSettings and saves a replacement set of settings.
 */
using PelbeRix.Core.Models;

namespace PelbeRix.Core.Abstractions;

public interface ISettingsStore
{
    AppSettings Current { get; }
    void Save(AppSettings settings);
}
