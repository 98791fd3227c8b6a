using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Windows;
using BrivoVia.App.Scanner;
using Microsoft.Extensions.DependencyInjection;
using PelbeRix.Core.Abstractions;
using PelbeRix.Infrastructure.DependencyInjection;

namespace BrivoVia;

/// <summary>Giriş noktası: açılış ekranı, ilk kurulum, lisans denetimi, ana pencere.</summary>
public static class Program
{
    // Uygulamanın adb süreçleri vekile bağlanır; vekil onları adb sunucusunun olağan portuna iletir.
    const int ProxyPort = 5038;
    const int AdbServerPort = 5037;

    [STAThread]
    public static void Main()
    {
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var splash = new SplashWindow();
        splash.Show();
        // Kuyruk bir kez işlenir ki açılış ekranı, ileride bekleyen işlerden önce çizilsin.
        splash.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);
        using var services = new ServiceCollection().AddPelbeRix().BuildServiceProvider();
        if (SetupWindow.ShouldRun())
        {
            splash.Hide();
            if (new SetupWindow().ShowDialog() != true) return;
            splash.Show();
        }
        SetupKit.BindAdb(services.GetRequiredService<ISettingsStore>());
        // Lisans penceresi açılabilir; açılış ekranı onun önünde kalmasın.
        splash.Topmost = false;
        if (!LicenseSetup.EnsureLicensed()) return;

        StartAdbProxy(services.GetRequiredService<IToolLocator>().FindAdb());
        var model = new VirusViewModel(services);
        var window = new MainWindow { DataContext = model };
        app.Exit += (_, _) =>
        {
            LicenseSetup.Shutdown();
            // Vekil durdurulmaz: StopPhoneOverlay'in telefona son adb çağrıları da onun portundan geçer.
            model.StopPhoneOverlay();
        };
        splash.Close();
        // Yoksa ilk açılan pencere (açılış ekranı) ana pencere sayılır.
        app.MainWindow = window;
        app.ShutdownMode = ShutdownMode.OnMainWindowClose;
        app.Run(window);
    }

    /// <summary>
    /// adb trafiği günlüğü: vekil gerçek adb sunucusunun önünde dinler, günlüğü uygulamanın diğer
    /// dosyalarının yanına yazar. Port dinlenemezse uygulama vekilsiz sürer.
    /// </summary>
    static void StartAdbProxy(string? adbPath)
    {
        var proxy = new AdbProxy(ProxyPort, AdbServerPort, Path.Combine(SetupKit.ToolsRoot, "adb-proxy.log")) { AdbPath = adbPath };
        try { proxy.Start(); }
        catch (SocketException) { return; }
        // adb istemcisi sunucu portunu bu değişkenden okur; uygulamanın başlattığı her adb süreci onu devralır.
        Environment.SetEnvironmentVariable("ANDROID_ADB_SERVER_PORT", ProxyPort.ToString(CultureInfo.InvariantCulture));
    }
}
