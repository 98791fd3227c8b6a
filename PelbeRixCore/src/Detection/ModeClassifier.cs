namespace PelbeRix.Core.Detection;

/// <summary>
/// The boot modes a phone shows on USB outside normal Android.
/// </summary>
public enum UsbBootMode
{
    Brom,
    Preloader,
    Edl,
    Download,
    Fastboot
}

/// <summary>
/// A USB vendor/product id (hex) known to mean one boot mode.
/// </summary>
public sealed record KnownUsbMode(string Vid, string Pid, UsbBootMode Mode, string? Chipset, string Label);

public static class ModeClassifier
{
    /// <summary>
    /// The seed rows of usb_modes.
    /// </summary>
    public static IReadOnlyList<KnownUsbMode> KnownModes { get; } =
    [
        new("0E8D", "0003", UsbBootMode.Brom, "MediaTek", "MediaTek BROM"),
        new("0E8D", "2000", UsbBootMode.Preloader, "MediaTek", "MediaTek Preloader"),
        new("05C6", "9008", UsbBootMode.Edl, "Qualcomm", "Qualcomm EDL (9008)"),
        new("1782", "4D00", UsbBootMode.Download, "Unisoc", "Unisoc download"),
        new("04E8", "685D", UsbBootMode.Download, "Samsung", "Samsung Download"),
        new("18D1", "4EE0", UsbBootMode.Fastboot, null, "Fastboot"),
        new("18D1", "D00D", UsbBootMode.Fastboot, null, "Fastboot")
    ];
}
