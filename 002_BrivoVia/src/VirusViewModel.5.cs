using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using PelbeRix.Core.Detection;

namespace BrivoVia;

public partial class VirusViewModel : ObservableObject
{
    internal static readonly TimeSpan HelperCloseDelay = TimeSpan.FromSeconds(6);

    static long ReadInt64(string name, JsonElement root)
    {
        // Yields 0 when the property is absent or not a whole number fitting in Int64, so a
        // missing field and a real zero look the same.
        return root.TryGetProperty(name, out var value) && value.TryGetInt64(out var number) ? number : 0;
    }

    internal static void Fill(ObservableCollection<DeviceInfoItem> target, IReadOnlyList<DeviceInfoItem> items)
    {
        // Clears then re-adds one by one, raising a change event per item.
        target.Clear();
        foreach (var item in items) target.Add(item);
    }
}
