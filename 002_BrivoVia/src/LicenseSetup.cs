/*
 * Decides at startup whether the program may run. It resolves a license server address and builds
 * a license client. With a usable address it refreshes online; otherwise it only evaluates local
 * state. A denied verdict shows either a configuration message or an activation dialog. On success
 * the client is installed into LicenseGate, and with a server an hourly background refresh starts,
 * which Shutdown cancels through the shared Stop source.
 */
using System.Net.Http;

using Microsoft.Extensions.Configuration;

using BrivoVia.Licensing.Client;

namespace BrivoVia;

/// <summary>Licensing 连接：先校验后加载主程序；并行拉起后台续期。</summary>
internal static class LicenseSetup
{
    /// <summary>服务端公钥（Base64）。</summary>
    internal const string ServerPublicKey = "QW8ZjOlTgSHcEgRdLe8owkn0//ZcfNjbR3DeHyie3KY=";

    // 注：此 fallback 主机**不会**解析/存在（保留 .invalid TLD 保证非配置时快速失败）；
    //    真实部署必须通过 LicenseSetup.ResolveServerUrl 提供可解析的服务端地址。
    private const string UnconfiguredPlaceholder = "http://brivovia-license-server-not-configured.invalid/";

    /// <summary>未拿到合法凭证时弹激活框；通过则安装许可门并启动后台续期，返回 true。</summary>
    public static bool EnsureLicensed()
    {
        var server = ResolveServerUrl();
        // TryCreate 要求 Absolute（格式校验）
        var hasServer = server != null && Uri.TryCreate(Normalize(server),
            UriKind.Absolute, out _);
        // A value that is not an absolute URI, such as "host.example" with no scheme, falls back
        // to the placeholder, just like an unset one.
        var client = CreateClient(hasServer ? server! : UnconfiguredPlaceholder);
        // The refresh runs on the thread pool and is blocked on, so this synchronous startup path
        // waits for the server's answer.
        var verdict = hasServer
            ? Task.Run(() => client.RefreshAsync()).GetAwaiter().GetResult()
            : client.Evaluate();

        if (!verdict.Allowed)
        {
            // 无服务器配置：明确引导用户，不弹激活框
            if (!hasServer)
            {
                ActivationWindow.ShowConfigurationMissing();
                return false;
            }
            // ShowDialog returns a nullable bool, so only an explicit true continues; false or a
            // closed dialog (null) aborts.
            if (new ActivationWindow(client, verdict).ShowDialog() != true)
            {
                return false;
            }
        }

        LicenseGate.Install(client);
        if (hasServer)
        {
            // The task is discarded; Stop.Token is the only way to end it.
            _ = Task.Run(() => client.RunBackgroundRefreshAsync(TimeSpan.FromHours(1), Stop.Token));
        }
        return true;
    }

    public static void Shutdown() => Stop.Cancel();

    /// <summary>
    /// 解析许可服务端地址，优先级：
    /// 1) 环境变量 BRIVOVIA_LICENSE_SERVER（最高，运维覆盖）
    /// 2) appsettings.{环境}.json 的 Licensing:ServerUrl（环境=BRIVOVIA_ENVIRONMENT，默认 Production）
    /// </summary>
    internal static string? ResolveServerUrl()
    {
        var env = Environment.GetEnvironmentVariable("BRIVOVIA_LICENSE_SERVER");
        // A malformed override still wins here, so the configuration files are never read.
        if (!string.IsNullOrEmpty(env))
        {
            return env;
        }
        var environment = Environment.GetEnvironmentVariable("BRIVOVIA_ENVIRONMENT");
        var name = string.IsNullOrEmpty(environment) ? "Production" : environment;
        // appsettings.{name}.json is added last, so its keys override appsettings.json.
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
            .AddJsonFile($"appsettings.{name}.json", optional: true, reloadOnChange: false)
            .Build();
        var settings = configuration["Licensing:ServerUrl"];
        return string.IsNullOrWhiteSpace(settings) ? null : settings;
    }

    private static string Normalize(string server) =>
        server.EndsWith('/') ? server : server + '/';

    private static LicenseClient CreateClient(string server)
    {
        var http = new HttpClient
        {
            BaseAddress = new Uri(Normalize(server)),
            Timeout = TimeSpan.FromSeconds(8)
        };
        var version = typeof(LicenseSetup).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        return new LicenseClient(new LicenseClientOptions
        {
            ServerPublicKey = Convert.FromBase64String(ServerPublicKey),
            AppVersion = version
        }, new HttpLicenseServer(http),
            new DpapiLicenseStateStore(null, @"Software\BrivoVia\License"),
            null);
    }

    private static readonly CancellationTokenSource Stop = new();
}
