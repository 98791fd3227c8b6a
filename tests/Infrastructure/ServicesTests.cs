/*
 * Checks infrastructure services against the Phone fixture held in _phone, whose Dir, Tools and
 * Settings the tests use. It covers database seeding with a models.csv override, the driver
 * inspector's tool lookup and faulted-device list, resolution of every registered service, and the
 * process runner's stream, timeout and cancellation handling. Each test builds its own objects;
 * only _phone is shared within a test and disposed afterwards.
 */
using Microsoft.Extensions.DependencyInjection;
using PelbeRix.Core.Abstractions;
using PelbeRix.Core.Detection;
using PelbeRix.Core.Models;
using PelbeRix.Infrastructure.Data;
using PelbeRix.Infrastructure.DependencyInjection;
using PelbeRix.Infrastructure.Drivers;
using PelbeRix.Infrastructure.Process;

namespace Security.Tests.Infrastructure;

public sealed class ServicesTests : IDisposable
{
    private readonly Phone _phone = new();

    public void Dispose() => _phone.Dispose();

    /// <summary>
    /// Opens a fresh connection for each query and converts the single result to long, so it
    /// compares directly with the expected counts.
    /// </summary>
    private static long Scalar(PelbeRixDatabase db, string sql)
    {
        using var connection = db.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return Convert.ToInt64(command.ExecuteScalar());
    }

    [Fact]
    public void DatabaseSeedsOnceAndAppliesModelsCsv()
    {
        var path = Path.Combine(_phone.Dir, "db", "pelberix.db");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The file holds a header, two well-formed rows and one two-field row; the second model
        // row leaves its codename field empty.
        File.WriteAllLines(Path.Combine(_phone.Dir, "db", "models.csv"),
            ["brand,model,codename,soc,protocol,format", "Xiaomi,Redmi 9,lancelot,Helio G80,brom,scatter", "Tecno,Spark 10,,MediaTek,brom,scatter", "bad,row"]);

        var db = new PelbeRixDatabase(path);
        // A second database on the same path must not seed again, which keeps every count below at
        // a single set.
        _ = new PelbeRixDatabase(path);

        Assert.Equal(ModeClassifier.KnownModes.Count, Scalar(db, "SELECT COUNT(*) FROM usb_modes"));
        // The count allows only one new row from the CSV, yet both named CSV models appear exactly
        // once below, and the first keeps the CSV's soc value.
        Assert.Equal(PublicModels.All.Count + 1, Scalar(db, "SELECT COUNT(*) FROM devices"));
        Assert.Equal(0, Scalar(db, "SELECT COUNT(*) FROM devices WHERE model LIKE 'Generic%'"));
        Assert.Equal(1, Scalar(db, "SELECT COUNT(*) FROM devices WHERE model = 'Redmi 9' AND soc = 'Helio G80'"));
        // An empty codename field is stored as NULL, not as an empty string.
        Assert.Equal(1, Scalar(db, "SELECT COUNT(*) FROM devices WHERE model = 'Spark 10' AND codename IS NULL"));
        Assert.Equal(1, Scalar(db, "SELECT COUNT(*) FROM usb_modes WHERE vid = '05C6' AND pid = '9008' AND boot_mode = 'Edl'"));
    }

    /// <summary>
    /// Returns the same fixed list on every snapshot.
    /// </summary>
    private sealed class Usb(params UsbDeviceInfo[] devices) : IUsbDeviceMonitor
    {
        public IReadOnlyList<UsbDeviceInfo> Snapshot() => devices;
    }

    [Fact]
    public void DriverInspectorReportsToolsAndFaultedDevices()
    {
        // The three devices have problem codes null, 28 and 0; only the one with code 28 is
        // expected as an issue.
        var report = new DriverInspector(_phone.Tools, new Usb(
            new("Phone", null, "18D1", "4EE7"), new("MTK Preloader", 28, "0E8D", "2000"), new("Hub", 0, null, null))).Inspect();

        Assert.True(report.AdbFound && report.FastbootFound);
        // Both tools are expected to resolve inside the fixture folder through _phone.Tools.
        Assert.Equal((Path.Combine(_phone.Dir, "adb"), Path.Combine(_phone.Dir, "fastboot")), (report.AdbPath, report.FastbootPath));
        Assert.Equal([new DriverIssue("MTK Preloader", 28, "0E8D", "2000")], report.Issues);
    }

    [Fact]
    public void EveryRegisteredServiceResolves()
    {
        var services = new ServiceCollection().AddPelbeRix();
        // The service types are captured before the database and settings store are added, so the
        // loop checks the library's own registrations, and those two are supplied because
        // dependents need them to resolve.
        var types = services.Select(service => service.ServiceType).Distinct().ToList();
        services.AddSingleton(new PelbeRixDatabase(Path.Combine(_phone.Dir, "pelberix.db")));
        services.AddSingleton<ISettingsStore>(_phone.Settings);
        using var provider = services.BuildServiceProvider();

        foreach (var type in types) Assert.NotNull(provider.GetService(type));
        // Exactly four registered chipset engines report Unavailable.
        Assert.Equal(4, provider.GetServices<IChipsetEngine>().Count(engine => engine.Capability == EngineCapability.Unavailable));
        // The locator reads the settings on every call.
        var settings = _phone.Settings.Current.Clone();
        // Current is cloned before the change, so the live settings change only through Save.
        settings.AdbPath = settings.FastbootPath;
        _phone.Settings.Save(settings);
        Assert.Equal(settings.FastbootPath, provider.GetRequiredService<IToolLocator>().FindAdb());
    }

    [Fact]
    public async Task ProcessRunnerDrainsBothStreamsAndStopsOnTimeoutOrCancel()
    {
        // The script writes 300,000 characters to stderr before any stdout, so reading only one
        // stream could leave the child blocked on a full pipe until the 20-second limit. print
        // adds a newline, which gives 300,001.
        var both = await ProcessRunner.RunAsync("python3",
            ["-c", "import sys; sys.stderr.write('e' * 300000); print('o' * 300000); sys.exit(3)"], CancellationToken.None, 20000);
        Assert.Equal((3, 300001, 300000), (both.ExitCode, both.Stdout.Length, both.Stderr.Length));
        string[] sleep = ["-c", "import time; time.sleep(30)"];
        // A 300 ms limit against a 30-second sleep must surface as a TimeoutException.
        await Assert.ThrowsAsync<TimeoutException>(() => ProcessRunner.RunAsync("python3", sleep, CancellationToken.None, 300));
        using var cancel = new CancellationTokenSource(300);
        // A caller cancellation after 300 ms surfaces as OperationCanceledException or a subclass,
        // not as a timeout.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ProcessRunner.RunAsync("python3", sleep, cancel.Token, 20000));
    }
}
